/*
 * Models one node of a parsed EPUB document tree for layout: a tag name, links to its parent and
 * children, and a list of style attributes, each tagged with a specificity. The constructor
 * attaches the node to its parent and seeds per-tag default styles at specificity 0. Attribute
 * lookups choose the highest specificity, and a later entry wins a tie. ApplyAdvancedCss walks the
 * subtree and either adds stylesheet attributes or registers pseudo-elements.
 * ApplyFirstLetterBeforeAndAfterPseudos turns pseudo-elements into synthetic nodes whose names
 * start with "*". The sibling-position helpers skip those "*" nodes, so selector tests see only
 * real document children.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System;
using System.Text;
using System.IO;
using SkiaSharp;
using Freda_Maui.control;
using Freda_Maui.ViewModel;

namespace Freda_Maui.Model
{
    public partial class EpubElement
	{
		/// <summary>
		/// The name is kept as UTF-8 bytes in _nameBytes. The getter never returns null: an unset
		/// name reads back as "", so other code can call name.StartsWith without a null check.
		/// </summary>
		public string name
		{
			get 
			{ 
				if (_nameBytes == null)
				{
					return "";
				}
				return Encoding.UTF8.GetString(_nameBytes); 
			}
			set
			{
				// Null and empty both collapse to null bytes, and the getter turns that back into
				// "". Setting "" and reading it back therefore gives "".
				if (string.IsNullOrEmpty (value))
				{
					_nameBytes = null;
				}
				else
				{
					_nameBytes = Encoding.UTF8.GetBytes(value);
				}
			}
		}
        public EpubElement? parent { get; set; } // could be null if this is the root

        public DisplayBox? displayBox { get; set; } // filled during layout

        /// <summary>
        /// Starts as NaN rather than zero. Every comparison with NaN is false, so code reading this
        /// field needs float.IsNaN to tell whether a size has been stored.
        /// </summary>
        private float _fontSizeInPoints = float.NaN; // Assume we want float, not double, because that's what FormattedText.SetFontSize takes

        /// <summary>
        /// Builds the node, wires it into the tree and adds the per-tag default styles. Tag names
        /// not listed in the switch get no defaults at all.
        /// </summary>
        protected EpubElement(string n, EpubElement? p, WordRow.Direction direction)
        {
            name = n;
            attributes = new List<EpubAttribute>();
            displayBox = null;
            parent = p;
            children = new List<EpubElement>();
            // Passing a parent attaches the node immediately by appending it to the parent's
            // children. A caller that also inserts it by hand would list it twice. For this reason
            // the pseudo-element code below creates its nodes with a null parent and then inserts
            // them and sets parent itself.
            if (p != null)
            {
                p.children.Add(this);
            }
            defaultDirection = direction;

            // default (user-agent) styles for well-known tags
            void BuiltIn(string attributeName, string value)
            {
                attributes.Add(new EpubAttribute(attributeName, value, 0, "built-in"));
            }
            void BlockMargins(string vertical, string horizontal)
            {
                BuiltIn("margin-top", vertical);
                BuiltIn("margin-bottom", vertical);
                BuiltIn("margin-left", horizontal);
                BuiltIn("margin-right", horizontal);
            }
            // A heading gets a font size, equal top and bottom margins of the given size with zero
            // side margins, and bold weight. For example, h2 gets font-size 1.5em and
            // margin-top/bottom 0.83em.
            void Heading(string fontSize, string vertical)
            {
                BuiltIn("font-size", fontSize);
                BlockMargins(vertical, "0px");
                BuiltIn("font-weight", "bold");
            }

            // The match is exact and case-sensitive on the tag name, so "P" would fall through
            // with no defaults.
            switch (n)
            {
                case "address":
                case "cite":
                case "dfn":
                case "em":
                case "emphasis":
                case "i":
                case "var":
                    BuiltIn("font-style", "italic");
                    break;
                case "a":
                    BuiltIn("color", "link");
                    BuiltIn("text-decoration", "underline");
                    break;
                case "video":
                case "audio":
                    BuiltIn("color", "link");
                    break;
                case "b":
                case "strong":
                    BuiltIn("font-weight", "bold");
                    break;
                case "big":
                    BuiltIn("font-size", "larger");
                    break;
                case "blockquote":
                case "v":
                case "figure":
                    BlockMargins("1em", "40px");
                    break;
                case "caption":
                    BuiltIn("text-align", "center");
                    BuiltIn("display", "table-caption");
                    break;
                case "code":
                case "samp":
                    BuiltIn("font-family", "monospace");
                    break;
                case "col":
                    BuiltIn("display", "table-column");
                    break;
                case "colgroup":
                    BuiltIn("display", "table-column-group");
                    break;
                case "dd":
                    BuiltIn("margin-left", "40px");
                    break;
                case "del":
                case "s":
                case "strike":
                    BuiltIn("text-decoration", "line-through");
                    break;
                case "dl":
                case "p":
                case "*nbspbreak":
                    BlockMargins("1em", "0px");
                    break;
                case "h1":
                    Heading("2em", "0.67em");
                    break;
                case "h2":
                    Heading("1.5em", "0.83em");
                    break;
                case "h3":
                // "title" reuses the h3 settings, and "subtitle" below reuses the h6 settings.
                case "title":
                    Heading("1.17em", "1em");
                    break;
                case "h4":
                    Heading("1em", "1.33em");
                    break;
                case "h5":
                    Heading("0.83em", "1.67em");
                    break;
                case "h6":
                case "subtitle":
                    Heading("0.67em", "2.33em");
                    break;
                case "hr":
                    // Horizontal rules get "auto" side margins instead of the "0px" used by the
                    // other block tags.
                    BlockMargins("0.5em", "auto");
                    BuiltIn("border-style", "inset");
                    BuiltIn("border-width", "1px");
                    break;
                case "ins":
                case "u":
                    BuiltIn("text-decoration", "underline");
                    break;
                case "legend":
                    BuiltIn("padding-left", "2px");
                    BuiltIn("padding-right", "2px");
                    BuiltIn("border-width", "0px");
                    break;
                case "mark":
                    BuiltIn("background-color", "yellow");
                    BuiltIn("color", "black");
                    break;
                case "ol":
                    BuiltIn("list-style-type", "decimal");
                    BlockMargins("1em", "0px");
                    BuiltIn("padding-left", "40px");
                    break;
                case "ul":
                    BuiltIn("list-style-type", "disc");
                    BlockMargins("1em", "0px");
                    BuiltIn("padding-left", "40px");
                    break;
                case "pre":
                    BuiltIn("font-family", "monospace");
                    BuiltIn("white-space", "pre");
                    // Unlike the other block tags, this stores the shorthand "margin" rather than
                    // four longhand names. Lookups match names exactly, so a query for
                    // "margin-top" on a pre element does not see this entry.
                    BuiltIn("margin", "1em 0em");
                    break;
                case "small":
                    BuiltIn("font-size", "smaller");
                    break;
                case "table":
                    BuiltIn("display", "table");
                    BuiltIn("border-collapse", "separate");
                    BuiltIn("border-spacing", "2px");
                    BuiltIn("border-color", "gray");
                    break;
                case "tbody":
                    BuiltIn("display", "table-row-group");
                    BuiltIn("vertical-align", "middle");
                    BuiltIn("border-color", "inherit");
                    break;
                case "tfoot":
                    BuiltIn("display", "table-footer-group");
                    BuiltIn("vertical-align", "middle");
                    BuiltIn("border-color", "inherit");
                    break;
                case "thead":
                    BuiltIn("display", "table-header-group");
                    BuiltIn("vertical-align", "middle");
                    BuiltIn("border-color", "inherit");
                    break;
                case "td":
                    BuiltIn("display", "table-cell");
                    BuiltIn("vertical-align", "inherit");
                    break;
                case "th":
                    BuiltIn("display", "table-cell");
                    BuiltIn("vertical-align", "inherit");
                    BuiltIn("font-weight", "bold");
                    BuiltIn("text-align", "center");
                    break;
                case "tr":
                    BuiltIn("display", "table-row");
                    BuiltIn("vertical-align", "inherit");
                    BuiltIn("border-color", "inherit");
                    break;
            }
        }

		// ****************
		// Used For Layout
		// ****************
		public string GetAttributeStringByName(string name)
        {
            // Scans every attribute and keeps the matching one with the highest specificity.
            // Because the test is >=, a later attribute beats an earlier one of equal rank.
            // Example: a built-in font-weight "bold" (0) followed by a stylesheet font-weight
            // "normal" (0) returns "normal". Returns "" when nothing matches. Since rank starts at
            // -1, an entry with specificity below -1 is never chosen.
            string value = "";
            int rank = -1;
            foreach (EpubAttribute a in attributes)
            {
                if (a.name == name)
                {
                    if (a.specificity >= rank)
                    {
                        value = a.value;
                        rank = a.specificity;
                    }
                }
            }
            return value;
        }

        /// <summary>
        /// Same selection rule as GetAttributeStringByName, but it returns the winning attribute's
        /// whitespace-split value. When nothing matches, it returns a new empty list.
        /// </summary>
        public List<string> GetAttributeSplitAtWhiteSpaceByName(string name)
        {
            List<string> emptyList = new List<string>();
            int rank = -1;
            foreach (EpubAttribute a in attributes)
            {
                if (a.name == name)
                {
                    if (a.specificity >= rank)
                    {
                        emptyList = a.valueSplitAtWhiteSpace;
                        rank = a.specificity;
                    }
                }
            }
            return emptyList;
        }

        /// <summary>
        /// Checks direct children first, then recurses into each child in order. So a text run that
        /// is a direct child beats one nested deeper inside an earlier sibling. Example: children
        /// [span(text run), text run] returns the second, direct one. Returns null when the subtree
        /// holds no text run, even though the return type is not marked nullable.
        /// </summary>
        public EpubTextRunElement GetFirstTextRunElementChild()
        {
            // order of searching matters - we look for text run elements first at all levels before we look into ruby elements - we want to look at the base text of a ruby element before we look at its annotations or pronunciations
            foreach (EpubElement child in children)
            {
                if (child is EpubTextRunElement)
                {
                    return (EpubTextRunElement)child;
                }
            }
            foreach (EpubElement child in children)
            {
                EpubTextRunElement? firstChild = child.GetFirstTextRunElementChild();
                if (firstChild != null)
                {
                    return firstChild;
                }
            }
            return null;
        }
        /// <summary>
        /// Climbs the parent chain past every ancestor whose name starts with "*" and returns the
        /// first real ancestor. Returns null at the root or when every ancestor is a "*" node.
        /// </summary>
        private EpubElement? NearestNonSpecialParent()
        {
            if (parent == null)
            {
                return null;
            }
            if (parent.name.StartsWith("*"))
            {
                return parent.NearestNonSpecialParent();
            }
            return parent;
        }

        public bool HasRenderableContent
        {
            // return false if element won't be rendered in any way; used to test for empty <li>
            get
            {
                // A hidden element counts as empty even if it has images or text below it, so this
                // test must come before all the others.
                if (visibility == "hidden")
                {
                    return false;
                }
                if (this is EpubImageElement)
                {
                    return true;
                }
                // A text run counts only when it has at least one word; a run with a null or empty
                // word list falls through to the child and background checks.
                if (this is EpubTextRunElement && ((EpubTextRunElement)this).contentWords != null && ((EpubTextRunElement)this).contentWords.Count > 0)
                {
                    return true;
                }
                // Recurses through the whole subtree and stops at the first renderable descendant.
                if (children != null)
                {
                    foreach (EpubElement e in children)
                    {
                        if (e.HasRenderableContent)
                        {
                            return true;
                        }
                    }
                }
                // Finally, an element with no renderable content still counts when it carries this
                // background-image attribute.
                string bgImage = GetAttributeStringByName("*childless-background-image-word");
                if (!string.IsNullOrEmpty(bgImage))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Processes the subtree in post-order: every descendant gets its rules before this element
        /// does. Within one element, rules run in list order. A later rule's attributes are
        /// therefore appended after an earlier one's and win ties in specificity.
        /// </summary>
        public void ApplyAdvancedCss(List<AdvancedCssRule> rules)
		{
			if (children != null)
			{
				foreach (EpubElement e in children)
				{
					e.ApplyAdvancedCss(rules);
				}
			}
			foreach (AdvancedCssRule r in rules)
			{
				// Each rule is isolated: an exception from matching or assigning is logged, and
				// the remaining rules still run for this element.
				try
				{
					if (r.MatchesElement(this))
					{
						string pseudo = r.selector.GetPseudoElement();
						// A selector without a pseudo-element styles the element itself. A
						// selector with one records a pseudo-element on the element instead,
						// leaving the element's own attributes untouched.
						if (string.IsNullOrEmpty(pseudo))
						{
							r.AssignAttributes(this);
						}
						else
						{
							r.AddPseudoElement(this, pseudo);
						}
					}
				}
				catch (Exception ex)
				{
					App.LogMessage("DEBUG: EpubElement.ApplyAdvancedCss: element '" + name + "', rule '" + r.selector.originalString + "': Exception thrown", ex);
				}
			}
		}
        /// <summary>
        /// Turns each pseudo-element in the list into real synthetic nodes in the tree.
        /// ::first-letter becomes a block or inline first-letter node, and ::before/::after become
        /// inline text or image nodes. Entries that are not EpubPseudoElement are ignored, and each
        /// pseudo-element runs inside its own try, so one failure does not stop the rest.
        /// </summary>
        public void ApplyFirstLetterBeforeAndAfterPseudos(List<EpubElement> pseudos, BookViewModel book, int chapterNumber, string chapterFilePath, string opfFolderName)
        {
            foreach (EpubElement e in pseudos)
            {
                if (e is EpubPseudoElement)
                {
                    // All colons are removed, so ":before", "::before" and "before" are treated
                    // the same.
                    string pseudoName = (e as EpubPseudoElement).pseudoName.Replace(":", "");
                    try
                    {
                        if (pseudoName == "first-letter")
                        {
                            // The letter is taken from the first text run found by
                            // GetFirstTextRunElementChild. With no text run in the subtree,
                            // first-letter is skipped silently.
                            EpubTextRunElement parentElement = GetFirstTextRunElementChild();
                            if (parentElement != null)
                            {
                                string floatOption = e.GetAttributeStringByName("float");
                                // A floated first letter becomes a block-level node at the front
                                // of this element's children. Any other float value gives an
                                // inline node placed before the text run instead.
                                if (floatOption == "left" || floatOption == "right")
                                {
                                    EpubBlockFirstLetterElement newFirstLetter = EpubBlockFirstLetterElement.Create("*block-first-letter", null, GetDirection());
                                    newFirstLetter.attributes.AddRange(e.attributes);
                                    children.Insert(0, newFirstLetter);
                                    newFirstLetter.parent = parentElement.parent;
                                    // The text run is flagged so it does not draw its own first
                                    // character again. This flag is set even when the run has no
                                    // words to take a letter from.
                                    parentElement.firstLetterSuppressed = true;
                                    if (parentElement.contentWords.Count > 0)
                                    {
                                        string s = parentElement.contentWords[0].s;
                                        if (s.Length > 0)
                                        {
                                            // Takes the first UTF-16 character of the first word.
                                            // The word's list index is kept so the letter stays
                                            // tied to that word's position.
                                            newFirstLetter.firstLetter = s.Substring(0, 1);
                                            newFirstLetter.wordNumber = parentElement.contentWords[0].indexInList;
                                        }
                                    }
                                }
                                else
                                {
                                    parentElement.firstLetterSuppressed = true;
                                    if (parentElement.contentWords.Count > 0)
                                    {
                                        string s = parentElement.contentWords[0].s;
                                        if (s.Length > 0)
                                        {
                                            EpubInlineFirstLetterElement newFirstLetter = EpubInlineFirstLetterElement.Create("*inline-first-letter", null, GetDirection());
                                            newFirstLetter.firstLetter = s.Substring(0, 1);
                                            newFirstLetter.wordNumber = parentElement.contentWords[0].indexInList;
                                            newFirstLetter.attributes.AddRange(e.attributes);
                                            // The inline letter goes at index 0 of the text run's
                                            // own parent, which is not necessarily this element
                                            // when the run is nested deeper.
                                            parentElement.parent.children.Insert(0, newFirstLetter);
                                            newFirstLetter.parent = parentElement.parent;
                                        }
                                    }
                                }
                            }
                        }
                        else if (pseudoName == "before" || pseudoName == "after")
                        {
                            // Every attribute except "content" is copied onto each generated node,
                            // so the pseudo's styling carries over. If several "content" entries
                            // exist, the last one in the list is used, not the one with the
                            // highest specificity.
                            List<EpubAttribute> pseudoAttributes = new List<EpubAttribute>();
                            string? contentString = null;
                            foreach (EpubAttribute a in e.attributes)
                            {
                                if (a.name == "content")
                                {
                                    contentString = a.value;
                                }
                                else
                                {
                                    pseudoAttributes.Add(a);
                                }
                            }
                            // A missing or blank content value, or the keyword none in any of its
                            // three quoted forms, produces nothing.
                            if (string.IsNullOrWhiteSpace(contentString))
                            {
                                continue;
                            }
                            if (contentString == "none" || contentString == "'none'" || contentString == "\"none\"")
                            {
                                continue;
                            }
                            // parse content
                            // we're looking for a string like "... "\u2014" counter(footnote) ..." - we should get ['\u2014 ', 'counter', 'footnote', ')'] - concatenate all four strings for display
                            // '...' can surround "..."; we want to convert these into doubles. Maybe add a tuple with first elt = false, second elt = text if we're parsing "..."
                            // or with first elt = true and second elt = text if we're parsing '...' string, whether we're before the opening token or after the close token
                            bool parsingInQuotes = false;
                            string collectedString = "";
                            string collectedOtherString = "";
                            List<Tuple<bool, string>> strings = new List<Tuple<bool, string>>();
                            // Splits content into tokens. Text between double quotes is kept
                            // verbatim as (true, text). Outside quotes, whitespace is dropped and
                            // other characters are concatenated into a (false, token) entry.
                            // Example: "[" attr(title) "]" gives [(true,"["),
                            // (false,"attr(title)"), (true,"]")]. Because outside whitespace is
                            // removed rather than used to split, two adjacent unquoted tokens
                            // merge into one. Single quotes are not delimiters.
                            foreach (char c in contentString)
                            {
                                if (c == '"')
                                {
                                    // change modes
                                    if (parsingInQuotes)
                                    {
                                        // Empty quoted strings ("") and empty gaps between quotes
                                        // add no token.
                                        if (!string.IsNullOrEmpty(collectedOtherString))
                                        {
                                            strings.Add(new Tuple<bool, string>(true, collectedOtherString));
                                        }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(collectedString))
                                        {
                                            strings.Add(new Tuple<bool, string>(false, collectedString));
                                        }
                                    }
                                    collectedString = "";
                                    collectedOtherString = "";
                                    parsingInQuotes = !parsingInQuotes;
                                }
                                else if (parsingInQuotes)
                                {
                                    collectedOtherString = collectedOtherString + c;
                                }
                                else if (!Char.IsWhiteSpace(c))
                                {
                                    collectedString = collectedString + c;
                                }
                            }
                            // An odd number of double-quote marks leaves the parser inside a
                            // quote. The whole content is then discarded and logged.
                            if (parsingInQuotes)
                            {
                                App.LogMessage("DEBUG: EpubElement.ApplyFirstLetterBeforeAndAfterPseudos: pseudo '" + pseudoName + "' has content with unbalanced quote-marks: '" + contentString + "': parsed failed");
                                continue;
                            }
                            // Flushes the last unquoted token, which has no closing quote to
                            // trigger it.
                            if (!string.IsNullOrWhiteSpace(collectedString))
                            {
                                strings.Add(new Tuple<bool, string>(false, collectedString));
                            }

                            // create elements to add.
                            List<EpubElement> newChildren = new List<EpubElement>();
                            foreach (Tuple<bool,string> t in strings)
                            {
                                // Quoted text becomes an inline content node. wordNumber -1 marks
                                // it as generated text, not a word from the book.
                                if (t.Item1)
                                {
                                    // text
                                    EpubInlineContentElement newElement = EpubInlineContentElement.Create("*inline-content", null, GetDirection());
                                    newElement.contentText = t.Item2;
                                    newElement.wordNumber = -1;
                                    newElement.attributes.AddRange(pseudoAttributes);
                                    newChildren.Add(newElement);
                                }
                                else if (t.Item2.StartsWith("url("))
                                {
                                    // Keeps the text after the first "(", drops trailing ")",
                                    // trims quotes, spaces, commas and semicolons, then
                                    // percent-decodes it. Example: url('img/a%20b.png') becomes
                                    // img/a b.png.
                                    string rawUri = t.Item2.Split('(')[1].TrimEnd(')');
                                    string uri = Uri.UnescapeDataString(rawUri.Trim(new char [] { '\'', '"', ' ', ',', ';' }));
                                    string? newImageFilename;
                                    string? localFileForBook = FredaModel.GetLocalBookFileForBook(book);

                                    // Pass BookTempFolder as both the File Save location, AND the basis for the site/folder layout
                                    newImageFilename = FredaBook.CreateMediaFileForUri(uri, App.BookTempFolder(book.BookId), chapterFilePath, opfFolderName, localFileForBook, book.BookId);
                                    if (!string.IsNullOrEmpty(newImageFilename))
                                    {
                                        EpubImageElement newElement = EpubImageElement.Create("*imagefile", null, newImageFilename, GetDirection());
                                        newElement.wordNumber = -1;
                                        newElement.attributes.AddRange(pseudoAttributes);
                                        newChildren.Add(newElement);
                                    }
                                }
                                else
                                {
                                    // known tokens; 'attr('
                                    string? replacementText = null;
                                    // The token is matched by prefix. Only open-quote, close-quote
                                    // and attr() produce text; any other unquoted token, such as
                                    // counter(...), yields nothing.
                                    if (t.Item2.StartsWith("open-quote"))
                                    {
                                        // ignore nesting; open-quote and close-quote both become a plain double-quote
                                        replacementText = "\"";
                                    }
                                    else if (t.Item2.StartsWith("close-quote"))
                                    {
                                        replacementText = "\"";
                                    }
                                    else if (t.Item2.StartsWith("attr("))
                                    {
                                        // replace with value attribute. Do we need to look at nesting?
                                        string attributeName = t.Item2.Split('(')[1].TrimEnd(')');
                                        // The value comes from this element's own attribute list,
                                        // using the specificity rule. An empty or missing value
                                        // adds no node.
                                        string attributeValue = GetAttributeStringByName(attributeName);
                                        if (!string.IsNullOrEmpty(attributeValue))
                                        {
                                            replacementText = attributeValue;
                                        }
                                    }
                                    if (replacementText != null)
                                    {
                                        EpubInlineContentElement newElement = EpubInlineContentElement.Create("*inline-content", null, GetDirection());
                                        newElement.contentText = replacementText;
                                        newElement.wordNumber = -1;
                                        newElement.attributes.AddRange(pseudoAttributes);
                                        newChildren.Add(newElement);
                                    }
                                }
                            }
                            // Content made only of tokens that produced nothing is logged and
                            // skipped, so nothing is inserted.
                            if (newChildren.Count == 0)
                            {
                                App.LogMessage("DEBUG: EpubElement.ApplyFirstLetterBeforeAndAfterPseudos: pseudo '" + pseudoName + "' content '" + contentString + "' did not produce any elements to be added.");
                                continue;
                            }
                            // are we adding the before pseudo to an element/text run with content, or a pseudo that isn't :before? Then simple add to this element
                            bool parentHasNonPseudoChildren = false;
                            foreach (EpubElement c in children)
                            {
                                if (!(c is EpubPseudoElement))
                                {
                                    parentHasNonPseudoChildren = true;
                                    break;
                                }
                            }
                            if (parentHasNonPseudoChildren)
                            {
                                // add the before pseudo as our first child, and the after pseudo as our last child
                                if (pseudoName == "before")
                                {
                                    children.InsertRange(0, newChildren);
                                }
                                else
                                {
                                    children.AddRange(newChildren);
                                }
                                foreach (EpubElement newElement in newChildren)
                                {
                                    newElement.parent = this;
                                }
                            }
                            else if (parent != null)
                            {
                                // This element is located in its parent's list by reference.
                                int childIndex = -1;
                                for (int i = 0; i < parent.children.Count; i++)
                                {
                                    if (parent.children[i] == this)
                                    {
                                        childIndex = i;
                                        break;
                                    }
                                }
                                // If it is not found, the nodes have no anchor position, so the
                                // pseudo is logged and skipped.
                                if (childIndex == -1)
                                {
                                    App.LogMessage("ERROR: EpubElement.ApplyFirstLetterBeforeAndAfterPseudos: element '" + name + "' can't be found amoung its parents' children.");
                                    continue;
                                }
                                
                                // Inserting at childIndex pushes this element right, so the
                                // generated nodes come just before it. Inserting at childIndex + 1
                                // places them just after it.
                                if (pseudoName == "before")
                                {
                                    parent.children.InsertRange(childIndex, newChildren);
                                }
                                else
                                {
                                    parent.children.InsertRange(childIndex + 1, newChildren);
                                }
                                foreach (EpubElement newElement in newChildren)
                                {
                                    newElement.parent = parent;
                                }
                            }
                            else
                            {
                                // can't add to an element's sibling, but if element is to be discarded due to having an empty :after pseudo, we don't really care
                                continue;
                            }
                        }
                    }
					catch (Exception ex)
					{
						App.LogMessage("ERROR: EpubElement.ApplyFirstLetterBeforeAndAfterPseudos: Exception thrown while processing pseudo '" + pseudoName + "' on element '" + name + "': ", ex);
					}
                }
            }
        }

        /// <summary>
        /// Return the index of child element that's not a node name starting with "*"
        /// Returns -1 if child is not in children
        /// </summary>
        public int GetIndexForChild(EpubElement child)
        {
            if (children == null || children.Count == 0)
            {
                return -1;
            }
            if (child.name.StartsWith("*"))
            {
                return -1;
            }
            int i = 0;
            foreach (EpubElement c in children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                i++;
                if (child == c)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Return the element in children at specific index (compensating for nodes whose names start with "*")
        /// Returns null if i isn't in range
        /// </summary>
        public EpubElement? GetChildAtIndex(int i)
        {
            if (children == null || children.Count == 0)
            {
                return null;
            }
            int j = 0;
            foreach (EpubElement c in children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                j++;
                if (i == j)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Return the maximum number of elements in children (compensating for nodes whose names start with "*")
        /// </summary>
        public int GetMaxChildIndex()
        {
            if (children == null || children.Count == 0)
            {
                return 0;
            }
            int j = 0;
            foreach (EpubElement c in children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                j++;
            }
            return j;
        }

        /// <summary>
        /// Return the index of child element of the same type as child that's not a node name starting with "*"
        /// Returns -1 if child is not a proper child
        /// </summary>
        public int GetIndexForChildOfType(EpubElement child)
        {
            if (children == null || children.Count == 0)
            {
                return -1;
            }
            if (child.name.StartsWith("*"))
            {
                return -1;
            }
            int i = 0;
            foreach (EpubElement c in children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != child.name)
                {
                    continue;
                }
                i++;
                if (child == c)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Return the element in children with the same name as type at specific index (compensating for nodes whose names start with "*")
        /// Returns null if i isn't in range
        /// </summary>
        public EpubElement? GetChildOfTypeAtIndex(int i, string t)
        {
            if (children == null || children.Count == 0)
            {
                return null;
            }
            int j = 0;
            foreach (EpubElement c in children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != t)
                {
                    continue;
                }
                j++;
                if (i == j)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Return the maximum number of elements in children with the same name as type (compensating for nodes whose names start with "*")
        /// </summary>
        public int GetMaxChildOfTypeIndex(string t)
        {
            if (children == null || children.Count == 0)
            {
                return 0;
            }
            int j = 0;
            foreach (EpubElement c in children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != t)
                {
                    continue;
                }
                j++;
            }
            return j;
        }

        /// <summary>
        /// Stops at the first sibling that is not a "*" node and reports whether it is this
        /// element. Leading synthetic nodes, such as inserted ::before content, do not stop an
        /// element from counting as first. The root is never a first child.
        /// </summary>
        public bool IsFirstChild()
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c == this)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public bool IsLastChild()
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            bool result = false;
            // result records whether the most recently seen real sibling is this element. It ends
            // true only when no real sibling follows this one; trailing "*" nodes are ignored.
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c == this)
                {
                    result = true; // Need to keep checking other elements in case we are not in fact the last one, who knows
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Same as IsFirstChild, but siblings with a different name are skipped as well.
        /// </summary>
        public bool IsFirstChildOfType()
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != name)
                {
                    continue;
                }
                if (c == this)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same tracking as IsLastChild, restricted to siblings with this element's name.
        /// </summary>
        public bool IsLastChildOfType()
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            bool result = false;
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != name)
                {
                    continue;
                }
                if (c == this)
                {
                    result = true; // Need to keep checking other elements in case we are not in fact the last one, who knows
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Return if this element's zero-based position among siblings of the same type as ourselves matches criterion ("even", "odd" or an integer)
        /// </summary>
        public bool IsNthChildOfType(string criterion)
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            // count starts at -1, so the first matching sibling gets position 0. Example: siblings
            // [p, div, p(this)] give count 1, so "odd" and "1" match while "even" and "0" do not.
            // count stays -1 only when no sibling passes the name filter, such as when this
            // element's own name starts with "*".
            int count = -1;
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != name)
                {
                    continue;
                }
                count++;
                if (c == this)
                {
                    break;
                }
            }
            if (count == -1)
            {
                return false;
            }
            // hack - assume criterion is a simple string like n*N+A; just check "even" and "odd" and integral value of N
            if (criterion == "even")
            {
                return (count % 2 == 0);
            }
            else if (criterion == "odd")
            {
                return (count % 2 == 1);
            }
            else
            {
                int integerValue = -1;
                // Anything other than even, odd or a plain integer, such as "2n+1", fails to parse
                // and gives false. A negative integer can never match.
                if (!int.TryParse(criterion, out integerValue))
                {
                    return false;
                }
                return count == integerValue;
            }
        }

        /// <summary>
        /// Return if this element's zero-based position among siblings of any type matches criterion ("even", "odd" or an integer)
        /// </summary>
        public bool IsNthChild(string criterion)
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            int count = -1;
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                count++;
                if (c == this)
                {
                    break;
                }
            }
            if (count == -1)
            {
                return false;
            }
            // hack - assume criterion is a simple string like n*N+A; just check "even" and "odd" and integral value of N
            if (criterion == "even")
            {
                return (count % 2 == 0);
            }
            else if (criterion == "odd")
            {
                return (count % 2 == 1);
            }
            else
            {
                int integerValue = -1;
                if (!int.TryParse(criterion, out integerValue))
                {
                    return false;
                }
                return count == integerValue;
            }
        }

        /// <summary>
        /// True when every non-"*" sibling is this element. It is also true when no sibling passes
        /// the filter, which happens when this element's name starts with "*" and every sibling's
        /// does too.
        /// </summary>
        public bool IsOnlyChild()
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c != this)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only same-named siblings are compared, so a p alongside a div is still the only p. It is
        /// true when no other non-"*" sibling shares this element's name.
        /// </summary>
        public bool IsOnlyChildOfType()
        {
            if (parent == null || parent.children == null)
            {
                return false;
            }
            foreach (EpubElement c in parent.children)
            {
                if (c.name.StartsWith("*"))
                {
                    continue;
                }
                if (c.name != name)
                {
                    continue;
                }
                if (c != this)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
