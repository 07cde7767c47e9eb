namespace Freda_Maui.Model;

// The sources kept elsewhere: their names and details for the sources list. The OPDS, Calibre,
// Dropbox and OneDrive sources are browsed (OpdsCatalogBookSource.cs, CloudFolderBookSource.cs);
// Google Drive and websites open in the browser.

/// <summary>Google Drive: opened in the browser.</summary>
public partial class GoogleDriveBookSource : BookSource
{
	public const string SourceTypeName = "GoogleDrive";

	public GoogleDriveBookSource(string name, bool isHidden) : base(name, isHidden)
	{
	}

	public override string CreateStringFromSource() => Line();

	public override string GetSourceTypeName() => SourceTypeName;
}

/// <summary>A source at a web address, with the HTTP user name and password kept for it.</summary>
public abstract partial class AddressBookSource : BookSource
{
	protected string _address;

	protected AddressBookSource(string name, bool isHidden, string address) : base(name, isHidden)
	{
		_address = address ?? "";
	}

	public override string CreateStringFromSource() => Line(_address);

	public override string GetSubtitleLabel() => _address;

	public override string[] DetailNames => new[] { "website", "username", "password" };

	public override string GetDetail(string name) => name == "website" ? _address : base.GetDetail(name);

	public override void SetDetail(string name, string value)
	{
		if (name == "website") _address = value;
		else base.SetDetail(name, value);
	}
}

/// <summary>A website: its home page opens in the browser.</summary>
public partial class WebsiteBookSource : AddressBookSource
{
	public const string SourceTypeName = "Website";

	public WebsiteBookSource(string name, bool isHidden, string address) : base(name, isHidden, address)
	{
	}

	public override string GetSourceTypeName() => SourceTypeName;

	public string GetHomeUrl() => _address;
}

/// <summary>An OPDS catalogue at its feed address.</summary>
public partial class OpdsCatalogBookSource : AddressBookSource
{
	public const string SourceTypeName = "OpdsCatalog";

	public OpdsCatalogBookSource(string name, bool isHidden, string address) : base(name, isHidden, address)
	{
	}

	public override string GetSourceTypeName() => SourceTypeName;
}

/// <summary>A Calibre content server, whose catalogue is OPDS at its address.</summary>
public partial class CalibreBookSource : OpdsCatalogBookSource
{
	public new const string SourceTypeName = "Calibre";

	public CalibreBookSource(string name, bool isHidden, string address) : base(name, isHidden, address)
	{
	}

	public override string GetSourceTypeName() => SourceTypeName;
}

/// <summary>A Dropbox account, at the folder last shown.</summary>
public partial class DropBoxBookSource : CloudFolderBookSource
{
	public const string SourceTypeName = "DropBox";

	public DropBoxBookSource(string name, bool isHidden, string currentPath) : base(name, isHidden, currentPath)
	{
	}

	public override string GetSourceTypeName() => SourceTypeName;
}

/// <summary>A OneDrive account, at the folder last shown.</summary>
public partial class SkyDriveBookSource : CloudFolderBookSource
{
	public const string SourceTypeName = "OneDrive";

	public SkyDriveBookSource(string name, bool isHidden, string currentPath) : base(name, isHidden, currentPath)
	{
	}

	public override string GetSourceTypeName() => SourceTypeName;
}
