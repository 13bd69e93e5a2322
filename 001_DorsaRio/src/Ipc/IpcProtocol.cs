/*
 * Shared constants: the pipe name the server listens on, and the command strings a client can send
 * in its request.
 */
namespace DorsaRio.Ipc;

public static class IpcProtocol
{
    /// <summary>
    /// The server creates its instances under this name, so clients must connect using the same
    /// string.
    /// </summary>
    public const string PipeName = "DorsaRioSvc";

    public const string GetStatus = "GetStatus";
    public const string VerifyPin = "VerifyPin";
    public const string Disable = "Disable";
    public const string Unlock = "Unlock";
    public const string Resync = "Resync";
    public const string SetAssignment = "SetAssignment";
    public const string GetLog = "GetLog";
    public const string Reset = "Reset";
    public const string Ping = "Ping";
}
