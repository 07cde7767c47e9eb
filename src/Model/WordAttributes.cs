using Freda_Maui.Common;

namespace Freda_Maui.Model
{
    /// <summary>
    /// Tell this class about the "id"s and the "label"s that are associated with particular words (e.g. from the XHTML content)
    /// </summary>
    public class FredaLabel
    {
        public string id;
        public WordRef wr;
        /// <summary>
        /// The WordRef is copied, so changing the caller's reference later does not move this
        /// label.
        /// </summary>
        public FredaLabel(string _id, WordRef _wr)
        {
            id = _id;
            wr = new WordRef(_wr);
        }
        public FredaLabel(FredaLabel that)
        {
            id = that.id;
            wr = new WordRef(that.wr);
        }

    }

    /// <summary>
    /// Ultra simple model of a CSS declaration that we extract from every .css file in the epub. It won't handle any selectors other than "type", "id"
    /// and "class (and combinations, like type.class2)
    /// </summary>
    public class TrivialSelector
    {
        public string elementName; // a, p, div, etc
        public string elementClass;
        public string elementId;
        public string childClass;
        public string childId;

        public string selectorString; // holds the original selector, as it appears in the css style-sheets, which this struct is derived from
        /// <summary>
        /// Gives a short readable form of the selector; it is built from the parsed fields, not
        /// from selectorString.
        /// </summary>
        public override string ToString()
        {
            return elementName + "." + childClass + ", #" + elementId + ", ." + elementClass;
        }
    }
    /// <summary>
    /// Pairs a parsed selector with the word attributes its CSS declaration sets.
    /// </summary>
    public class TrivialDeclaration
    {
        public TrivialSelector selector;
        public WordAttributes attributes;
    }
}
