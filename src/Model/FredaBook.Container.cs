/*
 * Opens a book file, picks a reader from the file's extension, and turns the content into the
 * chapters list that the rest of FredaBook loads one chapter at a time. EPUB and HTML chapters are
 * read from the file when LoadChapter asks for them. TXT, FB2 and PDF content is turned into HTML
 * while the book opens and kept in _madeChapters under made-up chapter names, and LoadChapter
 * checks there first. The constructor must end with at least one chapter and then gives each
 * chapter its own lock object. Static helpers copy a book's metadata and cover into the library,
 * move the file into the book cache, and delete cached or extracted files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Freda_Maui.Services;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model
{
    /// <summary>
    /// The book file: EPUB (zip, container.xml, OPF metadata and spine, NCX or nav table of contents), HTML
    /// (one chapter), TXT and FB2 (made into HTML chapters), PDF (a page per chapter, drawn as an image).
    /// MOBI/AZW is not read: no decoder is in the code.
    /// </summary>
    public partial class FredaBook
    {
        /// <summary>
        /// Each of these stays "" when the format supplies no value, and
        /// ReadBookAttributesFromBookFile skips empty ones.
        /// </summary>
        public string title = "", author = "", language = "";
        // The cover image: a part of the EPUB, or a file extracted from the FB2; "" for none.
        string _cover = "";
        /// <summary>
        /// The EPUB readers replace this object, FB2 adds entries to it, and HTML, TXT and PDF
        /// books leave it empty.
        /// </summary>
        public TableOfContents toc = new TableOfContents();
        /// <summary>
        /// Set once in the constructor. LoadChapter uses it to decide whether chapter parts are
        /// read from inside the archive.
        /// </summary>
        public FileTypeForHref fileType;
        string _localFile;
        /// <summary>HTML made from a TXT or FB2 book, by chapter name.</summary>
        readonly Dictionary<string, byte[]> _madeChapters = new Dictionary<string, byte[]>();

        /// <summary>
        /// _loadedBookId must be set before the switch, because AddChapter, OpenFb2 and OpenPdf use
        /// it. MOBI and unknown types reach the default case and throw.
        /// </summary>
        public FredaBook(string bookId, string localFile)
        {
            _loadedBookId = bookId;
            _localFile = localFile;
            fileType = FileTypeForPath(localFile);
            switch (fileType)
            {
                case FileTypeForHref.Epub: OpenEpub(); break;
                // An HTML book is a single chapter named by the file's own path. It has no made
                // bytes, so LoadChapter reads it with no archive path.
                case FileTypeForHref.Html: AddChapter(localFile, null); break;
                case FileTypeForHref.Text: OpenText(); break;
                case FileTypeForHref.Fb2: OpenFb2(); break;
                case FileTypeForHref.Pdf: OpenPdf(); break;
                default: throw new NotSupportedException("book file type not supported: " + Path.GetFileName(localFile));
            }
            // This also catches an EPUB whose spine matched no manifest items.
            if (chapters.Count == 0) throw new InvalidDataException("book has no chapters: " + Path.GetFileName(localFile));
            // Built only after every chapter has been added. A chapter added later would have no
            // lock.
            chapterLocks = chapters.Select(_ => new object()).ToArray();
        }

        /// <summary>
        /// The test ignores case because the path is lowercased first. A plain ".zip" gives
        /// Unknown, which makes the constructor throw. Only ".fb2.zip" is treated as FB2.
        /// </summary>
        public static FileTypeForHref FileTypeForPath(string path)
        {
            string p = path.ToLowerInvariant();
            if (p.EndsWith(".epub")) return FileTypeForHref.Epub;
            if (p.EndsWith(".html") || p.EndsWith(".htm") || p.EndsWith(".xhtml")) return FileTypeForHref.Html;
            if (p.EndsWith(".txt")) return FileTypeForHref.Text;
            if (p.EndsWith(".fb2") || p.EndsWith(".fb2.zip")) return FileTypeForHref.Fb2;
            if (p.EndsWith(".pdf")) return FileTypeForHref.Pdf;
            if (p.EndsWith(".mobi") || p.EndsWith(".azw") || p.EndsWith(".azw3")) return FileTypeForHref.Mobi;
            return FileTypeForHref.Unknown;
        }

        /// <summary>
        /// The index passed to RenderResult is chapters.Count read before the Add, so it is the new
        /// chapter's index. For example, the third chapter gets 2. A null html means the part is
        /// read from the file later.
        /// </summary>
        void AddChapter(string name, byte[]? html)
        {
            chapters.Add(new Chapter { chapterName = name, bookUri = _loadedBookId, renderResult = new RenderResult(_loadedBookId, chapters.Count) });
            // A repeated name overwrites the earlier bytes.
            if (html != null) _madeChapters[name] = html;
        }

        /// <summary>Parses chapter ch into the word cache and element tree; true when a tree was made.</summary>
        public bool LoadChapter(int ch, BookViewModel book)
        {
            // Made HTML wins. Otherwise the part is read by name, with the archive path given only
            // for EPUB and null for an HTML file.
            byte[] data = _madeChapters.TryGetValue(chapters[ch].chapterName, out var made) ? made : ReadBookPart(chapters[ch].chapterName, fileType == FileTypeForHref.Epub ? _localFile : null);
            // A null result means the part could not be read.
            if (data == null) throw new InvalidDataException("chapter cannot be read: " + chapters[ch].chapterName);
            return LoadHtmlChapterFromByteArray(ch, data, book, fileType == FileTypeForHref.Epub);
        }

        /// <summary>
        /// The Dublin Core namespace, where OPF metadata keeps title, creator and language.
        /// </summary>
        static XNamespace Dc = "http://purl.org/dc/elements/1.1/";

        void OpenEpub()
        {
            // container.xml is the fixed entry point, and it gives the OPF's path inside the
            // archive.
            XDocument container = XDocument.Parse(Encoding.UTF8.GetString(ReadBookPart("META-INF/container.xml", _localFile) ?? throw new InvalidDataException("no META-INF/container.xml")));
            // Elements are matched by local name so any namespace prefix works. First throws when
            // no rootfile exists.
            string opfPath = container.Descendants().First(e => e.Name.LocalName == "rootfile").Attribute("full-path").Value;
            // For "OEBPS/content.opf" this is "OEBPS"; for an OPF at the archive root it is "".
            // Manifest hrefs are resolved against this folder.
            _opfFolderName = Path.GetDirectoryName(opfPath) ?? "";
            // UTF8.GetString keeps a leading byte-order mark as U+FEFF, so it is trimmed before
            // the XML is parsed.
            XDocument opf = XDocument.Parse(Encoding.UTF8.GetString(ReadBookPart(opfPath, _localFile) ?? throw new InvalidDataException("no OPF " + opfPath)).TrimStart('\uFEFF'));
            title = opf.Descendants(Dc + "title").FirstOrDefault()?.Value.Trim() ?? "";
            author = opf.Descendants(Dc + "creator").FirstOrDefault()?.Value.Trim() ?? "";
            language = opf.Descendants(Dc + "language").FirstOrDefault()?.Value.Trim() ?? "";
            var items = opf.Descendants().Where(e => e.Name.LocalName == "item").ToList();
            // Manifest hrefs are relative to the OPF folder and may be percent-escaped. For
            // example, "ch%201.xhtml" becomes "ch 1.xhtml" before the paths are joined with '/'.
            string Href(XElement i) => JoinPaths(_opfFolderName, Uri.UnescapeDataString(i.Attribute("href")?.Value ?? ""), '/');
            string coverId = opf.Descendants().FirstOrDefault(e => e.Name.LocalName == "meta" && e.Attribute("name")?.Value == "cover")?.Attribute("content")?.Value;
            // An item with the EPUB 3 "cover-image" property is preferred. Failing that, the item
            // whose id matches the EPUB 2 meta name="cover" is used.
            var cover = items.FirstOrDefault(i => (i.Attribute("properties")?.Value ?? "").Split(' ').Contains("cover-image")) ?? items.FirstOrDefault(i => coverId != null && i.Attribute("id")?.Value == coverId);
            if (cover != null) _cover = Href(cover);
            // Every EPUB must have a spine; First throws without one.
            var spine = opf.Descendants().First(e => e.Name.LocalName == "spine");
            // Spine order sets chapter order. An itemref whose idref matches no manifest item is
            // skipped.
            foreach (var itemref in spine.Elements().Where(e => e.Name.LocalName == "itemref"))
            {
                var item = items.FirstOrDefault(i => i.Attribute("id")?.Value == itemref.Attribute("idref")?.Value);
                if (item != null) AddChapter(Href(item), null);
            }
            var nav = items.FirstOrDefault(i => (i.Attribute("properties")?.Value ?? "").Split(' ').Contains("nav"));
            // The NCX is found first through the spine's toc attribute, then through its media
            // type.
            var ncx = items.FirstOrDefault(i => i.Attribute("id")?.Value == spine.Attribute("toc")?.Value) ?? items.FirstOrDefault(i => i.Attribute("media-type")?.Value == "application/x-dtbncx+xml");
            try
            {
                // When both exist, the NCX wins over the EPUB 3 nav document. Entry hrefs are
                // resolved against the folder of the table-of-contents file.
                if (ncx != null)
                    toc = ReadNcx(XDocument.Parse(Encoding.UTF8.GetString(ReadBookPart(Href(ncx), _localFile)).TrimStart('\uFEFF')).Root.Elements().First(e => e.Name.LocalName == "navMap"), Path.GetDirectoryName(Href(ncx)), 0);
                else if (nav != null)
                    toc = ReadNav(XDocument.Parse(Encoding.UTF8.GetString(ReadBookPart(Href(nav), _localFile)).TrimStart('\uFEFF')).Descendants().First(e => e.Name.LocalName == "nav"), Path.GetDirectoryName(Href(nav)), 0);
            }
            catch (Exception ex)
            {
                // A broken table of contents is only logged, so the book still opens with whatever
                // toc held before.
                App.LogMessage("ERROR: FredaBook.OpenEpub: table of contents cannot be read: ", ex);
            }
        }

        /// <summary>
        /// Recurses into nested navPoints, adding one to depth at each level. A missing or
        /// non-numeric playOrder becomes 0. subEntries stays null for a leaf.
        /// </summary>
        TableOfContents ReadNcx(XElement parent, string folder, int depth)
        {
            var t = new TableOfContents();
            foreach (var np in parent.Elements().Where(e => e.Name.LocalName == "navPoint"))
            {
                int.TryParse(np.Attribute("playOrder")?.Value, out int order);
                var sub = ReadNcx(np, folder, depth + 1);
                t.entries.Add(new TocEntry
                {
                    id = np.Attribute("id")?.Value, playOrder = order, depth = depth,
                    text = np.Descendants().FirstOrDefault(e => e.Name.LocalName == "text")?.Value.Trim(),
                    href = JoinPaths(folder, Uri.UnescapeDataString(np.Elements().FirstOrDefault(e => e.Name.LocalName == "content")?.Attribute("src")?.Value ?? ""), '/'),
                    subEntries = sub.entries.Count > 0 ? sub : null
                });
            }
            return t;
        }

        /// <summary>
        /// Reads the first ol child of parent and recurses into each li. The label comes from the
        /// li's first a or span.
        /// </summary>
        TableOfContents ReadNav(XElement parent, string folder, int depth)
        {
            var t = new TableOfContents();
            var ol = parent.Elements().FirstOrDefault(e => e.Name.LocalName == "ol");
            foreach (var li in ol?.Elements().Where(e => e.Name.LocalName == "li") ?? Enumerable.Empty<XElement>())
            {
                var a = li.Elements().FirstOrDefault(e => e.Name.LocalName == "a" || e.Name.LocalName == "span");
                var sub = ReadNav(li, folder, depth + 1);
                t.entries.Add(new TocEntry
                {
                    playOrder = t.entries.Count + 1, depth = depth, text = a?.Value.Trim(),
                    href = JoinPaths(folder, Uri.UnescapeDataString(a?.Attribute("href")?.Value ?? ""), '/'),
                    subEntries = sub.entries.Count > 0 ? sub : null
                });
            }
            return t;
        }

        /// <summary>Paragraphs at blank lines (or at each line when the text has no blank lines), about 200 to a chapter.</summary>
        void OpenText()
        {
            // Strict UTF-8 (throwOnInvalid true) makes invalid bytes throw. The Latin-1 fallback
            // maps every byte to a character, so it cannot fail.
            byte[] bytes = File.ReadAllBytes(_localFile);
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }
            // CRLF is normalised first so that "\n\n" detects blank lines in Windows text.
            text = text.Replace("\r\n", "\n");
            // For "A\n\nB\nC" the paragraphs are "A" and "B\nC". Line breaks inside a paragraph
            // later become spaces, giving "B C".
            var paras = (text.Contains("\n\n") ? text.Split("\n\n") : text.Split('\n')).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            // 450 paragraphs give i = 0, 200 and 400, which makes chapters of 200, 200 and 50. The
            // i == 0 test still makes one empty chapter for an empty file, so the constructor's
            // no-chapters check does not fire.
            for (int i = 0; i == 0 || i < paras.Count; i += 200)
            {
                var sb = new StringBuilder("<html><head><title></title></head><body>");
                foreach (var p in paras.Skip(i).Take(200))
                    sb.Append("<p>").Append(WebUtility.HtmlEncode(p).Replace("\n", " ")).Append("</p>");
                // Names run "txt0.html", "txt1.html" and so on, following the chapter index.
                AddChapter("txt" + chapters.Count + ".html", Encoding.UTF8.GetBytes(sb.Append("</body></html>").ToString()));
            }
        }

        /// <summary>Each top-level section of each body becomes an HTML chapter; binaries go to the temp folder.</summary>
        void OpenFb2()
        {
            XDocument doc;
            // A ".zip" suffix means a zipped FB2. Its first entry ending in ".fb2" is parsed, and
            // First throws when there is none.
            if (_localFile.ToLowerInvariant().EndsWith(".zip"))
            {
                using var zip = ZipFile.OpenRead(_localFile);
                using var s = zip.Entries.First(e => e.FullName.ToLowerInvariant().EndsWith(".fb2")).Open();
                doc = XDocument.Load(s);
            }
            else
                doc = XDocument.Load(_localFile);
            var info = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "title-info");
            XElement? Child(XElement? e, string n) => e?.Elements().FirstOrDefault(x => x.Name.LocalName == n);
            title = Child(info, "book-title")?.Value.Trim() ?? "";
            var a = Child(info, "author");
            // Only the first author element is used. Its name parts that are present and not blank
            // are trimmed and joined with single spaces.
            author = string.Join(" ", new[] { Child(a, "first-name")?.Value, Child(a, "middle-name")?.Value, Child(a, "last-name")?.Value }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            language = Child(info, "lang")?.Value.Trim() ?? "";
            string temp = App.BookTempFolder(_loadedBookId);
            // Each binary is base64-decoded and written as "binary_" plus its cleaned id. Bad
            // base64 throws and stops the open.
            foreach (var b in doc.Root.Elements().Where(e => e.Name.LocalName == "binary"))
                File.WriteAllBytes(Path.Combine(temp, "binary_" + MakeFileName(b.Attribute("id")?.Value ?? "")), Convert.FromBase64String(b.Value.Trim()));
            // FB2 points to the cover as "#id", usually through an xlink attribute, hence the
            // local-name match. The '#' is trimmed so the path built next matches the file written
            // above.
            string coverId = Child(Child(info, "coverpage"), "image")?.Attributes().FirstOrDefault(x => x.Name.LocalName == "href")?.Value.TrimStart('#');
            if (coverId != null) _cover = Path.Combine(temp, "binary_" + MakeFileName(coverId));
            foreach (var body in doc.Root.Elements().Where(e => e.Name.LocalName == "body"))
            {
                var parts = body.Elements().Where(e => e.Name.LocalName == "section").ToList();
                var rest = body.Elements().Where(e => e.Name.LocalName != "section").ToList();
                // Content outside sections is wrapped into a leading section, but only in a body
                // with no name attribute. A named body drops that content.
                if (rest.Count > 0 && body.Attribute("name") == null) parts.Insert(0, new XElement("section", rest));
                foreach (var sec in parts)
                {
                    var sb = new StringBuilder("<html><head><title></title></head><body>");
                    Fb2ToHtml(sec, sb);
                    // Naming by chapter index keeps names unique across several bodies.
                    string name = "fb2_" + chapters.Count + ".html";
                    AddChapter(name, Encoding.UTF8.GetBytes(sb.Append("</body></html>").ToString()));
                    // Only sections with a non-empty title get a table-of-contents entry. Value
                    // joins all the title's text, paragraphs included, with no separator.
                    string label = Child(sec, "title")?.Value.Trim();
                    if (!string.IsNullOrEmpty(label))
                        toc.entries.Add(new TocEntry { playOrder = toc.entries.Count + 1, text = label, href = name });
                }
            }
        }

        /// <summary>
        /// Recursive. Text is HTML-encoded, and an element with no mapped tag still emits its
        /// children, just without a wrapping tag.
        /// </summary>
        static void Fb2ToHtml(XNode n, StringBuilder sb)
        {
            if (n is XText t) { sb.Append(WebUtility.HtmlEncode(t.Value)); return; }
            if (n is not XElement e) return;
            string href = e.Attributes().FirstOrDefault(x => x.Name.LocalName == "href")?.Value;
            string tag = e.Name.LocalName switch
            {
                "section" => "section", "title" => "h2", "subtitle" => "h3", "p" or "v" or "text-author" => "p", "emphasis" => "em", "strong" => "strong",
                "strikethrough" => "s", "sup" => "sup", "sub" => "sub", "code" => "code", "epigraph" or "cite" => "blockquote", "poem" or "stanza" => "div",
                "a" => "a", "table" => "table", "tr" => "tr", "td" => "td", "th" => "th", _ => null
            };
            // empty-line and image are handled before the children are visited, so any content
            // inside them is dropped.
            if (e.Name.LocalName == "empty-line") { sb.Append("<br/>"); return; }
            // The FB2 href is used unchanged (for example "#pic1"), HTML-encoded.
            if (e.Name.LocalName == "image") { sb.Append("<img src=\"").Append(WebUtility.HtmlEncode(href)).Append("\"/>"); return; }
            string id = e.Attribute("id")?.Value;
            // An id is kept on any mapped tag so in-book links can target it. href is copied only
            // onto a.
            if (tag != null)
                sb.Append('<').Append(tag).Append(id != null ? " id=\"" + WebUtility.HtmlEncode(id) + "\"" : "").Append(tag == "a" && href != null ? " href=\"" + WebUtility.HtmlEncode(href) + "\"" : "").Append('>');
            foreach (var c in e.Nodes()) Fb2ToHtml(c, sb);
            if (tag != null) sb.Append("</").Append(tag).Append('>');
        }

        /// <summary>Each page is drawn to a PNG in the book's temp folder and shown as the one image of a chapter.</summary>
        void OpenPdf()
        {
            // Zero or a negative count is treated as a PDF with no pages or one that cannot be
            // read.
            int pages = PdfRenderer.CountPagesInPdf(_loadedBookId, _localFile);
            if (pages <= 0) throw new InvalidDataException("PDF has no pages or cannot be read");
            title = Path.GetFileNameWithoutExtension(_localFile);
            // The setting defaults to true. A stored value that is not a bool counts as false.
            bool trim = BookLoader.GetSettingValue("trimpdfmargins", true) is bool b && b;
            string temp = App.BookTempFolder(_loadedBookId);
            for (int i = 0; i < pages; i++)
            {
                // Each page is rendered synchronously in turn. A null result produces a
                // placeholder page instead of failing the open.
                string png = PdfRenderer.GetPdfPageAsImageAsync(_loadedBookId, _localFile, i, trim).GetAwaiter().GetResult();
                string html = png == null ? "<html><body><p>Page " + (i + 1) + " cannot be rendered.</p></body></html>" : "<html><body><img src=\"" + Path.GetFileName(png) + "\"/></body></html>";
                // The chapter name is a path in the temp folder, but its content comes from
                // _madeChapters.
                AddChapter(Path.Combine(temp, "pdfPage" + i + ".html"), Encoding.UTF8.GetBytes(html));
            }
        }

        // STATIC BOOK-FILE HELPERS **********************************

        /// <summary>Copies the cover image into the thumbnails folder; its path, or "" when the book has none.</summary>
        string ExtractCover()
        {
            // An EPUB cover is read from the archive. An FB2 cover is the binary file already
            // extracted. Other types leave _cover as "", so they have no cover.
            byte[] data = _cover == "" ? null : fileType == FileTypeForHref.Epub ? ReadBookPart(_cover, _localFile) : File.Exists(_cover) ? File.ReadAllBytes(_cover) : null;
            if (data == null) return "";
            // The name is the book id's hash in 8 hex digits plus the cover's extension, or ".img"
            // when it has none. For example, hash 255 with "cover.jpg" gives "000000FF.jpg". A
            // file of the same name is overwritten.
            string path = Path.Combine(App.ThumbnailsFolder, ((uint)FredaModel.GetHashCodeForString(_loadedBookId)).ToString("X8") + (Path.GetExtension(_cover) is { Length: > 0 } ext ? ext : ".img"));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>Reads title, author, language and cover from the book file and applies them to the book.</summary>
        public static void ReadBookAttributesFromBookFile(BookViewModel bvm, string path, bool syncToOtherDevices)
        {
            try
            {
                if (FileTypeForPath(path) == FileTypeForHref.Pdf)
                    return;     // a PDF has no metadata read here, and opening it would draw every page
                // Opening the book runs the full converter. For FB2 this also writes every binary
                // to the temp folder.
                var fb = new FredaBook(bvm.BookId, path);
                var pairs = new List<object>();
                if (fb.title != "") pairs.AddRange(new object[] { "BookTitle", fb.title });
                if (fb.author != "") pairs.AddRange(new object[] { "Author", fb.author });
                if (fb.language != "") pairs.AddRange(new object[] { "Language", fb.language });
                string cover = fb.ExtractCover();
                if (cover != "") pairs.AddRange(new object[] { "CoverImageString", cover });
                if (pairs.Count > 0) MainViewModel.Instance.ApplyBookAttributeAssignments(bvm, pairs, syncToOtherDevices);
            }
            catch (Exception ex)
            {
                // Any failure, an unsupported type included, is logged and swallowed, and the book
                // keeps its current attributes.
                App.LogMessage("ERROR: FredaBook.ReadBookAttributesFromBookFile: " + path + ": ", ex);
            }
        }

        /// <summary>Moves the file into the bookcache folder under a name made from the book id; returns the new path.</summary>
        public static string MoveBookFileToBookCache(string bookId, string localFile)
        {
            try
            {
                // GetExtension would give only ".zip". The double suffix must be kept because
                // FileTypeForPath needs it to recognise FB2.
                string ext = localFile.ToLowerInvariant().EndsWith(".fb2.zip") ? ".fb2.zip" : Path.GetExtension(localFile);
                string target = Path.Combine(App.CachedBookFilesFolder, ((uint)FredaModel.GetHashCodeForString(bookId)).ToString("X8") + "_" + MakeFileName(Path.GetFileNameWithoutExtension(localFile)) + ext);
                // Full paths are compared so a file already at the target is not moved onto
                // itself.
                if (Path.GetFullPath(target) != Path.GetFullPath(localFile)) FredaModel.FileMove(localFile, target);
                return target;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: FredaBook.MoveBookFileToBookCache: ", ex);
                // On failure the caller gets the original path, which still names the file.
                return localFile;
            }
        }

        /// <summary>Deletes the book's word caches, trees and section tables.</summary>
        public static void DeleteBookDatFiles(string bookId)
        {
            // Only *.dat files are removed. Extracted images and PDF page files stay in the temp
            // folder.
            foreach (string f in Directory.EnumerateFiles(App.BookTempFolder(bookId), "*.dat"))
                FredaModel.FileDeleteIfExists(f);
            WordCacheFile.ForgetCachedFileInfo();
            WordCache.Forget(bookId);
        }

        /// <summary>Deletes the book file and everything extracted from it.</summary>
        public static void DeleteBookFiles(BookViewModel bvm)
        {
            // The book file goes first, then the whole temp folder. A failure to delete the folder
            // is logged, not thrown.
            if (!string.IsNullOrEmpty(bvm.LocalFileName)) FredaModel.FileDeleteIfExists(bvm.LocalFileName);
            WordCache.Forget(bvm.BookId);
            try { Directory.Delete(App.BookTempFolder(bvm.BookId), true); } catch (Exception ex) { App.LogMessage("ERROR: FredaBook.DeleteBookFiles: ", ex); }
            WordCacheFile.ForgetCachedFileInfo();
        }
    }
}
