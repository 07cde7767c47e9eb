using System;

using Freda_Maui.View;

namespace Freda_Maui.Model
{
	/// <summary>
	/// Class for book style Settings whose values are either the book's value or the specified value
	/// </summary>
	/// <typeparam name="T">Value type for setting</typeparam>
	public class BookStyleOr<T>
	{
		/// <summary>
		/// Otherwise<typeparamref name="T"/> value.  If useBookValue is false
		/// then this one is used.
		/// </summary>
		public T otherwiseValue;
		/// <summary />
		public bool useBookValue = true;

		/// <summary />
		public BookStyleOr ( bool _useBookValue, T _otherwiseValue )
		{
			useBookValue = _useBookValue;
			otherwiseValue = _otherwiseValue;
		}

		/// <summary />
		public BookStyleOr ( string s, string settingName )
		{
			// Accepts only the bracketed "[flag,value]" form and needs a comma; anything else is
			// logged and thrown rather than giving a half-built setting.
			if ( string.IsNullOrEmpty ( s ) || !s.StartsWith ( "[" ) || !s.EndsWith ( "]" ) || !s.Contains ( "," ) )
			{
				App.LogMessage ( "ERROR: BookStyleOr<" + typeof ( T ).Name + "> ctor: invalid string parameter: '" + s + "'" );
				throw new Exception ( "BookStyleOr<T> invalid string passed to ctor" );
			}

			//	Format of a setting value is "[true,value]"

			int offsetAfterYN = s.IndexOf ( ',' );
			// For "[True,12]" the comma is at index 5, so the flag spans 4 characters from index 1
			// and the value is 12 minus 7, i.e. 2 characters.
			int lengthOfYN = offsetAfterYN - 1;
			int lengthOfValue = s.Length - ( offsetAfterYN + 2 );
			// Rejects an empty flag or an empty value, such as "[,5]" or "[True,]".
			if ( lengthOfYN <= 0 || lengthOfValue <= 0 )
			{
				App.LogMessage ( "ERROR: BookStyleOr<" + typeof ( T ).Name + "> ctor: invalid string parameter: '" + s + "'" );
				throw new Exception ( "BookStyleOr<T> invalid string passed to ctor" );
			}

			// Splits at the first comma only, so a string value may itself hold commas, but the
			// flag never can.
			string strWhich = s.Substring ( 1, lengthOfYN );
			string strValue = s.Substring ( offsetAfterYN + 1, lengthOfValue );
			// The out parameter overwrites the field default, so a failed parse leaves
			// useBookValue false before the throw.
			if ( !bool.TryParse ( strWhich, out useBookValue ) )
			{
				App.LogMessage ( "ERROR: BookStyleOr<" + typeof ( T ).Name + "> ctor: invalid string for useBookValue boolean: '" + strWhich + "'" );
				throw new Exception ( "BookStyleOr<T> invalid string passed to ctor" );
			}

			//	Parse the value for this BookStyleOr based on its type specified in the <T> param

			object val = Setting.ParseSettingValueForType ( settingName, typeof ( T ), strValue );
			// An unparseable value is logged but not thrown, so the object survives with
			// useBookValue set and otherwiseValue left at default(T).
			if ( val == null )
			{
				App.LogMessage ( "ERROR: BookStyleOr<" + typeof ( T ).Name + "> ctor: invalid string for constructing an object of type '" + typeof ( T ).Name + "': " + strValue );
				return;
			}

			otherwiseValue = (T)val;
		}

		/// <summary />
		public override string ToString ()
		{
			string str = null;

			// The type checks mirror the types the string constructor can read back; enums are
			// written by name so they round-trip as names, not numbers.
			if ( typeof ( T ) == typeof ( string ) )
				str = otherwiseValue as string;
			else if ( typeof ( T ) == typeof ( bool ) || typeof ( T ) == typeof ( int ) || typeof ( T ) == typeof ( float ) )
				str = otherwiseValue.ToString ();
			else if ( typeof ( T ).IsEnum )
				str = Enum.GetName ( typeof ( T ), otherwiseValue );
			else
			{
				App.LogMessage ( "ERROR: BookStyleOr<" + typeof ( T ).Name + ">.ToString: instantiated with an unexpected type " + typeof ( T ).ToString () );
				str = otherwiseValue.ToString ();
			}

			//	string value for JSON serialization (e.g. book style of the setting value)
			return "[" + useBookValue.ToString () + "," + str + "]";
		}

		/// <summary />
		public string SettingValueToString ( string settingName, bool friendlyString )
		{
			string otherwiseStr = Setting.SettingValueToString ( otherwiseValue, settingName, friendlyString );
			// Friendly text is for display only and is not the "[flag,value]" form the string
			// constructor parses.
			if ( friendlyString )
			{
				//	format the book style setting value for display (e.g. "Book value or xxxxx")
				if ( useBookValue )
					return FredaView.GetLocalizedString ( "Setting_Value_BookValueOr", false ) + otherwiseStr;
				else
					return otherwiseStr;
			}

			//	string value for JSON serialization (e.g. book style of the setting value)
			return "[" + useBookValue.ToString () + "," + otherwiseStr + "]";
		}

		/// <summary />
		public string SettingValueToKey ( string settingName )
		{
			string otherwiseStr = Setting.SettingValueToKey ( otherwiseValue, settingName );

			// The "+" separator keeps the Y/N prefix from running into a Base64 value.
			return ( useBookValue ? "Y" : "N" ) + "+" + otherwiseStr;		//	"+" is not in Base64.  Should not appear in settings files either
		}

		/// <summary />
		public override bool Equals ( object obj )
		{
			return Equals ( obj as BookStyleOr<T> );
		}

		/// <summary />
		public bool Equals ( BookStyleOr<T> b )
		{
			// Compares the values with object.Equals so that two null values count as equal.
			return ( b != null && b.useBookValue.Equals ( useBookValue ) && object.Equals ( b.otherwiseValue, otherwiseValue ) );
		}

		/// <summary />
		public override int GetHashCode ()
		{
			// A null value hashes on the flag alone, which keeps hashes consistent with Equals for
			// null values.
			if ( otherwiseValue == null )
				return useBookValue.GetHashCode ();

			return otherwiseValue.GetHashCode () ^ useBookValue.GetHashCode ();
		}

	}
}
