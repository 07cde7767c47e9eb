/*
 * Holds the open book's state (chapters, one lock object per chapter, search hits, static
 * text-paint settings) together with helpers for the drawing and chapter-parsing code. Drawing
 * helpers scale layout rectangles from real units to surface pixels by the display density, then
 * paint frames, outlines, images, text and the end-of-line wave onto a SkiaSharp surface. Parser
 * helpers update the caller's ref flags as tags close, append words to WordCache, and turn CSS
 * into word-level rules and tree rules. They also copy media (data: URIs, EPUB zip entries, SVGs
 * drawn to JPEG) into the book's temp folder. Section tables go to a per-chapter binary file, and
 * the field order written must match the order read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Freda_Maui.CSS;
using Freda_Maui.View;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.Model
{
    /// <summary>
    /// The state of the open book and the helpers of the chapter parser: chapters and their locks,
    /// stylesheets, media extraction into the book's temp folder, sections, closing tags.
    /// </summary>
    public partial class FredaBook
    {
        /// <summary>
        /// Id of the open book, passed on to media extraction by ExtractMediaFileForHref and
        /// exposed read-only through loadedBookId.
        /// </summary>
        string _loadedBookId;
        public string loadedBookId => _loadedBookId;
        object renderLock = new object();
        /// <summary>
        /// Indexed by chapter number. HandleClosingTag and LoadEmptyChapter index it directly, so
        /// the chapter's entry must exist before they run.
        /// </summary>
        public List<Chapter> chapters = new List<Chapter>();
        /// <summary>
        /// Starts as an empty array, so any index into it throws until a sized array replaces it.
        /// </summary>
        public object[] chapterLocks = Array.Empty<object>();
        /// <summary>
        /// Passed to SVG conversion when an inline SVG closes; it stays empty until something
        /// assigns it.
        /// </summary>
        string _opfFolderName = "";
        Dictionary<string, FredaCSSDocument> _cssFileCache = new Dictionary<string, FredaCSSDocument>();

        /// <summary>
        /// These text-paint settings are static, so every FredaBook instance shares them rather
        /// than each book keeping its own.
        /// </summary>
        static SKPaint? _TxtPaint;
        static EpubFontSettings? _TxtFontSettings;
        static string? _TxtFontName;
        static float _TxtFontSize = float.NaN;
        static string _TxtColourString = "red";
        static SKColor _TxtColor = SKColors.Red, _TextColourBg = SKColors.Green, _TextColourFg = SKColors.Blue;
        RealRect? _PriorStrikeThroughWordRect, _PriorUnderlineWordRect;
        float _FontStrikeThrough, _FontUnderline;
        string _FontLookedUpForStrikeThrough, _FontLookedUpForUnderline;

        // SEARCH ****************************************************

        public List<WordRef> foundText = new List<WordRef>();

        /// <summary>
        /// Chapter and word bounds both come from from.c, with words from from.w through to.w
        /// inclusive; to.c is not read. For example, from=(3,10) and to=(3,20) give the hits in
        /// chapter 3 at words 10 to 20.
        /// </summary>
        public IEnumerable<WordRef> ListWordRefsForFoundText(WordRef from, WordRef to)
        {
            // ToList runs inside the lock, so the caller gets its own list and can enumerate it
            // after the lock is released.
            lock (foundText)
                return foundText.Where(f => f.c == from.c && f.w >= from.w && f.w <= to.w).ToList();
        }

        // DRAWING HELPERS (the render items come from the layout in FredaBook.Layout.cs) *****

        SKColor ItemColour(FColour c, bool useBookColours, SKColor fg, SKColor bg)
        {
            // With book colours the item colour is used as it is; otherwise Monochrome maps it
            // into the reader's fg/bg scheme. Either way alpha is carried over to the SKColor.
            var fc = useBookColours ? c : c.Monochrome(fg, bg);
            return new SKColor(fc.R, fc.G, fc.B, fc.A);
        }

        /// <summary>
        /// Scales every edge by the display density: at density 2, the real rect (10,20,30,40)
        /// becomes pixels (20,40,60,80).
        /// </summary>
        static SKRect Px(RealRect r)
        {
            float md = FredaView.Instance.MainDisplayDensity;
            return new SKRect(r.x1 * md, r.y1 * md, r.x2 * md, r.y2 * md);
        }

        private void DrawFrame(SKSurface ds, FrameRenderItem frame, bool useBookColours, SKColor fg, SKColor bg)
        {
            var r = Px(frame.rctRealFrame);
            float md = FredaView.Instance.MainDisplayDensity;
            // The sides run top, right, bottom, left; index i also selects frame.widths, colours
            // and styles, so those need at least four entries.
            SKPoint[][] sides = { new[] { new SKPoint(r.Left, r.Top), new SKPoint(r.Right, r.Top) }, new[] { new SKPoint(r.Right, r.Top), new SKPoint(r.Right, r.Bottom) }, new[] { new SKPoint(r.Left, r.Bottom), new SKPoint(r.Right, r.Bottom) }, new[] { new SKPoint(r.Left, r.Top), new SKPoint(r.Left, r.Bottom) } };
            for (int i = 0; i < 4; i++)
            {
                // A side with no width, no colour, or style none or hidden is not drawn at all.
                if (frame.widths[i] <= 0 || frame.colours[i] == null || frame.styles[i] == "none" || frame.styles[i] == "hidden") continue;
                using var p = new SKPaint { IsStroke = true, StrokeWidth = frame.widths[i] * md, Color = ItemColour(frame.colours[i], useBookColours, fg, bg), IsAntialias = true };
                // Dotted and dashed both draw as dashes of twice the stroke width, on and off: a 3
                // px stroke gives 6 px dashes with 6 px gaps.
                if (frame.styles[i] == "dotted" || frame.styles[i] == "dashed") p.PathEffect = SKPathEffect.CreateDash(new[] { p.StrokeWidth * 2, p.StrokeWidth * 2 }, 0);
                ds.Canvas.DrawLine(sides[i][0], sides[i][1], p);
            }
        }

        private void DrawOutline(SKSurface ds, OutlineRenderItem outline, bool useBookColours, SKColor fg, SKColor bg)
        {
            // Drawn with the stroke centred on the rectangle's edge, so half the width falls
            // outside it.
            using var p = new SKPaint { IsStroke = true, StrokeWidth = outline.width * FredaView.Instance.MainDisplayDensity, Color = ItemColour(outline.colour, useBookColours, fg, bg) };
            ds.Canvas.DrawRect(Px(outline.rctRealOutline), p);
        }

        /// <summary>Decodes an image file; in colour-less mode a monochrome image is redrawn in the reader's colours.</summary>
        SKBitmap? LoadImage(string path, bool useBookColours, bool lowMemory, bool recolourMono, SKColor fg, SKColor bg, SKRect dest)
        {
            // Returns null when the file cannot be decoded.
            var bmp = SKBitmap.Decode(path);
            if (bmp == null) return null;
            // Shrinks only in low-memory mode, when the picture is more than twice the target in
            // either direction and the target is at least 1x1. A 2000x1000 image for a 400x300
            // target is resized to exactly 400x300, taking on the target's proportions.
            if (lowMemory && (bmp.Width > dest.Width * 2 || bmp.Height > dest.Height * 2) && dest.Width >= 1 && dest.Height >= 1)
            {
                var small = bmp.Resize(new SKImageInfo((int)dest.Width, (int)dest.Height), SKFilterQuality.Medium);
                bmp.Dispose();
                bmp = small;
            }
            // The bmp null test also covers a resize that produced nothing, in which case null is
            // returned.
            if (!useBookColours && recolourMono && bmp != null)
            {
                var pixels = bmp.Pixels;
                // A picture counts as grey only if every pixel has red within 8 of green and green
                // within 8 of blue. So (100,107,114) passes, even though red and blue differ by
                // 14.
                if (pixels.All(c => Math.Abs(c.Red - c.Green) < 8 && Math.Abs(c.Green - c.Blue) < 8))
                {
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        // Each grey level is mapped into the reader's colours while the pixel's
                        // own alpha is kept.
                        var fc = new FColour("", pixels[i].Red, pixels[i].Green, pixels[i].Blue).Monochrome(fg, bg);
                        pixels[i] = new SKColor(fc.R, fc.G, fc.B, pixels[i].Alpha);
                    }
                    // Writing the array back is what changes the bitmap; edits to the array alone
                    // would not.
                    bmp.Pixels = pixels;
                }
            }
            return bmp;
        }

        private void DrawBackgroundImage(SKSurface ds, BackgroundImageRenderItem item, bool useBookColours, bool lowMemory, bool recolourMono, SKColor fg, SKColor bg)
        {
            var clip = Px(item.rctRealClip);
            // With no image rectangle of its own, the picture is stretched over the whole clip
            // area.
            var dest = item.rctRealImage != null ? Px(item.rctRealImage) : clip;
            // The file is decoded again on each call, and the bitmap is disposed when the method
            // returns.
            using var bmp = LoadImage(item.path, useBookColours, lowMemory, recolourMono, fg, bg, dest);
            if (bmp == null) return;
            // Save and Restore bracket the clip, so later drawing on the canvas is not limited to
            // this item's area.
            ds.Canvas.Save();
            ds.Canvas.ClipRect(clip);
            ds.Canvas.DrawBitmap(bmp, dest);
            ds.Canvas.Restore();
        }

        private void DrawImage(SKSurface ds, ImageRenderItem item, bool useBookColours, bool lowMemory, bool recolourMono, SKColor fg, SKColor bg)
        {
            var dest = Px(item.rctRealImage);
            using var bmp = LoadImage(item.path, useBookColours, lowMemory, recolourMono, fg, bg, dest);
            // Unlike a background image, nothing is clipped here: the bitmap fills its rectangle.
            if (bmp != null) ds.Canvas.DrawBitmap(bmp, dest);
        }

        private void DrawPlainText(SKSurface ds, string text, string fontName, int fontSize, float x, float y, SKColor colour, string bookId)
        {
            float md = FredaView.Instance.MainDisplayDensity;
            using var p = new SKPaint { TextSize = fontSize * md, Typeface = FontManager.GetTypefaceForFontName(fontName, null, null, bookId), Color = colour, IsAntialias = true };
            // Size and position are in real units and are scaled by density here. For Skia's
            // DrawText, y is the text baseline, not the top.
            ds.Canvas.DrawText(text, x * md, y * md, p);
        }

        /// <summary>A wavy line through the gap at the end of a line, in the middle of its height.</summary>
        private void RenderSnakeSkiaSharp(SKSurface ds, float x, float y, float length, float height, SKColor fg, SKColor bg)
        {
            // DrawWord passes surface pixels, so only the stroke width is scaled by density here.
            float md = FredaView.Instance.MainDisplayDensity;
            // A zero or negative length draws nothing.
            if (length <= 0) return;
            using var path = new SKPath();
            // For height 16: mid is y+8, amp 2 and step 4, so a length of 10 gives curves ending
            // at x+4, x+8 and x+10, the last one clamped to the end.
            float mid = y + height / 2, amp = height / 8, step = height / 4;
            path.MoveTo(x, mid);
            for (float cx = x, s = 1; cx < x + length; cx += step, s = -s)
                path.QuadTo(cx + step / 2, mid + s * amp, Math.Min(cx + step, x + length), mid);
            // The stroke colour is each channel halfway between fg and bg; black on white gives
            // (127,127,127), opaque.
            using var p = new SKPaint { IsStroke = true, StrokeWidth = md, IsAntialias = true, Color = new SKColor((byte)((fg.Red + bg.Red) / 2), (byte)((fg.Green + bg.Green) / 2), (byte)((fg.Blue + bg.Blue) / 2)) };
            ds.Canvas.DrawPath(path, p);
        }

        // PARSER HELPERS ********************************************

        private WordAttributes HandleClosingTag(string tag, int chapterNumber, string bookId, string language, BookStyleOr<Setting.RTL> rtlStyle,
            ref TrivialDeclarationsInScope tds, ref bool headingTagOpen, ref bool bodyTagOpen, ref bool justSawOpeningPTag, ref bool listTagOpen,
            ref bool titleTagOpen, ref bool justSawBRTag, ref WordRow.Direction currentDir, ref List<FredaCSSDocument> styleTagCssDocuments,
            ref string styleText, ref string previousAHref, ref string svgText, ref List<WordRow> svgWords, ref string mathText, ref List<WordRow> mathWords,
            List<EpubElement> elementStack, bool bookIsEpubArchive, string chapterFolder, string mediaTempDir, string localFile)
        {
            // Lower-cased so closing tags match whatever case the markup uses.
            tag = tag.ToLowerInvariant();
            // Takes off the attributes this tag pushed and keeps them as closed, for the
            // page-break and direction checks below.
            WordAttributes closed = tds.RemoveAttribsForTag(tag);
            // Pops the element only if the top of the stack has this name; the bottom element is
            // never popped, and a mismatched closing tag leaves the stack as it is.
            if (elementStack != null && elementStack.Count > 1 && elementStack.Last().name == tag)
                elementStack.RemoveAt(elementStack.Count - 1);
            // A page-break-after on the closed tag is put on the last word written so far.
            if (closed.pageBreakAfter == true)
                WordCache.SetPageBreakOnLastWord(bookId, chapterNumber);
            switch (tag)
            {
                case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                    headingTagOpen = false;
                    WordCache.SetLineBreakOnLastWord(bookId, chapterNumber);
                    break;
                case "p":
                    justSawOpeningPTag = false;
                    WordCache.SetLineBreakOnLastWord(bookId, chapterNumber);
                    break;
                case "ul": case "ol": case "dl":
                    listTagOpen = false;
                    WordCache.SetLineBreakOnLastWord(bookId, chapterNumber);
                    break;
                // The when guard belongs to the title label alone: a title inside the body ends a
                // line, while one outside falls through to the next case and clears titleTagOpen.
                case "div": case "li": case "dt": case "dd": case "blockquote": case "tr": case "table": case "section": case "article": case "pre": case "title" when bodyTagOpen:
                    WordCache.SetLineBreakOnLastWord(bookId, chapterNumber);
                    break;
                case "title":
                    titleTagOpen = false;
                    break;
                case "body":
                    bodyTagOpen = false;
                    break;
                case "br":
                    justSawBRTag = false;
                    break;
                case "a":
                    previousAHref = "";
                    break;
                case "footnote":
                    // Closes a footnote with a bracket word attached to the word before it.
                    WordCache.AddWord(bookId, chapterNumber, new WordRow { s = "]", noSpaceBefore = true });
                    break;
                case "style":
                    // Text gathered inside the style element is parsed here; a sheet that fails to
                    // parse is dropped, and styleText is reset either way.
                    if (styleText != null)
                    {
                        var doc = ParseCss(styleText);
                        if (doc != null) styleTagCssDocuments.Add(doc);
                        styleText = null;
                    }
                    break;
                case "math":
                    // Gathered math text and words are discarded when the element closes.
                    mathText = null;
                    mathWords = null;
                    break;
                case "svg":
                    if (svgText != null)
                    {
                        // The file name carries the chapter and the current word count, so each
                        // inline SVG gets its own file: chapter 4 at 120 words gives
                        // svg_4_120.svg.
                        string svgFile = Path.Combine(mediaTempDir, "svg_" + chapterNumber + "_" + WordCache.GetNumWordsWritten(bookId, chapterNumber) + ".svg");
                        File.WriteAllText(svgFile, svgText);
                        // Passing the file as its own href makes the converter resolve the SVG's
                        // images against the chapter's path.
                        string image = ConvertSvgFileToJpeg(svgFile, svgFile, mediaTempDir, chapters[chapterNumber].chapterName, localFile, _opfFolderName, bookId);
                        // Keeps the gathered words before the fields are cleared, for the fallback
                        // below.
                        var words = svgWords;
                        svgText = null;
                        svgWords = null;
                        if (!string.IsNullOrEmpty(image))
                        {
                            if (elementStack != null)
                                EpubImageElement.Create("*svg-image", elementStack.Last(), image, currentDir).wordNumber = WordCache.GetNumWordsWritten(bookId, chapterNumber);
                            WordCache.AddWord(bookId, chapterNumber, new WordRow { isImage = true, s = image });
                        }
                        else
                        {
                            // When no JPEG could be made, the words gathered inside the SVG are
                            // written in its place.
                            foreach (var w in words ?? new List<WordRow>())
                                WordCache.AddWord(bookId, chapterNumber, w);
                        }
                    }
                    break;
            }
            WordAttributes current = new WordAttributes();
            // The attributes now in force are rebuilt from the tags still open.
            foreach (AttribsForTag a in tds.tagAttribs)
                current.Add(a.attribs);
            // Direction is re-checked only inside the body, when the book's RTL setting is
            // honoured, and only if the closed tag had set a direction.
            if (bodyTagOpen && rtlStyle.useBookValue && closed.direction != null)
            {
                // With no enclosing direction left, the text returns to LTR.
                WordRow.Direction d = current.direction ?? WordRow.Direction.LTR;
                if (d != currentDir)
                {
                    currentDir = d;
                    string marker = d == WordRow.Direction.RTL ? "direction-rtl" : "direction-ltr";
                    // A direction change is recorded both as a marker word in the word stream and
                    // as a marker element in the tree.
                    WordCache.AddWord(bookId, chapterNumber, new WordRow { isImage = true, s = marker });
                    if (elementStack != null)
                        EpubElement.Create("*" + marker, elementStack.Last(), d);
                }
            }
            return current;
        }

        /// <summary>Reads a stylesheet: every selector becomes an advanced rule for the tree; the simple ones also style words.</summary>
        public static FredaCSSDocument ParseCss(string css)
        {
            // Any exception while parsing is logged, and the whole sheet becomes null.
            try
            {
                var f = new FredaCSSDocument { declarations = new List<TrivialDeclaration>(), advancedRules = new List<AdvancedCssRule>() };
                foreach (RuleSet rs in CSSDocument.ParseText(css).RuleSets)
                {
                    foreach (Selector sel in rs.Selectors)
                    {
                        // Every selector becomes an advanced rule, including those the test below
                        // excludes from word styling.
                        f.advancedRules.Add(new AdvancedCssRule(sel, rs.Declarations));
                        var ss = sel.SimpleSelectors[0];
                        // Only simple selectors style words directly: exactly one simple selector,
                        // no pseudo-element or pseudo-class, at most one class, and at most one
                        // attribute, with no class or id beside an attribute. So p.note qualifies,
                        // while a:hover and .a.b remain advanced rules only.
                        if (sel.SimpleSelectors.Count != 1 || ss.PseudoElement != null || ss.Pseudos.Count > 0 || ss.Classes.Count > 1 || ss.Attributes.Count > 1 || (ss.Attributes.Count == 1 && (ss.Classes.Count > 0 || ss.ID != null)))
                            continue;
                        var ts = new TrivialSelector { selectorString = sel.originalString };
                        string cls = ss.Classes.FirstOrDefault();
                        if (ss.Attributes.Count == 1)
                            ts.elementName = "[" + ss.ElementName + "?" + ss.Attributes[0].name + (ss.Attributes[0].op == null ? "" : "&" + AttributeOperatorText(ss.Attributes[0].op.Value) + "&" + ss.Attributes[0].value) + "]";
                        else if (ss.ElementName != null)
                            (ts.elementName, ts.childClass, ts.childId) = (ss.ElementName, cls, ss.ID);
                        else
                            (ts.elementClass, ts.elementId) = (cls, ss.ID);
                        var wa = new WordAttributes();
                        foreach (Declaration d in rs.Declarations)
                            if (d.Expression.Terms.Count > 0)
                                wa.SetFromDeclaration(d);
                        f.declarations.Add(new TrivialDeclaration { selector = ts, attributes = wa });
                    }
                }
                return f;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.ParseCss: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Maps the operator to its CSS symbol; any other value, including exact match, becomes
        /// "=".
        /// </summary>
        static string AttributeOperatorText(AttributeOperator op) => op switch { AttributeOperator.InList => "~", AttributeOperator.Hyphenated => "|", AttributeOperator.EndsWith => "$", AttributeOperator.BeginsWith => "^", AttributeOperator.Contains => "*", _ => "=" };

        private FredaCSSDocument LoadCssFromUri(string href, string bookId, int chapterNumber, string mediaTempDir, string chapterName, string opfFolderName, string? epubArchivePath)
        {
            // The href is resolved against the chapter's folder and read from the EPUB zip or from
            // disc.
            byte[] data = ReadBookPart(JoinPaths(Path.GetDirectoryName(chapterName) ?? "", href, '/'), epubArchivePath);
            // Null when the file cannot be read; otherwise the text is decoded as UTF-8 with any
            // leading byte-order mark removed before parsing.
            return data == null ? null : ParseCss(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
        }

        /// <summary>Joins a folder and a relative path with sep, resolving "." and ".."; a "#fragment" stays on the end.</summary>
        public static string JoinPaths(string folder, string relative, char sep)
        {
            // Backslashes become sep, and empty folder parts are dropped.
            var parts = (folder ?? "").Replace('\\', sep).Split(sep, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string p in (relative ?? "").Replace('\\', sep).Split(sep))
            {
                // A ".." removes the last folder but never goes above the first one, and "." or
                // empty parts are ignored. So JoinPaths("OEBPS/Text", "../Images/a.jpg", '/')
                // gives "OEBPS/Images/a.jpg".
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p != "." && p != "") parts.Add(p);
            }
            string joined = string.Join(sep, parts);
            // A leading separator on the folder is put back, because the split removed it.
            return (folder ?? "").StartsWith(sep) ? sep + joined : joined;
        }

        /// <summary>Reads a file of the book: an entry of the EPUB zip, or a file on disc.</summary>
        static byte[] ReadBookPart(string path, string? epubArchivePath)
        {
            try
            {
                // Read as a zip only if an archive path is given and that file begins with the zip
                // signature; otherwise path is read as a file on disc.
                if (epubArchivePath != null && IsZipFile(epubArchivePath))
                {
                    using var zip = ZipFile.OpenRead(epubArchivePath);
                    // Tries the exact entry name first, then a case-insensitive match, with
                    // leading slashes removed in both cases.
                    var entry = zip.GetEntry(path.TrimStart('/')) ?? zip.Entries.FirstOrDefault(e => e.FullName.Equals(path.TrimStart('/'), StringComparison.OrdinalIgnoreCase));
                    if (entry == null) return null;
                    using var s = entry.Open();
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the part reads as null.
                App.LogMessage("ERROR: FredaBook.ReadBookPart: " + path + ": ", ex);
                return null;
            }
        }

        static bool IsZipFile(string path)
        {
            try
            {
                using var f = File.OpenRead(path);
                // The second byte is read only if the first was 'P'. An empty file gives -1 and so
                // returns false, as does any failure to open.
                return f.ReadByte() == 'P' && f.ReadByte() == 'K';
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts a media file named in the book into the book's temp folder and returns its path: a data: URI is
        /// decoded, a path is read from the EPUB (or beside the chapter file); remote addresses are refused.
        /// Null when nothing could be made.
        /// </summary>
        public static string? CreateMediaFileForUri(string uri, string tempFolder, string chapterPath, string opfFolder, string? epubArchivePath, string bookId)
        {
            // Empty URIs and http or https addresses give null without touching the disc.
            if (string.IsNullOrEmpty(uri) || uri.StartsWith("http://") || uri.StartsWith("https://"))
                return null;
            if (uri.StartsWith("data:"))
                return CreateFileForDataUri(tempFolder, uri);
            if (uri.StartsWith("#"))
            {
                // A "#id" reference only looks up a binary_ file already in the temp folder; this
                // method never creates one.
                string binary = Path.Combine(tempFolder, "binary_" + MakeFileName(uri.Substring(1)));
                return File.Exists(binary) ? binary : null;
            }
            // Any fragment is dropped, and the path is resolved against the chapter's folder.
            string path = JoinPaths(Path.GetDirectoryName(chapterPath) ?? "", uri.Split('#')[0], '/');
            if (epubArchivePath == null || !IsZipFile(epubArchivePath))
                return File.Exists(path) ? path : null;
            // The name is the whole book path, flattened: "OEBPS/Images/a b.jpg" becomes
            // media_OEBPS_Images_a_b.jpg.
            string target = Path.Combine(tempFolder, "media_" + MakeFileName(path));
            // A file already extracted is reused, so a repeated request does not open the zip
            // again.
            if (File.Exists(target))
                return target;
            byte[] data = ReadBookPart(path, epubArchivePath);
            if (data == null)
                return null;
            File.WriteAllBytes(target, data);
            return target;
        }

        /// <summary>
        /// Keeps letters, digits, '.' and '-', and replaces every other character, including path
        /// separators, with '_'.
        /// </summary>
        static string MakeFileName(string s) => new string(s.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_').ToArray());

        private string ExtractMediaFileForHref(string href, string tempFolder, string chapterPath, string opfFolder, string? epubArchivePath)
        {
            return CreateMediaFileForUri(href, tempFolder, chapterPath, opfFolder, epubArchivePath, _loadedBookId);
        }

        /// <summary>Decodes a data: URI (base64 or percent-encoded) into a file named from its hash.</summary>
        private static string CreateFileForDataUri(string tempFolder, string dataUri)
        {
            try
            {
                int comma = dataUri.IndexOf(',');
                // The header lies between "data:" (five characters) and the first comma. With no
                // comma, Substring throws and the method returns null.
                string header = dataUri.Substring(5, comma - 5);
                string mime = header.Split(';')[0];
                // For "image/svg+xml" the extension is svg; a MIME type without a slash gives bin.
                string ext = mime.Contains('/') ? mime.Split('/')[1].Split('+')[0] : "bin";
                string body = dataUri.Substring(comma + 1);
                // Body text is base64 only when the header ends in ";base64"; otherwise it is
                // percent-decoded and stored as UTF-8.
                byte[] data = header.EndsWith(";base64") ? Convert.FromBase64String(body) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(body));
                // The name is the URI's hash as eight hex digits, taken as unsigned so it has no
                // minus sign. The same URI always maps to the same file, and image/jpeg is given
                // .jpg.
                string file = Path.Combine(tempFolder, "data_" + ((uint)FredaModel.GetHashCodeForString(dataUri)).ToString("X8") + "." + (ext == "jpeg" ? "jpg" : ext));
                File.WriteAllBytes(file, data);
                return file;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.CreateFileForDataUri: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Draws an SVG file (through Svg.Skia) into a JPEG in the temp folder, at the size the SVG declares. Images
        /// it names are taken from the book, relative to the SVG's place in it: the chapter for an inline SVG (whose
        /// href is its file), else the href from the chapter. Null when it cannot be drawn.
        /// </summary>
        private string ConvertSvgFileToJpeg(string svgFile, string href, string tempFolder, string chapterPath, string localFile, string opfFolder, string bookId)
        {
            try
            {
                // An inline SVG takes the chapter's path; an SVG file takes its href resolved
                // against the chapter's folder.
                string svgPath = href == svgFile ? chapterPath : JoinPaths(Path.GetDirectoryName(chapterPath) ?? "", href.Split('#')[0], '/');
                var doc = Svg.SvgDocument.Open<Svg.SvgDocument>(svgFile);
                foreach (var image in doc.Descendants().OfType<Svg.SvgImage>())
                    image.Href = CreateMediaFileForUri(image.Href, tempFolder, svgPath, opfFolder, localFile, bookId) ?? image.Href;
                string jpeg = svgFile + ".jpg";
                using var svg = new Svg.Skia.SKSvg();
                // Saved as JPEG next to the SVG on a white background, at quality 90 and scale
                // 1:1.
                if (svg.FromSvgDocument(doc) != null && svg.Save(jpeg, SKColors.White, SKEncodedImageFormat.Jpeg, 90, 1, 1))
                    return jpeg;
                App.LogMessage("ERROR: FredaBook.ConvertSvgFileToJpeg: nothing drawn for " + href);
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.ConvertSvgFileToJpeg: " + href + ": ", ex);
            }
            return null;
        }

        public string DecodeHtmlEntities(string s)
        {
            // Text with no '&' is returned unchanged, without building a new string.
            if (string.IsNullOrEmpty(s) || !s.Contains('&')) return s;
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                int semi = s[i] == '&' ? s.IndexOf(';', i) : -1;
                // An entity needs a ';' with a non-empty name of at most 11 characters and no
                // whitespace. "&amp;" is translated, but in "AT&T rocks; ok" the space keeps the
                // '&' literal.
                if (semi > i + 1 && semi - i <= 12 && !s.Substring(i + 1, semi - i - 1).Any(char.IsWhiteSpace))
                {
                    sb.Append(TranslateEntity(new StringBuilder(s.Substring(i + 1, semi - i - 1))));
                    // Jumps to the ';' so the loop resumes just after the entity.
                    i = semi;
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// True for "• " or a whole number followed by a space, such as "12 ".
        /// </summary>
        private bool WordStringLooksLikeBullet(string s) => s == "• " || (s.EndsWith(" ") && int.TryParse(s.Trim(), out _));

        /// <summary>
        /// Symbols count as punctuation too, so '+', '$' and '©' qualify.
        /// </summary>
        private bool IsPunctuation(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

        /// <summary>
        /// Swaps each bracket or guillemet with its partner; every other character comes back
        /// unchanged.
        /// </summary>
        private char MirrorPunctuationSymbol(char c) => c switch { '(' => ')', ')' => '(', '[' => ']', ']' => '[', '{' => '}', '}' => '{', '<' => '>', '>' => '<', '«' => '»', '»' => '«', _ => c };

        /// <summary>
        /// Static, so all books share one lock around the hyphenation rules.
        /// </summary>
        static readonly object _HyphenationLock = new object();

        private List<string> BreakIntoWordlets(string word, string hyphenationRule)
        {
            try
            {
                lock (_HyphenationLock)
                {
                    // The first two letters of the rule, upper-cased, select the language: "en-GB"
                    // gives "EN", and an empty rule defaults to "EN".
                    var l = HyphenationRules.BreakAtHyphenationPoints(word, string.IsNullOrEmpty(hyphenationRule) ? "EN" : hyphenationRule.Substring(0, Math.Min(2, hyphenationRule.Length)).ToUpperInvariant());
                    // no break leaves fewer than two letters on the next line
                    while (l != null && l.Count > 1 && l[^1].Count(char.IsLetter) < 2) { l[^2] += l[^1]; l.RemoveAt(l.Count - 1); }
                    // The split is accepted only if the pieces join back into the exact word.
                    // Otherwise, or after an exception, the whole word comes back as one piece.
                    if (l != null && l.Count > 0 && string.Concat(l) == word) return l;
                }
            }
            catch (Exception ex)
            {
                App.LogMessage("DEBUG: FredaBook.BreakIntoWordlets: ", ex);
            }
            return new List<string> { word };
        }

        /// <summary>
        /// The new section's end stays null until SetEndForCurrentSection closes it at the same
        /// depth.
        /// </summary>
        private void StartNewSection(List<Section> sections, WordRef start, string tag, int depth)
        {
            sections.Add(new Section { sectionStart = start, tag = tag, depth = depth });
        }

        private void SetLabelForCurrentSection(string label, TableOfSections tos)
        {
            // Labels only the newest section, and only if it has no label yet, so the first label
            // given wins.
            var s = tos?.sections.LastOrDefault();
            if (s != null && string.IsNullOrEmpty(s.label)) s.label = label;
        }

        private void SetEndForCurrentSection(WordRef end, int depth, TableOfSections tos)
        {
            // Closes the newest section still open at this depth; sections at other depths are
            // left open, and nothing happens if none is open.
            var s = tos?.sections.LastOrDefault(x => x.depth == depth && x.sectionEnd == null);
            if (s != null) s.sectionEnd = end;
        }

        /// <summary>
        /// One file per book, words key and chapter.
        /// </summary>
        static string SectionsFile(string bookId, string key, int ch) => Path.Combine(App.BookTempFolder(bookId), "Sect_" + key + "_" + ch + ".dat");

        private bool SaveTableOfSections(string bookId, string wordsKey, int ch, TableOfSections tos)
        {
            try
            {
                using var w = new BinaryWriter(FredaModel.OpenFileForWrite(SectionsFile(bookId, wordsKey, ch)));
                // Layout: chapter label, section count, then for each section the start word, end
                // word (-1 when open), label, tag and depth. Null strings are written as empty.
                w.Write(tos.chapterLabel ?? "");
                w.Write(tos.sections.Count);
                foreach (var s in tos.sections)
                {
                    w.Write(s.sectionStart.w); w.Write(s.sectionEnd?.w ?? -1); w.Write(s.label ?? ""); w.Write(s.tag ?? ""); w.Write(s.depth);
                }
                // Disposing the writer on return closes the file; any failure is logged and gives
                // false.
                return true;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.SaveTableOfSections: ", ex);
                return false;
            }
        }

        public static TableOfSections? LoadTableOfSections(string bookId, string wordsKey, int ch)
        {
            // A chapter with no saved file gives null.
            if (!FredaModel.FileExists(SectionsFile(bookId, wordsKey, ch))) return null;
            using var r = new BinaryReader(FredaModel.OpenFileForRead(SectionsFile(bookId, wordsKey, ch)));
            var tos = new TableOfSections { chapterLabel = r.ReadString() };
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                // The chapter of each WordRef comes from ch, because only word numbers are stored.
                var s = new Section { sectionStart = new WordRef(ch, r.ReadInt32()) };
                int end = r.ReadInt32();
                // The -1 written for an open section becomes a null end again.
                s.sectionEnd = end < 0 ? null : new WordRef(ch, end);
                (s.label, s.tag, s.depth) = (r.ReadString(), r.ReadString(), r.ReadInt32());
                tos.sections.Add(s);
            }
            return tos;
        }

        /// <summary>Makes the chapter a single blank line, with a tree that holds it.</summary>
        private bool LoadEmptyChapter(int ch, string bookId)
        {
            // Clears existing words and labels first, so the chapter holds only this one word.
            WordCache.EmptyWordsAndLabels(bookId, ch);
            var w = new WordRow { s = " ", lineBreakAfter = true };
            WordCache.AddWord(bookId, ch, w);
            var root = EpubElement.Create("*root", null, WordRow.Direction.LTR);
            // The tree runs root, html, body, then a text run whose content is the same WordRow
            // just written.
            EpubTextRunElement.Create("*text-run", EpubElement.Create("body", EpubElement.Create("html", root, WordRow.Direction.LTR), WordRow.Direction.LTR), WordRow.Direction.LTR).contentWords.Add(w);
            // An existing render result is kept and only its root element is replaced; the method
            // always returns true.
            chapters[ch].renderResult ??= new RenderResult(bookId, ch);
            chapters[ch].renderResult.loadedRootEpubElement = root;
            return true;
        }
    }
}
