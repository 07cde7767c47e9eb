namespace Freda_Maui.Model;

/// <summary>
/// The open book and the helpers the model uses for files and names.
/// </summary>
public static partial class FredaModel
{
	/// <summary>A hash of the string that is the same on every run and every machine (unlike string.GetHashCode).</summary>
	public static int GetHashCodeForString(string s)
	{
		int hash = 0;
		foreach (char ch in s ?? "")
		{
			hash = unchecked(hash * 31 + ch);
		}
		return hash;
	}
}
