/*
 * A WPF dialog that steps through audio devices one at a time, plays a test tone on each through
 * the supplied delegate, and lets the user mark it as primary (speaker), secondary (listener) or
 * neither. The view moves from Intro to Device to Summary, and SetMode shows the buttons for each
 * stage. The button handlers share the candidate index, the set of endpoints already played and
 * the review-complete flag, so skipping, replaying and assigning all act on one current device.
 * Once both roles are filled, Apply closes the dialog and the caller reads Primary and Secondary.
 */
using System.Windows;
using AudioBridge.App.Services;
using AudioBridge.Core.Models;

namespace AudioBridge.App;

internal sealed partial class HeadsetAssistantWindow : Window
{
    private readonly List<AudioDeviceInfo> _candidates;
    private readonly Func<AudioDeviceInfo, Task<TestToneResult>> _playTone;
    /// <summary>
    /// Endpoints that have already had their automatic tone, compared case-insensitively like the
    /// grouping in the constructor. Replay does not check this set.
    /// </summary>
    private readonly HashSet<string> _playedEndpointIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1 so the first ShowNextDeviceAsync, triggered by Start, moves to index 0.
    /// </summary>
    private int _candidateIndex = -1;
    private AudioDeviceInfo? _currentDevice;
    /// <summary>
    /// Stops a Replay click from starting a second tone while one is still playing.
    /// </summary>
    private bool _isPlaying;
    /// <summary>
    /// Once set, later advances go straight to the summary, so the index stops growing past the
    /// end.
    /// </summary>
    private bool _reviewComplete;

    public HeadsetAssistantWindow(
        IReadOnlyList<AudioDeviceInfo> candidates,
        AudioDeviceInfo? currentPrimary,
        AudioDeviceInfo? currentSecondary,
        Func<AudioDeviceInfo, Task<TestToneResult>> playTone)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(playTone);
        // Keeps the first device for each EndpointId, ignoring case. For example, entries "ABC"
        // and "abc" collapse into one, so no endpoint is offered twice.
        _candidates = candidates
            .GroupBy(device => device.EndpointId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        _playTone = playTone;
        // Must run before ShowIntro, which writes to the named XAML elements.
        InitializeComponent();
        ShowIntro();
    }

    public AudioDeviceInfo? Primary { get; private set; }

    public AudioDeviceInfo? Secondary { get; private set; }

    public bool Completed { get; private set; }

    private void ShowIntro()
    {
        TitleText.Text = "Headset-Assistent";
        StepText.Text = "Schritt 1: Headsets vorbereiten";
        DeviceText.Text = string.Empty;
        BodyText.Text = "Bitte beide Headsets aufsetzen und die Windows-Lautstärke so einstellen, dass ein leiser Testton gut hörbar ist. Der Assistent spielt jedes Gerät höchstens einmal automatisch ab. Der Ton kann manuell erneut abgespielt werden.";
        HintText.Text = string.Empty;
        SetMode(AssistantMode.Intro);
    }

    private async Task ShowNextDeviceAsync()
    {
        if (_reviewComplete)
        {
            ShowSummary();
            return;
        }

        // With 3 candidates, Start gives index 0 and the label "Schritt 2", since step 1 is the
        // intro. The fourth advance gives index 3, which is not below 3, so the summary appears.
        _candidateIndex++;
        if (_candidateIndex >= _candidates.Count)
        {
            _reviewComplete = true;
            ShowSummary();
            return;
        }

        _currentDevice = _candidates[_candidateIndex];
        TitleText.Text = "Headset-Assistent";
        StepText.Text = $"Schritt {_candidateIndex + 2}: Testton prüfen";
        DeviceText.Text = DeviceDisplayNameHelper.GetDisplayName(_currentDevice);
        BodyText.Text = "Gleich wird ein kurzer Testton abgespielt. Danach auswählen, ob das Gerät Sprecher, Zuhörer oder keines von beiden ist.";
        HintText.Text = string.Empty;
        SetMode(AssistantMode.Device);

        // HashSet.Add returns false for an endpoint already in the set, so the tone plays
        // automatically only the first time each device is shown.
        if (_playedEndpointIds.Add(_currentDevice.EndpointId))
            await PlayCurrentDeviceAsync().ConfigureAwait(true);
    }

    private async Task PlayCurrentDeviceAsync()
    {
        if (_currentDevice is null || _isPlaying) return;
        _isPlaying = true;
        // Buttons stay disabled while the tone plays, so the user cannot assign or skip in the
        // middle of it.
        SetButtonsEnabled(false);
        BodyText.Text = "Testton läuft...";
        // ConfigureAwait(true) resumes on the UI thread, which the following control updates
        // require.
        var result = await _playTone(_currentDevice).ConfigureAwait(true);
        _isPlaying = false;
        SetButtonsEnabled(true);
        // On failure the buttons are enabled again, so the user can skip with No or retry with
        // Replay. The error text is added only when it is not blank.
        if (!result.Success)
        {
            BodyText.Text = string.IsNullOrWhiteSpace(result.Error)
                ? "Auf diesem Gerät konnte kein Testton abgespielt werden. Es kann übersprungen oder erneut versucht werden."
                : "Auf diesem Gerät konnte kein Testton abgespielt werden. Es kann übersprungen oder erneut versucht werden." + Environment.NewLine + "Fehler: " + result.Error;
            HintText.Text = string.Empty;
            return;
        }
        BodyText.Text = "Ist dieses Gerät das Sprecher-Headset, das Mithör-Headset oder keines von beiden?";
        HintText.Text = string.Empty;
    }

    private void ShowSummary()
    {
        TitleText.Text = "Headset-Assistent";
        StepText.Text = "Fertig";
        DeviceText.Text = string.Empty;
        BodyText.Text = Primary is not null && Secondary is not null
            ? $"Sprecher: {DeviceDisplayNameHelper.GetDisplayName(Primary)}{Environment.NewLine}Zuhörer: {DeviceDisplayNameHelper.GetDisplayName(Secondary)}"
            : "Der Assistent konnte noch nicht beide Headsets zuordnen.";
        HintText.Text = Primary is not null && Secondary is not null
            ? "Mit Übernehmen wird die Auswahl in AudioBridge gesetzt."
            : "Starte den Assistenten erneut oder wähle die Geräte manuell.";
        SetMode(AssistantMode.Summary);
    }

    private void AssignCurrentDevice(bool primary)
    {
        if (_currentDevice is null) return;
        if (primary)
        {
            Primary = _currentDevice;
            // A device holds one role at most. Making it primary clears Secondary if that is the
            // same endpoint.
            if (string.Equals(Secondary?.EndpointId, _currentDevice.EndpointId, StringComparison.OrdinalIgnoreCase)) Secondary = null;
        }
        else
        {
            Secondary = _currentDevice;
            if (string.Equals(Primary?.EndpointId, _currentDevice.EndpointId, StringComparison.OrdinalIgnoreCase)) Primary = null;
        }

        // As soon as both roles are set, the summary appears even if candidates remain. Otherwise
        // the dialog advances without awaiting the task.
        if (Primary is not null && Secondary is not null)
        {
            ShowSummary();
            return;
        }
        _ = ShowNextDeviceAsync();
    }

    private void SetMode(AssistantMode mode)
    {
        var intro = mode == AssistantMode.Intro;
        var device = mode == AssistantMode.Device;
        var summary = mode == AssistantMode.Summary;
        ReplayButton.Visibility = device ? Visibility.Visible : Visibility.Collapsed;
        NoButton.Visibility = device ? Visibility.Visible : Visibility.Collapsed;
        PrimaryButton.Visibility = device ? Visibility.Visible : Visibility.Collapsed;
        SecondaryButton.Visibility = device ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = intro ? Visibility.Visible : Visibility.Collapsed;
        // Next is visible only in the intro, where it starts the walk-through.
        NextButton.Content = "Start";
        CancelButton.Visibility = summary ? Visibility.Collapsed : Visibility.Visible;
        SummaryButtons.Visibility = summary ? Visibility.Visible : Visibility.Collapsed;
        SummaryApplyButton.IsEnabled = Primary is not null && Secondary is not null;
    }

    private void SetButtonsEnabled(bool enabled)
    {
        ReplayButton.IsEnabled = enabled;
        NoButton.IsEnabled = enabled;
        PrimaryButton.IsEnabled = enabled;
        SecondaryButton.IsEnabled = enabled;
        CancelButton.IsEnabled = enabled;
        SummaryCancelButton.IsEnabled = enabled;
        // When buttons are enabled again, Apply still needs both roles, the same rule SetMode
        // applies.
        SummaryApplyButton.IsEnabled = enabled && Primary is not null && Secondary is not null;
    }

    private async void NextButton_OnClick(object sender, RoutedEventArgs e) => await ShowNextDeviceAsync().ConfigureAwait(true);

    private void SummaryApplyButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Repeats the button's enabled rule, so Apply never completes with a role missing.
        if (Primary is null || Secondary is null) return;
        // Completed mirrors DialogResult, so callers can read the outcome after the window closes.
        Completed = true;
        DialogResult = true;
        Close();
    }

    private async void ReplayButton_OnClick(object sender, RoutedEventArgs e) => await PlayCurrentDeviceAsync().ConfigureAwait(true);

    private void NoButton_OnClick(object sender, RoutedEventArgs e) => _ = ShowNextDeviceAsync();

    private void PrimaryButton_OnClick(object sender, RoutedEventArgs e) => AssignCurrentDevice(primary: true);

    private void SecondaryButton_OnClick(object sender, RoutedEventArgs e) => AssignCurrentDevice(primary: false);

    private void CancelButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Cancel leaves Primary and Secondary as they were, but Completed stays false.
        Completed = false;
        DialogResult = false;
        Close();
    }

    private enum AssistantMode
    {
        Intro,
        Device,
        Summary
    }
}
