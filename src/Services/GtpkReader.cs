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
    private const int HeaderLength = 4;
    private const int IvLength = 16;

    public static bool IsGtpkFile(string path)
    {
        using var fs = File.OpenRead(path);
        var header = new byte[HeaderLength];
        return fs.ReadAtLeast(header, HeaderLength, throwOnEndOfStream: false) == HeaderLength
            && "GTPK"u8.SequenceEqual(header);
    }

    /// <summary>
    /// Decrypts the patch JSON. A file without the header throws <see cref="InvalidDataException"/>;
    /// a damaged file or a wrong key throws a <see cref="CryptographicException"/>.
    /// </summary>
    public static string ReadPatchData(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < HeaderLength || !"GTPK"u8.SequenceEqual(bytes.AsSpan(0, HeaderLength)))
            throw new InvalidDataException("Soubor nemá GTPK hlavičku");

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Passphrase));
        var json = aes.DecryptCbc(bytes.AsSpan(HeaderLength + IvLength), bytes.AsSpan(HeaderLength, IvLength));
        return Encoding.UTF8.GetString(json);
    }
}
