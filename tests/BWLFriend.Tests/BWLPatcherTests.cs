using BWLFriend.Services;
using Newtonsoft.Json.Linq;

namespace BWLFriend.Tests;

public class BWLPatcherTests : IDisposable
{
    private readonly string _gamePath = Directory.CreateTempSubdirectory().FullName;
    private readonly string _assetsPath;
    private readonly string _ressPath;

    public BWLPatcherTests()
    {
        var dataPath = Directory.CreateDirectory(Path.Combine(_gamePath, "Before We Leave_Data")).FullName;
        _assetsPath = Path.Combine(dataPath, "resources.assets");
        _ressPath = Path.Combine(dataPath, "resources.assets.resS");
    }

    public void Dispose() => Directory.Delete(_gamePath, recursive: true);

    [Fact]
    public void Install_PatchesBothFilesAndKeepsOriginalsInBackups()
    {
        // Byte i holds value i, so any misplaced write or shift shows up in the comparison.
        var assets = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        var ress = Enumerable.Repeat((byte)0xAA, 64).ToArray();
        File.WriteAllBytes(_assetsPath, assets);
        File.WriteAllBytes(_ressPath, ress);
        // The patch at 99 and the resS patch at 62 fall outside the final files (53 and 64 bytes),
        // so neither may write anything.
        var patch = JObject.Parse("""
            {
              "assets_patches": [ { "offset": 10, "data": "0102" }, { "offset": 99, "data": "AABB" } ],
              "tail_offset": 50,
              "tail_data": "C0FFEE",
              "ress_patches": [ { "offset": 4, "data": "11223344" }, { "offset": 62, "data": "FFFFFF" } ]
            }
            """);

        Assert.True(new BWLPatcher().Install(_gamePath, patch));

        // Tail data replaces everything from offset 50, giving 50 + 3 = 53 bytes, while the
        // earlier patch at offset 10 survives.
        var expectedAssets = assets[..50].Concat(new byte[] { 0xC0, 0xFF, 0xEE }).ToArray();
        expectedAssets[10] = 0x01;
        expectedAssets[11] = 0x02;
        Assert.Equal(expectedAssets, File.ReadAllBytes(_assetsPath));
        var expectedRess = (byte[])ress.Clone();
        new byte[] { 0x11, 0x22, 0x33, 0x44 }.CopyTo(expectedRess, 4);
        Assert.Equal(expectedRess, File.ReadAllBytes(_ressPath));
        Assert.Equal(assets, File.ReadAllBytes(_assetsPath + ".bak"));
        Assert.Equal(ress, File.ReadAllBytes(_ressPath + ".bak"));
    }

    [Fact]
    public void Install_AgainStartsFromBackups()
    {
        // SetLength yields a zero-filled backup of this size; a result with its length and zeros
        // shows the current files were ignored.
        const long OriginalAssetsSize = 56038196L;
        File.WriteAllBytes(_assetsPath, Enumerable.Repeat((byte)0x55, 100).ToArray());
        using (var backup = File.Create(_assetsPath + ".bak"))
            backup.SetLength(OriginalAssetsSize);
        File.WriteAllBytes(_ressPath, Enumerable.Repeat((byte)0x55, 16).ToArray());
        File.WriteAllBytes(_ressPath + ".bak", new byte[16]);
        var patch = JObject.Parse("""
            { "assets_patches": [ { "offset": 0, "data": "01" } ], "ress_patches": [ { "offset": 0, "data": "11" } ] }
            """);

        new BWLPatcher().Install(_gamePath, patch);

        var assets = File.ReadAllBytes(_assetsPath);
        Assert.Equal(OriginalAssetsSize, assets.Length);
        Assert.Equal(new byte[] { 0x01, 0x00 }, assets[..2]);
        Assert.Equal(new byte[] { 0x11 }.Concat(new byte[15]), File.ReadAllBytes(_ressPath));
    }

    [Fact]
    public void Install_AgainKeepsAnOriginalBackupOfAnotherSize()
    {
        var assets = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(_assetsPath, assets);
        var patch = JObject.Parse("""{ "tail_offset": 50, "tail_data": "C0FFEE" }""");
        var patcher = new BWLPatcher();

        // The first run leaves a 53-byte file; the second must not treat it as the original and
        // overwrite the 100-byte backup.
        patcher.Install(_gamePath, patch);
        patcher.Install(_gamePath, patch);

        Assert.Equal(assets, File.ReadAllBytes(_assetsPath + ".bak"));
    }
}
