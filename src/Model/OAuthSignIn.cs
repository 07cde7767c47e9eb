/*
 * Signs in to an OAuth 2 service and keeps its tokens in settings under the given prefix.
 * GetTokenAsync tries three sources in turn: a stored access token that still has more than a
 * minute left, then a refresh-token grant, then, unless silentOnly, an interactive PKCE
 * authorization-code sign-in. Both grants go through RequestTokenAsync, which stores the access
 * token, its expiry and any refresh token. SignOut and IsNeeded read and clear that same stored
 * state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Freda_Maui.Model;

/// <summary>
/// The OAuth 2 sign-in of a cloud account (authorization code with PKCE, through FredaWebAuthenticator)
/// and its tokens, kept in the settings under the prefix: an access token while it lasts, then one from
/// the refresh token, then, unless silentOnly, a new sign-in.
/// </summary>
public class OAuthSignIn
{
	const string CallbackUri = "freda://signin";

	readonly string _prefix, _clientId, _scope;
	readonly Func<string> _authorizeUri, _tokenUri;

	public OAuthSignIn(string settingPrefix, string clientId, string scope, Func<string> authorizeUri, Func<string> tokenUri)
	{
		(_prefix, _clientId, _scope, _authorizeUri, _tokenUri) = (settingPrefix, clientId, scope, authorizeUri, tokenUri);
	}

	/// <summary>
	/// Only the refresh token counts here, so an expired access token alone does not make a sign-in
	/// needed.
	/// </summary>
	public bool IsNeeded => StorageHelper.GetSetting(_prefix + "_refresh_token", "") == "";

	public void SignOut()
	{
		foreach (string key in new[] { "_access_token", "_refresh_token", "_token_expiry" })
			StorageHelper.RemoveSetting(_prefix + key);
	}

	/// <summary>An access token; throws OAuthUserCancelledException when the user cancels the sign-in, OAuthException when the service refuses.</summary>
	public async Task<string> GetTokenAsync(bool silentOnly)
	{
		// The expiry is stored as UTC ticks, and a token within a minute of it is treated as spent
		// so it cannot lapse during a request.
		if (StorageHelper.GetSettingLong(_prefix + "_token_expiry", 0) > DateTime.UtcNow.AddMinutes(1).Ticks)
			return StorageHelper.GetSetting(_prefix + "_access_token", "");
		string refresh = StorageHelper.GetSetting(_prefix + "_refresh_token", "");
		if (refresh != "")
		{
			try
			{
				return await RequestTokenAsync(new() { ["grant_type"] = "refresh_token", ["refresh_token"] = refresh });
			}
			catch (OAuthException ex)
			{
				App.LogMessage($"INFO: OAuthSignIn: {_prefix}: the refresh token was refused ({ex.StatusCode})");
				// Clearing all three settings after a refused refresh makes IsNeeded true and
				// leads to the interactive sign-in below unless silentOnly.
				SignOut();
			}
		}
		// Silent callers get "" instead of an exception.
		if (silentOnly) return "";
		// The 32 random bytes become a 43-character unpadded base64url verifier; only its SHA-256
		// challenge goes in the browser URL, and the verifier itself goes to the token endpoint.
		string verifier = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		string challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		// The callback must echo this value back, so a response to any other request is rejected
		// below.
		string state = Guid.NewGuid().ToString("N");
		var authorize = new Uri(_authorizeUri() + "?client_id=" + Uri.EscapeDataString(_clientId) + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(CallbackUri)
			+ "&scope=" + Uri.EscapeDataString(_scope) + "&state=" + state + "&code_challenge=" + challenge + "&code_challenge_method=S256&token_access_type=offline");
		FredaWebAuthenticatorResult result = await FredaWebAuthenticator.AuthenticateAsync(authorize, new Uri(CallbackUri));
		// A null result means the user cancelled.
		if (result == null)
			throw new OAuthUserCancelledException();
		if (!result.Properties.TryGetValue("code", out string code) || !result.Properties.TryGetValue("state", out string back) || back != state)
			throw new OAuthException(400);
		return await RequestTokenAsync(new() { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = CallbackUri, ["code_verifier"] = verifier });
	}

	/// <summary>Asks the token endpoint and keeps the tokens it gives.</summary>
	async Task<string> RequestTokenAsync(Dictionary<string, string> form)
	{
		// Both grant types carry the client id.
		form["client_id"] = _clientId;
		using var http = new HttpClient();
		using var response = await http.PostAsync(_tokenUri(), new FormUrlEncodedContent(form));
		if (!response.IsSuccessStatusCode)
			throw new OAuthException((uint)response.StatusCode);
		using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
		var root = json.RootElement;
		string token = root.GetProperty("access_token").GetString();
		StorageHelper.StoreSetting(_prefix + "_access_token", token, true);
		// When expires_in is missing, 3600 seconds is assumed; with that value, the check above
		// serves the token for 59 minutes.
		StorageHelper.StoreSetting(_prefix + "_token_expiry", DateTime.UtcNow.AddSeconds(root.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600).Ticks.ToString(), true);
		// If the response has no new refresh token, the old one is kept.
		if (root.TryGetProperty("refresh_token", out var r))
			StorageHelper.StoreSetting(_prefix + "_refresh_token", r.GetString(), true);
		App.LogMessage($"INFO: OAuthSignIn: {_prefix}: signed in");
		return token;
	}
}
