using System.Text.Json;

namespace DorsaRio;

/// <summary>
/// A limit applied to a bounded set of applications. Unlike
/// <see cref="UsageBudgetRule"/> it does not count the whole day: only time
/// spent in the named applications counts against it, and every other
/// application keeps working.
/// </summary>
public class AppLimitRule
{
    /// <summary>
    /// The owning rule's identity, so an active limit can be named in the status
    /// read-back exactly like a budget rule can.
    /// </summary>
    public string RuleId { get; set; } = "";

    public AppLimitMode Mode { get; set; }

    /// <summary>
    /// AppIds the limit covers. Never empty once parsed: an unmentioned
    /// application is unrestricted by construction, not by table.
    /// </summary>
    public HashSet<string> Apps { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Budget, in minutes, for a Daily limit. Zero under Daily refuses
    /// the application outright, exactly as a zero UsageBudgetRule limit does.
    /// Ignored under Block.
    /// </summary>
    public int Minutes { get; set; }

    /// <summary>
    /// Parses one instruction rule, or null when it is not a valid app limit.
    /// A malformed rule imposes nothing rather than a default minutes
    /// value, which would let a rule quietly block an application from
    /// the absent <c>minutes</c>.
    /// </summary>
    public static AppLimitRule? Parse(InstructionRule? rule)
    {
        // The type check is exact and case-sensitive; any other rule type is not an app limit.
        if (rule == null || rule.Type != "app_limit") return null;
        if (string.IsNullOrWhiteSpace(rule.Value)) return null;

        try
        {
            using var doc = JsonDocument.Parse(rule.Value);
            JsonElement root = doc.RootElement;

            if (!root.TryGetProperty("apps", out var appsEl) ||
                appsEl.ValueKind != JsonValueKind.Array) return null;

            var apps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in appsEl.EnumerateArray())
            {
                string? id = element.GetString();
                // Non-string elements make GetString throw, which the catch turns into a null
                // rule; blank ids are skipped.
                if (!string.IsNullOrWhiteSpace(id)) apps.Add(id);
            }
            // A limit naming no applications would restrict nothing, so it is rejected rather than
            // kept.
            if (apps.Count == 0) return null;

            string? mode = root.TryGetProperty("mode", out var modeEl)
                ? modeEl.GetString() : null;

            switch (mode)
            {
                case "block":
                    return new AppLimitRule { RuleId = rule.Id, Mode = AppLimitMode.Block, Apps = apps };

                case "daily":
                    // A daily limit without minutes is refused rather than defaulted, so an absent
                    // value can never block an app.
                    if (!root.TryGetProperty("minutes", out var minEl)) return null;
                    if (minEl.ValueKind != JsonValueKind.Number) return null;
                    // Fractional, out-of-range or negative minutes reject the rule; 0 is kept and
                    // means refuse outright.
                    if (!minEl.TryGetInt32(out int minutes) || minutes < 0) return null;
                    return new AppLimitRule
                    {
                        RuleId = rule.Id,
                        Mode = AppLimitMode.Daily,
                        Apps = apps,
                        Minutes = minutes,
                    };

                // Mode is matched case-sensitively; "Block" or a missing mode yields no rule.
                default:
                    return null;
            }
        }
        catch
        {
            // The value is a JSON STRING the parent wrote; a malformed
            // one is discarded rather than allowed to take the Guard tick down.
            return null;
        }
    }
}
