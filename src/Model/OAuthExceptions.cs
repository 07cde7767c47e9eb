/*
 * Defines two exception types: one holding an unsigned status code set at construction, one
 * signalling user cancellation.
 */
using System;

namespace Freda_Maui.Model
{
	public class OAuthException : System.Exception
	{
		public OAuthException(uint statusCode)
		{
			this.StatusCode = statusCode;
		}

		public uint StatusCode { get; private set; }
	}

	public class OAuthUserCancelledException : System.Exception
	{
		public OAuthUserCancelledException()
		{
		}
	}
}
