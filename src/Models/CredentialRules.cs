/*
 * Validates sign-in, sign-up and verification input locally, each method returning a user-facing
 * message or null when the value is acceptable, while FieldFor routes service error codes to the
 * form field they concern.
 */
using System.Text.RegularExpressions;

namespace Galvanor.Models;

/// <summary>Local form rules that explain problems before spending a service request.</summary>
public static partial class CredentialRules
{
    public const int MinPasswordLength = 8;
    public const int MaxPasswordLength = 128;
    public const string InvalidEmail = "Enter a valid email address, like name@example.com.";
    public const string InvalidCode = "Enter the 6-digit code from your email.";

    /// <summary>
    /// Requires one @ with no whitespace and a domain of at least two non-empty, dot-free labels,
    /// so name@localhost and a@b..c both fail.
    /// </summary>
    [GeneratedRegex("^[^@\\s]+@[^@\\s.]+(\\.[^@\\s.]+)+$")]
    private static partial Regex EmailPattern();
    [GeneratedRegex("^[0-9]{6}$")]
    private static partial Regex CodePattern();

    /// <summary>
    /// Email and code are trimmed before checking, while passwords are checked exactly as entered.
    /// </summary>
    public static string? EmailProblem(string email)
    {
        var value = email.Trim();
        if (value.Length == 0) return "Enter your email address.";
        return value.Length <= 254 && EmailPattern().IsMatch(value) ? null : InvalidEmail;
    }

    public static string? NewPasswordProblem(string password)
    {
        // Counts Unicode scalar values rather than UTF-16 units, so an emoji stored as a surrogate
        // pair counts once toward the 8-to-128 range.
        var count = password.EnumerateRunes().Count();
        if (count == 0) return "Create a password.";
        if (count < MinPasswordLength) return $"Your password is too short. Use at least {MinPasswordLength} characters.";
        return count > MaxPasswordLength ? $"Your password is too long. Use {MaxPasswordLength} characters or fewer." : null;
    }

    public static string? PasswordProblem(string password) => password.Length == 0 ? "Enter your password." : null;

    public static string? ConfirmPasswordProblem(string password, string confirmation) =>
        confirmation.Length == 0 ? "Confirm your new password." :
        confirmation != password ? "Passwords do not match." : null;

    public static string? CodeProblem(string code) => CodePattern().IsMatch(code.Trim()) ? null : InvalidCode;

    /// <summary>
    /// Unknown codes yield null; invalid_request points at the code field only while verifying.
    /// </summary>
    public static string? FieldFor(string code, bool verifying) => code switch
    {
        "account_exists" => "email",
        "invalid_credentials" => "password",
        "invalid_code" or "expired_code" => "code",
        "invalid_request" => verifying ? "code" : "email",
        _ => null,
    };
}
