/*
 * CSS measurement units; None has value zero, so it is the default.
 */
namespace Freda_Maui.CSS {
	public enum Unit {
		None,
		Percent,
		EM,
		EX,
		PX,
		GD,
		REM,
		VW,
		VH,
		VM,
		CH,
		MM,
		CM,
		IN,
		PT,
		PC,
		DEG,
		GRAD,
		RAD,
		TURN,
		MS,
		S,
		Hz,
		kHz
	}
}
