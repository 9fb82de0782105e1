/*
 * Places the app in the Windows notification area with a context menu for starting and stopping
 * audio, muting listeners, toggling autostart, opening the window, the about dialog, resetting and
 * exiting. Menu clicks arrive on the Windows Forms side and are handed to the WPF window's
 * dispatcher, and the start, stop, mute, about and reset entries act only when that window is a
 * MainWindow. The owner pushes state in through SyncRunState and SyncAutostart, and Dispose
 * releases the items and icons.
 */
using System.Drawing;
using System.Windows;
using AudioBridge.App.Utilities;
using AudioBridge.Core.Services;
using Forms = System.Windows.Forms;

namespace AudioBridge.App.Services;

internal sealed class TrayService : IDisposable
{
    private const string AppNameResourceKey = "AppDisplayName";
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly BridgeController _controller;
    private readonly Window _window;
    private readonly FileLogger _logger;
    private readonly AutostartService _autostart;
    /// <summary>
    /// Kept so Dispose can release it; when null, the shared system icon is shown and is never
    /// disposed.
    /// </summary>
    private readonly Icon? _appIcon;
    /// <summary>
    /// Created by BuildMenu; the Sync methods skip them while they are null.
    /// </summary>
    private Forms.ToolStripMenuItem? _startItem;
    private Forms.ToolStripMenuItem? _stopItem;
    private Forms.ToolStripMenuItem? _autostartItem;

    public TrayService(BridgeController controller, Window window, AutostartService autostart)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(autostart);

        _controller = controller;
        _window = window;
        _autostart = autostart;
        _logger = controller.Logger;

        // Falls back to AudioBridge when there is no current WPF application or the resource is
        // missing or not a string.
        var title = Application.Current?.TryFindResource(AppNameResourceKey) as string ?? "AudioBridge";
        _appIcon = AppIconHelper.GetApplicationIcon();

        _notifyIcon = new Forms.NotifyIcon
        {
            Visible = true,
            Icon = _appIcon ?? SystemIcons.Application,
            Text = title,
        };

        BuildMenu();
        // Must follow BuildMenu, since the start and stop items exist only after it.
        SyncRunState(_controller.IsRunning);
    }

    public void ShowBalloon(string title, string text, int timeoutMs = 4000)
    {
        _notifyIcon.ShowBalloonTip(timeoutMs, title, text, Forms.ToolTipIcon.Info);
    }

    public void SyncAutostart(bool enabled)
    {
        if (_autostartItem is not null)
        {
            _autostartItem.Checked = enabled;
        }
    }

    public void SyncRunState(bool isRunning)
    {
        if (_startItem is not null)
        {
            // At any moment exactly one of start and stop is enabled; while running, only stop can
            // be clicked.
            _startItem.Enabled = !isRunning;
        }

        if (_stopItem is not null)
        {
            _stopItem.Enabled = isRunning;
        }
    }

    private void BuildMenu()
    {
        var menu = new Forms.ContextMenuStrip();

        _startItem = new Forms.ToolStripMenuItem("Audio starten", null, (_, _) => QueueMainWindowAction(window => window.StartBridge()));
        _stopItem = new Forms.ToolStripMenuItem("Audio stoppen", null, (_, _) => QueueMainWindowAction(window => window.StopBridge()));

        menu.Items.Add(_startItem);
        menu.Items.Add(_stopItem);
        menu.Items.Add("Zuhörer stumm schalten", null, (_, _) => QueueMainWindowAction(window => window.ToggleMute()));
        menu.Items.Add(new Forms.ToolStripSeparator());
        _autostartItem = new Forms.ToolStripMenuItem("AudioBridge automatisch starten")
        {
            Checked = _autostart.IsEnabled(),
        };
        _autostartItem.Click += (_, _) => ToggleAutostart();
        menu.Items.Add(_autostartItem);
        // Unlike the double-click handler, this path also puts a window that is not a MainWindow
        // back in the taskbar.
        menu.Items.Add("AudioBridge öffnen", null, (_, _) =>
        {
            QueueWindowAction(() =>
            {
                if (_window is MainWindow mainWindow)
                {
                    mainWindow.BringToFront();
                }
                else
                {
                    _window.Show();
                    _window.WindowState = WindowState.Normal;
                    _window.ShowInTaskbar = true;
                }
            });
        });
        menu.Items.Add("Über AudioBridge", null, (_, _) => QueueMainWindowAction(window => window.ShowAboutDialog()));
        menu.Items.Add("Zurücksetzen", null, (_, _) => QueueMainWindowAction(window => window.PromptReset()));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            // Queued to the window's dispatcher so the shutdown is requested on the UI thread.
            QueueWindowAction(() =>
            {
                _logger.Log("Exit via tray");
                Application.Current.Shutdown();
            });
        });

        _notifyIcon.ContextMenuStrip = menu;
        _notifyIcon.DoubleClick += (_, _) =>
        {
            QueueWindowAction(() =>
            {
                if (_window is MainWindow mainWindow)
                {
                    mainWindow.BringToFront();
                }
                else
                {
                    _window.Show();
                    _window.WindowState = WindowState.Normal;
                }
            });
        };
    }

    private void ToggleAutostart()
    {
        // Flips the stored state; a failure is only logged.
        try
        {
            if (_autostart.IsEnabled())
            {
                _autostart.Disable();
            }
            else
            {
                _autostart.Enable();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            _logger.Log("Autostart toggle failed: " + ex.Message);
        }

        // Read again after the attempt, so the tray check mark and the main window checkbox both
        // show what actually took effect, even after a failure.
        var enabled = _autostart.IsEnabled();
        SyncAutostart(enabled);
        QueueMainWindowAction(mainWindow => mainWindow.SyncAutostartCheckbox(enabled));
    }

    private void QueueMainWindowAction(Action<MainWindow> action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // For any other window type the action is dropped without notice.
        if (_window is not MainWindow mainWindow)
        {
            return;
        }

        QueueWindowAction(() => action(mainWindow));
    }

    private void QueueWindowAction(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // On the UI thread the action runs at once; from other threads it is queued with
        // BeginInvoke and this method returns without waiting.
        if (_window.Dispatcher.CheckAccess())
        {
            action();
            return;
        }

        _ = _window.Dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        _startItem?.Dispose();
        _stopItem?.Dispose();
        _autostartItem?.Dispose();
        // Hidden before disposal so the icon leaves the notification area.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _appIcon?.Dispose();
    }
}
