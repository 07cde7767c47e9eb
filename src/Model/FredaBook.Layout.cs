using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Freda_Maui.control;
using SkiaSharp;

namespace Freda_Maui.Model
{
    /// <summary>
    /// What a chapter is laid out for: the page in layout units (surface pixels / density), its
    /// columns and margins, and the reader's text settings. The key tells layouts apart.
    /// </summary>
    public class LayoutParameters
    {
        public float width, height, padTop, padBottom, padLeft, padRight, padBetween, footer;
        public int columns = 1;
        public BookStyleOr<string> fontName = new BookStyleOr<string>(true, "Noto Serif");
        public BookStyleOr<string> alignment = new BookStyleOr<string>(true, "Justified");
        public BookStyleOr<bool> indentFirstLine = new BookStyleOr<bool>(true, true);
        public BookStyleOr<bool> lineBreakAfterPara = new BookStyleOr<bool>(true, false);
        public float fontSize = 18, lineSpacing = 1.2f, wordSpacing = 1f;
        public bool hyphenate = true, forceBold;
        public LayoutSimplification simplification = LayoutSimplification.DontSimplify;

        /// <summary>
        /// Any change to a field changes the key. The key is stored as the paginationKey of the
        /// result, so every field affecting layout must appear here.
        /// </summary>
        public string Key => string.Join("|", width, height, padTop, padBottom, padLeft, padRight, padBetween, footer, columns, fontName.useBookValue, fontName.otherwiseValue,
            alignment.useBookValue, alignment.otherwiseValue, indentFirstLine.useBookValue, indentFirstLine.otherwiseValue, lineBreakAfterPara.useBookValue, lineBreakAfterPara.otherwiseValue,
            fontSize, lineSpacing, wordSpacing, hyphenate, forceBold, simplification);
    }

    /// <summary>
    /// Lays a chapter's element tree out into lines of one column width (the galley), then cuts the
    /// galley into columns and pages: the render items RenderPage draws and the word/page maps.
    /// </summary>
    public partial class FredaBook
    {
        /// <summary>The style in force for an element: inherited from its parent, changed by its own CSS.</summary>
        class LStyle
        {
            public float size;
            public string font, color = "black", align = "", family = "";
            public float indent;
            public bool bold, italic, underline, strike, sup, sub, caps, pre;
            public WordRow.Direction dir;
            public LStyle Clone() => (LStyle)MemberwiseClone();
        }

        /// <summary>A word, wordlet, generated text or image waiting to be set in a line.</summary>
        class Piece
        {
            public string text, href, image;
            public int word = -1;
            public LStyle st;
            public EpubFontSettings fs;
            public float w, asc, desc, space, hyphenW;
            public bool spaceBefore, hyphenAfter, breakAfter, pageBreakAfter, background;
        }

        class GLine
        {
            public float y, h;
            public bool pageBreakBefore;
            public List<WordletRenderItem> words = new();
            public List<ImageRenderItem> images = new();
            public List<BackgroundImageRenderItem> backgrounds = new();
        }

        /// <summary>A fill, frame or background image of a block, between two galley heights.</summary>
        class GBox
        {
            public float y1, y2, x1, x2;
            public FColour fill;
            public FrameRenderItem frame;
            public string image;
        }

        class LayoutRun
        {
            public LayoutParameters lp;
            public float colW, colH, y, pendingMargin, indentPending;
            public bool breakPending, glueNext;
            public float x, w;
            public LStyle block;
            public List<Piece> inline = new();
            public List<GLine> lines = new();
            public List<GBox> boxes = new();
            public Dictionary<string, EpubFontSettings> fonts = new();
            public Dictionary<string, SKPaint> paints = new();
            public WordCacheFile words;
            public int ch;
        }

        static HashSet<string>? _Families;
        static readonly string[] BlockTags = { "html", "body", "p", "div", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "li", "dl", "dt", "dd", "blockquote", "section", "article", "header", "footer", "nav", "aside", "main", "figure", "figcaption", "pre", "table", "tr", "td", "th", "thead", "tbody", "tfoot", "caption", "hr", "address", "title", "subtitle", "poem", "stanza", "v", "epigraph", "annotation", "center", "*root", "*nbspbreak" };
        static readonly string[] SkippedTags = { "head", "script", "style", "noscript", "svg", "math" };

        /// <summary>Lays chapter ch out and fills its render result; call under the chapter's lock. False when it fails.</summary>
        public bool PaginateChapter(int ch, LayoutParameters lp)
        {
            var rr = chapters[ch].renderResult;
            try
            {
                if (rr?.loadedRootEpubElement == null) return false;
                var r = new LayoutRun { lp = lp, ch = ch, words = WordCache.GetCacheFile(_loadedBookId, ch) };
                // Column width is the page minus side padding and the gaps between columns, shared
                // out. Example: width 800, pads 20 and 20, 2 columns, padBetween 40 gives (800 −
                // 40 − 40) / 2 = 360. It never falls below 40.
                r.colW = Math.Max(40, (lp.width - lp.padLeft - lp.padRight - (lp.columns - 1) * lp.padBetween) / lp.columns);
                r.colH = Math.Max(40, lp.height - lp.padTop - lp.padBottom - lp.footer);
                r.x = 0;
                r.w = r.colW;
                r.block = new LStyle { size = lp.fontSize, font = lp.fontName.otherwiseValue, align = "" };
                Node(r, rr.loadedRootEpubElement, r.block);
                Flush(r);
                Paginate(r, rr);
                // The paints belong to this run and are not used after pagination.
                foreach (var p in r.paints.Values) p.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.PaginateChapter: chapter " + ch + ": ", ex);
                return false;
            }
        }

        // STYLE *****************************************************

        static string Attr(EpubElement e, string n) => e.GetAttributeStringByName(n).Trim().ToLowerInvariant();

        static float? Len(string v, float em, float refW)
        {
            var m = Regex.Match(v ?? "", @"^(-?[\d.]+)(em|rem|ex|px|pt|pc|%|cm|mm|in)?$");
            if (!m.Success || !float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) return null;
            // A bare number counts as px. Conversions use 96px per inch: 12pt gives 16, 1in gives
            // 96. An ex is half an em. A percentage uses refW.
            return m.Groups[2].Value switch { "em" or "rem" => n * em, "ex" => n * em / 2, "pt" => n * 4 / 3, "pc" => n * 16, "%" => n * refW / 100, "cm" => n * 37.8f, "mm" => n * 3.78f, "in" => n * 96, _ => n };
        }

        /// <summary>A CSS font size; absolute sizes are scaled so that the book's 16px is the reader's chosen size.</summary>
        static float FontSize(string v, float parent, float chosen)
        {
            float k = v switch { "xx-small" => .6f, "x-small" => .75f, "small" => .89f, "medium" => 1, "large" => 1.2f, "x-large" => 1.5f, "xx-large" => 2, _ => 0 };
            if (k > 0) return chosen * k;
            if (v == "larger") return parent * 1.2f;
            if (v == "smaller") return parent / 1.2f;
            // Values ending in "em" (including "rem"), "%" or "ex" resolve against the parent
            // size. Other lengths are scaled so 16px becomes the chosen size: 24px with a chosen
            // size of 18 gives 27. An unparsable value gives null and so the parent size.
            float? s = v.EndsWith("em") || v.EndsWith("%") || v.EndsWith("ex") ? Len(v, parent, parent) : Len(v, chosen, chosen) * chosen / 16;
            // Result is clamped to 0.4–4 times the chosen size: for 18, that is 7.2 to 72.
            return s is float f && f > 0 ? Math.Clamp(f, chosen * 0.4f, chosen * 4) : parent;
        }

        string FamilyFor(string css, LayoutParameters lp)
        {
            // Loaded once for all books and compared without case.
            _Families ??= new HashSet<string>(FontManager.ListFontFamilyAssets(), StringComparer.OrdinalIgnoreCase);
            foreach (string f in css.Split(',').Select(x => x.Trim().Trim('"', '\'')))
            {
                if (f == "monospace") return "Noto Sans Mono";
                if (f == "sans-serif") return "Noto Sans";
                if (f == "serif") return lp.fontName.otherwiseValue;
                if (_Families.Contains(f)) return f;
            }
            return lp.fontName.otherwiseValue;
        }

        LStyle Compute(LayoutRun r, EpubElement e, LStyle ps)
        {
            // Cloning the parent makes every property not set here inherit.
            var s = ps.Clone();
            string v;
            if ((v = Attr(e, "font-size")) != "") s.size = FontSize(v, ps.size, r.lp.fontSize);
            if ((v = Attr(e, "font-family")) != "" && r.lp.fontName.useBookValue) s.font = FamilyFor(v, r.lp);
            // "normal", "lighter" and weights below 600 turn bold off.
            if ((v = Attr(e, "font-weight")) != "") s.bold = v == "bold" || v == "bolder" || (int.TryParse(v, out int fw) && fw >= 600);
            if ((v = Attr(e, "font-style")) != "") s.italic = v == "italic" || v == "oblique";
            if ((v = Attr(e, "color")) != "") s.color = v;
            if ((v = Attr(e, "text-decoration")) != "") { s.underline = v.Contains("underline"); s.strike = v.Contains("line-through"); }
            if ((v = Attr(e, "text-transform")) != "") s.caps = v == "uppercase";
            if (Attr(e, "font-variant") == "small-caps") s.caps = true;
            if ((v = Attr(e, "white-space")) != "") s.pre = v.StartsWith("pre");
            v = Attr(e, "vertical-align");
            if (e.name == "sup" || v == "super") s.sup = true;
            if (e.name == "sub" || v == "sub") s.sub = true;
            if ((v = Attr(e, "text-align")) != "") s.align = v;
            // A percentage indent is relative to the width in force before this element's own
            // block narrows it.
            if ((v = Attr(e, "text-indent")) != "") s.indent = Len(v, s.size, r.w) ?? 0;
            // The reader's indent setting applies only to p elements, as 1.5 em or none.
            if (!r.lp.indentFirstLine.useBookValue && e.name == "p") s.indent = r.lp.indentFirstLine.otherwiseValue ? 1.5f * s.size : 0;
            s.dir = e.GetDirection();
            return s;
        }

        EpubFontSettings FontSettings(LayoutRun r, LStyle s, WordRow w)
        {
            bool bold = s.bold || r.lp.forceBold || (w?.bold ?? false), italic = s.italic || (w?.italic ?? false);
            // Font and size are left out here; the paint key adds them.
            string key = $"{bold}{italic}{s.underline}{s.strike}{s.sup}{s.sub}{s.caps}{s.color}";
            if (!r.fonts.TryGetValue(key, out var fs))
                r.fonts[key] = fs = new EpubFontSettings { bold = bold, italic = italic, color = s.color, allCaps = s.caps, superscript = s.sup, subscript = s.sub, small = s.sup || s.sub,
                    underline = s.underline ? EpubFontSettings.NoneSingleDouble.Single : EpubFontSettings.NoneSingleDouble.None, strikethrough = s.strike ? EpubFontSettings.NoneSingleDouble.Single : EpubFontSettings.NoneSingleDouble.None };
            return fs;
        }

        SKPaint Paint(LayoutRun r, string font, float size, EpubFontSettings fs)
        {
            // Only typeface and size affect measuring, so colour and decoration are not in the
            // key.
            string key = font + "|" + size + "|" + fs.bold + fs.italic;
            if (!r.paints.TryGetValue(key, out var p))
                r.paints[key] = p = new SKPaint { TextSize = size, Typeface = FontManager.GetTypefaceForFontName(font, fs.bold ? "bold" : null, fs.italic ? "italic" : null, _loadedBookId) };
            return p;
        }

        /// <summary>As DrawWord falls back: the system's typeface for the text's first character.</summary>
        SKPaint? FallbackPaint(LayoutRun r, string text, float size, EpubFontSettings fs)
        {
            var tf = SKFontManager.Default.MatchCharacter(char.ConvertToUtf32(text, 0));
            if (tf == null) return null;
            string key = "*" + tf.FamilyName + "|" + size;
            if (!r.paints.TryGetValue(key, out var p)) r.paints[key] = p = new SKPaint { TextSize = size, Typeface = tf };
            // Null unless the matched typeface has every glyph of the text.
            return p.ContainsGlyphs(text) ? p : null;
        }

        // BLOCKS AND INLINE CONTENT *********************************

        void Node(LayoutRun r, EpubElement e, LStyle ps)
        {
            if (e.name.StartsWith("*direction") || e is EpubPseudoElement || SkippedTags.Contains(e.name)) return;
            string display = Attr(e, "display");
            if (display == "none" || e.visibility == "hidden") return;
            var st = Compute(r, e, ps);
            switch (e)
            {
                case EpubTextRunElement tr:
                    for (int i = 0; i < tr.contentWords.Count; i++)
                    {
                        var w = tr.contentWords[i];
                        if (w.isImage)
                        {
                            // A paragraph break forces a line break after the pending piece. With
                            // nothing pending it has no effect.
                            if (w.s == "parabreak") { if (r.inline.Count > 0) r.inline[^1].breakAfter = true; }
                            else if (!w.s.StartsWith("direction-")) AddImage(r, w.s.Split('*')[0], w.indexInList, st, e, false);
                            continue;
                        }
                        // The first letter is dropped only from a word longer than one character;
                        // a drop-cap element supplies it.
                        string text = i == 0 && tr.firstLetterSuppressed && w.s.Length > 1 ? w.s.Substring(1) : w.s;
                        var p = AddText(r, text, w.indexInList, st, w, !w.noSpaceBefore);
                        p.href = string.IsNullOrEmpty(w.a) ? null : w.a;
                        p.hyphenAfter = w.hyphenationPointAfter && r.lp.hyphenate;
                        p.breakAfter = w.lineBreakAfter;
                        p.pageBreakAfter = w.pageBreakAfter;
                    }
                    return;
                case EpubInlineContentElement ic:
                    AddText(r, ic.contentText, ic.wordNumber, st, null, true);
                    return;
                case EpubInlineFirstLetterElement fl:
                    AddText(r, fl.firstLetter, fl.wordNumber, st, null, true);
                    // The piece after a drop cap gets no space before it, so the letter joins its
                    // word.
                    r.glueNext = true;
                    return;
                case EpubBlockFirstLetterElement bl:
                    AddText(r, bl.firstLetter, bl.wordNumber, st, null, true);
                    r.glueNext = true;
                    return;
                case EpubImageElement im:
                    AddImage(r, im.imagePath, im.wordNumber, st, im, false);
                    return;
            }
            // Without a display value the tag list decides. "inline…" and "contents" are inline;
            // any other display is a block.
            bool block = display == "" ? BlockTags.Contains(e.name) : !display.StartsWith("inline") && display != "contents";
            if (!block)
            {
                foreach (var c in e.children.ToList()) Node(r, c, st);
                return;
            }
            Block(r, e, st);
        }

        static float[] Sides(EpubElement e, string prop, float em, float refW)
        {
            var all = Attr(e, prop).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // CSS shorthand order is top, right, bottom, left. Zero or more than four values give
            // all sides 0. A per-side longhand overrides its side.
            var four = all.Length switch { 1 => new[] { all[0], all[0], all[0], all[0] }, 2 => new[] { all[0], all[1], all[0], all[1] }, 3 => new[] { all[0], all[1], all[2], all[1] }, 4 => all, _ => new[] { "", "", "", "" } };
            string[] names = { "top", "right", "bottom", "left" };
            return Enumerable.Range(0, 4).Select(i => { string v = Attr(e, prop + "-" + names[i]); return Len(v != "" ? v : four[i], em, refW) ?? 0; }).ToArray();
        }

        void Block(LayoutRun r, EpubElement e, LStyle st)
        {
            // Inline content before the block is set at the outer width before the width changes.
            Flush(r);
            var lp = r.lp;
            bool full = lp.simplification == LayoutSimplification.DontSimplify;
            float em = st.size;
            float[] m = Sides(e, "margin", em, r.w), pad = full ? Sides(e, "padding", em, r.w) : new float[4];
            // Simplified layout drops side margins; padding and frames are dropped just above.
            if (!full) m[1] = m[3] = 0;
            // With the reader's setting, a paragraph gets no top margin and a bottom margin of one
            // line or none: em 18 × spacing 1.2 = 21.6.
            if (!lp.lineBreakAfterPara.useBookValue && e.name == "p") (m[0], m[2]) = (0, lp.lineBreakAfterPara.otherwiseValue ? em * lp.lineSpacing : 0);
            var frame = full ? Frame(e, em) : null;
            float[] bw = frame?.widths ?? new float[4];
            if (Attr(e, "page-break-before") is "always" or "left" or "right" || Attr(e, "break-before") is "page" or "left" or "right") r.breakPending = true;
            // Vertical margins collapse: the previous block's bottom margin and this block's top
            // margin give their maximum, not their sum.
            r.pendingMargin = Math.Max(r.pendingMargin, m[0]);
            string bg = full ? Attr(e, "background-color") : "";
            string bgImage = full ? Regex.Match(e.GetAttributeStringByName("background-image"), @"url\(\s*['""]?([^'"")]+)").Groups[1].Value : "";
            bool boxed = frame != null || (bg != "" && bg != "transparent") || bgImage != "";
            // A box with a fill, frame, image, or top padding/border takes its margin now, so the
            // box starts below it. Otherwise the margin stays pending and collapses with the first
            // child's margin, to be added before the next line.
            if (boxed || pad[0] + bw[0] > 0) { r.y += r.pendingMargin; r.pendingMargin = 0; }
            float y0 = r.y;
            r.y += pad[0] + bw[0];
            // Restored after the children so siblings use the outer geometry.
            var (ox, ow, ob) = (r.x, r.w, r.block);
            float bx = r.x + m[3];
            r.x = bx + bw[3] + pad[3];
            r.w = Math.Max(20, ow - m[1] - m[3] - bw[1] - bw[3] - pad[1] - pad[3]);
            r.block = st;
            r.indentPending = st.indent;
            if (int.TryParse(e.GetAttributeStringByName("*childless-background-image-word"), out int bgWord) && bgWord < r.words.NumWordRows())
                AddImage(r, r.words.GetWordRow(bgWord).s, bgWord, st, e, true);
            foreach (var c in e.children.ToList()) Node(r, c, st);
            Flush(r);
            r.y += pad[2] + bw[2];
            if (boxed)
            {
                var box = new GBox { y1 = y0, y2 = r.y, x1 = bx, x2 = bx + ow - m[1] - m[3], frame = frame };
                if (bg != "" && bg != "transparent") box.fill = new FColour(bg, 255, 255, 255);
                if (bgImage != "") box.image = CreateMediaFileForUri(System.Uri.UnescapeDataString(bgImage), App.BookTempFolder(_loadedBookId), chapters[r.ch].chapterName, _opfFolderName, fileType == FileTypeForHref.Epub ? _localFile : null, _loadedBookId);
                r.boxes.Add(box);
            }
            e.displayBox = new DisplayBox { x = bx, y = y0, w = ow - m[1] - m[3], h = r.y - y0 };
            (r.x, r.w, r.block) = (ox, ow, ob);
            // The bottom margin becomes the pending margin and meets the next block's top margin
            // at the Max above.
            r.pendingMargin = m[2];
            r.indentPending = 0;
            if (Attr(e, "page-break-after") is "always" or "left" or "right" || Attr(e, "break-after") is "page" or "left" or "right") r.breakPending = true;
        }

        /// <summary>The borders of a block (longhands, per-side shorthands or "border"); null when it has none.</summary>
        static FrameRenderItem? Frame(EpubElement e, float em)
        {
            var f = new FrameRenderItem();
            string[] names = { "top", "right", "bottom", "left" };
            for (int i = 0; i < 4; i++)
            {
                string shorthand = Attr(e, "border-" + names[i]);
                if (shorthand == "") shorthand = Attr(e, "border");
                string width = "", style = "", colour = "";
                foreach (string t in shorthand.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // A token that is neither a length, a width keyword nor a style keyword is
                    // taken as the colour.
                    if (Len(t, em, 0) != null || t is "thin" or "medium" or "thick") width = t;
                    else if (t is "none" or "hidden" or "solid" or "dotted" or "dashed" or "double" or "groove" or "ridge" or "inset" or "outset") style = t;
                    else colour = t;
                }
                // Precedence: per-side longhand, then the first token of the all-sides longhand,
                // then the shorthand.
                string Pick(string prop, string fromShorthand) { string v = Attr(e, "border-" + names[i] + "-" + prop); if (v == "") v = Attr(e, "border-" + prop).Split(' ')[0]; return v != "" ? v : fromShorthand; }
                (width, style, colour) = (Pick("width", width), Pick("style", style), Pick("color", colour));
                f.styles[i] = style;
                // A side without a style has width 0, as in CSS. A styled side without a width is
                // medium, 3.
                f.widths[i] = style is "" or "none" or "hidden" ? 0 : width switch { "thin" => 1, "" or "medium" => 3, "thick" => 5, _ => Len(width, em, 0) ?? 0 };
                f.colours[i] = new FColour(colour is "" or "inherit" ? "black" : colour, 128, 128, 128);
            }
            // Null when no side has width, so no frame is drawn and no border space is taken.
            return f.widths.Any(x => x > 0) ? f : null;
        }

        Piece AddText(LayoutRun r, string text, int word, LStyle st, WordRow? w, bool spaceBefore)
        {
            var fs = FontSettings(r, st, w);
            // Superscript and subscript are set at 80%.
            float size = fs.small ? st.size * 0.8f : st.size;
            var paint = Paint(r, st.font, size, fs);
            // No space goes before a piece glued to a drop cap or inside pre text.
            var p = new Piece { text = text ?? "", word = word, st = st, fs = fs, spaceBefore = spaceBefore && !r.glueNext && !st.pre };
            if (p.text.Length > 0 && !paint.ContainsGlyphs(p.text))
                paint = Paint(r, "Noto Sans", size, fs) is { } ns && ns.ContainsGlyphs(p.text) ? ns : FallbackPaint(r, p.text, size, fs) ?? paint;
            // Caps text is measured upper-cased because that is how it is drawn.
            p.w = paint.MeasureText(fs.allCaps ? p.text.ToUpperInvariant() : p.text);
            p.asc = -paint.FontMetrics.Ascent;
            p.desc = paint.FontMetrics.Descent;
            // Space width is scaled by the reader's word spacing.
            p.space = paint.MeasureText(" ") * r.lp.wordSpacing;
            p.hyphenW = paint.MeasureText("-");
            r.glueNext = false;
            r.inline.Add(p);
            return p;
        }

        /// <summary>An image: its size from CSS, then the HTML, then the file, kept within the column.</summary>
        void AddImage(LayoutRun r, string path, int word, LStyle st, EpubElement e, bool background)
        {
            float w = -1, h = -1;
            if (e is EpubImageElement im) (w, h) = (im.imageSetWidth, im.imageSetHeight);
            // A percentage width is relative to the block's width; a percentage height is relative
            // to the column height.
            float cw = Len(Attr(e, "width"), st.size, r.w) ?? -1, chh = Len(Attr(e, "height"), st.size, r.colH) ?? -1;
            using (var codec = SKCodec.Create(path))
            {
                if (codec == null && !background) { AddText(r, "Image cannot be rendered.", word, st, null, true); return; }
                float iw = codec?.Info.Width ?? 100, ih = codec?.Info.Height ?? 100;
                // Sizing order: both CSS sizes as given; one CSS size with the file's aspect
                // ratio; otherwise the HTML size, else the file size. A background image that
                // cannot be decoded counts as 100×100.
                if (cw > 0 && chh > 0) (w, h) = (cw, chh);
                else if (cw > 0) (w, h) = (cw, cw * ih / iw);
                else if (chh > 0) (w, h) = (chh * iw / ih, chh);
                else if (w <= 0 || h <= 0) (w, h) = (iw, ih);
            }
            // Images are only scaled down, never up, to fit the block width and the column height
            // less 2. Example: 1200×800 in w 360, colH 600 gives k = min(1, 0.3, 0.7475) = 0.3, so
            // 360×240.
            float k = Math.Min(1, Math.Min(r.w / w, (r.colH - 2) / h));
            // The image's height goes in as ascent, so it stands on the baseline.
            var p = new Piece { image = path, word = word, st = st, w = w * k, asc = h * k, spaceBefore = !r.glueNext, background = background };
            r.inline.Add(p);
        }

        // LINES *****************************************************

        static bool BreakBefore(List<Piece> ps, int j) => ps[j].spaceBefore || ps[j - 1].hyphenAfter || ps[j - 1].image != null || ps[j].image != null || (ps[j - 1].text?.Length > 0 && "-–—".Contains(ps[j - 1].text[^1]));

        /// <summary>Sets the pending inline content in lines of the current block's width (greedy, breaking at spaces and hyphenation points).</summary>
        void Flush(LayoutRun r)
        {
            var ps = r.inline;
            int start = 0;
            while (start < ps.Count)
            {
                // Only the block's first line loses the indent; EmitLine clears it.
                float avail = r.w - r.indentPending, sum = 0;
                int lastBreak = -1, j = start;
                bool forced = false;
                for (; j < ps.Count; j++)
                {
                    float gap = j > start && ps[j].spaceBefore ? ps[j].space : 0;
                    // A break point counts only if the line up to it fits, including the hyphen
                    // drawn when breaking at a hyphenation point.
                    if (j > start && BreakBefore(ps, j) && sum + (ps[j - 1].hyphenAfter && !ps[j].spaceBefore ? ps[j - 1].hyphenW : 0) <= avail) lastBreak = j;
                    // The first piece of a line is always taken, even when wider than the line.
                    // Without this, a piece wider than the block would make no progress and the
                    // loop would never end.
                    if (j > start && sum + gap + ps[j].w > avail) break;
                    sum += gap + ps[j].w;
                    if (ps[j].breakAfter || ps[j].pageBreakAfter) { j++; forced = true; break; }
                }
                // The line ends at the last break point that fitted. With none, it ends at the
                // first piece that did not fit, so a run of glued pieces is cut mid-run rather
                // than never.
                int end = j >= ps.Count || forced ? j : lastBreak > start ? lastBreak : j;
                // A hyphen is drawn only when the line ends at a hyphenation point with no space
                // following.
                bool hyphen = end < ps.Count && end > start && !forced && ps[end - 1].hyphenAfter && !ps[end].spaceBefore;
                // A line ending the content or ending at a forced break is treated as last and not
                // justified.
                EmitLine(r, start, end, hyphen, end >= ps.Count || forced);
                start = end;
            }
            ps.Clear();
        }

        void EmitLine(LayoutRun r, int start, int end, bool hyphen, bool last)
        {
            var ps = r.inline.GetRange(start, end - start);
            var lp = r.lp;
            float natural = ps.Select((p, i) => p.w + (i > 0 && p.spaceBefore ? p.space : 0)).Sum() + (hyphen ? ps[^1].hyphenW : 0);
            float asc = ps.Max(p => p.asc), desc = ps.Max(p => p.desc), size = ps.Max(p => p.image == null ? p.st.size : 0);
            // The line is at least font size × line spacing tall: 18 × 1.2 = 21.6. Images add to
            // the ascent but not to the size.
            float lineH = Math.Max(asc + desc, size * lp.lineSpacing);
            r.y += r.pendingMargin;
            r.pendingMargin = 0;
            var line = new GLine { y = r.y, h = lineH, pageBreakBefore = r.breakPending };
            // A page break pending from a block is used up by this line. The next one comes only
            // from this line's last piece.
            r.breakPending = ps[^1].pageBreakAfter;
            // Spare leading is split above and below the glyph box. Example: lineH 21.6, asc 14,
            // desc 4 gives a baseline of 3.6 / 2 + 14 = 15.8.
            float baseline = (lineH - asc - desc) / 2 + asc;
            float indent = r.indentPending, avail = r.w - indent;
            r.indentPending = 0;
            bool rtl = (ps.FirstOrDefault(p => p.image == null)?.st ?? r.block).dir == WordRow.Direction.RTL;
            string align = lp.alignment.useBookValue && r.block.align != "" ? r.block.align : lp.alignment.otherwiseValue.ToLowerInvariant();
            int gaps = ps.Skip(1).Count(p => p.spaceBefore);
            float extra = 0, offset = 0;
            // Justifying spreads the shortfall over the gaps. Example: avail 360, natural 330 and
            // 5 gaps give 6 extra per gap. The last line before a forced break or the end of the
            // content stays unjustified.
            if (align.StartsWith("justif") && !last && gaps > 0) extra = (avail - natural) / gaps;
            else if (align.StartsWith("cent") || (ps.Count == 1 && ps[0].image != null)) offset = (avail - natural) / 2;
            else if (align == "end" || (align == "right" && !rtl) || (align == "left" && rtl)) offset = avail - natural;
            float cursor = offset + indent;
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                float gapAfter = i + 1 < ps.Count && ps[i + 1].spaceBefore ? ps[i + 1].space + extra : 0;
                float w = p.w + (hyphen && i == ps.Count - 1 ? p.hyphenW : 0);
                // RTL lines mirror the cursor from the right edge of the block.
                float x1 = rtl ? r.x + r.w - cursor - w : r.x + cursor;
                if (p.image != null)
                {
                    var rect = new RealRect { x1 = x1, y1 = r.y + baseline - p.asc, x2 = x1 + p.w, y2 = r.y + baseline };
                    if (p.background) line.backgrounds.Add(new BackgroundImageRenderItem { path = p.image, wordNumber = p.word, rctRealClip = rect, rctRealImage = rect });
                    else line.images.Add(new ImageRenderItem { path = p.image, wordNumber = p.word, rctRealImage = rect });
                }
                else
                {
                    var details = Tuple.Create(p.st.font, p.st.size, p.fs);
                    // A word's frame covers the gap after it, on its left in RTL, so taps between
                    // words land on a word.
                    float fx2 = rtl ? x1 + w : x1 + w + gapAfter, fx1 = rtl ? x1 - gapAfter : x1;
                    var item = new WordletRenderItem { wordNumber = p.word, textToRender = p.text, fontDetails = details, xRef = p.href, direction = rtl ? WordRow.Direction.RTL : WordRow.Direction.LTR, lineBaselineOffset = baseline,
                        rctRealText = new RealRect { x1 = x1, y1 = r.y + baseline - p.asc, x2 = x1 + p.w, y2 = r.y + baseline + p.desc },
                        rctRealFrame = new RealRect { x1 = fx1, y1 = r.y, x2 = fx2, y2 = r.y + lineH } };
                    line.words.Add(item);
                    if (hyphen && i == ps.Count - 1)
                        line.words.Add(new WordletRenderItem { wordNumber = p.word, textToRender = "-", fontDetails = details, xRef = p.href, direction = rtl ? WordRow.Direction.RTL : WordRow.Direction.LTR, lineBaselineOffset = baseline,
                            rctRealText = new RealRect { x1 = x1 + p.w, y1 = item.rctRealText.y1, x2 = x1 + w, y2 = item.rctRealText.y2 }, rctRealFrame = new RealRect { x1 = x1 + p.w, y1 = r.y, x2 = x1 + w, y2 = r.y + lineH } });
                }
                cursor += w + gapAfter;
            }
            // Set only on plain LTR lines that are neither justified nor shifted. It holds the
            // space left to the right edge of the block.
            if (line.words.Count > 0 && extra == 0 && offset == 0 && !rtl) line.words[^1].appendedSnakeLength = Math.Max(0, avail + indent - cursor);
            r.y += lineH;
            r.lines.Add(line);
        }

        // PAGES *****************************************************

        /// <summary>Cuts the galley into columns and pages, and makes the word and page maps.</summary>
        void Paginate(LayoutRun r, RenderResult rr)
        {
            var lp = r.lp;
            int n = lp.columns;
            var colStart = new List<float>();
            var colLines = new List<List<GLine>>();
            foreach (var line in r.lines)
            {
                bool empty = colLines.Count == 0;
                // A page break pads the page with empty columns only if some column of the current
                // page holds lines. Otherwise the break would leave an empty page. The line then
                // starts a new column below.
                if (!empty && line.pageBreakBefore && colLines.Skip(colLines.Count - 1 - (colLines.Count - 1) % n).Any(c => c.Count > 0))
                    while (colLines.Count % n != 0) { colLines.Add(new List<GLine>()); colStart.Add(line.y); }
                else if (!empty && line.y + line.h - colStart[^1] <= r.colH + 0.01f) { colLines[^1].Add(line); continue; }
                colLines.Add(new List<GLine> { line });
                colStart.Add(line.y);
            }
            // There is always at least one page, even with no lines.
            int pages = Math.Max(1, (colLines.Count + n - 1) / n);
            var items = Enumerable.Range(0, pages).Select(_ => new PageItems { columns = Enumerable.Range(0, n).Select(_ => new ColumnRenderItems()).ToList() }).ToArray();
            int numWords = r.words.NumWordRows();
            var pageForWord = Enumerable.Repeat(-1, numWords).ToArray();
            // A word keeps the first page it appears on.
            void Map(int word, int page) { if (word >= 0 && word < numWords && pageForWord[word] == -1) pageForWord[word] = page; }
            for (int c = 0; c < colLines.Count; c++)
            {
                var col = ((List<ColumnRenderItems>)items[c / n].columns)[c % n];
                // dy moves each column's first line to padTop; dx moves it to its column.
                float dx = lp.padLeft + (c % n) * (r.colW + lp.padBetween), dy = lp.padTop - colStart[c];
                // A box's part in this column ends at the next column's start or at colH.
                float end = Math.Min(c + 1 < colLines.Count ? colStart[c + 1] : float.MaxValue, colStart[c] + r.colH);
                RealRect Shift(RealRect x) => new RealRect { x1 = x.x1 + dx, x2 = x.x2 + dx, y1 = x.y1 + dy, y2 = x.y2 + dy };
                foreach (var line in colLines[c])
                {
                    foreach (var w in line.words) { w.rctRealText = Shift(w.rctRealText); w.rctRealFrame = Shift(w.rctRealFrame); col.words.Add(w); Map(w.wordNumber, c / n); }
                    foreach (var im in line.images) { im.rctRealImage = Shift(im.rctRealImage); col.images.Add(im); Map(im.wordNumber, c / n); }
                    foreach (var bi in line.backgrounds) { bi.rctRealClip = Shift(bi.rctRealClip); bi.rctRealImage = bi.rctRealClip; col.backgroundImages.Add(bi); Map(bi.wordNumber, c / n); }
                }
                // Boxes are cut to the column's vertical span and skipped for empty columns.
                foreach (var b in r.boxes.Where(b => b.y2 > colStart[c] && b.y1 < end && colLines[c].Count > 0))
                {
                    var rect = Shift(new RealRect { x1 = b.x1, x2 = b.x2, y1 = Math.Max(b.y1, colStart[c]), y2 = Math.Min(b.y2, end) });
                    if (b.fill != null) col.fills.Add(new FillRenderItem { fillColour = b.fill, rctRealFill = rect });
                    if (b.frame != null) col.frames.Add(new FrameRenderItem { rctRealFrame = rect, colours = b.frame.colours, widths = b.frame.widths, styles = b.frame.styles });
                    // The image keeps the whole box's rectangle and is clipped to this column's
                    // part, so it continues across pages.
                    if (b.image != null) col.backgroundImages.Add(new BackgroundImageRenderItem { path = b.image, rctRealClip = rect, rctRealImage = Shift(new RealRect { x1 = b.x1, x2 = b.x2, y1 = b.y1, y2 = b.y2 }) });
                }
            }
            // Words that were not set (hidden, markers) take the page of the word before them, so
            // the map never falls back and page n + 1 starts with the word after page n's last.
            for (int i = 0; i < numWords; i++)
                pageForWord[i] = Math.Max(i > 0 ? pageForWord[i - 1] : 0, pageForWord[i]);
            var wordForPage = new int[pages];
            for (int p = 0, i = 0; p < pages; p++)
            {
                while (i < numWords && pageForWord[i] < p) i++;
                // A page with no word of its own takes the previous page's first word.
                wordForPage[p] = i < numWords && pageForWord[i] == p ? i : p > 0 ? wordForPage[p - 1] : 0;
            }
            // The maps and items are published together under the lock, so readers never see a mix
            // of layouts.
            lock (rr.pageRenderItemsLock)
            {
                rr.pageRenderItems = items;
                rr.pageNumberForWord = pageForWord;
                rr.wordNumberForPage = wordForPage;
                rr.paginationKey = lp.Key;
                rr.renderProgress = RenderResult.RenderProgress.Paginated;
            }
        }
    }
}
