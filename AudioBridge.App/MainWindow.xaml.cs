using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using AudioBridge.App.Services;
using AudioBridge.Core.Models;
using AudioBridge.Core.Services;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace AudioBridge.App;

/// <summary>
/// Shows and drives what BridgeController offers. Controller events come from audio and COM
/// threads, so each is queued onto this window's dispatcher before it touches the UI.
/// </summary>
internal sealed partial class MainWindow : Window
{
    private const string SettingsFileFilter = "AudioBridge-Einstellungen (*.json)|*.json";
    private readonly BridgeController _controller;
    private readonly AutostartService _autostart;
    private TrayService? _tray;
    /// <summary>
    /// Set while the controls are filled from code, so their change handlers don't act.
    /// </summary>
    private bool _updatingControls;
    private AudioDeviceInfo? _primary;
    private AudioDeviceInfo? _secondary;
    /// <summary>
    /// The pair the running bridge was started with; a listener that goes inactive or a new
    /// Windows default is judged against it.
    /// </summary>
    private string? _runningPrimaryId;
    private string? _runningSecondaryId;

    public MainWindow(BridgeController controller, AutostartService autostart)
    {
        _controller = controller;
        _autostart = autostart;
        InitializeComponent();

        _controller.StatusChanged += (_, _) => Dispatcher.InvokeAsync(ShowRunState);
        _controller.DevicesChanged += (_, _) => Dispatcher.InvokeAsync(OnDevicesChanged);
        _controller.DefaultDeviceChanged += (_, args) => Dispatcher.InvokeAsync(() => OnDefaultDeviceChanged(args));

        LoadSettings();
        RefreshDevices();
        ShowRunState();
    }

    /// <summary>
    /// The tray is made after the window it drives, so it is handed in afterwards.
    /// </summary>
    public void AttachTray(TrayService tray)
    {
        _tray = tray;
        _tray.SyncRunState(_controller.IsRunning);
    }

    public void StartBridge()
    {
        PersistAudioSettings();
        var config = _controller.Configuration;
        var (primary, secondary) = _controller.MatchDevices(config);
        if (primary is null || secondary is null)
        {
            ShowError("Audio konnte nicht gestartet werden: Sprecher- und Zuhörer-Headset müssen verbunden sein.");
            return;
        }

        try
        {
            _controller.Start(primary, secondary, config);
            _runningPrimaryId = primary.EndpointId;
            _runningSecondaryId = secondary.EndpointId;
            MessageText.Text = string.Empty;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or COMException or IOException or UnauthorizedAccessException)
        {
            _controller.Logger.Log($"Start from window failed: {ex.Message}");
            ShowError("Audio konnte nicht gestartet werden: " + ex.Message);
        }

        RefreshDevices();
        ShowRunState();
    }

    public void StopBridge()
    {
        _controller.Stop();
        PersistAudioSettings();
        // Clears the running pair too, since the controller now reports stopped.
        ShowRunState();
    }

    public void ToggleMute()
    {
        if (_secondary is null ||
            !_controller.TryGetMuteState(_secondary, out var isMuted) ||
            !_controller.TrySetMuteState(_secondary, !isMuted))
        {
            ShowError("Die Stummschaltung des Zuhörer-Headsets konnte nicht geändert werden.");
            return;
        }

        ShowMuteState(!isMuted);
    }

    public void BringToFront()
    {
        Show();
        WindowState = WindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }

    public void SyncAutostartCheckbox(bool enabled)
    {
        _updatingControls = true;
        AutostartCheck.IsChecked = enabled;
        _updatingControls = false;
    }

    public void ShowAboutDialog()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unbekannt";
        var license = LicenseService.LoadLicense();
        var licenseText = license.IsValid && LicenseService.GetLicenseInfo(license) is { } info
            ? $"Lizenziert für {info.LicensedTo} ({info.Seats} Plätze), gültig bis {info.ValidUntil:dd.MM.yyyy}"
            : $"Keine gültige Lizenz: {license.Message}";
        var text = $"AudioBridge {version}{Environment.NewLine}{Environment.NewLine}" +
            $"Einstellungen: {_controller.ConfigPath}{Environment.NewLine}" +
            $"Protokolle: {_controller.Logger.DirectoryPath}{Environment.NewLine}{Environment.NewLine}" +
            $"{licenseText}{Environment.NewLine}{Environment.NewLine}Lizenzdatei installieren?";
        if (MessageBox.Show(this, text, "Über AudioBridge", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
        {
            return;
        }

        // No owner: the tray can ask for this while the window has never been shown.
        var dialog = new OpenFileDialog { Filter = "Lizenzdatei (*.json)|*.json", Title = "Lizenzdatei installieren" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var installedPath = LicenseService.PersistLicense(dialog.FileName);
            MessageBox.Show(this, $"Lizenz installiert: {installedPath}", "Über AudioBridge", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            ShowError("Lizenz nicht installiert: " + ex.Message);
        }
    }

    /// <summary>
    /// The saved speaker is the device the bridge last started with or the assistant chose; its
    /// microphone is found by the controller.
    /// </summary>
    public void PromptReset()
    {
        if (MessageBox.Show(this,
                "Audio stoppen und die Windows-Standardgeräte auf das gespeicherte Sprecher-Headset und sein Mikrofon zurücksetzen?",
                "Zurücksetzen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        StopBridge();
        var savedSpeaker = _controller.Configuration.Primary?.EndpointId;
        if (string.IsNullOrWhiteSpace(savedSpeaker))
        {
            ShowError("Es ist kein Sprecher-Headset gespeichert.");
            return;
        }

        var restored = _controller.TryRestoreDefaultDevices(savedSpeaker, null, out var error);
        if (!restored)
        {
            ShowError("Zurücksetzen fehlgeschlagen: " + error);
        }
        else if (error is not null)
        {
            MessageBox.Show(this, "Teilweise zurückgesetzt: " + error, "Zurücksetzen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            MessageText.Text = "Windows-Standardgeräte wurden zurückgesetzt.";
        }

        RefreshDevices();
    }

    /// <summary>
    /// Closing only hides to the tray; the tray's "Beenden" ends the program, and Windows ignores
    /// the cancel while the application shuts down.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        PersistAudioSettings();
        e.Cancel = true;
        Hide();
        ShowInTaskbar = false;
        base.OnClosing(e);
    }

    private void LoadSettings()
    {
        var config = _controller.Configuration;
        _updatingControls = true;
        PrimaryLabelBox.Text = config.PrimaryLabel ?? string.Empty;
        SecondaryLabelBox.Text = config.SecondaryLabel ?? string.Empty;
        SecondaryVolumeSlider.Value = config.SecondaryVolumePercent;
        MicMonitorCheck.IsChecked = config.MicMonitorEnabled;
        MicVolumeSlider.Value = config.MicMonitorVolumePercent;
        BiDirectionalCheck.IsChecked = config.Mode == BridgeMode.BiDirectional;
        AutostartCheck.IsChecked = _autostart.IsEnabled();
        _updatingControls = false;
    }

    /// <summary>
    /// The speaker list holds every render device with the Windows default selected; the listener
    /// list leaves the default out, as MatchDevices does.
    /// </summary>
    private void RefreshDevices()
    {
        var devices = _controller.GetRenderDevices();
        (_primary, _secondary) = _controller.MatchDevices(_controller.Configuration, devices);

        _updatingControls = true;
        FillDeviceList(PrimaryCombo, devices, _primary);
        FillDeviceList(SecondaryCombo, devices.Where(device => !SameEndpoint(device, _primary)), _secondary);
        _updatingControls = false;

        if (_secondary is not null && _controller.TryGetMuteState(_secondary, out var isMuted))
        {
            ShowMuteState(isMuted);
        }
    }

    private static void FillDeviceList(ComboBox list, IEnumerable<AudioDeviceInfo> devices, AudioDeviceInfo? selected)
    {
        list.Items.Clear();
        foreach (var device in devices)
        {
            var item = new ComboBoxItem { Content = DeviceDisplayNameHelper.GetDisplayName(device), Tag = device };
            list.Items.Add(item);
            if (SameEndpoint(device, selected))
            {
                list.SelectedItem = item;
            }
        }
    }

    private void OnDevicesChanged()
    {
        RefreshDevices();
        if (_controller.IsRunning && _runningSecondaryId is not null && !_controller.IsDeviceActive(_runningSecondaryId))
        {
            _controller.Logger.Log("Listener device no longer active, stopping bridge");
            StopBridge();
            ShowError("Das Zuhörer-Headset ist nicht mehr verbunden. Audio wurde gestoppt.");
        }
    }

    /// <summary>
    /// The speaker is always the Windows default, so a running bridge restarts on the new one.
    /// Render defaults are judged by the multimedia role, as DeviceService does.
    /// </summary>
    private void OnDefaultDeviceChanged(DefaultDeviceChangedEventArgs args)
    {
        if (args.Flow != DataFlow.Render || args.Role != Role.Multimedia || !_controller.IsRunning ||
            string.Equals(args.DeviceId, _runningPrimaryId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _controller.Logger.Log($"Default render device changed to {args.DeviceId}, restarting bridge");
        StartBridge();
    }

    /// <summary>
    /// Reads the state from the controller rather than the event, because queued events can
    /// arrive after a later start or stop.
    /// </summary>
    private void ShowRunState()
    {
        var isRunning = _controller.IsRunning;
        if (!isRunning)
        {
            _runningPrimaryId = null;
            _runningSecondaryId = null;
        }

        StartButton.IsEnabled = !isRunning;
        StopButton.IsEnabled = isRunning;
        _tray?.SyncRunState(isRunning);
        var format = _controller.CurrentFormat;
        StatusText.Text = isRunning && format is not null
            ? $"Läuft ({format.SampleRate} Hz, {format.Channels} Kanäle)"
            : isRunning ? "Läuft" : "Gestoppt";
    }

    private void ShowMuteState(bool isMuted)
    {
        MuteButton.Content = isMuted ? "Stummschaltung aufheben" : "Zuhörer stumm schalten";
    }

    /// <summary>
    /// Shown in the window and, since the bridge may have been started from the tray with the
    /// window hidden, as a tray message too.
    /// </summary>
    private void ShowError(string message)
    {
        MessageText.Text = message;
        _tray?.ShowBalloon("AudioBridge", message);
    }

    private void PersistAudioSettings()
    {
        _controller.PersistAudioSettings(MicMonitorCheck.IsChecked == true, (int)MicVolumeSlider.Value, (int)SecondaryVolumeSlider.Value);
    }

    private static bool SameEndpoint(AudioDeviceInfo device, AudioDeviceInfo? other) =>
        string.Equals(device.EndpointId, other?.EndpointId, StringComparison.OrdinalIgnoreCase);

    private static AudioDeviceIdentifier ToIdentifier(AudioDeviceInfo device) => new()
    {
        EndpointId = device.EndpointId,
        ContainerId = device.ContainerId,
        InstanceId = device.InstanceId,
        FriendlyName = device.FriendlyName,
        VendorId = device.VendorId,
        ProductId = device.ProductId
    };

    private void PrimaryCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingControls || PrimaryCombo.SelectedItem is not ComboBoxItem { Tag: AudioDeviceInfo device } || SameEndpoint(device, _primary))
        {
            return;
        }

        // A running bridge follows through DefaultDeviceChanged once Windows has switched.
        if (!_controller.TrySetDefaultRenderDevice(device.EndpointId, out var error))
        {
            ShowError("Sprecher-Headset konnte nicht als Standardgerät gesetzt werden: " + error);
        }

        RefreshDevices();
    }

    private void SecondaryCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingControls || SecondaryCombo.SelectedItem is not ComboBoxItem { Tag: AudioDeviceInfo device } || SameEndpoint(device, _secondary))
        {
            return;
        }

        _controller.SetPreferredDevice(ToIdentifier(device), primary: false);
        _secondary = device;
        if (_controller.IsRunning)
        {
            StartBridge();
        }
    }

    private void LabelBox_OnLostFocus(object sender, RoutedEventArgs e)
    {
        _controller.UpdateLabels(
            string.IsNullOrWhiteSpace(PrimaryLabelBox.Text) ? null : PrimaryLabelBox.Text.Trim(),
            string.IsNullOrWhiteSpace(SecondaryLabelBox.Text) ? null : SecondaryLabelBox.Text.Trim());
    }

    /// <summary>
    /// Slider moves apply at once without saving; PersistAudioSettings keeps the last values on
    /// start, stop and hiding the window.
    /// </summary>
    private void SecondaryVolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updatingControls)
        {
            _controller.SetSecondaryVolume((int)e.NewValue, persistConfig: false);
        }
    }

    private void MicMonitor_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_updatingControls)
        {
            _controller.UpdateMicMonitorSettings(MicMonitorCheck.IsChecked == true, (int)MicVolumeSlider.Value, persistConfig: false);
        }
    }

    /// <summary>
    /// The engine takes its mode at start, so a running bridge restarts to apply it.
    /// </summary>
    private void BiDirectionalCheck_OnClick(object sender, RoutedEventArgs e)
    {
        _controller.PersistMode(BiDirectionalCheck.IsChecked == true ? BridgeMode.BiDirectional : BridgeMode.OneWay);
        if (_controller.IsRunning)
        {
            StartBridge();
        }
    }

    private void AutostartCheck_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (AutostartCheck.IsChecked == true)
            {
                _autostart.Enable();
            }
            else
            {
                _autostart.Disable();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            ShowError("Autostart konnte nicht geändert werden: " + ex.Message);
        }

        var enabled = _autostart.IsEnabled();
        SyncAutostartCheckbox(enabled);
        _tray?.SyncAutostart(enabled);
    }

    private void StartButton_OnClick(object sender, RoutedEventArgs e) => StartBridge();

    private void StopButton_OnClick(object sender, RoutedEventArgs e) => StopBridge();

    private void MuteButton_OnClick(object sender, RoutedEventArgs e) => ToggleMute();

    private void AboutButton_OnClick(object sender, RoutedEventArgs e) => ShowAboutDialog();

    private void ResetButton_OnClick(object sender, RoutedEventArgs e) => PromptReset();

    /// <summary>
    /// The tone blocks until it ends, so it plays on a pool thread and the assistant stays
    /// responsive. On completion its speaker becomes the Windows default and both roles are saved.
    /// </summary>
    private void AssistantButton_OnClick(object sender, RoutedEventArgs e)
    {
        var devices = _controller.GetRenderDevices();
        var assistant = new HeadsetAssistantWindow(devices, _primary, _secondary, device => Task.Run(() =>
            _controller.TryPlayTestTone(device, out var error) ? new TestToneResult(true, null) : new TestToneResult(false, error)))
        {
            Owner = this
        };

        if (assistant.ShowDialog() != true || !assistant.Completed || assistant.Primary is not { } primary || assistant.Secondary is not { } secondary)
        {
            return;
        }

        if (!_controller.TrySetDefaultRenderDevice(primary.EndpointId, out var error))
        {
            ShowError("Sprecher-Headset konnte nicht als Standardgerät gesetzt werden: " + error);
        }

        _controller.SetPreferredDevice(ToIdentifier(primary), primary: true);
        _controller.SetPreferredDevice(ToIdentifier(secondary), primary: false);
        RefreshDevices();
        if (_controller.IsRunning)
        {
            StartBridge();
        }
    }

    private void ExportButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = SettingsFileFilter, FileName = "audiobridge-einstellungen.json" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            PersistAudioSettings();
            MessageText.Text = "Einstellungen exportiert: " + _controller.ExportConfig(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Export fehlgeschlagen: " + ex.Message);
        }
    }

    private void ImportButton_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = SettingsFileFilter };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _controller.ImportConfig(dialog.FileName);
            MessageText.Text = "Einstellungen importiert.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowError("Import fehlgeschlagen: " + ex.Message);
        }

        LoadSettings();
        RefreshDevices();
    }
}
