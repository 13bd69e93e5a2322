namespace DorsaRio.Ipc;

/// <summary>
/// One command to the Guard, read as a single JSON line; the arguments a
/// command does not take stay null.
/// </summary>
public sealed class IpcRequest
{
    /// <summary>
    /// One of the <see cref="IpcProtocol"/> strings.
    /// </summary>
    public string Command { get; set; } = "";
    public string? Pin { get; set; }
    public int Minutes { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceSecret { get; set; }
}
