/*
 * Drives Guard through HandleAsync with IPC requests, the same way a client would. Each call is
 * checked through the response, the persisted state file, the disable flag file and GetStatus.
 * TickAsync stands in for the timer, counting usage and pruning old days at a chosen time. The
 * sync test starts a TestPortal, so the Guard's portal calls reach a local listener.
 */
using System.Text.Json;
using DorsaRio.Ipc;

namespace DorsaRio.Tests;

/// <summary>
/// The Guard as Program joins it. It keeps state.json and session.lock next to
/// the test assembly, so these tests run one at a time with the other portal tests.
/// </summary>
[Collection("Portal")]
public class GuardTests : IDisposable
{
    /// <summary>
    /// A one-minute daily cap is spent after a single counted tick. The evening window only counts
    /// between 16:00 and 20:00.
    /// </summary>
    readonly DorsaRioState _state = new()
    {
        ScreenTimeRules =
        {
            new UsageBudgetRule { RuleId = "daily", Mode = ScreenTimeMode.Daily, DailyMinutes = 1 },
            new UsageBudgetRule
            {
                RuleId = "evening", Mode = ScreenTimeMode.Window, DailyMinutes = 60,
                WindowStart = TimeSpan.FromHours(16), WindowEnd = TimeSpan.FromHours(20),
            },
        },
    };
    readonly Guard _guard;

    public GuardTests()
    {
        // A flag file left by an earlier run would start the Guard disabled, so it is removed
        // before construction.
        File.Delete(AppSettings.DisableFlagPath);
        _guard = new Guard(_state);
    }

    public void Dispose() => File.Delete(AppSettings.DisableFlagPath);

    /// <summary>
    /// Every request carries the same device secret. Only the command, PIN, minutes and device id
    /// vary.
    /// </summary>
    Task<IpcResponse> Send(string command, string? pin = null, int minutes = 0, string? deviceId = null) =>
        _guard.HandleAsync(new IpcRequest
        {
            Command = command, Pin = pin, Minutes = minutes, DeviceId = deviceId, DeviceSecret = "secret",
        });

    async Task<StatusDto> Status() => (await Send(IpcProtocol.GetStatus)).Status!;

    [Fact]
    public async Task Commands_need_the_PIN_and_a_wrong_one_changes_nothing()
    {
        // Ping works without a PIN. Resync and VerifyPin fail while nothing has been assigned yet.
        Assert.True((await Send(IpcProtocol.Ping)).Success);
        Assert.False((await Send(IpcProtocol.Resync)).Success);
        Assert.False((await Send(IpcProtocol.VerifyPin, "1234")).Success);
        // The first assignment sets the PIN to 1234. A second one with another PIN is refused and
        // leaves dev-1 saved.
        Assert.True((await Send(IpcProtocol.SetAssignment, "1234", deviceId: "dev-1")).Success);
        Assert.False((await Send(IpcProtocol.SetAssignment, "9999", deviceId: "dev-2")).Success);
        Assert.Equal("dev-1", Guard.Load(AppSettings.StatePath).DeviceId);

        foreach (var command in new[] { IpcProtocol.VerifyPin, IpcProtocol.Disable, IpcProtocol.Reset })
            Assert.False((await Send(command, "0000")).Success);
        Assert.False(File.Exists(AppSettings.DisableFlagPath));
        Assert.Equal((true, "dev-1", "1.0.0"), ((await Status()).Assigned, (await Status()).DeviceId, (await Status()).AppVersion));
        Assert.True((await Send(IpcProtocol.VerifyPin, "1234")).Success);
        // An unknown command fails even with the correct PIN.
        Assert.False((await Send("Shutdown", "1234")).Success);

        Assert.True((await Send(IpcProtocol.Disable, "1234")).Success);
        Assert.True(File.Exists(AppSettings.DisableFlagPath));
        // While the disable flag exists, a tick counts no usage.
        await _guard.TickAsync(DateTime.Now);
        Assert.Empty(_state.UsageMinutes);

        Assert.True((await Send(IpcProtocol.Reset, "1234")).Success);
        Assert.False((await Status()).Assigned);
        Assert.Null(Guard.Load(AppSettings.StatePath).DeviceId);
        // After the reset, an assignment with a new PIN is accepted again.
        Assert.True((await Send(IpcProtocol.SetAssignment, "5678", deviceId: "dev-2")).Success);
    }

    [Fact]
    public async Task The_tick_counts_eligible_rules_and_Unlock_lets_a_spent_rule_allow_again()
    {
        await Send(IpcProtocol.SetAssignment, "1234", deviceId: "dev-1");
        var now = DateTime.Now;
        var yesterday = now.Date.AddDays(-1);
        // Eight days back falls outside the kept week, while seven days back stays.
        string old = UsageTracker.FormatDate(now.AddDays(-8));
        _state.LocalGrantedMinutes["daily"] = new() { [old] = 5 };
        _state.UsageMinutes["daily"] = new() { [old] = 5, [UsageTracker.FormatDate(now.AddDays(-7))] = 5 };
        // The 10:00 tick counts only "daily". The 17:00 tick counts both rules, so yesterday ends
        // with daily 2 and evening 1.
        await _guard.TickAsync(yesterday.AddHours(10));
        await _guard.TickAsync(yesterday.AddHours(17));
        await _guard.TickAsync(now);

        string day = UsageTracker.FormatDate(yesterday);
        Assert.Equal((2, 1), (_state.UsageMinutes["daily"][day], _state.UsageMinutes["evening"][day]));
        // Daily keeps three days: seven days back, yesterday and today. The eight-day-old entry is
        // pruned.
        Assert.Equal(3, _state.UsageMinutes["daily"].Count);
        // Pruning the only old grant also removes the emptied rule entry.
        Assert.Empty(_state.LocalGrantedMinutes);
        // The tick writes state to disk, so the saved file already holds today's minute.
        Assert.Equal(1, Guard.Load(AppSettings.StatePath).UsageMinutes["daily"][UsageTracker.FormatDate(now)]);
        Assert.False((await Status()).Decision!.Rules.Single(r => r.RuleId == "daily").Allow);

        // A wrong PIN grants nothing, and the spent rule stays denied.
        Assert.False((await Send(IpcProtocol.Unlock, "0000", minutes: 15)).Success);
        Assert.False((await Status()).Decision!.Rules.Single(r => r.RuleId == "daily").Allow);
        Assert.True((await Send(IpcProtocol.Unlock, "1234", minutes: 15)).Success);
        var daily = (await Status()).Decision!.Rules.Single(r => r.RuleId == "daily");
        // The cap becomes 1 base + 15 granted = 16.
        Assert.Equal((true, 16), (daily.Allow, daily.CapMinutes));
    }

    [Fact]
    public async Task A_sync_reports_to_the_portal_and_brings_its_rules_and_grants_into_the_status()
    {
        string today = UsageTracker.FormatDate(DateTime.Now);
        // The portal answers only the sync path and returns 404 for anything else, including the
        // update check.
        using var portal = new TestPortal(path => path != "/api/v1/client/sync" ? (404, "") : (200, $$"""
            {
              "rules": [{ "id": "r1", "type": "app_limit", "value": "{\"mode\":\"block\",\"apps\":[\"win:game.exe\"]}" },
                        { "id": "r2", "type": "url_block", "value": "{}" }],
              "screenTimeRules": [{ "ruleId": "daily", "mode": "Daily", "dailyMinutes": 0 }],
              "manualLock": false,
              "decision": { "localDate": "{{today}}", "rules": [{ "ruleId": "daily", "grantedMinutes": 30 }] }
            }
            """));
        await Send(IpcProtocol.SetAssignment, "1234", deviceId: "dev-1");

        Assert.True((await Send(IpcProtocol.Resync)).Success);

        var status = await Status();
        // Two instruction rules are counted, of which one is an app limit, plus one screen-time
        // rule.
        Assert.Equal((true, 2, 1, 1), (status.SyncStatus, status.TotalRules, status.AppLimitRuleCount, status.ScreenTimeRuleCount));
        var daily = Assert.Single(status.Decision!.Rules);
        // The synced cap of 0 plus the server's 30-minute grant for today gives 30, so the rule
        // allows.
        Assert.Equal((30, true), (daily.CapMinutes, daily.Allow));
        var report = portal.Requests[0];
        Assert.Equal(("/api/v1/client/sync", "dev-1", "secret"), (report.Path, report.DeviceId, report.DeviceSecret));
        // The reported inventoryHash equals the hash of an empty app list.
        Assert.Equal(AppInventory.Hash([]), JsonDocument.Parse(report.Body).RootElement.GetProperty("inventoryHash").GetString());
        // The update check fails with 404 and shows up in the log, while the sync itself still
        // succeeds.
        Assert.Contains("[AppUpdater] update-check failed: 404", (await Send(IpcProtocol.GetLog)).Log!);

        // Closing the portal early makes the next resync fail and clears the sync status.
        portal.Dispose();
        Assert.False((await Send(IpcProtocol.Resync)).Success);
        Assert.False((await Status()).SyncStatus);
    }
}
