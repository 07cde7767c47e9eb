/*
 * Six kinds of CSS value term, from Number through to Hex.
 */
namespace Freda_Maui.CSS {
	public enum TermType {
		Number,
		Function,
		String,
		Url,
		Unicode,
		Hex
	}
}
