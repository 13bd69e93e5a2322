namespace DorsaRio;

/// <summary>
/// The Guard's state: the device's pairing, the parent's rules and the
/// per-day counts they are judged against. Every per-day store is keyed by
/// rule id (or AppId), then by the "yyyy-MM-dd" text of UsageTracker.FormatDate.
/// </summary>
public class DorsaRioState
{
    /// <summary>
    /// Null until the device is paired with the parents' portal.
    /// </summary>
    public string? DeviceId { get; set; }
    public string? DeviceSecret { get; set; }

    /// <summary>
    /// SHA-256 of the parent's PIN, set with the assignment; the PIN itself is never kept.
    /// </summary>
    public string? PinHash { get; set; }

    public bool ManualLock { get; set; }

    /// <summary>
    /// The parent's rules as the portal sent them; app limits are among them.
    /// </summary>
    public List<InstructionRule> Rules { get; set; } = new();

    public List<UsageBudgetRule> ScreenTimeRules { get; set; } = new();

    /// <summary>
    /// Minutes counted against each screen-time rule.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> UsageMinutes { get; set; } = new();

    /// <summary>
    /// Extra minutes the portal granted; each sync overwrites the day.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> GrantedMinutes { get; set; } = new();

    /// <summary>
    /// Extra minutes granted on this computer with the PIN; kept apart so a
    /// server seed never erases them.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> LocalGrantedMinutes { get; set; } = new();

    /// <summary>
    /// Until when a Window rule lets the child in outside its window.
    /// </summary>
    public Dictionary<string, DateTime> LocalWindowOverrideUntil { get; set; } = new();

    /// <summary>
    /// Foreground minutes per AppId per day. Nullable because state saved
    /// before per-app counting has none; AppUsageTracker creates it lazily.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>>? AppUsageMinutes { get; set; }
}
