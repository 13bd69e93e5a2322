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
}
