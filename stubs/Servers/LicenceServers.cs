// Stand-ins for the two outside servers of the licence and purchase code, as routes of the local server
// (LocalServer): the licence server under /licence, which refuses every request, and the PayPal REST API under
// /paypal, which issues client-credentials tokens and creates checkout orders that are never approved, so they
// stay unpaid. The app reaches them through the settings LicenceServerUrl and paypal_base_url. Called routes only.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Freda_Maui.Stubs.Host;

namespace Freda_Maui.Stubs.Servers;

/// <summary>
/// The licence server (every request refused, so it grants and shares no licence) and the PayPal REST API:
/// POST /v1/oauth2/token (Basic client credentials, grant_type=client_credentials) gives a bearer token;
/// POST /v2/checkout/orders with that token creates an order in state CREATED with its approve link.
/// Nothing approves or captures an order here, so none is ever paid.
/// </summary>
public sealed class PurchaseRoutes
{
    readonly Dictionary<string, string> _orders = new();

    PurchaseRoutes(LocalServer server)
    {
        LicenceUrl = server.BaseUrl + "licence";
        PayPalUrl = server.BaseUrl + "paypal";
        server.Routes["licence"] = (ctx, rest) => Answer(ctx, (403, $"refused {ctx.Request.QueryString["function"]}: this licence server grants no licence"));
        server.Routes["paypal"] = (ctx, rest) => Answer(ctx, PayPal(ctx.Request, "/" + rest, new StreamReader(ctx.Request.InputStream).ReadToEnd()));
    }

    /// <summary>Adds the licence server and PayPal routes to the server.</summary>
    public static PurchaseRoutes AddTo(LocalServer server) => new(server);

    public string LicenceUrl { get; }
    public string PayPalUrl { get; }

    /// <summary>The orders created, by id, with the request that created each; all unpaid.</summary>
    public IReadOnlyDictionary<string, string> Orders { get { lock (_orders) return new Dictionary<string, string>(_orders); } }

    static void Answer(HttpListenerContext context, (int status, string answer) a)
    {
        DeviceHost.Log($"[PurchaseRoutes] {context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> {a.status}");
        byte[] bytes = Encoding.UTF8.GetBytes(a.answer);
        context.Response.StatusCode = a.status;
        context.Response.ContentType = a.answer.StartsWith('{') ? "application/json" : "text/plain";
        context.Response.OutputStream.Write(bytes);
    }

    (int status, string answer) PayPal(HttpListenerRequest request, string path, string body)
    {
        string auth = request.Headers["Authorization"] ?? "";
        if (request.HttpMethod == "POST" && path == "/v1/oauth2/token")
        {
            if (!auth.StartsWith("Basic ") || body.Trim() != "grant_type=client_credentials")
            {
                return (401, "{\"error\":\"invalid_client\"}");
            }
            string token = Token(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(auth))).Substring(0, 16));
            return (200, JsonSerializer.Serialize(new { scope = "checkout", access_token = token, token_type = "Bearer", expires_in = 32400 }));
        }
        if (request.HttpMethod == "POST" && path == "/v2/checkout/orders")
        {
            string[] parts = auth.StartsWith("Bearer ") ? auth.Substring(7).Split('.') : [];
            if (parts.Length != 2 || Token(parts[0]) != auth.Substring(7))
            {
                return (401, "{\"error\":\"invalid_token\"}");
            }
            using var order = JsonDocument.Parse(body);
            if (order.RootElement.GetProperty("intent").GetString() != "CAPTURE" || order.RootElement.GetProperty("purchase_units").GetArrayLength() == 0)
            {
                return (422, "{\"name\":\"UNPROCESSABLE_ENTITY\"}");
            }
            string id = Guid.NewGuid().ToString("N").Substring(0, 17).ToUpperInvariant();
            lock (_orders) _orders[id] = body;
            return (201, JsonSerializer.Serialize(new
            {
                id,
                status = "CREATED",
                links = new[]
                {
                    new { href = $"{PayPalUrl}/v2/checkout/orders/{id}", rel = "self", method = "GET" },
                    new { href = $"{PayPalUrl}/checkoutnow?token={id}", rel = "approve", method = "GET" },
                },
            }));
        }
        return (404, "{\"name\":\"RESOURCE_NOT_FOUND\"}");
    }

    /// <summary>
    /// The token for a client (a hash of its credentials): that part and its signature, so that a token stays good when the
    /// stand-in restarts, as a real token outlives a server's restart.
    /// </summary>
    static string Token(string clientPart)
        => clientPart + "." + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("paypal stand-in"), Encoding.UTF8.GetBytes(clientPart)));
}
