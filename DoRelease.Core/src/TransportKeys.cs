/*
 * Stores transport keys as text files named by their own hash pin. Stage puts a candidate key into
 * canonical form, hashes it and atomically writes the ASCII text under the program root. Validate
 * re-checks a read file against its own path.
 */
using System;
using System.IO;
using System.Text;

namespace DoRelease.Core;
public static class TransportKeys
{
    public const string Folder = "Data/Keys/";
    public const int MaxBytes = 4096;
    public static string RelativePath(string pin)
    {
        if (!ReleaseFormat.IsHash(pin)) throw new InvalidDataException("Invalid transport key pin.");
        return Folder + pin + ".txt";
    }
    public static string Stage(string programRoot, string candidate)
    {
        string canonical = DoRelease.Trust.ConnectionTrust.CanonicalH3Key(candidate);
        string pin = DoRelease.Trust.ConnectionTrust.H3KeyHash(canonical);
        SafePaths.AtomicWrite(SafePaths.Under(programRoot, RelativePath(pin)), Encoding.ASCII.GetBytes(canonical));
        return pin;
    }
    public static void Validate(string relative, ReadOnlySpan<byte> bytes)
    {
        // Rejects empty files and any file over 4096 bytes before decoding.
        if (bytes.Length > MaxBytes || bytes.Length == 0) throw new InvalidDataException("Invalid transport key size.");
        string s = Encoding.ASCII.GetString(bytes);
        // A key in canonical form passes only if its hash also rebuilds this exact path.
        if (DoRelease.Trust.ConnectionTrust.CanonicalH3Key(s) != s || RelativePath(DoRelease.Trust.ConnectionTrust.H3KeyHash(s)) != relative)
            throw new InvalidDataException("Transport key file is not canonical or not named by its pin.");
    }
}
