using System.Security.Cryptography;
using System.Text;

namespace Galvanor.Services;

/// <summary>
/// The installation id this device registers with. It is derived from the machine and user
/// ids, so it stays the same across launches without having to be remembered.
/// </summary>
public static class InstallationId
{
    /// <summary>Tag feeding the HMAC. Changing it changes every derived id.</summary>
    private static readonly byte[] Key = "galvanor-vpn installation id v1"u8.ToArray();

    /// <param name="machine">Trimmed and lower-cased, so the same machine id always gives the
    /// same result.</param>
    /// <param name="user">Trimmed.</param>
    public static string From(string machine, string user)
    {
        // A null id stays null here and falls through to a random Guid below, so such a device
        // gets a different id on every call.
        machine = machine?.Trim().ToLowerInvariant();
        user = user?.Trim();

        // Without both ids nothing stable can be derived.
        if (string.IsNullOrEmpty(machine) || string.IsNullOrEmpty(user))
            return Guid.NewGuid().ToString();

        // HMAC rather than a bare digest, so the id does not expose the machine id directly.
        var hash = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(machine + "\n" + user));
        // Only the first 16 of the 32 HMAC bytes are kept, the width of a Guid.
        Span<byte> bytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(bytes);
        bytes[6] = (byte)(bytes[6] & 0x0f | 0x50); // version 5
        bytes[8] = (byte)(bytes[8] & 0x3f | 0x80); // RFC 4122 variant
        // With bigEndian, bytes 6 and 8 land where RFC 4122 reads version and variant, so the
        // third group of the text always starts with 5.
        return new Guid(bytes, bigEndian: true).ToString();
    }
}
