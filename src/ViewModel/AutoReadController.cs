using System.Windows.Input;
using Freda_Maui.View;
using Freda_Maui.View.Pages;

namespace Freda_Maui.ViewModel;

/// <summary>
/// The base of the reader's automatic reading modes (auto-scroll, speed read, read aloud): the autoread
/// ribbon's skip back, play, pause, skip forward and stop buttons, which run the commands each mode sets,
/// and the mode's Speed. Closing the autoread ribbon stops it through StopCommand.
/// </summary>
public class AutoReadController : Freda_Maui.Common.BindableBase
{
	protected Ribbon ribbon;
	protected BookViewModel bvm;
	protected BookReaderPage page;
	protected FredaImageButton playButton, pauseButton;

	private double _Speed;
	public double Speed { get => _Speed; set => SetProperty(ref _Speed, value); }

	public ICommand PlayCommand { get; set; }
	public ICommand PauseCommand { get; set; }
	public ICommand SkipForwardCommand { get; set; }
	public ICommand SkipBackwardCommand { get; set; }
	public ICommand StopCommand { get; set; }

	public AutoReadController(Ribbon ribbon, BookViewModel bvm, BookReaderPage page)
	{
		this.ribbon = ribbon;
		this.bvm = bvm;
		this.page = page;
		ribbon.menuLayout.Children.Clear();
		foreach (var f in new[] { "skipbackward", "play", "pause", "skipforward", "stop" })
		{
			var b = new FredaImageButton().SetButtonGlyph(f, "ViewInstance.BookForegroundBrush", FredaView.Instance.IconSize).SetButtonOpacityEffects();
			b.BackgroundColor = Colors.Transparent;
			b.Clicked += (o, e) => (f switch { "play" => PlayCommand, "pause" => PauseCommand, "skipforward" => SkipForwardCommand, "skipbackward" => SkipBackwardCommand, _ => StopCommand })?.Execute(null);
			ribbon.menuLayout.Children.Add(b);
			if (f == "play") playButton = b;
			if (f == "pause") pauseButton = b;
		}
	}
}
