using System.Xml.Serialization;

namespace Freda_Maui.Model;

/// <summary>A set of settings by name: all of them with their defaults, or only those loaded into it.</summary>
public class Settings
{
	private readonly List<Setting> items = new();

	public Settings(bool initialiseDefaults = true)
	{
		if (initialiseDefaults)
		{
			foreach (var kv in Setting.Catalogue)
			{
				items.Add(new Setting(kv.Key, kv.Value.defaultValue));
			}
		}
	}

	public int Count => items.Count;

	public string this[int i] => items[i].name;

	public Setting this[string name] => items.FirstOrDefault(s => s.name == name);

	/// <summary>Sets the value of the named setting, adding it when the set does not hold it.</summary>
	public void Set(string name, object value)
	{
		var s = this[name];
		if (s == null) items.Add(new Setting(name, value));
		else s.value = value;
	}

	/// <summary>Takes each row of a known setting whose value parses; others are logged and skipped.</summary>
	public void LoadFromSettingsRows(List<SettingsRow> rows)
	{
		foreach (var row in rows)
		{
			if (!Setting.Catalogue.TryGetValue(row.SettingName, out var entry))
			{
				App.LogMessage("ERROR: Settings.LoadFromSettingsRows: unknown setting " + row.SettingName);
				continue;
			}
			object v = Setting.ParseSettingValueForType(row.SettingName, entry.type, row.SettingValue);
			if (v != null) Set(row.SettingName, v);
		}
	}

	public IEnumerable<SettingsRow> SaveToSettingsRows(string presetName)
	{
		return items.Select(s => new SettingsRow(presetName, s.name, s.valueString)).ToList();
	}
}

/// <summary>A stored setting value of a preset ("" for the current settings, "#" + book id for a book's own).</summary>
public class SettingsRow
{
	public SettingsRow()
	{
	}

	public SettingsRow(string presetName, string settingName, string settingValue)
	{
		PresetName = presetName;
		SettingName = settingName;
		SettingValue = settingValue;
	}

	[XmlAttribute]
	public string PresetName { get; set; } = "";
	[XmlAttribute]
	public string SettingName { get; set; } = "";
	[XmlAttribute]
	public string SettingValue { get; set; } = "";
}

public class PresetDescription
{
	public PresetDescription(string name, Settings settings)
	{
		Name = name;
		Settings = settings;
	}

	public string Name { get; }
	public Settings Settings { get; }
}
