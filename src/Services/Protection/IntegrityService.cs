using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Tormetec.App.Services.Protection;

/// <summary>
/// HMAC-SHA256 signing for the trial-protection settings blob.
///
/// The 32-byte HMAC secret is DPAPI-protected (current user scope) and stored
/// at HKCU\Software\Tormetec\Settings as REG_BINARY.
/// </summary>
internal static class IntegrityService
{
    private const string KeyPath = @"Software\Tormetec\Settings";
    private const string SecretValue = "ProtectionHmacSecret";
    // 32 bytes of HMAC-SHA256 key material.
    private const int SecretLength = 32;

    // Process-lifetime cache so we don't re-read the registry on every
    // Sign/Verify. The secret never changes within a process unless a
    // RotateSecret is requested.
    private static byte[]? _cachedSecret;

    /// <summary>Sign the given UTF-8 payload. Returns base64 HMAC-SHA256.</summary>
    public static string Sign(string payload)
    {
        var secret = GetOrCreateSecret();
        using var hmac = new HMACSHA256(secret);
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        return Convert.ToBase64String(bytes);
    }

    /// <summary>Constant-time compare. Returns false if the signature doesn't
    /// match, including if the stored signature is missing or empty.</summary>
    public static bool Verify(string payload, string signature)
    {
        // A null or empty signature fails here before any secret is loaded or minted.
        if (string.IsNullOrEmpty(signature)) return false;
        try
        {
            // Re-signing yields the expected bytes. FixedTimeEquals returns false when the lengths
            // differ, so a truncated signature simply fails.
            var expected = Convert.FromBase64String(Sign(payload));
            var provided = Convert.FromBase64String(signature);
            return CryptographicOperations.FixedTimeEquals(expected, provided);
        }
        catch
        {
            // Malformed base64 in the stored signature throws FormatException, and that counts as
            // a mismatch rather than an error.
            return false;
        }
    }

    /// <summary>Wipe the cached and stored HMAC secret, then load or mint the
    /// secret again. Invalidates existing signatures when the stored secret
    /// could be deleted.</summary>
    public static void RotateSecret()
    {
        // The cache must be cleared first. Otherwise the final GetOrCreateSecret would return the
        // old secret.
        _cachedSecret = null;
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true);
            k?.DeleteValue(SecretValue, throwOnMissingValue: false);
        }
        catch
        {
            // Best-effort.
        }
        // If the delete failed, this reloads the old stored secret and existing signatures stay
        // valid.
        GetOrCreateSecret();
    }

    private static byte[] GetOrCreateSecret()
    {
        if (_cachedSecret is not null) return _cachedSecret;

        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyPath, writable: false);
            if (k?.GetValue(SecretValue) is byte[] cipher && cipher.Length > 0)
            {
                try
                {
                    var plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                    // A stored value of the wrong length, or one that cannot be decrypted, is
                    // replaced by a fresh secret. Every earlier signature then fails Verify.
                    if (plain.Length == SecretLength)
                    {
                        _cachedSecret = plain;
                        return plain;
                    }
                }
                catch
                {
                    // Fall through to mint a new one.
                }
            }
        }
        catch
        {
        }

        var fresh = new byte[SecretLength];
        RandomNumberGenerator.Fill(fresh);
        try
        {
            var encrypted = ProtectedData.Protect(fresh, null, DataProtectionScope.CurrentUser);
            using var k = Registry.CurrentUser.CreateSubKey(KeyPath, writable: true)
                ?? throw new InvalidOperationException("Could not open HKCU Tormetec settings key.");
            k.SetValue(SecretValue, encrypted, RegistryValueKind.Binary);
        }
        catch
        {
            // If persisting fails, the secret lives only in-process and a
            // new one is minted after restart.
        }
        // The secret is cached even when persisting failed, so signatures stay consistent for the
        // rest of the process.
        _cachedSecret = fresh;
        return fresh;
    }
}
