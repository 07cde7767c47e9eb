/*
 * Builds the settings panel as a strip of section buttons above a scrolling column, and refills
 * that column whenever a section is chosen. Each setting row gets a control made by NewControl
 * from the setting's catalogue type. A user change goes through that control's changed callback to
 * the view model's ApplySettingCommand on a new thread. Changes the view model reports come back
 * through the _Shows callbacks, and _Refreshing stops them from being applied again. Typed text is
 * held in the static _PendingEntries list and committed on unfocus, on a section change, or from
 * OnExitedContainingPage. Preset actions call view model commands, and PresetsChanged rebuilds the
 * presets section.
 */
using Freda_Maui.Model;
using Freda_Maui.ViewModel;
using SkiaSharp;

namespace Freda_Maui.View;

/// <summary>
/// The settings, a section at a time: a row of section buttons, then for each setting of the shown
/// section its name, a control for its type (switch, stepper, picker, colour chooser, text entry; a
/// "book value or ..." setting also gets a switch for the book's value), its value and its
/// documentation. A change is applied at once. The presets section saves the current settings as a
/// preset, applies, reorders and deletes presets, and keeps the open book's own preset. Each control's
/// AutomationId is its setting's name ("name/book" for the book value switch, "name/rgb" for a colour's
/// text), the section buttons' "section/key" and the presets' "preset/...".
/// </summary>
public class SettingsContentView : ContentView, IFredaContentView
{
	/// <summary>The sections: the key that names them (their menu function), their title and their settings.</summary>
	public static readonly (string key, string title, string[] settings)[] Sections =
	{
		("textappearance", "SettingsPageSection_Text", new[] { "fontname", "fontsize", "forceboldtext", "fgcolor", "bgcolor", "hrefcolor", "bookstyleoverridescolours", "linespacing", "wordspacing", "alignment", "indentfirstline", "linebreakafterpara" }),
		("textlayout", "SettingsPageSection_Layout", new[] { "textcolumnsportrait", "textcolumnslandscape", "pagepaddingtop", "pagepaddingbottom", "pagepaddingleft", "pagepaddingright", "pagepaddingbetweencolumns", "hyphenate", "textdirection" }),
		("readingpage", "SettingsPageSection_ReadingPage", new[] { "pagenumberstyle", "pagechangemotion", "brightness", "fullscreenmode", "chosenorientation", "dontsleep", "displaybackgroundimages", "recolourmonochromeimages", "usesnakes", "trimpdfmargins" }),
		("screencontrols", "SettingsPageSection_ScreenControls", new[] { "tapcornertopleftaction", "tapcentretopaction", "tapcornertoprightaction", "tapcentreleftaction", "tapmiddleaction", "tapcentrerightaction", "tapcornerbottomleftaction", "tapcentrebottomaction", "tapcornerbottomrightaction", "taplinkaction", "swipeaction", "touchsensitivity" }),
		("controls", "SettingsPageSection_Controls", new[] { "readingmode", "dictionarysettings", "translatesettings", "accessiblemenu", "speakselectedtext", "readalouddescribesimages", "lockscreenwhilereadingaloud", "continuereadinginbackground" }),
		("keyboard", "SettingsPageSection_Keys", new[] { "spacekeychangespage", "keysettings" }),
		("behaviour", "SettingsPageSection_Behaviour", new[] { "uitheme", "uithemeisdark", "uibackground", "booksourceitembehaviour", "autosync", "password", "lowmemorymode" }),
		("bookprocessing", "SettingsPageSection_BookProcessing", new[] { "cssrenderingmode", "encoding", "logogrammode", "hyphenationrules" }),
		("presets", "SettingsPageSection_Presets", Array.Empty<string>()),
	};

	/// <summary>The range and step of each whole-number setting's stepper; a value out of it shows as the nearest end.</summary>
	static readonly Dictionary<string, (int min, int max, int step)> StepperRanges = new()
	{
		["fontsize"] = (6, 72, 1), ["linespacing"] = (80, 300, 10), ["wordspacing"] = (50, 300, 10),
		["textcolumnsportrait"] = (1, 4, 1), ["textcolumnslandscape"] = (1, 4, 1),
		["pagepaddingtop"] = (0, 200, 2), ["pagepaddingbottom"] = (0, 200, 2), ["pagepaddingleft"] = (0, 200, 2), ["pagepaddingright"] = (0, 200, 2), ["pagepaddingbetweencolumns"] = (0, 200, 2),
		["brightness"] = (10, 100, 10), ["touchsensitivity"] = (1, 10, 1),
	};

	/// <summary>
	/// These are the choices for the tap...action settings that have no Choices entry;
	/// taplinkaction has its own entry, so it gets Follow, Ask and Ignored instead.
	/// </summary>
	static readonly string[] TapActions = { "PageForward", "PageBackward", "StepForward", "StepBackward", "ChapterForward", "ChapterBackward", "AddBookmark", "AddAnnotation", "Settings", "Goto", "TOC", "Find", "BrightnessUp", "BrightnessDown", "ToggleFullScreen", "ToggleSwipeAction", "AutoScroll", "SpeedRead", "ReadAloud", "OpenShortcuts", "TapIgnored" };

	/// <summary>The choices of the settings held as the key of a "Setting_Value_" text.</summary>
	static readonly Dictionary<string, string[]> Choices = new()
	{
		["alignment"] = new[] { "Justified", "Left", "Right", "Centred" },
		["booksourceitembehaviour"] = new[] { "Open", "Download", "Ask" },
		["chosenorientation"] = new[] { "Automatic", "Portrait", "Landscape" },
		["cssrenderingmode"] = new[] { "Full", "Simplified" },
		["pagechangemotion"] = new[] { "Slide", "Pan", "Spin", "Scroll", "PageTurn", "PageChangeNone" },
		["readingmode"] = new[] { "Tap", "AutoScroll", "SpeedRead", "ReadAloud" },
		["swipeaction"] = new[] { "ChangePage", "ChangePageLeftRightOnly", "ChangePageUpDownOnly", "Select", "SwipeIgnored" },
		["taplinkaction"] = new[] { "Follow", "Ask", "Ignored" },
		["uibackground"] = new[] { "SourcesBackgroundNone", "Bookshelf", "Paper", "Wood", "Water", "Fire" },
	};

	string? _SectionKey;
	/// <summary>
	/// This is true only while a _Shows callback puts a value on the controls, so the change events
	/// that this raises are not applied again as user changes.
	/// </summary>
	bool _Refreshing;
	/// <summary>
	/// LoadSections empties and refills this column for each section.
	/// </summary>
	readonly VerticalStackLayout sectionContent = new() { Padding = 8, Spacing = 4 };
	/// <summary>Of each setting of the shown section: how to show a value on its controls and value text.</summary>
	readonly Dictionary<string, Action<object>> _Shows = new();
	/// <summary>Text entries typed in and not yet applied: applied when their section or page is left.</summary>
	static readonly List<Entry> _PendingEntries = new();

	public SettingsContentView()
	{
		// The panel is eight layout units wide.
		WidthRequest = FredaView.Instance.LayoutUnit * 8;
		var buttons = new HorizontalStackLayout { Spacing = 2 };
		foreach (var s in Sections)
		{
			// There is one button per section, and each lambda captures its own loop variable, so
			// every button loads its own section.
			var b = new Button { Text = FredaView.GetLocalizedString(s.title), AutomationId = "section/" + s.key, FontSize = 10, Padding = 2 };
			b.Clicked += (o, e) => LoadSections(s.key);
			buttons.Children.Add(b);
		}
		var content = new ScrollView { Content = sectionContent };
		// Row 0 (auto height) holds the horizontally scrolling button strip and row 1 (star) holds
		// the section content; only the content needs an explicit row.
		Content = new Grid
		{
			RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
			Children = { new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = buttons }, content },
		};
		Grid.SetRow(content, 1);
		// The view model events are only subscribed while the view is loaded, and are dropped on
		// Unloaded. A reload keeps the shown section, because the first section is loaded only
		// when none has been shown yet.
		Loaded += (o, e) =>
		{
			MainViewModel.Instance.SettingsChanged += OnSettingsChanged;
			MainViewModel.Instance.PresetsChanged += OnPresetsChanged;
			if (NoSectionLoaded()) LoadSections(Sections[0].key);
		};
		Unloaded += (o, e) =>
		{
			MainViewModel.Instance.SettingsChanged -= OnSettingsChanged;
			MainViewModel.Instance.PresetsChanged -= OnPresetsChanged;
		};
	}

	public bool NoSectionLoaded() => _SectionKey == null;

	/// <summary>Shows the section of that key; an unknown key or null shows the first section.</summary>
	public void LoadSections(string? sectionKey)
	{
		// FirstOrDefault on this array of value tuples gives a default tuple with a null key when
		// nothing matches, so the null key below is the not-found test.
		var section = Sections.FirstOrDefault(s => s.key == sectionKey);
		if (section.key == null)
		{
			App.LogMessage("ERROR: SettingsContentView.LoadSections: no section '" + sectionKey + "'");
			section = Sections[0];
		}
		_SectionKey = section.key;
		// Pending text must be committed before the old controls are cleared, so text typed in the
		// section being left is still applied.
		OnExitedContainingPage();
		// The old show callbacks are dropped, so OnSettingsChanged only updates controls that are
		// on screen.
		_Shows.Clear();
		sectionContent.Children.Clear();
		sectionContent.Children.Add(NewLabel(FredaView.GetLocalizedString(section.title), 18, true));
		// The presets section lists no settings, so the loop below adds nothing there.
		if (section.key == "presets")
		{
			AddPresetRows();
		}
		foreach (string name in section.settings)
		{
			AddSettingRow(name);
		}
		App.LogMessage("INFO: SettingsContentView: section " + section.key + (section.key == "presets"
			? ": presets " + string.Join(", ", MainViewModel.Instance.GetPresetDescriptions().Select(p => p.Name))
			: ": " + string.Join(", ", section.settings.Select(n => n + " = " + Setting.SettingValueToString(MainViewModel.Instance.GetSettingValue(n), n, true)))));
	}

	/// <summary>Applies the text typed in and not yet entered when the page (or section) that holds it is left.</summary>
	public static void OnExitedContainingPage()
	{
		// The list is copied because each entry's Completed handler removes that entry from
		// _PendingEntries, which would change the list during the loop.
		foreach (var entry in _PendingEntries.ToList())
		{
			entry.SendCompleted();
		}
	}

	static Label NewLabel(string text, double size, bool bold = false)
	{
		var l = new Label { Text = text, FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, LineBreakMode = LineBreakMode.WordWrap };
		// The text colour is bound to FredaView.Instance's UiForegroundBrush, so every label
		// follows that property.
		l.SetBinding(Label.TextColorProperty, new Binding(nameof(FredaView.UiForegroundBrush), source: FredaView.Instance));
		return l;
	}

	void AddSettingRow(string name)
	{
		var value = MainViewModel.Instance.GetSettingValue(name);
		var valueLabel = NewLabel("", 12);
		// The changed callback ignores values raised during a refresh. Otherwise it updates the
		// value text at once and applies a (name, value) tuple through ApplySettingCommand on a
		// new thread.
		var control = NewControl(name, Setting.Catalogue[name].type, value, v =>
		{
			if (_Refreshing) return;
			valueLabel.Text = Setting.SettingValueToString(v, name, true);
			DispatcherHelper.RunOnNewThread(() => MainViewModel.Instance.ApplySettingCommand.Execute(new Tuple<string, object>(name, v)));
		}, out var show);
		// The show callback raises _Refreshing around show, and the finally block resets it even
		// if show throws; the value text is updated afterwards.
		_Shows[name] = v =>
		{
			_Refreshing = true;
			try { show(v); }
			finally { _Refreshing = false; }
			valueLabel.Text = Setting.SettingValueToString(v, name, true);
		};
		valueLabel.Text = Setting.SettingValueToString(value, name, true);
		sectionContent.Children.Add(new VerticalStackLayout
		{
			Padding = new Thickness(0, 4),
			Children =
			{
				NewLabel(FredaView.GetLocalizedString("Setting_Name_" + name), 14, true),
				new HorizontalStackLayout { Spacing = 4, Children = { control, valueLabel } },
				NewLabel(FredaView.GetLocalizedString("Setting_Documentation_" + name), 10),
			},
		});
	}

	/// <summary>
	/// A control for a value of the type: changed gets each new value the user gives, show puts a value
	/// on the control.
	/// </summary>
	Microsoft.Maui.Controls.View NewControl(string name, Type t, object value, Action<object> changed, out Action<object> show)
	{
		if (t == typeof(bool))
		{
			// Any value other than true, including null, shows the switch as off.
			var sw = new Switch { IsToggled = value is true, AutomationId = name };
			sw.Toggled += (o, e) => changed(e.Value);
			show = v => sw.IsToggled = v is true;
			return sw;
		}
		if (t == typeof(int))
		{
			// A name missing from StepperRanges gets 0 to 100 in steps of 1; for example, fontsize
			// gets 6 to 72 in steps of 1. A value that is not an int starts the stepper at min.
			var (min, max, step) = StepperRanges.TryGetValue(name, out var r) ? r : (0, 100, 1);
			var st = new Stepper(min, max, value is int i ? i : min, step) { AutomationId = name };
			st.SetStepperColors(FredaView.Instance.UiForegroundBrush, FredaView.Instance.UiSolidBackgroundBrush, FredaView.Instance.UiMidBrush);
			// The stepper's double is rounded before it is passed on, so 12.0 becomes 12.
			st.ValueChanged += (o, e) => changed((int)Math.Round(e.NewValue));
			show = v => st.Value = v is int n ? n : min;
			return st;
		}
		if (t == typeof(Color))
		{
			// The chooser shows a palette number, or -1 when the colour is not in the palette,
			// while the entry beside it shows the colour as hex text.
			var chooser = new FredaColourChooser(ColourNumberOf(value as Color)) { AutomationId = name }.SetDefaultsForPage();
			var rgb = NewEntry(name + "/rgb", (value as Color)?.ToArgbHex(true) ?? "");
			// A null colour empties the text and clears the chooser's background.
			void ShowColour(Color? c) { rgb.Text = c?.ToArgbHex(true) ?? ""; chooser.BackgroundColor = c; }
			ShowColour(value as Color);
			// Setting rgb.Text queues the entry as pending through TextChanged, so it is removed
			// from the queue straight away; otherwise a later unfocus would apply the same colour
			// again.
			chooser.ColourChanged += (o, e) =>
			{
				if (_Refreshing) return;
				var c = FredaView.ColourForColourNumber(chooser.ColourNumber);
				rgb.Text = c.ToArgbHex(true);
				_PendingEntries.Remove(rgb);
				changed(c);
			};
			rgb.Completed += (o, e) =>
			{
				// Typed text is applied only when it parses as a Color; other text leaves the
				// chooser and the setting unchanged.
				_PendingEntries.Remove(rgb);
				if (Setting.ParseSettingValueForType(name, t, rgb.Text ?? "") is Color c) { chooser.BackgroundColor = c; changed(c); }
			};
			show = v => { chooser.ColourNumber = ColourNumberOf(v as Color); ShowColour(v as Color); };
			return new HorizontalStackLayout { Spacing = 4, Children = { chooser, rgb } };
		}
		if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(BookStyleOr<>))
		{
			// The parts are read by reflection from the useBookValue and otherwiseValue fields.
			// These two locals are captured by the switch and by the inner control, so each side
			// rebuilds the value with the latest state of the other side.
			bool useBook = (bool)t.GetField("useBookValue")!.GetValue(value)!;
			object other = t.GetField("otherwiseValue")!.GetValue(value)!;
			var sw = new Switch { IsToggled = useBook, AutomationId = name + "/book" };
			// The inner control is made recursively for the generic argument under the same name,
			// so it keeps the setting's AutomationId. Each change builds a new value from its
			// (useBook, other) constructor.
			var otherControl = NewControl(name, t.GetGenericArguments()[0], other, v => { other = v; changed(Activator.CreateInstance(t, useBook, other)!); }, out var showOther);
			sw.Toggled += (o, e) => { useBook = e.Value; changed(Activator.CreateInstance(t, useBook, other)!); };
			show = v =>
			{
				// Show also refreshes the captured locals, so the next user change combines with
				// the value shown and not with an older one.
				useBook = (bool)t.GetField("useBookValue")!.GetValue(v)!;
				other = t.GetField("otherwiseValue")!.GetValue(v)!;
				sw.IsToggled = useBook;
				showOther(other);
			};
			return new HorizontalStackLayout
			{
				Spacing = 4,
				Children = { NewLabel(FredaView.GetLocalizedString("Setting_ValueLabel_UseBookValue"), 10), sw, NewLabel(FredaView.GetLocalizedString("Setting_ValueLabel_UseOtherwiseValue"), 10), otherControl },
			};
		}
		// Choices are the enum names for an enum type, the installed families for fontname,
		// TapActions for tap...action names without their own Choices entry, or Choices for any
		// other name. For example, tapmiddleaction gets TapActions and alignment gets its four
		// choices; a null result falls through to a text entry.
		string[]? keys = t.IsEnum ? Enum.GetNames(t) : name == "fontname" ? FontFamilies() : name.StartsWith("tap") && name.EndsWith("action") && !Choices.ContainsKey(name) ? TapActions : Choices.GetValueOrDefault(name);
		if (keys != null)
		{
			var list = keys.ToList();
			string current = value?.ToString() ?? "";
			// A current value that is not among the choices is added at the end, so it can still
			// be shown as selected.
			if (!list.Contains(current)) list.Add(current);
			// The picker shows display texts, while list keeps the keys at the same indices.
			var picker = new Picker { AutomationId = name, ItemsSource = list.Select(k => Setting.SettingValueToString(k, name, true)).ToList(), SelectedIndex = list.IndexOf(current) }.SetDefaultsForPage(null, 4);
			picker.SelectedIndexChanged += (o, e) =>
			{
				// An index of -1 (no selection) is ignored. An enum key is parsed back to its enum
				// value, and any other key is passed on as a string.
				if (picker.SelectedIndex >= 0) changed(t.IsEnum ? Enum.Parse(t, list[picker.SelectedIndex]) : list[picker.SelectedIndex]);
			};
			// A value that is not in the list gives index -1, so the picker shows no selection.
			show = v => picker.SelectedIndex = list.IndexOf(v?.ToString() ?? "");
			return picker;
		}
		// Any other type falls back to a text entry, which is masked for the password setting.
		var entry = NewEntry(name, Setting.SettingValueToString(value, name, false));
		entry.IsPassword = name == "password";
		entry.Completed += (o, e) =>
		{
			// The entry is removed from the pending list first, so a later unfocus or section
			// change does not commit it twice.
			_PendingEntries.Remove(entry);
			// Text for a string setting is applied as it stands; other types are parsed, and a
			// null result applies nothing.
			object? v = t == typeof(string) ? entry.Text ?? "" : Setting.ParseSettingValueForType(name, t, entry.Text ?? "");
			if (v != null) changed(v);
		};
		show = v => entry.Text = Setting.SettingValueToString(v, name, false);
		return entry;
	}

	Entry NewEntry(string automationId, string text)
	{
		var entry = new Entry { AutomationId = automationId, Text = text }.SetDefaultsForPage(null, 4);
		// Typing queues the entry once, but not while a show callback is setting the text. Losing
		// focus with queued text raises Completed, and that applies the value.
		entry.TextChanged += (o, e) => { if (!_Refreshing && !_PendingEntries.Contains(entry)) _PendingEntries.Add(entry); };
		entry.Unfocused += (o, e) => { if (_PendingEntries.Contains(entry)) entry.SendCompleted(); };
		return entry;
	}

	/// <summary>The number of the chooser's colour that is the colour, or -1 when none is.</summary>
	static int ColourNumberOf(Color? c)
	{
		// Palette colours 0 to 7 are compared with c by their hex text, so a colour equal to
		// palette colour 3 gives 3, and a null colour gives -1.
		for (int i = 0; i < 8; i++)
		{
			if (c != null && FredaView.ColourForColourNumber(i).ToArgbHex(true) == c.ToArgbHex(true)) return i;
		}
		return -1;
	}

	static string[]? _FontFamilies;

	/// <summary>The font families installed.</summary>
	static string[] FontFamilies() => _FontFamilies ??= SKFontManager.Default.FontFamilies.Distinct().OrderBy(f => f).ToArray();

	void OnSettingsChanged(object? sender, SettingsChangedEventArgs e)
	{
		foreach (var change in e.changes)
		{
			// Item1 is the setting's name and Item3 its new value; only settings of the shown
			// section have a show callback.
			if (_Shows.TryGetValue(change.Item1, out var show)) show(change.Item3);
		}
	}

	void OnPresetsChanged(object? sender, EventArgs e)
	{
		// A preset change rebuilds the presets section through
		// DispatcherHelper.CheckBeginInvokeOnUI; other sections ignore it.
		if (_SectionKey == "presets") DispatcherHelper.CheckBeginInvokeOnUI(() => LoadSections("presets"));
	}

	// PRESETS ***************************************************

	/// <summary>
	/// A row for each preset (apply, up, down, delete), the open book's own preset, and a name entry
	/// with a button that saves the current settings as a preset of that name.
	/// </summary>
	void AddPresetRows()
	{
		var vm = MainViewModel.Instance;
		// The names are kept in the current order; the move buttons index into this list and the
		// save button checks it for names already used.
		var names = vm.GetPresetDescriptions().Select(p => p.Name).ToList();
		foreach (var preset in vm.GetPresetDescriptions())
		{
			// A preset's index is the first position of its name in names.
			int i = names.IndexOf(preset.Name);
			var row = new HorizontalStackLayout { Spacing = 2, Children = { NewLabel(preset.Name, 14, true) } };
			// Apply runs ApplySettingCommand with the preset's settings on a new thread.
			row.Children.Add(NewPresetButton("apply", preset.Name, () => DispatcherHelper.RunOnNewThread(() => vm.ApplySettingCommand.Execute(preset.Settings))));
			// Up and down swap the preset with its neighbour, so up on the first preset and down
			// on the last do nothing.
			row.Children.Add(NewPresetButton("up", preset.Name, () => Move(names, i, i - 1)));
			row.Children.Add(NewPresetButton("down", preset.Name, () => Move(names, i, i + 1)));
			row.Children.Add(NewPresetButton("delete", preset.Name, () => vm.DeletePresetCommand.Execute(preset.Name)));
			sectionContent.Children.Add(row);
		}
		// The open book's preset is stored under "#" plus the book id, and its delete button is
		// added only when the settings store has rows under that name.
		string? bookId = BookLoader.currentBookId;
		if (!string.IsNullOrEmpty(bookId))
		{
			var row = new HorizontalStackLayout { Spacing = 2, Children = { NewLabel(FredaView.GetLocalizedString("Settings_PresetNameThisBook"), 14, true) } };
			row.Children.Add(NewPresetButton("addpresetforthisbook", "", () => vm.SavePresetCommand.Execute(Tuple.Create("#" + bookId, vm.CopyCurrentSettings()))));
			if (SettingsStore.Instance.GetSettingsRows("#" + bookId) != null)
			{
				row.Children.Add(NewPresetButton("delete", "#", () => vm.DeletePresetCommand.Execute("#" + bookId)));
			}
			sectionContent.Children.Add(row);
		}
		var name = new Entry { AutomationId = "preset/name", Placeholder = FredaView.GetLocalizedString("SettingsPage_AddPresetPlaceholderText") }.SetDefaultsForPage(null, 4);
		var message = NewLabel("", 12);
		var save = NewPresetButton("save", "", () =>
		{
			// A name that is empty after trimming, or that starts with the '#' used by book
			// presets, is refused; " #x " trims to "#x" and is refused. A name already in names
			// gets the in-use message, and any other name saves a copy of the current settings.
			string n = name.Text?.Trim() ?? "";
			if (n == "" || n.StartsWith('#')) message.Text = FredaView.GetLocalizedString("SettingsPage_MessagePresetNameMissing");
			else if (names.Contains(n)) message.Text = FredaView.GetLocalizedString("SettingsPage_MessagePresetNameInUse");
			else vm.SavePresetCommand.Execute(Tuple.Create(n, vm.CopyCurrentSettings()));
		});
		sectionContent.Children.Add(new HorizontalStackLayout { Spacing = 2, Children = { name, save } });
		sectionContent.Children.Add(message);
	}

	Button NewPresetButton(string function, string presetName, Action action)
	{
		// The AutomationId is "preset/" plus the function, then "/" plus the preset name when one
		// is given, for example "preset/delete/Night", or "preset/delete/#" for the book's preset.
		var b = new Button { Text = FredaView.GetMenuText(function), AutomationId = "preset/" + function + (presetName == "" ? "" : "/" + presetName) }.SetDefaultsForPage(null, 2);
		b.Clicked += (o, e) => action();
		return b;
	}

	/// <summary>Moves the preset at from to to in the user's order; a move past either end does nothing.</summary>
	static void Move(List<string> names, int from, int to)
	{
		if (to < 0 || to >= names.Count) return;
		// A copy is swapped, so names itself is left unchanged; for example, [A, B, C] with from 1
		// and to 0 sends [B, A, C] to SetPresetOrderCommand.
		var order = names.ToList();
		(order[from], order[to]) = (order[to], order[from]);
		MainViewModel.Instance.SetPresetOrderCommand.Execute(order);
	}
}
