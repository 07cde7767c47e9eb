/*
 * Three layout simplification levels, with DontSimplify as the zero default.
 */
namespace Freda_Maui.Model {
	public enum LayoutSimplification {
		DontSimplify,
		Simplified,
		Flattened
	}
}
