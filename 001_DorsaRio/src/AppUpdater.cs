using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace DorsaRio;

/// <summary>
/// Result of /client/update-check.
/// </summary>
public sealed class AppUpdateInfo
{
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public bool Mandatory { get; init; }
}

/// <summary>
/// Client-side self-update: ask the Portal for a newer build, download it over
/// TLS, verify SHA-256 AND Authenticode, then launch the (UAC-elevated) setup
/// installer once the Guard is disarmed.
///
/// Security: the build still reaches the child's computer over the public
/// internet, so BOTH independent checks must pass before anything runs
/// (defence in depth):
///   1. SHA-256 over the downloaded MSI, compared against the value the Portal
///      reported (proves integrity of the file the Portal described);
///   2. Authenticode verification via WinVerifyTrust (WINTRUST_ACTION_GENERIC_VERIFY_V2),
///      then read the signer certificate subject and check its CN is the
///      expected publisher — proves origin.
/// Either failing discards the file and no installer is started.
/// </summary>
public static class AppUpdater
{
    const string UpdateCheckPath = "/api/v1/client/update-check";

    /// <summary>The running build's MAJOR.MINOR.PATCH.</summary>
    public static string CurrentVersion =>
        typeof(AppUpdater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";


    /// <summary>Asks the Portal whether a newer build exists. Returns null = up to date.</summary>
    public static async Task<AppUpdateInfo?> CheckAsync(DorsaRioState state, Action<string>? log = null)
    {
        if (string.IsNullOrEmpty(state.DeviceId) || string.IsNullOrEmpty(state.DeviceSecret))
        {
            log?.Invoke("[AppUpdater] Not paired; skipping update check.");
            return null;
        }

        using var portal = new PortalClient(state.DeviceId, state.DeviceSecret);
        var body = JsonSerializer.Serialize(new { currentVersion = CurrentVersion });
        var resp = await portal.PostJsonAsync(UpdateCheckPath, body).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            log?.Invoke($"[AppUpdater] update-check failed: {(int)resp.StatusCode}");
            return null;
        }

        var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The parsed document is not disposed; a non-boolean updateAvailable or a missing
        // latestVersion, url or sha256 throws to the caller.
        var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;

        if (!r.TryGetProperty("updateAvailable", out var avail) || !avail.GetBoolean())
        {
            log?.Invoke($"[AppUpdater] Up to date ({CurrentVersion}).");
            return null;
        }

        var version = r.GetProperty("latestVersion").GetString() ?? "";
        var url = r.GetProperty("url").GetString() ?? "";
        var sha256 = r.GetProperty("sha256").GetString() ?? "";
        bool mandatory = r.TryGetProperty("mandatory", out var m) && m.GetBoolean();

        // The version becomes part of the download file name, so only a digits-and-dots triple is
        // accepted; the URL must be absolute HTTPS and the hash 64 characters.
        if (!IsSafeVersion(version) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || sha256.Length != 64)
        {
            log?.Invoke("[AppUpdater][SECURITY] Update metadata failed validation; ignoring.");
            return null;
        }

        log?.Invoke($"[AppUpdater] Update available: {CurrentVersion} -> {version}{(mandatory ? " (mandatory)" : "")}");
        return new AppUpdateInfo { Version = version, Url = url, Sha256 = sha256, Mandatory = mandatory };
    }

    /// <summary>
    /// Downloads the MSI and verifies TWO independent guarantees before anything
    /// runs: integrity (SHA-256) over our own TLS-fetched copy, and origin
    /// (Authenticode via WinVerifyTrust + signer CN in the subject). Returns the
    /// local file path, or null if ANY check failed (the caller must not execute
    /// an unverified file).
    /// </summary>
    public static async Task<string?> DownloadAndVerifyAsync(
        AppUpdateInfo info,
        Action<string>? log = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "DorsaRioUpdate");
        Directory.CreateDirectory(dir);
        // A fixed name per version overwrites any earlier download of the same build.
        var file = Path.Combine(dir, $"DorsaRio-Setup-v{info.Version}.msi");

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using (var stream = await http.GetStreamAsync(info.Url).ConfigureAwait(false))
            using (var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The file is closed before hashing so the hash reads the complete written copy.
                await stream.CopyToAsync(fs).ConfigureAwait(false);
            }

            // ── Check 1: SHA-256 integrity, over OUR copy ─────────
            string actual;
            using (var sha = SHA256.Create())
            using (var fs2 = File.OpenRead(file))
                actual = Convert.ToHexString(sha.ComputeHash(fs2));

            // ToHexString is uppercase, so the comparison ignores case to match a lowercase portal
            // hash.
            if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke("[AppUpdater][SECURITY] SHA-256 mismatch; deleting download.");
                // A mismatched file is deleted so it cannot be launched later by path.
                TryDelete(file);
                return null;
            }

            // ── Check 2: Authenticode origin, over the same verified copy ─
            if (!VerifyAuthenticode(file, log))
            {
                log?.Invoke("[AppUpdater][SECURITY] Authenticode verification failed; deleting download.");
                TryDelete(file);
                return null;
            }

            log?.Invoke($"[AppUpdater] Installer verified: {file}");
            return file;
        }
        catch (Exception ex)
        {
            log?.Invoke("[AppUpdater] Download failed: " + ex.Message);
            TryDelete(file);
            return null;
        }
    }

    // ---- Authenticode / WinVerifyTrust P/Invoke ----

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2</summary>
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
        new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(
        nint hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
        ref WINTRUST_DATA pWVTData);

    /// <summary>Expected signer CN of the publisher.</summary>
    const string ExpectedPublisherCn = "MIVOTIX";

    /// <summary>
    /// Thin wrapper over WinVerifyTrust returning 0 on success. On non-zero the
    /// caller treats the file as UNTRUSTED and the installer is NEVER started.
    /// Also verifies the signer subject carries the expected publisher CN.
    /// </summary>
    static bool VerifyAuthenticode(string file, Action<string>? log)
    {
        // The signature is checked before the signer name is read, so an unsigned file never
        // reaches the name check.
        int hr = WinVerifyTrustFile(file);
        if (hr != 0)
            return false;

        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            // The whole simple name must be the publisher's; a longer name that merely starts with
            // it belongs to another signer.
            var subject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (string.IsNullOrEmpty(subject) ||
                !subject.Equals(ExpectedPublisherCn,
                    StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke("[AppUpdater][SECURITY] Unexpected signer CN: " + subject);
                return false;
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("[AppUpdater][SECURITY] Could not read signer: " + ex.Message);
            return false;
        }

        return true;
    }

    /// <summary>Builds WINTRUST_FILE_INFO + WINTRUST_DATA and invokes
    /// WinVerifyTrust.</summary>
    static int WinVerifyTrustFile(string filePath)
    {
        // Keep UTF-16 path alive until after the native call (blittable pcwsz).
        nint pszPath = Marshal.StringToCoTaskMemUni(filePath);

        // The string pointer is freed only in the finally below, after WinVerifyTrust returns.
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = pszPath,
        };

        // The union member is a pointer, so the struct is copied into unmanaged memory for the
        // call.
        nint pFile = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(fileInfo, pFile, false);

        // UI none and file choice; zero revocation checks means certificate revocation is not
        // consulted.
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = 2,        // WTD_UI_NONE
            fdwRevocationChecks = 0,
            dwUnionChoice = 1,     // WTD_CHOICE_FILE
            pFile = pFile,
        };

        try
        {
            // The state action is left at zero, so no state handle is opened that would need
            // closing.
            return WinVerifyTrust(nint.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
        }
        finally
        {
            // Both blocks are freed even when the native call throws.
            Marshal.FreeCoTaskMem(pFile);
            Marshal.FreeCoTaskMem(pszPath);
        }
    }

    /// <summary>
    /// Starts the (UAC-elevated) setup MSI quietly, without a restart.
    /// </summary>
    public static bool LaunchInstaller(string installerPath, Action<string>? log = null)
    {
        try
        {
            // Held open with read-only sharing until msiexec has been started, so no other process
            // can replace the verified file during the wait below.
            using var verified = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Disarm the Guard for the duration of the update.
            File.WriteAllText(AppSettings.DisableFlagPath, DateTime.Now.ToString());
            // Fixed three-second wait; nothing confirms the Guard actually saw the flag.
            Thread.Sleep(3000); // give the Guard time to notice before the installer starts

            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/i \"{installerPath}\" /qn /norestart",
                UseShellExecute = true,
                Verb = "runas", // UAC elevation
            };
            // With runas, declining the UAC prompt throws, which takes the catch path and re-arms
            // the Guard.
            Process.Start(psi);
            log?.Invoke("[AppUpdater] Installer started; shutting down for update.");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke("[AppUpdater] Could not start installer: " + ex.Message);
            // On failure the flag is removed so the Guard does not stay disarmed.
            TryDelete(AppSettings.DisableFlagPath);
            return false;
        }
    }

    /// <summary>
    /// True when the version string is exactly a MAJOR.MINOR.PATCH triple of
    /// digits; anything else, suffixes included, is rejected.
    /// </summary>
    static bool IsSafeVersion(string v) =>
        Regex.IsMatch(v, @"^\d+\.\d+\.\d+$");

    static void TryDelete(string path)
    {
        // Deletion failures are swallowed; cleanup never masks the original result.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
