/*
 * Three CSS selector combinator kinds, held as plain enum values.
 */
namespace Freda_Maui.CSS {
	public enum Combinator {
		ChildOf,
		PrecededImmediatelyBy,
		PrecededBy
	}
}
