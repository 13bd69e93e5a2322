/*
 * Tests for AppUpdater. CheckAsync asks the portal for update metadata and validates it, and
 * DownloadAndVerifyAsync checks a downloaded installer against its SHA-256 hash. Each test starts
 * a TestPortal, which points the portal URL at a local listener and records every request for the
 * assertions.
 */
using System.Text.Json;

namespace DorsaRio.Tests;

/// <summary>
/// Shares a collection with the other portal tests because TestPortal sets a process-wide
/// environment variable.
/// </summary>
[Collection("Portal")]
public class AppUpdaterTests
{
    /// <summary>
    /// A paired state needs both a device id and a secret.
    /// </summary>
    static DorsaRioState Paired => new() { DeviceId = "dev-1", DeviceSecret = "secret" };

    /// <summary>
    /// Builds the portal's update-check reply with the mandatory flag set.
    /// </summary>
    static string Update(string version, string url, string sha256) => JsonSerializer.Serialize(new
    {
        updateAvailable = true, latestVersion = version, url, sha256, mandatory = true,
    });

    [Fact]
    public async Task CheckAsync_reports_a_valid_update_and_ignores_metadata_that_fails_validation()
    {
        // 64 hex characters, the length of a SHA-256 digest in hex.
        string sha = new('a', 64);
        string reply = Update("1.2.0", "https://updates.invalid/setup.msi", sha);
        // The lambda captures reply, so reassigning it later changes what the portal answers.
        using var portal = new TestPortal(_ => (200, reply));

        var info = await AppUpdater.CheckAsync(Paired);

        Assert.Equal(("1.2.0", true), (info!.Version, info.Mandatory));
        var request = Assert.Single(portal.Requests);
        Assert.Equal(("/api/v1/client/update-check", "dev-1", "secret"), (request.Path, request.DeviceId, request.DeviceSecret));
        // The request body carries the running version as currentVersion.
        Assert.Equal("""{"currentVersion":"1.0.0"}""", request.Body);

        // A prerelease version, a plain-http URL and a short hash each fail validation, and
        // CheckAsync returns null.
        foreach (var bad in new[]
        {
            Update("1.2.0-rc", "https://updates.invalid/setup.msi", sha),
            Update("1.2.0", "http://updates.invalid/setup.msi", sha),
            Update("1.2.0", "https://updates.invalid/setup.msi", "abc"),
        })
        {
            reply = bad;
            Assert.Null(await AppUpdater.CheckAsync(Paired));
        }
    }

    [Fact]
    public async Task CheckAsync_skips_an_unpaired_state()
    {
        using var portal = new TestPortal(_ => (200, Update("1.2.0", "https://updates.invalid/setup.msi", new('a', 64))));

        // With no secret the state counts as unpaired, and no request is sent.
        Assert.Null(await AppUpdater.CheckAsync(new DorsaRioState { DeviceId = "dev-1" }));
        Assert.Empty(portal.Requests);
    }

    [Fact]
    public async Task DownloadAndVerifyAsync_deletes_a_download_whose_hash_differs()
    {
        using var portal = new TestPortal(_ => (200, "not the installer"));
        var info = new AppUpdateInfo { Version = "9.9.7", Url = portal.Url + "/setup.msi", Sha256 = new('0', 64) };

        // The body "not the installer" cannot hash to all zeros, so verification fails and the
        // file under the temp DorsaRioUpdate folder must be gone.
        Assert.Null(await AppUpdater.DownloadAndVerifyAsync(info));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "DorsaRioUpdate", "DorsaRio-Setup-v9.9.7.msi")));
    }
}
