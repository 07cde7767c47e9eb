/*
 * Turns stylesheet text into rule sets. ExCSS parses the sheet, and AddRules walks its style
 * rules, recursing into @media rules whose media match. Each comma-separated selector text goes
 * through Selector.Parse, which splits it into compounds and sums a specificity. Each declaration
 * keeps its raw value plus an Expression of terms. Expression.Parse calls itself on function
 * arguments, splitting those at commas instead of spaces.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Freda_Maui.CSS {
	/// <summary>A function in a value, e.g. url(a.png): its name and its arguments.</summary>
	public class Function {
		public string Name;
		public Expression Expression;
	}

	/// <summary>One term of a value: a number with its unit, a word, or a function.</summary>
	public class Term {
		public TermType Type;
		public string Value;
		public Unit? Unit;
		public Function Function;
	}

	/// <summary>The terms of a value, in order.</summary>
	public class Expression {
		public List<Term> Terms = new List<Term>();

		/// <summary>Splits a value at top-level spaces (or commas) into numbers with units, words and functions.</summary>
		public static Expression Parse(string value, char separator = ' ') {
			var e = new Expression();
			foreach (string t in SplitTopLevel(value ?? "", separator)) {
				// A term that is wholly name(...) is a function; its inner text, with outer quotes
				// trimmed, is parsed as comma-separated arguments, so url("a.png") gives function
				// url with the single term a.png.
				var f = Regex.Match(t, @"^([\w-]+)\((.*)\)$", RegexOptions.Singleline);
				// Optional sign, digits, optional point, digits, then a unit suffix: "-.5em" gives
				// value -.5 with unit em, while "5." fails here and falls through to a String
				// term.
				var n = Regex.Match(t, @"^([+-]?[0-9]*\.?[0-9]+)([a-zA-Z%]*)$");
				if (f.Success)
					e.Terms.Add(new Term { Type = TermType.Function, Function = new Function { Name = f.Groups[1].Value.ToLowerInvariant(), Expression = Parse(f.Groups[2].Value.Trim().Trim('"', '\''), ',') } });
				else if (n.Success)
					e.Terms.Add(new Term { Type = TermType.Number, Value = n.Groups[1].Value, Unit = ParseUnit(n.Groups[2].Value) });
				else
					e.Terms.Add(new Term { Type = t.StartsWith("#") ? TermType.Hex : TermType.String, Value = t.Trim('"', '\'') });
			}
			return e;
		}

		static Unit? ParseUnit(string u) {
			// An empty suffix means a unitless number, and "%" is mapped by hand since no enum
			// name can hold it; other suffixes match enum names case-insensitively, and an unknown
			// one leaves the number with no unit.
			if (u == "") return null;
			if (u == "%") return CSS.Unit.Percent;
			foreach (Unit x in System.Enum.GetValues(typeof(Unit)))
				if (string.Equals(x.ToString(), u, System.StringComparison.OrdinalIgnoreCase)) return x;
			return null;
		}

		static IEnumerable<string> SplitTopLevel(string s, char separator) {
			int depth = 0, start = 0;
			char quote = '\0';
			// The loop runs one step past the end and treats the end as a separator, so the last
			// piece is yielded too. Text inside quotes and inside parentheses is never split, and
			// empty pieces are dropped. For example, "1px solid rgb(0, 0, 0)" gives 1px, solid and
			// rgb(0, 0, 0).
			for (int i = 0; i <= s.Length; i++) {
				char c = i < s.Length ? s[i] : separator;
				if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
				if (c == '"' || c == '\'') quote = c;
				else if (c == '(') depth++;
				else if (c == ')') depth--;
				else if (depth == 0 && (c == separator || (separator == ' ' && char.IsWhiteSpace(c)))) {
					string t = s.Substring(start, i - start).Trim();
					if (t.Length > 0) yield return t;
					start = i + 1;
				}
			}
		}
	}

	/// <summary>One declaration, e.g. font-weight: bold; Value keeps the value as written.</summary>
	public class Declaration {
		public string Name;
		public string Value;
		public Expression Expression;
	}

	/// <summary>One compound selector (e.g. p.note[lang]:first-child) and how it relates to the one before it.</summary>
	public class SimpleSelector {
		/// <summary>Null: a descendant of the compound before.</summary>
		public Combinator? Combinator;
		public string ElementName;
		public string ID;
		public List<string> Classes = new List<string>();
		public List<(string name, AttributeOperator? op, string value)> Attributes = new();
		public List<string> Pseudos = new List<string>();
		public string PseudoElement;
	}

	/// <summary>A selector: its compounds from left to right, its specificity and the text it was read from.</summary>
	public class Selector {
		public List<SimpleSelector> SimpleSelectors = new List<SimpleSelector>();
		public string originalString;
		public int Specificity;

		public string GetPseudoElement() => SimpleSelectors.Count == 0 ? null : SimpleSelectors.Last().PseudoElement;

		/// <summary>
		/// Whitespace and combinators are only remembered; the next other character starts a new
		/// compound carrying the pending combinator, or null for a descendant. The empty flag keeps
		/// leading whitespace from opening a second compound. For example, "div &gt; p.note" gives
		/// div, then p.note as ChildOf, with specificity 1 + 1 + 10 = 12.
		/// </summary>
		public static Selector Parse(string text) {
			var sel = new Selector { originalString = text.Trim() };
			var cur = new SimpleSelector();
			sel.SimpleSelectors.Add(cur);
			bool empty = true, space = false;
			Combinator? pending = null;
			int i = 0;
			string Ident() {
				int st = i;
				while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '-' || text[i] == '_' || text[i] == '\\' || text[i] > 127)) i++;
				return text.Substring(st, i - st);
			}
			while (i < text.Length) {
				char c = text[i];
				if (char.IsWhiteSpace(c)) { space = true; i++; continue; }
				if (c == '>' || c == '+' || c == '~') {
					pending = c == '>' ? CSS.Combinator.ChildOf : c == '+' ? CSS.Combinator.PrecededImmediatelyBy : CSS.Combinator.PrecededBy;
					i++; continue;
				}
				if (!empty && (space || pending != null)) {
					cur = new SimpleSelector { Combinator = pending };
					sel.SimpleSelectors.Add(cur);
				}
				space = false; pending = null; empty = false;
				// Specificity weights: an id adds 100; a class, attribute or pseudo-class adds 10;
				// an element name or pseudo-element adds 1; * adds nothing.
				if (c == '#') { i++; cur.ID = Ident(); sel.Specificity += 100; }
				else if (c == '.') { i++; cur.Classes.Add(Ident()); sel.Specificity += 10; }
				else if (c == '*') i++;
				else if (c == '[') {
					int end = text.IndexOf(']', i);
					if (end < 0) end = text.Length;
					// The text up to ] (or to the end when it is missing) is read as name,
					// optional operator and optionally quoted value. For example, [lang|=en] gives
					// ("lang", Hyphenated, "en"), and a bare [lang] gives a null operator.
					var m = Regex.Match(text.Substring(i + 1, end - i - 1), @"^\s*([\w:-]+)\s*(?:([~|^$*]?=)\s*[""']?([^""']*)[""']?)?\s*$");
					AttributeOperator? op = m.Groups[2].Value switch { "=" => AttributeOperator.Equals, "~=" => AttributeOperator.InList, "|=" => AttributeOperator.Hyphenated, "$=" => AttributeOperator.EndsWith, "^=" => AttributeOperator.BeginsWith, "*=" => AttributeOperator.Contains, _ => null };
					cur.Attributes.Add((m.Groups[1].Value.ToLowerInvariant(), op, m.Groups[3].Value));
					sel.Specificity += 10;
					i = end + 1;
				}
				else if (c == ':') {
					// A double colon, or the single-colon forms before, after, first-letter and
					// first-line, makes a pseudo-element; anything else is a pseudo-class.
					// Parenthesised arguments are appended to the lowercased name as written, e.g.
					// nth-child(2n+1).
					bool doubleColon = i + 1 < text.Length && text[i + 1] == ':';
					i += doubleColon ? 2 : 1;
					string name = Ident().ToLowerInvariant();
					if (i < text.Length && text[i] == '(') {
						int depth = 0, st = i;
						do { if (text[i] == '(') depth++; else if (text[i] == ')') depth--; i++; } while (i < text.Length && depth > 0);
						name += text.Substring(st, i - st);
					}
					if (doubleColon || name == "before" || name == "after" || name == "first-letter" || name == "first-line") { cur.PseudoElement = name; sel.Specificity += 1; }
					else { cur.Pseudos.Add(name); sel.Specificity += 10; }
				}
				else { cur.ElementName = Ident().ToLowerInvariant(); sel.Specificity += 1; if (cur.ElementName == "") i++; }
			}
			return sel;
		}
	}

	/// <summary>The selectors of one rule and its declarations.</summary>
	public class RuleSet : IDeclarationContainer {
		public List<Selector> Selectors { get; set; } = new List<Selector>();
		public List<Declaration> Declarations { get; set; } = new List<Declaration>();
	}

	/// <summary>
	/// A stylesheet as rule sets. ExCSS reads the text (it expands shorthands such as margin or font);
	/// rules inside @media apply when the medium is all, screen or handheld.
	/// </summary>
	public class CSSDocument : IRuleSetContainer {
		public List<RuleSet> RuleSets { get; set; } = new List<RuleSet>();

		public static CSSDocument ParseText(string css) {
			var doc = new CSSDocument();
			var sheet = new ExCSS.StylesheetParser().Parse(css ?? "");
			doc.AddRules(sheet.Children.OfType<ExCSS.IRule>());
			return doc;
		}

		void AddRules(IEnumerable<ExCSS.IRule> rules) {
			foreach (var r in rules) {
				if (r is ExCSS.IStyleRule sr) {
					var rs = new RuleSet();
					// Each comma-separated selector becomes its own Selector, and all of them
					// share the rule's one declaration list.
					foreach (string s in sr.SelectorText.Split(','))
						if (s.Trim().Length > 0) rs.Selectors.Add(Selector.Parse(s));
					foreach (var p in sr.Style.Declarations)
						rs.Declarations.Add(new Declaration { Name = p.Name, Value = p.Value, Expression = Expression.Parse(p.Value) });
					RuleSets.Add(rs);
				} else if (r is ExCSS.IMediaRule mr) {
					// Media text is matched by substring, and only style and media rules are kept,
					// so other at-rules are passed over.
					string media = mr.Media.MediaText.ToLowerInvariant();
					if (media == "" || media.Contains("all") || media.Contains("screen") || media.Contains("handheld"))
						AddRules(mr.Children.OfType<ExCSS.IRule>());
				}
			}
		}
	}
}
