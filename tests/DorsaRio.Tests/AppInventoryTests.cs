/*
 * Tests for the app inventory. They check that shortcut folders are scanned into a deduplicated
 * list of launchable apps, and that the hash of that list depends on its content but not its
 * order. The scan test creates empty .lnk files in temporary folders and passes a resolver
 * delegate that looks up each shortcut's target in a dictionary, so no real shortcut is ever
 * parsed.
 */
namespace DorsaRio.Tests;

public class AppInventoryTests
{
    [Fact]
    public void Scan_keeps_one_entry_per_launchable_unprotected_executable()
    {
        string common = Directory.CreateTempSubdirectory().FullName;
        string user = Directory.CreateTempSubdirectory().FullName;
        // A null value stands for a shortcut whose target cannot be resolved.
        var targets = new Dictionary<string, string?>
        {
            [Path.Combine(common, "Game.lnk")] = @"C:\Games\Game.exe",
            [Path.Combine(common, "Explorer.lnk")] = @"C:\Windows\explorer.exe",
            [Path.Combine(common, "Docs", "Manual.lnk")] = @"C:\Docs\manual.pdf",
            [Path.Combine(common, "Broken.lnk")] = null,
            [Path.Combine(user, "Games", "My game.lnk")] = "C:/Games/GAME.EXE",
        };
        foreach (var shortcut in targets.Keys)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
            File.WriteAllText(shortcut, "");
        }

        // The third folder does not exist, and the scan must skip it without failing.
        var apps = AppInventory.ScanShortcutFolders([common, user, Path.Combine(user, "missing")], p => targets[p]);

        // Only one entry is expected. The explorer, PDF and unresolved shortcuts are dropped, and
        // the user copy's target differs only in case and slash direction, so it collapses into
        // the same "win:game.exe" id under the name "Game".
        var game = Assert.Single(apps);
        Assert.Equal(("win:game.exe", "Game"), (game.AppId, game.Name));
    }

    [Fact]
    public void Hash_ignores_order_and_changes_with_a_name()
    {
        var a = new InstalledApp { AppId = "win:a.exe", Name = "A" };
        var b = new InstalledApp { AppId = "win:b.exe", Name = "B" };
        var renamed = new InstalledApp { AppId = "win:b.exe", Name = "B2" };

        // Swapping the list order must give the same hash, while renaming one app must change it.
        Assert.Equal(AppInventory.Hash([a, b]), AppInventory.Hash([b, a]));
        Assert.NotEqual(AppInventory.Hash([a, b]), AppInventory.Hash([a, renamed]));
    }
}
