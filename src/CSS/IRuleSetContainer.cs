/*
 * Implementers expose a settable list of RuleSet objects through one property.
 */
using System.Collections.Generic;

namespace Freda_Maui.CSS {
	public interface IRuleSetContainer {
		List<RuleSet> RuleSets { get; set; }
	}
}
