// Stand-ins for the two outside servers of the licence and purchase code, each a small HTTP server on
// 127.0.0.1 (the port given, or a free one for 0): the licence server, which refuses every request, and the
// PayPal REST API, which issues client-credentials tokens and creates checkout orders that are never
// approved, so they stay unpaid. The app reaches them through the settings LicenceServerUrl and
// paypal_base_url. Called routes only.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Freda_Maui.Stubs.Host;

namespace Freda_Maui.Stubs.Servers;

/// <summary>An HTTP server on 127.0.0.1 that answers each request with Answer's status and JSON or text.</summary>
public abstract class PurchaseStandInServer : IDisposable
{
    readonly HttpListener _listener = new();

    public string BaseUrl { get; }

    protected PurchaseStandInServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                var (status, answer) = Answer(context.Request, body);
                DeviceHost.Log($"[{GetType().Name}] {context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> {status}");
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = answer.StartsWith('{') ? "application/json" : "text/plain";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                DeviceHost.Log($"[{GetType().Name}] {ex.Message}");
                context.Response.Abort();
            }
        }
    }

    protected abstract (int status, string answer) Answer(HttpListenerRequest request, string body);

    public void Dispose() => _listener.Close();
}

/// <summary>The licence server: it refuses every request, so it grants and shares no licence.</summary>
public sealed class LicenceServerStandIn : PurchaseStandInServer
{
    public LicenceServerStandIn(int port = 0) : base(port) { }

    protected override (int status, string answer) Answer(HttpListenerRequest request, string body)
        => (403, "refused: this licence server grants no licence");
}

/// <summary>
/// The PayPal REST API: POST /v1/oauth2/token (Basic client credentials, grant_type=client_credentials)
/// gives a bearer token; POST /v2/checkout/orders with that token creates an order in state CREATED with
/// its approve link. Nothing approves or captures an order here, so none is ever paid.
/// </summary>
public sealed class PayPalServerStandIn : PurchaseStandInServer
{
    readonly Dictionary<string, string> _orders = new();

    public PayPalServerStandIn(int port = 0) : base(port) { }

    /// <summary>The orders created, by id, with the request that created each; all unpaid.</summary>
    public IReadOnlyDictionary<string, string> Orders { get { lock (_orders) return new Dictionary<string, string>(_orders); } }

    protected override (int status, string answer) Answer(HttpListenerRequest request, string body)
    {
        string auth = request.Headers["Authorization"] ?? "";
        string path = request.Url?.AbsolutePath ?? "";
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
                    new { href = $"{BaseUrl}/v2/checkout/orders/{id}", rel = "self", method = "GET" },
                    new { href = $"{BaseUrl}/checkoutnow?token={id}", rel = "approve", method = "GET" },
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
