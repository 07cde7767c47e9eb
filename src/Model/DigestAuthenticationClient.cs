using System.Net;
using System.Text.RegularExpressions;

namespace Freda_Maui.Model
{
	/// <summary>
	/// Performs a GET. On a 401 it answers the Digest challenge once, and after that falls back to
	/// Basic authentication. Nonce, count and the tried flag live on the instance, so one instance
	/// follows one download and its retries.
	/// </summary>
	public class DigestAuthenticationClient
	{
		#region Private Variables

		/// <summary>
		/// Matches key=value pairs, either quoted (no embedded quotes) or running to the next
		/// comma, and consumes any trailing comma and spaces. The quoted form is tried first, so
		/// qop="auth,auth-int" gives "auth,auth-int" rather than stopping at the comma.
		/// </summary>
		private static readonly Regex _regexNameValuePair = new Regex(@"(?<key>\w+)\s*=\s*((?<quote>\"")(?<value>[^\""]*)(\k<quote>)|(?<value>[^,]*))((,\s*)?)", RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.IgnoreCase);

		// client params per http://authors.aalto.fi/lib/simple/Implementing_HTTP_Digest_Authentication.pdf
		private readonly string _userName;
		private readonly string _password;
		private string _realm;
		private string _nonce;
		private string _algorithm;
		private string _stale;
		private string _domain;
		private string _opaque;
		private string _qop;     // quality of protection "auth,auth-int"

		// cnonce: client-chosen value used by both client and server to avoid chosen plaintext
		// attacks, to provide mutual authentication, and to provide some message
		// integrity protection
		private string _cnonce;

		// nonce-count: hexadecimal count of the number of requests (including the current request)
		// that the client has sent with the nonce value in this request
		private int _nonceCount;

		// authentication status flag
		private bool _authenticated;

		// We need to save the request cookies in case we have to repeat the request
		// two or three times to get the authentication to go through. (This seems
		// to happen when we access sharepoint sites).
		private List<Cookie>? _cookies;

		private URICache.UriCacheCallback _cb;
		private URICache.UriCacheProgressCallback _progressCallback;
		private string _uriString;
		private string _extension;

		/// <summary>
		/// Our HttpWebRequest object for submitting the request (otherwise we can't depend on its value
		/// being available when calling back)
		/// </summary>
		private HttpWebRequest _httpWebRequest;

		/// <summary>
		/// Caller callback
		/// </summary>
		private AsyncCallback _asyncResultHandler;

		/// <summary>
		/// Set on the first 401, so that a second 401 after digest credentials were sent goes to
		/// Basic authentication instead of repeating the challenge.
		/// </summary>
		private bool digestAuthenticationAlreadyTried;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructor for DigestAuthentication client
		/// </summary>
		/// <param name="userName">Account username</param>
		/// <param name="password">Account password</param>
		public DigestAuthenticationClient(string userName, string password, URICache.UriCacheCallback cb,
												  string uriString, string extension, List<Cookie>? cookies, URICache.UriCacheProgressCallback cbProgress)
		{
			_userName = userName;
			_password = password;
			_cb = cb;
			_uriString = uriString;
			_extension = extension;
			_progressCallback = cbProgress;
			_cookies = cookies;
			digestAuthenticationAlreadyTried = false;
		}

		#endregion

		/// <summary>
		/// Make the initial request to the given Uri
		/// </summary>
		/// <param name="uri">Uri</param>
		/// <param name="asyncResultHandler">Callback on async download success</param>
		public HttpWebRequest GetResponseString(Uri uri, AsyncCallback asyncResultHandler)
		{
			return GetResponseString(uri, asyncResultHandler, null);
		}

		/// <summary>
		/// Make the initial request to the given Uri
		/// </summary>
		/// <param name="uri">Uri</param>
		/// <param name="asyncResultHandler">Callback on async download success</param>
		/// <param name="state">State object</param>
		public HttpWebRequest GetResponseString(Uri uri, AsyncCallback asyncResultHandler, object state)
		{
			_httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);
			_httpWebRequest.AllowReadStreamBuffering = false;   // set so that we can get download progress

			// If we have cookies, copy them to the request
			if (_cookies != null)
			{
				_httpWebRequest.CookieContainer = new CookieContainer();
				foreach (Cookie c in _cookies)
				{
					// Only name and value are copied; the cookie's domain and path come from the
					// uri passed to Add.
					Cookie cookie = new Cookie(c.Name, c.Value);
					_httpWebRequest.CookieContainer.Add(uri, cookie);
				}
			}

			// Set request headers
			if (_authenticated)
			{
				// After a success the saved realm and nonce are reused with the next count and a
				// fresh cnonce, so the request carries credentials without waiting for another
				// 401.
				_nonceCount++;
				_cnonce = GenerateNewCNonce();
				_httpWebRequest.Headers[HttpRequestHeader.Authorization] = GetAuthorizationHeader(uri);
			}

			// Store callback and start request
			_asyncResultHandler = asyncResultHandler;
			// The request is passed as state so that RequestCompleted ends the request that
			// actually finished, including the second request built after a 401.
			_httpWebRequest.BeginGetResponse(
				new AsyncCallback(RequestCompleted),
				_httpWebRequest);

			return _httpWebRequest;
		}

		/// <summary>
		/// Gets the "Authentication" request header value.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		private string GetAuthorizationHeader(Uri uri)
		{
			// We need the local path and query to build the authorization header
			string localPath = GetLocalPathAndQuery(uri);

			// construct our MD5 response

			// HA1 = MD5(A1) = MD5(username:realm:password)
			string ha1 = MD5.GetMd5String(string.Format("{0}:{1}:{2}", _userName, _realm, _password));

			// HA2 = MD5(A2) = MD5(method:digestURI)
			string ha2 = MD5.GetMd5String(string.Format("{0}:{1}", "GET", localPath));

			// Response = MD5(HA1:nonce:nonceCount:cnonce:qop:HA2)
			string response = MD5.GetMd5String(string.Format("{0}:{1}:{2:D8}:{3}:{4}:{5}", ha1, _nonce, _nonceCount, _cnonce, _qop, ha2));

			// construct header response
			return "Digest " +
				"username=\"" + _userName + "\"" +
				", realm=\"" + _realm + "\"" +
				", nonce=\"" + _nonce + "\"" +
				", uri=\"" + localPath + "\"" +
				", algorithm=" + _algorithm +
				", qop=" + _qop +
				", nc=" + _nonceCount.ToString("D8") +
				", cnonce=\"" + _cnonce + "\"" +
				", response=\"" + response + "\"" +
				", opaque=\"" + _opaque + "\"";
		}

		/// <summary>
		/// Callback for completion of initial request
		/// </summary>
		/// <param name="result">IAsyncResult with information about the completed request</param>
		private void RequestCompleted(IAsyncResult result)
		{
			// This may be the digest retry request rather than _httpWebRequest.
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;

			HttpWebResponse? httpWebResponse = null;
			try
			{
				httpWebResponse = (HttpWebResponse)request.EndGetResponse(result);
				if (httpWebResponse == null)
				{
					return;
				}

				if (httpWebResponse.StatusCode == HttpStatusCode.OK)
				{
					// Marks later GetResponseString calls to send Authorization up front.
					_authenticated = true;
					_asyncResultHandler(new DigestAuthenticationAsyncResult(httpWebResponse.GetResponseStream(), _cb, _uriString, _extension, _userName, _password, _cookies, _progressCallback));
				}
				else
				{
					// A non-OK status without an exception reaches the handler with a null stream.
					_authenticated = false;
					_asyncResultHandler(new DigestAuthenticationAsyncResult(null, _cb, _uriString, _extension, _userName, _password, _cookies, _progressCallback));
				}
			}
			catch (WebException webException)
			{
				using WebResponse? errorResponse = webException.Response;
				// A cancelled request is only logged. Neither the handler nor _cb is called.
				if (webException.Status == WebExceptionStatus.RequestCanceled)
				{
					App.LogMessage("INFO: DigestAuthenticationClient.RequestCompleted: attempt to download URI '" + _uriString + "' was cancelled.");
					return;
				}

				// The redirect is detected by finding the status code in the exception message
				// text.
				if (webException.Message != null && (webException.Message.Contains("308") || webException.Message.Contains("307") || webException.Message.Contains("302") || webException.Message.Contains("301")))
				{
					// We need to look for the new URL in the Location header of the redirect response
					if (webException.Response != null && webException.Response.Headers != null && webException.Response.Headers.AllKeys.Contains("Location"))
					{
						String redirectString = webException.Response.Headers["Location"];

						App.LogMessage("INFO: DigestAuthenticationClient.RequestCompleted: attempt to download URI '" + _uriString + "' has resulted in a 30- redirect to: " + redirectString + " " + webException.Message);

						DispatcherHelper.RunOnNewThreadAsync(() =>
						{
							try
							{
								// We open a new thread because this method needs to return before we
								// run the redirect thread. This is because the redirected thread can 
								// cleanup resources that the request needs.

								App.LogMessage("INFO: DigestAuthenticationClient.RequestCompleted is trying to download from redirect URI: " + redirectString);
								// Starts a whole new digest download for the redirect target with
								// the same credentials, cookies and callbacks.
								URICache.DownloadUsingDigestAuthentication(redirectString, _extension, _cb, _userName, _password, _cookies, _progressCallback);
							}
							catch (Exception e)
							{
								App.LogMessage("INFO: DigestAuthenticationClient.RequestCompleted failed to download from redirect URI: " + redirectString, e);
								// Failure is reported under the URI that was originally requested,
								// not the redirect target.
								_cb(null, _uriString);
							}
						});

						// end of RequestCompleted()
						return;
					}
				}

				// Any error other than a 401 also falls back to Basic authentication in the last
				// else.
				if (webException.Response != null && ((HttpWebResponse)(webException.Response)).StatusCode == HttpStatusCode.Unauthorized)
				{
					// The value we want has the key "Headers", so we have to do this:
					// https://stackoverflow.com/questions/16227948/check-if-key-exists-in-wnwebresponse

					// Two forms of http 401 are accepted: Digest and Basic

					// Don't repeat Digest if already tried
					if (!digestAuthenticationAlreadyTried)
					{
						// Set before the header is parsed, so even a failed digest attempt is
						// never repeated.
						digestAuthenticationAlreadyTried = true;

						// Get WWW-Authenticate. Some servers give Www-Authenticate instead,
						// so we try that too.

						string? authenticateParams = ((HttpWebResponse)(webException.Response!)).Headers.Cast<object>()
							.Where(key => (string)key == "WWW-Authenticate")
							.Select(key => webException.Response.Headers[(string)key])
							.FirstOrDefault();

						// The key comparison is case-sensitive, hence the second lookup with the
						// other spelling.
						if (string.IsNullOrEmpty(authenticateParams))
						{
							authenticateParams = ((HttpWebResponse)webException.Response!).Headers.Cast<object>()
								.Where(key => (string)key == "Www-Authenticate")
								.Select(key => webException.Response.Headers[(string)key])
								.FirstOrDefault();
						}

						// No WWW-Authenticate string? Then we can't authenticate with HTTP Digest.
						if (string.IsNullOrEmpty(authenticateParams))
						{
							// Without a challenge the handler gets a null stream, and Basic
							// authentication is not tried.
							_asyncResultHandler(new DigestAuthenticationAsyncResult(null, _cb, _uriString, _extension, _userName, _password, _cookies, _progressCallback));
						}
						else
						{
							// OK, try to digest authenticate...

							//  Extract header params
							Dictionary<string, string> paramsDictionary = BuildParameterDictionary(authenticateParams);

							// TryGetValue leaves the out field null on a miss, so each parameter
							// is forced to an empty string.
							paramsDictionary.TryGetValue("realm", out _realm);
							_realm ??= "";

							paramsDictionary.TryGetValue("nonce", out _nonce);
							_nonce ??= "";

							paramsDictionary.TryGetValue("opaque", out _opaque);
							_opaque ??= "";

							paramsDictionary.TryGetValue("stale", out _stale);
							_stale ??= "";

							paramsDictionary.TryGetValue("algorithm", out _algorithm);
							_algorithm ??= "";

							paramsDictionary.TryGetValue("qop", out _qop);
							_qop ??= "";
							// of the protections offered, "auth" is the one this client answers
							if (_qop.Split(',').Any(q => q.Trim() == "auth")) _qop = "auth";

							paramsDictionary.TryGetValue("domain", out _domain);
							_domain ??= "";

							// generate new cnonce
							_cnonce = GenerateNewCNonce();
							// A new nonce restarts the count at 1. GetResponseString increments it
							// before each later request, so the next one sends nc=00000002.
							_nonceCount = 1;

							// The retry shares the first request's cookie container, so cookies
							// stored there by the 401 response go with it.
							HttpWebRequest secondRequest = (HttpWebRequest)WebRequest.Create(request.RequestUri);
							secondRequest.AllowReadStreamBuffering = false;   // set so that we can get downloa progress
							secondRequest.CookieContainer = request.CookieContainer;
							secondRequest.Headers[HttpRequestHeader.Authorization] = GetAuthorizationHeader(request.RequestUri);

							// initiate another request against the digest authentication client
							secondRequest.BeginGetResponse(
								new AsyncCallback(RequestCompleted),
								secondRequest);
						}
					}
					else
					{
						// Digest was already answered and the server still returned 401.
						URICache.DownloadUsingBasicAuthentication(_uriString, _extension, _cb, _userName, _password, _cookies, _progressCallback);
					}
				}
				else
				{
					URICache.DownloadUsingBasicAuthentication(_uriString, _extension, _cb, _userName, _password, _cookies, _progressCallback);
				}
				return;
			}
		}

		/// <summary>
		/// Gets the local/relative path + query string of the given Uri
		/// </summary>
		/// <param name="uri">Uri</param>
		/// <returns>String path/query</returns>
		private static string GetLocalPathAndQuery(Uri uri)
		{
			// The query string is included, e.g. "/a/b?x=1". The same value goes into HA2 and the
			// uri= field, which the server compares.
			return uri.PathAndQuery;
		}

		/// <summary>
		/// Build the key/value pair dictionary from the header string
		/// </summary>
		/// <param name="header">Header string</param>
		/// <returns>Dictionary of params</returns>
		private static Dictionary<string, string> BuildParameterDictionary(string header)
		{
			// trim off the "digest" at the beginning
			header = header.Substring(7);

			// The header is assumed to start with "Digest " (7 characters); a shorter one throws
			// in Substring. ToDictionary throws if a key repeats.
			return _regexNameValuePair.Matches(header)
						.Cast<Match>()
						.ToDictionary(m => m.Groups["key"].Value, m => m.Groups["value"].Value);
		}

		/// <summary>
		/// Generates the new cnonce.
		/// </summary>
		/// <returns></returns>
		private static string GenerateNewCNonce()
		{
			// Gives 32 hex characters with the dashes removed.
			return System.Guid.NewGuid().ToString().Replace("-", string.Empty);
		}
	}
}
