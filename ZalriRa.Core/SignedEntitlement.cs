/*
 * Checks a token of the form payload.signature, each half base64url-encoded. The base64 Ed25519
 * public key is decoded first, then the token is split and both halves decoded. The signature is
 * checked over the raw payload bytes, and only a passing payload is parsed as JSON with the shared
 * options. A bad key, a bad shape, bad encoding, a bad signature or a JSON error yields null.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ZalriRa.Core;

/// <summary>
/// Verifies signed entitlements: an Ed25519 signature over a JSON payload.
/// </summary>
public static class SignedEntitlement
{
    /// <summary>The public key matching the server's private signing key.</summary>
    public const string PublicKey = "Y46RHOkR+xAMF7BwPmVwdHMKaXkVu745+qRyWek43KY=";

    /// <summary>
    /// The signed payload: just enough to decide the plan offline.
    /// </summary>
    public sealed record Payload
    {
        /// <summary>The account user id.</summary>
        [JsonPropertyName("sub")] public string Sub { get; init; } = "";

        /// <summary>The email, or <c>null</c>.</summary>
        [JsonPropertyName("email")] public string Email { get; init; } = "";

        /// <summary>The plan.</summary>
        [JsonPropertyName("plan")] public Plan Plan { get; init; }

        /// <summary>The renewal time, or <c>null</c> on the free plan.</summary>
        [JsonPropertyName("renewsAt")] public double? RenewsAt { get; init; }

        /// <summary>The expiry, epoch milliseconds.</summary>
        [JsonPropertyName("exp")] public double Exp { get; init; }
    }

    /// <summary>
    /// Verifies a signed token against a base64 public key.
    /// </summary>
    public static Payload Verify(string token, string publicKey)
    {
        if (publicKey is null) return null;
        byte[] key;
        try { key = Convert.FromBase64String(publicKey); }
        catch { return null; }
        // Ed25519 public keys are exactly 32 bytes, so any other length is rejected.
        if (key.Length != 32) return null;

        var parts = token.Split('.');
        byte[] payload, signature;
        // Exactly one dot is allowed, so "a.b.c" fails. The signature is decoded only when the
        // payload decoded.
        if (parts.Length != 2 ||
            (payload = Base64Url(parts[0])) is null ||
            (signature = Base64Url(parts[1])) is null)
            return null;

        try
        {
            var verifier = new Ed25519Signer();
            // Passing false sets the signer up to verify rather than sign.
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(payload, 0, payload.Length);
            // The check runs on the raw bytes before any JSON parsing, so unverified content is
            // never deserialized.
            if (!verifier.VerifySignature(signature)) return null;
            return JsonSerializer.Deserialize<Payload>(Encoding.UTF8.GetString(payload), Json.Options);
        }
        catch
        {
            // Catches signer errors and JSON errors from malformed or mistyped payloads.
            return null;
        }
    }

    /// <summary>
    /// Decodes base64url (any padding) into bytes, or <c>null</c>.
    /// </summary>
    public static byte[] Base64Url(string text)
    {
        // Maps the URL-safe alphabet back to standard base64.
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. A length of 22 gets two '=' and a length of 24 gets none;
        // remainder 1 gets three and then fails to decode.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        try { return Convert.FromBase64String(padded); }
        catch { return null; }
    }
}
