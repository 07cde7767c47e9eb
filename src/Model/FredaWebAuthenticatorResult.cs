/*
 * Copies the timestamp, properties and tokens of a WebAuthenticatorResult into an object of its
 * own when constructed. Only Timestamp and Properties can be reassigned later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Authentication;

namespace Freda_Maui.Model
{
    // This is a wrapper for
    // the WebAuthenticatorResult class in
    // the Microsoft.Maui.Authentication
    // namespace.
    public class FredaWebAuthenticatorResult
    {
        /// <summary>
        /// The argument must not be null, since its members are read with no check and a null one
        /// would throw NullReferenceException.
        /// </summary>
        public FredaWebAuthenticatorResult(WebAuthenticatorResult r)
        {
            // Properly initialize
            // an instance from
            // the passed WebAuthenticatorResult:
            Timestamp = r.Timestamp;
            Properties = r.Properties;
            AccessToken = r.AccessToken;
            RefreshToken = r.RefreshToken;
            IdToken = r.IdToken;
            RefreshTokenExpiresIn = r.RefreshTokenExpiresIn;
            ExpiresIn = r.ExpiresIn;
        }

        public DateTimeOffset Timestamp { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        /// <summary>
        /// The token and expiry properties are get-only, so the constructor is the only place they
        /// get set.
        /// </summary>
        public string AccessToken { get; }
        public string RefreshToken { get; }
        public string IdToken { get; }
        public DateTimeOffset? RefreshTokenExpiresIn { get; }
        public DateTimeOffset? ExpiresIn { get; }
    }
}
