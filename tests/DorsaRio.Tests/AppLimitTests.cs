/*
 * Tests for parsing app_limit instruction rules into AppLimitRule and for AppDecision.Evaluate.
 * Evaluate decides from those rules and per-app usage minutes whether an app may run and how many
 * minutes it has left.
 */
namespace DorsaRio.Tests;

public class AppLimitTests
{
    /// <summary>
    /// Wraps the JSON value in an InstructionRule with id "r1". The type defaults to the exact
    /// "app_limit" string.
    /// </summary>
    static AppLimitRule? Parse(string value, string type = "app_limit") =>
        AppLimitRule.Parse(new InstructionRule { Id = "r1", Type = type, Value = value });

    [Fact]
    public void Parse_reads_an_app_limit_and_rejects_malformed_values()
    {
        var limit = Parse("""{"mode":"daily","apps":["win:game.exe"],"minutes":30}""")!;

        Assert.Equal(("r1", AppLimitMode.Daily, 30), (limit.RuleId, limit.Mode, limit.Minutes));
        // The uppercase lookup succeeds, so the app set compares ids case-insensitively.
        Assert.Contains("WIN:GAME.EXE", limit.Apps);
        // The rule type is matched with its exact case, so "App_Limit" yields no limit.
        Assert.Null(Parse("""{"mode":"block","apps":["win:game.exe"]}""", "App_Limit"));
        // These values are rejected: text that is not JSON, a daily mode without minutes, negative
        // or fractional minutes, a blank app id, and a mode written with a capital letter.
        foreach (var bad in new[]
        {
            "not json",
            """{"mode":"daily","apps":["win:game.exe"]}""",
            """{"mode":"daily","apps":["win:game.exe"],"minutes":-1}""",
            """{"mode":"daily","apps":["win:game.exe"],"minutes":1.5}""",
            """{"mode":"block","apps":[" "]}""",
            """{"mode":"Block","apps":["win:game.exe"]}""",
        })
            Assert.Null(Parse(bad));
    }

    [Fact]
    public void Evaluate_lets_unlisted_apps_run_and_applies_the_strictest_limit()
    {
        var limits = new[]
        {
            Parse("""{"mode":"daily","apps":["win:game.exe"],"minutes":60}""")!,
            Parse("""{"mode":"daily","apps":["win:game.exe","win:browser.exe"],"minutes":30}""")!,
            Parse("""{"mode":"daily","apps":["win:chat.exe"],"minutes":120}""")!,
            Parse("""{"mode":"block","apps":["win:chat.exe"]}""")!,
        };
        // Usage is counted per app. A limit that lists several apps spends their minutes together.
        var used = new Dictionary<string, int> { ["win:game.exe"] = 10, ["win:browser.exe"] = 15 };

        var free = AppDecision.Evaluate(limits, "win:notepad.exe", used);
        // An app that no limit lists runs freely and has no remaining count.
        Assert.Equal((true, null), (free.Allow, free.RemainingMinutes));

        // The strictest limit wins. The 60-minute rule leaves 60-10=50, and the shared 30-minute
        // rule leaves 30-(10+15)=5, so 5 remains.
        var game = AppDecision.Evaluate(limits, "win:game.exe", used);
        Assert.Equal((true, 5), (game.Allow, game.RemainingMinutes));

        used["win:browser.exe"] = 20;
        // With browser usage raised to 20, the shared rule has 30-(10+20)=0 left, so the game is
        // denied as spent.
        var spent = AppDecision.Evaluate(limits, "win:game.exe", used);
        Assert.Equal((false, AppVerdictReason.AppBudgetSpent), (spent.Allow, spent.Reason));

        // The block rule overrides chat's 120-minute daily limit, and the verdict names the
        // blocked app.
        var chat = AppDecision.Evaluate(limits, "win:chat.exe", used);
        Assert.Equal((false, AppVerdictReason.AppBlocked, "win:chat.exe"), (chat.Allow, chat.Reason, chat.AppId));
    }
}
