/*
 * Holds the current settings under one lock and applies every change to them. Both single and bulk
 * changes go through ApplySettingValues, which checks each value against the setting catalogue and
 * stores the settings once. It then journals the changed values when sync is asked for, and
 * afterwards updates the theme, the device and SettingsChanged listeners on the UI thread. Reads
 * go through GetSettingValue or CopyCurrentSettings, which take the same lock. Presets are read
 * separately from their own stored rows, in the store's order, and announced through
 * PresetsChanged.
 */
using Freda_Maui.Model;
using Freda_Maui.View;

namespace Freda_Maui.ViewModel;

public partial class MainViewModel
{
	/// <summary>
	/// The key under which the current settings are both read at start-up and written after each
	/// change. Presets are read under their own names from the same store.
	/// </summary>
	private const string CURRENT_SETTINGS = "";

	private Settings currentSettings = new Settings();
	private readonly object _SettingsLock = new();

	public event EventHandler<SettingsChangedEventArgs>? SettingsChanged;
	public event EventHandler? PresetsChanged;

	private List<PresetDescription> _PresetDescriptions = new();

	/// <summary>
	/// Runs on the initialisation thread before anything else reads the settings, so it takes no
	/// lock.
	/// </summary>
	private void LoadSettings()
	{
		var rows = SettingsStore.Instance.GetSettingsRows(CURRENT_SETTINGS);
		// With no stored rows, currentSettings keeps the values it was constructed with.
		if (rows != null)
		{
			currentSettings.LoadFromSettingsRows(rows);
		}
	}

	/// <summary>The current value of the setting (a boxed int for whole numbers), or null for an unknown name.</summary>
	public object GetSettingValue(string name)
	{
		lock (_SettingsLock)
		{
			return currentSettings[name]?.value;
		}
	}

	public Settings CopyCurrentSettings()
	{
		lock (_SettingsLock)
		{
			// Round-tripping through rows gives a separate Settings object, which callers may
			// change without the lock. It starts without defaults, so it holds just what was
			// saved.
			var copy = new Settings(initialiseDefaults: false);
			copy.LoadFromSettingsRows(currentSettings.SaveToSettingsRows(CURRENT_SETTINGS).ToList());
			return copy;
		}
	}

	/// <summary>
	/// Sets the setting to the value (a string is parsed for the setting's type), stores it, and
	/// tells the view; journalled for other devices when sync is set. Callable from any thread.
	/// </summary>
	public void ApplySetting(string name, object value, bool syncToOtherDevices)
	{
		ApplySettingValues(new List<Tuple<string, object>> { Tuple.Create(name, value) }, syncToOtherDevices);
	}

	public void ApplySettings(Settings settings, bool syncToOtherDevices)
	{
		var values = new List<Tuple<string, object>>();
		for (int i = 0; i < settings.Count; i++)
		{
			// settings[i] is the i-th setting's name, and indexing by that name gives its entry
			// and value.
			values.Add(Tuple.Create(settings[i], settings[settings[i]].value));
		}
		ApplySettingValues(values, syncToOtherDevices);
	}

	private void ApplySettingValues(List<Tuple<string, object>> values, bool syncToOtherDevices)
	{
		var changes = new List<Tuple<string, object, object>>();
		var journalled = new List<string>();
		lock (_SettingsLock)
		{
			foreach (var (name, value) in values)
			{
				if (!Setting.Catalogue.TryGetValue(name, out var entry))
				{
					App.LogMessage("ERROR: MainViewModel.ApplySetting: unknown setting " + name);
					continue;
				}
				// A string is parsed only for settings whose type is not string. A failed parse or
				// a value of the wrong type is logged and skipped, and the remaining values are
				// still applied.
				object v = value is string s && entry.type != typeof(string) ? Setting.ParseSettingValueForType(name, entry.type, s) : value;
				if (v == null || !entry.type.IsInstanceOfType(v))
				{
					App.LogMessage($"ERROR: MainViewModel.ApplySetting: '{value}' is no value for {name}");
					continue;
				}
				object old = currentSettings[name].value;
				// Unchanged values are dropped here, so nothing is saved, journalled or raised for
				// them.
				if (Equals(old, v)) continue;
				currentSettings[name].value = v;
				changes.Add(Tuple.Create(name, old, v));
				journalled.Add(name);
				// The journal payload alternates each changed setting's name with its value as
				// text.
				journalled.Add(Setting.SettingValueToString(v, name, false));
			}
			// Returns inside the lock when nothing changed, before any save, journal entry or UI
			// update.
			if (changes.Count == 0) return;
			SettingsStore.Instance.SaveSettingsRows(currentSettings.SaveToSettingsRows(CURRENT_SETTINGS));
		}
		if (syncToOtherDevices)
		{
			AddToJournal(new FredaJournalEntry(FredaJournalEntry.ActionType.ApplySettings, true, journalled));
		}
		// The view work is queued after the lock is released, so handlers can read settings
		// without blocking on it.
		DispatcherHelper.CheckBeginInvokeOnUI(() =>
		{
			if (changes.Any(c => c.Item1.StartsWith("uitheme") || c.Item1 == "uibackground"))
			{
				FredaView.Instance.ApplyThemeColours(GetFredaUITheme(), GetFredaUIThemeIsDark());
				Freda_Maui.View.Pages.StartPage.Static?.SetBackgroundImage();
			}
			App.ApplyDeviceSettings(changes.Select(c => c.Item1));
			// Auto-sync is a premium feature: turned on while they are locked, it says so, and nothing syncs.
			if (syncToOtherDevices && PremiumFeaturesLocked && changes.Any(c => c.Item1 == "autosync" && c.Item3 is true))
				Freda_Maui.View.Pages.BookReaderPage.ShowPremiumFeaturesNaggingMessage(FredaView.GetLocalizedString("PremiumFeature_AutosyncMessage"));
			SettingsChanged?.Invoke(this, new SettingsChangedEventArgs(changes));
		});
	}

	// PRESETS ***************************************************

	/// <summary>The user's presets in the user's order.</summary>
	public List<PresetDescription> GetPresetDescriptions()
	{
		// A new list, so callers cannot reorder or change the stored one; the descriptions
		// themselves are shared.
		return new List<PresetDescription>(_PresetDescriptions);
	}

	public void LoadPresetDescriptions()
	{
		var presets = new List<PresetDescription>();
		foreach (string name in SettingsStore.Instance.GetPresetOrder())
		{
			var settings = new Settings(initialiseDefaults: false);
			// A preset with no stored rows still gets a description, holding no values.
			settings.LoadFromSettingsRows(SettingsStore.Instance.GetSettingsRows(name) ?? new List<SettingsRow>());
			presets.Add(new PresetDescription(name, settings));
		}
		// The list is built in full and then swapped in, so readers see either the old list or the
		// new one.
		_PresetDescriptions = presets;
		FireEventsForPresetsChanged();
	}

	public void FireEventsForPresetsChanged()
	{
		PresetsChanged?.Invoke(this, EventArgs.Empty);
	}
}
