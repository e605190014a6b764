/*
 * Carries the Steam app id, executable and data folder names passed to GameDetector.DetectGame.
 */
namespace BWLFriend.Services;

public class GameDetectionConfig
{
    public string? SteamAppId { get; set; }
    public string ExeName { get; set; } = "Game.exe";
    public string DataFolder { get; set; } = "Game_Data";
}
