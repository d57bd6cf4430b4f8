/*
 * Turns a subscription download into locations. Parse checks the body's size and strict UTF-8,
 * then ParseLocations base64-decodes it when it holds no "://", splits it into lines and keeps
 * each line that ShareLink.TryParse accepts, dropping repeats of the same host:port Id. The
 * userinfo header becomes usage numbers and the interval header becomes UpdateInterval, which
 * RefreshAfter later weighs against a link's own refresh hint. A body that is too large, not UTF-8
 * or not decodable throws ServiceException("invalid_response"), while a bad line is skipped and a
 * bad header yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Galvanor.Models;

/// <summary>Locations are share links: shared across servers and the only stable identifier in the stream.</summary>
public sealed record ShareLink(string Id, string Host, bool IsAddress, int Port, string Remark)
{
    static readonly Regex Uuid = new(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
    static readonly Regex HostName = new(@"^[A-Za-z0-9][A-Za-z0-9.-]{0,252}$");
    static readonly Regex IPv4 = new(@"^(?:(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])\.){3}(?:25[0-5]|2[0-4][0-9]|1[0-9]{2}|[1-9]?[0-9])$");

    public static ShareLink? TryParse(string raw)
    {
        // The fragment is the remark; anything outside vless://A@H:P?... is rejected outright.
        if (raw.Any(c => c < ' ' || c == 0x7f))
            return null;
        var hash = raw.IndexOf('#');
        var url = hash < 0 ? raw : raw[..hash];
        // The remark's escapes are validated before the scheme is checked, so a bad escape rejects
        // the whole link.
        if (!TryUnescape(hash < 0 ? "" : raw[(hash + 1)..], out var remark) || !url.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            return null;
        url = url[8..];

        var question = url.IndexOf('?');
        if (question >= 0)
            url = url[..question];

        var slash = url.IndexOf('/');
        var authority = slash < 0 ? url : url[..slash];

        // A UUID cannot contain '@', so with an earlier '@' the user part fails the Uuid match.
        var at = authority.LastIndexOf('@');
        if (at < 0 || !Uuid.IsMatch(authority[..at]))
            return null;
        var hostPort = authority[(at + 1)..];

        string host;
        string port;
        bool address;
        if (hostPort.StartsWith('['))
        { // [ipv6]:port — no zone, stored in canonical form
            var close = hostPort.IndexOf(']');
            // The closing bracket must be followed directly by ':' and a port.
            if (close < 0 || !hostPort[(close + 1)..].StartsWith(':'))
                return null;
            host = hostPort[1..close];
            port = hostPort[(close + 2)..];
            // Zone suffixes are refused, and so is an IPv4 address in brackets, by the family
            // check.
            if (host.Contains('%') || !IPAddress.TryParse(host, out var v6) || v6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                return null;
            // Different spellings of one IPv6 address end up with the same Id, so the duplicate
            // check in ParseLocations catches them.
            host = v6.ToString(); // canonical
            address = true;
        }
        else
        {
            var colon = hostPort.LastIndexOf(':');
            if (colon < 0)
                return null;
            // Lowercasing makes host names compare case-insensitively in the Id.
            host = hostPort[..colon].ToLowerInvariant();
            port = hostPort[(colon + 1)..];
            address = IPv4.IsMatch(host);
            if (!address && !HostName.IsMatch(host))
                return null;
        }

        // At most five ASCII digits keeps int.Parse from overflowing and rules out signs and
        // spaces.
        if (port.Length is > 5 or 0 || !port.All(char.IsAsciiDigit))
            return null;
        var p = int.Parse(port, System.Globalization.CultureInfo.InvariantCulture);
        if (p is < 1 or > 65535)
            return null;

        return new ShareLink(host + ":" + p.ToString(System.Globalization.CultureInfo.InvariantCulture), host, address, p, remark);
    }

    static bool TryUnescape(string value, out string result)
    {
        result = "";
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '%')
            {
                // Any '%' must be followed by two hex digits, e.g. a trailing "%4" fails.
                if (i + 2 >= value.Length || !char.IsAsciiHexDigit(value[i + 1]) || !char.IsAsciiHexDigit(value[i + 2]))
                    return false;
            }
        }
        result = Uri.UnescapeDataString(value);
        return true;
    }
}

/// <summary>What a subscription holds, parsed from body and headers.</summary>
public sealed record Subscription(string Content, IReadOnlyList<Location> Locations, SubscriptionUsage? Usage, TimeSpan? UpdateInterval)
{
    public const int MaxBytes = 64 * 1024;
    const int MaxLinks = 64;
    const int MaxLink = 4096;

    /// <summary>Whether the subscription still offers this location.</summary>
    public bool Offers(Location location) => Locations.Any(l => l.Id == location.Id);

    /// <summary>Strict body handling: size, UTF-8, share links base64-wrapped or not. Anything unknown is dropped line by line, nothing else is invented.</summary>
    public static Subscription Parse(byte[] body, string? userinfo, string? updateInterval)
    {
        // Checked on raw bytes, before any base64 decoding.
        if (body.Length is > MaxBytes or 0)
            throw new ServiceException("invalid_response");
        string text;
        // The throwing decoder turns invalid UTF-8 into an ArgumentException, which becomes
        // invalid_response.
        try { text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(body); }
        catch (ArgumentException) { throw new ServiceException("invalid_response"); }
        return new Subscription(text, ParseLocations(text), ParseUsage(userinfo), ParseInterval(updateInterval));
    }

    public static IReadOnlyList<Location> ParseLocations(string content)
    {
        var text = content.Trim();
        try
        {
            // A body with no "://" anywhere is treated as base64.
            if (!text.Contains("://", StringComparison.Ordinal))
            {
                // Whitespace is removed and the URL-safe alphabet is mapped to the standard one.
                // Padding is stripped and rebuilt: 10 characters get (4 - 10 % 4) % 4 = 2 '=' for
                // 12. A length with remainder 1 makes FromBase64String throw.
                var base64 = new string([.. text.Where(c => c is not ('\n' or '\r' or '\t' or ' '))])
                    .Replace('-', '+').Replace('_', '/').TrimEnd('=');
                text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true)
                    .GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
            }
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            throw new ServiceException("invalid_response"); // base64 claimed, bytes are not there
        }
        // Trimming each line also removes a '\r', so CRLF bodies work. Blank lines are dropped
        // before counting.
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        // Too many lines or an overlong one rejects the whole body, while an unparseable line is
        // only skipped.
        if (lines.Count > MaxLinks || lines.Any(l => l.Length > MaxLink))
            throw new ServiceException("invalid_response");

        var locations = new List<Location>();
        foreach (var line in lines)
        {
            // The first link with a given Id wins.
            if (ShareLink.TryParse(line) is not { } link || locations.Any(l => l.Id == link.Id))
                continue;
            // The title is the remark without flags, or the host when nothing is left.
            var title = FlagCatalog.WithoutFlags(link.Remark).Trim();
            locations.Add(new Location(link.Id, title.Length > 0 ? title : link.Host, FlagCatalog.ForLink(link.Remark, link.Host, link.IsAddress)));
        }
        return locations;
    }

    /// <summary>subscription-userinfo: only upload/download/total/expire, all numeric; absent or broken means no numbers.</summary>
    public static SubscriptionUsage? ParseUsage(string? header)
    {
        if (string.IsNullOrWhiteSpace(header) || header.Length > 512)
            return null;
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var kv = pair.Split('=', 2, StringSplitOptions.TrimEntries);
            // NumberStyles.None accepts only digits, so one malformed pair voids the whole header.
            // Keys ignore case, and a repeated key keeps its last value.
            if (kv.Length != 2 || !long.TryParse(kv[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n))
                return null;
            values[kv[0]] = n;
        }
        // Without upload or download there is no usage. A missing total reads as 0.
        if (!values.ContainsKey("upload") && !values.ContainsKey("download"))
            return null;
        const long MaxUnix = 253402300800; // year 9999
        long Read(string key) => values.GetValueOrDefault(key);
        DateTimeOffset? expire;
        {
            var value = Read("expire");
            // Expiry is kept only strictly between 0 and MaxUnix, otherwise it is null.
            expire = value is > 0 and < MaxUnix ? DateTimeOffset.FromUnixTimeSeconds(Read("expire")) : null;
        }
        return new SubscriptionUsage(Read("upload"), Read("download"), Read("total"), expire);
    }

    /// <summary>
    /// Accepts 1 to 720 hours, up to 30 days, as plain digits after trimming.
    /// </summary>
    public static TimeSpan? ParseInterval(string? header) =>
        int.TryParse(header?.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var hours)
            && hours is >= 1 and <= 720
        ? TimeSpan.FromHours(hours) : null;

    /// <summary>Quality floor: the link's hint if within bounds (else an hour), shortened by the subscription's own interval, never under five minutes.</summary>
    public TimeSpan RefreshAfter(SubscriptionLink link)
    {
        // Example: RefreshSeconds 60 is out of range and becomes 3600 s. RefreshSeconds 7200 stays
        // 2 h, and an UpdateInterval of 1 h then lowers it to 1 h.
        var hint = TimeSpan.FromSeconds(300 <= link.RefreshSeconds && link.RefreshSeconds <= 86400 ? link.RefreshSeconds : 3600);
        if (UpdateInterval is { } own && own < hint)
            hint = own;
        return hint < TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : hint;
    }
}
