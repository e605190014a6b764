using System.Security.Cryptography;
using System.Text;
using BWLFriend.Services;

namespace BWLFriend.Tests;

public class GtpkReaderTests : IDisposable
{
    private const string Json = """{ "version": "1.0", "assets_patches": [ { "offset": 1, "data": "C5A1" } ] }""";
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes a patch file as a translator makes it: GTPK, IV, AES-256-CBC ciphertext of the JSON.
    /// </summary>
    private string WritePatchFile(string name, string json)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("BWLFriend GTPK patch"));
        var iv = RandomNumberGenerator.GetBytes(16);
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, [.. "GTPK"u8, .. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(json), iv)]);
        return path;
    }

    [Fact]
    public void PatchFile_IsRecognisedAndReadsBackToItsJson()
    {
        var path = WritePatchFile("cz.dat", Json);
        var other = Path.Combine(_folder, "other.dat");
        File.WriteAllText(other, "GTP");

        Assert.True(GtpkReader.IsGtpkFile(path));
        Assert.False(GtpkReader.IsGtpkFile(other));
        Assert.Equal(Json, GtpkReader.ReadPatchData(path));
    }

    [Fact]
    public void ReadPatchData_DamagedCiphertextThrows()
    {
        var path = WritePatchFile("cz.dat", Json);
        var bytes = File.ReadAllBytes(path);
        // Flipping the top bit of the next-to-last block's last byte flips it in the padding
        // byte, which then exceeds the block size.
        bytes[^17] ^= 0x80;
        File.WriteAllBytes(path, bytes);

        Assert.ThrowsAny<CryptographicException>(() => GtpkReader.ReadPatchData(path));
    }
}
