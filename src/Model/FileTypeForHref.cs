/*
 * Seven file kinds for an href; Unknown is the zero default.
 */
namespace Freda_Maui.Model {
	public enum FileTypeForHref {
		Unknown,
		Epub,
		Html,
		Text,
		Fb2,
		Mobi,
		Pdf
	}
}
