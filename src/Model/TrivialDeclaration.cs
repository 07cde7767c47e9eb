/*
 * Maps parsed CSS onto per-word display attributes: direction, bold, italic, large text, page
 * breaks, whitespace handling, visibility and a background image. FredaCSSDocument holds selector
 * declarations and, for one element, merges the attributes of every matching declaration into a
 * single WordAttributes. It tests them in a fixed sequence: plain tag, class and id passes, then
 * bracketed attribute selectors and star-encoded combinator selectors. WordAttributes stores each
 * setting as nullable, so null means no rule set it. Its Add merge overwrites only what a later
 * source sets, SetFromDeclaration fills it from CSS declarations, and SetWordAttribsFromSelf
 * applies four of its flags to a WordRow. TrivialDeclarationsInScope keeps the attributes of
 * currently open tags in a list used as a stack, each entry an AttribsForTag pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Freda_Maui.CSS;

namespace Freda_Maui.Model
{
    // A special set of attributes for elements that tell me about
    // word direction, bold, italic and line breaking.
    public class FredaCSSDocument
    {
        /// <summary>
        /// The declarations that GetAttributesForTag scans. Each supplies a selector with
        /// elementName, elementClass, elementId, childClass and childId, plus the attributes to
        /// merge when it matches. When this is null or empty, every lookup returns an all-unset
        /// WordAttributes.
        /// </summary>
        public List<TrivialDeclaration> declarations;
        public List<AdvancedCssRule> advancedRules;

        /// <summary>
        /// Scans the declarations in six passes: tag name alone, class alone, tag plus class, id
        /// alone, tag plus id, then the advanced bracket and combinator forms. Every match is
        /// merged with WordAttributes.Add, so a setting from a later pass, or from a later
        /// declaration within a pass, overwrites an earlier one. For example, a class rule setting
        /// isBold false beats a tag rule setting it true. A null tagName, classNames or idName
        /// skips its passes, and thisElement is needed only for the advanced forms.
        /// </summary>
        public WordAttributes GetAttributesForTag(EpubElement thisElement,
            string tagName, string classNames, string idName)
        {
            // This routine returns a list of attributes that apply for that tag,
            // if any exist

            WordAttributes result = new WordAttributes();

            // Any exception during matching is logged, and the attributes merged up to that point
            // are still returned, so the result may be partial.
            try
            {
                if ((declarations == null) || (declarations.Count == 0))
                {
                    // No CSS has been parsed
                    return result;
                }
                // The class attribute may hold several space-separated names, and each becomes its
                // own entry, so "note wide" is tested as "note" and then as "wide". A null
                // classNames gives an empty list, which skips both class passes.
                List<string> classList = null;
                if (classNames == null)
                {
                    classList = new List<string>();
                }
                else if (classNames.Contains(" ") == false)
                {
                    classList = new List<string>();
                    classList.Add(classNames);
                }
                else
                {
                    // Splitting on single spaces keeps empty entries where spaces are doubled, so
                    // "a  b" gives "a", "" and "b".
                    classList = new List<string>(classNames.Split(' '));
                }
                if (tagName != null)
                {
                    // First, look for matches where we match the name of the tag

                    foreach (var dec in declarations)
                    {
                        var tag = dec.selector.elementName;
                        var elementClass = dec.selector.elementClass;
                        var elementId = dec.selector.elementId;
                        var childClass = dec.selector.childClass;
                        var childId = dec.selector.childId;

                        // Selector names starting with ':', '*' or '[' are the pseudo, combinator
                        // or attribute forms, left to the advanced pass. A plain tag applies only
                        // when it equals tagName exactly, case-sensitively, and the selector has
                        // no child class or id. So "p" matches a p element, while "p.note" waits
                        // for the tag-plus-class pass.
                        if ((tag == null) || (!tag.StartsWith(':') && !tag.StartsWith('*') && !tag.StartsWith('[')))
                        {
                            // We are matching stuff that does not have an elementClass (class for this element name)
                            // and does not have a childClass (class for the children of this element name),
                            // nor any ':' comparitor

                            if ((tag != null) && (childClass == null) && (childId == null) && (tag == tagName))
                            {
                                // Merging goes through a fresh copy of the declaration's
                                // attributes, and Add only overwrites the result fields that this
                                // copy has set.
                                WordAttributes attribs = new WordAttributes(dec.attributes);

                                result.Add(attribs);
                            }
                        }
                    }
                }
                if (classList.Count > 0)
                {
                    // Now we look for attributes with no name, but with class=''

                    foreach (string theClass in classList)
                    {
                        // Class pass: a selector with no element name whose elementClass equals
                        // one of the element's classes, as for ".note", applies. Classes are tried
                        // in the order they appear in the attribute, so where two classes set the
                        // same flag, the later class wins.
                        foreach (var dec in declarations)
                        {
                            var tag = dec.selector.elementName;
                            var elementClass = dec.selector.elementClass;
                            var elementId = dec.selector.elementId;
                            var childClass = dec.selector.childClass;
                            var childId = dec.selector.childId;

                            // We are matching stuff that has no elementName, only a elementClass

                            if ((tag == null) && (elementClass != null) && (elementClass == theClass) && (childId == null))
                            {
                                WordAttributes attribs = new WordAttributes(dec.attributes);

                                result.Add(attribs);
                            }
                        }
                    }
                }
                if ((classList.Count > 0) && (tagName != null))
                {
                    // Next, we look for attributes with both a name, and a ".childClass"

                    foreach (string theClass in classList)
                    {
                        // Tag-plus-class pass: elementName must equal tagName and childClass must
                        // equal one of the element's classes, as for "div.note". These matches
                        // come after the class-only pass and so override it.
                        foreach (var dec in declarations)
                        {
                            var tag = dec.selector.elementName;
                            var elementClass = dec.selector.elementClass;
                            var elementId = dec.selector.elementId;
                            var childClass = dec.selector.childClass;
                            var childId = dec.selector.childId;

                            if ((dec.selector.elementName == null) || (!dec.selector.elementName.StartsWith(':') &&
                                !tag.StartsWith('*') && !tag.StartsWith('[')))
                            {
                                // We are matching stuff that has both a tag but also a child declaration ( div.non, foo.bar etc)

                                if ((tag != null) && (childClass != null) && (tag == tagName) && (childClass == theClass)
                                    && (childId == null))
                                {
                                    WordAttributes attribs = new WordAttributes(dec.attributes);

                                    result.Add(attribs);
                                }
                            }
                        }
                    }
                }
                // Id pass: a selector with no element name whose elementId equals idName, as for
                // "#intro". It runs after both class passes, so on a conflict an id rule wins over
                // a class rule.
                if (idName != null)
                {
                    // Next, we look for attributes with no name, but just id='style' and no child declarations

                    foreach (var dec in declarations)
                    {
                        var tag = dec.selector.elementName;
                        var elementClass = dec.selector.elementClass;
                        var elementId = dec.selector.elementId;
                        var childClass = dec.selector.childClass;
                        var childId = dec.selector.childId;

                        // We are matching stuff that has no tag, only an elementId

                        if ((tag == null) && (elementId != null) && (elementId == idName) && (childId == null))
                        {
                            WordAttributes attribs = new WordAttributes(dec.attributes);

                            result.Add(attribs);
                        }
                    }
                }
                // Tag-plus-id pass: elementName equals tagName and childId equals idName, as for
                // "p#intro". It is the last simple pass and overrides all the earlier ones. With a
                // null idName nothing matches here, because childId must be non-null.
                if (tagName != null)
                {
                    foreach (var dec in declarations)
                    {
                        var tag = dec.selector.elementName;
                        var elementClass = dec.selector.elementClass;
                        var elementId = dec.selector.elementId;
                        var childClass = dec.selector.childClass;
                        var childId = dec.selector.childId;

                        // We are matching stuff that has no childClass, but has an elementName and childId

                        if ((tag != null) && (tag == tagName) && (childClass == null) && (childId != null) &&
                            (childId == idName))
                        {
                            WordAttributes attribs = new WordAttributes(dec.attributes);

                            result.Add(attribs);
                        }
                    }
                }
                // The advanced forms inspect the element's own attributes, parent and siblings,
                // which is why they need thisElement.
                if (thisElement != null)
                {
                    // OK. Now we go on to advanced CSS expressions, things that are more than just a tag,
                    // class, or id name.

                    foreach (var dec in declarations)
                    {
                        // Bracket form: an elementName shaped "[element?attribute]" or
                        // "[element?name&op&value]", where an empty element part applies to any
                        // tag. Tracing "[img?alt&=&Sergeant]": Substring(1) splits at '?' into
                        // "img" and "alt&=&Sergeant]", and trimming the ']' leaves the attribute
                        // spec.
                        if (!string.IsNullOrEmpty(dec.selector.elementName) && (dec.selector.elementName[0] == '[') &&
                            ( dec.selector.elementName.Contains('?')) && ( dec.selector.elementName.EndsWith(']')) )
                        {
                            // Hmmm ... This is a square (optional) attribute. 
                            // We need to change it into an actual tag/att syntax
                            // i.e. [span[lang?en]], we need to convert this into <span lang="en">
                            // Also, [lang?en] is any tag with an attribute 'lang' == 'en'

                            string element = dec.selector.elementName.Substring(1).Split('?')[0];
                            string attrib = dec.selector.elementName.Substring(1).Split('?')[1].TrimEnd(']');

                            // Exactly three '&'-separated parts select the name, operator and
                            // value test. Any other spec, including one with a different number of
                            // '&' parts, goes to the presence test below.
                            if(attrib.Contains('&') && (attrib.Split('&').Count() == 3))
                            {
                                // Wackiest one - attribute with specific value

                                // For example : [img[alt~Sergeant]] is the same as <img alt="Sergeant">
                                // Note: depends on whether "element" is blank (i.e. brackets start immediately)

                                if ((thisElement.name == element) || (element == ""))
                                {
                                    // Get the element, comparitor and then human value

                                    string attribName = attrib.Split('&')[0];
                                    string opName = attrib.Split('&')[1];
                                    string attribValue = attrib.Split('&')[2];
                                    // ok stays false unless some attribute passes the operator
                                    // test. An unrecognised operator leaves it false, so the rule
                                    // then never applies.
                                    bool ok = false;

                                    // Look at all attributes in this element for a match

                                    foreach (EpubAttribute eAttrib in thisElement.attributes)
                                    {
                                        // Only attributes whose selector is "html" are considered,
                                        // and the loop stops at the first one that passes.
                                        if ((eAttrib.name == attribName) && (eAttrib.selector == "html"))
                                        {
                                            string otherValue = eAttrib.value;

                                            // So something like {img[alt~Sergeant]} with ~ = "="

                                            switch(opName)
                                            {
                                                // "img[class=bar]" is any <img> with class="bar"
                                                case "=": ok = otherValue == attribValue; break;
                                                
                                                // "img[class~bar]" is any <img> whose class list includes "bar"
                                                case "~": ok = (otherValue != null) && otherValue.Split(' ').Contains(attribValue);
                                                    break;


                                                // "img[class|foo]" is any <img> whose class s.p.s.  "foo-lowercase" or "foo_uppercase",
                                                // which is basically CSS-speak for "same variant of a hyphenated language"
                                                case "|": {
                                                        // The "|" test compares the text before the first
                                                        // space or hyphen. "en-GB" against value "en" gives
                                                        // pos 2, and "en" == "en" matches. A value
                                                        // containing neither character is compared whole.
                                                        int pos = otherValue.IndexOfAny(new char[] { ' ', '-' });
                                                        if (pos == -1)
                                                            pos = otherValue.Length;
                                                        ok = otherValue.Substring(0, pos) == attribValue;
                                                    }
                                                    break;

                                                // "img[class$jpg]" is any <img> whose class == ends with "foo",
                                                // Supposed to be good for matching cases like "photo4.jpg" and "somebody.jpg"
                                                case "$": ok = otherValue.EndsWith(attribValue); break;

                                                // "img[class^anything]" is any <img> whose class == starts with "anything".
                                                case "^": ok = otherValue.StartsWith(attribValue); break;

                                                // "img[class*foo]" matches <img> tags with class set to "bar-foo-baz"
                                                case "*": ok = otherValue.Contains(attribValue); break;
                                            }
                                            if (ok == true)
                                                break;
                                        }
                                    }
                                    if (ok == true)
                                    {
                                        WordAttributes attribs = new WordAttributes(dec.attributes);

                                        result.Add(attribs);
                                    }
                                }
                            }
                            else if ((thisElement.name == element) || (element == ""))
                            {
                                // Another special, earlier case - attribute by itself with no particular value

                                // Look at all attributes in this element for a match

                                bool ok = false;

                                // Presence test: the rule applies when the element has an html
                                // attribute named exactly like the whole spec, whatever its value.
                                // For example, "[?lang]" matches any element carrying lang.
                                foreach (EpubAttribute eAttrib in thisElement.attributes)
                                {
                                    if ((eAttrib.name == attrib) && (eAttrib.selector == "html"))
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                                if (ok == true)
                                {
                                    WordAttributes attribs = new WordAttributes(dec.attributes);

                                    result.Add(attribs);
                                }
                            }
                        }

                        // In this case, *foo*bar|class.class*child1*child2|.childClass
                        // So a rather complex selector :(

                        // index 0: the neighbour selector (ID, element, class, pseudo)
                        // index 1: the connection symbol ('>', '~', '+', or none for any ancestor)
                        // index 2: the selector for this element (ID, element, class, pseudo)

                        // Everything separated by ASTERISK '*' characters.

                        // A neighbour declaration is parent > child, parent ~ sibling, parent + next-sibling.

                        // Each selector has 4 sub-fields separated by PIPE '|' characters
                        // index 0: ID spec, starts with ':'
                        // Index 1: Element spec,  i.e. 'div',
                        // index 2: class spec,  starts with '.'
                        // index 3: any pseudo-selectors (:first-child, :not(div), etc)

                        if (!string.IsNullOrEmpty(dec.selector.elementName) && (dec.selector.elementName[0] == '*'))
                        {
                            // Parse the expression.

                            int score = 0;
                            // Combinator form: elementName starts with '*', and the rest must
                            // split on '*' into exactly three parts: neighbour, connector and
                            // target. Any other count leaves all three empty, so the target check
                            // below has nothing to test and the rule does not apply.
                            string target = "";
                            string neighbour = "";
                            string connector = "";
                            var parts = dec.selector.elementName.Substring(1).Split("*");
                            if (parts.Length == 3)
                            {
                                neighbour = parts[0];
                                connector = parts[1];
                                target = parts[2];
                            }

                            // Convert target blob of text into specific parts

                            string targetId = "";
                            string targetElement = "";
                            string targetClass = "";
                            string targetPseudo = "";
                            // Each side must split on '|' into exactly four fields (id, element,
                            // class, pseudo), as in "|p||:first-child". With any other count, that
                            // side stays blank.
                            parts = target.Split("|");
                            if (parts.Length == 4)
                            {
                                targetId = parts[0];
                                targetElement = parts[1];
                                targetClass = parts[2];
                                targetPseudo = parts[3];
                            }

                            // Convert neighbour blob of text into specific parts

                            string neighbrId = "";
                            string neighbrElement = "";
                            string neighbrClass = "";
                            string neighbrPseudo = "";
                            parts = neighbour.Split("|");
                            if (parts.Length == 4)
                            {
                                neighbrId = parts[0];
                                neighbrElement = parts[1];
                                neighbrClass = parts[2];
                                neighbrPseudo = parts[3];
                            }

                            // Match target first

                            bool? okTarget = null;
                            // okTarget stays null until a non-blank field is tested. Every field
                            // that is tested must pass, and the first failure sets it false and
                            // stops the later tests. A target with all four fields blank therefore
                            // stays null and never applies. Weights are added as id 100, class 10,
                            // element 1.
                            if (!string.IsNullOrEmpty(targetId))
                            {
                                if (targetId == thisElement.id)
                                {
                                    score += 100;
                                    okTarget = true;
                                }
                                else
                                    okTarget = false;
                            }
                            if ((okTarget != false) && !string.IsNullOrEmpty(targetElement))
                            {
                                if (targetElement == thisElement.name)
                                {
                                    score += 1;
                                    okTarget = true;
                                }
                                else
                                    okTarget = false;
                            }
                            if ((okTarget != false) && !string.IsNullOrEmpty(targetClass))
                            {
                                // The class is compared with thisElement.className as one whole
                                // string. An element with several classes matches only a spec
                                // equal to that full string.
                                if (targetClass == thisElement.className)
                                {
                                    score += 10;
                                    okTarget = true;
                                }
                                else
                                    okTarget = false;
                            }
                            if ((okTarget != false) && !string.IsNullOrEmpty(targetPseudo))
                            {
                                // Leading and trailing colons are trimmed, so ":first-child" and
                                // "::first-child" both become "first-child". A pseudo not listed
                                // below leaves okTarget false.
                                string pseudo = targetPseudo.Trim(':');
                                okTarget = false;

                                // Arguments are cut out by position. "nth-child(2n+1)" with
                                // Substring(9) gives "(2n+1)", and trimming the parentheses leaves
                                // "2n+1". "not(div)" with Substring(3) gives "(div)" and then
                                // "div".
                                if (pseudo == "first-child") okTarget = thisElement.IsFirstChild();
                                else if (pseudo == "last-child") okTarget = thisElement.IsLastChild();
                                else if (pseudo == "first-of-type") okTarget = thisElement.IsFirstChildOfType();
                                else if (pseudo == "last-of-type") okTarget = thisElement.IsLastChildOfType();
                                else if (pseudo.StartsWith("nth-child(")) okTarget = thisElement.IsNthChild(pseudo.Substring(9).Trim( new char[] { '(', ')' }));

                                // Then w3c special cases

                                else if (pseudo == "first-child") okTarget = thisElement.IsFirstChild();
                                else if (pseudo == "last-child") okTarget = thisElement.IsLastChild();
                                else if (pseudo == "first-of-type") okTarget = thisElement.IsFirstChildOfType();
                                else if (pseudo == "last-of-type") okTarget = thisElement.IsLastChildOfType();
                                else if (pseudo.StartsWith("nth-child(")) okTarget = thisElement.IsNthChild(pseudo.Substring(9).Trim(new char[] { '(', ')' }));
                                else if (pseudo == "only-of-type") okTarget = thisElement.IsOnlyChildOfType();
                                else if (pseudo == "root") okTarget = thisElement.IsRoot();
                                else if (pseudo.StartsWith("not(")) okTarget = thisElement.IsNotOfType(pseudo.Substring(3).Trim(new char[] { '(', ')' }));
                                else if (pseudo == "empty") okTarget = thisElement.IsEmpty();

                                // A matched pseudo-class adds another 10 to the weight.
                                if (okTarget == true)
                                {
                                    // This will make the specific pseudo calls higher-priority.

                                    score += 10;
                                    okTarget = true;
                                }
                            }
                            // Only a target that definitely matched goes on. The connector then
                            // chooses which related elements the neighbour spec is tested against.
                            if (okTarget == true)
                            {
                                // Our object is this element - now we replace our (singular) thisElement with a list
                                // of (possible) target elements, and then test them each against our optional neighbour selector.

                                List<EpubElement> targetElements = new List<EpubElement>();

                                // Connector characters are checked in the order '>', '~', '+', so
                                // a connector containing several uses the first in that order.
                                // With none of them, every ancestor is a candidate.
                                string pattern = connector;
                                // Parent candidate: ancestors whose names start with '*' are
                                // skipped, so only the nearest ancestor with a real name is tried.
                                // If none exists the list stays empty and nothing matches.
                                if (pattern.Contains('>'))
                                {
                                    // This elements parent
                                    var pElement = thisElement.parent;

                                    // Well, now look back for a valid parent
                                    // Try to skip past invisible 'elements-we-dont-parse'

                                    while ((pElement != null) && pElement.name.StartsWith("*"))
                                        pElement = pElement.parent;
                                    if (pElement != null)
                                        targetElements.Add(pElement);
                                }
                                else if (pattern.Contains('~'))
                                {
                                    // Any leading siblings of this element

                                    if ((thisElement.parent != null) && (thisElement.parent.children != null))
                                    {
                                        // Sibling candidates: every child of the parent listed
                                        // before this element, in document order. The loop stops
                                        // on reaching this element.
                                        foreach (var child in thisElement.parent.children)
                                        {
                                            if (child == thisElement)
                                                break;
                                            targetElements.Add(child);
                                        }
                                    }
                                }
                                else if (pattern.Contains('+'))
                                {
                                    // Any preceeding sibling of this element

                                    if ((thisElement.parent != null) && (thisElement.parent.children != null))
                                    {
                                        // Adjacent candidate: the preceding siblings are gathered
                                        // the same way, and only the last one, directly before
                                        // this element, is kept. A first child has none and cannot
                                        // match.
                                        List<EpubElement> siblings = new List<EpubElement>();
                                        foreach (var child in thisElement.parent.children)
                                        {
                                            if (child == thisElement)
                                                break;
                                            siblings.Add(child);
                                        }
                                        if (siblings.Count > 0)
                                            targetElements.Add(siblings.Last());
                                    }
                                }
                                else
                                {
                                    // If neither character, then we match this element and any ancestral elements
                                    // (parents, grandparents, great-gr.-grandparents, etc.)

                                    var pElement = thisElement.parent;
                                    // Ancestor candidates: every ancestor up to the root whose
                                    // name does not start with '*', nearest first.
                                    while (pElement != null)
                                    {
                                        if (pElement.name.StartsWith("*") == false)
                                        {
                                            targetElements.Add(pElement);
                                        }
                                        pElement = pElement.parent;
                                    }
                                    if (pElement != null)
                                        targetElements.Add(pElement);
                                }

                                // Check each element, see if the neighbour matches.

                                bool okNeighbour = false;
                                score = 0;
                                foreach (var targeting in targetElements)
                                {
                                    // Neighbour checks use the same rules and weights as the
                                    // target checks and start fresh for each candidate. A
                                    // neighbour spec with all fields blank leaves okTarget1 null
                                    // and so never matches.
                                    score = 0;

                                    // Match target first

                                    bool? okTarget1 = null;
                                    if (!string.IsNullOrEmpty(neighbrId))
                                    {
                                        if (neighbrId == targeting.id)
                                        {
                                            okTarget1 = true;
                                            score += 100;
                                        }
                                        else
                                            okTarget1 = false;
                                    }
                                    if ((okTarget1 != false) && !string.IsNullOrEmpty(neighbrElement))
                                    {
                                        if (neighbrElement == targeting.name)
                                        {
                                            okTarget1 = true;
                                            score += 1;
                                        }
                                        else
                                            okTarget1 = false;
                                    }
                                    if ((okTarget1 != false) && !string.IsNullOrEmpty(neighbrClass))
                                    {
                                        if (neighbrClass == targeting.className)
                                        {
                                            okTarget1 = true;
                                            score += 10;
                                        }
                                        else
                                            okTarget1 = false;
                                    }
                                    if ((okTarget1 != false) && !string.IsNullOrEmpty(neighbrPseudo))
                                    {
                                        string pseudo = neighbrPseudo.Trim(':');
                                        okTarget1 = false;

                                        if (pseudo == "first-child") okTarget1 = targeting.IsFirstChild();
                                        else if (pseudo == "last-child") okTarget1 = targeting.IsLastChild();
                                        else if (pseudo == "first-of-type") okTarget1 = targeting.IsFirstChildOfType();
                                        else if (pseudo == "last-of-type") okTarget1 = targeting.IsLastChildOfType();
                                        else if (pseudo.StartsWith("nth-child(")) okTarget1 = targeting.IsNthChild(pseudo.Substring(9).Trim(new char[] { '(', ')' }));

                                        // Then w3c special cases

                                        else if (pseudo == "first-child") okTarget1 = targeting.IsFirstChild();
                                        else if (pseudo == "last-child") okTarget1 = targeting.IsLastChild();
                                        else if (pseudo == "first-of-type") okTarget1 = targeting.IsFirstChildOfType();
                                        else if (pseudo == "last-of-type") okTarget1 = targeting.IsLastChildOfType();
                                        else if (pseudo.StartsWith("nth-child(")) okTarget1 = targeting.IsNthChild(pseudo.Substring(9).Trim(new char[] { '(', ')' }));
                                        else if (pseudo == "only-of-type") okTarget1 = targeting.IsOnlyChildOfType();
                                        else if (pseudo == "root") okTarget1 = targeting.IsRoot();
                                        else if (pseudo.StartsWith("not(")) okTarget1 = targeting.IsNotOfType(pseudo.Substring(3).Trim(new char[] { '(', ')' }));
                                        else if (pseudo == "empty") okTarget1 = targeting.IsEmpty();

                                        if (okTarget1 == true)
                                            score += 10;
                                    }
                                    // The first matching candidate is enough, and the remaining
                                    // ones are not examined.
                                    if (okTarget1 == true)
                                    {
                                        okNeighbour = true;
                                        break;
                                    }
                                }
                                if (okNeighbour)
                                {
                                    WordAttributes attribs = new WordAttributes(dec.attributes);

                                    result.Add(attribs);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: TrivalDocument.GetAttributesForTag:L Exception thrown: ", ex);
            }
            return result;
        }
    }


    // -----------------------------------------------


    public class TrivialDeclarationsInScope
    {
        /// <summary>
        /// Entries in the order their tags were opened, so the end of the list holds the most
        /// recent.
        /// </summary>
        public List<AttribsForTag> tagAttribs;

        public TrivialDeclarationsInScope()
        {
            // Starts empty, so adding and removing work straight after construction.
            tagAttribs = new List<AttribsForTag>();
        }

        /// <summary>
        /// Appends without checking for duplicates, so nested tags with the same name each keep
        /// their own entry.
        /// </summary>
        public void AddAttribsForTag(string tag, WordAttributes attribs)
        {
            tagAttribs.Add(new AttribsForTag(tag, attribs));
        }

        // Later tag added later, so always return the last tag added.
        // Use a List instead of a Stack, I really don't need a stack.

        public WordAttributes RemoveAttribsForTag(string tagName)
        {
            // Returned when nothing matches, so callers always receive a non-null object with
            // every flag unset.
            WordAttributes response = new WordAttributes();

            if (tagAttribs.Count > 0)
            {
                // The search runs from the newest entry backwards so that the most recently opened
                // tag with this name is removed. With no entry of that name the caller gets an
                // empty WordAttributes.
                for (int i = tagAttribs.Count - 1; i >= 0; i--)
                {
                    if (tagAttribs[i].tag == tagName)
                    {
                        WordAttributes result = tagAttribs[i].attribs;
                        tagAttribs.RemoveAt(i);
                        return result;
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Returns true as soon as any open tag's name is in elements, checking from the oldest
        /// entry. Names must match exactly, and an empty scope returns false.
        /// </summary>
        public bool ElementsInclude(List<string> elements)
        {
            // Returns true if a NEW tag tag/tag?/tag& appears in our data set in this scope,
            // i.e. it is a candidate for being a drop-cap.

            foreach (AttribsForTag afT in tagAttribs)
            {
                if (elements.Contains(afT.tag))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Pairs an open tag name with the attributes computed for it. Both are stored as given.
    /// </summary>
    public class AttribsForTag
    {
        public string tag;
        public WordAttributes attribs;

        public AttribsForTag(string t, WordAttributes a)
        {
            tag = t;
            attribs = a;
        }
    }

    // This is a set of Nullable flags, if they are set.
    // The direction is the special case, it is either set (LTR or RTL) or not.

    public class WordAttributes
    {
        /// <summary>
        /// Each nullable field records whether some rule set it. Null means unset: Add leaves it
        /// alone and SetWordAttribsFromSelf treats it as false.
        /// </summary>
        public WordRow.Direction? direction;
        public bool? isLarge;
        public bool? isItalic;
        public bool? isBold;
        public bool? pageBreakAfter;
        public bool? pageBreakBefore;
        public bool? preserveWhitespace;
        public bool? visible;
        /// <summary>
        /// An empty string, not null, marks that no image is set, and Add ignores empty values.
        /// </summary>
        public string backgroundImage;

        /// <summary>
        /// Every flag starts null and the image starts empty. pageBreakBefore is not assigned here
        /// and keeps its default null.
        /// </summary>
        public WordAttributes()
        {
            isLarge = null;
            isItalic = null;
            isBold = null;
            pageBreakAfter = null;
            direction = null;
            preserveWhitespace = null;
            visible = null;
            backgroundImage = "";
        }

        /// <summary>
        /// Copies every field, including pageBreakBefore and visible. that must be non-null.
        /// </summary>
        public WordAttributes(WordAttributes that)
        {
            isLarge = that.isLarge;
            isItalic = that.isItalic;
            isBold = that.isBold;
            pageBreakAfter = that.pageBreakAfter;
            pageBreakBefore = that.pageBreakBefore;
            direction = that.direction;
            visible = that.visible;
            preserveWhitespace = that.preserveWhitespace;
            backgroundImage = that.backgroundImage;
        }

        /// <summary>
        /// Applies only bold, italic, large and whitespace to the row, each unset flag becoming
        /// false, so a row that was bold loses bold when isBold is null. Direction, page breaks,
        /// visibility and the background image are not applied here.
        /// </summary>
        public void SetWordAttribsFromSelf(WordRow w)
        {
            if (isBold != null)
                w.bold = isBold.Value;
            else
                w.bold = false;
            if (isItalic != null)
                w.italic = isItalic.Value;
            else
                w.italic = false;
            if (isLarge != null)
                w.large = isLarge.Value;
            else
                w.large = false;
            if (preserveWhitespace != null)
                w.preserveWhitespace = preserveWhitespace.Value;
            else
                w.preserveWhitespace = false;
        }

        /// <summary>
        /// Builds compact debug text with one letter per setting, each followed by '&gt;', '&lt;',
        /// '+', '-' or '?': d direction, l large, i italic, b bold, B pageBreakAfter, P
        /// preserveWhitespace. RTL with only isBold true gives "d&lt;, l?, i?, b+, B?, P?".
        /// pageBreakBefore, visible and backgroundImage are not shown.
        /// </summary>
        public override string ToString()
        {
            string str = "";

            str += "d";
            switch (direction)
            {
                case WordRow.Direction.LTR: str += ">"; break;
                case WordRow.Direction.RTL: str += "<"; break;
                case null: str += "?"; break;
            }
            str += ", l";
            if (isLarge == true)
                str += "+";
            else if (isLarge == false)
                str += "-";
            else
                str += "?";
            str += ", i";
            if (isItalic == true)
                str += "+";
            else if (isItalic == false)
                str += "-";
            else
                str += "?";
            str += ", b";
            // The trailing ", B" on the last else line is a separate statement, so it is appended
            // whichever branch runs. The same holds for ", P" and the final return.
            if (isBold == true)
                str += "+";
            else if (isBold == false)
                str += "-";
            else
                str += "?"; str += ", B";
            if (pageBreakAfter == true)
                str += "+";
            else if (pageBreakAfter == false)
                str += "-";
            else
                str += "?"; str += ", P";
            if (preserveWhitespace == true)
                str += "+";
            else if (preserveWhitespace == false)
                str += "-";
            else
                str += "?"; return str;
        }

        /// <summary>
        /// Applies one parsed CSS declaration to this object. Each term of its expression is passed
        /// in order to SetFromAttributeValue under the declaration's name, so with several terms
        /// the last one to set a flag wins. For example, "font-weight: bold" sets isBold true.
        /// </summary>
        public void SetFromDeclaration(Declaration dec)
        {
            string attribute = dec.Name;

            // Special case - a negative number split into two terms (i.e. '-' and '2.4')

            if ((dec.Expression.Terms.Count == 2) && dec.Expression.Terms[0].Value.StartsWith("-") && (dec.Expression.Terms[0].Unit == null) &&
                (dec.Expression.Terms[1].Unit != null))
            {
                // Actual number. Merge terms of '- 2' and '.4' into '-2.4';

                var value = (dec.Expression.Terms[0].Value + dec.Expression.Terms[1].Value).Replace("--","-").Replace("..",".");
                // Tracing terms "-" and "2.4": joining them gives "-2.4". The Replace calls
                // collapse a doubled sign or point produced by the join, so "-" and "-2" would
                // give "--2" and become "-2". The second term's unit is used.
                SetFromAttributeValue(attribute, value, dec.Expression.Terms[1].Unit);
            }
            else
            {
                foreach (var singleTerm in dec.Expression.Terms)
                {
                    string value = singleTerm.Value;
                    Unit? unit = singleTerm.Unit;
                    // A term with no text, such as a function call, is applied as "none". That
                    // hides the element under display and makes font-weight not bold, while
                    // direction and background stay unchanged.
                    if (string.IsNullOrEmpty(value))
                    {
                        SetFromAttributeValue(attribute, "none", unit);
                    }
                    else
                        SetFromAttributeValue(attribute, value, unit);

                    if (string.IsNullOrEmpty(value)
                        && (singleTerm.Function != null)
                        && (singleTerm.Function.Name != null)
                        && (singleTerm.Function.Expression != null)
                        && (singleTerm.Function.Expression.Terms != null))
                    {
                        // A function term is rebuilt as text with its arguments joined by commas,
                        // so url with the single argument a.png becomes "url(a.png)". Only a url
                        // function under a background property is then applied, as
                        // background-image.
                        value = singleTerm.Function.Name + "(";
                        foreach (var term in singleTerm.Function.Expression.Terms)
                        {
                            value += term.Value;

                            if (term != singleTerm.Function.Expression.Terms.Last())
                            {
                                value += ",";
                            }
                        }
                        value += ")";

                        // Pass this function expression to be parsed

                        if (attribute.StartsWith("background") && (singleTerm.Function.Name == "url"))
                            SetFromAttributeValue("background-image", value, unit);
                    }
                }
            }
        }

        /// <summary>
        /// Interprets one attribute and value pair, comparing names and values case-sensitively. An
        /// unrecognised attribute leaves every field unchanged. What an unrecognised value does
        /// depends on the attribute, as noted for each branch.
        /// </summary>
        public void SetFromAttributeValue(string attribute, string value, Unit? unit)
        {
            if (attribute == "font-weight")
            {
                // Keywords are matched with Contains before any numeric parsing, so "bolder"
                // counts as bold and "lighter" as not bold.
                if (value.Contains("bold"))
                {
                    isBold = true;
                }
                else if (value.Contains("light"))
                {
                    isBold = false;
                }
                else if (value.Contains("normal"))
                {
                    isBold = false;
                }
                else
                {
                    try
                    {
                        // Numeric weights of 700 or more are bold, so "700" and "900" give true
                        // and "600" false. Text that is not a number throws, and the catch treats
                        // it as not bold.
                        var v = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                        if (v >= 700)
                        {
                            isBold = true;
                        }
                        else
                        {
                            isBold = false;
                        }
                    }
                    catch (Exception)
                    {
                        isBold = false;
                    }
                }
                return;
            }
            if (attribute == "font-style")
            {
                // isItalic is reset first, so any value other than italic or oblique, such as
                // "normal", clears it. That case has no return, but no later check matches
                // "font-style", so nothing else changes.
                isItalic = false;
                if (value == "italic")
                {
                    isItalic = true;
                    return;
                }
                if (value == "oblique")
                {
                    isItalic = true;
                    return;
                }
            }

            if (attribute == "font-size")
            {
                // Keyword sizes containing "large", such as "x-large" or "larger", count as large,
                // while "small" does not.
                if (value.Contains("large"))
                {
                    isLarge = true;
                    return;
                }
                // Percent sizes count as large from 150 up, so 150% gives true and 120% false. Any
                // other unit, such as "2em", is treated as not large.
                if ((unit == Unit.Percent))
                {
                    try
                    {
                        var v = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                        if (v >= 150)
                        {
                            isLarge = true;
                        }
                        else
                        {
                            isLarge = false;
                        }
                    }
                    catch (Exception)
                    {
                        isLarge = false;
                    }
                    return;
                }
                else
                {
                    isLarge = false;
                    return;
                }
            }
            if (attribute == "direction")
            {
                // Values other than ltr and rtl fall through and leave direction as it was.
                if (value == "ltr")
                {
                    direction = WordRow.Direction.LTR;
                    return;
                }
                if (value == "rtl")
                {
                    direction = WordRow.Direction.RTL;
                    return;
                }
            }

            if (attribute == "page-break-after")
            {
                // Only values that force a break (always, left, right) set the flag. Anything
                // else, including "auto" and "avoid", sets it false.
                if ((value == "always") || (value == "left") || (value == "right"))
                {
                    pageBreakAfter = true;
                    return;
                }
                else
                {
                    pageBreakAfter = false;
                    return;
                }
            }

            if (attribute == "page-break-before")
            {
                // Same rule as for page-break-after, applied to the break before.
                if ((value == "always") || (value == "left") || (value == "right"))
                {
                    pageBreakBefore = true;
                    return;
                }
                else
                {
                    pageBreakBefore = false;
                    return;
                }
            }

            if (attribute == "white-space")
            {
                // pre and pre-wrap preserve whitespace. Other values, such as "normal" or
                // "pre-line", clear the flag.
                if ((value == "pre") || (value == "pre-wrap"))
                {
                    preserveWhitespace = true;
                    return;
                }
                else
                {
                    preserveWhitespace = false;
                    return;
                }
            }

            if (attribute == "display")
            {
                // Only "none" hides. Any other display value marks the element visible, overriding
                // an earlier hide.
                if (value == "none")
                {
                    visible = false;
                    return;
                }
                else
                {
                    visible = true;
                    return;
                }
            }

            if (attribute == "visibility")
            {
                // Only "hidden" hides. display and visibility write the same field, so whichever
                // is applied last decides.
                if (value == "hidden")
                {
                    visible = false;
                    return;
                }
                else
                {
                    visible = true;
                    return;
                }
            }

            // Any property starting with "background" is handled here, including the shorthand.
            if (attribute.StartsWith("background"))
            {
                if (value.ToLower().Contains("url("))
                {
                    // Tracing "url('img/a.png')": "url(" is at 0, so a = 3 (the '(') and b = 15
                    // (the ')'). Since 15 > 4, the text between them, "'img/a.png'", is trimmed of
                    // spaces and quotes to "img/a.png". An empty "url()" sets nothing.
                    var a = value.ToLower().IndexOf("url(") + 3;
                    var b = value.IndexOf(')', a);
                    if (b > a + 1)
                    {
                        backgroundImage = value.Substring(a + 1, b - (a + 1)).Trim().Trim(new char[] { ' ', '\"', '\'' });
                    }
                    return;
                }
                else 
                    if ((value.ToLower().EndsWith(".jpeg")) || (value.ToLower().EndsWith(".jpg")) ||
                        (value.ToLower().EndsWith(".png")) || (value.ToLower().EndsWith(".svg")) ||
                        (value.ToLower().EndsWith(".gif")))
                    {
                        // Without "url(", a bare value ending in one of the listed image
                        // extensions, compared in lower case, is taken whole as the image.
                        // Anything else leaves backgroundImage unchanged.
                        backgroundImage = value;
                        return;
                    }
            }
        }

        /// <summary>
        /// Every field set in that overwrites the same field here, and unset fields leave this one
        /// alone. Merges applied in sequence therefore give the last setter priority. that must be
        /// non-null.
        /// </summary>
        public void Add(WordAttributes that)
        {
            if (that.direction != null)
                direction = that.direction;

            if (that.isLarge != null)
                isLarge = that.isLarge;

            if (that.isItalic != null)
                isItalic = that.isItalic;

            if (that.isBold != null)
                isBold = that.isBold;

            if (that.pageBreakAfter != null)
                pageBreakAfter = that.pageBreakAfter;

            if (that.pageBreakBefore != null)
                pageBreakBefore = that.pageBreakBefore;

            if (that.preserveWhitespace != null)
                preserveWhitespace = that.preserveWhitespace;

            if (that.visible != null)
                visible = that.visible;

            // The image merges on non-empty text, because the empty string, not null, marks it as
            // unset.
            if (string.IsNullOrEmpty(that.backgroundImage) == false)
                backgroundImage = that.backgroundImage;
        }
    }
}
