/*
 * Turns the text of one HTML character reference into the string it stands for, as a static helper
 * on the partial FredaBook class that uses no instance state. None of the table keys hold an
 * ampersand or a semicolon, so the caller passes only the name or number between them.
 * TranslateEntity first walks a long chain of exact comparisons that pair named forms such as
 * "eacute" and decimal forms such as "#233" with a literal result, and returns at the first match.
 * Only when no key matches does it parse a "#x" hexadecimal or "#" decimal reference into a code
 * point. Any other text, an empty builder included, becomes a single underscore, so for non-null
 * input a string always comes back.
 */
using SkiaSharp;
using System;
using System.Text;

namespace Freda_Maui.Model
{
    public partial class FredaBook
    {
        /// <summary>
        /// Translates an HTML entity to a string of a corresponding Unicode character
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public static string TranslateEntity(StringBuilder entity)
        {
            // Each test builds a new string from the builder and compares it with
            // string.CompareTo, the current culture's case-sensitive comparison, and only a result
            // of 0 counts as a match. So "Amp" and "AMP" do not match "amp". The builder is only
            // read and never changed, so the caller keeps its text as it was. A null builder
            // throws NullReferenceException here, before any test runs. An empty builder matches
            // no key, does not start with "#", and comes back as "_" at the end of the method.
            if (entity.ToString().CompareTo("#34") == 0)
            {
                return ("\"");
            }
            // The first five tests cover, by decimal number, the characters that markup reserves:
            // the double quote, the apostrophe, the ampersand and the two angle brackets. Their
            // named forms follow straight after. Because every key is tested for exact equality
            // and the chain returns at the first hit, an earlier key shadows any later copy of
            // itself, and order only decides how many comparisons run before a hit.
            if (entity.ToString().CompareTo("#39") == 0)
            {
                return ("'");
            }
            // The "&" returned here, and by "amp" below, is not looked at again by this method. So
            // one call on "amp" gives a plain ampersand, and any text that follows it in the
            // caller's input is left for a separate call.
            if (entity.ToString().CompareTo("#38") == 0)
            {
                return ("&");
            }
            if (entity.ToString().CompareTo("#60") == 0)
            {
                return ("<");
            }
            if (entity.ToString().CompareTo("#62") == 0)
            {
                return (">");
            }
            // The named forms of the same five reserved characters return the same strings as
            // "#34" to "#62" above. For example, "quot" and "#34" both give a double quote.
            if (entity.ToString().CompareTo("quot") == 0)
            {
                return ("\"");
            }
            if (entity.ToString().CompareTo("apos") == 0)
            {
                return ("'");
            }
            if (entity.ToString().CompareTo("amp") == 0)
            {
                return ("&");
            }
            if (entity.ToString().CompareTo("lt") == 0)
            {
                return ("<");
            }
            if (entity.ToString().CompareTo("gt") == 0)
            {
                return (">");
            }
            // Typographic dashes and quotation marks by decimal number. "#8211" is 0x2013, the en
            // dash, and "#8212" is 0x2014, the em dash. Their named forms, "ndash" to "bdquo", sit
            // much lower in the chain and return the same strings.
            if (entity.ToString().CompareTo("#8211") == 0)
            {
                return ("–");
            }
            if (entity.ToString().CompareTo("#8212") == 0)
            {
                return ("—");
            }
            if (entity.ToString().CompareTo("#8216") == 0)
            {
                return ("‘");
            }
            if (entity.ToString().CompareTo("#8217") == 0)
            {
                return ("’");
            }
            if (entity.ToString().CompareTo("#8218") == 0)
            {
                return ("‚");
            }
            if (entity.ToString().CompareTo("#8220") == 0)
            {
                return ("“");
            }
            // The curly quotes come in pairs, opening and closing. A maintainer who swaps a key
            // here must swap its named twin ("ldquo" or "rdquo") too, or the two forms of one
            // reference will give different characters.
            if (entity.ToString().CompareTo("#8221") == 0)
            {
                return ("”");
            }
            if (entity.ToString().CompareTo("#8222") == 0)
            {
                return ("„");
            }
            // "#8242" gives the prime and "#8243" the double prime. Their named twins lower down,
            // "prime" and "Prime", differ only in the case of the first letter, and the
            // case-sensitive comparison keeps them apart.
            if (entity.ToString().CompareTo("#8242") == 0)
            {
                return ("′");
            }
            if (entity.ToString().CompareTo("#8243") == 0)
            {
                return ("″");
            }
            // The named "euro" is tested here, near the top, while its decimal form "#8364" is
            // tested far below, next to the trade mark sign. Both return the same euro sign.
            if (entity.ToString().CompareTo("euro") == 0)
            {
                return ("€");
            }
            if (entity.ToString().CompareTo("#173") == 0)
            {
                return ("\u00AD");
            }
            // "nbsp" and "#160" return the same one-character literal. Anyone editing either entry
            // should keep the two literals identical, since the content of the literal cannot be
            // checked by eye in source.
            if (entity.ToString().CompareTo("nbsp") == 0)
            {
                return (" ");
            }
            if (entity.ToString().CompareTo("#160") == 0)
            {
                return (" ");
            }
            // From "#161" the chain runs through the Latin-1 symbols by number, in code point
            // order, so "#161" is 0xA1. "#173" is skipped in this run because it was already
            // answered above, where a second test for it could never be reached.
            if (entity.ToString().CompareTo("#161") == 0)
            {
                return ("¡");
            }
            if (entity.ToString().CompareTo("#162") == 0)
            {
                return ("¢");
            }
            if (entity.ToString().CompareTo("#163") == 0)
            {
                return ("£");
            }
            if (entity.ToString().CompareTo("#164") == 0)
            {
                return ("¤");
            }
            if (entity.ToString().CompareTo("#165") == 0)
            {
                return ("¥");
            }
            if (entity.ToString().CompareTo("#166") == 0)
            {
                return ("¦");
            }
            if (entity.ToString().CompareTo("#167") == 0)
            {
                return ("§");
            }
            if (entity.ToString().CompareTo("#168") == 0)
            {
                return ("¨");
            }
            if (entity.ToString().CompareTo("#169") == 0)
            {
                return ("©");
            }
            if (entity.ToString().CompareTo("#170") == 0)
            {
                return ("ª");
            }
            if (entity.ToString().CompareTo("#171") == 0)
            {
                return ("«");
            }
            if (entity.ToString().CompareTo("#172") == 0)
            {
                return ("¬");
            }
            if (entity.ToString().CompareTo("#174") == 0)
            {
                return ("®");
            }
            // "#8224" to "#8240" (dagger, double dagger, bullet, ellipsis, per mille sign) break
            // into the Latin-1 run. Their place in the chain has no effect on the result, only on
            // how many comparisons run first. The Latin-1 run picks up again at "#175".
            if (entity.ToString().CompareTo("#8224") == 0)
            {
                return ("†");
            }
            if (entity.ToString().CompareTo("#8225") == 0)
            {
                return ("‡");
            }
            if (entity.ToString().CompareTo("#8226") == 0)
            {
                return ("•");
            }
            if (entity.ToString().CompareTo("#8230") == 0)
            {
                return ("…");
            }
            if (entity.ToString().CompareTo("#8240") == 0)
            {
                return ("‰");
            }
            // The Latin-1 symbols resume here and run without a gap from "#175" to "#191", the
            // inverted question mark. Each key's number is the code point of the character
            // returned, so for example "#176" is 0xB0, the degree sign.
            if (entity.ToString().CompareTo("#175") == 0)
            {
                return ("¯");
            }
            if (entity.ToString().CompareTo("#176") == 0)
            {
                return ("°");
            }
            if (entity.ToString().CompareTo("#177") == 0)
            {
                return ("±");
            }
            if (entity.ToString().CompareTo("#178") == 0)
            {
                return ("²");
            }
            if (entity.ToString().CompareTo("#179") == 0)
            {
                return ("³");
            }
            if (entity.ToString().CompareTo("#180") == 0)
            {
                return ("´");
            }
            if (entity.ToString().CompareTo("#181") == 0)
            {
                return ("µ");
            }
            // "#181" gives the micro sign. The Greek small mu returned by "#956" and "mu" further
            // down is a separate character, so text compared character by character will not treat
            // the two as equal.
            if (entity.ToString().CompareTo("#182") == 0)
            {
                return ("¶");
            }
            if (entity.ToString().CompareTo("#183") == 0)
            {
                return ("·");
            }
            if (entity.ToString().CompareTo("#184") == 0)
            {
                return ("¸");
            }
            if (entity.ToString().CompareTo("#185") == 0)
            {
                return ("¹");
            }
            if (entity.ToString().CompareTo("#186") == 0)
            {
                return ("º");
            }
            if (entity.ToString().CompareTo("#187") == 0)
            {
                return ("»");
            }
            if (entity.ToString().CompareTo("#188") == 0)
            {
                return ("¼");
            }
            if (entity.ToString().CompareTo("#189") == 0)
            {
                return ("½");
            }
            if (entity.ToString().CompareTo("#190") == 0)
            {
                return ("¾");
            }
            if (entity.ToString().CompareTo("#191") == 0)
            {
                return ("¿");
            }
            // Of the range "#192" to "#255", only "#215" and "#247" are symbols: the
            // multiplication and division signs. They are handled here, which is why the letter
            // run further down jumps from "#214" to "#216" and from "#246" to "#248".
            if (entity.ToString().CompareTo("#215") == 0)
            {
                return ("×");
            }
            if (entity.ToString().CompareTo("#247") == 0)
            {
                return ("÷");
            }
            // The named forms of the Latin-1 symbols follow in the same order as the numeric tests
            // above, "iexcl" to "divide", and return the same strings. So "iexcl" and "#161" give
            // the same result.
            if (entity.ToString().CompareTo("iexcl") == 0)
            {
                return ("¡");
            }
            if (entity.ToString().CompareTo("cent") == 0)
            {
                return ("¢");
            }
            if (entity.ToString().CompareTo("pound") == 0)
            {
                return ("£");
            }
            if (entity.ToString().CompareTo("curren") == 0)
            {
                return ("¤");
            }
            if (entity.ToString().CompareTo("yen") == 0)
            {
                return ("¥");
            }
            if (entity.ToString().CompareTo("brvbar") == 0)
            {
                return ("¦");
            }
            if (entity.ToString().CompareTo("sect") == 0)
            {
                return ("§");
            }
            // "uml" gives the diaeresis on its own, as a spacing character. Letters such as "auml"
            // are separate keys further down that return precomposed letters, not a letter
            // followed by this mark.
            if (entity.ToString().CompareTo("uml") == 0)
            {
                return ("¨");
            }
            if (entity.ToString().CompareTo("copy") == 0)
            {
                return ("©");
            }
            if (entity.ToString().CompareTo("ordf") == 0)
            {
                return ("ª");
            }
            if (entity.ToString().CompareTo("laquo") == 0)
            {
                return ("«");
            }
            // "not" must match the whole text, so "notin" is not caught here and reaches its own
            // key among the math symbols. Because every comparison covers the whole string, a
            // short key never swallows a longer one that begins with it.
            if (entity.ToString().CompareTo("not") == 0)
            {
                return ("¬");
            }
            if (entity.ToString().CompareTo("shy") == 0)
            {
                return ("\u00AD");
            }
            if (entity.ToString().CompareTo("reg") == 0)
            {
                return ("®");
            }
            if (entity.ToString().CompareTo("macr") == 0)
            {
                return ("¯");
            }
            if (entity.ToString().CompareTo("deg") == 0)
            {
                return ("°");
            }
            if (entity.ToString().CompareTo("plusmn") == 0)
            {
                return ("±");
            }
            // "sup2", "sup3" and "sup1" give superscript digits. The bare "sup", much further
            // down, gives the superset sign instead, and exact matching keeps all four apart.
            if (entity.ToString().CompareTo("sup2") == 0)
            {
                return ("²");
            }
            if (entity.ToString().CompareTo("sup3") == 0)
            {
                return ("³");
            }
            if (entity.ToString().CompareTo("acute") == 0)
            {
                return ("´");
            }
            if (entity.ToString().CompareTo("micro") == 0)
            {
                return ("µ");
            }
            if (entity.ToString().CompareTo("para") == 0)
            {
                return ("¶");
            }
            if (entity.ToString().CompareTo("middot") == 0)
            {
                return ("·");
            }
            if (entity.ToString().CompareTo("cedil") == 0)
            {
                return ("¸");
            }
            if (entity.ToString().CompareTo("sup1") == 0)
            {
                return ("¹");
            }
            if (entity.ToString().CompareTo("ordm") == 0)
            {
                return ("º");
            }
            if (entity.ToString().CompareTo("raquo") == 0)
            {
                return ("»");
            }
            if (entity.ToString().CompareTo("frac14") == 0)
            {
                return ("¼");
            }
            if (entity.ToString().CompareTo("frac12") == 0)
            {
                return ("½");
            }
            if (entity.ToString().CompareTo("frac34") == 0)
            {
                return ("¾");
            }
            if (entity.ToString().CompareTo("iquest") == 0)
            {
                return ("¿");
            }
            if (entity.ToString().CompareTo("times") == 0)
            {
                return ("×");
            }
            if (entity.ToString().CompareTo("divide") == 0)
            {
                return ("÷");
            }
            // Accented Latin letters by decimal number, from "#192" to "#255", without "#215" and
            // "#247". Each maps to the code point of the same number, so "#192" is 0xC0 (À) and
            // "#233" is 0xE9 (é).
            if (entity.ToString().CompareTo("#192") == 0)
            {
                return ("À");
            }
            if (entity.ToString().CompareTo("#193") == 0)
            {
                return ("Á");
            }
            if (entity.ToString().CompareTo("#194") == 0)
            {
                return ("Â");
            }
            if (entity.ToString().CompareTo("#195") == 0)
            {
                return ("Ã");
            }
            if (entity.ToString().CompareTo("#196") == 0)
            {
                return ("Ä");
            }
            if (entity.ToString().CompareTo("#197") == 0)
            {
                return ("Å");
            }
            if (entity.ToString().CompareTo("#198") == 0)
            {
                return ("Æ");
            }
            if (entity.ToString().CompareTo("#199") == 0)
            {
                return ("Ç");
            }
            if (entity.ToString().CompareTo("#200") == 0)
            {
                return ("È");
            }
            if (entity.ToString().CompareTo("#201") == 0)
            {
                return ("É");
            }
            if (entity.ToString().CompareTo("#202") == 0)
            {
                return ("Ê");
            }
            if (entity.ToString().CompareTo("#203") == 0)
            {
                return ("Ë");
            }
            if (entity.ToString().CompareTo("#204") == 0)
            {
                return ("Ì");
            }
            if (entity.ToString().CompareTo("#205") == 0)
            {
                return ("Í");
            }
            if (entity.ToString().CompareTo("#206") == 0)
            {
                return ("Î");
            }
            if (entity.ToString().CompareTo("#207") == 0)
            {
                return ("Ï");
            }
            if (entity.ToString().CompareTo("#208") == 0)
            {
                return ("Ð");
            }
            if (entity.ToString().CompareTo("#209") == 0)
            {
                return ("Ñ");
            }
            if (entity.ToString().CompareTo("#210") == 0)
            {
                return ("Ò");
            }
            if (entity.ToString().CompareTo("#211") == 0)
            {
                return ("Ó");
            }
            if (entity.ToString().CompareTo("#212") == 0)
            {
                return ("Ô");
            }
            if (entity.ToString().CompareTo("#213") == 0)
            {
                return ("Õ");
            }
            if (entity.ToString().CompareTo("#214") == 0)
            {
                return ("Ö");
            }
            // The letter run resumes at "#216" because "#215", the multiplication sign, was
            // answered earlier with the other symbols.
            if (entity.ToString().CompareTo("#216") == 0)
            {
                return ("Ø");
            }
            if (entity.ToString().CompareTo("#217") == 0)
            {
                return ("Ù");
            }
            if (entity.ToString().CompareTo("#218") == 0)
            {
                return ("Ú");
            }
            if (entity.ToString().CompareTo("#219") == 0)
            {
                return ("Û");
            }
            if (entity.ToString().CompareTo("#220") == 0)
            {
                return ("Ü");
            }
            if (entity.ToString().CompareTo("#221") == 0)
            {
                return ("Ý");
            }
            if (entity.ToString().CompareTo("#222") == 0)
            {
                return ("Þ");
            }
            // "#223" gives the lowercase sharp s, although by number it sits between the uppercase
            // and lowercase letters. Its named key "szlig" is placed the same way, between "THORN"
            // and "agrave".
            if (entity.ToString().CompareTo("#223") == 0)
            {
                return ("ß");
            }
            if (entity.ToString().CompareTo("#224") == 0)
            {
                return ("à");
            }
            if (entity.ToString().CompareTo("#225") == 0)
            {
                return ("á");
            }
            if (entity.ToString().CompareTo("#226") == 0)
            {
                return ("â");
            }
            if (entity.ToString().CompareTo("#227") == 0)
            {
                return ("ã");
            }
            if (entity.ToString().CompareTo("#228") == 0)
            {
                return ("ä");
            }
            if (entity.ToString().CompareTo("#229") == 0)
            {
                return ("å");
            }
            if (entity.ToString().CompareTo("#230") == 0)
            {
                return ("æ");
            }
            if (entity.ToString().CompareTo("#231") == 0)
            {
                return ("ç");
            }
            if (entity.ToString().CompareTo("#232") == 0)
            {
                return ("è");
            }
            if (entity.ToString().CompareTo("#233") == 0)
            {
                return ("é");
            }
            if (entity.ToString().CompareTo("#234") == 0)
            {
                return ("ê");
            }
            if (entity.ToString().CompareTo("#235") == 0)
            {
                return ("ë");
            }
            if (entity.ToString().CompareTo("#236") == 0)
            {
                return ("ì");
            }
            if (entity.ToString().CompareTo("#237") == 0)
            {
                return ("í");
            }
            if (entity.ToString().CompareTo("#238") == 0)
            {
                return ("î");
            }
            if (entity.ToString().CompareTo("#239") == 0)
            {
                return ("ï");
            }
            if (entity.ToString().CompareTo("#240") == 0)
            {
                return ("ð");
            }
            if (entity.ToString().CompareTo("#241") == 0)
            {
                return ("ñ");
            }
            if (entity.ToString().CompareTo("#242") == 0)
            {
                return ("ò");
            }
            if (entity.ToString().CompareTo("#243") == 0)
            {
                return ("ó");
            }
            if (entity.ToString().CompareTo("#244") == 0)
            {
                return ("ô");
            }
            if (entity.ToString().CompareTo("#245") == 0)
            {
                return ("õ");
            }
            if (entity.ToString().CompareTo("#246") == 0)
            {
                return ("ö");
            }
            // The lowercase run resumes at "#248" because "#247", the division sign, was answered
            // earlier with "#215".
            if (entity.ToString().CompareTo("#248") == 0)
            {
                return ("ø");
            }
            if (entity.ToString().CompareTo("#249") == 0)
            {
                return ("ù");
            }
            if (entity.ToString().CompareTo("#250") == 0)
            {
                return ("ú");
            }
            if (entity.ToString().CompareTo("#251") == 0)
            {
                return ("û");
            }
            if (entity.ToString().CompareTo("#252") == 0)
            {
                return ("ü");
            }
            if (entity.ToString().CompareTo("#253") == 0)
            {
                return ("ý");
            }
            if (entity.ToString().CompareTo("#254") == 0)
            {
                return ("þ");
            }
            // "#255" gives the lowercase y with diaeresis. Its uppercase form is outside Latin-1
            // and is keyed as "#376" and "Yuml" among the Latin Extended entries lower down.
            if (entity.ToString().CompareTo("#255") == 0)
            {
                return ("ÿ");
            }
            // The named letters start here. The case of the name decides the case of the result:
            // "Agrave" gives À and "agrave" gives à. A name in any other case, such as "AGRAVE",
            // matches nothing and ends as "_".
            if (entity.ToString().CompareTo("Agrave") == 0)
            {
                return ("À");
            }
            if (entity.ToString().CompareTo("Aacute") == 0)
            {
                return ("Á");
            }
            if (entity.ToString().CompareTo("Acirc") == 0)
            {
                return ("Â");
            }
            if (entity.ToString().CompareTo("Atilde") == 0)
            {
                return ("Ã");
            }
            if (entity.ToString().CompareTo("Auml") == 0)
            {
                return ("Ä");
            }
            if (entity.ToString().CompareTo("Aring") == 0)
            {
                return ("Å");
            }
            // "AElig" has two capitals and "aelig" none. A mixed form such as "Aelig" matches
            // neither key, is not numeric, and becomes "_".
            if (entity.ToString().CompareTo("AElig") == 0)
            {
                return ("Æ");
            }
            if (entity.ToString().CompareTo("Ccedil") == 0)
            {
                return ("Ç");
            }
            if (entity.ToString().CompareTo("Egrave") == 0)
            {
                return ("È");
            }
            if (entity.ToString().CompareTo("Eacute") == 0)
            {
                return ("É");
            }
            if (entity.ToString().CompareTo("Ecirc") == 0)
            {
                return ("Ê");
            }
            if (entity.ToString().CompareTo("Euml") == 0)
            {
                return ("Ë");
            }
            if (entity.ToString().CompareTo("Igrave") == 0)
            {
                return ("Ì");
            }
            if (entity.ToString().CompareTo("Iacute") == 0)
            {
                return ("Í");
            }
            if (entity.ToString().CompareTo("Icirc") == 0)
            {
                return ("Î");
            }
            if (entity.ToString().CompareTo("Iuml") == 0)
            {
                return ("Ï");
            }
            // "ETH" and "THORN" are keyed in full capitals, while "eth" and "thorn" further down
            // give the lowercase letters. "Eth" or "Thorn" match neither form and end as "_".
            if (entity.ToString().CompareTo("ETH") == 0)
            {
                return ("Ð");
            }
            if (entity.ToString().CompareTo("Ntilde") == 0)
            {
                return ("Ñ");
            }
            if (entity.ToString().CompareTo("Ograve") == 0)
            {
                return ("Ò");
            }
            if (entity.ToString().CompareTo("Oacute") == 0)
            {
                return ("Ó");
            }
            if (entity.ToString().CompareTo("Ocirc") == 0)
            {
                return ("Ô");
            }
            if (entity.ToString().CompareTo("Otilde") == 0)
            {
                return ("Õ");
            }
            if (entity.ToString().CompareTo("Ouml") == 0)
            {
                return ("Ö");
            }
            if (entity.ToString().CompareTo("Oslash") == 0)
            {
                return ("Ø");
            }
            if (entity.ToString().CompareTo("Ugrave") == 0)
            {
                return ("Ù");
            }
            if (entity.ToString().CompareTo("Uacute") == 0)
            {
                return ("Ú");
            }
            if (entity.ToString().CompareTo("Ucirc") == 0)
            {
                return ("Û");
            }
            if (entity.ToString().CompareTo("Uuml") == 0)
            {
                return ("Ü");
            }
            if (entity.ToString().CompareTo("Yacute") == 0)
            {
                return ("Ý");
            }
            if (entity.ToString().CompareTo("THORN") == 0)
            {
                return ("Þ");
            }
            if (entity.ToString().CompareTo("szlig") == 0)
            {
                return ("ß");
            }
            // The lowercase named letters mirror the uppercase block above entry for entry, from
            // "agrave" to "yuml". Each one returns the same string as its numeric key from "#224"
            // to "#255".
            if (entity.ToString().CompareTo("agrave") == 0)
            {
                return ("à");
            }
            if (entity.ToString().CompareTo("aacute") == 0)
            {
                return ("á");
            }
            if (entity.ToString().CompareTo("acirc") == 0)
            {
                return ("â");
            }
            if (entity.ToString().CompareTo("atilde") == 0)
            {
                return ("ã");
            }
            if (entity.ToString().CompareTo("auml") == 0)
            {
                return ("ä");
            }
            if (entity.ToString().CompareTo("aring") == 0)
            {
                return ("å");
            }
            if (entity.ToString().CompareTo("aelig") == 0)
            {
                return ("æ");
            }
            if (entity.ToString().CompareTo("ccedil") == 0)
            {
                return ("ç");
            }
            if (entity.ToString().CompareTo("egrave") == 0)
            {
                return ("è");
            }
            if (entity.ToString().CompareTo("eacute") == 0)
            {
                return ("é");
            }
            if (entity.ToString().CompareTo("ecirc") == 0)
            {
                return ("ê");
            }
            if (entity.ToString().CompareTo("euml") == 0)
            {
                return ("ë");
            }
            if (entity.ToString().CompareTo("igrave") == 0)
            {
                return ("ì");
            }
            if (entity.ToString().CompareTo("iacute") == 0)
            {
                return ("í");
            }
            if (entity.ToString().CompareTo("icirc") == 0)
            {
                return ("î");
            }
            if (entity.ToString().CompareTo("iuml") == 0)
            {
                return ("ï");
            }
            if (entity.ToString().CompareTo("eth") == 0)
            {
                return ("ð");
            }
            if (entity.ToString().CompareTo("ntilde") == 0)
            {
                return ("ñ");
            }
            if (entity.ToString().CompareTo("ograve") == 0)
            {
                return ("ò");
            }
            if (entity.ToString().CompareTo("oacute") == 0)
            {
                return ("ó");
            }
            if (entity.ToString().CompareTo("ocirc") == 0)
            {
                return ("ô");
            }
            if (entity.ToString().CompareTo("otilde") == 0)
            {
                return ("õ");
            }
            if (entity.ToString().CompareTo("ouml") == 0)
            {
                return ("ö");
            }
            if (entity.ToString().CompareTo("oslash") == 0)
            {
                return ("ø");
            }
            if (entity.ToString().CompareTo("ugrave") == 0)
            {
                return ("ù");
            }
            if (entity.ToString().CompareTo("uacute") == 0)
            {
                return ("ú");
            }
            if (entity.ToString().CompareTo("ucirc") == 0)
            {
                return ("û");
            }
            if (entity.ToString().CompareTo("uuml") == 0)
            {
                return ("ü");
            }
            if (entity.ToString().CompareTo("yacute") == 0)
            {
                return ("ý");
            }
            if (entity.ToString().CompareTo("thorn") == 0)
            {
                return ("þ");
            }
            if (entity.ToString().CompareTo("yuml") == 0)
            {
                return ("ÿ");
            }
            // Mathematical operators by decimal number, from "#8704" to "#8901". "#8704" is
            // 0x2200, the first code point of that Unicode block, and "#8901" is 0x22C5, the dot
            // operator.
            if (entity.ToString().CompareTo("#8704") == 0)
            {
                return ("∀");
            }
            if (entity.ToString().CompareTo("#8706") == 0)
            {
                return ("∂");
            }
            if (entity.ToString().CompareTo("#8707") == 0)
            {
                return ("∃");
            }
            if (entity.ToString().CompareTo("#8709") == 0)
            {
                return ("∅");
            }
            if (entity.ToString().CompareTo("#8711") == 0)
            {
                return ("∇");
            }
            if (entity.ToString().CompareTo("#8712") == 0)
            {
                return ("∈");
            }
            if (entity.ToString().CompareTo("#8713") == 0)
            {
                return ("∉");
            }
            if (entity.ToString().CompareTo("#8715") == 0)
            {
                return ("∋");
            }
            if (entity.ToString().CompareTo("#8719") == 0)
            {
                return ("∏");
            }
            if (entity.ToString().CompareTo("#8721") == 0)
            {
                return ("∑");
            }
            // "#8722" is 0x2212, the minus sign, not the ASCII hyphen-minus. A caller that
            // compares the result with "-" will find them unequal.
            if (entity.ToString().CompareTo("#8722") == 0)
            {
                return ("−");
            }
            if (entity.ToString().CompareTo("#8727") == 0)
            {
                return ("∗");
            }
            if (entity.ToString().CompareTo("#8730") == 0)
            {
                return ("√");
            }
            if (entity.ToString().CompareTo("#8733") == 0)
            {
                return ("∝");
            }
            if (entity.ToString().CompareTo("#8734") == 0)
            {
                return ("∞");
            }
            if (entity.ToString().CompareTo("#8736") == 0)
            {
                return ("∠");
            }
            if (entity.ToString().CompareTo("#8743") == 0)
            {
                return ("∧");
            }
            if (entity.ToString().CompareTo("#8744") == 0)
            {
                return ("∨");
            }
            if (entity.ToString().CompareTo("#8745") == 0)
            {
                return ("∩");
            }
            if (entity.ToString().CompareTo("#8746") == 0)
            {
                return ("∪");
            }
            if (entity.ToString().CompareTo("#8747") == 0)
            {
                return ("∫");
            }
            if (entity.ToString().CompareTo("#8756") == 0)
            {
                return ("∴");
            }
            if (entity.ToString().CompareTo("#8764") == 0)
            {
                return ("∼");
            }
            if (entity.ToString().CompareTo("#8773") == 0)
            {
                return ("≅");
            }
            if (entity.ToString().CompareTo("#8776") == 0)
            {
                return ("≈");
            }
            if (entity.ToString().CompareTo("#8800") == 0)
            {
                return ("≠");
            }
            if (entity.ToString().CompareTo("#8801") == 0)
            {
                return ("≡");
            }
            if (entity.ToString().CompareTo("#8804") == 0)
            {
                return ("≤");
            }
            if (entity.ToString().CompareTo("#8805") == 0)
            {
                return ("≥");
            }
            if (entity.ToString().CompareTo("#8834") == 0)
            {
                return ("⊂");
            }
            if (entity.ToString().CompareTo("#8835") == 0)
            {
                return ("⊃");
            }
            if (entity.ToString().CompareTo("#8836") == 0)
            {
                return ("⊄");
            }
            if (entity.ToString().CompareTo("#8838") == 0)
            {
                return ("⊆");
            }
            if (entity.ToString().CompareTo("#8839") == 0)
            {
                return ("⊇");
            }
            if (entity.ToString().CompareTo("#8853") == 0)
            {
                return ("⊕");
            }
            if (entity.ToString().CompareTo("#8855") == 0)
            {
                return ("⊗");
            }
            if (entity.ToString().CompareTo("#8869") == 0)
            {
                return ("⊥");
            }
            if (entity.ToString().CompareTo("#8901") == 0)
            {
                return ("⋅");
            }
            // The named forms of the math operators follow in the same order as the numeric ones,
            // "forall" to "sdot", and return the same strings.
            if (entity.ToString().CompareTo("forall") == 0)
            {
                return ("∀");
            }
            if (entity.ToString().CompareTo("part") == 0)
            {
                return ("∂");
            }
            if (entity.ToString().CompareTo("exists") == 0)
            {
                return ("∃");
            }
            if (entity.ToString().CompareTo("empty") == 0)
            {
                return ("∅");
            }
            if (entity.ToString().CompareTo("nabla") == 0)
            {
                return ("∇");
            }
            if (entity.ToString().CompareTo("isin") == 0)
            {
                return ("∈");
            }
            if (entity.ToString().CompareTo("notin") == 0)
            {
                return ("∉");
            }
            // Very short keys such as "ni", "or", "ne", "le", "ge" and "and" only match those
            // exact texts. A longer name that begins with them, such as "nsub", reaches its own
            // key or falls through to "_".
            if (entity.ToString().CompareTo("ni") == 0)
            {
                return ("∋");
            }
            if (entity.ToString().CompareTo("prod") == 0)
            {
                return ("∏");
            }
            if (entity.ToString().CompareTo("sum") == 0)
            {
                return ("∑");
            }
            if (entity.ToString().CompareTo("minus") == 0)
            {
                return ("−");
            }
            if (entity.ToString().CompareTo("lowast") == 0)
            {
                return ("∗");
            }
            if (entity.ToString().CompareTo("radic") == 0)
            {
                return ("√");
            }
            if (entity.ToString().CompareTo("prop") == 0)
            {
                return ("∝");
            }
            if (entity.ToString().CompareTo("infin") == 0)
            {
                return ("∞");
            }
            if (entity.ToString().CompareTo("ang") == 0)
            {
                return ("∠");
            }
            if (entity.ToString().CompareTo("and") == 0)
            {
                return ("∧");
            }
            if (entity.ToString().CompareTo("or") == 0)
            {
                return ("∨");
            }
            if (entity.ToString().CompareTo("cap") == 0)
            {
                return ("∩");
            }
            if (entity.ToString().CompareTo("cup") == 0)
            {
                return ("∪");
            }
            // "int" gives the integral sign. A bare number with no "#", such as "8747", matches no
            // key and, because only text starting with "#" is parsed, comes back as "_".
            if (entity.ToString().CompareTo("int") == 0)
            {
                return ("∫");
            }
            if (entity.ToString().CompareTo("there4") == 0)
            {
                return ("∴");
            }
            if (entity.ToString().CompareTo("sim") == 0)
            {
                return ("∼");
            }
            if (entity.ToString().CompareTo("cong") == 0)
            {
                return ("≅");
            }
            if (entity.ToString().CompareTo("asymp") == 0)
            {
                return ("≈");
            }
            if (entity.ToString().CompareTo("ne") == 0)
            {
                return ("≠");
            }
            if (entity.ToString().CompareTo("equiv") == 0)
            {
                return ("≡");
            }
            if (entity.ToString().CompareTo("le") == 0)
            {
                return ("≤");
            }
            if (entity.ToString().CompareTo("ge") == 0)
            {
                return ("≥");
            }
            if (entity.ToString().CompareTo("sub") == 0)
            {
                return ("⊂");
            }
            // "sup" gives the superset sign, while "sup1", "sup2" and "sup3" earlier give
            // superscript digits, and "supe" next gives the superset-or-equal sign.
            if (entity.ToString().CompareTo("sup") == 0)
            {
                return ("⊃");
            }
            if (entity.ToString().CompareTo("nsub") == 0)
            {
                return ("⊄");
            }
            if (entity.ToString().CompareTo("sube") == 0)
            {
                return ("⊆");
            }
            if (entity.ToString().CompareTo("supe") == 0)
            {
                return ("⊇");
            }
            if (entity.ToString().CompareTo("oplus") == 0)
            {
                return ("⊕");
            }
            if (entity.ToString().CompareTo("otimes") == 0)
            {
                return ("⊗");
            }
            if (entity.ToString().CompareTo("perp") == 0)
            {
                return ("⊥");
            }
            if (entity.ToString().CompareTo("sdot") == 0)
            {
                return ("⋅");
            }
            // Greek capitals by decimal number, "#913" (0x391) to "#937". "#930" is absent because
            // no capital final sigma exists at 0x3A2. So "#930" falls to the decimal parse at the
            // end, which returns that one character instead of "_".
            if (entity.ToString().CompareTo("#913") == 0)
            {
                return ("Α");
            }
            if (entity.ToString().CompareTo("#914") == 0)
            {
                return ("Β");
            }
            if (entity.ToString().CompareTo("#915") == 0)
            {
                return ("Γ");
            }
            if (entity.ToString().CompareTo("#916") == 0)
            {
                return ("Δ");
            }
            if (entity.ToString().CompareTo("#917") == 0)
            {
                return ("Ε");
            }
            if (entity.ToString().CompareTo("#918") == 0)
            {
                return ("Ζ");
            }
            if (entity.ToString().CompareTo("#919") == 0)
            {
                return ("Η");
            }
            if (entity.ToString().CompareTo("#920") == 0)
            {
                return ("Θ");
            }
            if (entity.ToString().CompareTo("#921") == 0)
            {
                return ("Ι");
            }
            if (entity.ToString().CompareTo("#922") == 0)
            {
                return ("Κ");
            }
            if (entity.ToString().CompareTo("#923") == 0)
            {
                return ("Λ");
            }
            if (entity.ToString().CompareTo("#924") == 0)
            {
                return ("Μ");
            }
            if (entity.ToString().CompareTo("#925") == 0)
            {
                return ("Ν");
            }
            if (entity.ToString().CompareTo("#926") == 0)
            {
                return ("Ξ");
            }
            if (entity.ToString().CompareTo("#927") == 0)
            {
                return ("Ο");
            }
            if (entity.ToString().CompareTo("#928") == 0)
            {
                return ("Π");
            }
            if (entity.ToString().CompareTo("#929") == 0)
            {
                return ("Ρ");
            }
            // The capitals resume at "#931", the capital sigma, after the gap at "#930".
            if (entity.ToString().CompareTo("#931") == 0)
            {
                return ("Σ");
            }
            if (entity.ToString().CompareTo("#932") == 0)
            {
                return ("Τ");
            }
            if (entity.ToString().CompareTo("#933") == 0)
            {
                return ("Υ");
            }
            if (entity.ToString().CompareTo("#934") == 0)
            {
                return ("Φ");
            }
            if (entity.ToString().CompareTo("#935") == 0)
            {
                return ("Χ");
            }
            if (entity.ToString().CompareTo("#936") == 0)
            {
                return ("Ψ");
            }
            if (entity.ToString().CompareTo("#937") == 0)
            {
                return ("Ω");
            }
            // Greek lowercase by decimal number, "#945" to "#969". "#962" (0x3C2) is the final
            // sigma, used at the end of a word, and "#963" the ordinary sigma.
            if (entity.ToString().CompareTo("#945") == 0)
            {
                return ("α");
            }
            if (entity.ToString().CompareTo("#946") == 0)
            {
                return ("β");
            }
            if (entity.ToString().CompareTo("#947") == 0)
            {
                return ("γ");
            }
            if (entity.ToString().CompareTo("#948") == 0)
            {
                return ("δ");
            }
            if (entity.ToString().CompareTo("#949") == 0)
            {
                return ("ε");
            }
            if (entity.ToString().CompareTo("#950") == 0)
            {
                return ("ζ");
            }
            if (entity.ToString().CompareTo("#951") == 0)
            {
                return ("η");
            }
            if (entity.ToString().CompareTo("#952") == 0)
            {
                return ("θ");
            }
            if (entity.ToString().CompareTo("#953") == 0)
            {
                return ("ι");
            }
            if (entity.ToString().CompareTo("#954") == 0)
            {
                return ("κ");
            }
            if (entity.ToString().CompareTo("#955") == 0)
            {
                return ("λ");
            }
            if (entity.ToString().CompareTo("#956") == 0)
            {
                return ("μ");
            }
            if (entity.ToString().CompareTo("#957") == 0)
            {
                return ("ν");
            }
            if (entity.ToString().CompareTo("#958") == 0)
            {
                return ("ξ");
            }
            if (entity.ToString().CompareTo("#959") == 0)
            {
                return ("ο");
            }
            if (entity.ToString().CompareTo("#960") == 0)
            {
                return ("π");
            }
            if (entity.ToString().CompareTo("#961") == 0)
            {
                return ("ρ");
            }
            if (entity.ToString().CompareTo("#962") == 0)
            {
                return ("ς");
            }
            if (entity.ToString().CompareTo("#963") == 0)
            {
                return ("σ");
            }
            if (entity.ToString().CompareTo("#964") == 0)
            {
                return ("τ");
            }
            if (entity.ToString().CompareTo("#965") == 0)
            {
                return ("υ");
            }
            if (entity.ToString().CompareTo("#966") == 0)
            {
                return ("φ");
            }
            if (entity.ToString().CompareTo("#967") == 0)
            {
                return ("χ");
            }
            if (entity.ToString().CompareTo("#968") == 0)
            {
                return ("ψ");
            }
            if (entity.ToString().CompareTo("#969") == 0)
            {
                return ("ω");
            }
            // "#977", "#978" and "#982" give the variant forms of theta, upsilon and pi, which are
            // separate characters from "#952", "#933" and "#960".
            if (entity.ToString().CompareTo("#977") == 0)
            {
                return ("ϑ");
            }
            if (entity.ToString().CompareTo("#978") == 0)
            {
                return ("ϒ");
            }
            if (entity.ToString().CompareTo("#982") == 0)
            {
                return ("ϖ");
            }
            // The named Greek capitals, "Alpha" to "Omega", return the same strings as "#913" to
            // "#937". Capital alpha looks like a Latin A but is 0x391, so searching the text for
            // "A" will not find it.
            if (entity.ToString().CompareTo("Alpha") == 0)
            {
                return ("Α");
            }
            if (entity.ToString().CompareTo("Beta") == 0)
            {
                return ("Β");
            }
            if (entity.ToString().CompareTo("Gamma") == 0)
            {
                return ("Γ");
            }
            if (entity.ToString().CompareTo("Delta") == 0)
            {
                return ("Δ");
            }
            if (entity.ToString().CompareTo("Epsilon") == 0)
            {
                return ("Ε");
            }
            if (entity.ToString().CompareTo("Zeta") == 0)
            {
                return ("Ζ");
            }
            if (entity.ToString().CompareTo("Eta") == 0)
            {
                return ("Η");
            }
            if (entity.ToString().CompareTo("Theta") == 0)
            {
                return ("Θ");
            }
            if (entity.ToString().CompareTo("Iota") == 0)
            {
                return ("Ι");
            }
            if (entity.ToString().CompareTo("Kappa") == 0)
            {
                return ("Κ");
            }
            if (entity.ToString().CompareTo("Lambda") == 0)
            {
                return ("Λ");
            }
            if (entity.ToString().CompareTo("Mu") == 0)
            {
                return ("Μ");
            }
            if (entity.ToString().CompareTo("Nu") == 0)
            {
                return ("Ν");
            }
            if (entity.ToString().CompareTo("Xi") == 0)
            {
                return ("Ξ");
            }
            if (entity.ToString().CompareTo("Omicron") == 0)
            {
                return ("Ο");
            }
            if (entity.ToString().CompareTo("Pi") == 0)
            {
                return ("Π");
            }
            if (entity.ToString().CompareTo("Rho") == 0)
            {
                return ("Ρ");
            }
            if (entity.ToString().CompareTo("Sigma") == 0)
            {
                return ("Σ");
            }
            if (entity.ToString().CompareTo("Tau") == 0)
            {
                return ("Τ");
            }
            if (entity.ToString().CompareTo("Upsilon") == 0)
            {
                return ("Υ");
            }
            if (entity.ToString().CompareTo("Phi") == 0)
            {
                return ("Φ");
            }
            if (entity.ToString().CompareTo("Chi") == 0)
            {
                return ("Χ");
            }
            if (entity.ToString().CompareTo("Psi") == 0)
            {
                return ("Ψ");
            }
            if (entity.ToString().CompareTo("Omega") == 0)
            {
                return ("Ω");
            }
            // The lowercase Greek names differ from the capitals only in the first letter. So
            // "Delta" gives the capital and "delta" the small letter, and "DELTA" matches neither
            // and becomes "_".
            if (entity.ToString().CompareTo("alpha") == 0)
            {
                return ("α");
            }
            if (entity.ToString().CompareTo("beta") == 0)
            {
                return ("β");
            }
            if (entity.ToString().CompareTo("gamma") == 0)
            {
                return ("γ");
            }
            if (entity.ToString().CompareTo("delta") == 0)
            {
                return ("δ");
            }
            if (entity.ToString().CompareTo("epsilon") == 0)
            {
                return ("ε");
            }
            if (entity.ToString().CompareTo("zeta") == 0)
            {
                return ("ζ");
            }
            if (entity.ToString().CompareTo("eta") == 0)
            {
                return ("η");
            }
            if (entity.ToString().CompareTo("theta") == 0)
            {
                return ("θ");
            }
            if (entity.ToString().CompareTo("iota") == 0)
            {
                return ("ι");
            }
            if (entity.ToString().CompareTo("kappa") == 0)
            {
                return ("κ");
            }
            if (entity.ToString().CompareTo("lambda") == 0)
            {
                return ("λ");
            }
            if (entity.ToString().CompareTo("mu") == 0)
            {
                return ("μ");
            }
            if (entity.ToString().CompareTo("nu") == 0)
            {
                return ("ν");
            }
            if (entity.ToString().CompareTo("xi") == 0)
            {
                return ("ξ");
            }
            if (entity.ToString().CompareTo("omicron") == 0)
            {
                return ("ο");
            }
            if (entity.ToString().CompareTo("pi") == 0)
            {
                return ("π");
            }
            if (entity.ToString().CompareTo("rho") == 0)
            {
                return ("ρ");
            }
            // "sigmaf" is tested before "sigma". Since each comparison is exact, "sigma" would not
            // catch "sigmaf" even if the order were swapped.
            if (entity.ToString().CompareTo("sigmaf") == 0)
            {
                return ("ς");
            }
            if (entity.ToString().CompareTo("sigma") == 0)
            {
                return ("σ");
            }
            if (entity.ToString().CompareTo("tau") == 0)
            {
                return ("τ");
            }
            if (entity.ToString().CompareTo("upsilon") == 0)
            {
                return ("υ");
            }
            if (entity.ToString().CompareTo("phi") == 0)
            {
                return ("φ");
            }
            if (entity.ToString().CompareTo("chi") == 0)
            {
                return ("χ");
            }
            if (entity.ToString().CompareTo("psi") == 0)
            {
                return ("ψ");
            }
            if (entity.ToString().CompareTo("omega") == 0)
            {
                return ("ω");
            }
            // "thetasym", "upsih" and "piv" are the named forms of "#977", "#978" and "#982"
            // above.
            if (entity.ToString().CompareTo("thetasym") == 0)
            {
                return ("ϑ");
            }
            if (entity.ToString().CompareTo("upsih") == 0)
            {
                return ("ϒ");
            }
            if (entity.ToString().CompareTo("piv") == 0)
            {
                return ("ϖ");
            }
            // Latin Extended letters and spacing modifiers by number. "#338" is 0x152 (Œ) and
            // "#376" is 0x178, the capital Y with diaeresis that Latin-1 lacks.
            if (entity.ToString().CompareTo("#338") == 0)
            {
                return ("Œ");
            }
            if (entity.ToString().CompareTo("#339") == 0)
            {
                return ("œ");
            }
            if (entity.ToString().CompareTo("#352") == 0)
            {
                return ("Š");
            }
            if (entity.ToString().CompareTo("#353") == 0)
            {
                return ("š");
            }
            if (entity.ToString().CompareTo("#376") == 0)
            {
                return ("Ÿ");
            }
            if (entity.ToString().CompareTo("#402") == 0)
            {
                return ("ƒ");
            }
            // "#710" and "#732" give the spacing circumflex and small tilde from the modifier
            // block. These are different characters from the ASCII caret and tilde.
            if (entity.ToString().CompareTo("#710") == 0)
            {
                return ("ˆ");
            }
            if (entity.ToString().CompareTo("#732") == 0)
            {
                return ("˜");
            }
            if (entity.ToString().CompareTo("#8194") == 0)
            {
                return ("\u2002");
            }
            if (entity.ToString().CompareTo("#8195") == 0)
            {
                return ("\u2003");
            }
            if (entity.ToString().CompareTo("#8201") == 0)
            {
                return ("\u2009");
            }
            // The zero-width non-joiner and joiner and the left-to-right and right-to-left marks
            // each return one invisible character. The result has Length 1 although nothing shows
            // when it is drawn.
            if (entity.ToString().CompareTo("#8204") == 0)
            {
                return ("\u200C");
            }
            if (entity.ToString().CompareTo("#8205") == 0)
            {
                return ("\u200D");
            }
            if (entity.ToString().CompareTo("#8206") == 0)
            {
                return ("\u200E");
            }
            if (entity.ToString().CompareTo("#8207") == 0)
            {
                return ("\u200F");
            }
            // "#8249" and "#8250" give the single angle quotation marks. Their named twins are
            // "lsaquo" and "rsaquo", lower in the chain.
            if (entity.ToString().CompareTo("#8249") == 0)
            {
                return ("‹");
            }
            if (entity.ToString().CompareTo("#8250") == 0)
            {
                return ("›");
            }
            if (entity.ToString().CompareTo("#8254") == 0)
            {
                return ("‾");
            }
            // "#8364" is 0x20AC and returns the same euro sign as the named "euro" near the top.
            if (entity.ToString().CompareTo("#8364") == 0)
            {
                return ("€");
            }
            if (entity.ToString().CompareTo("#8482") == 0)
            {
                return ("™");
            }
            // Arrows by number, "#8592" (0x2190) to "#8596", then "#8629" for the carriage-return
            // arrow. The named forms "larr" to "crarr" follow later.
            if (entity.ToString().CompareTo("#8592") == 0)
            {
                return ("←");
            }
            if (entity.ToString().CompareTo("#8593") == 0)
            {
                return ("↑");
            }
            if (entity.ToString().CompareTo("#8594") == 0)
            {
                return ("→");
            }
            if (entity.ToString().CompareTo("#8595") == 0)
            {
                return ("↓");
            }
            if (entity.ToString().CompareTo("#8596") == 0)
            {
                return ("↔");
            }
            if (entity.ToString().CompareTo("#8629") == 0)
            {
                return ("↵");
            }
            // The ceiling and floor brackets, from "#8968" (0x2308) to "#8971", in left and right
            // pairs.
            if (entity.ToString().CompareTo("#8968") == 0)
            {
                return ("⌈");
            }
            if (entity.ToString().CompareTo("#8969") == 0)
            {
                return ("⌉");
            }
            if (entity.ToString().CompareTo("#8970") == 0)
            {
                return ("⌊");
            }
            if (entity.ToString().CompareTo("#8971") == 0)
            {
                return ("⌋");
            }
            // "#9674" gives the lozenge, and "#9824" (0x2660) to "#9830" give the four card suits.
            // Their numbers are not consecutive, so a missing suit key would not be caught by a
            // range check.
            if (entity.ToString().CompareTo("#9674") == 0)
            {
                return ("◊");
            }
            if (entity.ToString().CompareTo("#9824") == 0)
            {
                return ("♠");
            }
            if (entity.ToString().CompareTo("#9827") == 0)
            {
                return ("♣");
            }
            if (entity.ToString().CompareTo("#9829") == 0)
            {
                return ("♥");
            }
            if (entity.ToString().CompareTo("#9830") == 0)
            {
                return ("♦");
            }
            // The named forms of the Latin Extended entries. "Yuml" is keyed here with a capital,
            // separate from the lowercase "yuml" among the Latin-1 letters.
            if (entity.ToString().CompareTo("OElig") == 0)
            {
                return ("Œ");
            }
            if (entity.ToString().CompareTo("oelig") == 0)
            {
                return ("œ");
            }
            if (entity.ToString().CompareTo("Scaron") == 0)
            {
                return ("Š");
            }
            if (entity.ToString().CompareTo("scaron") == 0)
            {
                return ("š");
            }
            if (entity.ToString().CompareTo("Yuml") == 0)
            {
                return ("Ÿ");
            }
            if (entity.ToString().CompareTo("fnof") == 0)
            {
                return ("ƒ");
            }
            if (entity.ToString().CompareTo("circ") == 0)
            {
                return ("ˆ");
            }
            if (entity.ToString().CompareTo("tilde") == 0)
            {
                return ("˜");
            }
            if (entity.ToString().CompareTo("ensp") == 0)
            {
                return ("\u2002");
            }
            if (entity.ToString().CompareTo("emsp") == 0)
            {
                return ("\u2003");
            }
            if (entity.ToString().CompareTo("thinsp") == 0)
            {
                return ("\u2009");
            }
            if (entity.ToString().CompareTo("zwnj") == 0)
            {
                return ("\u200C");
            }
            if (entity.ToString().CompareTo("zwj") == 0)
            {
                return ("\u200D");
            }
            if (entity.ToString().CompareTo("lrm") == 0)
            {
                return ("\u200E");
            }
            if (entity.ToString().CompareTo("rlm") == 0)
            {
                return ("\u200F");
            }
            // The named dashes and quotes pair with "#8211" to "#8222" near the top of the chain
            // and return the same strings.
            if (entity.ToString().CompareTo("ndash") == 0)
            {
                return ("–");
            }
            if (entity.ToString().CompareTo("mdash") == 0)
            {
                return ("—");
            }
            if (entity.ToString().CompareTo("lsquo") == 0)
            {
                return ("‘");
            }
            if (entity.ToString().CompareTo("rsquo") == 0)
            {
                return ("’");
            }
            if (entity.ToString().CompareTo("sbquo") == 0)
            {
                return ("‚");
            }
            if (entity.ToString().CompareTo("ldquo") == 0)
            {
                return ("“");
            }
            if (entity.ToString().CompareTo("rdquo") == 0)
            {
                return ("”");
            }
            if (entity.ToString().CompareTo("bdquo") == 0)
            {
                return ("„");
            }
            // "dagger" and "Dagger" differ only in case and give the single and double dagger,
            // which the case-sensitive comparison keeps apart.
            if (entity.ToString().CompareTo("dagger") == 0)
            {
                return ("†");
            }
            if (entity.ToString().CompareTo("Dagger") == 0)
            {
                return ("‡");
            }
            if (entity.ToString().CompareTo("bull") == 0)
            {
                return ("•");
            }
            if (entity.ToString().CompareTo("hellip") == 0)
            {
                return ("…");
            }
            if (entity.ToString().CompareTo("permil") == 0)
            {
                return ("‰");
            }
            if (entity.ToString().CompareTo("prime") == 0)
            {
                return ("′");
            }
            if (entity.ToString().CompareTo("Prime") == 0)
            {
                return ("″");
            }
            if (entity.ToString().CompareTo("lsaquo") == 0)
            {
                return ("‹");
            }
            if (entity.ToString().CompareTo("rsaquo") == 0)
            {
                return ("›");
            }
            if (entity.ToString().CompareTo("oline") == 0)
            {
                return ("‾");
            }
            if (entity.ToString().CompareTo("trade") == 0)
            {
                return ("™");
            }
            // The named arrows mirror "#8592" to "#8629". "crarr" is the carriage-return arrow.
            if (entity.ToString().CompareTo("larr") == 0)
            {
                return ("←");
            }
            if (entity.ToString().CompareTo("uarr") == 0)
            {
                return ("↑");
            }
            if (entity.ToString().CompareTo("rarr") == 0)
            {
                return ("→");
            }
            if (entity.ToString().CompareTo("darr") == 0)
            {
                return ("↓");
            }
            if (entity.ToString().CompareTo("harr") == 0)
            {
                return ("↔");
            }
            if (entity.ToString().CompareTo("crarr") == 0)
            {
                return ("↵");
            }
            if (entity.ToString().CompareTo("lceil") == 0)
            {
                return ("⌈");
            }
            if (entity.ToString().CompareTo("rceil") == 0)
            {
                return ("⌉");
            }
            if (entity.ToString().CompareTo("lfloor") == 0)
            {
                return ("⌊");
            }
            if (entity.ToString().CompareTo("rfloor") == 0)
            {
                return ("⌋");
            }
            if (entity.ToString().CompareTo("loz") == 0)
            {
                return ("◊");
            }
            if (entity.ToString().CompareTo("spades") == 0)
            {
                return ("♠");
            }
            if (entity.ToString().CompareTo("clubs") == 0)
            {
                return ("♣");
            }
            if (entity.ToString().CompareTo("hearts") == 0)
            {
                return ("♥");
            }
            // "diams" is the last table key. Text that matched nothing up to here either is parsed
            // as a number below or becomes "_".
            if (entity.ToString().CompareTo("diams") == 0)
            {
                return ("♦");
            }

            // Fallback for anything not in the table. The reference is parsed as a number and
            // turned into its character, a surrogate pair above U+FFFF. Any name not in the table
            // ends up as an underscore.
            string retString;
            // The "#x" test must come before the plain "#" test, because "#x41" also starts with
            // "#". The decimal branch would then try to parse "x41", fail, and give "_". An
            // uppercase X is recognised too, so "#X41" also gives "A".
            if (entity.ToString().StartsWith("#x", StringComparison.OrdinalIgnoreCase))
            {
                // The surrogate range 0xD800 to 0xDFFF is refused by ConvertFromUtf32, so "#xD800"
                // also gives "_". "#xFFFFFFFF" does not overflow: eight hex digits are read as -1,
                // which is then refused. A value above 0xFFFF comes back as two chars, so callers
                // cannot count on Length 1.
                try
                {
                    // Skips the two-character "#x" prefix and reads the rest as hexadecimal. For
                    // example "#x41" is 0x41 = 65, which gives "A", and "#x2014" gives the em
                    // dash. HexNumber accepts no "0x" prefix and no sign. 0x1F600 gives the
                    // surrogate pair of that emoji.
                    retString = char.ConvertFromUtf32(int.Parse(entity.ToString().Substring(2), System.Globalization.NumberStyles.HexNumber));
                }
                catch (Exception)
                {
                    // Catches both the FormatException from an empty or non-hex remainder (such as
                    // "#x" alone or "#xZZ"), the OverflowException from more than eight hex
                    // digits and the ArgumentOutOfRangeException for a value that is no code point.
                    // Either way the result is an underscore, not an exception for the caller.
                    retString = "_";
                }

            }
            else if (entity.ToString().StartsWith("#"))
            {
                // Leading zeros are accepted. So "#039", which the table misses because it holds
                // only "#39", is parsed to 39 and gives the apostrophe. "#0" gives the one-char
                // string holding U+0000, not "_". "#55296" is 0xD800, a surrogate, and gives "_".
                try
                {
                    // Skips the "#" and reads the rest as decimal. For example "#65" gives "A",
                    // and "#8212", though already in the table, would also give the em dash here.
                    // NumberStyles.Number also accepts surrounding whitespace, a leading or
                    // trailing sign, group separators and a decimal point whose digits after it
                    // are zero. All of these follow the current culture, so "#1,000" is read as
                    // 1000 where a comma is the group separator. 128512 (0x1F600) gives the
                    // surrogate pair of that emoji.
                    retString = char.ConvertFromUtf32(int.Parse(entity.ToString().Substring(1), System.Globalization.NumberStyles.Number));
                }
                catch (Exception)
                {
                    // Catches a non-numeric remainder, an empty one ("#" alone), a fractional
                    // value such as "#65.5", and values beyond the int range or that are no code
                    // point. All of these become "_".
                    retString = "_";
                }

            }
            else
            {
                // Text that is not a key and does not start with "#" returns here without any
                // parse. Examples are an unknown name such as "nsup", a wrong case such as "Euro",
                // an empty builder, or a reference still wrapped in its ampersand and semicolon.
                return ("_");
            }
            // Both numeric branches reach this return with retString set, either to the converted
            // character or characters or to "_" from their catch. C# requires the variable to be
            // assigned on every path before it is read.
            return (retString);

        }

    }
}
