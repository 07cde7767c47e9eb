/*
 * Seven CSS directive kinds, with Other as the final member.
 */
namespace Freda_Maui.CSS {
	public enum DirectiveType {
		Media,
		Import,
		Charset,
		Page,
		FontFace,
		Namespace,
		Other
	}
}
