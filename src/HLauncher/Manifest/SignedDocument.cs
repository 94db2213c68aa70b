/*
 * Read checks a signed envelope in a fixed order: parse the envelope, look up kid, verify the
 * signature over the payload string, then parse the payload and check expiry. Each failure
 * surfaces as an InvalidDataException naming the first failed step. The payload is deserialized
 * only after its signature holds.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HLauncher.Manifest;

/// <summary>
/// A signed document: {"kid", "payload", "signature"}, ECDSA P-256 with SHA-256 over the payload's
/// UTF-8 bytes, checked against base64 SubjectPublicKeyInfo keys.
/// </summary>
internal static class SignedDocument
{
    /// <summary>
    /// Web defaults give case-insensitive camelCase names. With the two Respect options, a missing
    /// non-nullable or required constructor argument fails the parse, so a payload of {} becomes
    /// "unreadable payload".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Returns the verified payload; throws InvalidDataException naming the problem.</summary>
    public static T Read<T>(string json, IReadOnlyDictionary<string, string> keys, DateTimeOffset now, Func<T, DateTimeOffset> expires)
    {
        Envelope envelope = Parse<Envelope>(json);
        if (!keys.TryGetValue(envelope.Kid, out string? key))
        {
            throw new InvalidDataException("unknown key " + envelope.Kid);
        }
        using ECDsa ecdsa = ECDsa.Create();
        bool valid;
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            valid = ecdsa.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // A malformed base64 key or signature, or a key that will not import, counts as a bad
            // signature rather than a separate error.
            valid = false;
        }
        if (!valid)
        {
            throw new InvalidDataException("bad signature");
        }
        T payload = Parse<T>(envelope.Payload);
        // The check is strict: an expiry equal to now counts as expired.
        return expires(payload) > now ? payload : throw new InvalidDataException("expired");
    }

    private static T Parse<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Json) ?? throw new InvalidDataException("unreadable payload");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException("unreadable payload", e);
        }
    }

    private sealed record Envelope(string Kid, string Payload, string Signature);
}
