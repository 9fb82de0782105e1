/*
 * Wraps another transport and mirrors its traffic into a JSON log file: incoming device events are
 * logged as "in" through a subscription made in the constructor, and outgoing actions are logged
 * as "out" before they are forwarded. Start resolves the log path against the assembly location
 * and deletes any old file, then starts the inner transport. Fatal errors from the inner transport
 * are re-raised as this wrapper's own. Dispose unsubscribes, detaches the handler and disposes the
 * inner transport.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Comm;
using Fenlario.NET.Sdk.Core;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.Logging.Converters;
using Fenlario.NET.Sdk.ToolsAndHelpers;

namespace Fenlario.NET.Sdk.Logging;

internal sealed class LoggingTransport : ITransport
{
    public event EventHandler? FatalError;

    /// <summary>
    /// Static, so appends from every instance to the log file are serialized.
    /// </summary>
    private static readonly object FileLock = new object();
    private readonly ITransport transport;
    private readonly ILogger logger;
    private string logPath;
    private readonly IFileSystem fileSystem;
    private readonly IDisposable subscription;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = {
            new LiteralArrayConverter(),
            new JsonStringEnumConverter()
        }
    };

    public LoggingTransport(string logPath, ITransport transport, ILogger logger, IFileSystem fileSystem)
    {
        this.logPath = logPath;
        this.transport = transport;
        this.logger = logger;
        this.fileSystem = fileSystem;
        // Incoming events are logged from the moment of construction, before Start is called.
        subscription = transport.DeviceConnectorEvents.Subscribe(m => TryWriteLog("in", m));
        transport.FatalError += Transport_FatalError;
    }

    private void Transport_FatalError(object? sender, EventArgs e)
    {
        // Re-raised with this wrapper as the sender, so listeners see the object they hold.
        FatalError?.Invoke(this, EventArgs.Empty);
    }

    public IObservable<EventBase> DeviceConnectorEvents => transport.DeviceConnectorEvents;

    public Task Start()
    {
        // The log path is settled and the old file removed before the inner transport starts.
        ConfigureLogging();
        return transport.Start();
    }

    private void ConfigureLogging()
    {
        // A null or blank path falls back to transport.log, so after Start the path is never null.
        if (string.IsNullOrWhiteSpace(logPath))
        {
            logPath = "transport.log";
        }

        logPath = fileSystem.GetPathRelativeToAssembly(logPath);

        // Each Start discards the previous file, so a log holds a single session.
        fileSystem.DeleteIfExists(logPath);
        fileSystem.CreateDirectory(logPath);
        logger.Write($"Transport logs will be written to {logPath}", LogLevel.Debug);
    }

    public void WriteAction(ActionBase action)
    {
        // Logged before forwarding, so the action shows up in the log even if the inner write
        // throws.
        TryWriteLog("out", action);
        transport.WriteAction(action);
    }

    private void TryWriteLog(string direction, object message)
    {
        // Starts empty so the error report below can show whatever JSON was built before a
        // failure.
        var json = string.Empty;
        try
        {
            // Logging is skipped only while the path is null, which can hold only before Start.
            if (!DoLog)
            {
                return;
            }

            // Each record carries the direction, the message itself and a local timestamp with
            // milliseconds.
            var toLog = new
            {
                direction,
                message,
                timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
            };
            json = JsonSerializer.Serialize(toLog, JsonOptions);
            json += Environment.NewLine;
            lock (FileLock)
            {
                fileSystem.AppendAllText(logPath, json);
            }
        }
        catch (Exception e)
        {
            // Logging failures never propagate; they are reported to the logger at Error with the
            // JSON and the exception.
            var sb = new StringBuilder();
            sb.AppendLine("Failed to write transport log:");
            sb.AppendLine(json);
            sb.AppendLine(e.ToString());
            logger.Write(sb.ToString(), LogLevel.Error);
        }
    }

    public void Dispose()
    {
        // The subscription and the handler are removed before the inner transport is disposed.
        subscription.Dispose();
        transport.FatalError -= Transport_FatalError;
        transport.Dispose();
    }

    private bool DoLog => logPath != null;
}
