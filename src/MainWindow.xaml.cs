/*
 * Drives the installer window from disclaimer to patch install. Scrolling the disclaimer to the
 * bottom unlocks the agree checkbox, and ticking that checkbox enables Continue. Continue swaps to
 * the installer section, loads the first GTPK `.dat` beside the executable into `_patchData` and
 * looks for the game off the UI thread. The game path comes from automatic detection or the folder
 * picker, and Install is enabled only once `resources.assets` is found there. Installing runs
 * `BWLPatcher.Install` on a worker thread, and its log and progress events are marshalled back
 * through the Dispatcher. `_gamePath` and `_patchData` must both be set before installing does
 * anything.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using BWLFriend.Services;

namespace BWLFriend;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same id is passed as a string in the detection config and used as a number for the
    /// header image lookup.
    /// </summary>
    private const int SteamAppId = 1073910; // Before We Leave
    private const string GameName = "Before We Leave";
    private const string Author = "Valdazo";

    /// <summary>
    /// Null until detection succeeds or a folder is picked; installing is a no-op while it is null.
    /// </summary>
    private string? _gamePath;
    /// <summary>
    /// Parsed JSON root of the patch file; it stays null when no `.dat` is found or parsing throws,
    /// so a later install click returns at its guard.
    /// </summary>
    private JObject? _patchData;
    private readonly string _exeDirectory;
    private readonly GameDetector _gameDetector;
    private readonly BWLPatcher _patcher;
    /// <summary>
    /// Latches once set: scrolling back up never locks the checkbox again.
    /// </summary>
    private bool _disclaimerScrolledToBottom = false;

    public MainWindow()
    {
        InitializeComponent();
        
        // `Environment.ProcessPath` can be null, so the AppDomain base directory is the fallback
        // folder for finding the `.dat`.
        _exeDirectory = Path.GetDirectoryName(Environment.ProcessPath) 
            ?? AppDomain.CurrentDomain.BaseDirectory;
        _gameDetector = new GameDetector();
        _patcher = new BWLPatcher();
        
        // The patcher raises these events on the `Task.Run` thread, and WPF controls may only be
        // touched on their owning thread. `Invoke` is synchronous, so the worker waits for each
        // log line or progress update to be applied.
        _patcher.OnLog += (msg) => Dispatcher.Invoke(() => Log(msg));
        _patcher.OnProgress += (val) => Dispatcher.Invoke(() => ProgressBar.Value = val);
    }

    private void DisclaimerScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        var scrollViewer = sender as ScrollViewer;
        // A 10-pixel tolerance counts near-bottom as bottom: with ScrollableHeight 500, an offset
        // of 490 unlocks. A disclaimer that fits without scrolling has ScrollableHeight 0, so
        // offset 0 passes on the first ScrollChanged event.
        if (scrollViewer != null && scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 10)
        {
            if (!_disclaimerScrolledToBottom)
            {
                _disclaimerScrolledToBottom = true;
                AgreeCheckbox.IsEnabled = true;
                ScrollHintText.Text = "✓ Můžeš pokračovat";
                ScrollHintText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(76, 175, 80));
            }
        }
    }

    private void AgreeCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        // `IsChecked` is `bool?`, so comparing with `true` treats the indeterminate null state as
        // unchecked.
        ContinueButton.IsEnabled = AgreeCheckbox.IsChecked == true;
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // The sections are switched before loading, so status and log messages from the load are
        // visible.
        DisclaimerSection.Visibility = Visibility.Collapsed;
        InstallerSection.Visibility = Visibility.Visible;
        await LoadPatchAndDetectGame();
    }

    private async Task LoadPatchAndDetectGame()
    {
        // Najít .dat soubor v adresáři s EXE
        var datFiles = Directory.GetFiles(_exeDirectory, "*.dat");
        string? datPath = null;
        
        // The first file that passes the header check wins; with several candidates the pick
        // follows GetFiles order, which is not guaranteed to be sorted.
        foreach (var f in datFiles)
        {
            if (GtpkReader.IsGtpkFile(f))
            {
                datPath = f;
                break;
            }
        }

        // Returning here leaves `_patchData` null, so even a folder picked later cannot install.
        if (datPath == null)
        {
            SetStatus("Patch soubor nenalezen!", false);
            Log("CHYBA: .dat soubor s GTPK hlavičkou nenalezen vedle EXE");
            Log("Hledáno v: " + _exeDirectory);
            return;
        }

        try
        {
            Log("=== Before We Leave ===");
            Log($"Patch: {Path.GetFileName(datPath)}");
            Log("Dešifruji patch data...");
            
            var jsonStr = GtpkReader.ReadPatchData(datPath);
            _patchData = JObject.Parse(jsonStr);
            
            // A missing key or a non-array value counts as 0.
            var assetsCount = (_patchData["assets_patches"] as JArray)?.Count ?? 0;
            var ressCount = (_patchData["ress_patches"] as JArray)?.Count ?? 0;
            var version = _patchData["version"]?.ToString() ?? "?";
            
            TranslationInfoText.Text = $"Český překlad v{version} | {Author}";
            Log($"Patchů: {assetsCount} (překlad+fonty) + {ressCount} (atlas)");
            Log("");
            
            // Načíst header image hry ze Steam
            LoadSteamHeaderImage(SteamAppId);
            
            // DetectGame runs on a pool thread and wraps each of its UI writes in
            // `Dispatcher.Invoke`.
            await Task.Run(DetectGame);
        }
        catch (Exception ex)
        {
            SetStatus("Chyba při načítání!", false);
            Log($"CHYBA: {ex.Message}");
        }
    }

    private void DetectGame()
    {
        Dispatcher.Invoke(() => {
            SetStatus("Hledám hru...");
            GamePathTextBox.Text = "Hledám...";
        });

        var config = new GameDetectionConfig
        {
            SteamAppId = SteamAppId.ToString(),
            ExeName = "Before We Leave.exe",
            DataFolder = "Before We Leave_Data"
        };

        var result = _gameDetector.DetectGame(config);

        Dispatcher.Invoke(() => {
            if (result.Found && result.Path != null)
            {
                _gamePath = result.Path;
                GamePathTextBox.Text = result.Path;
                SetStatus($"Hra nalezena ({result.Source})", true);
                Log($"Hra nalezena: {result.Path}");
                
                // The game can be found and still lack the assets file; Install then stays
                // disabled.
                if (_patcher.TargetExists(_gamePath))
                {
                    Log("Cílový soubor: OK");
                    InstallButton.IsEnabled = true;
                }
                else
                {
                    SetStatus("resources.assets nenalezen!", false);
                    Log($"CHYBA: resources.assets nenalezen v {config.DataFolder}");
                }
            }
            else
            {
                GamePathTextBox.Text = "";
                SetStatus("Hra nenalezena - vyberte ručně", false);
                Log("Automatická detekce selhala");
                Log("Klikni na 'Procházet' a vyber složku hry");
            }
        });
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = $"Vyber složku hry {GameName}"
        };

        // The manual choice replaces _gamePath even if verification then fails; a failed check
        // disables InstallButton, so an earlier valid detection cannot install into it.
        if (dialog.ShowDialog() == true)
        {
            _gamePath = dialog.FolderName;
            GamePathTextBox.Text = dialog.FolderName;
            Log($"Vybráno: {dialog.FolderName}");

            if (_patcher.TargetExists(dialog.FolderName))
            {
                SetStatus("Hra ověřena", true);
                InstallButton.IsEnabled = true;
            }
            else
            {
                SetStatus("resources.assets nenalezen!", false);
                InstallButton.IsEnabled = false;
            }
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_patchData == null || _gamePath == null) return;

        // Disabled for the whole run so a second click cannot start a parallel install; it is
        // re-enabled only on failure, so after success it stays off.
        InstallButton.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.Value = 0;

        try
        {
            // Any exception thrown inside Install, such as an IO error or bad hex, is rethrown by
            // this await and lands in the catch below.
            var success = await Task.Run(() => _patcher.Install(_gamePath, _patchData));

            Dispatcher.Invoke(() => {
                if (success)
                {
                    SetStatus("Překlad nainstalován!", true);
                    Log("");
                    Log("════════════════════════════════");
                    Log("   HOTOVO! Můžeš spustit hru.");
                    Log("════════════════════════════════");
                    
                    MessageBox.Show(
                        "Překlad byl úspěšně nainstalován!\n\nMůžeš spustit hru.",
                        "Hotovo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    SetStatus("Instalace selhala!", false);
                    InstallButton.IsEnabled = true;
                }
            });
        }
        catch (Exception ex)
        {
            SetStatus("Instalace selhala!", false);
            Log($"CHYBA: {ex.Message}");
            InstallButton.IsEnabled = true;
        }
        finally
        {
            // Runs on both success and failure so the bar never stays visible.
            Dispatcher.Invoke(() => ProgressBar.Visibility = Visibility.Collapsed);
        }
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is copied while the log is empty.
        if (!string.IsNullOrEmpty(LogText.Text))
        {
            Clipboard.SetText(LogText.Text);
        }
    }

    private void LoadSteamHeaderImage(int steamAppId)
    {
        try
        {
            // The image is fetched from the Steam CDN by app id.
            var steamHeaderUrl = $"https://cdn.cloudflare.steamstatic.com/steam/apps/{steamAppId}/header.jpg";
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(steamHeaderUrl, UriKind.Absolute);
            // OnLoad decodes the whole image into memory once loaded. A remote download failure
            // after EndInit is reported through the bitmap's events rather than thrown, so the
            // empty catch only covers setup errors.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            GameHeaderImage.Source = bitmap;
        }
        catch { }
    }

    /// <summary>
    /// `null` means in progress and shows amber, `true` green, `false` red.
    /// </summary>
    private void SetStatus(string text, bool? success = null)
    {
        StatusText.Text = text;
        StatusIndicator.Fill = success switch
        {
            true => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83)),
            false => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 82, 82)),
            null => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7))
        };
    }

    /// <summary>
    /// Must run on the UI thread; worker-thread callers reach it through the Dispatcher.
    /// </summary>
    private void Log(string message)
    {
        LogText.AppendText($"{message}\n");
        LogText.ScrollToEnd();
    }
}
