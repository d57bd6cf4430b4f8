/*
 * Carries a stable service error code together with the message shown to the user. Unless a
 * message is passed, the base Exception message comes from Describe, so callers can throw with
 * just a code. Two properties classify the code: SessionEnded for an explicit signed_out
 * rejection, and AccessEnded, which also covers a session bound to another device.
 */
namespace Galvanor.Models;

/// <summary>A failure the user should see, carrying the service's stable code.</summary>
public sealed class ServiceException(string code, string? message = null) : Exception(message ?? Describe(code))
{
    /// <summary>
    /// Kept exactly as given, even when unrecognized, so code can branch on it separately from the
    /// displayed message, which the constructor may have overridden.
    /// </summary>
    public string Code { get; } = code;
    /// <summary>True only when the server actively rejected this device's bearer. Transient server or
    /// network faults leave the session intact so the user's plan remains usable at the next launch.</summary>
    public bool SessionEnded => Code == "signed_out";
    /// <summary>
    /// Broader than SessionEnded because session_device_mismatch also asks the user to sign in
    /// again; for example that code gives AccessEnded true but SessionEnded false, while
    /// rate_limited leaves both false.
    /// </summary>
    public bool AccessEnded => Code is "signed_out" or "session_device_mismatch";

    /// <summary>
    /// Codes match exactly and case-sensitively; several codes share one message, and any unlisted
    /// code falls back to the generic retry-or-contact-support text. A message passed to the
    /// constructor bypasses this table entirely.
    /// </summary>
    private static string Describe(string code) => code switch
    {
        "signed_out" => "Your session has expired. Please sign in again.",
        "invalid_credentials" => "Your email or password is incorrect.",
        "password_not_set" => "This account signs in with Apple or Google and doesn't have a password.",
        "device_limit" => "Your plan's device limit has been reached. Remove a device in Account, then try again.",
        "subscription_pending" => "Your VPN access is being prepared. Please try again in a minute.",
        "subscription_unavailable" => "Your VPN access could not be loaded. Please try again shortly or contact support.",
        "device_id_rejected" => "The VPN service could not identify this device. Please update Galvanor or contact support.",
        "location_unavailable" => "This location isn't available for your account right now. Choose another location, then connect.",
        "no_locations" => "Your VPN subscription has no usable locations yet. Please try again later or contact support.",
        "renewal_pending" => "Galvanor couldn't verify your subscription. Try again shortly.",
        "entitlement_required" => "An active subscription is required. Choose a plan in Account. Your status updates automatically here.",
        "plan_active" => "Your plan is already active.",
        "plan_unavailable" => "This plan isn't available right now. Please try again later.",
        "session_device_mismatch" => "Please sign in again on this device.",
        "account_exists" => "An account already uses that email. Sign in to continue.",
        "identity_in_use" => "This sign-in method is linked to another Galvanor account. Sign in to that account, or use a different method.",
        "invalid_code" or "expired_code" => "That code is invalid or expired. Request another code.",
        "email_required" => "Share your email address to create a Galvanor account.",
        "google_unavailable" => "Google sign-in is currently unavailable. Please sign in with email.",
        "google_failed" => "Google sign-in could not be completed. Please try again.",
        "sign_in_expired" or "invalid_nonce" or "invalid_state" => "This sign-in expired. Please try again.",
        "rate_limited" => "Too many attempts. Please wait a moment before trying again.",
        "linux_service_required" => "The account service needs its Linux compatibility update before this device can connect.",
        "invalid_response" => "The service returned an unexpected response. Please try again.",
        "storage" => "Galvanor could not open your saved sign-in. Please try again or reset the saved sign-in.",
        "service_unavailable" or "unavailable" => "Galvanor could not reach the service. Check your connection and try again.",
        _ => "We could not complete that action. Please try again or contact support.",
    };
}
