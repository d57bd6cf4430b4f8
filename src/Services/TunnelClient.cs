/*
 * Runs a privileged helper through pkexec and exchanges newline-delimited JSON with it over its
 * stdin and stdout. Connect and Disconnect serialize start and stop on one semaphore: EnsureHelper
 * verifies the bundle hash, launches the helper and waits for its first event, then Request sends
 * numbered commands and waits for the reply with the same id. ReadEvents is the only consumer of
 * helper output; it publishes every event, which sets State and raises Changed. Heartbeat pings
 * every 3 seconds, and StopTransport tears everything down by closing the pipe rather than killing
 * the process.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galvanor.Models;

namespace Galvanor.Services;

public sealed class TunnelClient : IAsyncDisposable
{
    /// <summary>
    /// Failure falls back to this message for any code it does not map.
    /// </summary>
    public const string ConnectFailedMessage = "Galvanor couldn't connect to the VPN. Try again or choose another location.";
    public event Action<TunnelEvent>? Changed;
    /// <summary>
    /// Starts as "blocked" when the marker file exists at construction; after that only Publish
    /// changes State.
    /// </summary>
    public string State { get; private set; } = RecoveryNeeded ? "blocked" : "disconnected";
    /// <summary>
    /// True for every state except "disconnected", including "blocked" and "connecting".
    /// </summary>
    public bool Active => State != "disconnected";
    /// <summary>
    /// Checks the marker file on every read, and any error while checking counts as no recovery
    /// needed.
    /// </summary>
    public static bool RecoveryNeeded { get { try { return File.Exists("/run/galvanor-vpn/blocked"); } catch { return false; } } }

    private readonly SemaphoreSlim lifecycle = new(1, 1);
    /// <summary>
    /// Keeps JSON lines from Request and Heartbeat from interleaving on the pipe.
    /// </summary>
    private readonly SemaphoreSlim writes = new(1, 1);
    /// <summary>
    /// Maps a request id to its waiter; ReadEvents completes the entry whose key equals the event's
    /// Id.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<TunnelEvent>> pending = [];
    private const string Pkexec = "/usr/bin/pkexec";
    private static string HelperPath => Path.Combine(AppContext.BaseDirectory, "galvanor-tunnel");
    private StreamWriter? writer;
    private Process? helper;
    private CancellationTokenSource? lifetime;
    private Task? readerTask;
    private Task? heartbeatTask;
    private TaskCompletionSource<TunnelEvent>? hello;
    /// <summary>
    /// Request ids start at 1, so the id 0 used by pings and locally published events never matches
    /// a pending entry.
    /// </summary>
    private long nextId;
    /// <summary>
    /// Stops ReadEvents from publishing a final event while DisposeAsync tears down.
    /// </summary>
    private bool disposing;

    /// <summary>
    /// Publishes "connecting" before the start request is sent; any failure, including
    /// cancellation, closes the pipe before rethrowing.
    /// </summary>
    public async Task Connect(TunnelServer server, TrafficRequest? trafficRules, bool reconnect, CancellationToken cancellation)
    {
        await EnsureHelper(cancellation);
        Publish(new TunnelEvent(0, "connecting"));
        try
        {
            var response = await Request("start", server, cancellation, trafficRules, reconnect);
            if (response.State is not ("connected" or "reconnecting")) throw Failure(response.Code);
        }
        catch { ClosePipe(); throw; }
    }

    /// <summary>
    /// Takes no lifecycle lock and does not start the helper; with no live helper, Write throws
    /// helper_unavailable.
    /// </summary>
    public async Task Refresh(TunnelServer server, CancellationToken cancellation)
    {
        var response = await Request("refresh", server, cancellation);
        if (!string.IsNullOrEmpty(response.Code)) throw Failure(response.Code);
    }

    public async Task Disconnect(CancellationToken cancellation = default)
    {
        await lifecycle.WaitAsync(cancellation);
        try
        {
            // When the helper answers a clean "disconnected", the method returns without teardown,
            // and the reader has already published that event. Other failures, except the caller
            // cancelling, fall through to the teardown below.
            if (Connected)
            {
                try
                {
                    var response = await Request("disconnect", null, cancellation);
                    if (response.State == "disconnected" && string.IsNullOrEmpty(response.Code))
                        return;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch { }
            }
            await StopTransport();
            if (!RecoveryNeeded) { Publish(new TunnelEvent(0, "disconnected")); return; }
            // The recovery helper runs as root, so its hash is checked before it is started.
            await VerifyBundle(cancellation);
            using var recovery = Process.Start(Elevated("--recover")) ?? throw Failure("helper_unavailable");
            // A run over 60 seconds surfaces as a TimeoutException to the caller.
            await recovery.WaitForExitAsync(cancellation).WaitAsync(TimeSpan.FromSeconds(60), cancellation);
            if (Declined(recovery.ExitCode)) throw new ServiceException("elevation_declined", "Administrator permission was declined. Traffic protection has not been removed.");
            if (recovery.ExitCode != 0) throw Failure("firewall_unavailable");
            Publish(new TunnelEvent(0, "disconnected"));
        }
        catch (System.ComponentModel.Win32Exception) { throw Failure("helper_unavailable"); }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Both the writer and a live process are required, so ClosePipe alone makes this false.
    /// </summary>
    private bool Connected => writer is not null && helper is { HasExited: false };

    /// <summary>
    /// Elevated() starts the long-running helper with redirected pipes, as "pkexec
    /// &lt;base&gt;/galvanor-tunnel". With an argument, as in "--recover", the helper is a one-shot
    /// run with no redirection.
    /// </summary>
    private static ProcessStartInfo Elevated(string? argument = null)
    {
        var start = new ProcessStartInfo(Pkexec) { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, RedirectStandardInput = argument is null, RedirectStandardOutput = argument is null };
        start.ArgumentList.Add(HelperPath);
        if (argument is not null) start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// Treats pkexec exit codes 126 and 127 as the user declining elevation.
    /// </summary>
    private static bool Declined(int exitCode) => exitCode is 126 or 127;

    private async Task EnsureHelper(CancellationToken cancellation)
    {
        await lifecycle.WaitAsync(cancellation);
        try
        {
            if (Connected) return;
            await StopTransport();
            await VerifyBundle(cancellation);
            // The lifetime token ends the reader and heartbeat when StopTransport cancels it.
            lifetime = new();
            using var opening = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
            opening.CancelAfter(TimeSpan.FromSeconds(60));
            // Running continuations asynchronously keeps the reader's TrySetResult from running
            // this method's continuation inline on the read loop.
            hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                helper = Process.Start(Elevated()) ?? throw Failure("engine_unavailable");
                // The pipe stays open for the whole lifetime, so it must not double-buffer.
                writer = new(helper.StandardInput.BaseStream, new UTF8Encoding(false), 8192) { AutoFlush = true };
                readerTask = ReadEvents(helper.StandardOutput.BaseStream, lifetime.Token);
                // Pings can be written before the first event arrives.
                heartbeatTask = Heartbeat(lifetime.Token);
                var exited = helper.WaitForExitAsync(opening.Token);
                // The helper must send one event before it exits; if it exits first, or its output
                // ends and it exits within 3 seconds, the pkexec exit code tells a declined prompt
                // from a failed start.
                if (await Task.WhenAny((Task)hello.Task, exited) == exited
                    || hello.Task.IsFaulted && await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(3), opening.Token)) == exited)
                {
                    await exited;
                    if (Declined(helper.ExitCode)) throw new ServiceException("elevation_declined", "Administrator permission was declined. Choose Connect to try again.");
                    throw Failure("helper_unavailable");
                }
                // This throws helper_unavailable when the output ended but the helper was still
                // running 3 seconds later.
                await hello.Task;
            }
            catch (System.ComponentModel.Win32Exception) { await StopTransport(); throw Failure("helper_unavailable"); }
            // The 60-second cap is a failed start, not the caller cancelling.
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { await StopTransport(); throw Failure("helper_unavailable"); }
            catch { await StopTransport(); throw; }
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// Registers the waiter before writing, so a fast reply is not missed. A 50-second silence
    /// becomes tunnel_unavailable. Removal in finally means a late reply is only published.
    /// </summary>
    private async Task<TunnelEvent> Request(string method, TunnelServer? server, CancellationToken cancellation, TrafficRequest? trafficRules = null, bool reconnect = false)
    {
        var id = Interlocked.Increment(ref nextId);
        var completion = new TaskCompletionSource<TunnelEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = completion;
        try
        {
            await Write(new { id, method, vpn = server, traffic = trafficRules, reconnect }, cancellation);
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(50), cancellation);
        }
        catch (TimeoutException) when (!cancellation.IsCancellationRequested) { throw Failure("tunnel_unavailable"); }
        finally { pending.TryRemove(id, out _); }
    }

    private async Task Write(object value, CancellationToken cancellation)
    {
        await writes.WaitAsync(cancellation);
        try
        {
            // Reading the field once means the check and the write use the same writer, even if
            // ClosePipe nulls the field meanwhile.
            var output = writer;
            if (output is null || !Connected) throw Failure("helper_unavailable");
            await output.WriteLineAsync(JsonSerializer.Serialize(value, Wire.Json).AsMemory(), cancellation);
            await output.FlushAsync(cancellation);
        }
        finally { writes.Release(); }
    }

    /// <summary>
    /// Any failure other than cancellation, such as helper_unavailable once the helper is gone,
    /// closes the pipe and ends the loop.
    /// </summary>
    private async Task Heartbeat(CancellationToken cancellation)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(3));
            while (await timer.WaitForNextTickAsync(cancellation)) await Write(new { id = 0, method = "ping" }, cancellation);
        }
        catch (OperationCanceledException) { }
        catch { ClosePipe(); }
    }

    private async Task ReadEvents(Stream stream, CancellationToken cancellation)
    {
        try
        {
            // Reads one char at a time up to '\n'. For example, "{...}\n" yields one record and
            // the reader stops at the newline.
            using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096);
            while (!cancellation.IsCancellationRequested)
            {
                // Protocol records end with \n only; keep that boundary byte-for-byte independent of reader implementations.
                var line = new StringBuilder();
                var ch = new char[1];
                while (await reader.ReadAsync(ch.AsMemory(), cancellation) > 0)
                {
                    if (ch[0] == '\n') break;
                    // A record over 4096 chars fails the whole loop through the silent catch
                    // below.
                    if (line.Length >= 4096) throw new InvalidDataException();
                    line.Append(ch[0]);
                }
                // End of stream and a blank line both stop reading.
                if (line.Length == 0) break;
                var response = JsonSerializer.Deserialize<TunnelEvent>(line.ToString(), Wire.Json) ?? throw new InvalidDataException();
                if (response.State is not ("disconnected" or "connecting" or "connected" or "reconnecting" or "blocked")) throw new InvalidDataException();
                Publish(response);
                hello?.TrySetResult(response);
                if (pending.TryGetValue(response.Id, out var request)) request.TrySetResult(response);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // Fails every outstanding waiter at once, so none waits out its own timeout.
            foreach (var request in pending.Values) request.TrySetException(Failure("helper_unavailable"));
            hello?.TrySetException(Failure("helper_unavailable"));
            // This branch runs only on an unexpected end while the tunnel was active or the marker
            // existed. It waits up to 10 seconds for the helper to exit, then checks the marker
            // again: "blocked" if it exists, otherwise "disconnected" only if the tunnel was
            // active.
            if (!disposing && !cancellation.IsCancellationRequested && (Active || RecoveryNeeded))
            {
                var wasActive = Active;
                try { var process = helper; if (process is not null) await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
                if (!disposing && !cancellation.IsCancellationRequested)
                {
                    if (RecoveryNeeded) Publish(new TunnelEvent(0, "blocked", "firewall_unavailable"));
                    else if (wasActive) Publish(new TunnelEvent(0, "disconnected", "helper_unavailable"));
                }
            }
        }
    }
    /// <summary>
    /// State is updated before handlers run, and handlers run on the caller's thread, often the
    /// reader task.
    /// </summary>
    private void Publish(TunnelEvent value) { State = value.State; Changed?.Invoke(value); }

    /// <summary>
    /// Disposing the writer closes the helper's stdin, which is the end-of-file StopTransport
    /// relies on.
    /// </summary>
    private void ClosePipe() { try { writer?.Dispose(); } catch { } writer = null; }

    /// <summary>
    /// Cancelling first makes the reader's finally skip its publish. The helper is never killed; it
    /// gets 3 seconds to exit after end-of-file, then the handle is released.
    /// </summary>
    private async Task StopTransport()
    {
        lifetime?.Cancel();
        ClosePipe();
        if (readerTask is not null) try { await readerTask; } catch { }
        if (heartbeatTask is not null) try { await heartbeatTask; } catch { }
        if (helper is not null)
        {
            // pkexec can relay TERM to root after the unprivileged client is gone, so use the authenticated pipe EOF path first.
            try { await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
            helper.Dispose();
            helper = null;
        }
        lifetime?.Dispose();
        lifetime = null;
        readerTask = heartbeatTask = null;
    }

    /// <summary>
    /// This passes only when pkexec exists and the helper's SHA-256 matches the manifest's
    /// "galvanor-tunnel" entry. Every other failure except cancellation becomes bundle_incomplete.
    /// </summary>
    private static async Task VerifyBundle(CancellationToken cancellation)
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, "native-manifest.json");
        try
        {
            if (!File.Exists(Pkexec)) throw new InvalidDataException();
            var hashes = JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(manifest, cancellation));
            await using var file = File.OpenRead(HelperPath);
            // ToHexString yields uppercase hex, so the comparison ignores case and lowercase
            // manifest entries still match.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation));
            if (hashes is null || !hashes.TryGetValue("galvanor-tunnel", out var expected) || !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException();
        }
        catch (OperationCanceledException) { throw; }
        catch { throw new ServiceException("bundle_incomplete", "Galvanor's VPN components are missing or changed. Reinstall the Galvanor VPN package."); }
    }

    /// <summary>
    /// A null code becomes "tunnel_unavailable" with ConnectFailedMessage. "firewall_unavailable"
    /// keeps its code and gets the traffic-protection message.
    /// </summary>
    public static ServiceException Failure(string? code) => new(
        code ?? "tunnel_unavailable",
        code switch
        {
            "firewall_unavailable" => "Galvanor could not update its traffic protection. Use Restore internet settings or contact support.",
            "invalid_configuration" => "Your VPN subscription has a server this version cannot use. Please update Galvanor or contact support.",
            _ => ConnectFailedMessage,
        });

    public async ValueTask DisposeAsync()
    {
        // The flag is set before teardown so the reader's finally publishes nothing.
        disposing = true;
        await StopTransport();
        lifecycle.Dispose();
        writes.Dispose();
    }
}
