/*
 * Tests for AppUsageTracker. Tick adds minutes per app and day, MinutesForDay and Snapshot read
 * them back, and Prune drops days older than a week.
 */
namespace DorsaRio.Tests;

public class AppUsageTrackerTests
{
    static readonly DateTime Now = new(2026, 12, 16, 10, 0, 0);

    [Fact]
    public void Counts_reports_and_prunes_the_minutes_of_the_last_seven_days()
    {
        var state = new DorsaRioState();
        // These ticks add 1+2=3 minutes for today. The null app and the negative tick add nothing.
        AppUsageTracker.Tick(state, "win:game.exe", Now, 1);
        AppUsageTracker.Tick(state, "win:game.exe", Now, 2);
        AppUsageTracker.Tick(state, null, Now, 5);
        AppUsageTracker.Tick(state, "win:game.exe", Now, -3);
        // Eight days back is outside the kept week, while seven days back is still inside it.
        AppUsageTracker.Tick(state, "win:game.exe", Now.AddDays(-8), 4);
        AppUsageTracker.Tick(state, "win:old.exe", Now.AddDays(-8), 4);
        AppUsageTracker.Tick(state, "win:edge.exe", Now.AddDays(-7), 1);

        var today = AppUsageTracker.MinutesForDay(state, Now);
        // Today's map has only the game, and the uppercase lookup shows its keys ignore case.
        Assert.Equal((1, 3), (today.Count, today["WIN:GAME.EXE"]));
        Assert.Equal(
            new[] { "win:edge.exe 2026-12-09 1", "win:game.exe 2026-12-16 3" },
            AppUsageTracker.Snapshot(state, Now, 10).Select(r => $"{r.AppId} {r.Date} {r.Minutes}").Order());
        // The last argument caps the number of rows Snapshot returns.
        Assert.Single(AppUsageTracker.Snapshot(state, Now, 1));

        AppUsageTracker.Prune(state, Now);
        // Pruning removes old.exe entirely, because its only day was too old.
        Assert.Equal(new[] { "win:edge.exe", "win:game.exe" }, state.AppUsageMinutes!.Keys.Order());
        Assert.Equal(new[] { "2026-12-16" }, state.AppUsageMinutes["win:game.exe"].Keys);
    }
}
