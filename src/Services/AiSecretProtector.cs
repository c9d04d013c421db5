/*
 * Encrypts and decrypts strings with Windows DPAPI scoped to the current user, carrying the
 * ciphertext as Base64; blank input or any failure yields an empty string.
 */
using System.Security.Cryptography;
using System.Text;

namespace ScreenShotPro.Services;

public static class AiSecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ScreenShotPRO.AI.Visual.5.23");

    public static string Protect(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        try
        {
            // The value is trimmed before encryption, so surrounding whitespace is lost; Unprotect
            // needs the same Entropy or decryption throws.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value.Trim()), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }
        catch { return string.Empty; }
    }

    public static string Unprotect(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue)) return string.Empty;
        try
        {
            var raw = Convert.FromBase64String(protectedValue.Trim());
            var data = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch { return string.Empty; }
    }
}
