using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorsaRio.Ipc;

namespace DorsaRio;

/// <summary>
/// The Guard at work: it answers the UI's commands, counts the minutes once a
/// minute and syncs with the parents' portal. IPC requests run on their own
/// tasks beside the tick and the sync, so one gate serializes every access to
/// the state.
/// </summary>
public sealed class Guard
{
    const string SyncPath = "/api/v1/client/sync";
    const int KeptLogLines = 200;
    const int MaxUsageRecords = 500;
    static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The portal speaks camelCase JSON, and may name enum values by name.
    /// </summary>
    static readonly JsonSerializerOptions PortalJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    readonly SemaphoreSlim _gate = new(1, 1);
    readonly Queue<string> _log = new();
    readonly CancellationTokenSource _stop = new();
    DorsaRioState _state;
    string? _foregroundAppId;
    bool _lastSyncOk;

    public Guard(DorsaRioState state) => _state = state;

    /// <summary>
    /// Cancelled when the Guard stops: on Ctrl+C, or once an update's installer has started.
    /// </summary>
    public CancellationToken Stopping => _stop.Token;

    public void Stop() => _stop.Cancel();

    /// <summary>
    /// The saved state, or a new one when nothing was saved yet.
    /// </summary>
    public static DorsaRioState Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<DorsaRioState>(File.ReadAllText(path)) ?? new() : new();

    void Save() => File.WriteAllText(AppSettings.StatePath, JsonSerializer.Serialize(_state));

    /// <summary>
    /// Writes a line to the console and keeps the last lines for GetLog.
    /// </summary>
    public void Log(string line)
    {
        Console.WriteLine(line);
        lock (_log)
        {
            _log.Enqueue(line);
            if (_log.Count > KeptLogLines) _log.Dequeue();
        }
    }

    /// <summary>
    /// Syncs at once, then ticks every minute and syncs every 15 minutes until
    /// the Guard stops. Leaving the loop stops the Guard, the IPC server with it.
    /// </summary>
    public async Task RunAsync()
    {
        try
        {
            await SyncAsync(DateTime.Now);
            DateTime lastSync = DateTime.UtcNow;
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                await TickAsync(DateTime.Now);
                if (DateTime.UtcNow - lastSync < SyncInterval) continue;
                lastSync = DateTime.UtcNow;
                await SyncAsync(DateTime.Now);
            }
        }
        finally
        {
            Stop();
        }
    }

    /// <summary>
    /// Answers one IPC command. The commands that act for the parent need the PIN;
    /// a wrong or missing one changes nothing.
    /// </summary>
    public async Task<IpcResponse> HandleAsync(IpcRequest request)
    {
        // A sync takes the gate itself.
        if (request.Command == IpcProtocol.Resync)
            return await SyncAsync(DateTime.Now) ? IpcResponse.Ok() : IpcResponse.Fail("sync failed");

        await _gate.WaitAsync();
        try { return Handle(request, DateTime.Now); }
        finally { _gate.Release(); }
    }

    IpcResponse Handle(IpcRequest request, DateTime nowLocal)
    {
        switch (request.Command)
        {
            case IpcProtocol.Ping:
                return IpcResponse.Ok();
            case IpcProtocol.GetStatus:
                return new IpcResponse { Success = true, Status = Status(nowLocal) };
            case IpcProtocol.GetLog:
                lock (_log) return new IpcResponse { Success = true, Log = new(_log) };
            case IpcProtocol.SetAssignment:
                // A paired device is only paired anew after a Reset, which needs the PIN.
                if (!string.IsNullOrEmpty(_state.DeviceId)) return IpcResponse.Fail("already assigned; Reset first");
                if (string.IsNullOrEmpty(request.DeviceId) || string.IsNullOrEmpty(request.DeviceSecret)
                    || string.IsNullOrEmpty(request.Pin))
                    return IpcResponse.Fail("DeviceId, DeviceSecret and Pin are required");
                _state.DeviceId = request.DeviceId;
                _state.DeviceSecret = request.DeviceSecret;
                _state.PinHash = HashPin(request.Pin);
                Save();
                return IpcResponse.Ok();
            case IpcProtocol.VerifyPin or IpcProtocol.Unlock or IpcProtocol.Disable or IpcProtocol.Reset
                when !PinMatches(request.Pin):
                return IpcResponse.Fail("wrong PIN");
            case IpcProtocol.VerifyPin:
                return IpcResponse.Ok();
            case IpcProtocol.Unlock:
                DecisionEngine.ApplyLocalUnlock(_state, DecisionEngine.Evaluate(_state, nowLocal), nowLocal, request.Minutes);
                Save();
                return IpcResponse.Ok();
            case IpcProtocol.Disable:
                File.WriteAllText(AppSettings.DisableFlagPath, nowLocal.ToString());
                return IpcResponse.Ok();
            case IpcProtocol.Reset:
                _state = new DorsaRioState();
                Save();
                return IpcResponse.Ok();
            default:
                return IpcResponse.Fail("unknown command: " + request.Command);
        }
    }

    static string HashPin(string pin) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pin)));

    bool PinMatches(string? pin) =>
        !string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(_state.PinHash)
        && HashPin(pin).Equals(_state.PinHash, StringComparison.OrdinalIgnoreCase);

    StatusDto Status(DateTime nowLocal)
    {
        var decision = DecisionEngine.Evaluate(_state, nowLocal);
        var limits = _state.Rules.Select(r => AppLimitRule.Parse(r)).OfType<AppLimitRule>().ToList();
        var app = AppDecision.Evaluate(limits, _foregroundAppId, AppUsageTracker.MinutesForDay(_state, nowLocal));
        return new StatusDto
        {
            Assigned = !string.IsNullOrEmpty(_state.DeviceId),
            DeviceId = _state.DeviceId ?? "",
            AppVersion = AppUpdater.CurrentVersion,
            SyncStatus = _lastSyncOk,
            Decision = decision,
            Blocking = decision.AnyBlocking,
            TotalRules = _state.Rules.Count,
            ScreenTimeRuleCount = _state.ScreenTimeRules.Count,
            AppLimitRuleCount = limits.Count,
            AppBlocking = !app.Allow,
            BlockedAppId = app.Allow ? null : app.AppId,
            BlockedAppReason = app.Allow ? null : app.Reason.ToString(),
        };
    }

    /// <summary>
    /// One minute in front of the computer: counted against the screen-time
    /// rules and the foreground application, then old days pruned and the state
    /// saved. Nothing is counted while the Guard is disarmed.
    /// </summary>
    public async Task TickAsync(DateTime nowLocal)
    {
        if (File.Exists(AppSettings.DisableFlagPath)) return;
        string? app = ForegroundAppId();

        await _gate.WaitAsync();
        try
        {
            _foregroundAppId = app;
            UsageTracker.Tick(_state, nowLocal, 1);
            AppUsageTracker.Tick(_state, app, nowLocal, 1);
            UsageTracker.Prune(_state, nowLocal);
            AppUsageTracker.Prune(_state, nowLocal);
            Save();
        }
        finally { _gate.Release(); }
    }

    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// The AppId of the process that owns the foreground window. Off Windows
    /// there is no such window, and the answer is null.
    /// </summary>
    static string? ForegroundAppId()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint processId);
            using var process = Process.GetProcessById((int)processId);
            return AppInventory.AppIdFor(process.ProcessName + ".exe");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The portal's answer to a sync: the parent's rules and today's grants.
    /// </summary>
    sealed class SyncAnswer
    {
        public List<InstructionRule>? Rules { get; set; }
        public List<UsageBudgetRule>? ScreenTimeRules { get; set; }
        public bool ManualLock { get; set; }
        public DecisionSnapshot? Decision { get; set; }
    }

    /// <summary>
    /// Reports the inventory and the per-app usage to the portal and takes the
    /// parent's rules and grants from its answer, then looks for an update.
    /// True when the portal answered. Failures are logged, never thrown, so
    /// the Guard's loop goes on.
    /// </summary>
    public async Task<bool> SyncAsync(DateTime nowLocal)
    {
        DorsaRioState state;
        await _gate.WaitAsync();
        try
        {
            state = _state;
            if (string.IsNullOrEmpty(state.DeviceId) || string.IsNullOrEmpty(state.DeviceSecret))
            {
                Log("[Sync] Not assigned; skipping sync.");
                return _lastSyncOk = false;
            }

            var inventory = AppInventory.Enumerate();
            string report = JsonSerializer.Serialize(new
            {
                inventoryHash = AppInventory.Hash(inventory),
                inventory,
                appUsage = AppUsageTracker.Snapshot(state, nowLocal, MaxUsageRecords),
            }, PortalJson);

            using var portal = new PortalClient(state.DeviceId, state.DeviceSecret);
            using var response = await portal.PostJsonAsync(SyncPath, report);
            if (!response.IsSuccessStatusCode)
            {
                Log($"[Sync] Failed: {(int)response.StatusCode}");
                return _lastSyncOk = false;
            }

            var answer = JsonSerializer.Deserialize<SyncAnswer>(await response.Content.ReadAsStringAsync(), PortalJson)!;
            state.Rules = answer.Rules ?? new();
            state.ScreenTimeRules = answer.ScreenTimeRules ?? new();
            state.ManualLock = answer.ManualLock;
            if (answer.Decision != null) DecisionEngine.ApplyServerGrants(state, answer.Decision, nowLocal);
            Save();
            Log("[Sync] Rules and grants updated.");
            _lastSyncOk = true;
        }
        catch (Exception ex)
        {
            Log("[Sync] Failed: " + ex.Message);
            return _lastSyncOk = false;
        }
        finally { _gate.Release(); }

        // Outside the gate: a download may take minutes.
        try
        {
            var update = await AppUpdater.CheckAsync(state, Log);
            string? installer = update == null ? null : await AppUpdater.DownloadAndVerifyAsync(update, Log);
            // The installer replaces the Guard, which stops for it.
            if (installer != null && AppUpdater.LaunchInstaller(installer, Log)) Stop();
        }
        catch (Exception ex)
        {
            Log("[AppUpdater] Update check failed: " + ex.Message);
        }
        return true;
    }
}
