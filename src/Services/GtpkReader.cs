using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BWLFriend.Services;

/// <summary>
/// Reads the patch file: the ASCII header <c>GTPK</c>, a 16-byte AES IV, then to the end the
/// AES-256-CBC (PKCS7) ciphertext of the UTF-8 patch JSON. The key is the SHA-256 of
/// <see cref="Passphrase"/>.
/// </summary>
public static class GtpkReader
{
    private const string Passphrase = "BWLFriend GTPK patch";
    private static ReadOnlySpan<byte> Header => "GTPK"u8;
    private const int IvLength = 16;

    public static bool IsGtpkFile(string path)
    {
        using var fs = File.OpenRead(path);
        var header = new byte[Header.Length];
        return fs.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
            && Header.SequenceEqual(header);
    }

    /// <summary>
    /// Decrypts the patch JSON. A file without the header throws <see cref="InvalidDataException"/>;
    /// a damaged file or a wrong key throws as well (mostly <see cref="CryptographicException"/>).
    /// </summary>
    public static string ReadPatchData(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (!bytes.AsSpan().StartsWith(Header))
            throw new InvalidDataException("Soubor nemá GTPK hlavičku");

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Passphrase));
        var json = aes.DecryptCbc(bytes.AsSpan(Header.Length + IvLength), bytes.AsSpan(Header.Length, IvLength));
        return Encoding.UTF8.GetString(json);
    }
}
