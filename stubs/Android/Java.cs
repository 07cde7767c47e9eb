// Stand-in for the Java binding types (Java.Lang, Java.IO, Java.Util): there is no Android/Java runtime
// here. Instead: Java.Lang.Object is a plain disposable base class, Java.IO.File a path, and
// Java.Util.Locale a language tag whose ISO 639 code and display name come from .NET's culture data.
// Called members only.
using System.Globalization;

namespace Java.Lang
{
    /// <summary>Base of every bound Java type; Dispose releases nothing but the stand-in's own state.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Java.IO
{
    /// <summary>A file path.</summary>
    public class File : Java.Lang.Object
    {
        public File(string pathname)
        {
            Path = pathname ?? throw new ArgumentNullException(nameof(pathname));
        }

        public string Path { get; }
    }
}

namespace Java.Util
{
    public class MissingResourceException : Exception
    {
        public MissingResourceException(string message) : base(message) { }
    }

    /// <summary>
    /// A locale made from a language code. As in Java, <c>new Locale("EN")</c> has language "en" and the
    /// string is not parsed: <c>new Locale("en-GB")</c> has the (unknown) language "en-gb".
    /// </summary>
    public class Locale : Java.Lang.Object
    {
        public Locale(string language)
        {
            ArgumentNullException.ThrowIfNull(language);
            Language = language.ToLowerInvariant();
        }

        public string Language { get; }

        /// <summary>The locale of this machine's user interface culture (English when that is invariant).</summary>
        public static Locale Default
        {
            get
            {
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return new Locale(string.IsNullOrEmpty(lang) || lang == "iv" ? "en" : lang);
            }
        }

        /// <summary>The ISO 639-2 three-letter code ("eng" for "en"); throws for a language without one.</summary>
        public string ISO3Language
        {
            get
            {
                if (Language.Length == 0)
                    return "";
                CultureInfo culture = KnownCulture(Language);
                if (culture != null && !string.IsNullOrEmpty(culture.ThreeLetterISOLanguageName))
                    return culture.ThreeLetterISOLanguageName;
                if (Language.Length == 3 && Language.All(char.IsAsciiLetterLower))
                    return Language;
                throw new MissingResourceException("Couldn't find 3-letter language code for " + Language);
            }
        }

        /// <summary>The language's name in English ("English"); the code itself when it is unknown.</summary>
        public string DisplayName
        {
            get
            {
                CultureInfo culture = KnownCulture(Language);
                return culture != null ? culture.EnglishName : Language;
            }
        }

        public override string ToString() => Language;

        public override bool Equals(object? obj) => obj is Locale other && other.Language == Language;

        public override int GetHashCode() => Language.GetHashCode();

        /// <summary>The culture for a bare ISO 639 language code, or null when .NET knows no such language.</summary>
        internal static CultureInfo KnownCulture(string language)
        {
            if (string.IsNullOrEmpty(language) || language.Length > 3 || !language.All(char.IsAsciiLetterLower))
                return null;
            try
            {
                CultureInfo culture = CultureInfo.GetCultureInfo(language, predefinedOnly: true);
                return culture.IsNeutralCulture ? culture : null;
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
        }
    }
}
