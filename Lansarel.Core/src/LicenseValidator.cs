using System.Security.Cryptography;

namespace Lansarel.Core;

/// <summary>
/// Offline licence keys: a base64 JSON payload (email, tier, expiry), a dot, and a base64
/// RSA-SHA256 signature of the payload, checked against the maker's public key.
/// </summary>
public static class LicenseValidator
{
    /// <summary>
    /// The maker's RSA public key, as .NET's RSA XML. A placeholder in the manner of TrialMeter's
    /// MacKey: until it is set, no signature verifies and every key is refused.
    /// </summary>
    const string PublicKeyXml = "REPLACE_WITH_LICENSE_PUBLIC_KEY";

    public enum Tier { License, Subscription }

    /// <summary>
    /// What a key says. EffectiveExpiry is the yyyy-MM-dd day it unlocks through, null for a
    /// perpetual licence; UnlocksApp needs a good signature and a day not past.
    /// </summary>
    public sealed record Result(Tier Tier, string Email, string? EffectiveExpiry, bool UnlocksApp);

    /// <summary>Null for no key; a key that cannot be read unlocks nothing.</summary>
    public static Result? Validate(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var refused = new Result(Tier.License, "", null, false);
        var parts = key!.Trim().Split('.');
        if (parts.Length != 2) return refused;
        try
        {
            var payload = Convert.FromBase64String(parts[0]);
            var signature = Convert.FromBase64String(parts[1]);
            var fields = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string?>>(payload);
            if (fields is null || !fields.TryGetValue("email", out var email) || email is null) return refused;
            var tier = fields.TryGetValue("tier", out var t) && t == "subscription" ? Tier.Subscription : Tier.License;
            fields.TryGetValue("expiry", out var expiry);
            // yyyy-MM-dd strings order by date, as in TrialMeter.
            var current = expiry is null || string.CompareOrdinal(SecureStore.Today(), expiry) <= 0;
            return new Result(tier, email, expiry, current && Verify(payload, signature));
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { return refused; }
    }

    static bool Verify(byte[] payload, byte[] signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(PublicKeyXml);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException) { return false; }
        catch (System.Security.XmlSyntaxException) { return false; }
    }
}
