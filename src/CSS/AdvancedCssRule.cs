using System.Collections.Generic;
using Freda_Maui.CSS;

namespace Freda_Maui.Model
{
    /// <summary>
    /// One selector of a CSS rule with the rule's declarations, applied to the element tree of a chapter:
    /// matching elements get the declarations as attributes at the selector's specificity, or a pseudo
    /// element child for ::before, ::after and ::first-letter.
    /// </summary>
    public class AdvancedCssRule
    {
        public Selector selector;
        public List<Declaration> declarations;

        public AdvancedCssRule(Selector s, List<Declaration> d)
        {
            selector = s;
            declarations = d;
        }

        public bool MatchesElement(EpubElement e) => e.MatchesSelector(selector, selector.SimpleSelectors.Count - 1);

        public void AssignAttributes(EpubElement e)
        {
            foreach (Declaration d in declarations)
                e.attributes.Add(new EpubAttribute(d.Name, d.Value, selector.Specificity, selector.originalString));
        }

        public void AddPseudoElement(EpubElement e, string pseudo)
        {
            EpubPseudoElement p = EpubPseudoElement.Create("*pseudo", e, e.GetDirection());
            p.pseudoName = pseudo;
            AssignAttributes(p);
        }
    }
}
