using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Storage;
using System.IO;

namespace Freda_Maui.Model
{
    /// <summary>
    /// For breaking words into syllables, and/or breaking syllables with hyphens, based on word syllable break rules as found in - though uncommmented - in Knuth's TEX source code.
    /// https://github.com/hyphenation/tex-hyphen/blob/master/hyph-utf8/tex/generic/hyph-utf8/patterns/txt/hyph-en-us.pat.txt.
    /// </summary>
    public class HyphenationRules
    {
        // each language/locale has its own hyphenation rules, and are stored here as a global.
        public static Dictionary<string, HyphenationRules> HyphenationDictionaries = new Dictionary<string, HyphenationRules>();

        // This rules tree...
        private HyphenationRuleNode root;

        // the hyphenation points, as they are calculated as we split a word
        private static int[] hyphenationPoints = new int[50];

        /// <summary>
        /// Call this to break a word apart into possible syllables.  For application hypehenation, you can break these apart into units not separated by spaces.
        /// </summary>
        /// <param name="s"></param>
        /// <param name="languageCode"></param>
        /// <returns></returns>
        public static List<string> BreakAtHyphenationPoints(string s, string languageCode)
        {
            // Load keeps rules under "EN" for no code and under the first two letters of a longer one.
            languageCode = string.IsNullOrEmpty(languageCode) ? "EN" : languageCode.Substring(0, Math.Min(2, languageCode.Length));
            // Rules for each language are loaded lazily on first use and cached in the static
            // dictionary.
            if (!HyphenationRules.HyphenationDictionaries.ContainsKey(languageCode))
            {
                HyphenationRules.Load(languageCode);
            }
            return HyphenationRules.HyphenationDictionaries[languageCode].BreakAtHyphenationPoints(s);
        }

        private static void Load(string languageCode)
        {
            if (!HyphenationRules.HyphenationDictionaries.ContainsKey(languageCode))
            {
                HyphenationRules rules = null;
                if (string.IsNullOrEmpty(languageCode))
                {
                    Freda_Maui.App.LogMessage(String.Format("INFO: HyphenationRules.Load: language code not supplied; english rules will be loaded"));
                    // The cache key becomes "EN", not the empty or null code that was passed.
                    languageCode = "EN";
                }
                else if (languageCode.Length > 2)
                {
                    languageCode = languageCode.Substring(0, 2);
                }

                try
                {
                    // Blocks on the asynchronous open; file names use the lower-case two-letter
                    // code.
                    using (var str = FileSystem.OpenAppPackageFileAsync($"hyphenation_{languageCode.ToLowerInvariant()}.txt").Result)
                    {
                        rules = LoadFromStream(str);
                    }
                }
                catch (Exception)
                {
                    Freda_Maui.App.LogMessage(String.Format("ERROR: HyphenationRules.Load: hyphenation rules for language code not found: {0}", languageCode));
                    // A missing or unreadable file leaves an empty tree, so words in that language
                    // match no patterns and come back unbroken unless long enough to be chunked.
                    rules = new HyphenationRules() { root = new HyphenationRuleNode() } ;
                }
                HyphenationRules.HyphenationDictionaries[languageCode] = rules;
            }
        }

        /// <summary>
        /// Load rules from a stream
        /// </summary>
        private static HyphenationRules LoadFromStream(Stream str)
        {
            HyphenationRuleNode root = new HyphenationRuleNode();
            using (TextReader reader = new StreamReader(str, System.Text.Encoding.UTF8))
            {
                // Read a single line, until done
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        // ignore comment lines
                        if (line.StartsWith('%'))
                        {
                            continue;
                        }
                        // strip any other comment sections
                        if (line.Contains('%'))
                        {
                            // Keeps only the text before the first '%'.
                            line = line.Split('%')[0];
                        }
                        // strip empty lines
                        if (line.All(c => Char.IsWhiteSpace(c)))
                        {
                            continue;
                        }
                        line = line.Trim();
                        // patterns can be contained in a single line
                        if (line.Contains(' '))
                        {
                            // Several patterns may share one line; empty segments from runs of
                            // spaces are skipped.
                            string[] segments = line.Split(' ');
                            foreach (string segment in segments)
                            {
                                // if the line had spaces and now it is empty, ignore it
                                if (String.IsNullOrEmpty(segment))
                                {
                                    continue;
                                }
                                try
                                {
                                    root.AddPattern(segment);
                                }
                                catch (Exception ex)
                                {
                                    // A bad pattern is logged and skipped so the rest of the file
                                    // still loads.
                                    Freda_Maui.App.LogMessage(String.Format("ERROR: HyphenationRules.LoadFromStream: error adding pattern '{0}': Exception thrown: ", segment), ex);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // one line single pattern, add it away
                                root.AddPattern(line);
                            }
                            catch (Exception ex)
                            {
                                Freda_Maui.App.LogMessage(String.Format("ERROR: HyphenationRules.LoadFromStream: error adding pattern '{0}': Exception thrown: ", line), ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Freda_Maui.App.LogMessage(String.Format("ERROR: HyphenationRules.LoadFromStream: error reading line '{0}': Exception thrown: ", line), ex);
                    }
                }
                return new HyphenationRules() { root = root };  
            }
        }

        /// <summary>
        /// Based on statics in HyphenationRules,  return a string broken at hyphenation points.  If there are multiple hyphenation points, return a list each between hyphenation points
        /// </summary>
        public List<string> BreakAtHyphenationPoints(string word)
        {
            List<string> result = new List<string>();
            // hyphenationPoints holds 50 slots, so longer words would index past it; cutting them
            // into five-character chunks avoids that. Example: a 52-character word gives ten
            // chunks of 5 and one of 2.
            if (word.Length > 49)
            {
                Freda_Maui.App.LogMessage(String.Format("DEBUG: HyphenationRules.BreakAtHyphenationPoints: '{0}' is longer than 50 characters.  That is unreasonable. Word will be cut into segments of five characters.", word));
                for (int i = 0; i < word.Length; i+=5)
                {
                    // endI is inclusive and clamped to the last index, so the final chunk may be
                    // shorter than five.
                    int endI = Math.Min(i + 4, word.Length - 1);
                    result.Add(word.Substring(i, 1 + endI - i));
                }
                return result;
            }

            string pre = null;
            string post = null;
            // The matching tree only holds letters, so leading and trailing non-letters are taken
            // off before matching and restored afterwards.
            if (!Char.IsLetter(word.First()) || !Char.IsLetter(word.Last()))
            {
                // the Knuth rules will not handle non letters well.  Decouple.
                int firstLetterIndex =  -1;
                int lastLetterIndex = -1;
                for (int i = 0; i < word.Length; i++)
                {
                    if (Char.IsLetter(word[i]))
                    {
                        if (firstLetterIndex == -1)
                        {
                            firstLetterIndex = i;
                        }
                        lastLetterIndex = i;
                    }
                }
                // if there is no letter, we could cut into single unknown characters, or just return the string as is.
                if (firstLetterIndex == -1 || lastLetterIndex == -1)
                {
                    if (word.Length > 5)
                    {
                        Freda_Maui.App.LogMessage(String.Format("DEBUG: HyphenationRules.BreakAtHyphenationPoints: '{0}' consists only of non-letters, and will be cut into segments of five characters.", word));
                        for (int i = 0; i < word.Length; i += 5)
                        {
                            int endI = Math.Min(i + 4, word.Length - 1);
                            result.Add(word.Substring(i, 1 + endI - i));
                        }
                        return result;
                    }
                    else
                    {
                        return new List<string>() { word };
                    }
                }

                // there is at least one letter, but if their are 5 or more letters in a row to the beginning and/or end of the non-syllableBreak characters, we don't want to disturb the phrase.  Cut up into pieces of five.
                if (firstLetterIndex > 5 || lastLetterIndex < word.Length-6)
                {
                    Freda_Maui.App.LogMessage(String.Format("DEBUG: HyphenationRules.BreakAtHyphenationPoints: '{0}' starts or ends with more than five non-letters, and will be cut into segments of five characters.", word));
                    for (int i = 0; i < word.Length; i += 5)
                    {
                        int endI = Math.Min(i + 4, word.Length - 1);
                        result.Add(word.Substring(i, 1 + endI - i));
                    }
                    return result;
                }

                // The trailing part is cut first, so lastLetterIndex still indexes the unmodified
                // word; cutting the leading part first would shift it.
                if (lastLetterIndex < word.Length - 1)
                {
                    post = word.Substring(lastLetterIndex + 1);
                    word = word.Substring(0, lastLetterIndex + 1);
                }

                if (firstLetterIndex > 0)
                {
                    pre = word.Substring(0, firstLetterIndex);
                    word = word.Substring(firstLetterIndex);
                }
            }

            // array of break points based at syllable break characters, with extra slot that protects while tabulating
            for (int i = 0; i < word.Length; i++)
            {
                    // The array is static and shared by every instance, so it must be cleared for
                    // this word's length before tabulating; calls running at the same time would
                    // overwrite each other's values.
                    hyphenationPoints[i] = 0;
            }

            // for each of the matching patterns
            foreach (var tuple in GetMatchingPatterns(word))
            {
                // get the location of the pattern, as multiple potential numbers can be assigned to the same location within a word
                int tupleI = 0;
                for (int j = 0; j < tuple.Item2.Length; j++)
                {
                    if (tuple.Item2[j] != '.' && !Char.IsNumber(tuple.Item2[j]))
                    {
                        tupleI++;
                    }
                    if (Char.IsNumber(tuple.Item2[j]))
                    {
                        // The pattern's numbers sit between its letters; phi is the word position
                        // after the letter counted by tupleI, offset by the match start. Example:
                        // pattern "a1b" matched at index 3 marks position 3, the gap after the
                        // 'a'.
                        int phi = tupleI + tuple.Item1 - 1;
                        // match may stick out to left or right of our cut-down word
                        if (phi >= 0 && phi < word.Length)
                        {
                            // The character is a digit here, so subtracting '0' gives its value
                            // from 0 to 9.
                            int thisNumber = tuple.Item2[j] - '0';
                            // only change the target number if hte target number is not higher (Knuth's rationale is long a joy to read)
                            if (thisNumber > hyphenationPoints[phi])
                            {
                                hyphenationPoints[phi] = thisNumber;
                            }
                        }
                    }
                }
            }

            // break up the word at locations where there are odd hyphenation points.
            for (int i = word.Length-2; i >= 1; i--)
            {
                // An odd value at position i allows a break between word[i] and word[i+1];
                // scanning right to left lets word shrink without moving the lower indices still
                // to be checked.
                if (hyphenationPoints[i] % 2 == 1)
                {
                    string syllable = word.Substring(i + 1);
                    // stuff that is too long continues to be subdivided (its a rare error)
                    if (syllable.Length < 10)
                    {
                        result.Insert(0, syllable);
                    }
                    else
                    {
                        Freda_Maui.App.LogMessage($"DEBUG: HyphenationRules.BreakAtHyphenationPoints: syllable '{syllable}' is longer than 10 characters.  That is unreasonable. Syllable will be cut into segments of five characters.");
                        List<string> cut =  new List<string>();
                        for (int j = 0; j < syllable.Length; j += 5)
                        {
                            int endJ = Math.Min(j + 4, syllable.Length - 1);
                            cut.Add(syllable.Substring(j, 1 + endJ - j));
                        }
                        result.InsertRange(0, cut);
                    }
                    word = word.Substring(0, i + 1);
                }
            }

            // What remains after the last break is the first syllable, and the same ten-character
            // limit applies to it.
            if (word.Length < 10)
            {
                result.Insert(0, word);
            }
            else
            {
                Freda_Maui.App.LogMessage($"DEBUG: HyphenationRules.BreakAtHyphenationPoints: remaining is word '{word}' is longer than 10 characters.  That is unreasonable. It will be cut into segments of five characters.");
                List<string> cut = new List<string>();
                for (int j = 0; j < word.Length; j += 5)
                {
                    int endJ = Math.Min(j + 4, word.Length - 1);
                    cut.Add(word.Substring(j, 1 + endJ - j));
                }
                result.InsertRange(0, cut);
            }

            // add the pre and post back onto the first and last bits of the string if needed
            if (pre != null)
            {
                // pre and post are glued back onto the first and last pieces so punctuation never
                // stands alone as a syllable.
                result[0] = pre + result[0];
            }
            if (post != null)
            {
                result[result.Count - 1] = result[result.Count - 1] + post;
            }

            return result;
        }

        /// <summary>
        /// Get the rules matching this word, each with their starting index, left to right, as if the number were in the middle of a pattern.
        /// </summary>
        /// <param name="word"></param>
        /// <returns></returns>
        public List<Tuple<int, string>> GetMatchingPatterns(string word)
        {
            List<Tuple<int, string>> result = new List<Tuple<int, string>>();
            for (int i = 0; i < word.Length; i++)
            {
                // if the word is at the beginning of the word, check for syllable break prefixes (starting with '.')
                if (i == 0)
                {
                    var thisBeginning = root.items.FirstOrDefault(item => item.nextCharacter == '.');
                    if (thisBeginning != null)
                    {
                        // Patterns starting with '.' only apply at the start of the word, so that
                        // branch of the tree is tried once, at index 0.
                        foreach (var match in GetMatchingPatternsAux(word.ToLowerInvariant(), i, thisBeginning.next))
                        {
                            result.Add(new Tuple<int, string>(i, match));
                        }
                    }
                }

                foreach (var match in GetMatchingPatternsAux(word.ToLowerInvariant(), i, root))
                {
                    result.Add(new Tuple<int, string>(i, match));
                }
            }
            return result;
        }

        /// <summary>
        /// Get all the strings that will match, starting at startIndex (and involving both remaining letters in the word and subsequent nodesin the tree)
        /// DFS search of rules graph, returns all matching words.  For loop at the main level has each starting position in 'word'
        /// </summary>
        public List<string> GetMatchingPatternsAux(string word, int startIndex, HyphenationRuleNode node)
        {
            if (startIndex == word.Length)
            {
                // At the end of the word only a '.' item can match, giving patterns anchored to
                // the word's end.
                var endOfWord = node.items.FirstOrDefault(i => i.nextCharacter == '.');
                if (endOfWord != null)
                {
                    return new List<string>() { endOfWord.terminalPattern };
                }
                else
                {
                    return new List<string>();
                }
            }

            var matchingItem = node.items.FirstOrDefault(i => i.nextCharacter == word[startIndex]);
            if (matchingItem == null)
            {
                return new List<string>();
            }
            
            List<string> result;
            if (matchingItem.next != null)
            {
                // Longer patterns found deeper in the tree come first in the list; the pattern
                // ending here is added after them.
                result = GetMatchingPatternsAux(word, startIndex+1, matchingItem.next);
            }
            else
            {
                result = new List<string>();
            }
            
            if (matchingItem.terminalPattern != null)
            {
                result.Add(matchingItem.terminalPattern);
            }
            
            return result;
        }
    }

    /// <summary>
    /// An entry in a hyphenation rule node: the next character, and the pattern that ends here or the node that follows.
    /// </summary>
    public class HyphenationRuleNodeItem
    {
        public char nextCharacter;
        public string terminalPattern;
        public HyphenationRuleNode next;

        public HyphenationRuleNodeItem()
        {
            this.terminalPattern = null;
            this.next = null;
        }
    }

    public class HyphenationRuleNode
    {
        public List<HyphenationRuleNodeItem> items;

        public void AddPattern(string p)
        {
            // Patterns are stored lower-case; matching also lowers the word so case never blocks a
            // match.
            AddPattern(p.ToLowerInvariant(), 0);
        }

        public HyphenationRuleNode()
        {
            this.items = new List<HyphenationRuleNodeItem>();
        }

        /// <summary>
        /// Numbers are skipped when building the tree, so each level branches only on letters and
        /// '.'; the full pattern with its numbers is kept at the end node.
        /// </summary>
        private void AddPattern(string p, int i)
        {
            // first character will be word break start character, which we are skipping
            if (i >= p.Length)
            {
                App.LogMessage($"ERROR: HyphenationRuleNode.AddPattern: pattern '{p}' has run out of characters unexpectedly");
                return;
            }

            // patterns have numbers in them, but we don't need to store them.  We use HyphenationRules.GetMatchingPatterns to look for numbers in this result later.
            while (i < p.Length && Char.IsNumber(p[i]))
            {
                i++;
            }

            if (i >= p.Length)
            {
                App.LogMessage($"ERROR: HyphenationRuleNode.AddPattern: pattern '{p}' ends with a number - so match should have finished one character earlier.");
                return;
            }

            // look for the next character to see if we already have it in our collection of items.  If not, add one.
            var thisItem = items.FirstOrDefault(item => item.nextCharacter == p[i]);
            // Each item in a node is unique by character, so patterns that share a start share a
            // path.
            if (thisItem == null)
            {
                thisItem = new HyphenationRuleNodeItem() { nextCharacter = p[i] };
                items.Add(thisItem);
            }

            // if the current character is the last character (or the next to last with a number afterwards), then we're terminal.
            if (i == p.Length - 1 || i == p.Length - 2 && Char.IsNumber(p.Last()))
            {
                if (thisItem.terminalPattern != null)
                {
                    // The first pattern to reach a node is kept; a later one whose letters are the
                    // same is dropped, even if its numbers differ.
                    App.LogMessage($"ERROR: HyphenationRuleNode.AddPattern: pattern '{p}' appears twice, as '{thisItem.terminalPattern}' and as '{p}'.  The second is being ignored.");
                    return;
                }
                thisItem.terminalPattern = p;
                return;
            }

            // there are letters following for this path
            if (thisItem.next == null)
            {
                // The path continues into a child node for the rest of the pattern.
                thisItem.next = new HyphenationRuleNode();
            }
            thisItem.next.AddPattern(p, i + 1);
        }
    }
}
