/*
 * Lowercase CSS media type names; all is the zero, default member.
 */
namespace Freda_Maui.CSS {
	public enum Medium {
		all,
		aural,
		braille,
		embossed,
		handheld,
		print,
		projection,
		screen,
		tty,
		tv
	}
}
