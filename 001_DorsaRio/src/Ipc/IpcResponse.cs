namespace DorsaRio.Ipc;

/// <summary>
/// The Guard's answer to one <see cref="IpcRequest"/>, written as a single JSON line.
/// </summary>
public sealed class IpcResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Set by GetStatus only.
    /// </summary>
    public StatusDto? Status { get; set; }

    /// <summary>
    /// Set by GetLog only.
    /// </summary>
    public List<string>? Log { get; set; }

    public static IpcResponse Ok() => new() { Success = true };

    public static IpcResponse Fail(string error) => new() { Success = false, Error = error };
}
