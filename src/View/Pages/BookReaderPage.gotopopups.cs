using Freda_Maui.Model;
using Freda_Maui.ViewModel;

namespace Freda_Maui.View.Pages;

/// <summary>The popups of the go-to popup's rows and the table of contents: each goes where its choice says.</summary>
public partial class BookReaderPage
{
	/// <summary>A page number to type; Enter goes to that page.</summary>
	void ShowGoToPagePopup(object? showAt)
	{
		var pop = new FredaPopupBox(true, FredaView.GetLocalizedString("BookReaderPage_GoToPagePopupText"), null, FgColour, BgColour, FgColour);
		int pages = MainViewModel.Instance.NumPagesInBook(BookId);
		var entry = new Entry { Keyboard = Keyboard.Numeric, Placeholder = pages > 0 ? "1 - " + pages : "", Text = MainViewModel.Instance.PageNumberForWord(BookId, CurrentRenderPosition).ToString() }.SetDefaultsForPage(this, 3);
		entry.Completed += (o, e) =>
		{
			pop.Dismiss();
			if (int.TryParse(entry.Text, out int n)) GoToPageNumber(n);
		};
		FredaView.ShowPopup(pop.WithContent(new VerticalStackLayout { WidthRequest = 3 * FredaView.Instance.LayoutUnit, HeightRequest = FredaView.Instance.LayoutUnit, Children = { entry } }), showAt);
	}

	/// <summary>A list of choices, one button each, in a scrolling popup; a choice closes it and goes.</summary>
	FredaPopupBox ShowChoicesPopup(object? showAt, string title, IEnumerable<(string text, WordRef wr)> choices)
	{
		return ShowChoicesPopup(showAt, title, choices.Select(c => (c.text, (Action)(() => GoTo(c.wr, true, true)))));
	}

	/// <summary>A list of choices, one button each, in a scrolling popup; a choice closes it and does its action.</summary>
	internal FredaPopupBox ShowChoicesPopup(object? showAt, string title, IEnumerable<(string text, Action go)> choices)
	{
		FredaPopupBox pop = null;
		var list = new VerticalStackLayout { WidthRequest = 6 * FredaView.Instance.LayoutUnit };
		foreach (var (text, go) in choices)
		{
			var b = new FredaTextButton { Text = text }.SetDefaultsForPage(this, 6);
			b.PrimaryAction += (o, e) => { pop.Dismiss(); go(); };
			list.Children.Add(b);
		}
		list.HeightRequest = Math.Max(1, list.Children.Count) * FredaView.Instance.LayoutUnit;
		pop = FredaView.ShowScrollableContentPopup(showAt, list, title);
		return pop;
	}

	void ShowGoToOriginalPagePopup(object? showAt)
	{
		ShowChoicesPopup(showAt, FredaView.GetLocalizedString("BookReaderPage_GoToOriginalPagePopupText"), MainViewModel.Instance.GetOriginalPageList().Select(p => (p.Item1, p.Item2)));
	}

	void ShowGoToChapterPopup(object? showAt)
	{
		var chapters = FredaModel.Book?.chapters ?? new List<Chapter>();
		ShowChoicesPopup(showAt, FredaView.GetLocalizedString("BookReaderPage_GoToChapterPopupText"), chapters.Select((ch, i) => (string.IsNullOrEmpty(ch.tableOfSections?.chapterLabel) ? (i + 1).ToString() : ch.tableOfSections.chapterLabel, new WordRef(i, 0))));
	}

	void ShowGoToSectionPopup(object? showAt)
	{
		var sections = MainViewModel.Instance.GetChapterSections(CurrentRenderPosition.c)?.sections ?? new List<Section>();
		ShowChoicesPopup(showAt, FredaView.GetLocalizedString("BookReaderPage_GoToSectionPopupText"), sections.Select((s, i) => (new string(' ', s.depth) + (string.IsNullOrEmpty(s.label) ? (i + 1).ToString() : s.label), s.sectionStart)));
	}

	void ShowTableOfContentsPopup(object? showAt)
	{
		ShowChoicesPopup(showAt, FredaView.GetMenuText("contents"), TocEntries(FredaModel.Book?.toc).Select(entry => (entry.ListViewLabel, (Action)(() => GoToTocEntry(entry)))));
	}
}
