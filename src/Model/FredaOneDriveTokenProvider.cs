/*
 * Supplies access tokens to Kiota's authentication pipeline. It asks
 * OneDriveConnector.GetTokenForUser for the current user's token, logs the request URI, and turns
 * any exception into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Freda_Maui.Model;

using Microsoft.Kiota.Abstractions.Authentication;

namespace Freda_Maui.Model
 {
    /// <summary>
    /// Token Provider for OneDrive access
    /// </summary>
    public class FredaOneDriveTokenProvider : IAccessTokenProvider
    {
        /// <summary>
        /// Exceptions do not escape this method. A null or empty token is only logged and then
        /// returned as it is. An exception is logged and replaced by an empty string. Callers
        /// therefore have to treat an empty result as "no authorization".
        /// </summary>
        public async Task<string> GetAuthorizationTokenAsync(Uri uri,
                                                             Dictionary<string, object> additionalAuthenticationContext = null,
                                                             CancellationToken ct = default(CancellationToken))
        {
            try
            {
                App.LogMessage("DEBUG: FredaOneDriveTokenProvider.GetAuthorizationTokenAsync: authentication provider called for uri: " + uri.ToString());
                string token = await OneDriveConnector.GetTokenForUser(false);
                if(string.IsNullOrEmpty(token))
                {
                    App.LogMessage("INFO: FredaOneDriveTokenProvider.GetAuthorizationTokenAsync: authentication provider will fail, because the token is invalid.");
                }

                return token;
            }
            catch(System.Exception ex)
            {
                // Even a null uri ends up here, because the uri.ToString call in the first log
                // line is inside the try block.
                App.LogMessage("ERROR: FredaOneDriveTokenProvider.GetAuthorizationTokenAsync: Exception thrown: ", ex);
                return "";
            }
        }

        public AllowedHostsValidator AllowedHostsValidator { get; }

    }
}
