/*
 * Turns stored screen-time state into per-rule allow or block decisions, and writes grants back
 * into that state. Evaluate reads usage, server grants and local grants for today's date key and
 * checks each rule in turn; a manual lock overrides every rule. ApplyLocalUnlock and
 * ApplyServerGrants change the same state dictionaries that Evaluate reads, so their effect
 * appears on the next Evaluate call. Server grants replace the stored value for a date, while
 * local grants add to it.
 */
using System;
using System.Collections.Generic;

namespace DorsaRio;

/// <summary>
/// Pure decision core. No Windows I/O, no HTTP — takes a snapshot of state and
/// returns a per-rule decision you can unit-test on any platform.
/// </summary>
public static class DecisionEngine
{
    /// <summary>
    /// Builds the snapshot for nowLocal, adding one RuleDecision per usable rule; rules that are
    /// null or have an empty RuleId are skipped without any entry.
    /// </summary>
    public static DecisionSnapshot Evaluate(DorsaRioState state, DateTime nowLocal)
    {
        var snap = new DecisionSnapshot
        {
            FetchedAtUtc = DateTime.UtcNow,
            LocalDate = UsageTracker.FormatDate(nowLocal),
        };

        // A manual lock short-circuits with a single synthetic blocking entry, so no real rule
        // decisions appear while it is set.
        if (state != null && state.ManualLock)
        {
            snap.Rules.Add(new RuleDecision
            {
                RuleId = "__manual_lock__",
                Mode = "manual",
                Allow = false,
                Reason = DecisionReason.ManuallyLocked,
            });
            return snap;
        }

        if (state == null || state.ScreenTimeRules == null || state.ScreenTimeRules.Count == 0)
            return snap;

        var date = snap.LocalDate;
        var todayDow = nowLocal.DayOfWeek;

        foreach (var r in state.ScreenTimeRules)
        {
            if (r == null || string.IsNullOrEmpty(r.RuleId)) continue;

            int used = GetMinutes(state.UsageMinutes, r.RuleId, date);

            // The cap combines server and local grants for today. For example, a base cap of 60
            // plus grants of 15 and 10 gives a cap of 85; with 90 minutes used, remaining is 0 and
            // the rule blocks with CapReached.
            int granted = GetMinutes(state.GrantedMinutes, r.RuleId, date)
                + GetMinutes(state.LocalGrantedMinutes, r.RuleId, date);

            int baseCap = r.BaseCapForDay(todayDow);
            int cap = baseCap + granted;
            int remaining = Math.Max(0, cap - used);

            bool allow = true;
            DecisionReason reason = DecisionReason.None;

            // The checks run in order and only the first match sets the reason. A PerDay rule with
            // a zero cap blocks even when nothing is used, and a Window rule outside its window
            // blocks unless a local override is still active.
            if (r.Mode == ScreenTimeMode.PerDay && cap == 0)
            {
                allow = false;
                reason = DecisionReason.NoCapToday;
            }
            else if (r.Mode == ScreenTimeMode.Window
                && !r.IsTickEligible(nowLocal)
                && !HasWindowOverride(state, r.RuleId, nowLocal))
            {
                allow = false;
                reason = DecisionReason.OutsideWindow;
            }
            else if (used >= cap)
            {
                allow = false;
                reason = DecisionReason.CapReached;
            }

            snap.Rules.Add(new RuleDecision
            {
                RuleId = r.RuleId,
                Mode = ModeString(r.Mode),
                BaseCapMinutes = baseCap,
                GrantedMinutes = granted,
                CapMinutes = cap,
                UsedMinutes = used,
                RemainingMinutes = remaining,
                Allow = allow,
                Reason = reason,
            });
        }

        return snap;
    }

    /// <summary>
    /// Unlock path that does not need the web API. Credits today's local grant
    /// for the currently-blocking rules, plus an early-unlock override for Window rules.
    /// </summary>
    public static void ApplyLocalUnlock(
        DorsaRioState state,
        DecisionSnapshot blocking,
        DateTime nowLocal,
        int minutes)
    {
        // Lets a local unlock grant minutes without the web API. Rules the snapshot shows as
        // blocking get an early-unlock window override when the reason is OutsideWindow, and extra
        // minutes otherwise.
        if (state == null || minutes <= 0) return;

        if (state.LocalGrantedMinutes == null)
            state.LocalGrantedMinutes = new Dictionary<string, Dictionary<string, int>>();
        if (state.LocalWindowOverrideUntil == null)
            state.LocalWindowOverrideUntil = new Dictionary<string, DateTime>();

        var date = UsageTracker.FormatDate(nowLocal);

        var targets = new List<RuleDecision>();
        if (blocking?.Rules != null)
        {
            foreach (var rule in blocking.Rules)
            {
                if (!rule.Allow && !string.IsNullOrEmpty(rule.RuleId))
                    targets.Add(rule);
            }
        }
        // The synthetic manual-lock entry has no real rule to credit, so it is dropped.
        targets.RemoveAll(r => r.Reason == DecisionReason.ManuallyLocked);

        // When the passed snapshot names no real blocking rule, the rules are evaluated again with
        // the manual lock briefly cleared, so the rules under the lock can still be found; the
        // lock flag is then restored.
        if (targets.Count == 0)
        {
            var wasLocked = state.ManualLock;
            state.ManualLock = false;
            foreach (var rule in Evaluate(state, nowLocal).Rules)
            {
                if (!rule.Allow)
                    targets.Add(rule);
            }
            state.ManualLock = wasLocked;
        }

        foreach (var rule in targets)
        {
            bool outsideWindow = rule.Reason == DecisionReason.OutsideWindow;
            if (outsideWindow)
                state.LocalWindowOverrideUntil[rule.RuleId] = nowLocal.AddMinutes(minutes);

            // A Window rule blocked only by its window gets just the override. If it has also used
            // its whole cap, it gets the minutes too, because otherwise the override would end in
            // an immediate CapReached block.
            if (!outsideWindow || rule.UsedMinutes >= rule.CapMinutes)
            {
                if (!state.LocalGrantedMinutes.TryGetValue(rule.RuleId, out var byDate))
                {
                    byDate = new Dictionary<string, int>();
                    state.LocalGrantedMinutes[rule.RuleId] = byDate;
                }
                // Local grants add to any earlier grant for today, so two 15-minute unlocks give
                // 30.
                byDate[date] = (byDate.TryGetValue(date, out var prev) ? prev : 0) + minutes;
            }
        }

        // Expired overrides are removed. Ones set just now last until nowLocal plus a positive
        // number of minutes, so they survive.
        var toRemove = new List<string>();
        foreach (var kv in state.LocalWindowOverrideUntil)
        {
            if (kv.Value <= nowLocal)
                toRemove.Add(kv.Key);
        }
        foreach (var key in toRemove)
            state.LocalWindowOverrideUntil.Remove(key);
    }

    /// <summary>
    /// The override applies only while nowLocal is strictly before its stored end time.
    /// </summary>
    private static bool HasWindowOverride(DorsaRioState state, string ruleId, DateTime nowLocal)
    {
        return state.LocalWindowOverrideUntil != null
            && state.LocalWindowOverrideUntil.TryGetValue(ruleId, out var until)
            && nowLocal < until;
    }

    /// <summary>
    /// Seed today's <c>GrantedMinutes</c> from the server's evaluated snapshot.
    /// </summary>
    public static void ApplyServerGrants(DorsaRioState state, DecisionSnapshot serverSnapshot, DateTime nowLocal)
    {
        if (state == null || serverSnapshot?.Rules == null) return;
        // Prefers the server's own date key, so grants land on the day the server evaluated, and
        // falls back to the local date.
        var date = !string.IsNullOrEmpty(serverSnapshot.LocalDate)
            ? serverSnapshot.LocalDate
            : UsageTracker.FormatDate(nowLocal);

        var pairs = new List<KeyValuePair<string, int>>();
        foreach (var r in serverSnapshot.Rules)
            pairs.Add(new KeyValuePair<string, int>(r.RuleId, r.GrantedMinutes));
        ApplyServerGrants(state, date, pairs, nowLocal);
    }

    /// <summary>
    /// Raw seeding path.
    /// </summary>
    public static void ApplyServerGrants(
        DorsaRioState state,
        string date,
        IEnumerable<KeyValuePair<string, int>> entries,
        DateTime nowLocal)
    {
        if (state == null || entries == null) return;

        if (state.GrantedMinutes == null)
            state.GrantedMinutes = new Dictionary<string, Dictionary<string, int>>();
        if (string.IsNullOrEmpty(date))
            date = UsageTracker.FormatDate(nowLocal);

        foreach (var entry in entries)
        {
            if (string.IsNullOrEmpty(entry.Key)) continue;
            if (!state.GrantedMinutes.TryGetValue(entry.Key, out var byDate))
            {
                byDate = new Dictionary<string, int>();
                state.GrantedMinutes[entry.Key] = byDate;
            }
            // Overwrites the day's value rather than adding to it, so seeding the same server
            // snapshot twice gives the same result.
            byDate[date] = entry.Value;
        }

        PruneGrants(state, nowLocal);
    }

    /// <summary>
    /// Drops date entries that sort ordinally before the retention cutoff, then removes rules left
    /// with no dates. The comparison is on strings, so it follows calendar order only as far as the
    /// FormatDate output sorts that way.
    /// </summary>
    private static void PruneGrants(DorsaRioState state, DateTime nowLocal)
    {
        if (state.GrantedMinutes == null) return;
        var cutoff = UsageTracker.FormatDate(nowLocal.Date.AddDays(-AppUsageTracker.RetainDays));
        var emptyKeys = new List<string>();
        foreach (var ruleKv in state.GrantedMinutes)
        {
            var stale = new List<string>();
            foreach (var d in ruleKv.Value.Keys)
            {
                if (string.CompareOrdinal(d, cutoff) < 0)
                    stale.Add(d);
            }
            foreach (var d in stale) ruleKv.Value.Remove(d);
            if (ruleKv.Value.Count == 0)
                emptyKeys.Add(ruleKv.Key);
        }
        foreach (var rule in emptyKeys)
            state.GrantedMinutes.Remove(rule);
    }

    /// <summary>
    /// A missing store, rule or date all count as zero minutes.
    /// </summary>
    private static int GetMinutes(
        Dictionary<string, Dictionary<string, int>> store,
        string ruleId,
        string date)
    {
        if (store == null) return 0;
        if (!store.TryGetValue(ruleId, out var perDate)) return 0;
        return perDate.TryGetValue(date, out var n) ? n : 0;
    }

    /// <summary>
    /// Any mode other than Window or PerDay is reported as "daily".
    /// </summary>
    private static string ModeString(ScreenTimeMode mode) => mode switch
    {
        ScreenTimeMode.Window => "window",
        ScreenTimeMode.PerDay => "perDay",
        _ => "daily",
    };
}

/// <summary>
/// One rule's outcome for a day. Allow starts as true, and Reason keeps the enum default unless
/// Evaluate sets it.
/// </summary>
public class RuleDecision
{
    public string RuleId { get; set; } = "";
    public string Mode { get; set; } = "";
    public int BaseCapMinutes { get; set; }
    public int GrantedMinutes { get; set; }
    public int CapMinutes { get; set; }
    public int UsedMinutes { get; set; }
    public int RemainingMinutes { get; set; }
    public bool Allow { get; set; } = true;
    public DecisionReason Reason { get; set; }
}

public class DecisionSnapshot
{
    public DateTime FetchedAtUtc { get; set; }
    public string LocalDate { get; set; } = "";
    public List<RuleDecision> Rules { get; set; } = new();

    /// <summary>
    /// Derived from Rules, so it is left out of JSON to avoid storing a value that could disagree
    /// with the list.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AnyBlocking
    {
        get
        {
            if (Rules == null) return false;
            foreach (var r in Rules) if (!r.Allow) return true;
            return false;
        }
    }
}
