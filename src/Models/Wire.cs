/*
 * Immutable records hold session tokens, a nonce, an authorization URL and a challenge id with
 * expiry, together with shared JSON settings for them.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Galvanor.Models
{
    public static class Wire
    {
        /// <summary>
        /// Maps PascalCase properties to lowercase snake_case, for example AccessToken to
        /// access_token. Name matching is case-sensitive, and nesting deeper than 32 levels throws
        /// JsonException.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = false,
            MaxDepth = 32,
        };
    }

    public sealed record Session(string AccessToken, string RefreshToken, int ExpiresIn);
    public sealed record FederatedChallenge(string Nonce);
    public sealed record WebStart(string AuthorizationUrl);
    public sealed record Challenge(string ChallengeId, int ExpiresIn);
}
