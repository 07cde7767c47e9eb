using System;
using System.Threading.Tasks;
using Microsoft.Maui.Authentication;

namespace Freda_Maui.Model
{
    // This is a wrapper for
    // the WebAuthenticator class in
    // the Microsoft.Maui.Authentication
    // namespace. Its AuthenticateAsync
    // method logs any exception thrown
    // during authentication (for example,
    // when authentication is cancelled)
    // and returns null.
    public class FredaWebAuthenticator
    {
        /// <summary>
        /// Callers must check for null. A cancelled sign-in and any other failure both give null,
        /// so the return value alone cannot tell them apart.
        /// </summary>
        public static async Task<FredaWebAuthenticatorResult> AuthenticateAsync(Uri authorizeUri, Uri callbackUri)
        {
            try
            {
                // Attempt to wrap
                // WebAuthenticator.AuthenticateAsync(*).
                // Place the result (a WebAuthenticatorResult object)
                // inside a FredaWebAuthenticatorResult
                // object, and return that:
                return new FredaWebAuthenticatorResult( await WebAuthenticator.AuthenticateAsync(authorizeUri, callbackUri) );

            }
            catch(Exception exception)
            {
                // Log information, and
                // return null:
                App.LogMessage($"ERROR: FredaWebAuthenticator.AuthenticateAsync: call to WebAuthenticator.AuthenticateAsync threw an exception: ", exception);
                // Returning null instead of rethrowing means no exception from the sign-in flow
                // ever reaches the caller. The log is the only record of the cause.
                return null;
            }
        }
    }
}
