/*
 * Serves a local named pipe. The accept loop creates a secured instance, waits for a client, hands
 * the connected stream to a background task, and loops to create the next instance. Each
 * connection carries exactly one newline-ended JSON request and gets one JSON response line from
 * the injected handler. The pipe is then drained and closed. The handler and log delegates are the
 * only shared state, and overlapping connection tasks may invoke them concurrently.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorsaRio.Ipc;

public sealed class IpcServer
{
    /// <summary>
    /// Every deserialized request goes through this delegate, and any exception it throws becomes a
    /// generic failure response.
    /// </summary>
    private readonly Func<IpcRequest, Task<IpcResponse>> _handler;
    private readonly Action<string>? _log;

    public IpcServer(Func<IpcRequest, Task<IpcResponse>> handler, Action<string>? log = null)
    {
        _handler = handler;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                server = CreateSecuredServer();
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[IPC] Failed to create pipe: {ex.Message}");
                // The one-second pause stops a tight retry loop while creation keeps failing;
                // cancellation during this delay throws out of RunAsync.
                await Task.Delay(1000, ct).ConfigureAwait(false);
                continue;
            }

            try
            {
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                server.Dispose();
                break;
            }
            catch (Exception ex)
            {
                _log?.Invoke($"[IPC] WaitForConnection error: {ex.Message}");
                server.Dispose();
                continue;
            }

            // Ownership of the stream passes to the task, which disposes it, so the loop never
            // touches it again; the token only stops a task that has not started yet.
            _ = Task.Run(() => HandleConnectionAsync(server), ct);
        }
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream server)
    {
        try
        {
            using (server)
            {
                // leaveOpen keeps the pipe's lifetime tied to the using block rather than to the
                // reader.
                var reader = new StreamReader(server, Encoding.UTF8, false, bufferSize: 1024, leaveOpen: true);
                // UTF8Encoding(false) writes no byte-order mark, so the line begins with the JSON
                // itself; AutoFlush sends each write to the pipe at once.
                var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };

                // A null line means the client closed before sending a full line, so nothing is
                // written back.
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line is null) return;

                IpcResponse response;
                try
                {
                    // A literal JSON null gives a default request rather than a null one, while
                    // malformed JSON throws into the catch below.
                    var request = JsonSerializer.Deserialize<IpcRequest>(line) ?? new IpcRequest();
                    response = await _handler(request).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log?.Invoke($"[IPC] Handler error: {ex.Message}");
                    // Exception details go only to the log; the client receives this fixed text.
                    response = IpcResponse.Fail("internal error");
                }

                await writer.WriteLineAsync(JsonSerializer.Serialize(response)).ConfigureAwait(false);

                // Waits until the client has read the response before disposal closes the pipe;
                // errors here are ignored because the client may already be gone.
                try { server.WaitForPipeDrain(); }
                catch { }
                // `using (server)` disposes server here, which shuts the pipe and unblocks the client reader
            }
        }
        catch (Exception ex)
        {
            // Catches I/O failures such as a broken pipe, so that one bad client cannot fault the
            // background task.
            _log?.Invoke($"[IPC] Connection error: {ex.Message}");
        }
    }

    /// <summary>
    /// Authenticated users may read and write but neither create instances nor change permissions;
    /// SYSTEM and administrators get full control.
    /// </summary>
    private static NamedPipeServerStream CreateSecuredServer()
    {
        var pipeSecurity = new PipeSecurity();

        var authenticated = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(
            authenticated,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));

        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));

        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        pipeSecurity.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, AccessControlType.Allow));

        // MaxAllowedServerInstances lets the listening instance coexist with those still serving
        // clients; byte mode means messages are framed only by newlines.
        return NamedPipeServerStreamAcl.Create(
            IpcProtocol.PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0, 0,
            pipeSecurity
        );
    }
}
