/*
 * Creates a PayPal checkout order for the premium unlock and opens its approval page in the
 * browser. CreateOrderAsync first waits until no other order is in progress, then checks the
 * network and makes sure it has a current OAuth access token. It calls RefreshAccessToken when the
 * stored token is missing or within five minutes of expiry. The token and its expiry are kept in
 * app settings: RefreshAccessToken writes them, and AccessToken and AccessTokenNeedsRefreshing
 * read them back. Failures inside the order request are logged and turned into a null result.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using System.Globalization;
using Microsoft.Maui.Networking;

namespace Freda_Maui.Model
{
    /// <summary>
    /// Static only, so all calls share the busy flag and the stored token.
    /// </summary>
    internal class PayPalConnector
    {
        /// <summary>
        /// Create an PayPal transaction for unlocking premium featues for the user.
        /// The request results in a PayPal URI being opened in the browser
        /// where the user has to login and authorise the transaction.
        /// </summary>
        /// <returns></returns>
        public static async Task<string> CreateOrderAsync(string userEmail, string device, CancellationToken ct)
        {
            // Waits while another order is in progress, pausing between checks through
            // SleepRandomAsync(100, 500). The flag is cleared in the finally block, including on
            // failure.
            while (_ConnectionIsBusy)
            {
                await DispatcherHelper.SleepRandomAsync(100, 500);
            }
            _ConnectionIsBusy = true;
            try
            {
                if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                {
                    App.LogMessage("INFO: PayPalConnector.CreateOrderAsync: No network; failing.");
                    throw new PayPalException("No network");
                }
                // A refresh is tried only when needed; needtoget stays true afterwards only if
                // that refresh failed.
                var needtoget = string.IsNullOrEmpty(AccessToken) || AccessTokenNeedsRefreshing;
                if (needtoget)
                {
                    needtoget = !await RefreshAccessToken();
                }
                if (needtoget)
                {
                    App.LogMessage("INFO: PayPalConnector.CreateOrderAsync: Unable to obtain access token; failing.");
                    throw new PayPalException("Failed to obtain access token");
                }
                // PayPalException thrown here is caught by the general handler below, so the
                // caller sees null rather than the exception.
                if (string.IsNullOrEmpty(userEmail))
                {
                    throw new PayPalException("User email is missing");
                }
                // We don't send a valid email, but non-the-less get most characters preserved.
                var tmpUE = "";
                bool foundAt = false;
                bool foundDot = false;
                int pos = 0;
                foreach (var ch in userEmail)
                {
                    if (ch == '@')
                    {
                        if (foundAt)
                        {
                            throw new PayPalException("User email is invalid");
                        }
                        foundAt = true;
                    }
                    else if (ch == '.')
                    {
                        foundDot = true;
                    }
                    else if ((pos % 4) == 1)
                    {
                        tmpUE += "_";
                    }
                    else
                    {
                        tmpUE += ch;
                    }
                    pos++;
                }
                if (!foundDot || !foundAt)
                {
                    throw new PayPalException("User email is invalid");
                }
                // Each call builds its own client carrying the bearer token read from settings.
                var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                // The SKU is the masked email and the device joined by a colon. It is JSON-escaped
                // so it can be spliced into the body text.
                var sku = JsonEncodedText.Encode(tmpUE + ":" + device).ToString();
                // The body starts as a plain verbatim string with single braces and continues as
                // an interpolated one where braces are doubled, so any brace added to the second
                // part must be doubled. The price appears in unit_amount, amount and item_total,
                // and all three carry the same value.
                var orderRequestContent = new StringContent(@"{
    ""intent"": ""CAPTURE"",
    ""purchase_units"": [
        {
            ""items"": [
                {
                    ""name"": ""Freda premium features unlock"",
                    ""quantity"": ""1"", " + 
                   $@"""sku"": ""{sku}"",
                    ""unit_amount"": {{
                        ""currency_code"": ""USD"",
                        ""value"": ""2.99""
                    }}
                }}
            ],
            ""amount"": {{
                ""currency_code"": ""USD"",
                ""value"": ""2.99"",
                ""breakdown"": {{
                    ""item_total"": {{
                        ""currency_code"": ""USD"",
                        ""value"": ""2.99""
                    }}
                }}
            }}
        }}
    ],
    ""application_context"": {{        
        ""return_url"": ""https://licensing.example/api/Licence?version=1&function=paypalorder"",
        ""cancel_url"": ""https://licensing.example/api/Licence?version=1&function=paypalcancel""
    }}
}}
", Encoding.UTF8, "application/json");
                // A non-success status throws, which the general handler logs and returns as null.
                var orderResponse = await httpClient.PostAsync(OrderEndpoint, orderRequestContent);
                var orderResponseString = await orderResponse.Content.ReadAsStringAsync();
                if (!orderResponse.IsSuccessStatusCode)
                {
                    App.LogMessage("ERROR: PayPalConnector.CreateOrderAsync: Failed to get response for order query.");
                    throw new PayPalException("Order query to PayPal failed");
                }
                // The response must contain an id and a links array; a missing property throws and
                // also ends in null.
                var jsonDoc = JsonDocument.Parse(orderResponseString);
                var idStr = jsonDoc.RootElement.GetProperty("id").GetString();
                var linksArray = jsonDoc.RootElement.GetProperty("links");
                string approveLink = null;
                // The first link whose rel is 'approve' is the page where the user authorises the
                // payment.
                foreach (var link in linksArray.EnumerateArray())
                {
                    if (link.GetProperty("rel").GetString() == "approve")
                    {
                        approveLink = link.GetProperty("href").GetString();
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(approveLink))
                {
                    // The browser is opened without awaiting, so the order id is returned at once;
                    // the payment still has to be approved on that page.
                    _ = Browser.OpenAsync(approveLink);
                    return idStr;
                }
                App.LogMessage("ERROR: PayPalConnector.CreateOrderAsync: Failed to find approval link in order response.");
                // Without an approve link the result is null, even though an order id was
                // received.
                return null;
            }
            catch (TaskCanceledException)
            {
                App.LogMessage("DEBUG: PayPalConnector.CreateOrderAsync: Task was cancelled.");
                return null;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: PayPalConnector.CreateOrderAsync:Exception was thrown: ", ex);
                return null;
            }
            finally
            {
                // Clearing the flag here lets waiting callers proceed whether the order succeeded,
                // failed or was cancelled.
                _ConnectionIsBusy = false;
            }
        }

        /// <summary>
        /// Get the PayPal access token currently stored
        /// </summary>
        private static string AccessToken
        {
            get
            {
                // Null when no token has been stored yet.
                return StorageHelper.GetSetting("paypal_access_token", null);
            }
        }

        /// <summary>
        /// Determine whether PayPal access token needs refreshing
        /// </summary>
        private static bool AccessTokenNeedsRefreshing
        {
            get
            {
                // A missing or unparsable expiry counts as needing a refresh.
                var expiryStr = StorageHelper.GetSetting("paypal_token_expiry", null);
                if (string.IsNullOrEmpty(expiryStr))
                {
                    return true;
                }

                // We expect UTC time in RFC 3339 format. https://tools.ietf.org/html/rfc3339
                if (!System.DateTime.TryParse(expiryStr, null, DateTimeStyles.RoundtripKind, out var expiryTime))
                {
                    App.LogMessage("DEBUG: PayPalConnector.AccessTokenNeedsRefreshing: expiry time string not valid: " + expiryStr);
                    return true;
                }

                var now = DateTime.UtcNow;
                // Five-minute margin: with expiry at 10:00 UTC and now 9:56, the check time is
                // 10:01, which is later than 10:00, so the token is refreshed early.
                if (now.AddMinutes(5) > expiryTime)
                {
                    App.LogMessage("DEBUG: PayPalConnector.AccessTokenNeedsRefreshing: expiry time '" + expiryStr + "' is before: '"  + System.DateTime.UtcNow.AddMinutes(5).ToString("O") + "' - access token needs refreshing.");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Refresh the OAuth 2.0 access token
        /// </summary> 
        /// <returns></returns>
        private static async Task<bool> RefreshAccessToken()
        {
            try
            {
                App.LogMessage("DEBUG: PayPalConnector.RefreshAccessToken: refreshing access token.");

                var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
                // Client credentials go as Basic auth: the base64 of the id and secret joined by a
                // colon.
                var authString = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ClientID + ":" + ClientSecret));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authString);

                // Set the payload for getting an access token
                var tokenRequestContent = new StringContent("grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");

                // Fire off the OAuth token request
                App.LogMessage("DEBUG: PayPalConnector.RefreshAccessToken: requesting access token...");
                var response = await httpClient.PostAsync(TokenEndpoint, tokenRequestContent);

                var responseString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    App.LogMessage("ERROR: PayPalConnector.RefreshAccessToken: access token request failed.");
                    return false;
                }

                // Parse the access token from the response using JsonDocument
                var jsonDoc = JsonDocument.Parse(responseString);
                var accessToken = jsonDoc.RootElement.GetProperty("access_token").GetString();

                // expires_in is a number of seconds from now, so 32400 sets the expiry nine hours
                // ahead. The expiry is stored in round-trip 'O' format, which
                // AccessTokenNeedsRefreshing parses back as UTC with RoundtripKind.
                var expiresIn = jsonDoc.RootElement.GetProperty("expires_in").GetDouble();
                var expiryTime = DateTime.UtcNow.AddSeconds(expiresIn);
                var expiryTimeStr = expiryTime.ToString("O");

                // Token and expiry are stored together, so the staleness check refers to the token
                // just stored.
                StorageHelper.StoreSetting("paypal_access_token", accessToken, true);
                StorageHelper.StoreSetting("paypal_token_expiry", expiryTimeStr, true);

                App.LogMessage("DEBUG: PayPalConnector.RefreshAccessToken: paypal_access_token stored.");
                App.LogMessage("DEBUG: PayPalConnector.RefreshAccessToken: paypal_token_expiry = " + expiryTimeStr);

                return true;
            }
            catch (Exception ex)
            {
                App.LogMessage("ERROR: PayPalConnector.RefreshAccessToken: access token request threw exception:", ex);
                // Any failure, including a response without the expected properties, returns
                // false, and CreateOrderAsync then fails.
                return false;
            }
        }

        // PayPal REST API OAuth 2.0 token endpoint URL for Live - the real thing
        private static string ClientID = "YOUR_PAYPAL_CLIENT_ID";
        private static string ClientSecret = "YOUR_PAYPAL_CLIENT_SECRET";
        /// <summary>
        /// Both endpoints share the base URL from the 'paypal_base_url' setting and fall back to
        /// the live API host, so changing that setting moves token and order requests together.
        /// </summary>
        private static string TokenEndpoint => StorageHelper.GetSetting("paypal_base_url", "https://api-m.paypal.com") + "/v1/oauth2/token";
        private static string OrderEndpoint => StorageHelper.GetSetting("paypal_base_url", "https://api-m.paypal.com") + "/v2/checkout/orders";

        /// <summary>
        /// Set while an order request runs, so later calls wait in CreateOrderAsync.
        /// </summary>
        private static bool _ConnectionIsBusy = false;
    }

    /// <summary>
    /// Signals validation and request failures inside CreateOrderAsync, where it is caught and
    /// logged.
    /// </summary>
    public class PayPalException : Exception
    {
        public PayPalException() : base() { }
        public PayPalException(string msg) : base(msg) { } 
    }
}
