using System.Text;
using System.Text.RegularExpressions;
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

/// <summary>
/// What the reader asks of the open book: pages and page numbers from its pagination, words,
/// paragraphs and sections from its word cache, and copies of its bookmarks and highlights.
/// </summary>
public partial class MainViewModel
{
	static FredaBook? OpenBook(string bookId) => FredaModel.Book is { } b && b.loadedBookId == bookId ? b : null;

	static RenderResult? Paginated(FredaBook b, int c) =>
		c >= 0 && c < b.chapters.Count && b.chapters[c].renderResult is { renderProgress: RenderResult.RenderProgress.Paginated } rr ? rr : null;

	static bool Failed(FredaBook b, int c) => b.chapters[c].renderResult?.renderProgress is RenderResult.RenderProgress.LoadFailed or RenderResult.RenderProgress.PaginateFailed;

	static List<WordRow> Words(string bookId, int c)
	{
		var f = WordCache.GetCacheFile(bookId, c);
		return Enumerable.Range(0, f.NumWordRows()).Select(f.GetWordRow).ToList();
	}

	static bool IsFormatting(WordRow w) => w.isImage && (w.s == "parabreak" || w.s.StartsWith("direction-"));

	public bool BookIsOpen(string bookId) => OpenBook(bookId) != null;

	public int NumChaptersInBook() => FredaModel.Book?.chapters.Count ?? 0;

	public int NumWordsinChapter(string bookId, int chapter) =>
		OpenBook(bookId) is { } b && chapter >= 0 && chapter < b.chapters.Count ? WordCache.GetCacheFile(bookId, chapter).NumWordRows() : 0;

	/// <summary>Pages in the whole book, or -1 while a chapter is not yet paginated.</summary>
	public int NumPagesInBook(string bookId)
	{
		var b = OpenBook(bookId);
		if (b == null) return -1;
		int n = 0;
		for (int c = 0; c < b.chapters.Count; c++)
		{
			if (Paginated(b, c) is { } rr) n += rr.wordNumberForPage.Length;
			else if (!Failed(b, c)) return -1;
		}
		return n;
	}

	public int PageNumberForWord(string bookId, WordRef wr) => PageNumberForWord(bookId, wr, false);

	/// <summary>
	/// The page of the word in the whole book, from 1; -1 when it is not known. While chapters are
	/// still being paginated it is -1, unless whilePaginating, when each such chapter counts as one page.
	/// </summary>
	public int PageNumberForWord(string bookId, WordRef wr, bool whilePaginating)
	{
		var b = OpenBook(bookId);
		if (b == null || wr == null || wr.isInvalid || wr.isTBD || Paginated(b, wr.c) is not { } here) return -1;
		int n = 0;
		for (int c = 0; c < wr.c; c++)
		{
			if (Paginated(b, c) is { } rr) n += rr.wordNumberForPage.Length;
			else if (!Failed(b, c)) { if (!whilePaginating) return -1; n++; }
		}
		lock (here.pageRenderItemsLock)
			return n + 1 + (here.pageNumberForWord.Length == 0 ? 0 : here.pageNumberForWord[Math.Clamp(wr.w, 0, here.pageNumberForWord.Length - 1)]);
	}

	/// <summary>The first word of the next page; TBD while the chapter is not paginated, invalid after the last page.</summary>
	public WordRef NextPage(string bookId, WordRef wr)
	{
		var b = OpenBook(bookId);
		if (b == null) return new WordRef(WordRefValidity.Invalid);
		if (Paginated(b, wr.c) is not { } rr) return new WordRef(WordRefValidity.TBD);
		lock (rr.pageRenderItemsLock)
		{
			int p = rr.pageNumberForWord.Length == 0 ? 0 : rr.pageNumberForWord[Math.Clamp(wr.w, 0, rr.pageNumberForWord.Length - 1)];
			if (p + 1 < rr.wordNumberForPage.Length) return new WordRef(wr.c, rr.wordNumberForPage[p + 1]);
		}
		for (int c = wr.c + 1; c < b.chapters.Count; c++)
			if (!Failed(b, c)) return new WordRef(c, 0);
		return new WordRef(WordRefValidity.Invalid);
	}

	/// <summary>The first word of the page before; TBD while the chapter before is not paginated, invalid before the first page.</summary>
	public WordRef PreviousPage(string bookId, WordRef wr)
	{
		var b = OpenBook(bookId);
		if (b == null) return new WordRef(WordRefValidity.Invalid);
		if (Paginated(b, wr.c) is not { } rr) return new WordRef(WordRefValidity.TBD);
		lock (rr.pageRenderItemsLock)
		{
			int p = rr.pageNumberForWord.Length == 0 ? 0 : rr.pageNumberForWord[Math.Clamp(wr.w, 0, rr.pageNumberForWord.Length - 1)];
			if (p > 0) return new WordRef(wr.c, rr.wordNumberForPage[p - 1]);
		}
		for (int c = wr.c - 1; c >= 0; c--)
		{
			if (Failed(b, c)) continue;
			if (Paginated(b, c) is not { } before) return new WordRef(WordRefValidity.TBD);
			lock (before.pageRenderItemsLock) return new WordRef(c, before.wordNumberForPage.LastOrDefault());
		}
		return new WordRef(WordRefValidity.Invalid);
	}

	public WordDetails GetWordDetails(WordRef wr, string bookId)
	{
		var wd = new WordDetails { wr = new WordRef(wr) };
		if (OpenBook(bookId) == null || wr.w < 0 || wr.w >= NumWordsinChapter(bookId, wr.c)) return wd;
		var w = WordCache.GetCacheFile(bookId, wr.c).GetWordRow(wr.w);
		wd.text = w.isImage ? w.s.Split('*')[0] : w.s;
		wd.isImage = w.isImage;
		wd.isHref = !w.isImage && !string.IsNullOrEmpty(w.a);
		wd.associatedLabel = w.a;
		var bm = Bookmarks.Items.FirstOrDefault(x => x.Chapter == wr.c && wr.w >= x.Word && wr.w < x.Word + Math.Max(1, x.bookmarkLength));
		var hl = Highlights.Items.FirstOrDefault(x => x.Chapter == wr.c && wr.w >= x.Word && wr.w < x.Word + Math.Max(1, x.highlightLength));
		(wd.isBookmark, wd.bookmarkColour, wd.isHighlight, wd.highlightColour) = (bm != null, bm?.ColourNumber ?? 0, hl != null, hl?.ColourNumber ?? 0);
		return wd;
	}

	/// <summary>The word after wr, in this chapter or the next; null when there is none, TBD when the next chapter is not loaded.</summary>
	public WordRef GetNextWord(string bookId, WordRef wr)
	{
		var b = OpenBook(bookId);
		if (b == null || wr == null || wr.isInvalid || wr.isTBD) return null;
		if (wr.w + 1 < NumWordsinChapter(bookId, wr.c)) return new WordRef(wr.c, wr.w + 1);
		if (wr.c + 1 >= b.chapters.Count) return null;
		return b.chapters[wr.c + 1].renderResult?.renderProgress is RenderResult.RenderProgress.Loaded or RenderResult.RenderProgress.Paginating or RenderResult.RenderProgress.Paginated
			? new WordRef(wr.c + 1, 0) : new WordRef(WordRefValidity.TBD);
	}

	/// <summary>The first word at or after from that can carry a bookmark, joined with the wordlets of its word (endWordRef is the last).</summary>
	public WordDetails GetDetailsForNextBookmarkableWord(WordRef from, string bookId)
	{
		for (var wr = from; wr != null && !wr.isTBD && !wr.isInvalid; wr = GetNextWord(bookId, wr))
		{
			var words = WordCache.GetCacheFile(bookId, wr.c);
			var w = words.GetWordRow(wr.w);
			if (IsFormatting(w)) continue;
			var wd = GetWordDetails(wr, bookId);
			int end = wr.w;
			if (!w.isImage)
				while (end + 1 < words.NumWordRows() && words.GetWordRow(end + 1) is { isImage: false, noSpaceBefore: true } next)
				{
					wd.text += next.s;
					end++;
				}
			wd.endWordRef = new WordRef(wr.c, end);
			return wd;
		}
		return new WordDetails { wr = new WordRef(from != null && !from.isTBD && !from.isInvalid && from.c + 1 < NumChaptersInBook() ? WordRefValidity.TBD : WordRefValidity.Invalid) };
	}

	static bool StartsParagraph(List<WordRow> words, int i) => i == 0 || words[i].startOfPara || words[i - 1].lineBreakAfter;

	/// <summary>First and last words of the paragraph that starts at word start.</summary>
	bool ParagraphAt(string bookId, int c, List<WordRow> words, int start, ref WordDetails first, ref WordDetails last)
	{
		int end = start;
		while (end + 1 < words.Count && !StartsParagraph(words, end + 1)) end++;
		first = GetDetailsForNextBookmarkableWord(new WordRef(c, start), bookId);
		last = GetWordDetails(new WordRef(c, end), bookId);
		return first.wr.c == c && first.wr.w <= end;
	}

	public bool GetNextParagraph(string bookId, WordRef from, ref WordDetails first, ref WordDetails last)
	{
		if (OpenBook(bookId) == null || from == null || from.isInvalid || from.isTBD) return false;
		for (int c = from.c, w = from.w + 1; c < NumChaptersInBook(); c++, w = 0)
		{
			var words = Words(bookId, c);
			for (int i = w; i < words.Count; i++)
				if (StartsParagraph(words, i) && !IsFormatting(words[i]) && ParagraphAt(bookId, c, words, i, ref first, ref last)) return true;
		}
		return false;
	}

	public bool GetPreviousParagraph(string bookId, WordRef from, ref WordDetails first, ref WordDetails last)
	{
		if (OpenBook(bookId) == null || from == null || from.isInvalid || from.isTBD) return false;
		var words = Words(bookId, from.c);
		int here = Math.Min(from.w, words.Count - 1);
		while (here > 0 && !StartsParagraph(words, here)) here--;
		for (int c = from.c, w = here - 1; c >= 0; c--, w = int.MaxValue)
		{
			if (c != from.c) words = Words(bookId, c);
			for (int i = Math.Min(w, words.Count - 1); i >= 0; i--)
				if (StartsParagraph(words, i) && !IsFormatting(words[i]) && ParagraphAt(bookId, c, words, i, ref first, ref last)) return true;
		}
		return false;
	}

	public TableOfSections GetChapterSections(int chapter) =>
		FredaModel.Book is { } b && chapter >= 0 && chapter < b.chapters.Count && b.chapters[chapter].tableOfSections is { } t ? t : new TableOfSections();

	/// <summary>The printed book's pages in the reader's chapter: labels such as "page12" or "p_xiv", in word order.</summary>
	public List<Tuple<string, WordRef>> GetOriginalPageList()
	{
		var list = new List<Tuple<string, WordRef>>();
		var b = FredaModel.Book;
		int c = BookLoader.currentBook?.CurrentPositionChapter ?? 0;
		if (b == null || c < 0 || c >= b.chapters.Count) return list;
		var f = WordCache.GetCacheFile(b.loadedBookId, c);
		for (int i = 0; i < f.NumLabelRows(); i++)
		{
			var m = Regex.Match(f.GetLabelRow(i).id ?? "", @"^(?:page|pg|p)[-_]?(\d+|[ivxlc]+)$", RegexOptions.IgnoreCase);
			if (m.Success) list.Add(Tuple.Create(m.Groups[1].Value, new WordRef(c, f.GetLabelRow(i).word)));
		}
		return list.OrderBy(t => t.Item2.w).ToList();
	}

	public static bool ActualPageListAvailable() => Instance?.GetOriginalPageList().Count > 0;

	public Highlight? GetHighlightCopy(WordRef wr) =>
		Highlights.Items.FirstOrDefault(x => x.Chapter == wr.c && wr.w >= x.Word && wr.w < x.Word + Math.Max(1, x.highlightLength)) is { } h ? new Highlight(h) : null;

	public Bookmark? GetBookmarkCopy(WordRef wr) =>
		Bookmarks.Items.FirstOrDefault(x => x.Chapter == wr.c && wr.w >= x.Word && wr.w < x.Word + Math.Max(1, x.bookmarkLength)) is { } bm ? new Bookmark(bm) : null;

	static string Text(List<WordRow> words, int from, int to) =>
		string.Concat(Enumerable.Range(Math.Max(0, from), Math.Max(0, Math.Min(to, words.Count) - Math.Max(0, from))).Select(i => words[i]).Where(w => !w.isImage).Select((w, k) => (k > 0 && !w.noSpaceBefore ? " " : "") + w.s));

	/// <summary>The text of the words from one word to another, across chapters.</summary>
	public string GetText(string bookId, WordRef from, WordRef to) => OpenBook(bookId) == null ? "" :
		string.Join(" ", Enumerable.Range(from.c, Math.Max(0, to.c - from.c + 1)).Select(c => Text(Words(bookId, c), c == from.c ? from.w : 0, c == to.c ? to.w + 1 : int.MaxValue)).Where(t => t != ""));

	/// <summary>Sets the bookmark's left and right context: up to eight words each side of it.</summary>
	public void FillInBookmarkContextStrings(Bookmark b)
	{
		if (BookLoader.currentBookId == null || b?.wr == null) return;
		var words = Words(BookLoader.currentBookId, b.Chapter);
		int end = b.Word + Math.Max(1, b.bookmarkLength);
		b.SetContextStrings(Text(words, b.Word - 8, b.Word), Text(words, end, end + 8));
	}

	/// <summary>The book's highlights as an HTML page: each highlighted passage in its colour, in reading order.</summary>
	public string ExportHighlightsAsHtml(string bookId)
	{
		var book = LibraryList.FirstOrDefault(x => x.BookId == bookId);
		string title = System.Net.WebUtility.HtmlEncode(book?.BookTitle ?? bookId), author = System.Net.WebUtility.HtmlEncode(book?.Author ?? "");
		var sb = new StringBuilder($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"/><title>{title}</title></head><body>\n<h1>{title}</h1>\n<p>{author}</p>\n");
		foreach (var h in Highlights.Items.OrderBy(x => x.Chapter).ThenBy(x => x.Word))
		{
			var c = Bookmark.SKColourForColourNumber(h.ColourNumber);
			string text = OpenBook(bookId) != null ? Text(Words(bookId, h.Chapter), h.Word, h.Word + Math.Max(1, h.highlightLength)) : "";
			sb.Append($"<p><span style=\"background-color:#{c.Red:X2}{c.Green:X2}{c.Blue:X2}\">{System.Net.WebUtility.HtmlEncode(text)}</span></p>\n");
		}
		return sb.Append("</body></html>\n").ToString();
	}
}
