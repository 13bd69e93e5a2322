namespace DorsaRio;

/// <summary>
/// One screen-time rule: a budget that counts the whole day's use of the
/// computer, whatever application is in front.
/// </summary>
public class UsageBudgetRule
{
    public string RuleId { get; set; } = "";

    public ScreenTimeMode Mode { get; set; }

    /// <summary>
    /// The cap of a Daily or Window rule.
    /// </summary>
    public int DailyMinutes { get; set; }

    /// <summary>
    /// The cap of a PerDay rule for each day; a day it lacks has no time at all.
    /// </summary>
    public Dictionary<DayOfWeek, int> PerDayMinutes { get; set; } = new();

    /// <summary>
    /// Time of day a Window rule opens and closes (Window rules only). An end
    /// before the start runs past midnight.
    /// </summary>
    public TimeSpan WindowStart { get; set; }
    public TimeSpan WindowEnd { get; set; }

    /// <summary>
    /// The day's cap before any grant.
    /// </summary>
    public int BaseCapForDay(DayOfWeek day)
    {
        if (Mode != ScreenTimeMode.PerDay) return DailyMinutes;
        return PerDayMinutes != null && PerDayMinutes.TryGetValue(day, out int minutes) ? minutes : 0;
    }

    /// <summary>
    /// True when time in front of the computer now counts against the rule:
    /// always for Daily and PerDay rules, and for a Window rule only inside
    /// its window.
    /// </summary>
    public bool IsTickEligible(DateTime nowLocal)
    {
        if (Mode != ScreenTimeMode.Window) return true;
        TimeSpan time = nowLocal.TimeOfDay;
        return WindowStart <= WindowEnd
            ? time >= WindowStart && time < WindowEnd
            : time >= WindowStart || time < WindowEnd;
    }
}
