/*
 * Collects named product events, stamps each one with platform, version and session fields, and
 * posts them to the Google Analytics Measurement Protocol collect endpoint. Each public event
 * method builds a parameter dictionary, trimming or clamping free-form values, and passes it to
 * Enqueue, which writes to a bounded channel without blocking. A background task started in the
 * constructor drains that channel in batches of up to 25 and sends each batch as one JSON POST,
 * swallowing every failure. When analytics is off in the config, no worker starts and every event
 * call returns at once. DisposeAsync stops intake, ends the worker and releases the HTTP client.
 */
using System.Reflection;
using System.Linq;
using System.Text;
using System.Text.Json;
using Galvanor.Models;

namespace Galvanor.Services;

public sealed class AnalyticsService : IAsyncDisposable
{
    private readonly RuntimeConfig config;
    private readonly string platform;
    private readonly string appVersion;
    private readonly string clientId;
    private readonly HttpClient http;
    private readonly Task worker;
    /// <summary>
    /// Unix time in seconds at construction, shared by every event this instance sends.
    /// </summary>
    private readonly long sessionId = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// Holds at most 128 events. When it is full, a new write discards the oldest queued event
    /// instead of blocking or failing, so event calls never wait on the network.
    /// </summary>
    private readonly System.Threading.Channels.Channel<GaEvent> queue = System.Threading.Channels.Channel.CreateBounded<GaEvent>(
        new System.Threading.Channels.BoundedChannelOptions(128)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Set from config and cleared by DisposeAsync. Enqueue and FlushAsync check it before doing
    /// anything.
    /// </summary>
    private bool enabled;

    public AnalyticsService(RuntimeConfig config, string platform, string clientId, HttpMessageHandler? handler = null)
    {
        this.config = config;
        this.platform = platform;
        // A blank id is replaced by a fresh GUID, so each such instance reports as a new client.
        this.clientId = string.IsNullOrWhiteSpace(clientId) ? Guid.NewGuid().ToString() : clientId;
        // Gives a three-part version such as 1.4.2 (major.minor.build). The fallback applies when
        // the assembly carries no version.
        appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
        http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Caps each POST at 10 seconds, so a stalled request ties up the single worker for no
        // longer than that.
        http.Timeout = TimeSpan.FromSeconds(10);
        enabled = config.HasAnalytics;
        // With analytics disabled the worker is an already-completed task, so DisposeAsync can
        // await it in either case.
        worker = enabled ? Task.Run(ProcessQueue) : Task.CompletedTask;
    }

    public void AppOpened()
    {
        // session_start is queued first, so it precedes app_opened in the queue and in any batch
        // that reads both.
        Enqueue("session_start", new());
        Enqueue("app_opened", new());
    }

    public void AuthStarted(string method, string flow) => Enqueue("auth_started", new()
    {
        ["method"] = method,
        ["flow"] = flow
    });

    public void AuthSucceeded(string method, string flow) => Enqueue("auth_succeeded", new()
    {
        ["method"] = method,
        ["flow"] = flow
    });

    public void AuthFailed(string method, string flow, Exception error) => Enqueue("auth_failed", new()
    {
        ["method"] = method,
        ["flow"] = flow,
        ["error_category"] = Categorize(error)
    });

    public void SignedOut() => Enqueue("signed_out", new());
    public void AccountDeleted() => Enqueue("account_deleted", new());

    /// <summary>
    /// Location codes pass through SanitizeLocation. The flag is sent as the string true or false
    /// rather than as a JSON boolean.
    /// </summary>
    public void VpnConnectRequested(string locationCode, bool autoConnect, TrafficMode mode) => Enqueue(
        "vpn_connect_requested",
        new()
        {
            ["location_code"] = SanitizeLocation(locationCode),
            ["auto_connect"] = autoConnect ? "true" : "false",
            ["traffic_mode"] = ModeString(mode)
        });

    /// <summary>
    /// Negative durations are clamped to 0, so a duration of -5 ms is sent as 0.
    /// </summary>
    public void VpnConnected(string locationCode, long durationMs, TrafficMode mode) => Enqueue(
        "vpn_connected",
        new()
        {
            ["location_code"] = SanitizeLocation(locationCode),
            ["connect_duration_ms"] = Math.Max(0, durationMs),
            ["traffic_mode"] = ModeString(mode)
        });

    public void VpnConnectFailed(string locationCode, string errorCategory) => Enqueue(
        "vpn_connect_failed",
        new()
        {
            ["location_code"] = SanitizeLocation(locationCode),
            ["error_category"] = errorCategory
        });

    public void VpnDisconnected(string locationCode, long sessionDurationSec, string reason) => Enqueue(
        "vpn_disconnected",
        new()
        {
            ["location_code"] = SanitizeLocation(locationCode),
            ["session_duration_sec"] = Math.Max(0, sessionDurationSec),
            ["reason"] = reason
        });

    public void LocationSelected(string locationCode, bool wasConnected) => Enqueue(
        "location_selected",
        new()
        {
            ["location_code"] = SanitizeLocation(locationCode),
            ["was_connected"] = wasConnected ? "true" : "false"
        });

    /// <summary>
    /// The counts are the lengths of the active selection's Groups, Apps and Sites arrays. A null
    /// selection reports zero for all three.
    /// </summary>
    public void TrafficRulesUpdated(TrafficSettings settings)
    {
        var selection = settings.Active;
        Enqueue("traffic_rules_updated", new()
        {
            ["mode"] = ModeString(settings.Mode),
            ["bundle_count"] = selection?.Groups.Length ?? 0,
            ["app_count"] = selection?.Apps.Length ?? 0,
            ["custom_rule_count"] = selection?.Sites.Length ?? 0
        });
    }

    /// <summary>
    /// The source string is sent as given, without trimming or truncation.
    /// </summary>
    public void PaywallViewed(string source) => Enqueue("paywall_viewed", new() { ["source"] = source });

    /// <summary>
    /// Plan ids are trimmed and cut to 64 characters, and blank ones become unknown.
    /// </summary>
    public void PurchaseStarted(string planId, string store = "stripe") => Enqueue("purchase_started", new()
    {
        ["plan_id"] = SanitizeId(planId),
        ["store"] = store
    });

    public void PurchaseSucceeded(string planId, string store = "stripe") => Enqueue("purchase_succeeded", new()
    {
        ["plan_id"] = SanitizeId(planId),
        ["store"] = store
    });

    public void PurchaseFailed(string planId, string store, Exception error) => Enqueue("purchase_failed", new()
    {
        ["plan_id"] = SanitizeId(planId),
        ["store"] = store,
        ["error_category"] = Categorize(error)
    });

    public void DeviceLimitReached() => Enqueue("device_limit_reached", new());

    public void DeviceRemoved(bool isCurrentDevice) => Enqueue("device_removed", new()
    {
        ["is_current_device"] = isCurrentDevice ? "true" : "false"
    });

    /// <summary>
    /// current_version is the assembly version computed in the constructor, so one event carries
    /// both sides of the update.
    /// </summary>
    public void AppUpdateAvailable(string targetVersion, string trigger) => Enqueue("app_update_available", new()
    {
        ["current_version"] = appVersion,
        ["target_version"] = SanitizeId(targetVersion),
        ["trigger"] = trigger
    });

    public void AppUpdateStarted(string targetVersion, string packageFormat) => Enqueue("app_update_started", new()
    {
        ["current_version"] = appVersion,
        ["target_version"] = SanitizeId(targetVersion),
        ["package_format"] = SanitizeId(packageFormat)
    });

    public void AppUpdateLaunched(string targetVersion, string packageFormat) => Enqueue("app_update_launched", new()
    {
        ["current_version"] = appVersion,
        ["target_version"] = SanitizeId(targetVersion),
        ["package_format"] = SanitizeId(packageFormat)
    });

    public void AppUpdateFailed(string targetVersion, string stage, string errorCategory) => Enqueue("app_update_failed", new()
    {
        ["current_version"] = appVersion,
        ["target_version"] = SanitizeId(targetVersion),
        ["stage"] = SanitizeId(stage),
        ["error_category"] = SanitizeId(errorCategory)
    });

    /// <summary>
    /// Any value other than Except or Only, including an undefined enum value, maps to all.
    /// </summary>
    public static string ModeString(TrafficMode mode) => mode switch { TrafficMode.Except => "except", TrafficMode.Only => "only", _ => "all" };

    /// <summary>
    /// Order matters here. Cancellation is tested first, so a TaskCanceledException, which derives
    /// from OperationCanceledException, counts as cancelled and not as timeout. A ServiceException
    /// is mapped by its Code: device_slots_full gives permission, and any unlisted code gives
    /// server.
    /// </summary>
    public static string Categorize(Exception error) => error switch
    {
        OperationCanceledException => "cancelled",
        ServiceException serviceError => serviceError.Code switch
        {
            "unauthorized" or "invalid_credentials" => "auth",
            "forbidden" or "device_limit" or "device_slots_full" => "permission",
            "network" => "network",
            _ => "server"
        },
        TimeoutException => "timeout",
        HttpRequestException => "network",
        _ => "unknown"
    };

    private static string SanitizeLocation(string code)
    {
        // Lowercases and trims the code, so " US-East " becomes us-east. An all-space code becomes
        // unknown, and a longer code keeps only its first 16 characters.
        var value = code.Trim().ToLowerInvariant();
        return value.Length == 0 ? "unknown" : value[..Math.Min(value.Length, 16)];
    }

    private static string SanitizeId(string value)
    {
        // Follows the same rule as SanitizeLocation, but keeps the original case and allows up to
        // 64 characters.
        value = value.Trim();
        return value.Length == 0 ? "unknown" : value[..Math.Min(value.Length, 64)];
    }

    private void Enqueue(string name, Dictionary<string, object?> parameters)
    {
        if (!enabled) return;
        // Adds the shared fields into the caller's dictionary, overwriting any key of the same
        // name that the event set.
        parameters["platform"] = platform;
        parameters["app_version"] = appVersion;
        parameters["session_id"] = sessionId;
        // Sends a fixed engagement time with every event.
        parameters["engagement_time_msec"] = 100;
        // TryWrite returns false only after DisposeAsync completes the writer. The result is
        // ignored, so events written after that are dropped.
        queue.Writer.TryWrite(new GaEvent(name, parameters));
    }

    private async Task ProcessQueue()
    {
        // The list is reused across rounds and cleared each time, since SendBatch finishes with it
        // before the next read.
        var batch = new List<GaEvent>(25);
        try
        {
            // Returns false once the writer is completed and the queue is empty, which ends the
            // loop. Cancelling shutdown throws instead, and the catch below absorbs it.
            while (await queue.Reader.WaitToReadAsync(shutdown.Token))
            {
                batch.Clear();
                while (batch.Count < 25 && queue.Reader.TryRead(out var item)) batch.Add(item);
                // Each wake-up takes at most 25 events. With 60 queued, the loop posts 25, then
                // 25, then 10.
                if (batch.Count > 0) await SendBatch(batch, shutdown.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task FlushAsync()
    {
        // Takes one batch of up to 25 queued events and sends it with no cancellation token, so
        // only the HTTP timeout bounds the wait.
        if (!enabled) return;
        var batch = new List<GaEvent>(25);
        while (batch.Count < 25 && queue.Reader.TryRead(out var item)) batch.Add(item);
        if (batch.Count > 0) await SendBatch(batch, CancellationToken.None);
    }

    private async Task SendBatch(List<GaEvent> events, CancellationToken cancellation)
    {
        try
        {
            // Serializes to an object with client_id, non_personalized_ads and an events array of
            // name and params. The @ prefix lets the keyword params serve as the property name.
            var payload = new
            {
                client_id = clientId,
                non_personalized_ads = true,
                events = events.Select(e => new { name = e.Name, @params = e.Params })
            };
            var json = JsonSerializer.Serialize(payload);
            // The measurement id and secret come from config and are URL-escaped into the query
            // string.
            var url = $"https://www.google-analytics.com/mp/collect?measurement_id={Uri.EscapeDataString(config.GaMeasurementId)}&api_secret={Uri.EscapeDataString(config.GaApiSecret)}";
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The response is disposed unread, and its status code is not checked.
            using var _ = await http.PostAsync(url, content, cancellation);
        }
        catch
        {
            // Telemetry must not affect session state or interrupt the product flow.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing enabled first makes event calls that arrive during shutdown return before they
        // reach the channel.
        enabled = false;
        queue.Writer.TryComplete();
        // Completing the writer lets the worker exit once the queue is empty. Cancelling
        // interrupts a pending wait or send, so events still queued may go unsent.
        shutdown.Cancel();
        try { await worker; } catch { }
        // The token source and client are disposed only after the worker has ended, so the worker
        // cannot use them afterwards.
        shutdown.Dispose();
        http.Dispose();
    }

    /// <summary>
    /// Params is the dictionary built by the event method, and Enqueue adds to it before queueing.
    /// </summary>
    private sealed record GaEvent(string Name, Dictionary<string, object?> Params);
}
