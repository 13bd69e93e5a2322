/*
 * Tests for DecisionEngine. Evaluate turns the screen-time rules, usage, grants, overrides and the
 * manual lock in a DorsaRioState into one allow or deny decision per rule at a given time.
 * ApplyLocalUnlock and ApplyServerGrants write grants and overrides back into that state. The next
 * Evaluate must reflect them.
 */
namespace DorsaRio.Tests;

public class DecisionEngineTests
{
    // A Wednesday, at ten in the morning.
    static readonly DateTime Now = new(2026, 12, 16, 10, 0, 0);
    /// <summary>
    /// The same day as Now, in the yyyy-MM-dd form used as the key in usage and grant maps.
    /// </summary>
    const string Today = "2026-12-16";

    static UsageBudgetRule Daily60 => new() { RuleId = "daily", Mode = ScreenTimeMode.Daily, DailyMinutes = 60 };

    /// <summary>
    /// Properties build a new rule on each read, so a test may change its copy without affecting
    /// others.
    /// </summary>
    static UsageBudgetRule Evening => new()
    {
        RuleId = "window", Mode = ScreenTimeMode.Window, DailyMinutes = 60,
        WindowStart = TimeSpan.FromHours(16), WindowEnd = TimeSpan.FromHours(20),
    };

    /// <summary>
    /// Logs 60 used minutes today under "daily", which spends Daily60's whole cap.
    /// </summary>
    static DorsaRioState StateWith(params UsageBudgetRule[] rules) => new()
    {
        ScreenTimeRules = rules.ToList(),
        UsageMinutes = new() { ["daily"] = new() { [Today] = 60 } },
    };

    static RuleDecision Decision(DorsaRioState state, string ruleId, DateTime now) =>
        DecisionEngine.Evaluate(state, now).Rules.Single(r => r.RuleId == ruleId);

    [Fact]
    public void Evaluate_blocks_a_spent_cap_an_out_of_window_rule_a_day_without_cap_and_the_manual_lock()
    {
        // Only Saturday has a cap, so on a Wednesday this rule has no minutes at all.
        var perDay = new UsageBudgetRule
        {
            RuleId = "perday", Mode = ScreenTimeMode.PerDay,
            PerDayMinutes = { [DayOfWeek.Saturday] = 120 },
        };
        var state = StateWith(Daily60, Evening, perDay);

        Assert.Equal(DecisionReason.CapReached, Decision(state, "daily", Now).Reason);
        Assert.Equal(DecisionReason.OutsideWindow, Decision(state, "window", Now).Reason);
        Assert.Equal(DecisionReason.NoCapToday, Decision(state, "perday", Now).Reason);
        Assert.All(DecisionEngine.Evaluate(state, Now).Rules, r => Assert.False(r.Allow));

        // An override ending five minutes from now lets the window rule in at Now but not at the
        // moment it ends.
        state.LocalWindowOverrideUntil["window"] = Now.AddMinutes(5);
        Assert.True(Decision(state, "window", Now).Allow);
        Assert.False(Decision(state, "window", Now.AddMinutes(5)).Allow);

        state.ManualLock = true;
        // The manual lock replaces all rules with a single locked decision.
        var locked = Assert.Single(DecisionEngine.Evaluate(state, Now).Rules);
        Assert.Equal((false, DecisionReason.ManuallyLocked), (locked.Allow, locked.Reason));
    }

    [Fact]
    public void A_window_lets_in_from_its_start_to_its_end_even_past_midnight()
    {
        var night = Evening;
        night.RuleId = "night";
        night.WindowStart = TimeSpan.FromHours(22);
        night.WindowEnd = TimeSpan.FromHours(2);
        var state = StateWith(Evening, night);

        // The window start is inclusive and the end exclusive. A window from 22:00 to 02:00 wraps
        // past midnight, so 01:00 is inside it and 21:00 is not.
        Assert.True(Decision(state, "window", Now.Date.AddHours(16)).Allow);
        Assert.False(Decision(state, "window", Now.Date.AddHours(20)).Allow);
        Assert.True(Decision(state, "night", Now.Date.AddHours(1)).Allow);
        Assert.False(Decision(state, "night", Now.Date.AddHours(21)).Allow);
    }

    [Fact]
    public void LocalUnlock_credits_a_spent_rule_and_only_lets_an_out_of_window_rule_in()
    {
        var state = StateWith(Daily60, Evening);

        // At 10:00 "daily" is spent and "window" is outside its hours. The unlock adds 15 minutes
        // to daily's grant and only opens window until Now+15.
        DecisionEngine.ApplyLocalUnlock(state, DecisionEngine.Evaluate(state, Now), Now, 15);

        Assert.Equal(15, state.LocalGrantedMinutes["daily"][Today]);
        Assert.False(state.LocalGrantedMinutes.ContainsKey("window"));
        Assert.Equal(Now.AddMinutes(15), state.LocalWindowOverrideUntil["window"]);
        Assert.All(DecisionEngine.Evaluate(state, Now).Rules, r => Assert.True(r.Allow));
    }

    [Fact]
    public void ServerGrants_overwrite_the_day_keep_local_grants_and_drop_dates_older_than_a_week()
    {
        var state = StateWith(Daily60);
        // Grants from seven and eight days back sit beside today's 30.
        state.GrantedMinutes = new() { ["daily"] = new() { [Today] = 30, ["2026-12-09"] = 5, ["2026-12-08"] = 5 } };
        state.LocalGrantedMinutes = new() { ["daily"] = new() { [Today] = 10 } };
        var seed = new DecisionSnapshot { Rules = { new RuleDecision { RuleId = "daily", GrantedMinutes = 20 } } };

        // The server's 20 replaces today's 30, the seven-day-old date is kept, and the
        // eight-day-old one is dropped.
        DecisionEngine.ApplyServerGrants(state, seed, Now);

        Assert.Equal(new Dictionary<string, int> { [Today] = 20, ["2026-12-09"] = 5 }, state.GrantedMinutes["daily"]);
        // The cap adds both grant sources: 60 base + 20 server + 10 local = 90.
        Assert.Equal(90, Decision(state, "daily", Now).CapMinutes);
    }
}
