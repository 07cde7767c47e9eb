/*
 * Turns the HTML bytes of one chapter into two linked results: a flat run of WordRow entries
 * written to WordCache under the book id and chapter number, and an EpubElement tree that is
 * indexed, styled, saved and attached to the chapter's RenderResult. The shared HTML parser is
 * pulled chunk by chunk, and a switch on open, close, text and other chunks updates local flags
 * and buffers. Closing work goes to HandleClosingTag, which receives most of that state by ref.
 * Periodic settings checks abandon the load with SettingsStaleException after emptying the
 * chapter's cached words, and the parser is reset however the parse ends.
 */
using Freda_Maui.CSS;
using Freda_Maui.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Freda_Maui.Model
{
    public partial class FredaBook
    {
        /// <summary>
        /// Returns true only when the chapter's RenderResult ends up holding a root element and is
        /// not marked LoadFailed. A missing or out-of-range chapter entry returns false. A settings
        /// change raises SettingsStaleException after the chapter's cached words and labels are
        /// emptied. Other exceptions during parsing are logged, the cache is emptied the same way,
        /// and they are rethrown. The chapter entry is read at the start for its bookUri, so
        /// chapterNumber must index an existing entry of chapters. bookIsEpubArchive decides
        /// whether the local book file is handed to the media and CSS extractors.
        /// </summary>
        private bool LoadHtmlChapterFromByteArray(int chapterNumber, byte[] htmlData, BookViewModel book, bool bookIsEpubArchive)
        {
            App.LogMessage("DEBUG: LoadHtmlChapterFromByteArray: started chapter #" + chapterNumber.ToString());

            //
            //  BEGIN: parse HTML while loading style settings etc.
            //

            //  these will be ultimately used to tell the parser whether to break up
            //  blocks of logogrammatic text into individual characters
            BookStyleOr<bool> logogrammModeStyle = (BookStyleOr<bool>)BookLoader.GetSettingValue("logogrammode", true);
            // When the setting leaves the choice to the book, logogram mode follows the book's
            // language code. ZH, CN, CHI, JA or JP in any letter case turn it on, as does the
            // listed native name compared exactly as written. Any other code turns it off, so "ja"
            // gives true and "en" gives false. Even with the mode off, a word is still split per
            // character later when FontMeasurer.SmellsLikeChinese accepts it.
            bool logogrammMode;
            if (logogrammModeStyle.useBookValue == false) {
                logogrammMode = logogrammModeStyle.otherwiseValue;
            } else {
                if (book.Language.ToUpper() == "ZH" ||
                book.Language.ToUpper() == "CN" ||
                book.Language.ToUpper() == "CHI" ||
                book.Language == "简体中文" ||
                book.Language.ToUpper() == "JA" ||
                book.Language.ToUpper() == "JP") {
                    logogrammMode = true;
                } else {
                    logogrammMode = false;
                }
            }

            //  this is a language code that will be used to discover when
            //  hyphenation is allowed
            string hyphenationRule = (string)BookLoader.GetSettingValue("hyphenationrules", true);

            //  how text should be rendered, LTR or RTL.
            //  The BookStyleOr allows the ebook to specify a direction or to do so by
            //  language recognition
            BookStyleOr<Setting.RTL> rtlStyle = (BookStyleOr<Setting.RTL>)BookLoader.GetSettingValue("textdirection", true);
            //  the direction currently in force; starts from the default direction
            WordRow.Direction currentDir = WordRow.Direction.LTR;
            // Here only a book-controlled setting whose fallback is RTL starts the chapter
            // right-to-left. When the preference itself fixes RTL, the switch happens when BODY
            // opens. While the book controls direction, a dir attribute on a tag before BODY can
            // also set RTL.
            if (rtlStyle.useBookValue && rtlStyle.otherwiseValue == Setting.RTL.RTL)
                currentDir = WordRow.Direction.RTL;

            //  the BookStyleOr allows the book to override the default encoding, usually UTF8
            BookStyleOr<System.Text.Encoding> encodingStyle = (BookStyleOr<System.Text.Encoding>)BookLoader.GetSettingValue("encoding", true);

            //  resolve chapter URI to local file to extract Media Files
            string bookUri = chapters[chapterNumber].bookUri;
            // bookUri is used only in the error messages near the end. The local book file is
            // required because images, media and stylesheets are extracted from it when the book
            // is an archive. A null or empty path is therefore logged and then stops the load with
            // an exception before any parsing starts.
            string localFile = FredaModel.GetLocalBookFileForBook(book);
            if (String.IsNullOrEmpty(localFile))
                App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: local file for book " + book.BookId + " is not defined.  Trying to guess it from the URI.");
            if (localFile == null || localFile == "")
                throw new Exception("ERROR: FredaBook.LoadHtmlChapterFromByteArray: epub file '" + localFile +  "' cannot be opened because it has not yet been downloaded to local isolated storage.");
            // mediaTempDir is the per-book folder that receives extracted files and is what goes
            // to HandleClosingTag and to stylesheet loading. The image and media calls below fetch
            // the same folder again through App.BookTempFolder.
            string mediaTempDir = App.BookTempFolder(book.BookId);

            //  empty word cache
            WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);

            //  CSS documents from linked stylesheets, and from STYLE tags
            List<FredaCSSDocument> linkedCssDocuments = new List<FredaCSSDocument>();
            // The two CSS origins are kept in separate lists because each pass applies them in a
            // fixed order. For the simple per-tag attributes, linked sheets are added before STYLE
            // blocks. For the advanced rules after parsing, STYLE blocks go first and linked
            // sheets second. styleTagCssDocuments is passed by ref to HandleClosingTag, and
            // nothing in this method adds to it directly.
            List<FredaCSSDocument> styleTagCssDocuments = new List<FredaCSSDocument>();

            //  get reference to HTML parser
            Majestic12.HTMLparser hp = Majestic12.HTMLparser.SharedParserInstance;
            // The parser is one shared instance, so every option is set again on each load and the
            // finally block resets it. With chunk hashing off, Reset does no hashing work. Raw
            // HTML is kept so that each chunk's oHTML can be copied verbatim into the SVG, MathML
            // and STYLE buffers.
            hp.SetChunkHashMode(false);              // disable hashing in Reset()
            hp.bKeepRawHTML = true;
            // Entities are left encoded so that text can be decoded with DecodeHtmlEntities, and
            // so that the empty-paragraph check can match "&nbsp;" and "&#160;" literally.
            hp.bDecodeEntities = false;              // implement ourselves
            hp.bDecodeMiniEntities = false;
            if (!hp.bDecodeEntities && hp.bDecodeMiniEntities) hp.InitMiniEntities();   // pre-cache mini-entities
            //  set some options on the parser for how we want it to extract HTML chunks
            hp.bAutoExtractBetweenTagsOnly = true;
            // Comments and scripts are kept as chunks rather than dropped, so their raw text still
            // reaches the SVG and MathML buffers through the Comment and default arms of the
            // switch. Tags that close themselves are handled in two places: the open-tag arm looks
            // for a trailing '/>' in oHTML, and the close-tag arm adds a tree entry when oHTML
            // doesn't begin with '</'.
            hp.bAutoKeepComments = true;
            hp.bAutoKeepScripts = true;
            hp.bCompressWhiteSpaceBeforeTag = false;
            hp.bAutoMarkClosedTagsWithParamsAsOpen = true;

            //  do not throw an exception when SetEncoding is passed a bad encoding
            hp.bThrowExceptionOnEncodingSetFailure = false;
            //  set HTML parser default encoding; this will be overridden below
            //  if we are handed a different encoding setting in Preferences;
            //  similarly it MAY be overridden during this method if the document overrides the
            //  preference
            hp.SetEncoding(System.Text.Encoding.UTF8);

            Majestic12.HTMLchunk chunk = null;  // reusable buffer
            // These flags track where the parser is in the document. titleTagOpen and bodyTagOpen
            // decide what text means, and no book words are emitted until BODY opens.
            // headingTagOpen, justSawOpeningPTag, listTagOpen and justSawBRTag are handed by ref
            // to HandleClosingTag, which may change them. justSawOpeningPTag lets a second P close
            // an earlier unclosed one, and justSawBRTag makes the next open tag close a pending
            // BR.
            bool titleTagOpen = false;
            bool bodyTagOpen = false;
            bool headingTagOpen = false;
            bool justSawOpeningPTag = false;
            bool listTagOpen = false;
            // olSequence is the number for the next LI. A value of -1 means bullets, so UL and DL
            // items get '• ', while OL starts at 1 or at its start attribute. It is not passed to
            // HandleClosingTag, so closing a list does not change it.
            int olSequence = -1;
            // justSawWhiteSpace decides noSpaceBefore on the next word, and false glues the word
            // to the one before. For 'bold<b>er</b>', "bold" has no trailing space, so the flag
            // ends false and "er" is emitted with noSpaceBefore true.
            bool justSawWhiteSpace = false;
            bool justSawBRTag = false;

            // These two record the raw text of a P that has no child tags, so that its closing tag
            // can tell whether it held only a non-breaking space. Every open tag clears both, and
            // only an opening P turns collection back on. So '<p><span>&nbsp;</span></p>' is not
            // collected.
            bool consumingHalfBuiltSentence = false;
            string halfBuiltSentence = "";

            // sectionLabel is null outside a section title. An opening SECTION or ARTICLE sets it
            // to an empty string, and from then on every text chunk's decoded text is appended
            // until a heading closes; the result becomes that section's label. sectionCounter
            // rises on each opening SECTION or ARTICLE and falls on each closing one. It is the
            // number handed to StartNewSection and SetEndForCurrentSection.
            string sectionLabel = null;
            int sectionCounter = 0;

            // The first heading to open while chapterLabel is null sets it to an empty string. It
            // then collects decoded text while shorter than 100 characters. The length is checked
            // before each append, so one long chunk can take it past 100. When a heading closes it
            // is offered as the chapter label and reset to null.
            string chapterLabel = null;

            // styleText, svgText and mathText are null when not collecting and a string while
            // collecting, and that null test is how each arm knows whether to append raw chunk
            // HTML. svgWords and mathWords gather the WordRow entries produced inside an SVG or
            // MATH element. A non-null svgWords also stops those words from reaching WordCache,
            // while mathWords holds the same words that still go to the cache.
            string styleText = null;
            string svgText = null;
            List<WordRow> svgWords = null;
            string mathText = null;
            List<WordRow> mathWords = null;

            // nextWordStartsPara is set by an opening P and cleared by the first word emitted
            // afterwards, which gets startOfPara. chapterIsEmpty stays true until visible content
            // is met: a non-whitespace word, an image, media, a footnote marker, MATH, SVG or a
            // CSS background image. Together with the cache's word count, it decides at the end
            // whether an empty chapter is loaded instead.
            bool nextWordStartsPara = false;
            bool chapterIsEmpty = true;

            // previousAHref holds the resolved target of the latest A tag. While it is not empty
            // it is copied onto each word as its link, and it is passed by ref to
            // HandleClosingTag. waitingLabels queues id and name values until the next word is
            // emitted, and each is then recorded against that word's index. An anchor on an empty
            // element therefore points at the content that follows.
            string previousAHref = "";
            List<string> waitingLabels = new List<string>();

            // currentAttribs is the combined style for text at the current position. It is rebuilt
            // from every entry in tds after each open tag, and after each close it is replaced by
            // the value HandleClosingTag returns.
            WordAttributes currentAttribs = new WordAttributes();

            // backgroundImageFromCss holds a background-image found for the tag just opened, but
            // each open tag clears it first. It therefore survives only until the next tag of any
            // kind. A self-closing tag, or the very next close tag, turns it into an image word,
            // and an element that has child tags loses it.
            string backgroundImageFromCss = "";
            // tds tracks the attributes contributed by each open tag, so that currentAttribs can
            // be recomputed as tags open and close.
            TrivialDeclarationsInScope tds = new TrivialDeclarationsInScope();

            try {
                // When the preference fixes the encoding it is applied at once. When the book may
                // choose, the fallback is applied unless it is Encoding.Unicode. A rejected
                // encoding only logs, because the parser was told not to throw on a bad
                // SetEncoding and any other exception is caught here.
                if (!encodingStyle.useBookValue) {
                    //  set a sane default before we start
                    hp.SetEncoding(encodingStyle.otherwiseValue);
                } else {
                    //  the book may override the encoding later
                    if (encodingStyle.otherwiseValue != System.Text.Encoding.Unicode)
                        hp.SetEncoding(encodingStyle.otherwiseValue);
                }
            } catch (System.Exception)
            {
                App.LogMessage("INFO: LoadHtmlChapterFromByteArray failed to set Encoding, value= " + encodingStyle.otherwiseValue.ToString());
            }

            //  for advanced rendering, we need to keep a stack reference for every open element,
            //  because the renderer re-reads the element tree on demand
            EpubElement rootElement;
            List<EpubElement> elementStack;

            //  for initial parse, read the 'chunks' that the parser gives us
            try {

                // Init loads the whole chapter buffer with the preferred encoding. META and ?xml
                // declarations met later may call SetEncoding again.
                hp.Init(htmlData, encodingStyle.otherwiseValue);

                // rootElement and elementStack stay null until an HTML tag opens. A document
                // without one still produces words but no element tree, and after parsing it is
                // marked LoadFailed.
                rootElement = null;
                elementStack = null;

                //  need to update the element tree's parse result record, if we have one
                if (chapterNumber < chapters.Count && chapters[chapterNumber] != null) {
                    // The render result is reset before parsing. While this load runs, the chapter
                    // shows as Loading with no root, keys or page items, rather than offering an
                    // earlier load's results.
                    if (chapters[chapterNumber].renderResult == null) {
                        chapters[chapterNumber].renderResult = new RenderResult(book.BookId, chapterNumber);
                    }
                    chapters[chapterNumber].renderResult.loadedRootEpubElement = null;
                    chapters[chapterNumber].renderResult.loadKey = "";
                    chapters[chapterNumber].renderResult.pageRenderItems = null;
                    chapters[chapterNumber].renderResult.paginationKey = "";
                    chapters[chapterNumber].renderResult.renderProgress = RenderResult.RenderProgress.Loading;
                }

                //  now we start parsing
                //  we need to keep track of how many times we've accessed this loop, because after a while
                //  we should check if we should throw the parse away because the reader has changed
                //  settings that invalidate our load (e.g. encoding).
                int vl = 0;
                while ((chunk=hp.ParseNext()) != null) {

                    // Every 500 chunks the load asks BookLoader whether a settings change has made
                    // it pointless; the test fires when the counter reaches 499, 999, 1499 and so
                    // on. The cache is emptied before the throw, and the outer catch empties it
                    // again.
                    if ((++vl % 500) == (500 - 1) && BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                        WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                        App.LogMessage("DEBUG: LoadHtmlChapterFromByteArray(" + chapterNumber.ToString() + ") has seen an interrupt request");
                        throw new SettingsStaleException();
                    }

                    // Open tags build the tree and set styles, close tags unwind them, and text
                    // becomes words. Comments and all other chunk types only feed the SVG and
                    // MathML buffers.
                    Majestic12.HTMLchunkType oType = chunk.oType;

                    switch (oType) {

                        case Majestic12.HTMLchunkType.OpenTag:

                            //
                            //  begin: construct render tree
                            //

                            //  account for the root node
                            //  Every element ends up as a child of this one
                            if (chunk.sTag.ToLowerInvariant().Equals("html")) {
                                // An HTML tag starts a fresh tree: a '*root' element takes the
                                // current direction, and every later element is created under the
                                // top of the stack. A second HTML tag would replace the tree built
                                // so far with a new one.
                                rootElement = EpubElement.Create("*root", null, currentDir);
                                elementStack = new List<EpubElement>();
                                elementStack.Add(rootElement);
                            }

                            //  if we saw a BR tag earlier, close it now
                            if (justSawBRTag == true) {
                                // A BR is closed here, by the next open tag, using the flag set
                                // when it opened. That flag is passed by ref so the closing call
                                // can change it.
                                currentAttribs = HandleClosingTag("br",
                                    chapterNumber, book.BookId, book.Language,
                                    rtlStyle, ref tds,
                                    ref headingTagOpen, ref bodyTagOpen,
                                    ref justSawOpeningPTag, ref listTagOpen, ref titleTagOpen,
                                    ref justSawBRTag, ref currentDir,
                                    ref styleTagCssDocuments, ref styleText, ref previousAHref, ref svgText, ref svgWords, ref mathText, ref mathWords, elementStack,
                                    bookIsEpubArchive,
                                    System.IO.Path.GetDirectoryName(chapters[chapterNumber].chapterName), mediaTempDir, localFile);
                            }

                            //  if we saw an opening P earlier and this is another P, close the earlier one
                            if (justSawOpeningPTag == true && chunk.sTag.Length == 1 && chunk.sTag.Equals("p")) {
                                // HTML lets a paragraph's end tag be left out. So a second P while
                                // the flag says one is open closes the first before anything of
                                // the new one is set up. The length test is a cheap filter before
                                // the string comparison.
                                currentAttribs = HandleClosingTag("p",
                                    chapterNumber, book.BookId, book.Language,
                                    rtlStyle, ref tds,
                                    ref headingTagOpen, ref bodyTagOpen,
                                    ref justSawOpeningPTag, ref listTagOpen, ref titleTagOpen,
                                    ref justSawBRTag, ref currentDir,
                                    ref styleTagCssDocuments, ref styleText, ref previousAHref, ref svgText, ref svgWords, ref mathText, ref mathWords, elementStack,
                                    bookIsEpubArchive,
                                    System.IO.Path.GetDirectoryName(chapters[chapterNumber].chapterName), mediaTempDir, localFile);
                            }

                            // currentElement remains null until an HTML tag has created the stack.
                            // It is passed to the stylesheet lookups below even when null.
                            EpubElement currentElement = null;
                            //  if we are producing an element tree, we should append this open
                            //  element, whatever it is, on top of the stack
                            if (elementStack != null) {
                                // Tags are lowered for the tree so that close tags compare in
                                // lower case. The new element is pushed so that text, images and
                                // markers created before its close land under it. Every HTML
                                // attribute is recorded with specificity 1000 and origin 'html'.
                                // The exception is width and height, which are kept only on tags
                                // whose name contains img, image or svg; that includes svg:image.
                                string lowerTag = chunk.sTag.ToLowerInvariant();
                                currentElement = EpubElement.Create(lowerTag, elementStack.Last(), currentDir);
                                elementStack.Add(currentElement);
                                //  Store the attributes in this element
                                for (int i = 0; i < chunk.iParams; i++) {
                                    string paramName = chunk.sParams[i];
                                    string paramVal = chunk.sValues[i];
                                    if (paramName == "height" || paramName == "width") {
                                        if (lowerTag.Contains("img") ||
                                        lowerTag.Contains("image") ||
                                        lowerTag.Contains("svg")) {
                                            currentElement.attributes.Add(new EpubAttribute(paramName, paramVal, 1000, "html"));
                                        }
                                    } else {
                                        currentElement.attributes.Add(new EpubAttribute(paramName, paramVal, 1000, "html"));
                                    }
                                }
                            }

                            //
                            //  end: construct render tree
                            //

                            string classAttrib, idAttrib, styleAttrib;
                            // class, id and style are read only once BODY is open, or on the BODY
                            // tag itself. If an attribute repeats, the last one wins. The per-tag
                            // trackers are cleared first so nothing carries over from the previous
                            // tag.
                            classAttrib = null;
                            idAttrib = null;
                            styleAttrib = null;
                            consumingHalfBuiltSentence = false;
                            halfBuiltSentence = "";
                            backgroundImageFromCss = "";

                            // Inside SVG or MATH the raw HTML of every chunk is appended,
                            // including this open tag, so the buffers hold the element's markup as
                            // written.
                            if (svgText != null) {
                                svgText += chunk.oHTML;
                            }
                            if (mathText != null) {
                                mathText += chunk.oHTML;
                            }
                            if (bodyTagOpen || (chunk.sTag.Length == 4 && chunk.sTag == "body")) {
                                for (int i = 0; i < chunk.iParams; i++) {
                                    if (chunk.sParams[i].Length == 5 && chunk.sParams[i].Equals("class")) {
                                        classAttrib = chunk.sValues[i];
                                    } else if (chunk.sParams[i].Length == 2 && chunk.sParams[i].Equals("id")) {
                                        idAttrib = chunk.sValues[i];
                                    } else if (chunk.sParams[i].Length == 5 && chunk.sParams[i].Equals("style")) {
                                        styleAttrib = chunk.sValues[i];
                                    }
                                }
                            }

                            //  attributes that apply to this tag itself
                            WordAttributes tagAttribs = new WordAttributes();
                            if (bodyTagOpen || (chunk.sTag.Length == 4 && chunk.sTag == "body")) {

                                //  attributes from linked stylesheets
                                for (int i = 0; i < linkedCssDocuments.Count; i++) {
                                    // Each linked stylesheet is asked for the attributes matching
                                    // this tag, class and id, then each STYLE block is. The
                                    // results are added to tagAttribs in that order, and inline
                                    // declarations are applied after both.
                                    WordAttributes tmp = linkedCssDocuments[i].GetAttributesForTag(currentElement, chunk.sTag, classAttrib, idAttrib);
                                    tagAttribs.Add(tmp);
                                }

                                //  attributes from STYLE tags
                                for (int i = 0; i < styleTagCssDocuments.Count; i++) {
                                    WordAttributes tmp = styleTagCssDocuments[i].GetAttributesForTag(currentElement, chunk.sTag, classAttrib, idAttrib);
                                    tagAttribs.Add(tmp);
                                }

                                //  and handle inline 'style=' attribs here
                                //  inline style attribs have maximum possible specificity
                                if (styleAttrib != null) {
                                    // Inline style is split on ';' and each part on ':', and both
                                    // halves are trimmed. For 'color: red; font-size: 1.2em', the
                                    // second part gives name 'font-size' and value '1.2em'.
                                    // Expression.Parse supplies the first term's value and unit to
                                    // SetFromAttributeValue, or the raw text with no unit when
                                    // there is no term. A trailing ';' leaves an empty part, which
                                    // is skipped because it has no ':'. The same pair is stored on
                                    // the tree element with origin 'inline'.
                                    if ((styleAttrib.Contains(";"))) {
                                        //  can be multiple attribs
                                        var keyPairValues = new List<string>();
                                        keyPairValues.AddRange(styleAttrib.Split(';'));

                                        foreach (var kv in keyPairValues) {
                                            if ((kv.Contains(":"))) {
                                                string attribName = kv.Split(':')[0].Trim();
                                                string attribValue = kv.Split(':')[1].Trim();
                                                tagAttribs.SetFromAttributeValue(attribName, Expression.Parse(attribValue).Terms.FirstOrDefault()?.Value ?? attribValue, Expression.Parse(attribValue).Terms.FirstOrDefault()?.Unit);
                                                if (currentElement != null) {
                                                    currentElement.attributes.Add(new EpubAttribute(attribName, attribValue, 1000, "inline"));
                                                }
                                            }
                                        }
                                    } else {
                                        //  single attrib
                                        if ((styleAttrib.Contains(":"))) {
                                            string attribName = styleAttrib.Split(':')[0].Trim();
                                            string attribValue = styleAttrib.Split(':')[1].Trim();
                                            tagAttribs.SetFromAttributeValue(attribName, Expression.Parse(attribValue).Terms.FirstOrDefault()?.Value ?? attribValue, Expression.Parse(attribValue).Terms.FirstOrDefault()?.Unit);
                                            if (currentElement != null) {
                                                currentElement.attributes.Add(new EpubAttribute(attribName, attribValue, 1000, "inline"));
                                            }
                                        }
                                    }
                                }

                                // A background image found in the combined CSS is held until this
                                // element turns out to be self-closing or meets a close tag; both
                                // cases are handled further down.
                                if (!String.IsNullOrEmpty(tagAttribs.backgroundImage))
                                    backgroundImageFromCss = tagAttribs.backgroundImage;
                            }

                            if (bodyTagOpen || (chunk.sTag.Length == 4 && chunk.sTag == "body")) {

                                //  ALIGN attribute becomes text-align
                                for (int i = 0; i < chunk.iParams; i++) {
                                    // The ALIGN attribute is only written to the tree, as an
                                    // inline text-align. tagAttribs doesn't change, so the word
                                    // stream is not affected.
                                    if (chunk.sParams[i].Length == 5 && chunk.sParams[i].Equals("align")) {
                                        string value = chunk.sValues[i];
                                        if (currentElement != null) {
                                            currentElement.attributes.Add(new EpubAttribute("text-align", value, 1000, "inline"));
                                        }
                                    }
                                }
                            }

                            //  OPEN TAGS: directionality == DIR=xxx ===
                            for (int i = 0; i < chunk.iParams; i++) {
                                // dir is read on every tag, before or inside BODY, without regard
                                // to case. A value other than LTR or RTL leaves the direction
                                // unset.
                                if (chunk.sParams[i].Length == 3 && chunk.sParams[i].Equals("dir")) {
                                    string dir = chunk.sValues[i].ToUpper();
                                    if (dir == "LTR") {
                                        tagAttribs.direction = WordRow.Direction.LTR;
                                    } else if (dir == "RTL") {
                                        tagAttribs.direction = WordRow.Direction.RTL;
                                    }
                                }
                            }

                            // Bold, italic, large and preformatted flags come from the tag name
                            // alone, and only inside BODY. They go into tagAttribs, which is added
                            // to tds below, so they reach the tag's text and what is nested in it.
                            if (bodyTagOpen) {

                                //  OPEN TAGS: BOLD === B, STRONG ===
                                if (chunk.sTag.Length == 1 && chunk.sTag == "b") {
                                    tagAttribs.isBold = true;

                                } else if (chunk.sTag.Length == 1 && chunk.sTag == "i") {
                                    tagAttribs.isItalic = true;

                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "em") {
                                    tagAttribs.isItalic = true;

                                } else if (chunk.sTag.Length == 6 && chunk.sTag == "strong") {
                                    tagAttribs.isBold = true;
                                } else if (chunk.sTag.Length == 3 && chunk.sTag == "big") {
                                    //   BIG, H1, H2, H3, H4, H5, H6 ===
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "h1") {
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "h2") {
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "h3") {
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "h4") {
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "h5") {
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 2 && chunk.sTag == "h6") {
                                    tagAttribs.isLarge = true;
                                } else if (chunk.sTag.Length == 3 && chunk.sTag == "pre") {
                                    //    PRE ===
                                    tagAttribs.preserveWhitespace = true;
                                } else if (chunk.sTag.Length == 4 && chunk.sTag == "font") {
                                    //    FONT TAG: if size is 4 or bigger, it's BIG
                                    int size = 0;
                                    for (int i = 0; i < chunk.iParams; i++) {
                                        if (chunk.sParams[i].Length == 4 && chunk.sParams[i].Equals("size")) {
                                            try {
                                                size = System.Convert.ToInt16(chunk.sValues[i]);
                                            } catch (System.Exception) {
                                                size = -1;
                                            }
                                        }
                                    }
                                    if (size > 3)
                                        tagAttribs.isLarge = true;
                                    else
                                        tagAttribs.isLarge = false;
                                }
                            }

                            if (bodyTagOpen || (chunk.sTag.Length == 4 && chunk.sTag == "body")) {

                                //  OPEN TAGS: LABELS
                                for (int i = 0; i < chunk.iParams; i++) {
                                    // Every id inside BODY, and on BODY itself, is queued as a
                                    // label. It will be attached to the index of the next word
                                    // emitted, so a link to that id lands on the content that
                                    // follows.
                                    if (chunk.sParams[i].Length == 2 && chunk.sParams[i].Equals("id"))
                                        waitingLabels.Add(chunk.sValues[i]);
                                }
                            }

                            //
                            //  begin handle attributes for this tag
                            //
                            if (bodyTagOpen || (chunk.sTag.Length == 4 && chunk.sTag == "body")) {

                                //  handle opening same-named tags
                                tds.AddAttribsForTag(chunk.sTag, tagAttribs);

                            }

                            //  find attributes that apply to this tag from all open tags and apply them
                            //  to this tag and its descendants
                            currentAttribs = new WordAttributes();
                            // Attributes are only pushed into tds inside BODY, but the combination
                            // is rebuilt after every open tag. Each tracked tag's attributes are
                            // added in the order tds lists them.
                            foreach (AttribsForTag a in tds.tagAttribs) {
                                currentAttribs.Add(a.attribs);
                            }
                            //  flush page break BEFORE (some) OPEN TAGS
                            if (tagAttribs.pageBreakBefore == true) {
                                // A page-break-before marks the break on the last word already in
                                // the cache, ahead of this element's first word.
                                WordCache.SetPageBreakOnLastWord(book.BookId, chapterNumber);
                            }

                            //  OPEN TAGS: TEXT DIRECTION ===
                            if (rtlStyle.useBookValue) {

                                // Direction changes are honoured only when the book controls
                                // direction. Before BODY, an RTL dir simply sets the starting
                                // direction. Inside BODY, a change of the combined direction emits
                                // a marker word ('direction-ltr' or 'direction-rtl', carried as an
                                // image word) and a matching tree marker, but only when it differs
                                // from currentDir.
                                if (!bodyTagOpen && tagAttribs.direction == WordRow.Direction.RTL)
                                    currentDir = WordRow.Direction.RTL;

                                if (bodyTagOpen && currentAttribs.direction != null) {

                                    if (currentAttribs.direction == WordRow.Direction.LTR) {
                                        if (currentDir == WordRow.Direction.RTL) {
                                            //  emit direction change word
                                            WordRow wordTmp = new WordRow();
                                            wordTmp.isImage = true;
                                            wordTmp.s = "direction-ltr";
                                            WordCache.AddWord(book.BookId, chapterNumber, wordTmp);
                                            currentDir = WordRow.Direction.LTR;
                                            if (elementStack != null)
                                                _ = EpubElement.Create("*direction-ltr", elementStack.Last(), WordRow.Direction.LTR);
                                        }
                                    } else if (currentAttribs.direction == WordRow.Direction.RTL && currentDir == WordRow.Direction.LTR) {
                                        //  emit direction change word
                                        WordRow wordTmp = new WordRow();
                                        wordTmp.isImage = true;
                                        wordTmp.s = "direction-rtl";
                                        WordCache.AddWord(book.BookId, chapterNumber, wordTmp);
                                        currentDir = WordRow.Direction.RTL;
                                        if (elementStack != null)
                                            _ = EpubElement.Create("*direction-rtl", elementStack.Last(), WordRow.Direction.RTL);
                                    }
                                }
                            }

                            //  OPEN TAGS: DECODE METAs ===
                            if (encodingStyle.useBookValue && !bodyTagOpen && chunk.sTag.Length == 4 && chunk.sTag == "meta") {

                                // HandleMetaEncoding may switch the parser's encoding from a META
                                // tag. It runs only before BODY and only when the book may choose.
                                // usingUTF8 is needed for the call and is not read afterwards.
                                bool usingUTF8 = false;
                                Majestic12.HTMLparser.HandleMetaEncoding(hp, chunk, ref usingUTF8);

                            } else if (!bodyTagOpen && chunk.sTag.Length == 4 && chunk.sTag.Equals("?xml")) {

                                //  OPEN TAGS: DECODE ?XML, specifically encoding attrib

                                for (int i = 0; i < chunk.iParams; i++) {
                                    // The encoding attribute of an XML declaration is mapped to an
                                    // Encoding. Lower-case 'utf-16' and 'utf-8' map directly, and
                                    // other names go through Encoding.GetEncoding. Any failure
                                    // falls back to UTF-8 with a log line. SetEncoding then
                                    // applies the result for the rest of the parse. The attribute
                                    // is ignored when the preference fixes the encoding.
                                    if (encodingStyle.useBookValue && chunk.sParams[i].Length == 8 && chunk.sParams[i].Equals("encoding")) {
                                        string encodingName = chunk.sValues[i];
                                        System.Text.Encoding nextEncoding;
                                        try {
                                            if (encodingName == "utf-16")
                                                nextEncoding = System.Text.Encoding.Unicode;
                                            else if (encodingName == "utf-8")
                                                nextEncoding = System.Text.Encoding.UTF8;
                                            else if (encodingName == "ISO-8859-1")
                                                nextEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1");
                                            else
                                                nextEncoding = System.Text.Encoding.GetEncoding(encodingName);
                                        } catch (PlatformNotSupportedException) {
                                            //  fall back to UTF8
                                            nextEncoding = System.Text.Encoding.UTF8;
                                            App.LogMessage("INFO: FredaBook.LoadHtmlChapterFromByteArray failed to set encoding: " + encodingName);
                                        } catch (System.Exception) {
                                            nextEncoding = System.Text.Encoding.UTF8;
                                            App.LogMessage("INFO: FredaBook.LoadHtmlChapterFromByteArray: unexpected exception thrown when setting encoding: " + encodingName);
                                        }
                                        hp.SetEncoding(nextEncoding);
                                    }
                                }

                            } else if (bodyTagOpen && chunk.sTag.Length == 7 && (chunk.sTag.Equals("section") || chunk.sTag.Equals("article"))) {

                                //  OPEN TAGS: SECTIONS ===
                                if (sectionLabel != null)
                                    SetLabelForCurrentSection(sectionLabel.Trim(), chapters[chapterNumber].tableOfSections);
                                // A new section first stores any label still collecting for the
                                // previous section, then starts collecting its own.
                                // StartNewSection receives the index the next word will have,
                                // taken from the count of words written so far, and the
                                // incremented section count.
                                sectionLabel = "";
                                if (chapters[chapterNumber].tableOfSections == null)
                                    chapters[chapterNumber].tableOfSections = new TableOfSections();
                                sectionCounter++;
                                StartNewSection(
                                    chapters[chapterNumber].tableOfSections.sections,
                                    new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber)),
                                    chunk.sTag,
                                    sectionCounter);

                            } else if (bodyTagOpen && chunk.sTag.Length == 1 && chunk.sTag.Equals("a")) {

                                //  keep track of most recent link href
                                previousAHref = "";
                                // previousAHref is cleared for every A, so an A without href, or
                                // with only name, gives its words no link. name values queue as
                                // labels the same way id does.
                                for (int i = 0; i < chunk.iParams; i++) {

                                    //  WE CAN REFER TO A WORD BY ANCHOR
                                    if (chunk.sParams[i].Length == 4 && chunk.sParams[i].Equals("name"))
                                        waitingLabels.Add(chunk.sValues[i]);
                                    else if (chunk.sParams[i].Length == 4 && chunk.sParams[i].Equals("href")) {
                                        string rawHref = chunk.sValues[i];
                                        // The href is unescaped before resolution, so '%20'
                                        // becomes a space before any path joining.
                                        rawHref = System.Uri.UnescapeDataString(rawHref);
                                        //  treat directory separator and '/' the same
                                        string resolvedHref;
                                        // Absolute paths and http, https or mailto links are kept as
                                        // written apart from separator normalisation; a fragment alone is in
                                        // this chapter; everything else is taken as relative to the chapter's folder.
                                        if (rawHref.StartsWith("/") ||
                                            rawHref.StartsWith("\\") ||
                                            rawHref.StartsWith("http://") ||
                                            rawHref.StartsWith("https://") ||
                                            rawHref.StartsWith("mailto:")) {
                                            resolvedHref = rawHref.Replace('\\', '/');
                                        } else if (rawHref.StartsWith("#")) {
                                            //  a fragment alone: a place in this chapter
                                            resolvedHref = chapters[chapterNumber].chapterName.Replace(System.IO.Path.DirectorySeparatorChar, '/') + rawHref;
                                        } else {
                                            //  relative href: join with the chapter's folder
                                            resolvedHref = JoinPaths(System.IO.Path.GetDirectoryName(chapters[chapterNumber].chapterName).Replace(System.IO.Path.DirectorySeparatorChar, '/'), rawHref, '/').Replace('\\', '/');
                                        }
                                        // Take a chapter named 'Text/ch1.xhtml' on a system that
                                        // separates paths with '/'. There '#n1' becomes
                                        // 'Text/ch1.xhtml#n1', and 'ch2.xhtml' becomes whatever
                                        // JoinPaths('Text', 'ch2.xhtml', '/') returns, with
                                        // backslashes turned into '/'. Words inside this A take
                                        // the result as their link while it is non-empty.
                                        previousAHref = resolvedHref;
                                    }

                                }

                            } else if ((bodyTagOpen && chunk.sTag.Length == 5 && chunk.sTag.Equals("video")) || (chunk.sTag.Length == 5 && chunk.sTag.Equals("audio")) || (chunk.sTag.Length == 6 && chunk.sTag.Equals("source"))) {

                                // Because of operator precedence, only VIDEO needs BODY open;
                                // AUDIO and SOURCE match anywhere. CreateMediaFileForUri extracts
                                // each src to the book's temporary folder. The path is stored on
                                // the element just pushed for this tag, as '*media-path' with
                                // specificity 9999. No word is added to the cache, but the chapter
                                // is no longer empty.
                                chapterIsEmpty = false;
                                //  MEDIA ELEMENTS: record the media file on the element
                                for (int i = 0; i < chunk.iParams; i++) {
                                    if (chunk.sParams[i].Length == 3 && chunk.sParams[i].Equals("src")) {

                                        string mediaPath = CreateMediaFileForUri(System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, _opfFolderName, bookIsEpubArchive ? localFile : null, book.BookId);
                                        if (elementStack != null) {
                                            var ele = elementStack.Last();
                                            ele.attributes.Add(
                                                new EpubAttribute(
                                                    "*media-path",
                                                    mediaPath,
                                                    9999,
                                                    "media-element: " + ele.name
                                                )
                                            );
                                        }
                                    }
                                }

                            } else if (bodyTagOpen && currentAttribs.visible != false && chunk.sTag.Length == 3 && chunk.sTag.Equals("img")) {

                                // IMG is handled only in BODY, and only when the current style
                                // doesn't mark it invisible. The first alt is kept as the word's
                                // alternate text, and each src yields one image word.
                                chapterIsEmpty = false;
                                //  IMG: embed image inline ===

                                //  RETRIEVE ALTERNATE TEXT, if supplied
                                string iAlt = null;
                                for (int i = 0; i < chunk.iParams; i++) {
                                    if (chunk.sParams[i].Length == 3 && chunk.sParams[i].Equals("alt")) {
                                        iAlt = chunk.sValues[i];
                                        break;
                                    }
                                }

                                for (int i = 0; i < chunk.iParams; i++) {

                                    if (chunk.sParams[i].Length == 3 && chunk.sParams[i].Equals("src")) {

                                        // Width and height are parsed with the invariant culture.
                                        // A value with a unit, such as '100px', fails and leaves
                                        // -1. That keeps the size off the word, but -1 still goes
                                        // to the tree entry's set size.
                                        double width = -1, height = -1;

                                        for (int x = 0; x < chunk.iParams; x++) {
                                            if (chunk.sParams[x].Equals("width")) {
                                                try {
                                                    width = System.Convert.ToDouble(chunk.sValues[x], System.Globalization.CultureInfo.InvariantCulture);
                                                } catch (System.Exception) {
                                                    width = -1;
                                                }
                                            } else if (chunk.sParams[x].Equals("height")) {
                                                try {
                                                    height = System.Convert.ToDouble(chunk.sValues[x], System.Globalization.CultureInfo.InvariantCulture);
                                                } catch (System.Exception) {
                                                    height = -1;
                                                }
                                            }
                                        }

                                        WordRow imageWord = new WordRow();

                                        string imageFile;
                                        // A data: URI is written to a file by CreateFileForDataUri
                                        // rather than being unescaped and looked up as a path. Any
                                        // other source is unescaped and extracted, from the book
                                        // file only when the book is an archive.
                                        if (chunk.sValues[i].Trim().StartsWith("data:")) {
                                            //  we cannot accept data: URIs as uri, so we must check for data URI and hand it straight
                                            //  to CreateFileForDataUri
                                            imageFile = CreateFileForDataUri(App.BookTempFolder(book.BookId), chunk.sValues[i].Trim());
                                        } else {
                                            imageFile = ExtractMediaFileForHref(System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, _opfFolderName, bookIsEpubArchive ? localFile : null);
                                        }

                                        // Conversion to JPEG is the slow step, so the settings
                                        // check runs again just before it. If settings changed,
                                        // the cache is emptied and the load abandoned.
                                        if (System.IO.Path.GetExtension(imageFile?.ToLower()) == ".svg") {
                                            //  if this is an SVG, we need to convert to JPEG during load

                                            //  EARLY EXIT POINT: if we're interrupted, abandon the load process immediately
                                            if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                                                WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                                                App.LogMessage("DEBUG: LoadHtmlChapterFromByteArray(" + chapterNumber.ToString() + ") has seen an interrupt request while preparing to convert SVG");
                                                throw new SettingsStaleException();
                                            }

                                            imageFile = ConvertSvgFileToJpeg(imageFile, System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, localFile, _opfFolderName, book.BookId);
                                        }

                                        // A null or empty path after extraction or conversion
                                        // turns the entry into a plain text word with a fixed
                                        // message in place of the picture.
                                        bool haveImageWord = !String.IsNullOrEmpty(imageFile);
                                        if (haveImageWord) {
                                            imageWord.isImage = true;
                                            imageWord.s = imageFile;
                                            if (!String.IsNullOrEmpty(iAlt))
                                                imageWord.a = iAlt;
                                        } else {
                                            imageWord.isImage = false;
                                            imageWord.s = "Image cannot be rendered.";
                                            haveImageWord = false;
                                        }

                                        // With a path, the generic element pushed for this tag is
                                        // popped and unlinked from its parent. An EpubImageElement
                                        // replaces it on the stack, with the same name, parent and
                                        // attribute list and the current direction. Its wordNumber
                                        // is the cache count before this word is added, which is
                                        // the index the image word gets if it goes to the cache
                                        // below. Without a path, the message word goes into the
                                        // tree as a text run under the current element.
                                        if (elementStack != null) {
                                            if (haveImageWord) {
                                                //  remove the img element that we opened for this,
                                                //  then replace it with an EpubImageElement
                                                EpubElement oldTreeEntry = elementStack.Last();
                                                elementStack.RemoveAt(elementStack.Count - 1);
                                                oldTreeEntry.parent.children.Remove(oldTreeEntry);
                                                //  we keep these so we can set intrinsic size during layout
                                                EpubImageElement newTreeEntry = EpubImageElement.Create(oldTreeEntry.name, oldTreeEntry.parent, imageWord.s, currentDir);
                                                newTreeEntry.imageSetWidth = (float) width;
                                                newTreeEntry.imageSetHeight = (float) height;

                                                newTreeEntry.attributes = oldTreeEntry.attributes;
                                                newTreeEntry.wordNumber = WordCache.GetNumWordsWritten(book.BookId, chapterNumber);
                                                elementStack.Add(newTreeEntry);
                                            } else {
                                                //  we don't have an image, so put the replacement text into the tree as a text run
                                                EpubTextRunElement.Create("*text-run", elementStack.Last(), currentDir).contentWords.Add(imageWord);
                                            }
                                        }

                                        //  include the image dimensions as well
                                        if (haveImageWord && width > 0 && height > 0) {
                                            // Only the cache word gets the size suffix, and only
                                            // when both sizes are positive: 'img.jpg' with width
                                            // 600 and height 400 becomes 'img.jpg*600*400'. The
                                            // tree entry was created earlier from the bare path
                                            // and keeps the sizes in its own fields.
                                            imageWord.s = imageWord.s + "*" + width.ToString(System.Globalization.CultureInfo.InvariantCulture) + "*" + height.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                        }

                                        // Queued labels are recorded at the current word count,
                                        // which is the index this image word will have in the
                                        // cache.
                                        if (waitingLabels.Count > 0) {
                                            foreach (string li in waitingLabels) {
                                                WordCache.AddLabel(li, new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber)), book.BookId);
                                            }
                                            waitingLabels.Clear();
                                        }

                                        // Inside MATH the word is also kept in mathWords. Inside
                                        // SVG it goes to svgWords instead of the cache.
                                        if (mathWords != null) {
                                            mathWords.Add(imageWord);
                                        }
                                        if (svgWords == null) {
                                            //  add word to cache
                                            WordCache.AddWord(book.BookId, chapterNumber, imageWord);
                                        } else {
                                            svgWords.Add(imageWord);
                                        }
                                    }
                                }

                            } else if (bodyTagOpen && currentAttribs.visible != false && chunk.sTag.Length == 9 && chunk.sTag.Equals("svg:image")) {

                                // SVG:IMAGE follows the IMG steps but takes its source from
                                // xlink:href and reads no width or height. The tree entry gets no
                                // set size and the word gets no size suffix.
                                chapterIsEmpty = false;
                                //  SVG:IMAGE: embed image inline ===

                                string iAlt = null;
                                for (int i = 0; i < chunk.iParams; i++) {
                                    if (chunk.sParams[i].Length == 3 && chunk.sParams[i].Equals("alt")) {
                                        iAlt = chunk.sValues[i];
                                        break;
                                    }
                                }

                                for (int i = 0; i < chunk.iParams; i++) {

                                    if (chunk.sParams[i].Length == 10 && chunk.sParams[i].Equals("xlink:href")) {

                                        WordRow imageWord = new WordRow();

                                        string imageFile;
                                        if (chunk.sValues[i].Trim().StartsWith("data:")) {
                                            //  we cannot accept data: URIs as uri, so we must check for data URI and hand it straight
                                            //  to CreateFileForDataUri
                                            imageFile = CreateFileForDataUri(App.BookTempFolder(book.BookId), chunk.sValues[i].Trim());
                                        } else {
                                            imageFile = ExtractMediaFileForHref(System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, _opfFolderName, bookIsEpubArchive ? localFile : null);
                                        }

                                        if (System.IO.Path.GetExtension(imageFile?.ToLower()) == ".svg") {
                                            //  if this is an SVG, we need to convert to JPEG during load

                                            //  EARLY EXIT POINT: if we're interrupted, abandon the load process immediately
                                            if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                                                WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                                                App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray(" + chapterNumber.ToString() + ") has seen an interrupt request while preparing to convert SVG");
                                                throw new SettingsStaleException();
                                            }

                                            imageFile = ConvertSvgFileToJpeg(imageFile, System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, localFile, _opfFolderName, book.BookId);
                                        }

                                        bool haveImageWord = !String.IsNullOrEmpty(imageFile);
                                        if (haveImageWord) {
                                            imageWord.isImage = true;
                                            imageWord.s = imageFile;
                                            if (!String.IsNullOrEmpty(iAlt))
                                                imageWord.a = iAlt;
                                        } else {
                                            imageWord.isImage = false;
                                            imageWord.s = "SVG image cannot be rendered.";
                                            haveImageWord = false;
                                        }

                                        if (elementStack != null) {
                                            if (haveImageWord) {
                                                //  remove the element that we opened for this,
                                                //  then replace it with an EpubImageElement
                                                EpubElement oldTreeEntry = elementStack.Last();
                                                elementStack.RemoveAt(elementStack.Count - 1);
                                                oldTreeEntry.parent.children.Remove(oldTreeEntry);
                                                EpubImageElement newTreeEntry = EpubImageElement.Create(oldTreeEntry.name, oldTreeEntry.parent, imageWord.s, currentDir);

                                                newTreeEntry.attributes = oldTreeEntry.attributes;
                                                newTreeEntry.wordNumber = WordCache.GetNumWordsWritten(book.BookId, chapterNumber);
                                                elementStack.Add(newTreeEntry);
                                            } else {
                                                //  we don't have an image, so put the replacement text into the tree as a text run
                                                EpubTextRunElement.Create("*text-run", elementStack.Last(), currentDir).contentWords.Add(imageWord);
                                            }
                                        }

                                        if (waitingLabels.Count > 0) {
                                            foreach (string li in waitingLabels) {
                                                WordCache.AddLabel(li, new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber)), book.BookId);
                                            }
                                            waitingLabels.Clear();
                                        }

                                        if (mathWords != null) {
                                            mathWords.Add(imageWord);
                                        }
                                        if (svgWords == null) {
                                            //  add word to cache
                                            WordCache.AddWord(book.BookId, chapterNumber, imageWord);
                                        } else {
                                            svgWords.Add(imageWord);
                                        }
                                    }
                                }

                            } else if (bodyTagOpen && currentAttribs.visible != false && chunk.sTag.Length == 5 && chunk.sTag.Equals("image")) {

                                //  ANOTHER FORMAT FOR INLINE IMAGES
                                chapterIsEmpty = false;

                                //  RETRIEVE ALTERNATE TEXT, if supplied
                                string iAlt = null;
                                // IMAGE takes its source from any attribute whose name ends in
                                // 'href', so both href and xlink:href work, and an element
                                // carrying both yields two image words. Like SVG:IMAGE, it reads
                                // no size.
                                for (int i = 0; i < chunk.iParams; i++) {
                                    if (chunk.sParams[i].Length == 3 && chunk.sParams[i].Equals("alt")) {
                                        iAlt = chunk.sValues[i];
                                        break;
                                    }
                                }

                                for (int i = 0; i < chunk.iParams; i++) {

                                    if (chunk.sParams[i].EndsWith("href")) {

                                        WordRow imageWord = new WordRow();

                                        string imageFile;
                                        if (chunk.sValues[i].Trim().StartsWith("data:")) {
                                            //  we cannot accept data: URIs as uri, so we must check for data URI and hand it straight
                                            //  to CreateFileForDataUri
                                            imageFile = CreateFileForDataUri(App.BookTempFolder(book.BookId), chunk.sValues[i].Trim());
                                        } else {
                                            imageFile = ExtractMediaFileForHref(System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, _opfFolderName, bookIsEpubArchive ? localFile : null);
                                        }

                                        if (System.IO.Path.GetExtension(imageFile?.ToLower()) == ".svg") {
                                            //  if this is an SVG, we need to convert to JPEG during load

                                            //  EARLY EXIT POINT: if we're interrupted, abandon the load process immediately
                                            if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                                                WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                                                App.LogMessage("DEBUG: LoadHtmlChapterFromByteArray(" + chapterNumber.ToString() + ") has seen an interrupt request while preparing to convert SVG");
                                                throw new SettingsStaleException();
                                            }

                                            imageFile = ConvertSvgFileToJpeg(imageFile, System.Uri.UnescapeDataString(chunk.sValues[i]), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, localFile, _opfFolderName, book.BookId);
                                        }

                                        bool haveImageWord = !String.IsNullOrEmpty(imageFile);
                                        if (haveImageWord) {
                                            imageWord.isImage = true;
                                            imageWord.s = imageFile;
                                            if (!String.IsNullOrEmpty(iAlt))
                                                imageWord.a = iAlt;
                                        } else {
                                            imageWord.isImage = false;
                                            imageWord.s = "Image cannot be rendered.";
                                            haveImageWord = false;
                                        }

                                        if (elementStack != null) {
                                            if (haveImageWord) {
                                                //  remove the element that we opened for this,
                                                //  then replace it with an EpubImageElement
                                                EpubElement oldTreeEntry = elementStack.Last();
                                                elementStack.RemoveAt(elementStack.Count - 1);
                                                oldTreeEntry.parent.children.Remove(oldTreeEntry);
                                                EpubImageElement newTreeEntry = EpubImageElement.Create(oldTreeEntry.name, oldTreeEntry.parent, imageWord.s, currentDir);
                                                newTreeEntry.attributes = oldTreeEntry.attributes;
                                                newTreeEntry.wordNumber = WordCache.GetNumWordsWritten(book.BookId, chapterNumber);
                                                elementStack.Add(newTreeEntry);
                                            } else {
                                                //  we don't have an image, so put the replacement text into the tree as a text run
                                                EpubTextRunElement.Create("*text-run", elementStack.Last(), currentDir).contentWords.Add(imageWord);
                                            }
                                        }

                                        if (waitingLabels.Count > 0) {
                                            foreach (string li in waitingLabels) {
                                                WordCache.AddLabel(li, new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber)), book.BookId);
                                            }
                                            waitingLabels.Clear();
                                        }

                                        if (mathWords != null) {
                                            mathWords.Add(imageWord);
                                        }
                                        if (svgWords == null) {
                                            //  add word to cache
                                            WordCache.AddWord(book.BookId, chapterNumber, imageWord);
                                        } else {
                                            svgWords.Add(imageWord);
                                        }
                                    }
                                }

                            } else if (!bodyTagOpen && chunk.sTag.Length == 5 && chunk.sTag.Equals("style")) {

                                //  STYLE TAGS: start collecting the style text until we see /STYLE
                                styleText = " ";

                            } else if (!bodyTagOpen && chunk.sTag.Length == 4 && chunk.sTag.Equals("link")) {

                                //  LINK TAGS ===
                                string rel = "";
                                // A LINK counts as a stylesheet only when rel is exactly
                                // 'stylesheet', type is exactly 'text/css', and href is non-empty.
                                // Parsed sheets are cached in _cssFileCache under the href as
                                // written in the tag, so a later load on this book object with the
                                // same href string reuses the parsed document. A sheet that can't
                                // be loaded is logged and not cached, so the next reference tries
                                // again.
                                string linkTagType = "";
                                string href = "";
                                for (int i = 0; i < chunk.iParams; i++) {
                                    if (chunk.sParams[i].Equals("rel"))
                                        rel = chunk.sValues[i];
                                    if (chunk.sParams[i].Equals("type"))
                                        linkTagType = chunk.sValues[i];
                                    if (chunk.sParams[i].Equals("href"))
                                        href = chunk.sValues[i];
                                }
                                if (rel == "stylesheet" && linkTagType == "text/css" && (!String.IsNullOrEmpty(href))) {
                                    //  load CSS immediately, or find it in cache
                                    FredaCSSDocument fcd = null;
                                    //  CSS documents are potentially large, so we cache the processed result of reading and parsing
                                    if (_cssFileCache.ContainsKey(href)) {
                                        fcd = _cssFileCache[href];
                                    } else {
                                        fcd = LoadCssFromUri(System.Uri.UnescapeDataString(href), book.BookId, chapterNumber,
                                            mediaTempDir,
                                            chapters[chapterNumber].chapterName,
                                            _opfFolderName,
                                            bookIsEpubArchive ? localFile : null);
                                        if (fcd != null)
                                            _cssFileCache[href] = fcd;
                                        else {
                                            App.LogMessage("INFO: Chapter " + chapterNumber.ToString() + " contains reference to CSS href '" + href + "', which could not be loaded.");
                                        }
                                    }
                                    if (fcd != null)
                                        linkedCssDocuments.Add(fcd);
                                }

                            } else if (!bodyTagOpen && chunk.sTag.Length == 5 && chunk.sTag.Equals("title")) {

                                //  TITLE TAGS ===
                                //  signal that next chunk is the title of the document
                                titleTagOpen = true;

                            } else if (!bodyTagOpen && chunk.sTag.Length == 4 && chunk.sTag.Equals("body")) {

                                //  OPEN BODY TAGS  --- paginated output begins here ===
                                bodyTagOpen = true;

                                //  IF THE TEXT IS RTL, EMIT A DIRECTION INDICATOR ===
                                if (rtlStyle.useBookValue) {
                                    // With book-controlled direction, BODY announces RTL when the
                                    // starting direction is already RTL. When the preference fixes
                                    // RTL, this is where the chapter switches. Either way, a
                                    // 'direction-rtl' image word goes to the cache and a marker to
                                    // the tree, ahead of the first word.
                                    if (currentDir == WordRow.Direction.RTL) {
                                        WordRow wordTmp = new WordRow();
                                        wordTmp.isImage = true;
                                        wordTmp.s = "direction-rtl";
                                        WordCache.AddWord(book.BookId, chapterNumber, wordTmp);
                                        if (elementStack != null)
                                            _ = EpubElement.Create("*direction-rtl", elementStack.Last(), WordRow.Direction.RTL);
                                    }
                                } else if (rtlStyle.otherwiseValue == Setting.RTL.RTL) {
                                    currentDir = WordRow.Direction.RTL;
                                    //  emit direction change word
                                    WordRow wordTmp = new WordRow();
                                    wordTmp.isImage = true;
                                    wordTmp.s = "direction-rtl";
                                    WordCache.AddWord(book.BookId, chapterNumber, wordTmp);
                                    if (elementStack != null)
                                        _ = EpubElement.Create("*direction-rtl", elementStack.Last(), WordRow.Direction.RTL);
                                }

                            } else if (bodyTagOpen && chunk.sTag.Length == 2 &&
                                (chunk.sTag.Equals("h1") ||
                                chunk.sTag.Equals("h2") ||
                                chunk.sTag.Equals("h3") ||
                                chunk.sTag.Equals("h4") ||
                                chunk.sTag.Equals("h5") ||
                                chunk.sTag.Equals("h6"))) {

                                //  OPEN H1-H6 TAGS

                                //  before we begin our heading, break from previous activities
                                WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);

                                // A heading starts on a new line: the last word gets a line break,
                                // and justSawWhiteSpace keeps the heading's first word from being
                                // glued to it.
                                justSawWhiteSpace = true;
                                headingTagOpen = true;
                                if (chapterLabel == null) {
                                    chapterLabel = "";
                                }

                            } else if (bodyTagOpen && chunk.sTag.Length == 1 && chunk.sTag.Equals("p")) {

                                //
                                //  OPEN P TAGS: BEGINNING OF AN EBOOK PARAGRAPH
                                //
                                WordRow wordTmp = WordCache.LastWord(book.BookId, chapterNumber);
                                // The line break is skipped when the previous word looks like a
                                // bullet. So in '<li><p>text' the list number or '• ' stays on the
                                // same line as the paragraph it introduces.
                                if (wordTmp != null && !WordStringLooksLikeBullet(wordTmp.s)) {
                                    WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);
                                }
                                //  set flags when P tag opens, so that we know next
                                //  word starts an ebook para
                                justSawOpeningPTag = true;
                                nextWordStartsPara = true;
                                justSawWhiteSpace = true;

                                halfBuiltSentence = "";
                                consumingHalfBuiltSentence = true;

                            } else if (bodyTagOpen && (chunk.sTag.Length == 2 && chunk.sTag.Equals("ol") || chunk.sTag.Length == 2 && chunk.sTag.Equals("ul") || chunk.sTag.Length == 2 && chunk.sTag.Equals("dl"))) {

                                //
                                //  OPEN, UNORDERED AND ORDERED LIST TAGS ===
                                //
                                WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);
                                listTagOpen = true;
                                olSequence = -1;
                                if (chunk.sTag.Equals("ol")) {
                                    //  if this is an ordered list start with index 1 unless
                                    //  we find somewhere else to start
                                    olSequence = 1;
                                    // start is parsed with Convert.ToInt32, so start='3' numbers
                                    // the items 3, 4, 5 and start='0' numbers them 0, 1, 2. A
                                    // value it rejects is logged and leaves the count at 1.
                                    for (int x = 0; x < chunk.iParams; x++) {
                                        if (chunk.sParams[x].Length == 5 && chunk.sParams[x].Equals("start")) {
                                            string nextOlSequence = chunk.sValues[x];
                                            try {
                                                olSequence = System.Convert.ToInt32(nextOlSequence);
                                            } catch (System.Exception) {
                                                App.LogMessage("INFO: FredaBook.LoadHtmlChapterFromByteArray: OL tag found, but START parameter could not be converted to integer; we will start at 1.");
                                            }
                                        }
                                    }
                                }

                            } else if (bodyTagOpen && chunk.sTag.Length == 5 && chunk.sTag.Equals("table")) {

                                //  OPEN TABLE TAGS: tables always end a paragraph
                                WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);

                            } else if (bodyTagOpen && chunk.sTag.Length == 8 && chunk.sTag.Equals("footnote")) {

                                //
                                //  OPEN FOOTNOTE TAGS: emit a footnote marker
                                //
                                chapterIsEmpty = false;

                                // FOOTNOTE opens with a '[note: ' word styled from the current
                                // attributes, and that marker makes the chapter non-empty.
                                WordRow bufferWordNew = new WordRow();
                                bufferWordNew.s = "[note: ";
                                //  set whatever attribs we can based on styling
                                currentAttribs.SetWordAttribsFromSelf(bufferWordNew);
                                WordCache.AddWord(book.BookId, chapterNumber, bufferWordNew);

                            } else if (bodyTagOpen && chunk.sTag.Length == 2 && chunk.sTag.Equals("br")) {

                                //
                                //  OPEN BR TAGS
                                //
                                justSawBRTag = true;
                                // A BR inside BODY, with whitespace not preserved and outside SVG
                                // or MATH, ends the line on the previous word. It then adds a
                                // 'parabreak' image word that carries its own line break. With
                                // whitespace preserved, newlines in the text end lines instead.
                                if (currentAttribs.preserveWhitespace != true && svgText == null && mathText == null) {
                                    WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);
                                    WordRow wrn = new WordRow();
                                    wrn.isImage = true;
                                    wrn.lineBreakAfter = true;
                                    wrn.s = "parabreak";
                                    WordCache.AddWord(book.BookId, chapterNumber, wrn);
                                }

                            } else if (bodyTagOpen && chunk.sTag.Length == 2 && chunk.sTag.Equals("hr")) {

                                //  OPEN HR TAGS
                                WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);

                            } else if (bodyTagOpen && chunk.sTag.Length == 2 && chunk.sTag.Equals("dt")) {

                                //  OPEN DT TAG
                                WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);

                            } else if (bodyTagOpen && chunk.sTag.Length == 2 && (chunk.sTag.Equals("li") || chunk.sTag.Equals("dd"))) {

                                //
                                //  OPEN LI AND DD TAGS, THESE ARE THE BULLETS ===
                                //
                                if (!(currentAttribs.preserveWhitespace == true || svgText != null || mathText != null)) {

                                    // Each LI or DD gets a marker word: the next number and a
                                    // space for ordered lists, so the second item of a plain OL is
                                    // '2 ', or '• ' otherwise. The marker takes the current style
                                    // but has its line and page breaks cleared, keeping it on the
                                    // line with the item's text. No marker is made with whitespace
                                    // preserved or inside SVG or MATH.
                                    WordRow wr2 = new WordRow();
                                    if (olSequence != -1) {
                                        wr2.s = olSequence.ToString() + " ";
                                        olSequence++;
                                    } else {
                                        wr2.s = "• ";
                                    }
                                    currentAttribs.SetWordAttribsFromSelf(wr2);
                                    wr2.lineBreakAfter = false;
                                    wr2.pageBreakAfter = false;

                                    //  add word to the cache
                                    WordCache.AddWord(book.BookId, chapterNumber, wr2);
                                }

                            } else if (bodyTagOpen && (chunk.sTag.Equals("math") || chunk.sTag.EndsWith(":math"))) {

                                //
                                //  OPEN 'MATH' TAG ===
                                //
                                chapterIsEmpty = false;
                                // MATH, or a prefixed name ending ':math', starts a MathML buffer
                                // with its own root element in place of this tag's HTML. That HTML
                                // was not appended above, because mathText was still null then. A
                                // nested MATH only logs and keeps the outer buffer.
                                if (mathText != null) {
                                    App.LogMessage("INFO: FredaBook.LoadHtmlChapterFromByteArray: found nested MATH elements.  Good luck with that!");
                                } else {
                                    mathText = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\" >\n";
                                    mathWords = new List<WordRow>();
                                }

                            } else if (bodyTagOpen && chunk.sTag.Length == 3 && chunk.sTag.Equals("svg")) {

                                //
                                //  OPEN 'SVG' TAG ===
                                //
                                chapterIsEmpty = false;
                                // SVG starts a buffer whose header declares both namespaces and a
                                // viewBox from 0,0 to the element's size. A nested SVG only logs
                                // and keeps the outer buffer.
                                if (svgText != null) {
                                    App.LogMessage("INFO: FredaBook.LoadHtmlChapterFromByteArray: found nested SVGs.  Good luck with that!");
                                } else {

                                    //  READ ATTRIBS FOR SVG TAG ===
                                    double width = -1;
                                    double height = -1;

                                    // Width, height and viewBox are read in attribute order, and
                                    // the last one read wins; a four-part viewBox sets both sizes,
                                    // so '0 0 300 150' gives 300 by 150. A viewBox separated by
                                    // commas or by more than single spaces doesn't split into four
                                    // parts and is ignored. An unparsable width or height keeps
                                    // the earlier value.
                                    for (int i = 0; i < chunk.iParams; i++) {
                                        if (chunk.sParams[i].Equals("width")) {
                                            try {
                                                width = System.Convert.ToDouble(chunk.sValues[i], System.Globalization.CultureInfo.InvariantCulture);
                                            } catch (System.Exception) {
                                            }
                                        } else if (chunk.sParams[i].Equals("height")) {
                                            try {
                                                height = System.Convert.ToDouble(chunk.sValues[i], System.Globalization.CultureInfo.InvariantCulture);
                                            } catch (System.Exception) {
                                            }
                                        } else if (chunk.sParams[i].ToLowerInvariant().Equals("viewbox")) {
                                            //  if a viewbox is present, take the dimensions from it
                                            try {
                                                var parts = chunk.sValues[i].Trim().Split(' ');
                                                if (parts.Count() == 4) {
                                                    width = System.Convert.ToDouble(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                                                    height = System.Convert.ToDouble(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                                                }
                                            } catch (Exception) {
                                            }

                                        }
                                    }

                                    // If either size is still missing, both fall back to 64, so
                                    // width='200' alone gives a 64 by 64 header.
                                    if (width == -1 || height == -1) {
                                        width = 64;
                                        height = 64;
                                    }

                                    // FormattableString.Invariant writes decimals with a point, so
                                    // 12.5 appears as '12.5' in any culture.
                                    svgText = FormattableString.Invariant($"<svg xmlns = \"http://www.w3.org/2000/svg\" viewBox = \"0 0 {width} {height}\" width = \"{width}\" height = \"{height}\" xmlns:xlink = \"http://www.w3.org/1999/xlink\" >\n");
                                    svgWords = new List<WordRow>();
                                }

                            }

                            //  Tags that do not have content are never opened, they are closed immediately instead
                            if (chunk.oHTML.EndsWith("/>") == true) {
                                if (!String.IsNullOrEmpty(backgroundImageFromCss)) {
                                    string word = CreateMediaFileForUri(System.Uri.UnescapeDataString(backgroundImageFromCss), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, _opfFolderName, bookIsEpubArchive ? localFile : null, book.BookId);
                                    if (word != null) {
                                        WordCache.AddWord(book.BookId, chapterNumber, new WordRow() { isImage = true, s = word });
                                        chapterIsEmpty = false;
                                        if (elementStack != null) {
                                            var ele = elementStack.Last();
                                            ele.attributes.Add(
                                                new EpubAttribute(
                                                    "*childless-background-image-word",
                                                    (WordCache.GetNumWordsWritten(book.BookId, chapterNumber) - 1).ToString(), //  because we just added it to cache
                                                    9999,
                                                    "background-image-word: " + ele.name
                                                )
                                            );
                                        }

                                    } else {
                                        App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: background image found for childless element (case 1), but image file could not be created from '" + backgroundImageFromCss + "'");
                                    }
                                    backgroundImageFromCss = "";
                                }
                                //  this is a childless element, so close it immediately
                                currentAttribs = HandleClosingTag(chunk.sTag,
                                    chapterNumber, book.BookId, book.Language,
                                    rtlStyle, ref tds,
                                    ref headingTagOpen, ref bodyTagOpen,
                                    ref justSawOpeningPTag, ref listTagOpen, ref titleTagOpen,
                                    ref justSawBRTag, ref currentDir,
                                    ref styleTagCssDocuments, ref styleText, ref previousAHref, ref svgText, ref svgWords, ref mathText, ref mathWords, elementStack,
                                    bookIsEpubArchive,
                                    System.IO.Path.GetDirectoryName(chapters[chapterNumber].chapterName),
                                    mediaTempDir, localFile);
                            }

                            break;

                        case Majestic12.HTMLchunkType.CloseTag:

                            // A background image still held at a close tag belongs to the element
                            // opened just before, with no child tags in between, because any open
                            // tag would have cleared it. It is emitted the same way as for a
                            // self-closing tag.
                            if (!String.IsNullOrEmpty(backgroundImageFromCss)) {

                                string word = CreateMediaFileForUri(System.Uri.UnescapeDataString(backgroundImageFromCss), App.BookTempFolder(book.BookId), chapters[chapterNumber].chapterName, _opfFolderName, bookIsEpubArchive ? localFile : null, book.BookId);

                                if (word != null) {
                                    WordCache.AddWord(book.BookId, chapterNumber, new WordRow() { isImage = true, s = word });
                                    chapterIsEmpty = false;
                                    if (elementStack != null) {
                                        var ele = elementStack.Last();
                                        ele.attributes.Add(
                                            new EpubAttribute(
                                                "*childless-background-image-word",
                                                (WordCache.GetNumWordsWritten(book.BookId, chapterNumber) - 1).ToString(), //  because we just added it to cache
                                                9999,
                                                "background-image-word: " + ele.name
                                            )
                                        );
                                    }

                                } else {
                                    App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: background image found for childless element (case 2), but image file could not be created from '" + backgroundImageFromCss + "'");
                                }
                                backgroundImageFromCss = "";
                            }

                            //
                            //  CLOSE TAGS
                            //

                            if (chunk.oHTML.StartsWith("<") && !chunk.oHTML.StartsWith("</") && elementStack != null) {
                                //  a self-closing tag reported as a close tag has no element tree entry yet,
                                //  so create one now so that it can be closed below
                                elementStack.Add(EpubElement.Create(chunk.sTag, elementStack.Last(), currentDir));
                            }

                            // Any two-letter tag starting with 'h' closes a heading here, which
                            // covers H1–H6 and also HR. The collected section label is stored and
                            // collection stops. chapterLabel is stored only if the table's label
                            // is still an empty string, so a TITLE or an earlier heading keeps its
                            // label, and a null stored label is not replaced either.
                            if (chunk.sTag.Length == 2 && chunk.sTag.StartsWith("h")) {
                                if (sectionLabel != null)
                                    SetLabelForCurrentSection(sectionLabel.Trim(), chapters[chapterNumber].tableOfSections);
                                sectionLabel = null;
                                if (chapterLabel != null) {
                                    if (chapters[chapterNumber].tableOfSections == null)
                                        chapters[chapterNumber].tableOfSections = new TableOfSections();
                                    if (chapters[chapterNumber].tableOfSections.chapterLabel == "")
                                        chapters[chapterNumber].tableOfSections.chapterLabel = chapterLabel;
                                    chapterLabel = null;
                                }
                            }
                            if (chunk.sTag.Length == 7) {
                                if (chunk.sTag.Equals("section") || chunk.sTag.Equals("article")) {
                                    // A closing SECTION or ARTICLE ends at the index of the last
                                    // word written, one less than the count, and the section count
                                    // then drops. With 120 words written, the section ends at word
                                    // 119.
                                    SetEndForCurrentSection(new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber) - 1),
                                        sectionCounter,
                                        chapters[chapterNumber].tableOfSections);
                                    sectionCounter--;
                                }
                            }
                            string tagName = chunk.sTag;
                            if (elementStack != null) {
                                var lastEle = elementStack.Last();

                                // The tree expects close tags to match the top of the stack. On a
                                // mismatch, the stack is searched downward, stopping above the
                                // root, for an element of that name. If one is found, everything
                                // above it is removed so it becomes the top. With [root, html,
                                // body, p, span] and a closing P, the search stops at index 3 with
                                // closedCount 2 and removes one entry, span. With no match the
                                // stack is left as it was.
                                if (lastEle.name != tagName.ToLowerInvariant()) {
                                    App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Closing tag '" + tagName + "' was unexpected; it should be '" + lastEle.name + "'");

                                    //  we might have encountered a mismatched close tag; try to salvage the parse tree
                                    string listSoFar = "";
                                    int closedCount = 0;
                                    for (int i = elementStack.Count - 1; i > 0; i--) {
                                        closedCount++;
                                        listSoFar += elementStack[i].name + " ";
                                        if (elementStack[i].name == tagName.ToLowerInvariant()) {
                                            App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: the following entities have been forcibly closed: " + listSoFar);
                                            elementStack.RemoveRange(i + 1, closedCount - 1);
                                            break;
                                        }
                                    }
                                }
                            }
                            // The close tag's HTML is added to the SVG or MATH buffer before
                            // HandleClosingTag runs, so the closing tag is already in the buffer
                            // when the buffer is passed by ref.
                            if (svgText != null) {
                                svgText += chunk.oHTML;
                            }
                            if (mathText != null) {
                                mathText += chunk.oHTML;
                            }

                            // HandleClosingTag receives the tag name as the parser reports it, the
                            // shared state by ref, and the element stack. It returns the style to
                            // use after this tag.
                            currentAttribs = HandleClosingTag(tagName,
                                chapterNumber, book.BookId, book.Language,
                                rtlStyle, ref tds,
                                ref headingTagOpen, ref bodyTagOpen,
                                ref justSawOpeningPTag, ref listTagOpen, ref titleTagOpen,
                                ref justSawBRTag, ref currentDir,
                                ref styleTagCssDocuments, ref styleText, ref previousAHref, ref svgText, ref svgWords, ref mathText, ref mathWords, elementStack,
                                bookIsEpubArchive,
                                System.IO.Path.GetDirectoryName(chapters[chapterNumber].chapterName), mediaTempDir, localFile);

                            //  a P that contains nothing but a non-breaking space is a line break
                            if (tagName == "p" && consumingHalfBuiltSentence && !String.IsNullOrEmpty(halfBuiltSentence) && currentAttribs.preserveWhitespace != true && bodyTagOpen == true && svgText == null && mathText == null) {

                                // A paragraph that looks empty becomes a line break. Collection
                                // must still be on, meaning the P had no child tags, and the check
                                // uses the style returned after the close. The text counts as
                                // empty when it is a single space, '&nbsp;' or '&#160;' in any
                                // case once trimmed, or a single U+00A0 character. Entities arrive
                                // undecoded because the parser was told not to decode them.
                                bool matchesHalfBuiltSentence = false;
                                if (halfBuiltSentence == " ")
                                {
                                    matchesHalfBuiltSentence = true;
                                }
                                if (halfBuiltSentence.Trim().ToLower() == "&nbsp;")
                                    matchesHalfBuiltSentence = true;
                                if (halfBuiltSentence.Trim().ToLower() == "&#160;")
                                    matchesHalfBuiltSentence = true;

                                //  160 is NBSP
                                if (halfBuiltSentence.Length == 1 && halfBuiltSentence[0] == (char) 160)
                                    matchesHalfBuiltSentence = true;

                                if (matchesHalfBuiltSentence == true) {
                                    WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);

                                    if (elementStack != null)
                                        _ = EpubElement.Create("*nbspbreak", elementStack.Last(), currentDir);
                                }
                            }

                            // Collected text is cleared at every close tag.
                            // consumingHalfBuiltSentence keeps its value until the next open tag
                            // clears it.
                            halfBuiltSentence = "";
                            break;

                        case Majestic12.HTMLchunkType.Text:

                            // Each active collector takes this text. The empty-paragraph check and
                            // the SVG, MATH and STYLE buffers take it raw, while section and
                            // chapter labels take it with entities decoded.
                            if (consumingHalfBuiltSentence) {
                                halfBuiltSentence += chunk.oHTML;
                            }
                            if (svgText != null) {
                                svgText += chunk.oHTML;
                            }
                            if (mathText != null) {
                                mathText += chunk.oHTML;
                            }
                            if (sectionLabel != null) {
                                sectionLabel += DecodeHtmlEntities(chunk.oHTML);
                            }
                            if (styleText != null) {
                                styleText += chunk.oHTML;
                            }
                            if (chapterLabel != null && chapterLabel.Length < 100) {
                                chapterLabel += DecodeHtmlEntities(chunk.oHTML);
                            }

                            // TITLE text is appended to the stored chapter label, so a title split
                            // into several text chunks arrives in one piece.
                            if (titleTagOpen) {
                                if (chapters[chapterNumber].tableOfSections == null)
                                    chapters[chapterNumber].tableOfSections = new TableOfSections();
                                if (chapters[chapterNumber].tableOfSections.chapterLabel == null)
                                    chapters[chapterNumber].tableOfSections.chapterLabel = "";
                                chapters[chapterNumber].tableOfSections.chapterLabel += DecodeHtmlEntities(chunk.oHTML);
                            }

                            //
                            //  TEXT
                            //

                            List<WordRow> textRunWords = new List<WordRow>();

                            // Words are produced only inside BODY. Zero-width spaces are turned
                            // into soft hyphens before entity decoding, and the logogram branch
                            // later strips soft hyphens.
                            if (bodyTagOpen && chunk.oHTML.Length != 0) {

                                if (currentAttribs.preserveWhitespace != true && chunk.oHTML.Length == 1 && Char.IsWhiteSpace(chunk.oHTML[0])) {
                                    //  a single whitespace character only separates the words around it
                                    justSawWhiteSpace = true;

                                } else {

                                    //  turn zero-width spaces into optional hyphens
                                    string text = chunk.oHTML.Replace("\u200B", "\u00AD");
                                    //  if there's entities, decode them ===
                                    if (text.Contains('&'))
                                        text = DecodeHtmlEntities(text);
                                    //  normalise line endings if whitespace is preserved
                                    if (currentAttribs.preserveWhitespace == true && text.Contains('\r'))
                                        text = text.Replace("\r\n", "\n");

                                    //  split into lines where whitespace is preserved
                                    List<Tuple<int, int>> splits = new List<Tuple<int, int>>();
                                    if (currentAttribs.preserveWhitespace != true || !text.Contains('\n')) {
                                        splits.Add(new Tuple<int, int>(0, text.Length - 1));
                                    } else {
                                        int lastStart = 0;
                                        for (int i = 0; i < text.Length; i++) {
                                            if (text[i] == '\n' || i == (text.Length - 1)) {
                                                //  the last char of the string ends a line too
                                                splits.Add(new Tuple<int, int>(lastStart, i));
                                                lastStart = i + 1;
                                            }
                                        }
                                    }

                                    //  split each line into word+whitespace spans
                                    List<List<Tuple<int, int>>> subsplits = new List<List<Tuple<int, int>>>();
                                    // Each line is cut into spans. A span ends at a whitespace
                                    // character followed by a non-whitespace one, once some
                                    // non-whitespace has been seen, so leading space stays with
                                    // the first word and trailing space with the last. '  foo bar
                                    // ' gives '  foo ' and 'bar  '. The last character of a line
                                    // closes the final span, so every line has at least one span.
                                    for (int i = 0; i < splits.Count; i++) {
                                        subsplits.Add(new List<Tuple<int, int>>());
                                        int start = splits[i].Item1;
                                        int end = splits[i].Item2;
                                        int lastStart = start;
                                        bool sawDarkStuff = false;
                                        for (int j = start; j <= end; j++) {

                                            if (!Char.IsWhiteSpace(text[j])) {
                                                sawDarkStuff = true;
                                            }

                                            if (j == end) {
                                                //  if string ends while we're still in a word, add rest of it
                                                subsplits.Last().Add(new Tuple<int, int>(lastStart, end));
                                            } else if (sawDarkStuff && Char.IsWhiteSpace(text[j]) && !Char.IsWhiteSpace(text[j + 1])) {
                                                subsplits.Last().Add(new Tuple<int, int>(lastStart, j));
                                                lastStart = j + 1;
                                            }
                                        }
                                    }

                                    foreach (var line in subsplits) {

                                        foreach (var span in line) {
                                            string piece = text.Substring(span.Item1, (1 + span.Item2) - span.Item1);

                                            // Each span is split into leading whitespace, the
                                            // word, and trailing whitespace; any whitespace after
                                            // the word starts counts as trailing. Leading
                                            // whitespace means the word is not glued to the
                                            // previous one.
                                            if (Char.IsWhiteSpace(piece[0])) {
                                                //  there's whitespace before this string
                                                justSawWhiteSpace = true;
                                            }

                                            var wordStringBuilder = new StringBuilder();
                                            var leadingSpaceStringBuilder = new StringBuilder();
                                            var trailingSpaceStringBuilder = new StringBuilder();
                                            foreach (var c in piece) {
                                                if (!Char.IsWhiteSpace(c)) {
                                                    wordStringBuilder.Append(c);
                                                } else if (wordStringBuilder.Length == 0) {
                                                    //  whitespace before the word
                                                    leadingSpaceStringBuilder.Append(c);
                                                } else {
                                                    //  whitespace after the word
                                                    trailingSpaceStringBuilder.Append(c);
                                                }
                                            }
                                            string wordText = null;
                                            string leadingSpace = null;
                                            string trailingSpace = null;
                                            if (wordStringBuilder.Length > 0)
                                                wordText = wordStringBuilder.ToString();
                                            if (leadingSpaceStringBuilder.Length > 0)
                                                leadingSpace = leadingSpaceStringBuilder.ToString();
                                            if (trailingSpaceStringBuilder.Length > 0)
                                                trailingSpace = trailingSpaceStringBuilder.ToString();
                                            if (!String.IsNullOrEmpty(wordText))
                                                chapterIsEmpty = false;
                                            if (leadingSpace != null)
                                                justSawWhiteSpace = true;

                                            // A span with no word is emitted only when whitespace
                                            // is preserved, as a word holding the raw span, such
                                            // as a line made only of spaces. It does not consume
                                            // queued labels.
                                            if (wordText == null) {

                                                //  whitespace only: keep it if whitespace is preserved
                                                if (currentAttribs.preserveWhitespace == true) {

                                                    WordRow wk = new WordRow();
                                                    wk.s = piece;
                                                    currentAttribs.SetWordAttribsFromSelf(wk);
                                                    if (svgWords == null) {
                                                        //  add word to the cache
                                                        WordCache.AddWord(book.BookId, chapterNumber, wk);
                                                    } else {
                                                        svgWords.Add(wk);
                                                    }
                                                    textRunWords.Add(wk);
                                                }

                                            } else if (logogrammMode || FontMeasurer.SmellsLikeChinese(wordText)) {

                                                //  in 'logogram' mode, which means east asian script, break words up
                                                //  into individual text elements
                                                System.Globalization.TextElementEnumerator enu = System.Globalization.StringInfo.GetTextElementEnumerator(wordText.Replace("\u00AD", ""));
                                                // In logogram mode, or when a word looks Chinese to
                                                // FontMeasurer, soft hyphens are removed and the
                                                // word is split into text elements. That keeps
                                                // combining marks and surrogate pairs with their
                                                // base character. With whitespace preserved, the
                                                // leading and trailing space is glued onto the first
                                                // and last element.
                                                List<string> textElements = new List<string>();
                                                while (enu.MoveNext()) {
                                                    textElements.Add(enu.GetTextElement());
                                                }

                                                if (currentAttribs.preserveWhitespace == true && textElements.Count > 0) {
                                                    if (leadingSpace != null)
                                                        textElements[0] = leadingSpace + textElements[0];
                                                    if (trailingSpace != null)
                                                        textElements[textElements.Count - 1] = textElements[textElements.Count - 1] + trailingSpace;
                                                }

                                                foreach (var a in textElements) {
                                                    // Each element takes the current style, the link of
                                                    // any enclosing A, and any queued labels at its own
                                                    // index. Only the first word after an opening P is
                                                    // marked startOfPara. An element that doesn't look
                                                    // Chinese is glued to the previous word unless
                                                    // whitespace was seen.
                                                    WordRow yt = new WordRow();
                                                    yt.s = a;
                                                    currentAttribs.SetWordAttribsFromSelf(yt);
                                                    if (previousAHref != "")
                                                        yt.a = previousAHref; //  this is where we attach a HREF to a word as part of an <A> tag
                                                    if (waitingLabels.Count > 0) {
                                                        foreach (var li in waitingLabels) {
                                                            WordCache.AddLabel(li, new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber)), book.BookId);
                                                        }
                                                        waitingLabels.Clear();
                                                    }
                                                    if (nextWordStartsPara) {
                                                        nextWordStartsPara = false;
                                                        yt.startOfPara = true;
                                                    } else {
                                                        yt.startOfPara = false;
                                                    }

                                                    yt.noSpaceBefore = false;
                                                    if (!FontMeasurer.SmellsLikeChinese(a) && !justSawWhiteSpace) {
                                                        yt.noSpaceBefore = true;
                                                    }
                                                    // Hidden words are logged and kept out of the cache
                                                    // and the MATH and SVG lists, but they still go into
                                                    // the tree's text run. In the hyphenation branch
                                                    // below, hidden words are left out of the text run
                                                    // as well.
                                                    if (currentAttribs.visible != false) {
                                                        if (mathWords != null) {
                                                            mathWords.Add(yt);
                                                        }
                                                        if (svgWords == null) {
                                                            //  add word to the cache
                                                            WordCache.AddWord(book.BookId, chapterNumber, yt);
                                                        } else {
                                                            svgWords.Add(yt);
                                                        }
                                                    } else {
                                                        App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: word for hidden text is not being added: " + yt.s);
                                                    }
                                                    textRunWords.Add(yt);
                                                }

                                            } else {
                                                //  NOT IN LOGOGRAM MODE, so break up the word based on hyphenation rules

                                                if (waitingLabels.Count > 0) {
                                                    // Queued labels are recorded at the current count,
                                                    // which is the index of the first piece this word
                                                    // produces.
                                                    foreach (var li in waitingLabels) {
                                                        WordCache.AddLabel(li, new WordRef(chapterNumber, WordCache.GetNumWordsWritten(book.BookId, chapterNumber)), book.BookId);
                                                    }
                                                    waitingLabels.Clear();
                                                }

                                                //  RTL MODE: move and mirror punctuation ===
                                                if (currentDir == WordRow.Direction.RTL) {

                                                    // In right-to-left text, punctuation is reordered
                                                    // unless the word contains a digit, which leaves it
                                                    // untouched. Punctuation before the first other
                                                    // character collects reversed and mirrored in
                                                    // punctuationMover, and punctuation after it in
                                                    // nonpunctuationMover. For '(abc).' the result is
                                                    // mirror('.') + mirror(')') + 'abc' + mirror('('). A
                                                    // word made only of punctuation becomes its
                                                    // reversed, mirrored form.
                                                    bool containsPunctuation = false;
                                                    bool containsNonpunctuation = false;
                                                    bool containsDigits = false;
                                                    var punctuationMover = new StringBuilder();
                                                    var nonpunctuationMover = new StringBuilder();
                                                    var restOfWord = new StringBuilder();
                                                    foreach (var c in wordText) {
                                                        //  words containing digits are left alone
                                                        if (Char.IsNumber(c)) {
                                                            containsDigits = true;
                                                            break;
                                                        } else if (IsPunctuation(c)) {
                                                            containsPunctuation = true;
                                                            //  reverse and mirror punctuation characters for the RTL renderer
                                                            if (!containsNonpunctuation)
                                                                punctuationMover.Insert(0, MirrorPunctuationSymbol(c));
                                                            else
                                                                nonpunctuationMover.Insert(0, MirrorPunctuationSymbol(c));
                                                        } else {
                                                            containsNonpunctuation = true;
                                                        }
                                                    }

                                                    //  collect the word without its punctuation
                                                    if (containsPunctuation && containsNonpunctuation) {
                                                        // restOfWord keeps every character IsPunctuation
                                                        // rejects, so punctuation inside the word moves out
                                                        // to the front too. The second loop setting
                                                        // containsNonpunctuation again has no effect, since
                                                        // the first loop already set it.
                                                        foreach (var c in wordText) {
                                                            if (!IsPunctuation(c)) {
                                                                containsNonpunctuation = true;
                                                                restOfWord.Append(c);
                                                            }
                                                        }
                                                    }

                                                    //  then we output the word with trailing punctuation moved to the front and leading to the end
                                                    if (!containsDigits) {
                                                        if (containsPunctuation && !containsNonpunctuation)
                                                            wordText = punctuationMover.ToString();
                                                        else if (containsPunctuation && containsNonpunctuation) {
                                                            wordText = nonpunctuationMover.ToString() + restOfWord.ToString() + punctuationMover.ToString();
                                                        }
                                                    }
                                                }

                                                // The word is emitted as the pieces
                                                // BreakIntoWordlets returns for the hyphenation
                                                // language. With whitespace preserved, the outer
                                                // spaces are re-attached to the first and last
                                                // piece.
                                                var wordsToEmit = BreakIntoWordlets(wordText, hyphenationRule);

                                                if (currentAttribs.preserveWhitespace == true) {
                                                    if (leadingSpace != null) wordsToEmit[0] = leadingSpace + wordsToEmit[0];
                                                    if (trailingSpace != null) wordsToEmit[wordsToEmit.Count - 1] = wordsToEmit[wordsToEmit.Count - 1] + trailingSpace;
                                                }
                                                for (int wt = 0; wt < wordsToEmit.Count; wt++) {
                                                    WordRow yt = new WordRow();
                                                    yt.s = wordsToEmit[wt];

                                                    currentAttribs.SetWordAttribsFromSelf(yt);
                                                    if (previousAHref != "")
                                                        yt.a = previousAHref; //  this is where we attach a HREF to a word as part of an <A> tag
                                                    if (nextWordStartsPara) {
                                                        nextWordStartsPara = false;
                                                        yt.startOfPara = true;
                                                    } else {
                                                        yt.startOfPara = false;
                                                    }
                                                    // A break is allowed after every piece except the
                                                    // last one, a dash piece, or a piece just before a
                                                    // dash. Pieces ['in','ter','-','est'] give true for
                                                    // 'in' and false for 'ter', '-' and 'est'.
                                                    if (wt == wordsToEmit.Count - 1) {                             // last wordlet
                                                        yt.hyphenationPointAfter = false;
                                                    } else if (wordsToEmit[wt].Equals("-") || wordsToEmit[wt].Equals("—") || wordsToEmit[wt].Equals("–") || wordsToEmit[wt].Equals("—")) {
                                                        yt.hyphenationPointAfter = false;                               // this word is a dash or hyphen
                                                    } else if (wordsToEmit[wt + 1].Equals("-") || wordsToEmit[wt + 1].Equals("—") || wordsToEmit[wt + 1].Equals("–") || wordsToEmit[wt + 1].Equals("—")) {
                                                        yt.hyphenationPointAfter = false;                               // next word is a dash or hyphen
                                                    } else {
                                                        yt.hyphenationPointAfter = true;
                                                    }

                                                    // With whitespace preserved every piece is glued,
                                                    // because its spaces are inside the text. Otherwise
                                                    // only the first piece can be separated from the
                                                    // previous word, and only if whitespace was seen;
                                                    // later pieces join the one before.
                                                    if (currentAttribs.preserveWhitespace == true) {
                                                        yt.noSpaceBefore = true;
                                                    } else {
                                                        if (wt == 0) {
                                                            //  first wordlet
                                                            yt.noSpaceBefore = !justSawWhiteSpace;
                                                        } else {
                                                            //  later wordlets
                                                            yt.noSpaceBefore = true;
                                                        }
                                                    }

                                                    // Only visible pieces go to the cache, the MATH or
                                                    // SVG lists, and the tree's text run, but every
                                                    // piece sets justSawWhiteSpace before the span's
                                                    // final state is decided below.
                                                    if (currentAttribs.visible != false) {
                                                        if (mathWords != null) {
                                                            mathWords.Add(yt);
                                                        }
                                                        if (svgWords == null) {
                                                            //  add word to the cache
                                                            WordCache.AddWord(book.BookId, chapterNumber, yt);
                                                        } else {
                                                            svgWords.Add(yt);
                                                        }
                                                        textRunWords.Add(yt);
                                                    }
                                                    justSawWhiteSpace = true;

                                                }

                                            }

                                            // After a span, a word with no trailing space leaves
                                            // justSawWhiteSpace false, so the next chunk's first
                                            // word is glued to it, and trailing space sets it
                                            // true. A span with no word keeps whatever its leading
                                            // space set.
                                            if (wordText != null && trailingSpace == null)
                                                justSawWhiteSpace = false;
                                            else if (trailingSpace != null)
                                                justSawWhiteSpace = true;
                                        }

                                        //  a preserved newline ends the line
                                        int lastChar = line.Last().Item2;
                                        // When a line's last character is a newline, the last
                                        // cached word ends the line. This also happens without
                                        // preserved whitespace when a chunk's single line simply
                                        // ends in a newline.
                                        if (text[lastChar] == '\n') {
                                            WordCache.SetLineBreakOnLastWord(book.BookId, chapterNumber);
                                            justSawWhiteSpace = false;
                                        }
                                    }
                                }
                            }

                            //  add the words of this text chunk to the element tree
                            if (textRunWords.Count != 0 && elementStack != null)
                                EpubTextRunElement.Create("*text-run", elementStack.Last(), currentDir).contentWords = textRunWords;

                            break;

                        case Majestic12.HTMLchunkType.Comment:
                            // Comments, and under the default arm scripts and any other chunk
                            // type, only add their raw HTML to an active SVG or MATH buffer.
                            if (svgText != null) {
                                svgText += chunk.oHTML;
                            }
                            if (mathText != null) {
                                mathText += chunk.oHTML;
                            }
                            break;

                        default:
                            if (svgText != null) {
                                svgText += chunk.oHTML;
                            }
                            if (mathText != null) {
                                mathText += chunk.oHTML;
                            }
                            break;

                    } // switch

                } // while

                // The root stays on the stack, so more than one entry after the loop means some
                // elements never closed. They are only logged, and the tree is used as it stands.
                if (elementStack != null && elementStack.Count > 1) {
                    string missing = "";
                    foreach (EpubElement ele in elementStack) {
                        missing += ele.name;
                        if (!ReferenceEquals(ele, elementStack.Last()))
                            missing += ", ";
                    }
                    App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: closing tags not found for: " + missing);
                }

                //  add element tree to render result
                if (chapterNumber < chapters.Count && chapters[chapterNumber] != null) {
                    //  if we don't have a record of the parsed chapter yet, add a new one
                    if (chapters[chapterNumber].renderResult == null) {
                        // Any tree left from an earlier load is discarded before the new one is
                        // attached, and a settings check follows before the costlier tree passes.
                        chapters[chapterNumber].renderResult = new RenderResult(book.BookId, chapterNumber);
                    }

                    //  discard any parse results left around from an earlier load
                    if (chapters[chapterNumber].renderResult.loadedRootEpubElement != null)
                        chapters[chapterNumber].renderResult.DiscardParseResults();

                    //  EARLY EXIT POINT: if the user has altered the display options at any point so far, quit now rather than wasting time on 
                    //  advanced parsing
                    if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                        throw new SettingsStaleException();
                    }

                    // The tree passes need both a stack and a root. A failed element index only
                    // loses EPUB3 CFI navigation, and a failed CSS step only logs. A render
                    // exception in pseudos or bullets, however, marks the load as failed.
                    bool renderStillViable = elementStack != null && rootElement != null;

                    if (renderStillViable) {

                        try {

                            //  create element index; this will allow us to support EPUB3 CFI navigation
                            ElementIndexEntry ourNewIndex = rootElement.ConstructElementIndex(-1);

                            //  associate the index with the tree
                            chapters[chapterNumber].renderResult.index = ourNewIndex;

                        } catch (FredaEpubRenderException) {
                            App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Render exception was thrown while constructing element index.  EPUB3 CFI Index will not be available.");
                            chapters[chapterNumber].renderResult.index = null;
                        }

                        try {

                            //  apply advanced CSS rules from STYLE tags, then from linked stylesheets
                            if (styleTagCssDocuments != null) {
                                // STYLE-block rules are applied to the tree before linked-sheet
                                // rules, the reverse of the order used for the simple attributes
                                // while parsing.
                                foreach (var cssDocument in styleTagCssDocuments) {
                                    if (cssDocument.advancedRules != null) {
                                        rootElement.ApplyAdvancedCss(cssDocument.advancedRules);
                                    }
                                }
                            }
                            if (linkedCssDocuments != null) {
                                foreach (var cssDocument in linkedCssDocuments) {
                                    if (cssDocument.advancedRules != null) {
                                        rootElement.ApplyAdvancedCss(cssDocument.advancedRules);
                                    }
                                }
                            }

                        } catch (System.Exception anythingElse) {
                            App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: exception was thrown while doing advanced style processing: ", anythingElse);
                        }

                        //  apply BEFORE and AFTER pseudos.
                        try {
                            // Pseudo-element content is generated on the tree with the chapter's
                            // path and the package folder. A render exception here makes the tree
                            // unusable.
                            rootElement.ProcessPseudos(book, chapterNumber, chapters[chapterNumber].chapterName, _opfFolderName);
                        } catch (FredaEpubRenderException) {
                            App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Render exception was thrown while processing pseudos; failing.");
                            renderStillViable = false;
                        }

                        //  apply lists.
                        try {
                            // List markers are applied to the tree in the same way. A render
                            // exception here also makes the tree unusable.
                            rootElement.ProcessBullets(book.BookId, chapterNumber, chapters[chapterNumber].chapterName, _opfFolderName);
                        } catch (FredaEpubRenderException) {
                            App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Render exception was thrown while processing bullets; failing.");
                            renderStillViable = false;
                        }
                    }

                    //  EARLY EXIT POINT: if the user has altered the display options at any point so far, quit now rather than wasting time on 
                    //  saving the results
                    if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                        throw new SettingsStaleException();
                    }

                    if (renderStillViable) {

                        //  attach for serialization.
                        if (rootElement != null && !rootElement.HasRenderableContent) {
                            // A tree with no renderable content is replaced by an empty chapter
                            // instead of being attached. This path doesn't set
                            // loadedRootEpubElement, so unless LoadEmptyChapter sets it, the
                            // method ends by returning false.
                            App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Chapter #" + chapterNumber.ToString() + " contains nothing renderable.");
                            renderStillViable = LoadEmptyChapter(chapterNumber, book.BookId);
                        } else {
                            chapters[chapterNumber].renderResult.loadedRootEpubElement = rootElement;
                        }
                        // The key from BookLoader.WORDS_KEY names the saved parse results, and the
                        // table of sections is saved under the same key. Save failures are logged
                        // and don't stop the load.
                        chapters[chapterNumber].renderResult.loadKey = BookLoader.WORDS_KEY(book.BookId, chapterNumber);

                        if (!chapters[chapterNumber].renderResult.SaveParseResults()) {
                            App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: Failed to save parse results for chapter " + chapterNumber.ToString() + " with key " + chapters[chapterNumber].renderResult.loadKey);
                        }

                        //  EARLY EXIT POINT: if the user has altered the display options at any point so far, quit now
                        if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                            throw new SettingsStaleException();
                        }

                        //  if we have an index, save it
                        if (chapters[chapterNumber].renderResult.index != null) {
                            if (!chapters[chapterNumber].renderResult.SaveIndex()) {
                                App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: Failed to save element index for chapter " + chapterNumber.ToString() + " with key " + chapters[chapterNumber].renderResult.loadKey);
                            }
                        }

                        //  if we have a tableOfSections, save it
                        if (chapters[chapterNumber].tableOfSections != null) {
                            if (!SaveTableOfSections(book.BookId,
                            BookLoader.WORDS_KEY(book.BookId, chapterNumber),
                            chapterNumber,
                            chapters[chapterNumber].tableOfSections)) {

                                App.LogMessage("DEBUG: FredaBook.LoadHtmlChapterFromByteArray: Failed to save table of sections for chapter " + chapterNumber.ToString() + " with key " + chapters[chapterNumber].renderResult.loadKey);

                            }
                        }
                    } else {

                        // Without a usable tree the result is marked LoadFailed. The words are
                        // still flushed below, and the method then returns false.
                        App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: advanced epub parser failed for chapter #" + chapterNumber.ToString());
                        chapters[chapterNumber].renderResult.loadedRootEpubElement = null;
                        chapters[chapterNumber].renderResult.loadKey = BookLoader.WORDS_KEY(book.BookId, chapterNumber);
                        chapters[chapterNumber].renderResult.renderProgress = RenderResult.RenderProgress.LoadFailed;
                    }
                } else {
                    App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Chapter number is invalid while loading chapter data from EPUB data: " + bookUri);
                    // Returning here still runs the finally block, so the shared parser is reset,
                    // but the words already written are not flushed.
                    return false;
                }

            } catch (SettingsStaleException e) {
                // A stale load clears the chapter's words and labels and rethrows for the caller.
                // Other exceptions are logged with the chapter URI, cleared the same way, and
                // rethrown.
                WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                throw e;
            } catch (System.Exception e) {
                App.LogMessage("ERROR: Unexpected exception loading chapter data from EPUB data: " + bookUri + ": ", e);
                WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                throw e;
            }
            finally {
                // Resetting the shared parser on every exit keeps a failed or abandoned load from
                // leaving its buffer and state for the next chapter.
                hp.Reset();
            }

            //
            //  END: parse HTML while loading style settings etc.
            //

            //  EARLY EXIT POINT: if the user has altered the display options at any point so far, quit now rather than wasting time on 
            //  a load we are going to have to do again
            if (BookLoader.SettingsChangeInvalidatesChapterLoad(chapterNumber)) {
                // One more settings check after parsing avoids flushing words that would be thrown
                // away.
                WordCache.EmptyWordsAndLabels(book.BookId, chapterNumber);
                App.LogMessage("DEBUG: LoadHtmlChapterFromByteArray(" + chapterNumber.ToString() + ") has seen an interrupt request");
                throw new SettingsStaleException();
            }

            //  if the chapter has no words, load an empty chapter instead
            if (WordCache.GetNumWordsWritten(book.BookId, chapterNumber) == 0 | chapterIsEmpty)
            {
                // '|' evaluates both sides. Either no words in the cache or no visible content
                // replaces the chapter with an empty one, so a chapter of preserved whitespace
                // alone counts as empty even though words were written.
                App.LogMessage("ERROR: FredaBook.LoadHtmlChapterFromByteArray: Chapter #" + chapterNumber.ToString() + " contains no words.");
                LoadEmptyChapter(chapterNumber, book.BookId);
            }

            //  at this point we must let go of the final unclosed stream via a flush
            WordCache.FlushAndCloseCache(book.BookId, chapterNumber);

            // The words are flushed before the result is judged, so even a failed tree leaves the
            // word stream saved. Returning true needs a root element on the render result and no
            // LoadFailed mark.
            if (chapters[chapterNumber].renderResult == null ||
            chapters[chapterNumber].renderResult.loadedRootEpubElement == null ||
            chapters[chapterNumber].renderResult.renderProgress == RenderResult.RenderProgress.LoadFailed) {
                return false;
            }
            return true;
        }
    }
}
