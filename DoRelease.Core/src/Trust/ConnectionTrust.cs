using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DoRelease.Trust;

/// <summary>Canonical form and pin of a transport public key.</summary>
public static class ConnectionTrust
{
    /// <summary>
    /// A SubjectPublicKeyInfo given as PEM or as base64 DER, re-encoded as one line of base64 DER,
    /// so equal keys always have the same text.
    /// </summary>
    public static string CanonicalH3Key(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) throw new InvalidDataException("Empty transport key.");
        try
        {
            string text = candidate.Trim();
            byte[] der = text.Contains("-----BEGIN", StringComparison.Ordinal)
                ? PemDer(text)
                : Convert.FromBase64String(text);
            PublicKey.CreateFromSubjectPublicKeyInfo(der, out int read);
            if (read != der.Length) throw new InvalidDataException("Trailing bytes after the transport key.");
            return Convert.ToBase64String(der);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException)
        {
            throw new InvalidDataException("Transport key is not a public key.", e);
        }
    }

    /// <summary>Hex SHA-256 of the canonical key's ASCII text.</summary>
    public static string H3KeyHash(string canonical) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(canonical)));

    private static byte[] PemDer(string text)
    {
        PemFields fields = PemEncoding.Find(text);
        if (text[fields.Label] != "PUBLIC KEY") throw new InvalidDataException("PEM is not a public key.");
        return Convert.FromBase64String(text[fields.Base64Data].ToString());
    }
}
