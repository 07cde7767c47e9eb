/*
 * Implementers expose a settable list of Declaration objects through one property.
 */
using System.Collections.Generic;

namespace Freda_Maui.CSS {
	public interface IDeclarationContainer {
		List<Declaration> Declarations { get; set; }
	}
}
