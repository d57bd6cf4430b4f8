/*
 * Checks for, downloads and installs signed Linux updates in three stages, each reporting failure
 * as an UpdateException carrying a stage and code. CheckAsync fetches the manifest and its
 * detached signature with size caps, and ParseAndVerify checks the ECDSA signature before reading
 * any JSON. It then picks an artifact entry by package manager and CPU, validates its fields and
 * resolves its URL against the manifest's host. DownloadAsync streams that artifact into the XDG
 * cache while enforcing the signed size and SHA-256. InstallPackageAsync hashes the bundled helper
 * against a shipped digest list before running it through pkexec, and RelaunchAfterUpdate starts a
 * fresh process afterwards.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galvanor.Services;

/// <summary>
/// A newer release that passed signature and strict manifest schema validation.
/// </summary>
public sealed record AvailableUpdate(SemVer Version, UpdateArtifact Artifact);

/// <summary>
/// Thrown for every expected update failure; Stage names the step ("check", "verify", "download",
/// "install") and Code the specific reason, while Message is user-facing text.
/// </summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string stage, string code, string message) : base(message)
    {
        Stage = stage;
        Code = code;
    }

    /// <summary>Stable machine-readable failure stage and code for diagnostics.</summary>
    public string Stage { get; }
    public string Code { get; }
}

/// <summary>
/// Downloads and installs signed Linux updates. The app never receives root: only the
/// packaged galvanor-update helper (polkit-authorized) performs package installation.
/// </summary>
public sealed class AppUpdater : IDisposable
{
    /// <summary>
    /// Upper bound for the manifest body; FetchBoundedAsync aborts past this even when no
    /// Content-Length is sent.
    /// </summary>
    const int MaxManifestBytes = 64 * 1024;
    const int MaxSignatureBytes = 1024;
    /// <summary>
    /// Signed artifact sizes must fall between 1 KiB and 300 MiB (314,572,800 bytes); a missing
    /// size becomes -1 and fails the lower bound.
    /// </summary>
    const long MinArtifactBytes = 1024;
    const long MaxArtifactBytes = 300 * 1024 * 1024;
    const string PkexecPath = "/usr/bin/pkexec";
    const string LauncherPath = "/usr/bin/galvanor-vpn";

    /// <summary>
    /// The name part allows only lowercase letters, digits, underscore and hyphen, so dots, slashes
    /// and ".." segments are rejected and the relative path cannot climb out of the manifest's
    /// directory.
    /// </summary>
    static readonly Regex SafeArtifactPath = new(
        @"^linux/galvanor-vpn-[a-z0-9_-]+\.(?:deb|rpm|tar\.gz)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase only, which lets later hash comparisons use plain lowercase hex from
    /// Convert.ToHexString(...).ToLowerInvariant().
    /// </summary>
    static readonly Regex Sha256Hex = new(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    readonly RuntimeConfig config;
    readonly HttpClient http;

    public AppUpdater(RuntimeConfig config, HttpMessageHandler? handler = null)
    {
        this.config = config;
        // The default handler refuses redirects, cookies and proxies, so every request goes
        // straight to the configured release host; a caller-supplied handler replaces all of these
        // settings.
        http = handler is null
            ? new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseProxy = false,
                ConnectTimeout = TimeSpan.FromSeconds(15),
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                MaxResponseHeadersLength = 32
            })
            : new HttpClient(handler);
        // Covers the longest request, a package download; metadata fetches get their own tighter
        // 20-second token in CheckAsync.
        http.Timeout = TimeSpan.FromMinutes(15);
    }

    public static SemVer CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? new SemVer(0, 1, 0) : new SemVer(
                Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build));
        }
    }

    /// <summary>
    /// Chooses the manifest artifact key from the installed package tools, e.g. Arm64 with dpkg and
    /// apt-get yields "deb-arm64"; rpm needs dnf or zypper as well, and anything else falls back to
    /// a tarball. fileExists is injectable so tests can simulate a distro.
    /// </summary>
    public static string PreferredArtifactKey(
        Architecture architecture,
        Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        bool arm = architecture == Architecture.Arm64;
        if (fileExists("/usr/bin/dpkg") && fileExists("/usr/bin/apt-get"))
            return arm ? "deb-arm64" : "deb-amd64";
        if (fileExists("/usr/bin/rpm") &&
            (fileExists("/usr/bin/dnf") || fileExists("/usr/bin/zypper")))
            return arm ? "rpm-aarch64" : "rpm-x86_64";
        return arm ? "tar-arm64" : "tar-x64";
    }

    /// <summary>XDG cache directory where verified downloads wait for installation.</summary>
    public static string UpdatesDirectory
    {
        get
        {
            var cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // Blank or unset XDG_CACHE_HOME falls back to ~/.cache, per the XDG base directory
            // convention.
            if (string.IsNullOrWhiteSpace(cache))
                cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            return Path.Combine(cache, "galvanor-vpn", "updates");
        }
    }

    /// <summary>
    /// Best-effort removal of leftover downloads; every error, per file and overall, is swallowed
    /// so cleanup never blocks startup.
    /// </summary>
    public static void CleanupOldDownloads()
    {
        try
        {
            if (!Directory.Exists(UpdatesDirectory)) return;
            foreach (var file in Directory.EnumerateFiles(UpdatesDirectory))
                try { File.Delete(file); } catch { }
        }
        catch { }
    }

    /// <summary>Verifies an ECDSA P-256 manifest signature against the shipped public key.</summary>
    public static bool VerifySignature(byte[] manifestBytes, string signatureB64, string publicKeyB64)
    {
        // Empty inputs fail early instead of reaching the crypto API.
        if (manifestBytes.Length == 0 ||
            string.IsNullOrWhiteSpace(signatureB64) || string.IsNullOrWhiteSpace(publicKeyB64))
            return false;
        try
        {
            var key = Convert.FromBase64String(publicKeyB64.Trim());
            var sig = Convert.FromBase64String(signatureB64.Trim());
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out var consumed);
            // Rejects keys with trailing bytes after the SubjectPublicKeyInfo structure and any
            // curve size other than 256 bits.
            if (consumed != key.Length || ecdsa.KeySize != 256) return false;
            // The signature must be DER-encoded (ASN.1 SEQUENCE of r and s), not the raw 64-byte
            // concatenation .NET uses by default.
            return ecdsa.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses and validates a signed Linux release manifest. Unknown versions, malformed
    /// JSON, unsafe paths, wrong hosts, or signature failures all fail closed.
    /// Returns null only when the manifest is valid and reports no newer Linux version.
    /// </summary>
    public static AvailableUpdate? ParseAndVerify(byte[] manifestBytes, string signatureB64,
        string publicKeyB64, Uri manifestUri, SemVer currentVersion,
        Architecture architecture, Func<string, bool>? fileExists = null)
    {
        // Signature is checked on the raw bytes before any parsing, so unsigned JSON is never
        // interpreted.
        if (!VerifySignature(manifestBytes, signatureB64, publicKeyB64))
            throw new UpdateException("verify", "invalid_signature", "The update signature could not be verified.");

        // Malformed JSON surfaces as the JsonException thrown by JsonDocument.Parse rather than as
        // an UpdateException.
        using var doc = JsonDocument.Parse(manifestBytes);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("schema", out var schema) ||
            schema.ValueKind != JsonValueKind.Number || schema.GetInt32() != 1)
            throw new UpdateException("verify", "invalid_manifest", "The update manifest format is not supported.");

        // A signed manifest with no "linux" object means no Linux release, which is reported as up
        // to date.
        if (!root.TryGetProperty("linux", out var linux) || linux.ValueKind != JsonValueKind.Object)
            return null;
        if (!linux.TryGetProperty("version", out var vElem) ||
            !SemVer.TryParse(vElem.GetString(), out var version))
            throw new UpdateException("verify", "invalid_version", "The update manifest has an invalid version.");
        // An equal or older version returns null before artifact fields are checked, so a broken
        // artifact entry for an old release does not raise an error.
        if (version <= currentVersion) return null;

        // The same fileExists probe decides which entry under "artifacts" is required; a missing
        // entry for this machine is an error, not "no update".
        var key = PreferredArtifactKey(architecture, fileExists);
        if (!linux.TryGetProperty("artifacts", out var artifacts) ||
            artifacts.ValueKind != JsonValueKind.Object ||
            !artifacts.TryGetProperty(key, out var art) ||
            art.ValueKind != JsonValueKind.Object)
            throw new UpdateException("verify", "missing_artifact", "No matching Linux package was found for this computer.");

        // Absent or null string fields become empty strings, which then fail the regex and format
        // checks below.
        var path = art.TryGetProperty("path", out var pathElem) ? pathElem.GetString() ?? "" : "";
        var sha256 = art.TryGetProperty("sha256", out var shaElem) ? shaElem.GetString() ?? "" : "";
        var format = art.TryGetProperty("format", out var formatElem) ? formatElem.GetString() ?? "" : "";
        var arch = art.TryGetProperty("arch", out var archElem) ? archElem.GetString()
            ?? (architecture == Architecture.Arm64 ? "arm64" : "x64") : "";
        var filename = art.TryGetProperty("filename", out var fnElem) ? fnElem.GetString()
            ?? Path.GetFileName(path) : Path.GetFileName(path);
        // A missing or non-numeric size becomes -1, rejected by the range check.
        long size = art.TryGetProperty("size", out var szElem) && szElem.ValueKind == JsonValueKind.Number
            ? szElem.GetInt64() : -1;

        if (!SafeArtifactPath.IsMatch(path))
            throw new UpdateException("verify", "invalid_path", "The update package path is invalid.");
        if (format is not ("deb" or "rpm" or "tar.gz"))
            throw new UpdateException("verify", "invalid_format", "The update package format is invalid.");
        if (!Sha256Hex.IsMatch(sha256))
            throw new UpdateException("verify", "invalid_hash", "The update package checksum is invalid.");
        if (size < MinArtifactBytes || size > MaxArtifactBytes)
            throw new UpdateException("verify", "invalid_size", "The update package size is invalid.");

        // The path resolves relative to the manifest URI. A manifest under /releases/ yields
        // /releases/linux/galvanor-vpn-....deb, which must still be HTTPS on the same host and
        // port.
        var packageUri = new Uri(manifestUri, path);
        if (packageUri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(packageUri.Host, manifestUri.Host, StringComparison.OrdinalIgnoreCase) ||
            packageUri.Port != manifestUri.Port)
            throw new UpdateException("verify", "invalid_host", "The update package URL is outside the release host.");

        // Path.GetFileName strips any directory part from the manifest's filename before it is
        // stored.
        return new AvailableUpdate(version, new UpdateArtifact(key, format, arch, path,
            Path.GetFileName(filename), size, sha256, packageUri));
    }

    /// <summary>
    /// Fetches the signed manifest and signature with strict size limits and no redirects,
    /// then validates everything. Never downloads or installs the package itself.
    /// Returns <c>null</c> when up to date; throws for an invalid/tampered release.
    /// </summary>
    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellation = default)
    {
        if (!config.HasUpdater)
            throw new UpdateException("check", "not_configured", "Automatic updates are not configured in this build.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // One 20-second budget spans both the manifest and signature fetches, and caller
        // cancellation still applies through the linked source.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        var manifestUri = config.UpdateManifestUri;
        // The signature lives beside the manifest at the same URL with ".sig" appended.
        var sigUri = new Uri(manifestUri.AbsoluteUri + ".sig");
        var manifestBytes = await FetchBoundedAsync(manifestUri, MaxManifestBytes, "check", timeout.Token);
        var sigBytes = await FetchBoundedAsync(sigUri, MaxSignatureBytes, "check", timeout.Token);
        // The signature file is treated as base64 text; surrounding whitespace such as a trailing
        // newline is removed.
        var signature = Encoding.ASCII.GetString(sigBytes).Trim();

        return ParseAndVerify(manifestBytes, signature, config.UpdatePublicKey,
            manifestUri, CurrentVersion, RuntimeInformation.OSArchitecture);
    }

    /// <summary>
    /// Reads a small response fully into memory, refusing anything over maxBytes; stage is passed
    /// through so errors name the caller's step.
    /// </summary>
    async Task<byte[]> FetchBoundedAsync(Uri uri, int maxBytes, string stage, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd($"Galvanor/{CurrentVersion}");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode)
            throw new UpdateException(stage, "http_error", "Could not reach the Galvanor update server.");
        // A declared length over the cap fails before any body is read; an absent length falls
        // through to the running check.
        if (response.Content.Headers.ContentLength is { } len && len > maxBytes)
            throw new UpdateException(stage, "response_too_large", "Update metadata was unexpectedly large.");

        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buf, cancellation)) > 0)
        {
            // Counts bytes as they arrive, so a server that omits or understates Content-Length
            // still cannot exceed the cap.
            if (ms.Length + read > maxBytes)
                throw new UpdateException(stage, "response_too_large", "Update metadata was unexpectedly large.");
            ms.Write(buf, 0, read);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Streams the verified artifact to a ".part" file, checking size and SHA-256 against the
    /// signed manifest, and returns the final path only after both match. Reports progress as a
    /// fraction from 0 to 1.
    /// </summary>
    public async Task<string> DownloadAsync(AvailableUpdate update, IProgress<double>? progress,
        CancellationToken cancellation)
    {
        Directory.CreateDirectory(UpdatesDirectory);
        var fileName = Path.GetFileName(update.Artifact.Path);
        var partPath = Path.Combine(UpdatesDirectory, fileName + ".part");
        var finalPath = Path.Combine(UpdatesDirectory, fileName);

        // Stale files from an earlier attempt are removed so a previous download can never be
        // mistaken for this one.
        TryDelete(partPath);
        TryDelete(finalPath);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, update.Artifact.DownloadUri);
            request.Headers.UserAgent.ParseAdd($"Galvanor/{CurrentVersion}");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException("download", "http_error", "The update could not be downloaded right now. Please try again.");
            // A declared length differing from the signed size fails before writing anything.
            if (response.Content.Headers.ContentLength is { } len && len != update.Artifact.Size)
                throw new UpdateException("verify", "size_mismatch", "The downloaded update size did not match the signed release.");

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var source = await response.Content.ReadAsStreamAsync(cancellation);
            await using (var target = new FileStream(partPath, FileMode.Create, FileAccess.Write,
                             FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                long downloaded = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
                {
                    downloaded += read;
                    // Fails as soon as the stream passes the signed size rather than after writing
                    // the excess.
                    if (downloaded > update.Artifact.Size)
                        throw new UpdateException("verify", "size_mismatch", "The downloaded update exceeded its signed size.");
                    hasher.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    // For example, 40,960 bytes of an 81,920-byte artifact reports 0.5.
                    progress?.Report((double)downloaded / update.Artifact.Size);
                }

                // Checked inside the using block so the file is still open; a short stream is
                // incomplete even if the server closed cleanly.
                if (downloaded != update.Artifact.Size)
                    throw new UpdateException("verify", "size_mismatch", "The update download was incomplete.");
            }

            var actual = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            // Both sides are lowercase hex, since the manifest value already matched Sha256Hex, so
            // byte equality means hash equality.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(actual),
                    Encoding.ASCII.GetBytes(update.Artifact.Sha256)))
                throw new UpdateException("verify", "checksum_mismatch",
                    "The downloaded update failed integrity verification.");

            // The rename happens only after the target stream is closed and both checks pass, so
            // the final name never holds unverified data.
            File.Move(partPath, finalPath, overwrite: true);
            return finalPath;
        }
        catch
        {
            TryDelete(partPath);
            TryDelete(finalPath);
            throw;
        }
    }

    /// <summary>
    /// Runs the helper through pkexec, which performs the elevation; the app process itself is not
    /// elevated here.
    /// </summary>
    public static async Task InstallPackageAsync(string packagePath, UpdateArtifact artifact,
        CancellationToken cancellation = default)
    {
        var helperPath = Path.Combine(AppContext.BaseDirectory, "galvanor-update");
        if (!File.Exists(PkexecPath) || !File.Exists(helperPath))
            throw new UpdateException("install", "helper_unavailable", "The update helper is unavailable. Download the latest package from downloads.example/vpn/linux.");

        // The helper is hashed against its declared digest before pkexec runs it, so a modified
        // helper is rejected.
        await VerifyUpdateHelperAsync(helperPath, cancellation);

        var psi = new ProcessStartInfo(PkexecPath)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        // ArgumentList passes each value as a separate argv entry, so paths and hashes need no
        // shell quoting.
        psi.ArgumentList.Add(helperPath);
        psi.ArgumentList.Add("--package");
        // An absolute path is passed because the helper runs under pkexec and does not rely on
        // this process's working directory.
        psi.ArgumentList.Add(Path.GetFullPath(packagePath));
        psi.ArgumentList.Add("--sha256");
        psi.ArgumentList.Add(artifact.Sha256);
        psi.ArgumentList.Add("--format");
        psi.ArgumentList.Add(artifact.Format);

        try
        {
            using var proc = Process.Start(psi)
                ?? throw new UpdateException("install", "launch_failed", "Could not start the update helper.");
            // Both pipes are drained and their text dropped, so a helper that prints more than a
            // pipe holds does not block on its writes.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Waits at most five minutes; cancellation or the timeout throws from here.
            await proc.WaitForExitAsync(cancellation).WaitAsync(TimeSpan.FromMinutes(5), cancellation);
            // pkexec exit codes 126 and 127 are treated as the user declining authorization rather
            // than an install failure.
            if (proc.ExitCode is 126 or 127)
                throw new UpdateException("install", "elevation_declined", "Administrator permission was declined. Update cancelled.");
            if (proc.ExitCode != 0)
                throw new UpdateException("install", "install_failed", "The update could not be installed. You can download the latest package from downloads.example/vpn/linux.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            throw new UpdateException("install", "helper_unavailable", "Could not start the update helper. Download the latest package from downloads.example/vpn/linux.");
        }
    }

    /// <summary>
    /// Prefers the system launcher and falls back to the binary beside this assembly, passing
    /// "--after-update" and this process's id.
    /// </summary>
    public static void RelaunchAfterUpdate()
    {
        var launcher = File.Exists(LauncherPath)
            ? LauncherPath
            : Path.Combine(AppContext.BaseDirectory, "Galvanor");
        Process.Start(new ProcessStartInfo(launcher)
        {
            UseShellExecute = false,
            ArgumentList = { "--after-update", Environment.ProcessId.ToString() }
        });
    }

    /// <summary>
    /// Reads native-manifest.json next to the app as a name-to-hex-digest map and requires the
    /// "galvanor-update" entry to match the helper's SHA-256.
    /// </summary>
    static async Task VerifyUpdateHelperAsync(string helperPath, CancellationToken cancellation)
    {
        var manifestPath = Path.Combine(AppContext.BaseDirectory, "native-manifest.json");
        if (!File.Exists(manifestPath))
            throw new UpdateException("install", "helper_unavailable", "The update helper manifest is missing.");

        var declared = JsonSerializer.Deserialize<Dictionary<string, string?>>(
            await File.ReadAllTextAsync(manifestPath, cancellation));
        if (declared == null || !declared.TryGetValue("galvanor-update", out var expected) ||
            string.IsNullOrWhiteSpace(expected))
            throw new UpdateException("install", "helper_unavailable", "The update helper digest is missing.");

        await using var stream = File.OpenRead(helperPath);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation))
            .ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(actual),
                Encoding.ASCII.GetBytes(expected.Trim().ToLowerInvariant())))
            throw new UpdateException("install", "helper_tampered", "The update helper failed integrity verification.");
    }

    static void TryDelete(string path)
    {
        // Best-effort; errors are swallowed so cleanup inside a catch cannot replace the original
        // exception.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Disposes the HttpClient, which owns the handler, including one passed to the constructor.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
    }
}
