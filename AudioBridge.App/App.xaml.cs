using System.IO;
using System.Windows;
using AudioBridge.App.Services;
using AudioBridge.Core.Services;

namespace AudioBridge.App;

/// <summary>
/// The program's start. One instance runs per user session; a second start hands its arguments to
/// the first through the command pipe and ends. Closing the window only hides it: the tray's
/// "Beenden" ends the program, which is why shutdown is explicit.
/// </summary>
public partial class App : Application
{
    private const string StartArgument = "--start";
    private const string MinimizedArgument = "--minimized";
    private static readonly string InstanceName = $"AudioBridge.{Environment.UserName}";

    private Mutex? _instanceMutex;
    private FileLogger? _logger;
    private BridgeController? _controller;
    private MainWindow? _mainWindow;
    private TrayService? _tray;
    private CommandServer? _commandServer;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _instanceMutex = new Mutex(true, @"Local\" + InstanceName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            HandToRunningInstance(e.Args);
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Shutdown();
            return;
        }

        _logger = new FileLogger();
        DispatcherUnhandledException += (_, args) => ReportUnhandled(args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) => ReportUnhandled(args.ExceptionObject as Exception);
        _logger.Log($"AudioBridge starting (args: {string.Join(' ', e.Args)})");

        _controller = new BridgeController(_logger);
        if (!_controller.TryWarmupEngine(out var warmupError))
        {
            _logger.Log($"Engine warmup failed, continuing: {warmupError}");
        }

        var autostart = new AutostartService(_logger.Log);
        _mainWindow = new MainWindow(_controller, autostart);
        _tray = new TrayService(_controller, _mainWindow, autostart);
        _mainWindow.AttachTray(_tray);
        _commandServer = new CommandServer(InstanceName, HandleCommand, _logger.Log);

        ApplyArguments(e.Args);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _logger?.Log("AudioBridge exiting");
        _commandServer?.Dispose();
        _tray?.Dispose();
        // Stops the bridge and disposes the logger it was given.
        _controller?.Dispose();
        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The arguments are quoted one by one, so the running instance's parser gets them back as
    /// they were given. A failed hand-over only means the first instance is still starting or
    /// ending; this one ends either way.
    /// </summary>
    private static void HandToRunningInstance(IReadOnlyList<string> args)
    {
        try
        {
            CommandServer.SendCommand(InstanceName, string.Join(' ', args.Select(arg => $"\"{arg}\"")));
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Nothing to show: the running instance has its own tray icon.
        }
    }

    /// <summary>
    /// Runs on the command server's thread, so the arguments are queued onto the UI thread and
    /// the reply does not wait for a slow start of the bridge.
    /// </summary>
    private string HandleCommand(IReadOnlyList<string> args)
    {
        _logger?.Log($"Command received: {string.Join(' ', args)}");
        _ = Dispatcher.InvokeAsync(() => ApplyArguments(args));
        return "OK";
    }

    /// <summary>
    /// The command line and the pipe mean the same: --start starts the bridge, and the window
    /// shows unless --minimized asks for the tray only.
    /// </summary>
    private void ApplyArguments(IReadOnlyList<string> args)
    {
        if (_mainWindow is null)
        {
            return;
        }

        if (!args.Contains(MinimizedArgument, StringComparer.OrdinalIgnoreCase))
        {
            _mainWindow.BringToFront();
        }

        if (args.Contains(StartArgument, StringComparer.OrdinalIgnoreCase))
        {
            _mainWindow.StartBridge();
        }
    }

    private void ReportUnhandled(Exception? exception)
    {
        var text = exception?.ToString() ?? "Unknown unhandled exception";
        _logger?.WriteLastError(text);
        _logger?.Log(LogLevel.Error, $"Unhandled exception: {text}");
    }
}
