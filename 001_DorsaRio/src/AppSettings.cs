namespace DorsaRio;

public static class AppSettings
{
    /// <summary>
    /// Resolved next to the running executable, not in a per-user folder.
    /// </summary>
    public static string DisableFlagPath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.lock");

    /// <summary>
    /// The Guard's saved state, next to the executable like the flag above.
    /// </summary>
    public static string StatePath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json");

    /// <summary>
    /// The parents' portal's base address. It comes from the environment
    /// because the code names no remote address of its own.
    /// </summary>
    public static string PortalUrl =>
        Environment.GetEnvironmentVariable("DORSARIO_PORTAL_URL") ?? "";
}
