/*
 * Runs a desktop sign-in with Google through a loopback redirect protected by PKCE. The
 * constructor binds a listener to a free loopback port, and that port fixes GoogleRedirect. The
 * caller makes a verifier with NewVerifier, sends Challenge(verifier) through GoogleUrl, and
 * awaits Receive for the browser's return. Receive answers and skips stray connections until one
 * GET carries a query on the given path, then stops the listener. GoogleIdToken must then be
 * called on the same instance with the same verifier, because Google checks both the redirect URI
 * and the verifier against the authorize request.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Galvanor.Models;

namespace Galvanor.Services;

public sealed class BrowserSignIn : IDisposable
{
    private const string GoogleAuthorize = "https://accounts.google.com/o/oauth2/v2/auth";

    private static readonly Uri GoogleToken = new("https://oauth2.googleapis.com/token");

    /// <summary>
    /// One client is shared by every instance. It follows no redirects, sends no cookies and
    /// bypasses any proxy. MaxResponseHeadersLength is counted in kilobytes, so headers are capped
    /// at 32 KB.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        MaxResponseHeadersLength = 32
    })
    { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Changes only the wording of the error and of the page shown in the browser.
    /// </summary>
    private readonly bool checkout;

    /// <summary>
    /// Port 0 lets the operating system choose a free port, which the constructor reads back after
    /// Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    /// <summary>Starts listening on a free loopback port of its own.</summary>
    public BrowserSignIn(bool checkout = false)
    {
        this.checkout = checkout;
        try
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        catch (SocketException)
        {
            // A failure to bind becomes a ServiceException with the code "browser_return". The
            // wording depends on checkout.
            throw new ServiceException("browser_return", this.checkout
                ? "Galvanor couldn't prepare checkout on this computer. Please try again."
                : "Galvanor couldn't prepare sign-in on this computer. Please try again.");
        }
    }

    public int Port { get; }

    /// <summary>The redirect URI Google must be given.</summary>
    public string GoogleRedirect => $"http://127.0.0.1:{Port}/";

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters, one of which is '=' padding, so the verifier
    /// is 43 characters long.
    /// </summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// This is the S256 method: the base64url form of the SHA-256 digest of the verifier's ASCII
    /// bytes. The 32-byte digest also gives 43 characters.
    /// </summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Turns standard base64 into the URL-safe alphabet and drops the padding.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Each value is percent-escaped. The redirect_uri sent here must be the exact string used
    /// later in GoogleIdToken.
    /// </summary>
    public string GoogleUrl(string clientId, string state, string nonce, string challenge) =>
        GoogleAuthorize + "?" + string.Join("&", new[]
        {
            ("client_id", clientId), ("redirect_uri", GoogleRedirect),
            ("response_type", "code"), ("scope", "openid email"),
            ("state", state), ("nonce", nonce),
            ("code_challenge", challenge), ("code_challenge_method", "S256"),
            ("prompt", "select_account")
        }.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));

    /// <summary>Redeems the code, with the code_verifier - PKCE is the binding between this call and that tab.</summary>
    public async Task<string> GoogleIdToken(RuntimeConfig config, string code, string verifier, CancellationToken cancellation)
    {
        // The redirect URI and verifier must match the ones from GoogleUrl. Otherwise the token
        // endpoint rejects the code.
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = code,
            ["client_id"] = config.GoogleClientId,
            ["client_secret"] = config.GoogleClientSecret,
            ["redirect_uri"] = GoogleRedirect,
            ["grant_type"] = "authorization_code",
            ["code_verifier"] = verifier
        });
        try
        {
            using var response = await Http.PostAsync(GoogleToken, content, cancellation);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellation);
            // The body is read before the status is checked. Any failure status, or a body over
            // 100,000 bytes, is reported as google_failed.
            if (!response.IsSuccessStatusCode || bytes.Length > 100_000)
                throw new ServiceException("google_failed");
            using var document = System.Text.Json.JsonDocument.Parse(bytes);
            // The id_token must be a JSON string between 21 and 15,999 characters long.
            if (!document.RootElement.TryGetProperty("id_token", out var token)
                || token.ValueKind != System.Text.Json.JsonValueKind.String
                || token.GetString() is not { Length: > 20 and < 16_000 } id)
                throw new ServiceException("google_failed");
            return id;
        }
        catch (System.Text.Json.JsonException) { throw new ServiceException("google_failed"); }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new ServiceException("unavailable"); }
        catch (HttpRequestException) { throw new ServiceException("unavailable"); }
    }

    /// <summary>
    ///     One connection is not one sign-in. Browsers probe, prefetch and answer ports they were never told about - those
    ///     are answered and waited past until the callback itself arrives.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> Receive(string path, CancellationToken cancellation)
    {
        string? error = null;
        while (true)
        {
            // Cancellation by the caller ends the wait here and propagates out of Receive.
            using var client = await listener.AcceptTcpClientAsync(cancellation);
            // Each connection gets its own 10-second deadline, tied to the caller's token. When it
            // expires, the connection is dropped and the loop waits for the next one.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                var stream = client.GetStream();
                var target = await ReadTarget(stream, deadline.Token);
                var query = target == null ? null : Answer(target, path);
                // access_denied and cancelled are a person refusing at the consent screen - the page then sends them
                // back rather than promising progress.
                var refused = query is { } returned && returned.TryGetValue("error", out error!)
                              && error is "access_denied" or "cancelled";
                // Every connection is answered, including ones that are not the callback. A
                // callback whose page can't be written still ends the wait.
                try { await Respond(stream, query != null, refused, deadline.Token); }
                catch (Exception oops) when (query != null && oops is IOException or SocketException
                                             or OperationCanceledException && !cancellation.IsCancellationRequested) { }
                // The listener stops as soon as a callback is accepted, so later connections are
                // refused and only one query is ever returned.
                if (query != null)
                {
                    listener.Stop();
                    return query;
                }
                error = null;
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { continue; }
            catch (IOException) { continue; }
            catch (SocketException) { continue; }
        }
    }

    /// <summary>The query of the one request that answers, or null when it is not the callback.</summary>
    public static IReadOnlyDictionary<string, string>? Answer(string target, string path)
    {
        // The text before '?' must equal path exactly. With path "/", the target
        // "/?code=a&state=b" gives {code: a, state: b}, while "/favicon.ico" gives null.
        var q = target.IndexOf('?');
        if (q < 0 || target[..q] != path) return null;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var i = part.IndexOf('=');
            // Parts with no '=' or an empty key are ignored. For a repeated key, TryAdd keeps the
            // first value.
            if (i <= 0) continue;
            // If any part fails to unescape, the whole target is treated as not the callback.
            try { values.TryAdd(Unescape(part[..i]), Unescape(part[(i + 1)..])); }
            catch (UriFormatException) { return null; }
        }
        return values;
    }

    /// <summary>
    /// '+' becomes a space before percent-decoding, so "%2B" still decodes to a literal '+'.
    /// </summary>
    private static string Unescape(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

    /// <summary>
    /// Reads until a blank line ends the headers, the peer closes the connection, or 8 KB have
    /// arrived. Only the request line is used.
    /// </summary>
    private static async Task<string?> ReadTarget(Stream stream, CancellationToken cancellation)
    {
        var buffer = new byte[8192];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellation);
            if (read == 0) break;
            length += read;
            if (Encoding.ASCII.GetString(buffer, 0, length).Contains("\r\n\r\n")) break;
        }
        // "GET /?code=a HTTP/1.1" splits into exactly three parts and yields "/?code=a". Any other
        // method, shape or version yields null.
        var request = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n")[0].Split(' ');
        return request.Length == 3 && request[0] == "GET" && request[1].StartsWith('/') && request[2].StartsWith("HTTP/1.")
            ? request[1]
            : null;
    }

    /// <summary>
    /// A connection that is not the callback gets a 404 with an empty body. The callback gets a 200
    /// page whose text depends on cancelled and checkout.
    /// </summary>
    private async Task Respond(Stream stream, bool answered, bool cancelled, CancellationToken cancellation)
    {
        var what = cancelled
            ? "You can close this tab and return to Galvanor."
            : $"You can close this tab. Galvanor is {(checkout ? "checking your checkout." : "finishing your sign-in.")}";
        var body = answered
            ? "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>Galvanor VPN</title>" +
              "<body style=\"font-family:system-ui,sans-serif;margin:15vh auto;max-width:28em;padding:0 1em;text-align:center\">" +
              "<h1 style=\"font-size:1.4em\">Return to Galvanor VPN</h1>" +
              $"<p>{what}</p></body></html>"
            : "";
        var bytes = Encoding.UTF8.GetBytes(body);
        // Content-Length is the UTF-8 byte count of the body. Connection: close matches the socket
        // being disposed after one reply.
        var head = (answered ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                   "\r\nContent-Type: text/html; charset=utf-8\r\n" +
                   $"Content-Length: {bytes.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), cancellation);
        await stream.WriteAsync(bytes, cancellation);
    }

    /// <summary>
    /// This stops the listener even if Receive never returned a callback.
    /// </summary>
    public void Dispose() => listener.Stop();
}
