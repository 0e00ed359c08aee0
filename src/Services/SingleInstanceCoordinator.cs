using System.IO.Pipes;

namespace FreeAutoClicker.App.Services;

/// <summary>
/// Keeps one running copy per product id: a named mutex marks the primary process, and a named
/// pipe carries a later copy's request to bring the primary's window forward.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stopListening = new();
    private Task? _listener;

    public SingleInstanceCoordinator(string productId)
    {
        _mutex = new Mutex(true, productId + ".Instance", out var createdNew);
        IsPrimary = createdNew;
        _pipeName = productId + ".Activation";
    }

    public bool IsPrimary { get; }

    /// <summary>
    /// Sends one activation message; false when no primary accepts it within two seconds.
    /// </summary>
    public bool SignalPrimary()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            client.Connect(2000);
            client.WriteByte(1);
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Serves the pipe on a background task, one connection at a time, and calls onActivation
    /// once per message until Dispose.
    /// </summary>
    public void StartListening(Action onActivation)
    {
        var token = _stopListening.Token;
        // The pipe exists when this returns, so a signal sent right after is not refused while
        // the background task waits for a thread.
        var server = CreateServer();
        _listener = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    // The next instance listens before this one closes, so a client that arrives
                    // in between is not dropped.
                    using var connected = server;
                    server = CreateServer();
                    try
                    {
                        var message = new byte[1];
                        if (await connected.ReadAsync(message, token).ConfigureAwait(false) == 1)
                        {
                            onActivation();
                        }
                    }
                    catch (IOException)
                    {
                        // A client that left before its message was read; serve the next one.
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                server.Dispose();
            }
        });
    }

    private NamedPipeServerStream CreateServer() => new(
        _pipeName,
        PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);

    public void Dispose()
    {
        _stopListening.Cancel();
        _listener?.Wait(TimeSpan.FromSeconds(2));
        _stopListening.Dispose();
        if (IsPrimary)
        {
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
