/*
 * Reads runtime.json from the executable's directory, fills in defaults for the optional fields
 * and rejects the file if any URL, the disclosure version, the Google client pair or the update
 * key fails validation. The computed properties read these values to build URIs and to turn
 * optional features on.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galvanor.Services;

public sealed record RuntimeConfig(
    string ApiBaseUrl, string PrivacyUrl, string TermsUrl, string SupportUrl, string SupportEmail,
    int DisclosureVersion, string GoogleClientId = "", string GoogleClientSecret = "",
    string GaMeasurementId = "", string GaApiSecret = "",
    string DownloadPageUrl = "https://vpn-client.example/downloads/linux",
    string UpdateManifestUrl = "https://vpn-client.example/downloads/latest.json",
    string UpdatePublicKey = "") {
    public Uri ApiUri => new(ApiBaseUrl.TrimEnd('/') + "/");
    public Uri UpdateManifestUri => new(UpdateManifestUrl);
    public bool OffersGoogle => GoogleClientId.Length > 0;
    public bool HasAnalytics => GaMeasurementId.Length > 0 && GaApiSecret.Length > 0;
    /// <summary>
    /// Load turns nulls into empty strings, so these Length checks work on its results.
    /// </summary>
    public bool HasUpdater => UpdateManifestUrl.Length > 0 && UpdatePublicKey.Length > 0;

    public static RuntimeConfig Load() {
        string path = Path.Combine(AppContext.BaseDirectory, "runtime.json");
        var c = JsonSerializer.Deserialize<RuntimeConfig>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
            ?? throw new InvalidDataException();
        // An explicit JSON null overrides the parameter defaults, so nulls are replaced here and
        // blank URLs fall back to the defaults.
        c = c with {
            GoogleClientId = c.GoogleClientId ?? "", GoogleClientSecret = c.GoogleClientSecret ?? "",
            GaMeasurementId = c.GaMeasurementId ?? "", GaApiSecret = c.GaApiSecret ?? "",
            DownloadPageUrl = string.IsNullOrWhiteSpace(c.DownloadPageUrl) ? "https://vpn-client.example/downloads/linux" : c.DownloadPageUrl.Trim(),
            UpdateManifestUrl = string.IsNullOrWhiteSpace(c.UpdateManifestUrl)
                ? "https://vpn-client.example/downloads/latest.json" : c.UpdateManifestUrl.Trim(),
            UpdatePublicKey = (c.UpdatePublicKey ?? "").Trim()
        };
        // Each URL must be absolute https, with no user info, query or fragment, and must not be
        // loopback. A missing ApiBaseUrl fails TryCreate.
        foreach (string u in new[] { c.ApiBaseUrl, c.PrivacyUrl, c.TermsUrl, c.SupportUrl, c.DownloadPageUrl, c.UpdateManifestUrl })
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri) || uri.Scheme != "https"
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment) || uri.IsLoopback)
                throw new InvalidDataException("Invalid runtime URL.");
        if (c.DisclosureVersion < 1) throw new InvalidDataException();
        // Because && binds tighter than ||, a set client id requires both the id shape and the
        // secret to match. With no id, neither is checked.
        if (c.GoogleClientId.Length > 0
            && !Regex.IsMatch(c.GoogleClientId, "^[0-9]{1,20}-[a-z0-9]{1,64}\\.apps\\.googleusercontent\\.com$")
            || c.GoogleClientId.Length > 0 && !Regex.IsMatch(c.GoogleClientSecret, "^[A-Za-z0-9_-]{1,100}$"))
            throw new InvalidDataException("Invalid Google client.");
        if (c.UpdatePublicKey.Length > 0) {
            try {
                using var ec = System.Security.Cryptography.ECDsa.Create();
                // The key is base64 SubjectPublicKeyInfo. Bad base64 or bad key data becomes the
                // same InvalidDataException, and only 256-bit ECDSA keys pass.
                ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(c.UpdatePublicKey), out int read);
                if (read == 0 || ec.KeySize != 256) throw new InvalidDataException("Invalid update public key.");
            } catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
            { throw new InvalidDataException("Invalid update public key."); }
        }
        return c;
    }
}
