using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Freda_Maui.Model
{
    /// <summary>One chapter of the open book: its file, and what loading and pagination made of it.</summary>
    public class Chapter
    {
        public string bookUri;
        /// <summary>Path of the chapter: inside the EPUB zip, or of the file itself.</summary>
        public string chapterName;
        public RenderResult? renderResult;
        public TableOfSections? tableOfSections;
    }

    /// <summary>A rectangle in layout units (surface pixels = value x display density).</summary>
    public class RealRect
    {
        public float x1, y1, x2, y2;
        public float w => x2 - x1;
        public float h => y2 - y1;
    }

    /// <summary>The element tree of a chapter and, once paginated, its pages.</summary>
    public class RenderResult
    {
        public enum RenderProgress { NotLoaded, Loading, Loaded, LoadFailed, Paginating, Paginated, PaginateFailed }

        public string bookId;
        public int chapter;
        public RenderProgress renderProgress = RenderProgress.NotLoaded;
        public object pageRenderItemsLock = new object();
        public int[] pageNumberForWord = Array.Empty<int>();
        public int[] wordNumberForPage = Array.Empty<int>();
        public PageItems[]? pageRenderItems;
        public EpubElement? loadedRootEpubElement;
        public string loadKey = "";
        public string paginationKey = "";
        public ElementIndexEntry? index;

        public RenderResult(string bookId, int chapter)
        {
            this.bookId = bookId;
            this.chapter = chapter;
        }

        string TreeFile(string key) => Path.Combine(App.BookTempFolder(bookId), "Tree_" + key + "_" + chapter + ".dat");

        public void DiscardParseResults()
        {
            loadedRootEpubElement = null;
            index = null;
            pageRenderItems = null;
            paginationKey = "";
        }

        /// <summary>Writes the element tree beside the word cache, so that a reopened book need not parse again.</summary>
        public bool SaveParseResults()
        {
            if (loadedRootEpubElement == null) return false;
            try
            {
                string file = TreeFile(loadKey);
                using (var w = new BinaryWriter(FredaModel.OpenFileForWrite(file + ".tmp")))
                    loadedRootEpubElement.Write(w);
                FredaModel.FileMove(file + ".tmp", file);
                return true;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: RenderResult.SaveParseResults: ", ex);
                return false;
            }
        }

        /// <summary>Reads the tree saved for this key, with its words from the cache; rebuilds the index from it.</summary>
        public bool LoadParseResults(string key, WordCacheFile words)
        {
            try
            {
                if (!FredaModel.FileExists(TreeFile(key))) return false;
                using (var r = new BinaryReader(FredaModel.OpenFileForRead(TreeFile(key))))
                    loadedRootEpubElement = EpubElement.Read(r, null, words);
                loadKey = key;
                index = loadedRootEpubElement.ConstructElementIndex(-1);
                return true;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: RenderResult.LoadParseResults: ", ex);
                loadedRootEpubElement = null;
                return false;
            }
        }

        /// <summary>The index is rebuilt from the saved tree when it is read back, so nothing more is written.</summary>
        public bool SaveIndex() => loadedRootEpubElement != null;
    }

    /// <summary>One page: its columns, or null while not ready.</summary>
    public class PageItems
    {
        public IEnumerable<ColumnRenderItems>? columns;
    }

    /// <summary>What one column of a page draws, in drawing order.</summary>
    public class ColumnRenderItems
    {
        public List<FillRenderItem> fills = new();
        public List<FrameRenderItem> frames = new();
        public List<BackgroundImageRenderItem> backgroundImages = new();
        public List<WordletRenderItem> words = new();
        public List<ImageRenderItem> images = new();
        public List<OutlineRenderItem> outlines = new();
    }

    public class FillRenderItem
    {
        public FColour fillColour;
        public RealRect rctRealFill;
    }

    /// <summary>Borders of a box: one colour, width and style per side (top, right, bottom, left).</summary>
    public class FrameRenderItem
    {
        public RealRect rctRealFrame;
        public FColour[] colours = new FColour[4];
        public float[] widths = new float[4];
        public string[] styles = new string[4];
    }

    public class OutlineRenderItem
    {
        public RealRect rctRealOutline;
        public FColour colour;
        public float width;
    }

    public class BackgroundImageRenderItem
    {
        public string path;
        public int wordNumber = -1;
        public RealRect rctRealClip;
        public RealRect rctRealImage;
    }

    public class ImageRenderItem
    {
        public string path;
        public int wordNumber = -1;
        public RealRect rctRealImage;
    }

    public class WordletRenderItem
    {
        public int wordNumber;
        public string textToRender;
        public RealRect rctRealText;
        public RealRect rctRealFrame;
        public Tuple<string, float, EpubFontSettings>? fontDetails;
        public string? xRef;
        public WordRow.Direction direction;
        public float appendedSnakeLength;
        public float lineBaselineOffset;
    }

    /// <summary>How a run of text is set; instances are shared by the words that use them and compared by reference.</summary>
    public class EpubFontSettings
    {
        public enum NoneSingleDouble { None, Single, Double }
        public string color = "black";
        public bool bold, italic, small, allCaps, superscript, subscript;
        public NoneSingleDouble strikethrough, underline;
    }

    /// <summary>A CSS colour resolved to bytes; what cannot be read takes the fallback given.</summary>
    public class FColour
    {
        public byte R, G, B, A = 255;

        public FColour(string css, byte r, byte g, byte b)
        {
            R = r; G = g; B = b;
            css = (css ?? "").Trim().ToLowerInvariant();
            var m = System.Text.RegularExpressions.Regex.Match(css, @"^rgba?\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)\s*(?:,\s*([\d.]+)\s*)?\)$");
            if (css == "link")
                (R, G, B) = ((byte)0, (byte)0, (byte)238);
            else if (m.Success)
            {
                R = (byte)Math.Min(255, int.Parse(m.Groups[1].Value)); G = (byte)Math.Min(255, int.Parse(m.Groups[2].Value)); B = (byte)Math.Min(255, int.Parse(m.Groups[3].Value));
                if (m.Groups[4].Success) A = (byte)(255 * Math.Clamp(double.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture), 0, 1));
            }
            else if (SKColor.TryParse(css, out SKColor c) || SKColor.TryParse(NamedColour(css), out c))
                (R, G, B, A) = (c.Red, c.Green, c.Blue, c.Alpha);
            else if (css == "transparent")
                A = 0;
        }

        static string NamedColour(string n)
        {
            var f = typeof(SKColors).GetField(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
            return f?.GetValue(null) is SKColor c ? c.ToString() : "";
        }

        /// <summary>Maps the colour into the reader's scheme: dark book colours towards fg, light ones towards bg.</summary>
        public FColour Monochrome(SKColor fg, SKColor bg)
        {
            float t = (R * 0.299f + G * 0.587f + B * 0.114f) / 255f;
            byte Mix(byte f, byte b) => (byte)(f + (b - f) * t);
            return new FColour("", Mix(fg.Red, bg.Red), Mix(fg.Green, bg.Green), Mix(fg.Blue, bg.Blue)) { A = A };
        }
    }

    /// <summary>Line positions of a font as fractions of its size below the top of the text.</summary>
    public class FontLineMetrics
    {
        public float StrikethroughPosition = 0.7f;
        public float UnderlinePosition = 0.9f;
    }

    /// <summary>Typefaces by name: the book's embedded fonts, then the system's, then the default.</summary>
    public static class FontManager
    {
        static readonly Dictionary<string, SKTypeface> _Cache = new();

        public static SKTypeface GetTypefaceForFontName(string name, string? weight, string? style, string bookId)
        {
            string key = name + "|" + weight + "|" + style + "|" + bookId;
            lock (_Cache)
            {
                if (_Cache.TryGetValue(key, out var tf)) return tf;
                var fs = new SKFontStyle(weight == "bold" ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal, style == "italic" ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                string embedded = string.IsNullOrEmpty(bookId) ? null : Directory.EnumerateFiles(App.BookTempFolder(bookId)).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase) && (f.EndsWith(".ttf") || f.EndsWith(".otf")));
                tf = embedded != null ? SKTypeface.FromFile(embedded) : null;
                tf ??= name == "normal" ? null : SKFontManager.Default.MatchFamily(name, fs);
                tf ??= FallbackFamilies(name).Select(f => SKFontManager.Default.MatchFamily(f, fs)).FirstOrDefault(t => t != null) ?? SKTypeface.FromFamilyName(null, fs) ?? SKTypeface.Default;
                return _Cache[key] = tf;
            }
        }

        /// <summary>Installed families to try when the named one is missing: serif, monospace or sans, by the name.</summary>
        static string[] FallbackFamilies(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("mono") || n.Contains("courier") || n.Contains("code")) return new[] { "Noto Sans Mono", "DejaVu Sans Mono", "Liberation Mono" };
            if (n == "normal" || (n.Contains("serif") && !n.Contains("sans")) || n.Contains("times") || n.Contains("georgia")) return new[] { "Noto Serif", "DejaVu Serif", "Liberation Serif" };
            return new[] { "Noto Sans", "DejaVu Sans", "Liberation Sans" };
        }

        public static FontLineMetrics GetFontMetricsForFontName(string name, string? weight, string? style, string bookId)
        {
            using var p = new SKPaint { TextSize = 100, Typeface = GetTypefaceForFontName(name, weight, style, bookId) };
            var m = p.FontMetrics;
            float top = -m.Ascent;
            var r = new FontLineMetrics();
            if (m.StrikeoutPosition is float s) r.StrikethroughPosition = (top + s) / 100f;
            if (m.UnderlinePosition is float u) r.UnderlinePosition = (top + u) / 100f;
            return r;
        }

        public static List<string> ListFontFamilyAssets() => SKFontManager.Default.FontFamilies.Distinct().OrderBy(f => f).ToList();
    }

    /// <summary>A SECTION or ARTICLE of a chapter: where it starts and ends, its label and nesting depth.</summary>
    public class Section
    {
        public WordRef sectionStart;
        public WordRef? sectionEnd;
        public string label = "";
        public string tag;
        public int depth;
    }

    /// <summary>The sections of a chapter and the chapter's label (its title or first heading).</summary>
    public class TableOfSections
    {
        public List<Section> sections = new List<Section>();
        public string chapterLabel = "";
    }

    /// <summary>
    /// The words and labels of the chapters being written or read, over WordCacheFile, under the key of
    /// the settings they were made with (BookLoader.WORDS_KEY).
    /// </summary>
    public static class WordCache
    {
        static readonly Dictionary<(string, int), WordCacheFile> _Files = new();

        /// <summary>The chapter's words, read from disc when they are not in memory.</summary>
        public static WordCacheFile GetCacheFile(string bookId, int ch)
        {
            string key = BookLoader.WORDS_KEY(bookId, ch);
            lock (_Files)
            {
                if (!_Files.TryGetValue((bookId, ch), out var f) || !f.Matches(bookId, ch, key))
                {
                    f = new WordCacheFile(bookId, ch, key);
                    if (WordCacheFile.WordsExist(bookId, ch, key)) f.LoadFromDisc();
                    _Files[(bookId, ch)] = f;
                }
                return f;
            }
        }

        public static void EmptyWordsAndLabels(string bookId, int ch)
        {
            var f = new WordCacheFile(bookId, ch, BookLoader.WORDS_KEY(bookId, ch));
            f.ClearRowsAndDeleteFile();
            lock (_Files) _Files[(bookId, ch)] = f;
        }

        public static void AddWord(string bookId, int ch, WordRow w) => GetCacheFile(bookId, ch).AddWordRow(w);

        public static void AddLabel(string id, WordRef wr, string bookId) => GetCacheFile(bookId, wr.c).AddLabelRow(new LabelRow { id = id, chapter = wr.c, word = wr.w });

        public static int GetNumWordsWritten(string bookId, int ch) => GetCacheFile(bookId, ch).NumWordRows();

        public static WordRow LastWord(string bookId, int ch) => GetCacheFile(bookId, ch).LastWordRow();

        public static void SetLineBreakOnLastWord(string bookId, int ch)
        {
            var w = LastWord(bookId, ch);
            if (w != null) w.lineBreakAfter = true;
        }

        public static void SetPageBreakOnLastWord(string bookId, int ch)
        {
            var w = LastWord(bookId, ch);
            if (w != null) w.pageBreakAfter = true;
        }

        public static void FlushAndCloseCache(string bookId, int ch) => GetCacheFile(bookId, ch).SaveToDisc();

        /// <summary>Drops the book's chapters from memory (on close).</summary>
        public static void Forget(string bookId)
        {
            lock (_Files)
                foreach (var k in _Files.Keys.Where(k => k.Item1 == bookId).ToList()) _Files.Remove(k);
        }
    }
}
