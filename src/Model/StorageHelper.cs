/*
 * Wraps MAUI Preferences with string-based storage. Every value is read back as a string, and the
 * text "NULL" or an empty value counts as absent. The typed getters convert that string and fall
 * back to the caller's default on any failure. Two methods store and read a long XORed with a key
 * derived from the device id, so a value written by one comes back through the other.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

using System;

namespace Freda_Maui.Model
{
	/// <summary />
	public class StorageHelper
	{
		/// <summary />
		public static bool StoreSetting ( string key, string value, bool overwrite )
		{
			// With overwrite false an existing key keeps its old value, while a missing key is
			// written either way; the method returns true in every case.
			if ( Preferences.ContainsKey ( key ) )
			{
				if ( overwrite )
				{
					Preferences.Set ( key, value );
				}
			}
			else
				Preferences.Set ( key, value );

			return true;
		}

		/// <summary />
		public static string GetSetting ( string key, string defaultVal )
		{
			if ( Preferences.ContainsKey ( key ) )
			{
				string val = Preferences.Get ( key, defaultVal );
				// "NULL" and empty values are treated like a missing key and give defaultVal.
				if ( val == "NULL" || string.IsNullOrEmpty ( val ) )
					return defaultVal;
				else
					return val;
			}
			else
			{
				return defaultVal;
			}
		}
		/// <summary />
		public static double GetSettingDouble ( string key, double defaultVal )
		{
			if ( Preferences.ContainsKey ( key ) )
			{
				string val = Preferences.Get ( key, "" );
				if ( string.IsNullOrEmpty ( val ) || val == "NULL" )
					return defaultVal;

				double dVal;
				try
				{
					dVal = Convert.ToDouble ( val );
				}
				catch ( FormatException )
				{
					return defaultVal;
				}
				catch ( Exception )
				{
					App.LogMessage ( "ERROR: StorageHelper.GetSettingDouble: Exception when converting value " + val + " for setting " + key );
					return defaultVal;
				}

				return dVal;
			}
			else
				return defaultVal;
		}
		/// <summary />
		public static int GetSettingInteger ( string key, int defaultVal )
		{
			if ( Preferences.ContainsKey ( key ) )
			{
				string val = Preferences.Get ( key, "" );
				if ( string.IsNullOrEmpty ( val ) || val == "NULL" )
					return defaultVal;

				int iVal;
				try
				{
					// "abc" throws FormatException and returns the default without logging;
					// "3000000000" exceeds Int32 and throws OverflowException, which is logged
					// before returning the default.
					iVal = Convert.ToInt32 ( val );
				}
				catch ( FormatException )
				{
					return defaultVal;
				}
				catch ( Exception )
				{
					App.LogMessage ( "ERROR: StorageHelper.GetSettingInteger: Exception when converting value " + val + " for setting " + key );
					return defaultVal;
				}

				return iVal;
			}
			else
				return defaultVal;
		}

		/// <summary />
		public static long GetSettingLong ( string key, long defaultVal )
		{
			if ( Preferences.ContainsKey ( key ) )
			{
				string val = Preferences.Get ( key, "" );
				if ( string.IsNullOrEmpty ( val ) || val == "NULL" )
					return defaultVal;

				long lVal;
				try
				{
					lVal = Convert.ToInt64 ( val );
				}
				catch ( FormatException )
				{
					return defaultVal;
				}
				catch ( Exception )
				{
					App.LogMessage ( "ERROR: StorageHelper.GetSettingLong: Exception when converting value " + val + " for setting " + key );
					return defaultVal;
				}

				return lVal;
			}
			else
				return defaultVal;
		}

		/// <summary />
		public static bool GetSettingBoolean ( string key, bool defaultVal )
		{
			if ( Preferences.ContainsKey ( key ) )
			{
				string val = Preferences.Get ( key, "" );
				if ( string.IsNullOrEmpty ( val ) || val == "NULL" )
					return defaultVal;

				bool bVal;
				try
				{
					// Convert.ToBoolean accepts only "true" or "false" in any letter case, with
					// surrounding whitespace allowed; anything else falls back to the default.
					bVal = Convert.ToBoolean ( val );
				}
				catch ( FormatException )
				{
					return defaultVal;
				}
				catch ( Exception )
				{
					App.LogMessage ( "ERROR: StorageHelper.GetSettingBoolean: Exception when converting value " + val + " for setting " + key );
					return defaultVal;
				}

				return bVal;
			}
			else
				return defaultVal;
		}

		/// <summary />
		public static void RemoveSetting ( string key )
		{
			if ( Preferences.ContainsKey ( key ) )
			{
				Preferences.Remove ( key );
			}
		}

		/// <summary />
		public static long GetObfuscatedSetting ( string key, long defaultVal )
		{
			// The key comes from App.MyDeviceId parsed as hexadecimal; this parse sits outside the
			// try, so a device id that is not valid hex throws to the caller.
			long obfVal = ( long.Parse ( App.MyDeviceId, System.Globalization.NumberStyles.HexNumber ) ^ 173406926L );

			if ( Preferences.ContainsKey ( key ) )
			{
				string val = Preferences.Get ( key, "" );
				if ( string.IsNullOrEmpty ( val ) || val == "NULL" )
					return defaultVal;

				long lVal;
				try
				{
					lVal = Convert.ToInt64 ( val ) ^ obfVal;
				}
				catch ( FormatException )
				{
					return defaultVal;
				}
				catch ( Exception )
				{
					App.LogMessage ( "ERROR: StorageHelper.GetObfuscatedSetting: Exception when converting value " + val + " for setting " + key );
					return defaultVal;
				}

				return lVal;
			}
			else
				return defaultVal;
		}

		/// <summary />
		public static void StoreObfuscatedSetting ( string key, long value )
		{
			long obfVal = ( long.Parse ( App.MyDeviceId, System.Globalization.NumberStyles.HexNumber ) ^ 173406926L );
			// Stored as a decimal string with no existence check, so any earlier value is
			// replaced, unlike StoreSetting with overwrite false.
			long xorVal = value ^ obfVal;

			Preferences.Set ( key, xorVal.ToString () );
		}
	}
}
