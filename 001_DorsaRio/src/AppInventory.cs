using System.Security.Cryptography;
using System.Text;

namespace DorsaRio;

/// <summary>
/// One installed application, as reported to the portal.
/// </summary>
public class InstalledApp
{
    /// <summary>
    /// Defaults to an empty string so a serialized record never carries a null id or name.
    /// </summary>
    public string AppId { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// Enumerates installed applications from the Start Menu, the same place a
/// child's app icons live. Shortcut resolution is passed into the scan
/// so the enumeration logic can be exercised without WScript.Shell.
/// </summary>
public static class AppInventory
{
    /// <summary>
/// Binaries we never report, and never let a window rule target. A
/// child blocking Explorer or Settings would lock themselves out of the
/// computer entirely.
/// </summary>
static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
{
    "dorsario.exe",
    "explorer.exe",
    "systemsettings.exe",
    "control.exe",
    "taskmgr.exe",
    "mmc.exe",
    "cmd.exe",
    "powershell.exe",
    "winlogon.exe",
    "logonui.exe",
};

/// <summary>
/// Prefix of the stable AppId for an executable; the lowercased file
/// name follows it. Stable across launches because the same executable always
/// lowercases to the same id.
/// </summary>
public const string AppIdPrefix = "win:";

/// <summary>
/// True when an executable must never appear in the catalogue nor be targeted
/// by a window rule.
/// </summary>
public static bool IsProtected(string executable) => Protected.Contains(executable);

/// <summary>
/// The AppId for an executable file name.
/// </summary>
public static string AppIdFor(string executable) => AppIdPrefix + executable.ToLowerInvariant();

    /// <summary>
/// Enumerates user-launchable applications by reading every .lnk under the
/// common and per-user Start Menu folders. A .lnk is the only
/// honest answer to "what can this child launch": it is exactly the set of
/// things Windows itself offers, and nothing else.
/// </summary>
public static List<InstalledApp> Enumerate()
{
    // Common Start Menu first, so on an id collision the machine-wide shortcut's label wins over
    // the per-user one.
    List<string> folders = new();

    // An unavailable special folder yields an empty string; it is folded to null so it is skipped
    // rather than scanned.
    static string? NotEmpty(string? path) => string.IsNullOrEmpty(path) ? null : path;

    foreach (string? path in new[]
    {
        NotEmpty(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)),
        NotEmpty(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)),
    })
    {
        if (path != null) folders.Add(path);
    }

    // The real COM resolver is injected here; tests call ScanShortcutFolders with their own
    // resolver instead.
    return ScanShortcutFolders(folders, ResolveShortcutTarget);
}

/// <summary>
/// Enumerates the executables referenced by the .lnk files under
/// <paramref name="folders"/>. The target of a shortcut is the only
/// reliable source: a label such as "Google Chrome" is whatever the child sees,
/// but its AppId is its real executable, so the same installation always maps
/// to the same id regardless of display name.
///
/// <paramref name="resolve"/> returns the .lnk's target path, or null when it
/// cannot be resolved (broken, unreadable, or not an .exe — e.g. a URL or a
/// document shortcut). Folders are walked exhaustively because Programs holds
/// nested group folders and some installs add their own.
/// </summary>
public static List<InstalledApp> ScanShortcutFolders(
    IEnumerable<string> folders, Func<string, string?> resolve)
{
    // Keyed case-insensitively, so "Chrome.exe" and "chrome.exe" from two folders collapse to one
    // entry.
    Dictionary<string, InstalledApp> byId = new(StringComparer.OrdinalIgnoreCase);

    foreach (string folder in folders)
    {
        // A missing or empty folder is skipped silently; an inventory with no folders is an empty
        // list, not an error.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;

        string[] shortcuts;
        // An access-denied subfolder anywhere in the tree makes GetFiles throw for the whole
        // folder, so that folder contributes nothing.
        try { shortcuts = Directory.GetFiles(folder, "*.lnk", SearchOption.AllDirectories); }
        catch { continue; }

        foreach (string shortcut in shortcuts)
        {
            string? target;
            // A throwing resolver drops only this shortcut; the scan carries on with the rest.
            try { target = resolve(shortcut); }
            catch { continue; }

            if (string.IsNullOrWhiteSpace(target)) continue;
            // URL, document and folder shortcuts resolve to non-.exe targets and are not
            // launchable programs here.
            if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;

            string exe = FileNameOf(target);
            // Protected binaries are dropped before an id is made, so they never reach the
            // catalogue.
            if (string.IsNullOrEmpty(exe) || IsProtected(exe)) continue;

            string appId = AppIdFor(exe);
            // The first shortcut that resolves to an executable names it; later
            // ones (a second entry, an uninstaller link) are the same app.
            if (!byId.ContainsKey(appId))
            {
                // The display name comes from the shortcut file name, e.g. "Google Chrome.lnk"
                // gives "Google Chrome" with id "win:chrome.exe".
                byId[appId] = new InstalledApp
                {
                    AppId = appId,
                    Name = Path.GetFileNameWithoutExtension(shortcut),
                };
            }
        }
    }

    List<InstalledApp> apps = new(byId.Values);
    // Sorted by display name for presentation only; Hash sorts again by AppId, so this order does
    // not affect the fingerprint.
    apps.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    return apps;
}

/// <summary>
/// The bare file name of a path, tolerating either separator.
/// </summary>
public static string FileNameOf(string path)
{
    // Both separators are accepted, so "C:\\Apps/tool.exe" gives "tool.exe"; a path with neither
    // is returned whole.
    int i = path.LastIndexOfAny(new[] { '\\', '/' });
    return i < 0 ? path : path[(i + 1)..];
}

/// <summary>
/// A stable fingerprint of the catalogue for the periodic inventory report.
/// Order-independent: the same set of apps always hashes identically,
/// so the portal can tell "unchanged" from "changed" without byte-comparing.
/// </summary>
public static string Hash(List<InstalledApp> apps)
{
    List<InstalledApp> sorted = new(apps);
    // Ordinal sort on AppId makes the hash independent of input order and of the current culture.
    sorted.Sort((a, b) => string.CompareOrdinal(a.AppId, b.AppId));

    StringBuilder sb = new();
    // NUL separators keep field boundaries unambiguous: "ab"+"c" and "a"+"bc" hash differently. A
    // name change alone also changes the hash.
    foreach (var app in sorted) sb.Append(app.AppId).Append('\0').Append(app.Name).Append('\0');

    using var sha = SHA256.Create();
    var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
    // Lowercase 64-character hex, as the portal compares it by string.
    return Convert.ToHexString(bytes).ToLowerInvariant();
}

/// <summary>
/// Resolves a .lnk to its target via WScript.Shell (COM). Returns null on any
/// failure — a broken shortcut or a non-application link is simply not part of
/// what the child can launch. Windows-only; macOS has no .lnk.
/// </summary>
static string? ResolveShortcutTarget(string shortcutPath)
{
    // Off Windows every shortcut resolves to null, so the scan returns an empty catalogue.
    if (!OperatingSystem.IsWindows()) return null;

    try
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) return null;

        dynamic shell = Activator.CreateInstance(shellType)!;
        // Any COM failure, including a missing TargetPath, ends in null through the catch below.
        if (shell == null) return null;

        dynamic link = shell.CreateShortcut(shortcutPath);
        return link.TargetPath as string;
    }
    catch
    {
        return null;
    }
}
}
