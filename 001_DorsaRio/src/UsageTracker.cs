using System.Globalization;

namespace DorsaRio;

/// <summary>
/// Counts screen time per rule per local day.
/// </summary>
public static class UsageTracker
{
    /// <summary>
    /// The day key of every per-day store. Invariant and zero-padded, so the
    /// text sorts ordinally in date order, which every prune relies on.
    /// </summary>
    public static string FormatDate(DateTime date) =>
        date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds <paramref name="elapsedMinutes"/> to every screen-time rule that
    /// time in front of the computer counts against now. Called once per Guard
    /// tick; a tick that covers no time adds nothing.
    /// </summary>
    public static void Tick(DorsaRioState state, DateTime nowLocal, int elapsedMinutes)
    {
        if (state?.ScreenTimeRules == null || elapsedMinutes <= 0) return;
        state.UsageMinutes ??= new();
        string date = FormatDate(nowLocal);

        foreach (var rule in state.ScreenTimeRules)
        {
            // A Window rule counts nothing outside its window.
            if (rule == null || string.IsNullOrEmpty(rule.RuleId) || !rule.IsTickEligible(nowLocal)) continue;
            if (!state.UsageMinutes.TryGetValue(rule.RuleId, out var byDate))
            {
                byDate = new();
                state.UsageMinutes[rule.RuleId] = byDate;
            }
            byDate.TryGetValue(date, out int current);
            byDate[date] = current + elapsedMinutes;
        }
    }

    /// <summary>
    /// Drops usage and local grants older than the trend window, on the same
    /// boundary as AppUsageTracker.Prune, so no count ages past it.
    /// </summary>
    public static void Prune(DorsaRioState state, DateTime nowLocal)
    {
        if (state == null) return;
        string cutoff = FormatDate(nowLocal.Date.AddDays(-AppUsageTracker.RetainDays));
        PruneStore(state.UsageMinutes, cutoff);
        PruneStore(state.LocalGrantedMinutes, cutoff);
    }

    static void PruneStore(Dictionary<string, Dictionary<string, int>>? store, string cutoff)
    {
        if (store == null) return;
        foreach (var ruleId in store.Keys.ToList())
        {
            var byDate = store[ruleId];
            foreach (var day in byDate.Keys.Where(d => string.CompareOrdinal(d, cutoff) < 0).ToList())
                byDate.Remove(day);
            // A rule with no days left is dropped with them.
            if (byDate.Count == 0) store.Remove(ruleId);
        }
    }
}
