using System.Globalization;
using System.Text.Json.Serialization;

namespace Galvanor.Models;

/// <summary>The plan's Stripe ids plus the display price supplied with the offer. Galvanor never
/// constructs a checkout URL because the server owns that boundary and its destination.</summary>
public sealed record StripePlan(string ProductId, int Amount, string Currency, int Months)
{
    [JsonIgnore]
    public string Title => Months switch { 1 => "Monthly", 12 => "Yearly", _ => $"{Months} months" };
    [JsonIgnore]
    public string Summary
    {
        get
        {
            // Amount is in minor units, so 11988 becomes "119.88". The invariant culture keeps "."
            // as the separator whatever the user's locale.
            var minor = Amount / 100m;
            string text = minor.ToString("0.00", CultureInfo.InvariantCulture);
            // Only usd, eur and gbp get a symbol; any other code is shown upper-cased after the
            // number, such as "12.00 ABC".
            string price = Currency.ToLowerInvariant() switch { "usd" => $"${text}", "eur" => $"€{text}", "gbp" => $"£{text}", _ => $"{text} {Currency.ToUpperInvariant()}" };
            // For 11988 usd over 12 months this gives "$119.88 / year · $9.99 / month". Months
            // must not be zero, because the decimal division throws.
            return Months == 1 ? $"{price} / month" : $"{price} / {(Months == 12 ? "year" : $"{Months} months")} · {Format(Amount / (decimal)Months)} / month";
        }
    }
    [JsonIgnore]
    public string SubscribeName => $"Subscribe to {Title}, {Summary}";
    /// <summary>
    /// Takes minor units and uses the same currency rules as Summary, so both prices in one summary
    /// match.
    /// </summary>
    private string Format(decimal minor)
    {
        var text = (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        return Currency.ToLowerInvariant() switch { "usd" => $"${text}", "eur" => $"€{text}", "gbp" => $"£{text}", _ => $"{text} {Currency.ToUpperInvariant()}" };
    }
}
public sealed record StripePlans(StripePlan[] Plans, int TrialDays = 0);
public sealed record StripeLink(string Url);

/// <summary>A server-created Checkout URL and the one exact session the service may activate.</summary>
public sealed record StripeCheckoutLink(string Url, string CheckoutId);

public sealed record StripeCheckoutStatus(string Status, Account? Account);

/// <summary>Checkout is an external, hostile destination. Galvanor accepts only a bounded, plain
/// HTTPS address before Avalonia or the desktop shell ever sees it.</summary>
public static class BrowserLink
{
    /// <summary>
    /// Accepts only an absolute HTTPS address of at most 8192 characters, with no "user:pass@" part
    /// and no loopback host. Relative and non-HTTPS addresses fail.
    /// </summary>
    public static bool IsSafe(string url) =>
        url.Length <= 8192 && Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0 && !uri.IsLoopback;
}
