namespace Freda_Maui.Model;

/// <summary>MD5 hashes as the digest authentication writes them.</summary>
public static class MD5
{
	/// <summary>The lowercase hex MD5 of the string's UTF-8 bytes.</summary>
	public static string GetMd5String(string s) => Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(s)));
}
