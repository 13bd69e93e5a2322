namespace DorsaRio;

/// <summary>
/// One day of observed foreground time for one program, as reported to the
/// portal.
/// </summary>
public class AppUsageReportRecord
{
    public string AppId { get; set; } = "";
    public string Date { get; set; } = "";
    public int Minutes { get; set; }
}

/// <summary>
/// Counts observed foreground time per application per local day, in the
/// Guard's own clock. It measures what the Guard saw in front while
/// it was running, and says nothing about whether the child was watching.
/// </summary>
public static class AppUsageTracker
{
    /// <summary>
    /// Seven days back from today, so today plus seven prior dates fall inside the window.
    /// </summary>
    public const int RetainDays = 7;

    /// <summary>
    /// Adds <paramref name="elapsedMinutes"/> of foreground time to the
    /// application in front right now. Called once per Guard tick,
    /// like UsageTracker.Tick — it is the same signal, attributed per program.
    /// Nothing is counted when no application is in front or the tick covers no
    /// time, so a gap in the Guard records nothing rather than inventing use.
    /// </summary>
    public static void Tick(DorsaRioState state, string? foregroundAppId,
                            DateTime nowLocal, int elapsedMinutes)
    {
        if (state == null) return;
        // Zero or negative ticks add nothing, so a clock step backwards cannot subtract use.
        if (elapsedMinutes <= 0) return;
        if (string.IsNullOrEmpty(foregroundAppId)) return;

        // Lazily created so older saved state without the map still works.
        state.AppUsageMinutes ??= new();

        // Keyed by the local date string; a tick spanning midnight is credited wholly to the new
        // day.
        string date = UsageTracker.FormatDate(nowLocal);

        if (!state.AppUsageMinutes.TryGetValue(foregroundAppId, out var byDate))
        {
            byDate = new();
            state.AppUsageMinutes[foregroundAppId] = byDate;
        }

        byDate.TryGetValue(date, out int current);
        // Minutes accumulate in an int; e.g. two 1-minute ticks on one date store 2.
        byDate[date] = current + elapsedMinutes;
    }

    /// <summary>
    /// Today's per-application counts, keyed by AppId, for the Guard's own
    /// launch-time decision. An empty dictionary is the honest answer
    /// when nothing has been observed, so the caller never has to special-case
    /// a missing entry.
    /// </summary>
    public static Dictionary<string, int> MinutesForDay(DorsaRioState state, DateTime nowLocal)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (state?.AppUsageMinutes == null) return result;

        string date = UsageTracker.FormatDate(nowLocal);
        foreach (var kvp in state.AppUsageMinutes)
        {
            // Apps with no entry for today are left out rather than reported as zero.
            if (kvp.Value != null && kvp.Value.TryGetValue(date, out int minutes))
                result[kvp.Key] = minutes;
        }
        return result;
    }

    /// <summary>
    /// The records for the periodic report: days no older than
    /// <see cref="RetainDays"/> days with some use, at most
    /// <paramref name="maxRecords"/> of them.
    /// </summary>
    public static List<AppUsageReportRecord> Snapshot(DorsaRioState state, DateTime nowLocal, int maxRecords)
    {
        var records = new List<AppUsageReportRecord>();
        if (state?.AppUsageMinutes == null || maxRecords <= 0) return records;

        // Cutoff is an inclusive date string; this relies on FormatDate sorting ordinally in date
        // order.
        string cutoff = UsageTracker.FormatDate(nowLocal.Date.AddDays(-RetainDays));

        foreach (var app in state.AppUsageMinutes)
        {
            if (app.Value == null) continue;

            foreach (var day in app.Value)
            {
                if (string.CompareOrdinal(day.Key, cutoff) < 0) continue;
                // Zero-minute days are not reported.
                if (day.Value <= 0) continue;

                records.Add(new AppUsageReportRecord
                {
                    AppId = app.Key,
                    Date = day.Key,
                    Minutes = day.Value,
                });

                // Stops as soon as the cap is hit, so which records are kept depends on dictionary
                // enumeration order.
                if (records.Count >= maxRecords) return records;
            }
        }

        return records;
    }

    /// <summary>
    /// Drops days outside the trend window and applications with nothing left
    /// to say, so the stored trend stays inside the window it is sold
    /// as and never ages past it.
    /// </summary>
    public static void Prune(DorsaRioState state, DateTime nowLocal)
    {
        if (state?.AppUsageMinutes == null) return;

        // Same boundary as UsageTracker.Prune: a trend is always "the last N
        // days"; what falls outside it is discarded rather than left to age.
        string cutoff = UsageTracker.FormatDate(nowLocal.Date.AddDays(-RetainDays));

        var emptyApps = new List<string>();

        foreach (var app in state.AppUsageMinutes)
        {
            // A null day map counts as empty and is removed with the rest.
            if (app.Value == null) { emptyApps.Add(app.Key); continue; }

            var staleDays = new List<string>();
            foreach (var day in app.Value.Keys)
            {
                if (string.CompareOrdinal(day, cutoff) < 0) staleDays.Add(day);
            }
            // Removal happens after enumeration because a dictionary cannot change while it is
            // being iterated.
            foreach (var day in staleDays) app.Value.Remove(day);

            if (app.Value.Count == 0) emptyApps.Add(app.Key);
        }

        // Apps are removed after the outer loop for the same reason.
        foreach (var app in emptyApps) state.AppUsageMinutes.Remove(app);
    }
}
