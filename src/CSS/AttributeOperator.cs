/*
 * Six kinds of CSS attribute-selector comparison, as plain enum values.
 */
namespace Freda_Maui.CSS {
	public enum AttributeOperator {
		Equals,
		InList,
		Hyphenated,
		EndsWith,
		BeginsWith,
		Contains
	}
}
