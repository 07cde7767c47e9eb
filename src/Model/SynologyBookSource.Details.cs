/*
 * Exposes a Synology source's host, port and https flag as named string details for the details
 * popup, converting them to and from text. Other names, including user name and password, go to
 * the base class.
 */
namespace Freda_Maui.Model;

/// <summary>The details of a Synology source that its details popup edits.</summary>
public partial class SynologyBookSource
{
	public override string[] DetailNames => new[] { "host", "port", "https", "username", "password" };

	public override string GetDetail(string name)
	{
		return name switch { "host" => GetHost(), "port" => GetPort().ToString(), "https" => GetIsHttps().ToString(), _ => base.GetDetail(name) };
	}

	public override void SetDetail(string name, string value)
	{
		switch (name)
		{
			case "host": SetHost(value); break;
			// Text that is not a number keeps the current port.
			case "port": SetPort(int.TryParse(value, out int p) ? p : GetPort()); break;
			// Only text that parses as true turns https on, so "yes" turns it off.
			case "https": SetIsHttps(bool.TryParse(value, out bool b) && b); break;
			default: base.SetDetail(name, value); break;
		}
	}

	public override List<List<object>> BookIdsAndAttributesForEntries(IEnumerable<SourceCatalogEntry> entries) =>
		SynologyDirEntry.BookIdsAndAttributesForEntries(entries, _name);
}
