/*
 * Holds a parsed EPUB chapter as a tree of EpubElement nodes and their attributes, and works on
 * that tree. It matches CSS selectors against an element and its relatives, numbers elements for
 * EPUB CFI positions, turns pseudo-element rules and list items into generated children and
 * measures text with SkiaSharp. It also writes the tree to a binary stream and reads it back.
 * Nodes whose names start with '*' are internal or generated; selector matching, sibling lists and
 * the CFI numbering skip them. Write and Read must keep the same field order for each kind of
 * node. Text runs store word-cache indexes instead of their words, except for words whose index is
 * negative.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Freda_Maui.CSS;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.control
{
    /// <summary>Where layout put an element; filled by the paginator.</summary>
    public class DisplayBox
    {
        public float x, y, w, h;
    }
}

namespace Freda_Maui.Model
{
    /// <summary>An attribute of an element: from the HTML, an inline style, a stylesheet rule or a built-in default.</summary>
    public class EpubAttribute
    {
        public string name;
        public string value;
        /// <summary>
        /// Kept with the attribute and stored by Write and Read along with the other fields.
        /// </summary>
        public int specificity;
        /// <summary>Where it came from: "html", "inline", "built-in", a selector, or a marker the loader adds.</summary>
        public string selector;
        /// <summary>
        /// A null separator array splits on any whitespace, and empty pieces are dropped; a null
        /// value gives an empty list, and each read builds a new list.
        /// </summary>
        public List<string> valueSplitAtWhiteSpace => new List<string>((value ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

        public EpubAttribute(string n, string v, int s, string sel)
        {
            name = n;
            value = v;
            specificity = s;
            selector = sel;
        }
    }

    /// <summary>A node of the EPUB3 CFI index: element position (even numbers), id and first word.</summary>
    public class ElementIndexEntry
    {
        /// <summary>
        /// Given by the parent as 2, 4, 6 in child order; the root's number comes from the caller
        /// of ConstructElementIndex.
        /// </summary>
        public int cfiIndex;
        public string name;
        public string id;
        /// <summary>
        /// The first word at or below this element in the word cache, or -1 when there is none.
        /// </summary>
        public int firstWord;
        public List<ElementIndexEntry> children = new List<ElementIndexEntry>();
    }

    public class FredaEpubRenderException : Exception
    {
        public FredaEpubRenderException() { }
        public FredaEpubRenderException(string m) : base(m) { }
    }

    /// <summary>Thrown when a settings change makes a chapter load in progress worthless.</summary>
    public class SettingsStaleException : Exception
    {
        public SettingsStaleException() { }
    }

    public partial class EpubElement
    {
        private byte[]? _nameBytes;
        public List<EpubAttribute> attributes { get; set; }
        public List<EpubElement> children;
        public WordRow.Direction defaultDirection;

        public static EpubElement Create(string n, EpubElement? p, WordRow.Direction d) => new EpubElement(n, p, d);

        /// <summary>
        /// id and className read only attributes whose selector is "html", taking the last such
        /// one; they are null when the HTML has none.
        /// </summary>
        public string id => GetHtmlAttribute("id");
        public string className => GetHtmlAttribute("class");
        public string visibility => GetAttributeStringByName("visibility");

        string GetHtmlAttribute(string n) => attributes.LastOrDefault(a => a.name == n && a.selector == "html")?.value;

        public WordRow.Direction GetDirection()
        {
            string d = GetAttributeStringByName("direction");
            // Only the exact values "rtl" and "ltr" override; anything else, including an empty
            // value, gives the direction the element was created with.
            return d == "rtl" ? WordRow.Direction.RTL : d == "ltr" ? WordRow.Direction.LTR : defaultDirection;
        }

        public bool IsRoot() => parent == null || parent.name == "*root";
        public bool IsNotOfType(string t) => name != t;
        /// <summary>
        /// Text runs without words don't count, so an element that holds only such runs matches
        /// :empty.
        /// </summary>
        public bool IsEmpty() => children.Count == 0 || children.All(c => c is EpubTextRunElement tr && (tr.contentWords == null || tr.contentWords.Count == 0));

        /// <summary>True when this element matches compound idx of the selector and the ones before it match its relatives.</summary>
        public bool MatchesSelector(Selector s, int idx)
        {
            // Works right to left: idx is the compound this element must match, and the compounds
            // before it are checked against its relatives. To test a whole selector, start with
            // idx at its last compound. Internal '*' nodes never match.
            if (idx < 0 || name.StartsWith("*") || !MatchesCompound(s.SimpleSelectors[idx]))
                return false;
            if (idx == 0)
                return true;
            // The combinator is stored on the right-hand compound and joins it to compound idx -
            // 1; null stands for the descendant combinator.
            Combinator? c = s.SimpleSelectors[idx].Combinator;
            if (c == Combinator.ChildOf)
                return NearestNonSpecialParent()?.MatchesSelector(s, idx - 1) == true;
            if (c == null)
            {
                // Descendant: any non-internal ancestor may match the rest. For "div p", a p
                // inside a span inside a div matches, because the span fails at idx 0 and the div
                // succeeds.
                for (EpubElement? a = NearestNonSpecialParent(); a != null; a = a.NearestNonSpecialParent())
                    if (a.MatchesSelector(s, idx - 1)) return true;
                return false;
            }
            if (parent == null)
                return false;
            // Siblings come from the raw parent, unlike the ancestor steps; only the earlier
            // siblings count, internal ones left out.
            var before = parent.children.TakeWhile(x => x != this).Where(x => !x.name.StartsWith("*")).ToList();
            // Adjacent sibling: only the nearest earlier sibling may match. Any other combinator
            // reaching this point accepts any earlier sibling.
            if (c == Combinator.PrecededImmediatelyBy)
                return before.Count > 0 && before.Last().MatchesSelector(s, idx - 1);
            return before.Any(x => x.MatchesSelector(s, idx - 1));
        }

        bool MatchesCompound(SimpleSelector ss)
        {
            if (!string.IsNullOrEmpty(ss.ElementName) && ss.ElementName != name) return false;
            if (!string.IsNullOrEmpty(ss.ID) && ss.ID != id) return false;
            // A compound matches only when every class it names is among the element's
            // whitespace-separated classes.
            var classes = (className ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (ss.Classes.Any(x => !classes.Contains(x))) return false;
            foreach (var (an, op, av) in ss.Attributes)
            {
                // Attribute tests read only HTML attributes, and a missing one fails the compound
                // whatever the operator.
                string v = GetHtmlAttribute(an);
                if (v == null) return false;
                // "Hyphenated" matches "en" and "en-GB" but not "english". "InList" splits on
                // single spaces only. An operator not listed here always passes.
                bool ok = op switch
                {
                    AttributeOperator.Equals => v == av,
                    AttributeOperator.InList => v.Split(' ').Contains(av),
                    AttributeOperator.Hyphenated => v == av || v.StartsWith(av + "-"),
                    AttributeOperator.EndsWith => v.EndsWith(av),
                    AttributeOperator.BeginsWith => v.StartsWith(av),
                    AttributeOperator.Contains => v.Contains(av),
                    _ => true
                };
                if (!ok) return false;
            }
            foreach (string p in ss.Pseudos)
            {
                // For "nth-child(2n+1)" the '(' is at index 9, so the text from index 10 with the
                // ')' trimmed gives arg "2n+1", and the name before '(' is "nth-child".
                string arg = p.Contains('(') ? p.Substring(p.IndexOf('(') + 1).TrimEnd(')') : "";
                // A pseudo-class not listed here fails the compound. ":not" parses its argument as
                // a selector and tests only its first compound.
                bool ok = p.Split('(')[0] switch
                {
                    "first-child" => IsFirstChild(),
                    "last-child" => IsLastChild(),
                    "first-of-type" => IsFirstChildOfType(),
                    "last-of-type" => IsLastChildOfType(),
                    "only-child" => IsOnlyChild(),
                    "only-of-type" => IsOnlyChildOfType(),
                    "nth-child" => IsNthChild(arg),
                    "nth-of-type" => IsNthChildOfType(arg),
                    "empty" => IsEmpty(),
                    "root" => IsRoot(),
                    "not" => !MatchesCompound(Selector.Parse(arg).SimpleSelectors[0]),
                    _ => false
                };
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Numbers the elements as EPUB CFI does (children 2, 4, 6 ...) and notes the first word of each.</summary>
        public ElementIndexEntry ConstructElementIndex(int cfiIndex)
        {
            var entry = new ElementIndexEntry { cfiIndex = cfiIndex, name = name, id = id, firstWord = FirstWordNumber() };
            // Internal children get no number and don't advance the count, so children p, *bullet,
            // p are numbered 2 and 4.
            int i = 0;
            foreach (EpubElement c in children)
                if (!c.name.StartsWith("*"))
                    entry.children.Add(c.ConstructElementIndex(2 * ++i));
            return entry;
        }

        int FirstWordNumber()
        {
            // A text run takes its first word's index, and an image its own word when set.
            // Otherwise the search goes depth first through the children.
            if (this is EpubTextRunElement tr && tr.contentWords?.Count > 0) return tr.contentWords[0].indexInList;
            if (this is EpubImageElement im && im.wordNumber >= 0) return im.wordNumber;
            foreach (EpubElement c in children)
            {
                int w = c.FirstWordNumber();
                if (w >= 0) return w;
            }
            return -1;
        }

        /// <summary>Turns the ::first-letter, ::before and ::after children that the CSS added into content.</summary>
        public void ProcessPseudos(BookViewModel book, int chapterNumber, string chapterFilePath, string opfFolderName)
        {
            // Children are finished before this element turns its own pseudo children into
            // content.
            foreach (EpubElement c in children.ToList())
                c.ProcessPseudos(book, chapterNumber, chapterFilePath, opfFolderName);
            var pseudos = children.Where(c => c is EpubPseudoElement).ToList();
            if (pseudos.Count > 0)
                ApplyFirstLetterBeforeAndAfterPseudos(pseudos, book, chapterNumber, chapterFilePath, opfFolderName);
        }

        /// <summary>Puts a list marker as the first child of each list item, from list-style-type (disc for UL, decimal for OL).</summary>
        public void ProcessBullets(string bookId, int chapterNumber, string chapterFilePath, string opfFolderName)
        {
            int n = 0;
            // A list with start 5 sets n to 4, so its first item is numbered 5; without start the
            // numbering begins at 1.
            if (name == "ol" && int.TryParse(GetAttributeStringByName("start"), out int st)) n = st - 1;
            foreach (EpubElement c in children.ToList())
            {
                if (c.name == "li")
                {
                    string style = c.GetAttributeStringByName("list-style-type");
                    // The item's own list-style-type comes first, then the list's, then the
                    // default for the list's tag.
                    if (style == "") style = GetAttributeStringByName("list-style-type");
                    if (style == "") style = name == "ol" ? "decimal" : "disc";
                    // Counted even when the style is "none", so hidden markers still use up
                    // numbers.
                    n++;
                    // Letter styles wrap after 26: item 27 gives (27 - 1) % 26 = 0, so "a. ".
                    // Styles not listed, "disc" among them, give a bullet.
                    string marker = style switch { "none" => null, "decimal" => n + ". ", "circle" => "◦ ", "square" => "▪ ", "lower-alpha" or "lower-latin" => (char)('a' + (n - 1) % 26) + ". ", "upper-alpha" or "upper-latin" => (char)('A' + (n - 1) % 26) + ". ", _ => "• " };
                    if (marker != null)
                    {
                        // Created without a parent and attached by hand at index 0, so the marker
                        // comes before the item's content. Its '*' name keeps it out of selector
                        // matching and the CFI index, and wordNumber -1 marks that no cache word
                        // stands behind it.
                        var m = EpubInlineContentElement.Create("*bullet", null, c.GetDirection());
                        m.contentText = marker;
                        m.wordNumber = -1;
                        m.parent = c;
                        c.children.Insert(0, m);
                    }
                }
                // Runs for every child, not only list items, so a nested list inside an item
                // numbers its own items from its own start.
                c.ProcessBullets(bookId, chapterNumber, chapterFilePath, opfFolderName);
            }
        }

        /// <summary>Measures text in layout units: width, height (ascent + descent) and the baseline below the top.</summary>
        public static void EpubMeasureText(string text, string fontName, int fontSize, EpubFontSettings settings, string bookId, object? unused, out float w, out float h, out float baseline)
        {
            // With null settings the text is measured in the regular face.
            using var paint = new SKPaint { TextSize = fontSize, Typeface = FontManager.GetTypefaceForFontName(fontName, settings?.bold == true ? "bold" : null, settings?.italic == true ? "italic" : null, bookId) };
            w = paint.MeasureText(text ?? "");
            // Skia's ascent is negative (above the baseline): ascent -12 and descent 4 give height
            // 16 and baseline 12.
            h = paint.FontMetrics.Descent - paint.FontMetrics.Ascent;
            baseline = -paint.FontMetrics.Ascent;
        }

        /// <summary>Writes the tree; text runs keep the indexes of their words in the word cache.</summary>
        public void Write(BinaryWriter w)
        {
            // Kind tags 1 to 6 name the subclasses, 0 a plain element; Read maps the same numbers
            // back, so the two tables must agree.
            int kind = this switch { EpubTextRunElement => 1, EpubImageElement => 2, EpubPseudoElement => 3, EpubBlockFirstLetterElement => 4, EpubInlineFirstLetterElement => 5, EpubInlineContentElement => 6, _ => 0 };
            w.Write(kind);
            w.Write(name);
            w.Write((int)defaultDirection);
            w.Write(attributes.Count);
            // Null attribute fields are written as "" and come back as "", not null.
            foreach (var a in attributes) { w.Write(a.name ?? ""); w.Write(a.value ?? ""); w.Write(a.specificity); w.Write(a.selector ?? ""); }
            switch (this)
            {
                case EpubTextRunElement t:
                    w.Write(t.firstLetterSuppressed);
                    w.Write(t.contentWords.Count);
                    // A cached word writes only its index. A word with a negative index writes its
                    // text and flags inline, and Read gets the flags back with ReadUInt16, so the
                    // flags' width must match that.
                    foreach (var r in t.contentWords) { w.Write(r.indexInList); if (r.indexInList < 0) { w.Write(r.s ?? ""); w.Write(r.flags); } }
                    break;
                case EpubImageElement im: w.Write(im.imagePath ?? ""); w.Write(im.imageSetWidth); w.Write(im.imageSetHeight); w.Write(im.wordNumber); break;
                case EpubPseudoElement p: w.Write(p.pseudoName ?? ""); break;
                case EpubBlockFirstLetterElement b: w.Write(b.firstLetter ?? ""); w.Write(b.wordNumber); break;
                case EpubInlineFirstLetterElement f: w.Write(f.firstLetter ?? ""); w.Write(f.wordNumber); break;
                case EpubInlineContentElement ic: w.Write(ic.contentText ?? ""); w.Write(ic.wordNumber); break;
            }
            // Children follow their parent depth first, each after its count, which is the order
            // Read expects.
            w.Write(children.Count);
            foreach (var c in children) c.Write(w);
        }

        public static EpubElement Read(BinaryReader r, EpubElement? parent, WordCacheFile words)
        {
            int kind = r.ReadInt32();
            string n = r.ReadString();
            var d = (WordRow.Direction)r.ReadInt32();
            EpubElement e = kind switch
            {
                1 => EpubTextRunElement.Create(n, parent, d),
                2 => EpubImageElement.Create(n, parent, "", d),
                3 => EpubPseudoElement.Create(n, parent, d),
                4 => EpubBlockFirstLetterElement.Create(n, parent, d),
                5 => EpubInlineFirstLetterElement.Create(n, parent, d),
                6 => EpubInlineContentElement.Create(n, parent, d),
                _ => Create(n, parent, d)
            };
            // Drops any attributes the constructor may have set, so the element holds just the
            // stored list.
            e.attributes.Clear();
            int na = r.ReadInt32();
            for (int i = 0; i < na; i++) e.attributes.Add(new EpubAttribute(r.ReadString(), r.ReadString(), r.ReadInt32(), r.ReadString()));
            switch (e)
            {
                case EpubTextRunElement t:
                    t.firstLetterSuppressed = r.ReadBoolean();
                    int nw = r.ReadInt32();
                    for (int i = 0; i < nw; i++)
                    {
                        int ix = r.ReadInt32();
                        // A non-negative index is looked up in the word cache given to Read.
                        // Inline words get indexInList -1, as they had when written.
                        t.contentWords.Add(ix >= 0 ? words.GetWordRow(ix) : new WordRow { s = r.ReadString(), flags = r.ReadUInt16(), indexInList = -1 });
                    }
                    break;
                case EpubImageElement im: im.imagePath = r.ReadString(); im.imageSetWidth = r.ReadSingle(); im.imageSetHeight = r.ReadSingle(); im.wordNumber = r.ReadInt32(); break;
                case EpubPseudoElement p: p.pseudoName = r.ReadString(); break;
                case EpubBlockFirstLetterElement b: b.firstLetter = r.ReadString(); b.wordNumber = r.ReadInt32(); break;
                case EpubInlineFirstLetterElement f: f.firstLetter = r.ReadString(); f.wordNumber = r.ReadInt32(); break;
                case EpubInlineContentElement ic: ic.contentText = r.ReadString(); ic.wordNumber = r.ReadInt32(); break;
            }
            int nc = r.ReadInt32();
            // Each child is read with e as its parent; the tree is rebuilt through those parent
            // links, not through the returned value.
            for (int i = 0; i < nc; i++) Read(r, e, words);
            return e;
        }
    }

    /// <summary>A run of words of the text between tags.</summary>
    public class EpubTextRunElement : EpubElement
    {
        public List<WordRow> contentWords { get; set; } = new List<WordRow>();
        /// <summary>
        /// Written and read with the run, so the state survives a round trip through the stream.
        /// </summary>
        public bool firstLetterSuppressed;
        protected EpubTextRunElement(string n, EpubElement? p, WordRow.Direction d) : base(n, p, d) { }
        public static new EpubTextRunElement Create(string n, EpubElement? p, WordRow.Direction d) => new EpubTextRunElement(n, p, d);
    }

    /// <summary>An image; its size from the HTML (-1 when not given) and its word in the cache.</summary>
    public class EpubImageElement : EpubElement
    {
        public string imagePath;
        /// <summary>
        /// -1 means the HTML gave no width or height.
        /// </summary>
        public float imageSetWidth = -1, imageSetHeight = -1;
        public int wordNumber = -1;
        protected EpubImageElement(string n, EpubElement? p, WordRow.Direction d) : base(n, p, d) { }
        /// <summary>
        /// Read creates the image with an empty path and then sets the stored one.
        /// </summary>
        public static EpubImageElement Create(string n, EpubElement? p, string path, WordRow.Direction d) => new EpubImageElement(n, p, d) { imagePath = path };
    }

    /// <summary>A ::before, ::after or ::first-letter rule waiting to be turned into content.</summary>
    public class EpubPseudoElement : EpubElement
    {
        public string pseudoName;
        protected EpubPseudoElement(string n, EpubElement? p, WordRow.Direction d) : base(n, p, d) { }
        public static new EpubPseudoElement Create(string n, EpubElement? p, WordRow.Direction d) => new EpubPseudoElement(n, p, d);
    }

    public class EpubBlockFirstLetterElement : EpubElement
    {
        public string firstLetter;
        public int wordNumber = -1;
        protected EpubBlockFirstLetterElement(string n, EpubElement? p, WordRow.Direction d) : base(n, p, d) { }
        public static new EpubBlockFirstLetterElement Create(string n, EpubElement? p, WordRow.Direction d) => new EpubBlockFirstLetterElement(n, p, d);
    }

    public class EpubInlineFirstLetterElement : EpubElement
    {
        public string firstLetter;
        public int wordNumber = -1;
        protected EpubInlineFirstLetterElement(string n, EpubElement? p, WordRow.Direction d) : base(n, p, d) { }
        public static new EpubInlineFirstLetterElement Create(string n, EpubElement? p, WordRow.Direction d) => new EpubInlineFirstLetterElement(n, p, d);
    }

    /// <summary>Generated text (CSS content, list markers); wordNumber -1 when no cache word stands behind it.</summary>
    public class EpubInlineContentElement : EpubElement
    {
        public string contentText;
        public int wordNumber = -1;
        protected EpubInlineContentElement(string n, EpubElement? p, WordRow.Direction d) : base(n, p, d) { }
        public static new EpubInlineContentElement Create(string n, EpubElement? p, WordRow.Direction d) => new EpubInlineContentElement(n, p, d);
    }
}
