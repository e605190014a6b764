/*
 * Applies a patch described by JSON to the game's `resources.assets` and optional
 * `resources.assets.resS`. Both files are first backed up or restored from their `.bak` copies, so
 * patches land on unmodified bytes even when installing again. The assets file is patched in
 * memory: byte ranges are replaced at given offsets, then everything from `tail_offset` onward is
 * replaced by the tail bytes, and the result is written back. The `.resS` file is patched in place
 * through a stream. Progress is reported as 10, 50, 90 and 100. Errors surface as exceptions, and
 * a run that completes returns true.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace BWLFriend.Services;

public class BWLPatcher
{
    private const string DataFolder = "Before We Leave_Data";
    private const string AssetsFile = "resources.assets";
    private const string RessFile = "resources.assets.resS";

    /// <summary>
    /// Both events fire synchronously on the thread that calls Install, so subscribers must marshal
    /// to their own thread.
    /// </summary>
    public event Action<string>? OnLog;
    public event Action<int>? OnProgress;

    /// <summary>
    /// Only the assets file is required; a missing `.resS` just skips atlas patching.
    /// </summary>
    public bool TargetExists(string gamePath)
    {
        return File.Exists(Path.Combine(gamePath, DataFolder, AssetsFile));
    }

    public bool Install(string gamePath, JObject patchData)
    {
        var assetsPath = Path.Combine(gamePath, DataFolder, AssetsFile);
        var ressPath = Path.Combine(gamePath, DataFolder, RessFile);

        // Backup + obnova ze source pokud existuje chybný backup
        var assetsBackup = assetsPath + ".bak";
        // A backup of another size is replaced only when the current file has this exact original
        // size; otherwise the current file may be patched, so the backup is kept and restored.
        const long EXPECTED_ORIGINAL_SIZE = 56038196L;
        
        if (File.Exists(assetsBackup))
        {
            var backupSize = new FileInfo(assetsBackup).Length;
            // A backup of exactly the expected size is restored. Otherwise the backup is restored
            // only if the current file is not that size. For example, a backup of another size
            // with a current file of 56038196 bytes falls into the else branch.
            if (backupSize == EXPECTED_ORIGINAL_SIZE || new FileInfo(assetsPath).Length != EXPECTED_ORIGINAL_SIZE)
            {
                Log("Obnovuji resources.assets ze zálohy...");
                File.Copy(assetsBackup, assetsPath, overwrite: true);
            }
            else
            {
                Log($"Stará záloha má špatnou velikost ({backupSize:N0}), mažu...");
                File.Delete(assetsBackup);
                Log("Vytvářím novou zálohu resources.assets...");
                // The new backup is taken from the current assets file, which has the original size.
                File.Copy(assetsPath, assetsBackup);
            }
        }
        else
        {
            Log("Vytvářím zálohu resources.assets...");
            File.Copy(assetsPath, assetsBackup);
        }

        var ressBackup = ressPath + ".bak";
        // Checked once, before patching. The `.resS` backup has no size check, so an existing one
        // is always restored.
        var hasResS = File.Exists(ressPath);
        if (hasResS)
        {
            if (File.Exists(ressBackup))
            {
                Log("Obnovuji .resS ze zálohy...");
                File.Copy(ressBackup, ressPath, overwrite: true);
            }
            else
            {
                Log("Vytvářím zálohu .resS...");
                File.Copy(ressPath, ressBackup);
            }
        }

        Progress(10);

        // Aplikuj patche na resources.assets
        var assetsPatches = patchData["assets_patches"] as JArray;
        // A missing `tail_offset` gives 0, which turns off the tail step below.
        long tailOffset = patchData["tail_offset"]?.Value<long>() ?? 0;
        var tailData = patchData["tail_data"]?.ToString();

        Log($"Patch mode: {patchData["patch_mode"]?.ToString() ?? "v1"}");
        // The tail is hex, two characters per byte, so halving the string length gives the byte
        // count.
        Log($"Assets patche: {assetsPatches?.Count ?? 0}, tail_offset: {tailOffset:N0}, tail_data: {(tailData != null ? $"{tailData.Length/2:N0} bytes" : "null")}");

        // The assets file is read and written only when there is something to apply; otherwise the
        // restored copy is left as it is.
        if ((assetsPatches != null && assetsPatches.Count > 0) || tailData != null)
        {
            var data = File.ReadAllBytes(assetsPath);
            Log($"  Vstupní velikost: {data.Length:N0} bytes");

            // 1) Apply inline patches (font byte replacements)
            if (assetsPatches != null && assetsPatches.Count > 0)
            {
                Log($"Aplikuji {assetsPatches.Count} fontových patchů...");
                int applied = 0;
                foreach (var p in assetsPatches)
                {
                    long offset = p["offset"]!.Value<long>();
                    var bytes = Convert.FromHexString(p["data"]!.ToString());
                    // Patches that would run past the end are skipped silently and only show in
                    // the `applied` count. With 100 bytes of data, offset 98 and 4 bytes, 102 >
                    // 100 is skipped.
                    if (offset + bytes.Length <= data.Length)
                    {
                        Array.Copy(bytes, 0, data, offset, bytes.Length);
                        applied++;
                    }
                }
                Log($"  {applied} fontových patchů aplikováno");
            }

            // 2) Apply tail data (translations TextAsset)
            if (tailData != null && tailOffset > 0)
            {
                var tailBytes = Convert.FromHexString(tailData);
                Log($"Zapisuji překlad ({tailBytes.Length:N0} bytes od offsetu {tailOffset:N0})...");
                
                // The file ends exactly at the end of the tail, so it may grow or shrink. With
                // 1000 bytes, offset 900 and a 300-byte tail, the result is 1200 bytes; with a
                // 50-byte tail it is 950 bytes, and the old trailing bytes are dropped.
                long newSize = tailOffset + tailBytes.Length;
                Array.Resize(ref data, (int)newSize);
                Array.Copy(tailBytes, 0, data, tailOffset, tailBytes.Length);
                
                Log($"  Velikost souboru: {data.Length:N0} bytes");
            }

            File.WriteAllBytes(assetsPath, data);
            Log("resources.assets patchnut!");
        }
        Progress(50);

        // Aplikuj patche na resources.assets.resS (atlas textur)
        var ressPatches = patchData["ress_patches"] as JArray;
        Log("ResS soubor: " + (!File.Exists(ressPath) ? "NEEXISTUJE" : new FileInfo(ressPath).Length.ToString("N0") + " bytes"));
        Log($"ResS patche: {ressPatches?.Count ?? 0}");

        if (ressPatches != null && ressPatches.Count > 0 && hasResS)
        {
            Log($"Aplikuji {ressPatches.Count} atlasových patchů na .resS...");
            // Writes overwrite in place; the bounds check below keeps the file length unchanged.
            using var fs = new FileStream(ressPath, FileMode.Open, FileAccess.ReadWrite);
            int applied = 0;
            int skipped = 0;
            foreach (var p in ressPatches)
            {
                long offset = p["offset"]!.Value<long>();
                var bytes = Convert.FromHexString(p["data"]!.ToString());
                if (offset + bytes.Length > fs.Length)
                {
                    skipped++;
                    continue;
                }
                fs.Seek(offset, SeekOrigin.Begin);
                fs.Write(bytes, 0, bytes.Length);
                applied++;
            }
            Log($"  {applied} atlasů patchnuto, {skipped} přeskočeno");

            // Verify first patch
            if (ressPatches.Count > 0)
            {
                long checkOff = ressPatches[0]["offset"]!.Value<long>();
                string checkData = ressPatches[0]["data"]!.ToString();
                // Only the first patch's first four bytes (eight hex characters) are read back.
                // The outcome is only logged and does not change the return value.
                byte[] expected = Convert.FromHexString(checkData[..Math.Min(8, checkData.Length)]);
                byte[] actual = new byte[expected.Length];
                fs.Seek(checkOff, SeekOrigin.Begin);
                fs.Read(actual, 0, actual.Length);
                bool ok = actual.SequenceEqual(expected);
                Log($"  Verify offset {checkOff}: {(ok ? "OK" : "FAIL")}");
            }
        }
        Progress(90);

        Log("");
        Log("Překlad + české fonty nainstalovány!");
        Progress(100);
        return true;
    }

    /// <summary>
    /// The null-conditional makes logging a no-op when nobody has subscribed.
    /// </summary>
    private void Log(string msg) => OnLog?.Invoke(msg);
    private void Progress(int val) => OnProgress?.Invoke(val);
}
