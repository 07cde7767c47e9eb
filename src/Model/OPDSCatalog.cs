/*
 * Turns an OPDS or Atom catalog file into a list of entries, a catalog title and optional next and
 * previous navigation entries, and can flatten the list into one backslash-separated string. The
 * path-taking constructor runs Load, which streams the XML with an XmlReader. Load builds one
 * OPDSEntry per entry element and passes it to AddEntry when the element closes. Links found
 * outside any entry become entries of their own. Relative hrefs are made absolute against the
 * catalog's own URI by AppendPath. AddEntry decides whether an entry joins the list or becomes
 * relNext or relPrevious, and SaveToString reads the list afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

namespace Freda_Maui.Model
{
    public class OPDSCatalog
    {
        /// <summary>
        /// Set from the first title element met outside any entry, with newlines turned into
        /// spaces. It stays empty if the file has none, and SaveToString writes it as the first
        /// field.
        /// </summary>
        public string catalogTitle;
        /// <summary>
        /// Receives the OPDSEntry objects that AddEntry accepts, in document order. SaveToString
        /// serializes at most the first 50 of them.
        /// </summary>
        public List<SourceCatalogEntry> entries;
        /// <summary>
        /// Holds the feed link whose rel is "previous" or "prev" in any letter case, or null if
        /// there is none. When several such links appear, the last one wins.
        /// </summary>
        public OPDSEntry relPrevious = null;
        /// <summary>
        /// Holds the feed link whose rel is "next" in any letter case, or null if there is none.
        /// When several appear, the last one wins.
        /// </summary>
        public OPDSEntry relNext = null;

        #region --Constructors--
        /// <summary>
        /// Gives an empty catalog with no title and no entries, without touching any file.
        /// </summary>
        public OPDSCatalog()
        {
            catalogTitle = "";
            entries = new List<SourceCatalogEntry>();
        }

        /// <summary>
        /// Parses the file at filePath right away. uriString is the address the catalog came from
        /// and serves as the base for relative links. The boolean result of Load is not kept, so a
        /// failed parse leaves only the title and entries gathered before the failure, and the
        /// error reaches nothing but the log.
        /// </summary>
        public OPDSCatalog(string filePath, string uriString)
        {
            catalogTitle = "";
            entries = new List<SourceCatalogEntry>();
            Load(filePath, uriString);
        }
        #endregion

        #region --Private functions--

        /// <summary>
        /// Returns true after reading the whole document, and false if any exception escapes the
        /// parsing loop. The reader and the stream are disposed on both paths. Three locals carry
        /// state from one node to the next: curEntry is non-null only between an entry's start and
        /// end tags, curEntryTitle holds that entry's title text until a link decides which title
        /// to use, and isAuthorTag marks that the reader is inside an author element.
        /// </summary>
        private bool Load(string filePath, string uriString)
        {
            XmlReader reader = null;
            Stream fileStream = null;

            try
            {

                // Opens the file through the model's helper. The stream is disposed by this method
                // on the success path and on the failure path.
                fileStream = FredaModel.OpenFileForRead(filePath);

                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // Under the default Prohibit setting, a catalog with a DOCTYPE would make
                // XmlReader throw. Ignore lets such files parse while skipping the DTD.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;

                reader = XmlReader.Create(fileStream, readerSettings);
                // Skips the declaration, comments and whitespace to land on the root element. The
                // loop's first Read then moves past the root, so the root element itself never
                // reaches the switch.
                reader.MoveToContent();
                OPDSEntry curEntry = null;
                string curEntryTitle = "";
                bool isAuthorTag = false;
                // ReadElementContentAsString consumes a whole element, including its end tag, and
                // leaves the reader on the next node. After such a read, skipRead is set so the
                // next pass handles that node without calling Read again. Without it, a sibling
                // directly after a title, id or name would be skipped.
                bool skipRead = false;

                while (skipRead || reader.Read())
                {
                    skipRead = false;

                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                        {
                            // Starting with an empty author lets the name handling below decide
                            // whether a comma is needed. Clearing curEntryTitle stops a title from
                            // the previous entry being reused when this entry has no title of its
                            // own.
                            if (reader.Name == "entry")
                            {
                                curEntry = new OPDSEntry();
                                curEntry.author = "";
                                curEntryTitle = "";
                            }

                            //Read some details from the entry
                            else if (curEntry != null && reader.Name == "title")
                            {
                                try
                                {
                                    // ReadElementContentAsString throws when the element has child
                                    // elements, such as markup inside the title. The fallback
                                    // keeps that inner markup as text. "[-]" marks a title that
                                    // could not be read at all.
                                    curEntryTitle = reader.ReadElementContentAsString();
                                    skipRead = true;
                                }
                                catch (System.Exception)
                                {
                                    try
                                    {
                                        curEntryTitle = reader.ReadInnerXml();
                                    }
                                    catch (Exception)
                                    {
                                        // The link branches below treat "[-]" like an empty title
                                        // and use the link's own title attribute instead when it
                                        // has one.
                                        curEntryTitle = "[-]";
                                    }
                                }
                            }

                            //If the title tag appears not in the entry but on the document level,
                            //treat it as the catalog title. This is not an OPDS standard but this is
                            //what Calibre and MyHibrary generate.
                            else if (curEntry == null && reader.Name == "title")
                            {
                                // Only the first document-level title is kept. This read has no
                                // fallback, so a feed title with child elements throws into the
                                // outer catch and ends the whole Load.
                                String title = reader.ReadElementContentAsString();
                                skipRead = true;

                                if (catalogTitle == "")
                                    catalogTitle = title.Replace('\n', ' ');
                            }

                            else if (curEntry != null && reader.Name.Contains("language"))
                            {
                                // Contains, rather than equality, lets prefixed element names such
                                // as dc:language or dcterms:language match. The same
                                // read-then-inner-XML fallback as for the title applies.
                                try
                                {
                                    curEntry.language = reader.ReadElementContentAsString();
                                    skipRead = true;
                                }
                                catch (System.Exception)
                                {
                                    try
                                    {
                                        curEntry.language = reader.ReadInnerXml();
                                    }
                                    catch (Exception)
                                    {
                                        curEntry.language = "[-]";
                                    }
                                }
                            }

                            else if (curEntry != null && reader.Name == "content")
                            {
                                try
                                {
                                    // Content often carries markup. When plain text cannot be
                                    // read, the raw inner XML is kept, and "[-]" is used only if
                                    // that fails too.
                                    curEntry.content = reader.ReadElementContentAsString();
                                    skipRead = true;
                                }
                                catch (System.Exception)
                                {
                                    try
                                    {
                                        curEntry.content = reader.ReadInnerXml();
                                    }
                                    catch (Exception)
                                    {
                                        curEntry.content = "[-]";
                                    }
                                }
                            }

                            else if (curEntry != null && reader.Name == "summary")
                            {
                                try
                                {
                                    // Summary has a single fallback: if its text cannot be read,
                                    // it becomes "[-]" rather than raw inner XML.
                                    curEntry.summary = reader.ReadElementContentAsString();
                                    skipRead = true;
                                }
                                catch (System.Exception)
                                {
                                    curEntry.summary = "[-]";
                                }
                            }

                            else if (curEntry != null && reader.Name == "id")
                            {
                                // Unlike the other fields, id has no local try/catch. An id
                                // element with child elements therefore throws into the outer
                                // catch and stops parsing of the rest of the file.
                                curEntry.id = reader.ReadElementContentAsString();
                                skipRead = true;
                            }


                            else if (curEntry != null && reader.Name == "link")
                            {
                                // GetAttribute does not move the reader, so no skipRead is needed
                                // here; the next Read steps past the link. Each branch below sets
                                // curEntry.title at this moment, so a title element is only used
                                // if it comes before the link inside the entry.
                                string type = reader.GetAttribute("type");
                                string href = reader.GetAttribute("href");
                                string rel = reader.GetAttribute("rel");
                                string curEntryAttr = reader.GetAttribute("title");

                                // A navigation link makes the entry open another catalog page. It
                                // is ignored once a book link has been chosen, so a download is
                                // not replaced by navigation. Among several navigation links, the
                                // last one wins.
                                if (type != null && type.Contains("application/atom+xml") && !curEntry.isBookHref)
                                {
                                    // AppendPath runs only when the catalog itself was fetched
                                    // over http or https and the href is not already an http or
                                    // https address. Hrefs in catalogs read from other sources
                                    // stay as written.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    if (curEntryTitle == "[-]" || curEntryTitle == "")
                                    {
                                        if (curEntryAttr != null && curEntryAttr != "")
                                            curEntry.title = curEntryAttr;
                                        else
                                            curEntry.title = curEntryTitle;
                                    }
                                    else
                                        curEntry.title = curEntryTitle;

                                    curEntry.href = href;
                                    curEntry.isBookHref = false;
                                }
                                else if (type != null && type == "text/html" && rel != null && rel.Contains("acquisition/buy"))
                                {
                                    // This buy check sits before the generic text/html branch, so
                                    // a buy link is not taken as a page link. It ignores
                                    // isBookHref and replaces any earlier choice. It prefixes
                                    // "[$]" to whatever title an earlier link of this entry set,
                                    // not to curEntryTitle. Setting fileType to Unknown lets a
                                    // later EPUB, FB2, MOBI or PDF acquisition link replace it.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    curEntry.title = "[$]" + curEntry.title;
                                    curEntry.href = href;
                                    curEntry.isBookHref = true;
                                    curEntry.fileType = FileTypeForHref.Unknown;
                                }
                                else if (type != null && type.Contains("text/html") && !curEntry.isBookHref)
                                {
                                    // Any other HTML link is treated like a navigation link, with
                                    // the same title choice. It too is ignored once a book link
                                    // has been picked.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    if (curEntryTitle == "[-]" || curEntryTitle == "")
                                    {
                                        if (curEntryAttr != null && curEntryAttr != "")
                                            curEntry.title = curEntryAttr;
                                        else
                                            curEntry.title = curEntryTitle;
                                    }
                                    else
                                        curEntry.title = curEntryTitle;

                                    curEntry.href = href;
                                    curEntry.isBookHref = false;
                                }
                                else if (type != null && type == "application/epub+zip" && rel != null && rel.Contains("acquisition"))
                                {
                                    // The acquisition branches rank formats. EPUB is taken
                                    // unconditionally, FB2 only if no EPUB was chosen, MOBI only
                                    // if neither EPUB nor FB2 was, and PDF only if none of those
                                    // three was. So the best format wins whatever the link order.
                                    // For example, links ordered pdf, epub, mobi first set Pdf,
                                    // then Epub replaces it, and the mobi link is skipped because
                                    // fileType is already Epub.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    if (curEntryTitle == "[-]" || curEntryTitle == "")
                                    {
                                        if (curEntryAttr != null && curEntryAttr != "")
                                            curEntry.title = curEntryAttr;
                                        else
                                            curEntry.title = curEntryTitle;
                                    }
                                    else
                                        curEntry.title = curEntryTitle;

                                    curEntry.href = href;
                                    curEntry.isBookHref = true;
                                    // Recording the format is what lets the later FB2, MOBI and
                                    // PDF branches see that an EPUB is already chosen and leave it
                                    // in place.
                                    curEntry.fileType = FileTypeForHref.Epub;
                                }
                                else if (type != null && type == "application/fb2+zip" && rel != null && rel.Contains("acquisition"))
                                {
                                    // An EPUB chosen by an earlier link of the entry is kept;
                                    // otherwise this link replaces whatever was chosen before.
                                    if (curEntry.fileType != FileTypeForHref.Epub)
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        if (curEntryTitle == "[-]" || curEntryTitle == "")
                                        {
                                            if (curEntryAttr != null && curEntryAttr != "")
                                                curEntry.title = curEntryAttr;
                                            else
                                                curEntry.title = curEntryTitle;
                                        }
                                        else
                                            curEntry.title = curEntryTitle;

                                        curEntry.href = href;
                                        curEntry.isBookHref = true;
                                        curEntry.fileType = FileTypeForHref.Fb2;
                                    }
                                }
                                else if (type != null && type == "application/x-mobipocket-ebook" && rel != null && rel.Contains("acquisition"))
                                {
                                    if (curEntry.fileType != FileTypeForHref.Epub && curEntry.fileType != FileTypeForHref.Fb2)
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        if (curEntryTitle == "[-]" || curEntryTitle == "")
                                        {
                                            if (curEntryAttr != null && curEntryAttr != "")
                                                curEntry.title = curEntryAttr;
                                            else
                                                curEntry.title = curEntryTitle;
                                        }
                                        else
                                            curEntry.title = curEntryTitle;

                                        curEntry.href = href;
                                        curEntry.isBookHref = true;
                                        curEntry.fileType = FileTypeForHref.Mobi;
                                    }
                                }
                                else if (type != null && type.Contains("pdf") && rel != null && rel.Contains("acquisition"))
                                {
                                    // Contains("pdf") accepts any type that mentions pdf, such as
                                    // application/pdf.
                                    if (curEntry.fileType != FileTypeForHref.Epub && curEntry.fileType != FileTypeForHref.Fb2 && curEntry.fileType != FileTypeForHref.Mobi)
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        if (curEntryTitle == "[-]" || curEntryTitle == "")
                                        {
                                            if (curEntryAttr != null && curEntryAttr != "")
                                                curEntry.title = curEntryAttr;
                                            else
                                                curEntry.title = curEntryTitle;
                                        }
                                        else
                                            curEntry.title = curEntryTitle;

                                        curEntry.href = href;
                                        curEntry.isBookHref = true;
                                        curEntry.fileType = FileTypeForHref.Pdf;
                                    }
                                }
                                else if (type != null && type == "text/plain" && rel != null && rel.Contains("acquisition") && curEntry.href == "")
                                {
                                    // Plain text is the lowest choice. It is taken only while
                                    // curEntry.href is still the empty string, so it does not
                                    // replace a link that has already stored a non-empty href.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    if (curEntryTitle == "[-]" || curEntryTitle == "")
                                    {
                                        if (curEntryAttr != null && curEntryAttr != "")
                                            curEntry.title = curEntryAttr;
                                        else
                                            curEntry.title = curEntryTitle;
                                    }
                                    else
                                        curEntry.title = curEntryTitle;

                                    curEntry.href = href;
                                    curEntry.isBookHref = true;
                                    curEntry.fileType = FileTypeForHref.Text;
                                }
                                //Link to a book, but no explicit 'acquisition' - e.g., links with no 'rel' tag.
                                else if (type != null && type == "application/epub+zip")
                                {
                                    // This branch is reached only when rel is missing or lacks
                                    // "acquisition", since the acquisition branches come first.
                                    // The same format ranking applies, and the title is wrapped in
                                    // square brackets: a title T becomes [T]. EPUB has no fileType
                                    // check here either, so it overrides even a PDF chosen through
                                    // a declared acquisition link.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    if (curEntryTitle == "[-]" || curEntryTitle == "")
                                    {
                                        if (curEntryAttr != null && curEntryAttr != "")
                                            curEntry.title = "[" + curEntryAttr + "]";
                                        else
                                            curEntry.title = "[" + curEntryTitle + "]";
                                    }
                                    else
                                        curEntry.title = "[" + curEntryTitle + "]";

                                    curEntry.href = href;
                                    curEntry.isBookHref = true;
                                    curEntry.fileType = FileTypeForHref.Epub;
                                }
                                else if (type != null && type == "application/fb2+zip")
                                {
                                    // As with the ranked FB2 branch, an earlier EPUB choice is
                                    // left untouched.
                                    if (curEntry.fileType != FileTypeForHref.Epub)
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        if (curEntryTitle == "[-]" || curEntryTitle == "")
                                        {
                                            if (curEntryAttr != null && curEntryAttr != "")
                                                curEntry.title = "[" + curEntryAttr + "]";
                                            else
                                                curEntry.title = "[" + curEntryTitle + "]";
                                        }
                                        else
                                            curEntry.title = "[" + curEntryTitle + "]";

                                        curEntry.href = href;
                                        curEntry.isBookHref = true;
                                        curEntry.fileType = FileTypeForHref.Fb2;
                                    }
                                }
                                else if (type != null && type == "application/x-mobipocket-ebook")
                                {
                                    if (curEntry.fileType != FileTypeForHref.Epub && curEntry.fileType != FileTypeForHref.Fb2)
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        if (curEntryTitle == "[-]" || curEntryTitle == "")
                                        {
                                            if (curEntryAttr != null && curEntryAttr != "")
                                                curEntry.title = "[" + curEntryAttr + "]";
                                            else
                                                curEntry.title = "[" + curEntryTitle + "]";
                                        }
                                        else
                                            curEntry.title = "[" + curEntryTitle + "]";

                                        curEntry.href = href;
                                        curEntry.isBookHref = true;
                                        curEntry.fileType = FileTypeForHref.Mobi;
                                    }
                                }
                                else if (type != null && type.Contains("pdf"))
                                {
                                    if (curEntry.fileType != FileTypeForHref.Epub && curEntry.fileType != FileTypeForHref.Fb2 && curEntry.fileType != FileTypeForHref.Mobi)
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        if (curEntryTitle == "[-]" || curEntryTitle == "")
                                        {
                                            if (curEntryAttr != null && curEntryAttr != "")
                                                curEntry.title = "[" + curEntryAttr + "]";
                                            else
                                                curEntry.title = "[" + curEntryTitle + "]";
                                        }
                                        else
                                            curEntry.title = "[" + curEntryTitle + "]";

                                        curEntry.href = href;
                                        curEntry.isBookHref = true;
                                        curEntry.fileType = FileTypeForHref.Pdf;
                                    }
                                }
                                else if (type != null && type.Contains("image") && rel != null && rel.Contains("thumbnail"))
                                {
                                    // Only the thumbnail address is recorded; the title and the
                                    // chosen book link stay as they are. Image links whose rel
                                    // lacks "thumbnail" fall through to the suffix checks below.
                                    if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                        href = AppendPath(uriString, href);

                                    curEntry.thumbnailHref = href;
                                }
                                else
                                {
                                    //Cannot determine type from attribute, try using suffix.

                                    if (href != null && href.EndsWith(".epub") || (type != null && type.Contains("epub")))
                                    {
                                        // Reached when no type-and-rel pattern above matched,
                                        // including links with no type attribute. The href's
                                        // suffix decides the format, each guess applies only while
                                        // no book link has been chosen, and the title is wrapped
                                        // as [?T?]. For instance, a link with no type and href
                                        // books/1.epub, in an entry titled T with no earlier book
                                        // link, sets fileType to Epub and the title to [?T?].
                                        if (!curEntry.isBookHref)
                                        {
                                            if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                                href = AppendPath(uriString, href);

                                            curEntry.href = href;

                                            if (curEntryTitle == "[-]" || curEntryTitle == "")
                                            {
                                                if (curEntryAttr != null && curEntryAttr != "")
                                                    curEntry.title = "[?" + curEntryAttr + "?]";
                                                else
                                                    curEntry.title = "[?" + curEntryTitle + "?]";
                                            }
                                            else
                                            {
                                                curEntry.title = "[?" + curEntryTitle + "?]";
                                            }

                                            curEntry.isBookHref = true;
                                            curEntry.fileType = FileTypeForHref.Epub;
                                        }
                                    }

                                    else if ((href != null && href.EndsWith(".fb2")) || (href != null && href.EndsWith(".fb2.zip")))
                                    {
                                        if (!curEntry.isBookHref)
                                        {
                                            if (curEntry.fileType != FileTypeForHref.Epub)
                                            {
                                                if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                                    href = AppendPath(uriString, href);

                                                curEntry.href = href;

                                                if (curEntryTitle == "[-]" || curEntryTitle == "")
                                                {
                                                    if (curEntryAttr != null && curEntryAttr != "")
                                                        curEntry.title = "[?" + curEntryAttr + "?]";
                                                    else
                                                        curEntry.title = "[?" + curEntryTitle + "?]";
                                                }
                                                else
                                                {
                                                    curEntry.title = "[?" + curEntryTitle + "?]";
                                                }

                                                curEntry.isBookHref = true;
                                                curEntry.fileType = FileTypeForHref.Fb2;
                                            }
                                        }
                                    }

                                    else if ((href != null && href.EndsWith(".mobi")) || (href != null && href.EndsWith(".azw")))
                                    {
                                        // At entry level, .azw files are counted as MOBI as well.
                                        if (!curEntry.isBookHref)
                                        {
                                            if (curEntry.fileType != FileTypeForHref.Epub && curEntry.fileType != FileTypeForHref.Fb2)
                                            {
                                                if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                                    href = AppendPath(uriString, href);

                                                curEntry.href = href;

                                                if (curEntryTitle == "[-]" || curEntryTitle == "")
                                                {
                                                    if (curEntryAttr != null && curEntryAttr != "")
                                                        curEntry.title = "[?" + curEntryAttr + "?]";
                                                    else
                                                        curEntry.title = "[?" + curEntryTitle + "?]";
                                                }
                                                else
                                                {
                                                    curEntry.title = "[?" + curEntryTitle + "?]";
                                                }

                                                curEntry.isBookHref = true;
                                                curEntry.fileType = FileTypeForHref.Mobi;
                                            }
                                        }
                                    }

                                    else if (href != null && href.EndsWith(".pdf"))
                                    {
                                        // PDF is the lowest suffix guess. It needs both no chosen
                                        // book link and no EPUB, FB2 or MOBI format recorded.
                                        if (!curEntry.isBookHref && curEntry.fileType != FileTypeForHref.Epub && curEntry.fileType != FileTypeForHref.Fb2 && curEntry.fileType != FileTypeForHref.Mobi)
                                        {
                                            if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                                href = AppendPath(uriString, href);

                                            curEntry.href = href;

                                            if (curEntryTitle == "[-]" || curEntryTitle == "")
                                            {
                                                if (curEntryAttr != null && curEntryAttr != "")
                                                    curEntry.title = "[?" + curEntryAttr + "?]";
                                                else
                                                    curEntry.title = "[?" + curEntryTitle + "?]";
                                            }
                                            else
                                            {
                                                curEntry.title = "[?" + curEntryTitle + "?]";
                                            }

                                            curEntry.isBookHref = true;
                                            curEntry.fileType = FileTypeForHref.Pdf;
                                        }
                                    }
                                }
                            }

                            //Read the link tags from outside of the entry.
                            else if (curEntry == null && reader.Name == "link")
                            {
                                // A link outside any entry becomes an entry of its own and goes
                                // straight to AddEntry, without waiting for an end tag. rel is
                                // copied into both rel and content, and AddEntry uses rel to route
                                // next and previous links into relNext and relPrevious.
                                string type = reader.GetAttribute("type");
                                string href = reader.GetAttribute("href");
                                string rel = reader.GetAttribute("rel");
                                string title = reader.GetAttribute("title");

                                //Add a link for the alternate catalog.
                                if (type != null && type.Contains("application/atom+xml"))
                                {
                                    // With both href and title present, the entry shows as [Link:
                                    // title]; otherwise it is named after its rel. For example, a
                                    // feed link with rel="next", no title attribute and href
                                    // /cat/2.xml becomes [REL: next] and ends up in relNext rather
                                    // than in entries. A rel such as self is dropped by AddEntry.
                                    if ((href != null && href != "") && (title != null && title != ""))
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        OPDSEntry e = new OPDSEntry();
                                        e.href = href;
                                        e.title = "[Link: " + title + "]";
                                        e.isBookHref = false;
                                        e.rel = rel;
                                        e.content = rel;

                                        AddEntry(e);
                                    }
                                    else
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        OPDSEntry e = new OPDSEntry();
                                        e.href = href;
                                        e.title = "[REL: " + rel + "]";
                                        e.isBookHref = false;
                                        e.rel = rel;
                                        e.content = rel;

                                        AddEntry(e);
                                    }
                                }
                                //Cannot determine type from attribute, try using suffix.
                                else if (href != null && href.EndsWith(".epub"))
                                {
                                    // Feed-level book links are kept only when they carry both an
                                    // href and a title attribute. The title is tagged with the
                                    // guessed format, for example [?EPUB: T].
                                    if ((href != null && href != "") && (title != null && title != ""))
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        OPDSEntry e = new OPDSEntry();
                                        e.href = href;
                                        e.title = "[?EPUB: " + title + "]";
                                        e.isBookHref = true;
                                        e.rel = rel;
                                        e.content = rel;
                                        e.fileType = FileTypeForHref.Epub;

                                        AddEntry(e);
                                    }
                                }
                                else if ((href != null && href.EndsWith(".fb2")) || (href != null && href.EndsWith(".fb2.zip")))
                                {
                                    if ((href != null && href != "") && (title != null && title != ""))
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        OPDSEntry e = new OPDSEntry();
                                        e.href = href;
                                        e.title = "[?FB2: " + title + "]";
                                        e.isBookHref = true;
                                        e.rel = rel;
                                        e.content = rel;
                                        e.fileType = FileTypeForHref.Fb2;

                                        AddEntry(e);
                                    }
                                }
                                else if (href != null && href.EndsWith(".mobi"))
                                {
                                    // Unlike the entry-level check, only .mobi is recognized at
                                    // feed level, not .azw.
                                    if ((href != null && href != "") && (title != null && title != ""))
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        OPDSEntry e = new OPDSEntry();
                                        e.href = href;
                                        e.title = "[?MOBI: " + title + "]";
                                        e.isBookHref = true;
                                        e.rel = rel;
                                        e.content = rel;
                                        e.fileType = FileTypeForHref.Mobi;

                                        AddEntry(e);
                                    }
                                }
                                else if (href != null && href.EndsWith(".pdf"))
                                {
                                    if ((href != null && href != "") && (title != null && title != ""))
                                    {
                                        if (uriString.StartsWith("http") && !href.StartsWith("http"))
                                            href = AppendPath(uriString, href);

                                        OPDSEntry e = new OPDSEntry();
                                        e.href = href;
                                        e.title = "[?PDF: " + title + "]";
                                        e.isBookHref = true;
                                        e.rel = rel;
                                        e.content = rel;
                                        e.fileType = FileTypeForHref.Pdf;

                                        AddEntry(e);
                                    }
                                }
                            }

                            // Author name
                            else if (reader.Name == "author")
                            {
                                // This flag is set for any author element, including one at feed
                                // level. Names are stored only while an entry is open, so
                                // feed-level authors are ignored.
                                isAuthorTag = true;
                            }

                            else if ((reader.Name == "name") && (isAuthorTag) && (curEntry != null))
                            {
                                try
                                {
                                    // Several name elements in one entry, from one or more author
                                    // elements, are joined with commas: A and then B gives "A, B".
                                    // A failed read replaces everything gathered so far with
                                    // "[-]".
                                    if ((curEntry.author == null) || (curEntry.author == ""))
                                        curEntry.author = reader.ReadElementContentAsString();
                                    else
                                        curEntry.author = curEntry.author + ", " + reader.ReadElementContentAsString();

                                    skipRead = true;
                                }
                                catch (Exception)
                                {
                                    curEntry.author = "[-]";
                                }
                            }
                        }
                       break;

                        case XmlNodeType.EndElement:
                        {
                            if (reader.Name == "entry")
                            {
                                if (curEntry != null)
                                {
                                    //Add a book entry to the catalog UI and at the end clear the local variable
                                    //so that we don't try adding the same entry over and over just because
                                    //that was the last entry read.

                                    AddEntry(curEntry);
                                    // Because curEntry returns to null here, title and link
                                    // elements that appear between or after entries are handled as
                                    // feed-level ones.
                                    curEntry = null;
                                }
                            }
                            else if (reader.Name == "author")
                            {
                                // Closing the author element keeps later name elements, for
                                // example inside a contributor, from being counted as authors.
                                isAuthorTag = false;
                            }
                        }
                       break;

                        case XmlNodeType.EndEntity:
                        case XmlNodeType.XmlDeclaration:
                            break;
                        default:
                            break;
                    }
                }

                // Reached once Read returns false at the end of the document. The reader is
                // disposed before the stream it reads from.
                reader.Dispose();
                fileStream.Dispose();
                return true;
            }
            catch(Exception ex)
            {
                // Any parse or I/O error ends up here. The catalog keeps the title and entries
                // gathered so far, and the false result tells the caller that the file was not
                // fully read.
                App.LogMessage("INFO: OPDSCatalog.Load failed to load file " + filePath, ex);
                if (reader != null) reader.Dispose();
                if (fileStream != null) fileStream.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Builds an absolute link from the catalog's base URI and an href that is not yet
        /// absolute. A leading slash means the href is rooted at the server. For a base whose path
        /// is /opds/root.xml, /books/0.epub keeps the base's scheme, host and port and gets the
        /// path /books/0.epub. Any other href is read as relative to the catalog's directory.
        /// </summary>
        private string AppendPath(string uriString, string hRel)
        {
            string result;

            //Link relative to the OPDS protocol server, e.g., "/books/0.epub"
            if (hRel.StartsWith("/"))
            {
                Uri myUri = new Uri(uriString);
                result = new Uri(myUri, hRel).ToString();
                return result;
            }

            //Here the hRel is a probably a relative path in the same directory.

            //If the base URI is an OPDS file, chop it off.
            Uri u = new Uri(uriString);
            // LocalPath is the unescaped path without the query, so a query string on the base URI
            // is not carried into the result.
            string baseUriPath = u.LocalPath;

            // A path ending in one of these document extensions names a file, so its last segment
            // is dropped; any other path is taken as a directory. For example, /opds/root.xml
            // becomes /opds, and books/1.epub then yields /opds/books/1.epub. A base path of
            // /opds/catalog keeps its last segment and gives /opds/catalog/books/1.epub.
            if (baseUriPath.EndsWith(".atom") || baseUriPath.EndsWith(".opds") || baseUriPath.EndsWith(".xml") ||
                baseUriPath.EndsWith(".html") || baseUriPath.EndsWith(".htm") || baseUriPath.EndsWith(".php"))
            {
                baseUriPath = Path.GetDirectoryName(baseUriPath);
            }

            // Path.Combine uses the platform's directory separator. The combined path is rooted,
            // because LocalPath starts with a slash, so resolving it against u replaces the whole
            // path while keeping scheme, host and port.
            string pathStr = Path.Combine(baseUriPath, hRel);
            result = new Uri(u, pathStr).ToString();

            return result;
        }

        #endregion

        #region --Public functions--
        /// <summary>
        /// Produces one string of backslash-separated fields: first the catalog title with its own
        /// backslashes replaced by underscores, then each entry's ToString, appended as it is
        /// returned. A title Books with two entries gives Books\E0\E1, where E0 and E1 are the
        /// entries' strings. An empty catalog gives Books\ with a trailing separator. relNext and
        /// relPrevious are not written.
        /// </summary>
        public string SaveToString()
        {
            string s;

            //Store the catalog title as an entry with the title "Title" and the content equal to
            //the actual title.
            s = catalogTitle.Replace('\\', '_') + "\\";

            int numEntries = entries.Count;
            // Only the first 50 entries are written. With 60 entries, numEntries becomes 50, and
            // entries 50 to 59 are left out of the string while staying in the list.
            if (entries.Count > 50)
            {
                App.LogMessage("DEBUG: OPDSCatalog.SaveToString: catalog '" + catalogTitle + "' contains more than 50 entries; discarding the excess ones.");
                numEntries = 50;
            }

            for (int i = 0; i < numEntries; i++)
            {
                s += entries[i].ToString();

                // Leaving out the separator after the last entry keeps a non-empty catalog's
                // string from ending with a backslash.
                if (i != numEntries - 1)
                    s += "\\";
            }

            return s;
        }

        #endregion

        /// <summary>
        /// Book entries are added to the list in every case. A non-book entry joins the list only
        /// when its rel is null or empty. Otherwise its rel is compared without regard to case:
        /// next replaces relNext, previous or prev replaces relPrevious, and any other rel value,
        /// such as self or search, is discarded.
        /// </summary>
        private void AddEntry(OPDSEntry e)
        {
            if (e.isBookHref)
            {
                entries.Add(e);
            }

            else if (e.rel == null || e.rel == "")
            {
                entries.Add(e);
            }

            else if (e.rel.ToLowerInvariant() == "next")
                relNext = e;
            else if (e.rel.ToLowerInvariant() == "previous" || e.rel.ToLowerInvariant() == "prev")
                relPrevious = e;
        }

    }

}
