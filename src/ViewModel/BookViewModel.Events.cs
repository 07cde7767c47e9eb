/*
 * Plain data holders derived from EventArgs that carry book view model notifications: a move
 * between two word positions, a processed chapter number, one search hit with its context text and
 * highlight bounds, and the end of a search. Each constructor only copies its arguments into
 * public fields that listeners read directly.
 */
using Freda_Maui.Model;
using System.Runtime.CompilerServices;

namespace Freda_Maui.ViewModel {
	public class BookPositionChangedEventArgs : EventArgs {
		public WordRef from;
		public WordRef to;
		public BookPositionChangedEventArgs(WordRef _from, WordRef _to) {
			from = _from;
			to = _to;
		}
	}
	public class ChapterProcessedEventArgs : EventArgs {
		public int chapter;
		public ChapterProcessedEventArgs(int _chapter) {
			chapter = _chapter;
		}
	}
	public class FoundTextEventArgs : EventArgs {
		public WordRef wr;
		public string context;
		public int highlightStart;
		public int highlightEnd;
		public FoundTextEventArgs(WordRef _wr, string _context, int _highlightStart, int _highlightEnd) {
			wr = _wr;
			context = _context;
			highlightStart = _highlightStart;
			highlightEnd = _highlightEnd;
		}
	}
	public class FindTextCompletedEventArgs : EventArgs {
		public bool resultIsPartial;
		public FindTextCompletedEventArgs(bool _resultIsPartial) {
			resultIsPartial = _resultIsPartial;
		}
	}
}
