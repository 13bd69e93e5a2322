namespace DorsaRio;

public static class AppSettings
{
    /// <summary>
    /// Resolved next to the running executable, not in a per-user folder.
    /// </summary>
    public static string DisableFlagPath =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.lock");
}
