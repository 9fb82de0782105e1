using System.Collections.Concurrent;
using System.IO.Pipes;
using AudioBridge.App.Services;

namespace AudioBridge.Tests;

public sealed class CommandServerTests : IDisposable
{
    /// <summary>
    /// The pipe name is unique per test instance, so parallel tests never reach each other's
    /// servers.
    /// </summary>
    private readonly string _pipeName = $"audiobridge-test-{Guid.NewGuid():N}";
    private readonly ConcurrentQueue<IReadOnlyList<string>> _received = new();
    private readonly CommandServer _server;

    public CommandServerTests()
    {
        _server = new CommandServer(_pipeName, args =>
        {
            _received.Enqueue(args);
            // The reply carries the argument count, so a test can tell how many arguments arrived.
            return $"OK {args.Count}";
        });
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public void SecondStartHandsItsArgumentsToTheRunningInstance()
    {
        // Quotes are stripped, leaving two arguments.
        var reply = SendWhenListening("\"--start\" \"--minimized\"");

        Assert.Equal("OK 2", reply);
        Assert.Equal(new[] { "--start", "--minimized" }, Assert.Single(_received));
    }

    /// <summary>
    /// Runs of whitespace collapse, an empty quoted token is dropped, and an unclosed quote runs to
    /// the end of the line.
    /// </summary>
    [Theory]
    [InlineData("set \"Line In\" 5", "set|Line In|5")]
    [InlineData("  a   b  ", "a|b")]
    [InlineData("\"\" x", "x")]
    [InlineData("open \"C:\\Program Files\\x", "open|C:\\Program Files\\x")]
    public void RequestLineIsSplitOnUnquotedWhitespace(string line, string expected)
    {
        SendWhenListening(line);

        Assert.Equal(expected.Split('|'), Assert.Single(_received));
    }

    [Fact]
    public void ConnectionWithoutALineNeverReachesTheHandler()
    {
        SendWhenListening("first");
        // This client connects and closes without sending a line. It must neither reach the
        // handler nor block the next client.
        using (var silent = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
        {
            silent.Connect(2000);
        }

        Assert.Equal("OK 1", SendWhenListening("second"));
        Assert.Equal(new[] { "first", "second" }, _received.Select(args => Assert.Single(args)));
    }

    [Fact]
    public void SendingWithNoRunningInstanceTimesOut()
    {
        Assert.Throws<TimeoutException>(() => CommandServer.SendCommand($"audiobridge-absent-{Guid.NewGuid():N}", "--start"));
    }

    /// <summary>
    /// The server takes one client at a time and starts listening on a pool thread, so a send is
    /// retried until the pipe is free.
    /// </summary>
    private string SendWhenListening(string command)
    {
        // At most 21 tries. A timeout is retried at once and an I/O error after 50 ms; the last
        // failure propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return CommandServer.SendCommand(_pipeName, command);
            }
            catch (TimeoutException) when (attempt < 20)
            {
            }
            catch (IOException) when (attempt < 20)
            {
                Thread.Sleep(50);
            }
        }
    }
}
