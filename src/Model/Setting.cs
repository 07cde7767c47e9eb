/*
 * Describes each named setting by its value type and default in one static catalogue, and converts
 * values between objects and strings. Stored strings come back through ParseSettingValueForType,
 * which picks a parser from the catalogue type. SettingValueToString writes the stored form or,
 * with friendly, the localized text, and SettingValueToKey turns the stored form into Base64 for
 * keys. Book style values (BookStyleOr) are passed by reflection to that type's own methods of the
 * same names.
 */
using System.Globalization;
using Freda_Maui.View;

namespace Freda_Maui.Model;

/// <summary>
/// One reader or app setting: its name, value type, default and current value, and the conversions
/// of values to and from the strings that are stored, shown and used as keys.
/// </summary>
public class Setting
{
	public enum RTL { LTR, RTL }

	/// <summary>
	/// The member names are the stored strings read back by Enum.Parse and the suffixes of their
	/// "Setting_Value_" texts, so renaming one makes old stored rows fail to parse and be skipped.
	/// </summary>
	public enum PageNumberStyle { None, Page, Percent, ChapterAndPage, ChapterAndPageFromTotal }

	public string name;
	/// <summary>
	/// Boxed value of the catalogue type, e.g. an int for fontsize; Settings.Set stores whatever it
	/// is given without checking its type.
	/// </summary>
	public object value;

	public Setting(string name, object value)
	{
		this.name = name;
		this.value = value;
	}

	/// <summary>
	/// The Dictionary indexer throws KeyNotFoundException for a name that is not in the catalogue.
	/// </summary>
	public Type type => Catalogue[name].type;

	/// <summary>
	/// The stored form, which Settings.SaveToSettingsRows writes out.
	/// </summary>
	public string valueString => SettingValueToString(value, name, false);

	/// <summary>
	/// Every setting with its type and default value. Choices are held as the key of their
	/// "Setting_Value_" text; book style settings are the book's value or a value of their own.
	/// </summary>
	public static readonly Dictionary<string, (Type type, object defaultValue)> Catalogue = new()
	{
		["accessiblemenu"] = (typeof(bool), false),
		["alignment"] = (typeof(BookStyleOr<string>), new BookStyleOr<string>(true, "Justified")),
		["autosync"] = (typeof(bool), false),
		["bgcolor"] = (typeof(Color), Colors.White),
		["booksourceitembehaviour"] = (typeof(string), "Open"),
		["bookstyleoverridescolours"] = (typeof(bool), true),
		["brightness"] = (typeof(int), 100),
		["chosenorientation"] = (typeof(string), "Automatic"),
		["continuereadinginbackground"] = (typeof(bool), false),
		["cssrenderingmode"] = (typeof(string), "Full"),
		["dictionarysettings"] = (typeof(string), "https://www.merriam-webster.com/dictionary/{0}"),
		["displaybackgroundimages"] = (typeof(bool), true),
		["dontsleep"] = (typeof(bool), false),
		["encoding"] = (typeof(BookStyleOr<System.Text.Encoding>), new BookStyleOr<System.Text.Encoding>(true, System.Text.Encoding.UTF8)),
		["fgcolor"] = (typeof(Color), Colors.Black),
		["fontname"] = (typeof(BookStyleOr<string>), new BookStyleOr<string>(true, "Noto Serif")),
		["fontsize"] = (typeof(int), 18),
		["forceboldtext"] = (typeof(bool), false),
		["fullscreenmode"] = (typeof(bool), false),
		["hrefcolor"] = (typeof(Color), Colors.Blue),
		["hyphenate"] = (typeof(bool), true),
		["hyphenationrules"] = (typeof(string), "EN"),
		["indentfirstline"] = (typeof(BookStyleOr<bool>), new BookStyleOr<bool>(true, true)),
		["keysettings"] = (typeof(string), ""),
		["linebreakafterpara"] = (typeof(BookStyleOr<bool>), new BookStyleOr<bool>(true, false)),
		["linespacing"] = (typeof(int), 120),
		["lockscreenwhilereadingaloud"] = (typeof(bool), false),
		["logogrammode"] = (typeof(BookStyleOr<bool>), new BookStyleOr<bool>(true, false)),
		["lowmemorymode"] = (typeof(bool), false),
		["pagechangemotion"] = (typeof(string), "Slide"),
		["pagenumberstyle"] = (typeof(PageNumberStyle), PageNumberStyle.ChapterAndPage),
		["pagepaddingbetweencolumns"] = (typeof(int), 24),
		["pagepaddingbottom"] = (typeof(int), 16),
		["pagepaddingleft"] = (typeof(int), 16),
		["pagepaddingright"] = (typeof(int), 16),
		["pagepaddingtop"] = (typeof(int), 16),
		["password"] = (typeof(string), ""),
		["readalouddescribesimages"] = (typeof(bool), false),
		["readingmode"] = (typeof(string), "Tap"),
		["recolourmonochromeimages"] = (typeof(bool), true),
		["spacekeychangespage"] = (typeof(bool), true),
		["speakselectedtext"] = (typeof(bool), false),
		["swipeaction"] = (typeof(string), "ChangePage"),
		["tapcentrebottomaction"] = (typeof(string), "PageForward"),
		["tapcentreleftaction"] = (typeof(string), "PageBackward"),
		["tapcentrerightaction"] = (typeof(string), "PageForward"),
		["tapcentretopaction"] = (typeof(string), "PageBackward"),
		["tapcornerbottomleftaction"] = (typeof(string), "PageBackward"),
		["tapcornerbottomrightaction"] = (typeof(string), "PageForward"),
		["tapcornertopleftaction"] = (typeof(string), "PageBackward"),
		["tapcornertoprightaction"] = (typeof(string), "AddBookmark"),
		["taplinkaction"] = (typeof(string), "Follow"),
		["tapmiddleaction"] = (typeof(string), "Settings"),
		["textcolumnslandscape"] = (typeof(int), 2),
		["textcolumnsportrait"] = (typeof(int), 1),
		["textdirection"] = (typeof(BookStyleOr<RTL>), new BookStyleOr<RTL>(true, RTL.LTR)),
		["touchsensitivity"] = (typeof(int), 5),
		["translatesettings"] = (typeof(string), "https://translate.google.com/?text={0}"),
		["trimpdfmargins"] = (typeof(bool), true),
		["uibackground"] = (typeof(string), "SourcesBackgroundNone"),
		["uitheme"] = (typeof(Color), Color.FromRgb(0x1E, 0x5A, 0xA0)),
		["uithemeisdark"] = (typeof(bool), false),
		["usesnakes"] = (typeof(bool), false),
		["wordspacing"] = (typeof(int), 100),
	};

	/// <summary>The value of the stored string for a setting of that type, or null when it does not parse.</summary>
	public static object ParseSettingValueForType(string name, Type t, string s)
	{
		// Parse failures throw and are caught below, so the caller gets null and skips the row.
		try
		{
			if (t == typeof(string)) return s;
			if (t == typeof(bool)) return bool.Parse(s);
			if (t == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
			if (t == typeof(float)) return float.Parse(s, CultureInfo.InvariantCulture);
			if (t == typeof(double)) return double.Parse(s, CultureInfo.InvariantCulture);
			// Throwing here sends a bad colour string to the same log-and-null path as the other
			// parsers.
			if (t == typeof(Color)) return Color.TryParse(s, out Color c) ? c : throw new FormatException();
			if (t == typeof(System.Text.Encoding)) return System.Text.Encoding.GetEncoding(s);
			// Placed after the named types, so only enums such as RTL and PageNumberStyle reach
			// it; it reads the member names that SettingValueToString writes.
			if (t.IsEnum) return Enum.Parse(t, s);
			// Passes the raw string and the setting name to the BookStyleOr constructor; a type
			// matched by none of these checks returns null without a log entry.
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(BookStyleOr<>)) return Activator.CreateInstance(t, s, name);
		}
		catch (Exception ex)
		{
			App.LogMessage($"ERROR: Setting.ParseSettingValueForType: '{s}' is no {t.Name} for {name}", ex);
		}
		return null;
	}

	/// <summary>The stored string of a value, or with friendly the text shown to the user.</summary>
	public static string SettingValueToString(object v, string name, bool friendly)
	{
		// Order matters: enums are IFormattable, so the guard sends them to the default ToString,
		// which gives the member name that Enum.Parse reads back. For example, int 18 gives "18",
		// Encoding.UTF8 gives "utf-8", and false gives "False".
		string s = v switch
		{
			null => "",
			Color c => c.ToArgbHex(true),
			System.Text.Encoding e => e.WebName,
			bool b => friendly ? FredaView.GetLocalizedString(b ? "Setting_Value_Yes" : "Setting_Value_No") : b.ToString(),
			IFormattable f when v is not Enum => f.ToString(null, CultureInfo.InvariantCulture),
			_ when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(BookStyleOr<>)
				=> (string)v.GetType().GetMethod("SettingValueToString")!.Invoke(v, new object[] { name, friendly })!,
			_ => v.ToString()!,
		};
		// For example, PageNumberStyle.ChapterAndPage looks up "Setting_Value_ChapterAndPage"; a
		// string with no such text, such as a dictionary URL, is returned unchanged.
		if (friendly && (v is string || v is Enum))
		{
			string text = FredaView.GetLocalizedString("Setting_Value_" + s);
			if (!string.IsNullOrEmpty(text)) return text;
		}
		return s;
	}

	/// <summary>A string that tells values apart, for use in cache keys.</summary>
	public static string SettingValueToKey(object v, string name)
	{
		if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(BookStyleOr<>))
		{
			// Book style values build their own key.
			return (string)v.GetType().GetMethod("SettingValueToKey")!.Invoke(v, new object[] { name })!;
		}
		// Base64 of the UTF-8 stored form, so any character becomes key-safe text; true gives
		// "True", then "VHJ1ZQ==", and null gives "".
		return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(SettingValueToString(v, name, false)));
	}
}
