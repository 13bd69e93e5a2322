using DorsaRio;
using DorsaRio.Ipc;

// The Guard's start: its saved state, the IPC server beside the Guard's own
// loop, until Ctrl+C or until an update's installer has started.
var guard = new Guard(Guard.Load(AppSettings.StatePath));

// session.lock disarms the Guard for one run only: an installer wrote it
// before it restarted the Guard.
File.Delete(AppSettings.DisableFlagPath);

Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    guard.Stop();
};

try
{
    await Task.WhenAll(new IpcServer(guard.HandleAsync, guard.Log).RunAsync(guard.Stopping), guard.RunAsync());
}
catch (OperationCanceledException)
{
}
