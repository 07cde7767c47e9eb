// placeholders for the layout area, dropped at merge
// (issue 5 writes these in src/ViewModel/MainViewModel.Reader.cs; here each is the least that lets the
// reader page build: one page per chapter, no page list, no highlights or bookmarks looked up)
using Freda_Maui.Model;

namespace Freda_Maui.ViewModel;

public partial class MainViewModel
{
	public int NumChaptersInBook() => FredaModel.Book?.chapters.Count ?? 0;
	public int NumPagesInBook(string bookId) => NumChaptersInBook();
	public int PageNumberForWord(string bookId, WordRef wr, bool b = false) => wr.c + 1;
	public int NumWordsinChapter(string bookId, int chapter) => 0;
	public WordRef NextPage(string bookId, WordRef wr) => wr.c + 1 < NumChaptersInBook() ? new WordRef(wr.c + 1, 0) : new WordRef(WordRefValidity.Invalid);
	public WordRef PreviousPage(string bookId, WordRef wr) => wr.w > 0 ? new WordRef(wr.c, 0) : wr.c > 0 ? new WordRef(wr.c - 1, 0) : new WordRef(WordRefValidity.Invalid);
	public WordDetails GetWordDetails(WordRef wr, string bookId) => null;
	public TableOfSections GetChapterSections(int chapter) => FredaModel.Book?.chapters.ElementAtOrDefault(chapter)?.tableOfSections;
	public List<Tuple<string, WordRef>> GetOriginalPageList() => new();
	public static bool ActualPageListAvailable() => false;
	public bool BookIsOpen(string bookId) => FredaModel.Book != null && FredaModel.Book.loadedBookId == bookId;
	public Highlight GetHighlightCopy(WordRef wr) => null;
	public Bookmark GetBookmarkCopy(WordRef wr) => null;
	public string ExportHighlightsAsHtml(string bookId) => "";
}
