namespace DorsaRio;

/// <summary>
/// The decision for the application in the foreground. This is the whole of
/// the feature: a pure function from active limits and today's per-app usage to an
/// allow/refuse verdict, so every boundary is proven without a window manager.
/// </summary>
public class AppVerdict
{
    /// <summary>
    /// Defaults to Allow so an empty verdict means unrestricted.
    /// </summary>
    public bool Allow { get; set; } = true;
    public AppVerdictReason Reason { get; set; }

    /// <summary>
    /// Minutes the strictest Daily limit over the foreground application still
    /// allows today. Null when nothing bounds it.
    /// </summary>
    public int? RemainingMinutes { get; set; }

    /// <summary>
    /// The application the verdict concerns, carried back for the refusal.
    /// Null only in the Allow-with-no-rule case.
    /// </summary>
    public string? AppId { get; set; }
}

public static class AppDecision
{
    /// <summary>
    /// Decides for the application in the foreground.
    ///
    /// <list type="bullet">
    /// <item>no active app limit names it → Allow: unrestricted by construction,
    ///   not by a table that must list everything;</item>
    /// <item>a Block limit names it → refuse;</item>
    /// <item>a Daily limit's summed budget for it is spent → refuse. Zero
    ///   refuses outright, like a zero budget;</item>
    /// <item>a Daily limit over it but unspent → allow, and carry the remainder so
    ///   the Guard can end the permitted time at the boundary.</item>
    /// </list>
    ///
    /// Several limits can name one application. The strictest wins: any Block
    /// refuses outright, and of several budgets the least remaining applies.
    /// Restriction never defers to "just one of our limits".
    /// </summary>
    public static AppVerdict Evaluate(
        IEnumerable<AppLimitRule> rules,
        string? foregroundAppId,
        IReadOnlyDictionary<string, int>? usedByApp)
    {
        // No rules or no foreground app means nothing to restrict.
        if (rules == null || string.IsNullOrEmpty(foregroundAppId))
            return new AppVerdict();

        // The limits that cover this application, in rule order.
        var covering = new List<AppLimitRule>();
        foreach (var rule in rules)
        {
            // Null rules in the list are tolerated and skipped.
            if (rule?.Apps != null && rule.Apps.Contains(foregroundAppId))
                covering.Add(rule);
        }
        if (covering.Count == 0) return new AppVerdict(); // unlimited

        // Any Block refuses outright: the limit forbids the application.
        foreach (var rule in covering)
        {
            // Block is checked across all covering rules before any budget, so a Block anywhere
            // beats a budget with time left.
            if (rule.Mode == AppLimitMode.Block)
            {
                return new AppVerdict
                {
                    Allow = false,
                    Reason = AppVerdictReason.AppBlocked,
                    AppId = foregroundAppId,
                };
            }
        }

        // Only Daily limits remain, and at least one covers this application.
        // Take the strictest budget: the application may be spent, or may still
        // allow some time.
        int? remaining = null;
        foreach (var rule in covering)
        {
            // Usage is summed over the rule's whole app set, e.g. 20 in a game plus 15 in a
            // browser under one 30-minute limit gives 35, which is spent.
            int used = UsedByRule(rule, usedByApp);

            // A zero-minute limit is spent immediately, since used is never negative in practice.
            if (used >= rule.Minutes)
            {
                return new AppVerdict
                {
                    Allow = false,
                    Reason = AppVerdictReason.AppBudgetSpent,
                    RemainingMinutes = 0,
                    AppId = foregroundAppId,
                };
            }

            // Keeps the smallest remainder: limits of 60 with 10 used and 30 with 25 used give 5.
            int left = Math.Max(0, rule.Minutes - used);
            if (remaining == null || left < remaining.Value) remaining = left;
        }

        return new AppVerdict
        {
            Allow = true,
            RemainingMinutes = remaining,
            AppId = foregroundAppId,
        };
    }

    /// <summary>
    /// The minutes already spent across a limit's own applications only — a game
    /// and a classroom app under one limit draw from that limit and nothing
    /// else. A budget rule counts everything; an app limit counts its
    /// own target set.
    /// </summary>
    static int UsedByRule(AppLimitRule rule, IReadOnlyDictionary<string, int>? usedByApp)
    {
        // Missing usage counts as zero, so an app never seen today has its full budget.
        if (usedByApp == null || rule.Apps.Count == 0) return 0;

        int used = 0;
        foreach (var appId in rule.Apps)
        {
            // The lookup is case-insensitive only if the caller's dictionary is; MinutesForDay
            // builds one that is.
            if (usedByApp.TryGetValue(appId, out int minutes)) used += minutes;
        }
        return used;
    }
}
