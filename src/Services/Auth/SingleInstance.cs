using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Tormetec.App.Services.Auth;

/// <summary>
/// Ensures only one Tormetec.App instance runs per user, and forwards auth URIs from a
/// secondary launch (tormetec://callback?...) to the already-running primary via a named pipe.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session, so each signed-in user gets
    /// their own primary instance; the pipe name carries the session id for the same scope.
    /// </summary>
    private const string MutexName = "Local\\Tormetec.SingleInstance";
    private static readonly string PipeName = $"Tormetec.UrlPipe.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";

    private readonly Mutex _mutex;
    private readonly bool _isFirst;
    private CancellationTokenSource? _cts;
    private Task? _serverTask;

    public bool IsFirst => _isFirst;

    public event Action<string>? UrlReceived;

    public SingleInstance()
    {
        // initiallyOwned makes the first creator hold the mutex until Dispose; createdNew tells it
        // apart from later launches that only open the existing one.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out _isFirst);
    }

    /// <summary>Start the pipe server if this is the first instance.</summary>
    public void StartPipeServer()
    {
        if (!_isFirst) return;
        _cts = new CancellationTokenSource();
        // The loop runs on a pool thread, so UrlReceived subscribers are called off the UI thread
        // and must marshal themselves.
        _serverTask = Task.Run(() => RunServerLoopAsync(_cts.Token));
    }

    /// <summary>If this is a secondary instance, send url to primary and return true.</summary>
    public bool TryForwardToPrimary(string url)
    {
        if (_isFirst) return false;
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most two seconds; if the primary has no server listening, this throws and
            // the caller sees false.
            client.Connect(timeout: 2000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            // AutoFlush sends the line before disposal closes the pipe; the server reads exactly
            // one line per connection.
            writer.WriteLine(url);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task RunServerLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh single-instance server per connection; while one client is being
                // handled, a second client waits or times out.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                using var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                // Empty or missing lines, such as from a client that connected and closed, are
                // ignored rather than raised.
                if (!string.IsNullOrEmpty(line))
                    UrlReceived?.Invoke(line!);
            }
            catch (OperationCanceledException) { break; }
            catch { /* swallow, loop continues */ }
        }
    }

    public void Dispose()
    {
        try { _cts?.Cancel(); } catch { }
        // Bounded wait so shutdown never hangs on the server loop.
        try { _serverTask?.Wait(500); } catch { }
        if (_isFirst)
        {
            // ReleaseMutex only succeeds on the thread that acquired it, so a call from another
            // thread throws and is swallowed here.
            try { _mutex.ReleaseMutex(); } catch { }
        }
        _mutex.Dispose();
    }
}
