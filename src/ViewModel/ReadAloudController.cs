using System.ComponentModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Maui.Markup;
using Freda_Maui.Model;
using Freda_Maui.Services;
using Freda_Maui.View;
using Freda_Maui.View.Pages;

namespace Freda_Maui.ViewModel;

/// <summary>
/// Reads the book aloud through FredaTTS, a paragraph at a time, from the current word (the selection's
/// first word, else the first word of the page), turning the page as speech passes each page end. Speed is
/// the speech rate and Pitch the pitch, in percent; they are kept ("ReadAloudRate", "ReadAloudPitch") as are
/// the voice and engine chosen in the ribbon ("ReadAloudVoice", "ReadAloudEngine").
/// </summary>
public class ReadAloudController : AutoReadController
{
	private Label lbStatus;
	private WordDetails wdParagraph;   // where the paragraph being read (or to be read next) starts
	private WordDetails wdAfter;       // the first word after it; null at the end
	private WordRef wrSelectionEnd;    // with speakselectedtext, where reading stops
	private List<string> voices = new List<string>(), engines = new List<string>();
	private bool playing;
	private int utterance;

	private double _Pitch;
	public double Pitch { get => _Pitch; set => SetProperty(ref _Pitch, value); }

	public ReadAloudController(Ribbon ribbon, BookViewModel _bvm, BookReaderPage _page)
		: base(ribbon, _bvm, _page)
	{
		Speed = StorageHelper.GetSettingDouble("ReadAloudRate", 100);
		Pitch = StorageHelper.GetSettingDouble("ReadAloudPitch", 100);
		Grid g = (Grid)ribbon.centreMenuLayout;
		double w = g.MinimumWidthRequest, h = FredaView.Instance.MenuButtonHeight / 2;
		g.RowDefinitions = new RowDefinitionCollection(new RowDefinition(h), new RowDefinition(h));
		g.ColumnDefinitions = new ColumnDefinitionCollection();
		g.Children.Clear();
		lbStatus = new Label { VerticalTextAlignment = TextAlignment.Center, FontSize = h / 2 };
		g.Children.Add(new HorizontalStackLayout { HorizontalOptions = LayoutOptions.Center, Children = { ChooserButton("voice", ChooseVoice), ChooserButton("engine", ChooseEngine), lbStatus } }.Row(0));
		g.Children.Add(new HorizontalStackLayout
		{
			HorizontalOptions = LayoutOptions.Center,
			Children = {
				BookLabel(FredaView.GetMenuGlyph("speed"), "FluentSystemIcons-Regular"), RateSlider(nameof(Speed), 50, 300, (w - 3 * h) / 2),
				BookLabel(FredaView.GetMenuText("pitch"), null), RateSlider(nameof(Pitch), 50, 200, (w - 3 * h) / 2) }
		}.Row(1));
		lbStatus.SetBinding(Label.TextColorProperty, new Binding(nameof(FredaView.BookForegroundBrush), source: FredaView.Instance));
		PropertyChanged += ReadAloudController_PropertyChanged;
		playButton.IsEnabled = true;
		pauseButton.IsEnabled = false;

		// Reading starts at the selection or, with none, at the page's first word; with speakselectedtext
		// only the selection is read.
		wdParagraph = page.AutoRead_GetSelectionFirstWord() ?? MainViewModel.Instance.GetDetailsForNextBookmarkableWord(page.AutoRead_GetCurrentPage(), bvm.BookId);
		if (page.AutoRead_GetSelectionFirstWord() != null && MainViewModel.Instance.GetSettingValue("speakselectedtext") is true)
			wrSelectionEnd = BookReaderPage.SelectedWordEnd?.endWordRef;

		PlayCommand = new FredaUiCommand(o =>
		{
			playing = true;
			playButton.IsEnabled = false;
			pauseButton.IsEnabled = true;
			if (MainViewModel.Instance.GetSettingValue("lockscreenwhilereadingaloud") is not true) App.SetScreenAlwaysOn();
			if (FredaTTS.IsInitialised) SpeakParagraph();
			else if (!FredaTTS.IsInitialising) Initialise();
		});

		PauseCommand = new FredaUiCommand(o =>
		{
			playing = false;
			utterance++;
			FredaTTS.Pause();
			playButton.IsEnabled = true;
			pauseButton.IsEnabled = false;
			App.ApplyKeepScreenOnSetting();
		});

		SkipForwardCommand = new FredaUiCommand(o => Skip(true));
		SkipBackwardCommand = new FredaUiCommand(o => Skip(false));

		StopCommand = new FredaUiCommand(o =>
		{
			// A cleared status label marks the mode as stopped already.
			if (lbStatus == null) return;
			lbStatus = null;
			playing = false;
			utterance++;
			FredaTTS.Abort();
			FredaTTS.Shutdown();
			App.ApplyKeepScreenOnSetting();
			page.AutoReader = null;
			ribbon.cmd.Execute("close");
		});

		// The engine starts now, so that its voices and engines can be chosen before reading.
		Initialise();
	}

	private FredaTextButton ChooserButton(string function, Action choose)
	{
		var b = new FredaTextButton { Text = FredaView.GetMenuText(function), BackgroundColor = Colors.Transparent, FontSize = FredaView.Instance.MenuButtonHeight / 4, HeightRequest = FredaView.Instance.MenuButtonHeight / 2, Padding = 0 };
		b.SetBinding(Button.TextColorProperty, new Binding(nameof(FredaView.BookForegroundBrush), source: FredaView.Instance));
		b.PrimaryAction += (o, e) => choose();
		return b;
	}

	private Label BookLabel(string text, string font) => new Label { Text = text, FontFamily = font, FontSize = FredaView.Instance.IconSize / 2, VerticalTextAlignment = TextAlignment.Center }
		.Invoke(l => l.SetBinding(Label.TextColorProperty, new Binding(nameof(FredaView.BookForegroundBrush), source: FredaView.Instance)));

	private Slider RateSlider(string property, double min, double max, double width) => new Slider { Minimum = min, Maximum = max, WidthRequest = Math.Max(FredaView.Instance.LayoutUnit, width), Margin = new Thickness(10, 0) }
		.Invoke(s => s.SetBinding(Slider.ValueProperty, new Binding(property, BindingMode.TwoWay, source: this)))
		.Invoke(s => s.SetBinding(Slider.MaximumTrackColorProperty, new Binding(nameof(FredaView.BookForegroundBrush), source: FredaView.Instance)))
		.Invoke(s => s.SetBinding(Slider.MinimumTrackColorProperty, new Binding(nameof(FredaView.BookMidBrush), source: FredaView.Instance)));

	private void ShowStatus(string text)
	{
		if (lbStatus != null) lbStatus.Text = text;
	}

	/// <summary>Starts the engine in the book's language; once it is ready, reading starts when playing.</summary>
	private void Initialise()
	{
		string engine = StorageHelper.GetSetting("ReadAloudEngine", "");
		FredaTTS.InitialiseTTS(bvm.Language, engine == "" ? null : engine, (installedVoices, availableEngines) => DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			voices = installedVoices;
			engines = availableEngines;
			ShowStatus(Voice().Split(" LANGUAGE")[0]);
			if (playing) SpeakParagraph();
		}), error => DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			ShowStatus(FredaView.GetLocalizedString("ReadAloud_Error") + " " + error);
			if (playing) PauseCommand.Execute(null);
		}));
	}

	/// <summary>The chosen voice when the engine has it, else its first.</summary>
	private string Voice()
	{
		string chosen = StorageHelper.GetSetting("ReadAloudVoice", "");
		return voices.Contains(chosen) ? chosen : voices.FirstOrDefault() ?? "";
	}

	/// <summary>Speaks from wdParagraph to the start of the next paragraph, with the page breaks on the way.</summary>
	private void SpeakParagraph()
	{
		var vm = MainViewModel.Instance;
		if (page.AutoRead_PageHasBeenClosed())
		{
			StopCommand.Execute(null);
			return;
		}
		if (!playing || wdParagraph?.wr == null || wdParagraph.wr.isInvalid || wdParagraph.wr.isTBD) return;
		WordDetails first = new WordDetails(), last = new WordDetails();
		WordRef end = wrSelectionEnd == null && vm.GetNextParagraph(bvm.BookId, wdParagraph.wr, ref first, ref last) ? first.wr : null;
		bool describeImages = vm.GetSettingValue("readalouddescribesimages") is true;
		var text = new StringBuilder();
		var pageBreaks = new List<Tuple<int, WordRef>>();
		WordRef pageEnd = vm.NextPage(bvm.BookId, wdParagraph.wr);
		WordDetails wd = wdParagraph;
		while (wd?.wr != null && !wd.wr.isInvalid && !wd.wr.isTBD && (end == null || BookReaderPage.Before(wd.wr, end)))
		{
			if (!pageEnd.isInvalid && !pageEnd.isTBD && !BookReaderPage.Before(wd.wr, pageEnd))
			{
				pageBreaks.Add(Tuple.Create(text.Length, wd.wr));
				pageEnd = vm.NextPage(bvm.BookId, wd.wr);
			}
			if (!wd.isImage) text.Append(wd.text).Append(' ');
			else if (describeImages && wd.isRealImage) text.Append(wd.text).Append(". ");
			if (wrSelectionEnd != null && !BookReaderPage.Before(wd.endWordRef, wrSelectionEnd))
			{
				wd = null;
				break;
			}
			WordRef next = vm.GetNextWord(bvm.BookId, wd.endWordRef);
			wd = next == null || next.isTBD || next.isInvalid ? null : vm.GetDetailsForNextBookmarkableWord(next, bvm.BookId);
		}
		wdAfter = wd;
		page.AutoRead_ChangePageIfNecessary(wdParagraph.wr);
		int thisUtterance = ++utterance;
		App.LogMessage("INFO: ReadAloudController: reading from " + wdParagraph.wr + ", " + pageBreaks.Count + " page break(s)");
		FredaTTS.Speak(text.ToString(), Voice(), Speed, Pitch, status => DispatcherHelper.CheckBeginInvokeOnUI(() => Finished(thisUtterance, status)),
			pageBreaks, wr => DispatcherHelper.CheckBeginInvokeOnUI(() => { if (thisUtterance == utterance) page.AutoRead_ChangePageIfNecessary(wr); }));
	}

	/// <summary>A paragraph read to its end goes on to the next (the end of the book or selection pauses); an error pauses.</summary>
	private void Finished(int thisUtterance, FredaTTS.SpeechCompletionStatus status)
	{
		if (thisUtterance != utterance || !playing) return;
		if (status == FredaTTS.SpeechCompletionStatus.Error)
		{
			ShowStatus(FredaView.GetLocalizedString("ReadAloud_Error"));
			PauseCommand.Execute(null);
			return;
		}
		if (status != FredaTTS.SpeechCompletionStatus.OK) return;
		bool background = App.ApplicationSuspended && MainViewModel.Instance.GetSettingValue("continuereadinginbackground") is not true;
		if (wdAfter != null) wdParagraph = wdAfter;
		if (wdAfter == null || background) PauseCommand.Execute(null);
		else SpeakParagraph();
	}

	/// <summary>Moves to the next or previous paragraph, and reads from there when playing.</summary>
	private void Skip(bool forward)
	{
		WordDetails first = new WordDetails(), last = new WordDetails();
		if (wdParagraph?.wr == null) return;
		if (!(forward ? MainViewModel.Instance.GetNextParagraph(bvm.BookId, wdParagraph.wr, ref first, ref last) : MainViewModel.Instance.GetPreviousParagraph(bvm.BookId, wdParagraph.wr, ref first, ref last))) return;
		wdParagraph = first;
		page.AutoRead_ChangePageIfNecessary(first.wr);
		if (!playing) return;
		utterance++;
		FredaTTS.Interrupt();
		SpeakParagraph();
	}

	private void ChooseVoice()
	{
		page.ShowChoicesPopup(null, FredaView.GetLocalizedString("ReadAloud_ChooseVoice"), voices.Select(v => (v.Split(" LANGUAGE")[0], (Action)(() =>
		{
			StorageHelper.StoreSetting("ReadAloudVoice", v, true);
			ShowStatus(v.Split(" LANGUAGE")[0]);
		}))));
	}

	/// <summary>Another engine starts afresh (its voices differ), reading on when playing.</summary>
	private void ChooseEngine()
	{
		page.ShowChoicesPopup(null, FredaView.GetLocalizedString("ReadAloud_ChooseEngine"), engines.Select(e => (e, (Action)(() =>
		{
			StorageHelper.StoreSetting("ReadAloudEngine", e, true);
			utterance++;
			FredaTTS.Abort();
			FredaTTS.Shutdown();
			Initialise();
		}))));
	}

	private void ReadAloudController_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		// The rate and pitch apply from the next paragraph read.
		if (e.PropertyName == nameof(Speed) || e.PropertyName == nameof(Pitch))
			StorageHelper.StoreSetting(e.PropertyName == nameof(Speed) ? "ReadAloudRate" : "ReadAloudPitch", (e.PropertyName == nameof(Speed) ? Speed : Pitch).ToString("#", new CultureInfo("en-US")), true);
	}
}
