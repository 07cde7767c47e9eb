/*
 * Carries a finished digest-authenticated download back to the handler given to
 * DigestAuthenticationClient. It holds the response stream, or null when the server did not answer
 * OK, plus the callback, URI, extension, credentials, cookies and progress callback, so the
 * handler can continue or retry the download.
 */
using System;
using System.Net;
using System.Threading;

namespace Freda_Maui.Model
{
	public class DigestAuthenticationAsyncResult : IAsyncResult
	{
		public Stream _responseStream;
		public URICache.UriCacheCallback _cb;
		public String _uriString;
		public String _extension;
		public String _userName;
		public String _password;
		public List<Cookie> _cookies;
		public URICache.UriCacheProgressCallback _cbProgress;

		public DigestAuthenticationAsyncResult(Stream responseStream, URICache.UriCacheCallback cb,
												  String uriString, String extension, String userName, String password, List<Cookie>? cookies, URICache.UriCacheProgressCallback cbProgress)
		{
			_responseStream = responseStream;
			_cb = cb;
			_uriString = uriString;
			_extension = extension;
			_userName = userName;
			_password = password;
			_cookies = cookies;
			_cbProgress = cbProgress;
		}

		public bool IsCompleted
		{
			get { return true; }
		}

		public WaitHandle AsyncWaitHandle
		{
			// Each read creates a new, already signalled event, because the result is only handed
			// to the handler after the request has ended.
			get { return new ManualResetEvent(true); }
		}

		public object AsyncState
		{
			// This is the response stream, which may be null.
			get { return _responseStream; }
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}
	}
}
