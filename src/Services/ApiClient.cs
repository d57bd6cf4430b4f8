/*
 * Calls a JSON API rooted at config.ApiUri on behalf of the session held in SecureStore, and
 * downloads subscription documents from links on that host or its subdomains. Request,
 * TrafficGroupsJson, Accept and Logout take the one-slot gate, so those calls, token refreshes and
 * session changes run one at a time and a refresh never overlaps another of them; Download does
 * not take it. Send sends one request and buffers its body into a Reply, and Decode turns a Reply
 * into a typed value or a ServiceException. Failures reach callers as ServiceException carrying
 * short string codes.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Galvanor.Models;

namespace Galvanor.Services;

public sealed class ApiClient : IDisposable
{
    private readonly SecureStore store;
    private readonly RuntimeConfig config;
    /// <summary>
    /// Holds a single permit for the whole of Request, including refresh and retry. SemaphoreSlim
    /// is not reentrant, so code that runs while the gate is held (Send, Revoke, Decode) must never
    /// wait on it again.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly HttpClient http;

    public ApiClient(RuntimeConfig config, SecureStore store)
    {
        // Redirects, cookies and proxies are all off. Each Send or Download also links a 30-second
        // deadline to the caller's token, on top of the 30-second client Timeout. Connections are
        // recycled after two minutes.
        http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            MaxResponseHeadersLength = 32
        }) { Timeout = TimeSpan.FromSeconds(30) };
        this.config = config;
        this.store = store;
    }

    /// <summary>
    /// Reads the store without the gate, so the answer can change as soon as it is returned.
    /// </summary>
    public bool SignedIn => store.State.Session is not null;

    /// <summary>
    /// The body is fully buffered, so callers can check the status before deciding whether and how
    /// to decode it.
    /// </summary>
    private sealed record Reply(HttpStatusCode Status, byte[] Body);

    public async Task<T> Request<T>(
        HttpMethod method,
        string path,
        object? body = null,
        bool authenticated = true,
        CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            // The session is read once while the gate is held, and both the refresh and the retry
            // use this snapshot.
            Session? session = store.State.Session;
            if (authenticated && session is null) throw new ServiceException("signed_out");
            Reply first = await Send(method, path, body, authenticated ? session!.AccessToken : null, cancellation);
            if (authenticated && first.Status == HttpStatusCode.Unauthorized)
            {
                // The refresh ignores the caller's token so it cannot be cut off halfway.
                // Cancellation is checked only after the new session has been stored, so a
                // refreshed session is kept even when the caller has given up.
                Reply refresh = await Send(HttpMethod.Post, "v1/auth/refresh", new
                {
                    refresh_token = session!.RefreshToken
                }, null, CancellationToken.None);
                // Only a 401 from refresh signs the user out. Any other non-2xx reply makes Decode
                // throw its error code, such as rate_limited, and the stored session is left
                // unchanged.
                if (refresh.Status == HttpStatusCode.Unauthorized)
                {
                    store.Change(static s => s.SignedOut());
                    throw new ServiceException("signed_out");
                }
                Session next = Decode<Session>(refresh);
                Validate(next);
                store.Change(s => s with { Session = next });
                cancellation.ThrowIfCancellationRequested();
                first = await Send(method, path, body, next.AccessToken, cancellation);
            }
            // This is reached with a 401 only when the retry made with freshly refreshed tokens
            // was also rejected, so the session is dropped and no further refresh is tried.
            if (authenticated && first.Status == HttpStatusCode.Unauthorized)
            {
                store.Change(static s => s.SignedOut());
                throw new ServiceException("signed_out");
            }
            // Maps two endpoint-specific replies to one code: a 422 when registering a device, or
            // a 404 for the subscription.
            if ((path == "v1/devices" && method == HttpMethod.Post && first.Status == HttpStatusCode.UnprocessableEntity)
                || (path == "v1/subscription" && first.Status == HttpStatusCode.NotFound))
            {
                throw new ServiceException("linux_service_required");
            }
            return Decode<T>(first);
        }
        finally { gate.Release(); }
    }

    public async Task<string> TrafficGroupsVersion(CancellationToken cancellation = default) =>
        (await Request<TrafficCatalogVersion>(
            HttpMethod.Get,
            "v1/traffic-groups/version",
            null,
            false,
            cancellation)
        ).Revision;

    /// <summary>
    /// Returns the raw body text without deserializing it. No token is sent, but the gate is still
    /// taken. Any non-2xx status becomes unavailable, and no error code is read from the body.
    /// </summary>
    public async Task<string> TrafficGroupsJson(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            Reply reply = await Send(HttpMethod.Get, "v1/traffic-groups", null, null, cancellation);
            if (reply.Status is < HttpStatusCode.OK or >= HttpStatusCode.MultipleChoices)
                throw new ServiceException("unavailable");
            return Encoding.UTF8.GetString(reply.Body);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Validation runs before waiting on the gate, so a malformed session is rejected without
    /// queueing. SignedOut() clears the rest of the state before the new session is set.
    /// </summary>
    public async Task Accept(Session session)
    {
        Validate(session);
        await gate.WaitAsync();
        try { store.Change(s => s.SignedOut() with { Session = session }); }
        finally { gate.Release(); }
    }

    public async Task Logout(CancellationToken cancellation = default)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            Session? previous = store.State.Session;
            // The local session is cleared before revocation is tried, so sign-out takes effect
            // even when the server call fails or is cancelled. Those errors are swallowed below.
            store.Change(static s => s.SignedOut());
            if (previous is not null) try { await Revoke(previous, cancellation); }
            catch (HttpRequestException) { }
            catch (ServiceException) { }
            catch (OperationCanceledException) { }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// If the logout call gets a 401, which suggests an expired access token, Revoke refreshes once
    /// and logs out with the new tokens. The new session is never stored, and the result of the
    /// final logout is ignored.
    /// </summary>
    private async Task Revoke(Session session, CancellationToken cancellation)
    {
        Reply reply = await Send(HttpMethod.Post, "v1/auth/logout", new
        {
            refresh_token = session.RefreshToken
        }, session.AccessToken, cancellation);
        if (reply.Status != HttpStatusCode.Unauthorized) return;
        Reply refresh = await Send(HttpMethod.Post, "v1/auth/refresh", new
        {
            refresh_token = session.RefreshToken
        }, null, cancellation);
        if (refresh.Status == HttpStatusCode.Unauthorized) return;
        Session next = Decode<Session>(refresh);
        Validate(next);
        await Send(HttpMethod.Post, "v1/auth/logout", new
        {
            refresh_token = next.RefreshToken
        }, next.AccessToken, cancellation);
    }

    public async Task<Subscription> Download(SubscriptionLink link, string installationId,
        CancellationToken cancellation)
    {
        // The link is checked before any header is attached, so the installation identifier is
        // only sent to an accepted host.
        Uri uri = SubscriptionUri(link.Url);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        CancellationToken bounded = deadline.Token;
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("X-HWID", installationId);
        request.Headers.TryAddWithoutValidation("X-Device-OS", "Linux");
        request.Headers.TryAddWithoutValidation("X-Ver-OS", DeviceInfo.OSVersion);
        request.Headers.TryAddWithoutValidation("X-Device-Model", DeviceInfo.Model);
        request.Headers.TryAddWithoutValidation("User-Agent", DeviceInfo.UserAgent);
        try
        {
            using HttpResponseMessage response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, bounded);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 is split by marker headers: a device-limit marker wins over a
                // not-supported marker, and with neither present the code is
                // subscription_unavailable.
                throw new ServiceException(response.Headers.Contains("X-Hwid-Max-Devices-Reached")
                    ? "device_limit"
                    : response.Headers.Contains("X-Hwid-Not-Supported")
                        ? "device_id_rejected"
                        : "subscription_unavailable");
            }
            if (!response.IsSuccessStatusCode) throw new ServiceException(
                response.StatusCode == HttpStatusCode.TooManyRequests ? "rate_limited" : "unavailable");
            using MemoryStream buffer = new();
            await using Stream stream = await response.Content.ReadAsStreamAsync(bounded);
            byte[] chunk = new byte[8192];
            while (true)
            {
                int read = await stream.ReadAsync(chunk, bounded);
                if (read == 0) break;
                // The size is checked before writing. With 100 bytes of room left, an 8192-byte
                // read throws instead of keeping a truncated document.
                if (buffer.Length + read > Subscription.MaxBytes) throw new ServiceException("invalid_response");
                buffer.Write(chunk, 0, read);
            }
            return Subscription.Parse(buffer.ToArray(),
                Header(response, "Subscription-Userinfo"),
                Header(response, "Profile-Update-Interval"));
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate unchanged. Only a timeout
            // from the deadline or the client becomes unavailable.
            throw new ServiceException("unavailable");
        }
        catch (HttpRequestException) { throw new ServiceException("unavailable"); }
        catch (IOException) { throw new ServiceException("unavailable"); }
    }

    private Uri SubscriptionUri(string value)
    {
        // Validate: https, default port, no userinfo/query/fragment, path shape, and
        // host = api host or a subdomain of it.
        string apiHost = config.ApiUri.IdnHost;
        // The host must equal the API host or end in a dot followed by it. With an API host of
        // example.com, cdn.example.com passes and badexample.com fails. The path must have 1 to 4
        // segments of 1 to 128 letters, digits, underscores or hyphens, so "/sub/abc" passes while
        // "/" and "/a/b.c" fail.
        if (value.Length > 512
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0
            || (!uri.IdnHost.Equals(apiHost, StringComparison.OrdinalIgnoreCase)
                && !uri.IdnHost.EndsWith("." + apiHost, StringComparison.OrdinalIgnoreCase))
            || !Regex.IsMatch(uri.AbsolutePath, "^(?:/[A-Za-z0-9_-]{1,128}){1,4}$")
        ) throw new ServiceException("invalid_response");
        return uri;
    }

    private async Task<Reply> Send(HttpMethod method, string path, object? body, string? token,
        CancellationToken cancellation)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        CancellationToken bounded = deadline.Token;
        // Bad paths are reported as invalid_response without sending anything. The path is then
        // resolved against ApiUri by the standard relative-URI rules.
        if (!path.StartsWith("v1/", StringComparison.Ordinal) || path.Contains("..")
            || path.Contains('?') || path.Contains('#')) throw new ServiceException("invalid_response");
        using HttpRequestMessage request = new(method, new Uri(config.ApiUri, path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
        {
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body, Wire.Json));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        try
        {
            using HttpResponseMessage response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, bounded);
            using MemoryStream buffer = new();
            await using Stream stream = await response.Content.ReadAsStreamAsync(bounded);
            byte[] chunk = new byte[8192];
            while (true)
            {
                int read = await stream.ReadAsync(chunk, bounded);
                if (read == 0) break;
                // The 2,000,000-byte cap applies to error bodies too, because the status is not
                // checked here.
                if (buffer.Length + read > 2_000_000) throw new ServiceException("invalid_response");
                buffer.Write(chunk, 0, read);
            }
            // Every status is returned as is; deciding what a status means is left to Decode and
            // the callers.
            return new(response.StatusCode, buffer.ToArray());
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new ServiceException("unavailable");
        }
        catch (HttpRequestException)
        {
            throw new ServiceException("unavailable");
        }
        catch (IOException) { throw new ServiceException("unavailable"); }
    }

    private static T Decode<T>(Reply reply)
    {
        if (reply.Status is < HttpStatusCode.OK or >= HttpStatusCode.MultipleChoices)
        {
            string code = reply.Status == HttpStatusCode.TooManyRequests ? "rate_limited" : "request_failed";
            try
            {
                using JsonDocument document = JsonDocument.Parse(reply.Body);
                // An error body shaped like {"detail":{"code":"..."}} supplies the code. Anything
                // else, including a body that is not JSON, keeps the default of rate_limited for
                // 429 or request_failed otherwise.
                if (document.RootElement.TryGetProperty("detail", out JsonElement detail)
                    && detail.ValueKind == JsonValueKind.Object
                    && detail.TryGetProperty("code", out JsonElement value)
                    && value.ValueKind == JsonValueKind.String)
                    code = value.GetString() ?? code;
            }
            catch (JsonException) { }
            throw new ServiceException(code);
        }
        // For bool, any 2xx reply yields true without parsing, so an empty body is accepted.
        if (typeof(T) == typeof(bool)) return (T)(object)true;
        // A JSON null body deserializes to null and is reported as invalid_response, like
        // malformed JSON.
        try { return JsonSerializer.Deserialize<T>(reply.Body, Wire.Json) ?? throw new ServiceException("invalid_response"); }
        catch (JsonException) { throw new ServiceException("invalid_response"); }
    }

    private static void Validate(Session session)
    {
        // Both tokens must be non-blank, the access token at most 16000 characters, the refresh
        // token at most 200, and ExpiresIn must be positive.
        if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.RefreshToken)
            || session.AccessToken.Length > 16000 || session.RefreshToken.Length > 200 || session.ExpiresIn <= 0)
            throw new ServiceException("invalid_response");
    }

    public void Dispose() { http.Dispose(); gate.Dispose(); }

    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
}
