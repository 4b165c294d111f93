/*
 * Decides which launch owns the app and carries the arguments of later launches to it. The
 * constructor tries to create a named mutex keyed by user name; the launch that creates it is
 * first and calls Listen, and the others call Forward, which writes to a named pipe keyed the same
 * way. The arguments travel as a single line joined with the \x1F character, and the listener
 * splits them again and posts them to the WPF dispatcher. Dispose stops the listener and gives up
 * the mutex.
 */
using System.IO.Pipes;

namespace ZalriRa;

/// <summary>
/// One running copy. The second launch always means "bring it up" (the shortcut was clicked, the
/// key was pressed from Explorer), and on Windows three copies of a hotkey handler would mean it
/// fires three times.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private const string MutexName = "ZalriRa.App.SingleInstance";
    private const string PipeName = "ZalriRa.App.Pipe";

    private readonly Mutex _mutex; // holding it is the claim to be the one

    public bool IsFirst { get; }

    private readonly CancellationTokenSource _stop = new();

    public SingleInstance()
    {
        // The user name in the mutex name keeps copies running under different accounts apart.
        // With initiallyOwned set, the mutex is held only when createdNew is true.
        _mutex = new Mutex(initiallyOwned: true, $"{MutexName}.{Environment.UserName}", out var createdNew);
        IsFirst = createdNew;
    }

    /// <summary>Send our arguments to the instance that is running. True if it was reachable.</summary>
    public static bool Forward(string[] args)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", $"{PipeName}.{Environment.UserName}", PipeDirection.Out);
            client.Connect(timeout: 1500);
            using var writer = new StreamWriter(client);
            // A bare launch sends "--open" so the handler still gets an argument. The \x1F
            // separator keeps arguments that contain spaces whole, and everything goes out on one
            // line.
            writer.WriteLine(args.Length == 0 ? "--open" : string.Join('\x1F', args));
            writer.Flush();
            return true;
        }
        catch { return false; } // nobody is listening: the instance is on its way down
    }

    /// <summary>Listen for later launches and hand them to <paramref name="received"/> on the UI thread.</summary>
    public void Listen(Action<string[]> received)
    {
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // One server instance at a time: each connection is read, the stream is
                    // disposed, and the loop creates a fresh server for the next launch.
                    await using var server = new NamedPipeServerStream($"{PipeName}.{Environment.UserName}", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(_stop.Token);
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync() ?? "";
                    // An empty line yields an empty array, not an array holding one empty string.
                    var args = line.Split('\x1F', StringSplitOptions.RemoveEmptyEntries);
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(() => received(args));
                }
                catch (OperationCanceledException) { break; }
                catch { await Task.Delay(200); } // one bad client shouldn't end the listener
            }
        });
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _mutex.ReleaseMutex(); } catch { } // only release if owned; a double Dispose must not throw
        _mutex.Dispose();
    }
}
