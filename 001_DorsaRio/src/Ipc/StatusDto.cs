/*
 * Serializable status snapshot covering device assignment and sync, whether blocking is active and
 * the decision behind it, rule counts and blocked lists, and app-level blocking.
 */
using System.Collections.Generic;

namespace DorsaRio.Ipc;

public sealed class StatusDto
{
    public bool      Assigned     { get; set; }
    public string    DeviceId     { get; set; } = "";
    public string    AppVersion   { get; set; } = "";
    public bool      SyncStatus   { get; set; }
    public bool      Blocking     { get; set; }
    public DecisionSnapshot? Decision { get; set; }
    /// <summary>
    /// Defaults to true, so a snapshot reports healthy unless this is explicitly cleared.
    /// </summary>
    public bool      ServiceHealthy { get; set; } = true;
    public int?      ClockOffsetMinutes { get; set; }

    // Rule summary
    public int  TotalRules            { get; set; }
    public int  ScreenTimeRuleCount   { get; set; }
    /// <summary>
    /// Both lists start empty, so a fresh snapshot serializes them as empty arrays.
    /// </summary>
    public List<string> BlockedCategories { get; set; } = new();
    public List<string> BlockedUrls       { get; set; } = new();

    public bool    AppBlocking       { get; set; }
    public string? BlockedAppId      { get; set; }
    public string? BlockedAppReason  { get; set; }
    public int     AppLimitRuleCount { get; set; }
}
