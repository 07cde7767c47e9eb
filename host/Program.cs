// The example host: does the phone's part and no more. Installs the device host stand-in, starts the app
// at a phone size, then executes each line typed on standard input, "CommandName [argument]", as a tap on a
// button bound to that command would; "key <code>", "wheel <delta>", "tap <x> <y>", "hold <x> <y>", "swipe <dx> <dy>" and "drag <id> <dx> <dy>" are input on the reader,
// "Speed <n>" sets the running reading mode's speed, "frame" writes the reader's frame, "setting <name> <value>"
// changes a setting as the settings page would, "fill", "press" and "tick" are input on the top popup, "pick <path>"
// is the file the picker returns next, "entry <title>" taps the source navigator's entry, "book <title>" the library's book row, "open <address>" opens a link with the app as the system does, "signin cancel" (or "signin ok") has the user cancel (or agree to) the next
// sign-ins, "ui <id> [value]" taps or sets a control of the page shown, "back" is the device's back button.
// After each line a new reader frame is written to <data>/frames (and the speed reader's word is printed), and a new popup's texts are printed. Ends at end of input.
using System.Windows.Input;
using Freda_Maui;
using Freda_Maui.Stubs.Host;
using Freda_Maui.View;
using Freda_Maui.View.Pages;
using Freda_Maui.ViewModel;
using Microsoft.Maui.Controls;

string dataFolder = Path.Combine(Path.GetTempPath(), "freda-host");
for (int i = 0; i < args.Length - 1; i++)
{
	if (args[i] == "--data") dataFolder = Path.GetFullPath(args[i + 1]);
}

var app = StartApp(dataFolder);
string framesFolder = Directory.CreateDirectory(Path.Combine(dataFolder, "frames")).FullName;
int frameNumber = 0;
object? lastFrameWritten = null;
object? lastPopupPrinted = null;

string? line;
while ((line = Console.ReadLine()) != null)
{
	line = line.Trim();
	if (line.Length == 0) continue;
	string name = line.Split(' ', 2)[0];
	string? argument = line.Length > name.Length ? line.Substring(name.Length + 1).Trim() : null;
	Console.WriteLine("> " + line);
	DeviceHost.Dispatcher.Invoke(() =>
	{
		var grid = BookReaderPage.Static?.canvasGrid;
		string[] a = (argument ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (name == "key" && grid != null) grid.RaiseKeyDown(int.Parse(a[0]), a.Contains("shift"), a.Contains("ctrl"));
		else if (name == "wheel" && grid != null) grid.RaiseMouseWheel(double.Parse(a[0]));
		else if (name == "tap" && grid != null) grid.RaiseTap(new Point(double.Parse(a[0]), double.Parse(a[1])));
		else if (name == "hold" && grid != null) grid.RaiseSecondaryAction(new Point(double.Parse(a[0]), double.Parse(a[1])));
		else if (name == "swipe" && grid != null) Touch.Swipe(grid, new Point(grid.Width / 2, grid.Height / 2), double.Parse(a[0]), double.Parse(a[1]));
		else if (name == "drag" && a.Length > 2) Drag(a[0], double.Parse(a[1]), double.Parse(a[2]));
		else if (name == "frame") lastFrameWritten = null;
		else if (name == "ui") Console.WriteLine("host: " + Touch.Use(Freda_Maui.View.FredaView.GetCurrentPage(), a.ElementAtOrDefault(0) ?? "", argument != null && argument.Contains(' ') ? argument.Substring(argument.IndexOf(' ') + 1) : null));
		else if (name == "back") Shell.Current.SendBackButtonPressed();
		else if (name == "setting" && a.Length > 1) MainViewModel.Instance.ApplySettingCommand.Execute(Tuple.Create(a[0], (object)string.Join(' ', a.Skip(1))));
		else if (name == "pick") DeviceHost.FileToPick = argument;
		else if (name == "entry") TapEntry(argument ?? "");
		else if (name == "book") TapBook(argument ?? "");
		else if (name == "open" && Uri.TryCreate(argument, UriKind.Absolute, out var link)) app.SendOnAppLinkRequestReceived(link);
		else if (name == "signin") DeviceHost.SignInCancelled = argument == "cancel";
		else if (name == "fill" || name == "press" || name == "tick") InputOnPopup(name, argument ?? "");
		else Execute(name, argument);
	});
	DeviceHost.Dispatcher.Drain();
	Thread.Sleep(500);
	DeviceHost.Dispatcher.Drain();
	WriteFrame();
	PrintPopup();
}
// Background work (such as the throttled save of the library) is given time to finish.
Thread.Sleep(1000);
DeviceHost.Dispatcher.Drain();
Console.WriteLine("host: end of input");
return 0;

// Writes the reader's last frame as the next frames/frame-NNNN.png when it is new.
void WriteFrame()
{
	DeviceHost.Dispatcher.Invoke(() =>
	{
		var canvas = BookReaderPage.Static?.canvasView;
		if (canvas?.LastFrame == null || canvas.LastFrame == lastFrameWritten) return;
		string path = Path.Combine(framesFolder, $"frame-{++frameNumber:D4}.png");
		canvas.WriteLastFrameAsPng(path);
		lastFrameWritten = canvas.LastFrame;
		Console.WriteLine($"host: wrote {path} (reader at {BookReaderPage.CurrentRenderPosition})");
	});
	// The speed reader's word box, as the screen shows it.
	DeviceHost.Dispatcher.Invoke(() =>
	{
		var word = (BookReaderPage.Static as IVisualTreeElement)?.GetVisualTreeDescendants().OfType<Label>().FirstOrDefault(l => l.Parent is Border);
		if (BookReaderPage.Static?.AutoReader != null && word != null) Console.WriteLine($"host: speed read word '{word.Text.Trim()}'");
	});
}

// Prints the texts of the popup on top when it is new: labels, [buttons], <entries> and (media players).
void PrintPopup()
{
	DeviceHost.Dispatcher.Invoke(() =>
	{
		var popup = FredaView.GetTopPopup(null);
		if (popup == lastPopupPrinted) return;
		lastPopupPrinted = popup;
		if (popup == null) return;
		var texts = ((IVisualTreeElement)popup).GetVisualTreeDescendants().Select(e => e switch { Label l => l.Text, Button b => "[" + b.Text + "]", Entry en => "<" + en.Text + ">",
			CommunityToolkit.Maui.Views.MediaElement m => $"(player of {Path.GetFileName(m.Source?.Path)}{(m.HeightRequest > 0 ? $", {m.HeightRequest} high" : "")})", _ => null });
		Console.WriteLine("host: popup: " + string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t))));
	});
}

static Application StartApp(string dataFolder)
{
	Directory.CreateDirectory(dataFolder);
	DeviceHost.Install(dataFolder);
	new MainActivity();
	var app = DeviceHost.StartApp(MauiProgram.CreateMauiApp);
	var until = DateTime.UtcNow.AddSeconds(60);
	while (!(MainViewModel.Instance?.isInitialised ?? false) && DateTime.UtcNow < until)
	{
		Thread.Sleep(20);
	}
	DeviceHost.Dispatcher.Drain();
	return app;
}

// A finger drags the element of that automation id (e.g. SelectionHandleEnd) by dx, dy layout units, in two steps.
static void Drag(string id, double dx, double dy)
{
	var element = (Freda_Maui.View.FredaView.GetCurrentPage() as IVisualTreeElement)?.GetVisualTreeDescendants().OfType<View>().FirstOrDefault(v => v.AutomationId == id);
	if (element?.GestureRecognizers.OfType<PanGestureRecognizer>().FirstOrDefault() is not IPanGestureController pan)
	{
		Console.WriteLine($"host: nothing to drag named {id}");
		return;
	}
	pan.SendPanStarted(element, 1);
	pan.SendPan(element, dx / 2, dy / 2, 1);
	pan.SendPan(element, dx, dy, 1);
	pan.SendPanCompleted(element, 1);
}

// A tap on the button: pressed, released and clicked.
static void Tap(IButtonController button)
{
	button.SendPressed();
	button.SendReleased();
	button.SendClicked();
}

// "fill <n> <text>" types the text into the n-th (from 0) entry of the top popup; "press <text>" taps its button of that text
// (or function, or colour number), or its image button of that glyph, or, when it has none, the first button inside the
// page's element of that name (the start page's licence banner gdPremiumFeaturesLocked), or with no popup the page's menu
// item of that function (the reader's text actions menu); "tick" ticks (or unticks) its check box.
static void InputOnPopup(string name, string argument)
{
	var popup = Freda_Maui.View.FredaView.GetTopPopup(null) as IVisualTreeElement;
	var views = popup?.GetVisualTreeDescendants() ?? [];
	string[] a = argument.Split(' ', 2);
	if (name == "fill" && int.TryParse(a[0], out int n) && views.OfType<Entry>().ElementAtOrDefault(n) is { } entry) entry.Text = a.Length > 1 ? a[1] : "";
	else if (name == "press" && views.OfType<Button>().FirstOrDefault(b => string.Equals(b.Text, argument, StringComparison.OrdinalIgnoreCase) || b.CommandParameter?.ToString() == argument) is { } button) Tap(button);
	else if (name == "press" && views.OfType<ImageButton>().FirstOrDefault(b => (b.Source as FontImageSource)?.Glyph == argument) is Microsoft.Maui.IButton imageButton) imageButton.Clicked();
	else if (name == "press" && FredaView.GetCurrentPage() is { } page && (Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(page)?.FindByName(argument) as IVisualTreeElement)?.GetVisualTreeDescendants().OfType<Microsoft.Maui.IButton>().FirstOrDefault() is { } named) named.Clicked();
	else if (name == "press" && popup == null && (FredaView.GetCurrentPage() as IVisualTreeElement)?.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.CommandParameter as string == argument) is { } item) Tap(item);
	else if (name == "tick" && views.OfType<CheckBox>().FirstOrDefault() is { } box) box.IsChecked = !box.IsChecked;
	else Console.WriteLine($"host: no popup input for {name} {argument}");
}

// "entry <title>": a tap on the entry of that title in the source shown.
static void TapEntry(string title)
{
	if (MainViewModel.Instance.CurrentSource?.Items.FirstOrDefault(e => e.Title == title) is { } entry) SourceNavigatorContentView.EntryTapped(entry);
	else Console.WriteLine($"host: no entry {title}");
}

// "book <title>": a tap on the library's book row of that title.
static void TapBook(string title)
{
	if (MainViewModel.Instance.LibraryFilteredList.OfType<BookViewModel>().FirstOrDefault(b => b.BookTitle == title) is { } bvm) BookListContentView.BookTapped(new FredaGrid { ActionParameter = bvm });
	else Console.WriteLine($"host: no book {title}");
}

// A command of that name on MainViewModel.Instance, else on its CurrentBook, else on its CurrentSource, else on the
// reader's running reading mode (its AutoReader); a number property of that name there is set, as a slider bound to it would.
static void Execute(string name, string? argument)
{
	var vm = MainViewModel.Instance;
	// A command that only a premium feature's control reaches goes through that control's check: while they are locked, the premium features message.
	if (new Dictionary<string, string> { ["FindTextCommand"] = "search", ["SetBookmarkCommand"] = "bookmark", ["ClearBookmarkCommand"] = "bookmark", ["SetHighlightCommand"] = "highlight", ["ClearHighlightCommand"] = "highlight" }.TryGetValue(name, out string? feature) && BookReaderPage.PremiumFeatureIsLocked(feature)) return;
	foreach (object? target in new object?[] { vm, vm?.GetType().GetProperty("CurrentBook")?.GetValue(vm), vm?.GetType().GetProperty("CurrentSource")?.GetValue(vm), BookReaderPage.Static?.AutoReader })
	{
		if (target?.GetType().GetProperty(name)?.GetValue(target) is ICommand command)
		{
			if (command.CanExecute(argument))
			{
				command.Execute(argument);
			}
			else
			{
				Console.WriteLine($"host: {name} can't execute now");
			}
			return;
		}
		if (target?.GetType().GetProperty(name) is { PropertyType.Name: "Double", CanWrite: true } property && double.TryParse(argument, System.Globalization.CultureInfo.InvariantCulture, out double value))
		{
			property.SetValue(target, value);
			return;
		}
	}
	Console.WriteLine($"host: unknown command {name}");
}
