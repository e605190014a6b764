using BWLFriend.Services;

namespace BWLFriend.Tests;

public class GameDetectorTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory().FullName;
    private readonly string _steamPath;
    private readonly string _gamePath;
    private readonly GameDetectionConfig _config = new()
    {
        SteamAppId = "1073910",
        ExeName = "Before We Leave.exe",
        DataFolder = "Before We Leave_Data"
    };

    /// <summary>
    /// A Steam folder whose libraryfolders.vdf lists a second library holding the game's manifest.
    /// </summary>
    public GameDetectorTests()
    {
        // Creating steamapps also creates Steam, whose folder is the root handed to GameDetector.
        _steamPath = Directory.CreateDirectory(Path.Combine(_root, "Steam", "steamapps")).Parent!.FullName;
        var library = Path.Combine(_root, "Library");
        Directory.CreateDirectory(Path.Combine(library, "steamapps"));
        _gamePath = Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Before We Leave")).FullName;
        // Library 0 is the Steam root itself and holds no manifest, so the game is only reachable
        // through library 1.
        File.WriteAllText(Path.Combine(_steamPath, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{_steamPath}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_1073910.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"1073910\"\n\t\"installdir\"\t\t\"Before We Leave\"\n}\n");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void DetectGame_FindsGameInSecondLibrary()
    {
        // The game folder already exists, and adding just the data folder, with no exe, is enough
        // to be found.
        Directory.CreateDirectory(Path.Combine(_gamePath, "Before We Leave_Data"));

        var result = new GameDetector(_steamPath).DetectGame(_config);

        Assert.True(result.Found);
        Assert.Equal(_gamePath, result.Path);
        Assert.Equal("Steam", result.Source);
    }

    [Fact]
    public void DetectGame_FolderWithoutExeOrDataFolderIsNotFound()
    {
        Assert.False(new GameDetector(_steamPath).DetectGame(_config).Found);
    }
}
