/*
 * Runs a command channel over a local named pipe that handles one request per connection, plus
 * static client helpers that talk to it. The constructor starts a background loop that accepts one
 * client at a time. For each client it reads one UTF-8 line, splits it into arguments with quote
 * handling, passes them to the supplied handler and writes the handler's string back as one line.
 * Dispose cancels the shared token and waits briefly for the loop. SendCommand waits for that
 * reply line, while TrySendCommandWithoutResponse only writes and reports whether delivery worked.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace AudioBridge.App.Services;

internal sealed class CommandServer : IDisposable
{
    /// <summary>
    /// Shared by the loop and Dispose; cancelling it aborts a pending wait for a client or a
    /// pending read, which ends the loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly string _pipeName;
    private readonly Func<IReadOnlyList<string>, string> _handler;
    private readonly Action<string>? _trace;
    private readonly Task _listenerTask;
    private bool _disposed;

    public CommandServer(string pipeName, Func<IReadOnlyList<string>, string> handler, Action<string>? trace = null)
    {
        _pipeName = pipeName;
        _handler = handler;
        _trace = trace;
        _trace?.Invoke($"CommandServer starting (pipe={_pipeName})");
        _listenerTask = Task.Run(() => ListenAsync(_cts.Token));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _cts.Cancel();

        try
        {
            // Waits at most 500 ms for the loop to stop, so shutdown never blocks on a stuck
            // handler; the token source is disposed either way.
            _ = Task.WhenAny(_listenerTask, Task.Delay(500)).GetAwaiter().GetResult();
        }
        catch (AggregateException)
        {
            // Ignore shutdown-time listener failures.
        }
        finally
        {
            _cts.Dispose();
        }
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // A new instance is created and disposed on each pass, including after continue, so
            // with one instance allowed the name is free before the next is opened.
            using var server = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous);

            try
            {
                _trace?.Invoke($"CommandServer waiting for connection (pipe={_pipeName})");
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                _trace?.Invoke($"CommandServer connected (pipe={_pipeName})");

                using var reader = new StreamReader(server, Encoding.UTF8);
                using var writer = new StreamWriter(server, Encoding.UTF8) { AutoFlush = true };

                _trace?.Invoke("CommandServer reading line");
                var line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                if (line is null)
                {
                    _trace?.Invoke("CommandServer received null line");
                    // A client that closes without sending a line gets no reply; the loop just
                    // opens a new instance.
                    continue;
                }

                _trace?.Invoke($"CommandServer received command: {line}");
                var args = ParseArgs(line);
                // The handler runs on the listener thread, and no other client can connect until
                // it returns and the reply is written.
                var response = _handler(args);
                await writer.WriteLineAsync(response.AsMemory(), token).ConfigureAwait(false);
                _trace?.Invoke($"CommandServer sent response: {response}");
            }
            catch (OperationCanceledException)
            {
                _trace?.Invoke("CommandServer canceled");
                // The token is cancelled only by Dispose, so this is the normal shutdown path.
                break;
            }
            catch (IOException)
            {
                _trace?.Invoke("CommandServer IO exception in listen loop");
                // Ignore broken pipes and keep listening.
            }
            catch (InvalidOperationException)
            {
                _trace?.Invoke("CommandServer invalid operation in listen loop");
                // Ignore malformed IPC input and keep listening.
            }
        }
    }

    public static string SendCommand(string pipeName, string command)
    {
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
        client.Connect(500);

        using var reader = new StreamReader(client, Encoding.UTF8);
        using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };

        writer.WriteLine(command);
        var readTask = reader.ReadLineAsync();
        // The command is written first, then the reply must arrive within 1000 ms or
        // TimeoutException is thrown; a failed Connect within 500 ms also throws TimeoutException.
        if (Task.WhenAny(readTask, Task.Delay(TimeSpan.FromMilliseconds(1000))).GetAwaiter().GetResult() != readTask)
        {
            throw new TimeoutException("Named pipe response timed out.");
        }

        // A server that closes without replying yields an empty string.
        return readTask.GetAwaiter().GetResult() ?? string.Empty;
    }

    public static bool TrySendCommandWithoutResponse(string pipeName, string command, int connectTimeoutMs = 500)
    {
        try
        {
            // Opened write-only because no reply is read; connect timeouts and I/O or state errors
            // become false.
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.None);
            client.Connect(connectTimeoutMs);

            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(command);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            return false;
        }
    }

    private static IReadOnlyList<string> ParseArgs(string command)
    {
        // Splits on unquoted whitespace; double quotes toggle quoting and are dropped. Example:
        // play "My Speakers" 5 gives play, My Speakers, 5. A quoted empty "" adds nothing, and an
        // empty line gives an empty list.
        var args = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var ch in command)
        {
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    args.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(ch);
        }

        if (current.Length > 0)
        {
            args.Add(current.ToString());
        }

        return args.AsReadOnly();
    }
}
