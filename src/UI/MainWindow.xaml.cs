/*
 * Hosts the whole click tool in one fixed-size window. It binds the active profile's fields to
 * input controls and saves each edit through the shared app state. It drives a ClickEngine whose
 * events are queued back onto the UI thread to update the HUD, the telemetry strip, the tray icon
 * and the click beacon. Global hotkeys and tray commands run through the same start, stop and
 * radar-lock paths as the buttons. Settings, profiles and about are overlay panels that set
 * _dialogOpen, which the toggle paths check. The flags _refreshing and _loadingPanel let code fill
 * controls without their change handlers writing the values back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using DraneRen.MouseOps.Core;
using DraneRen.MouseOps.Interop;
using static DraneRen.MouseOps.Interop.MouseInterop;
using Windows.UI.Core;

namespace DraneRen.MouseOps.UI;

/// <summary>
/// The fixed-size main window. Profiles, settings and about are shown as in-window
/// panels, never as top-level windows.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Used by the presenter resize, the native size lock, centering and the on-screen check, so
    /// changing them moves all four together.
    /// </summary>
    private const int FixedWidth = 480, FixedHeight = 658;
    /// <summary>
    /// The lens samples a LensSize square and shows it LensScale times larger. LensDisplay must
    /// equal LensSize * LensScale (68 * 4 = 272) for UpscaleNearest to read exactly the captured
    /// pixels.
    /// </summary>
    private const int LensSize = 68, LensDisplay = 272, LensScale = 4;

    /// <summary>
    /// Null when the current application is not an App or it has no state, so every caller checks
    /// it before use.
    /// </summary>
    private static AppState? SharedState => (Application.Current as App)?.State;
    private readonly ClickEngine _engine = new();
    private readonly WriteableBitmap _lensBitmap = new(LensDisplay, LensDisplay);
    /// <summary>
    /// Reused output buffer at four bytes per pixel: 272 * 272 * 4 = 295,936 bytes, written whole
    /// into the lens bitmap on each radar update.
    /// </summary>
    private readonly byte[] _lensUpScaled = new byte[LensDisplay * LensDisplay * 4];
    private readonly DispatcherQueueTimer _radarTimer, _hudPulseTimer;
    private readonly HotkeyManager _hotkeys;
    private TrayManager? _tray;
    /// <summary>
    /// _refreshing guards the main input handlers while RefreshAllInputs or RefreshModeBanner set
    /// control values. _loadingPanel does the same for the settings panel handlers. _dialogOpen is
    /// true while an overlay panel is shown. _reallyExiting lets a close pass the tray-hide check.
    /// </summary>
    private bool _refreshing, _dialogOpen, _reallyExiting, _loadingPanel;
    /// <summary>
    /// At most one recording flag is set at a time, because OnRecorderClick clears both through
    /// StopRecording before setting one.
    /// </summary>
    private bool _recordingToggle, _recordingStop, _justCaptured;
    /// <summary>
    /// _lastRadarX and _lastRadarY hold the latest point read by UpdateRadar, in screen or client
    /// coordinates depending on the window-relative option. LockRadar stores them into the profile.
    /// </summary>
    private int _pulseGen, _lastRadarX, _lastRadarY;
    private BeaconOverlayWindow? _beaconOverlay;
    private const int RadarIntervalMs = 50;
    /// <summary>
    /// Per-user Run key. The value named RunValueName holds the quoted executable path while launch
    /// at startup is on.
    /// </summary>
    private const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "DraneRen MouseOps";

    public MainWindow()
    {
        // Must run first, since every named control used below is created by it.
        InitializeComponent();
        _beaconOverlay = new BeaconOverlayWindow();

        Title = "MouseOps";
        SystemBackdrop = new MicaBackdrop();
        ApplyFixedWindowFrame();
        ApplyCustomTitleBar();
        SetWindowIcon();
        NativeWindow.LockFixedSize(WinRT.Interop.WindowNative.GetWindowHandle(this), FixedWidth, FixedHeight);

        // Sets the theme once, before the window is first shown. Later mode switches go through
        // RefreshModeBanner, which calls ApplyTheme.
        ThemeManager.SnapTo(SharedState?.Settings.General.GhostMode == true);
        RestoreOrCenterBounds();

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // The manager is tied to this window's handle. Each of its three event handlers queues its
        // work onto the dispatcher.
        _hotkeys = new HotkeyManager(hwnd);
        _hotkeys.ToggleRequested += OnGlobalToggle;
        _hotkeys.StopRequested += OnGlobalStop;
        _hotkeys.RadarLockRequested += OnGlobalRadarLock;

        // Runs before the window closes and can cancel the close; see OnAppWindowClosing.
        AppWindow.Closing += OnAppWindowClosing;

        LensBrush.ImageSource = _lensBitmap;
        // Created on this window's dispatcher queue, so Tick runs on the UI thread and UpdateRadar
        // can touch controls directly. The timer is started in OnPick and stopped in CloseRadar
        // and OnClosed.
        _radarTimer = DispatcherQueue.CreateTimer();
        _radarTimer.Interval = TimeSpan.FromMilliseconds(RadarIntervalMs);
        _radarTimer.Tick += (_, _) => UpdateRadar();

        _hudPulseTimer = DispatcherQueue.CreateTimer();
        _hudPulseTimer.Interval = TimeSpan.FromMilliseconds(75);
        // One-shot: each tick stops the timer and clears the HUD zone highlight, so a zone stays
        // lit for about 75 ms after the last pulse.
        _hudPulseTimer.Tick += (_, _) => { _hudPulseTimer.Stop(); ResetHudZones(); };

        // Every engine event is marshalled onto the window's dispatcher queue.
        _engine.StateChanged += _ => DispatcherQueue.TryEnqueue(RefreshEngineUi);
        _engine.ClickDispatched += (_, t) => DispatcherQueue.TryEnqueue(() =>
            OnTelemetry(t.ClicksDispatched, t.ClicksPerSecond));
        _engine.Halted += (_, h) => DispatcherQueue.TryEnqueue(() => OnHalted(h.Reason, h.IsEmergency));

        // The selectors list every enum value, so RefreshAllInputs can select the profile's value
        // through SelectedItem.
        ButtonSelector.ItemsSource = Enum.GetValues<MouseButton>();
        TypeSelector.ItemsSource = Enum.GetValues<ClickType>();
        // Handlers are attached before the refresh calls at the end. Those refreshes set
        // _refreshing, so these handlers return early instead of saving the loaded values back.
        HoursBox.ValueChanged += OnIntervalChanged;
        MinutesBox.ValueChanged += OnIntervalChanged;
        SecondsBox.ValueChanged += OnIntervalChanged;
        MillisBox.ValueChanged += OnIntervalChanged;
        ButtonSelector.SelectionChanged += OnButtonChanged;
        TypeSelector.SelectionChanged += OnTypeChanged;
        HoldBox.ValueChanged += OnHoldChanged;
        RepeatUntilRadio.Checked += OnRepeatChanged;
        RepeatCountRadio.Checked += OnRepeatChanged;
        RepeatCountBox.ValueChanged += OnRepeatCountChanged;
        TargetCurrentRadio.Checked += OnTargetChanged;
        TargetFixedRadio.Checked += OnTargetChanged;
        TargetXBox.ValueChanged += OnTargetCoordChanged;
        TargetYBox.ValueChanged += OnTargetCoordChanged;
        WinRelativeBox.Checked += OnWinRelative;
        WinRelativeBox.Unchecked += OnWinRelative;
        JitterIntervalBox.ValueChanged += OnJitterChanged;
        JitterCoordBox.ValueChanged += OnJitterChanged;
        ProfileButton.Click += OnProfiles;
        AboutButton.Click += OnAbout;
        GhostToggle.Toggled += OnGhostToggled;
        SettingsButton.Click += OnSettings;
        StartButton.Click += OnStart;
        StopButton.Click += OnStop;
        PickButton.Click += OnPick;
        RadarOverlay.KeyDown += OnRadarKey;
        SettingsDoneButton.Click += OnSettingsDone;
        ProfilesDoneButton.Click += OnProfilesDone;
        AboutDoneButton.Click += OnAboutDone;
        AboutPanel.KeyDown += OnAboutKey;
        PNewButton.Click += OnProfileNew;
        PDuplicateButton.Click += OnProfileDuplicate;
        PDeleteButton.Click += OnProfileDelete;
        PStartupToggle.Toggled += OnPanelStartup;
        PTrayToggle.Toggled += OnPanelTray;
        PGhostToggle.Toggled += OnPanelGhost;
        ToggleHotkeyRecorder.Click += OnRecorderClick;
        StopHotkeyRecorder.Click += OnRecorderClick;
        ToggleHotkeyRecorder.KeyDown += OnRecorderKey;
        StopHotkeyRecorder.KeyDown += OnRecorderKey;
        PCpsBox.ValueChanged += OnPanelCps;
        PBreakToggle.Toggled += OnPanelBreak;
        PThresholdBox.ValueChanged += OnPanelThreshold;
        PBeaconToggle.Toggled += OnPanelBeacon;

        // Initial population in this order: mode toggle and theme, profile fields, hotkey
        // registration, tray, then the running or idle layout.
        RefreshModeBanner();
        RefreshAllInputs();
        RefreshHotkeys();
        RefreshTray();
        RefreshEngineUi();
        Closed += OnClosed;
    }

    private void SetWindowIcon()
    {
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "frog.ico")); }
        catch { /* icon is cosmetic; never fail launch over it */ }
    }

    // ---- fixed window (non-resizable, no maximize) ------------------------
    private void ApplyFixedWindowFrame()
    {
        // The overlapped presenter exposes the maximize and resize switches. Both are turned off,
        // so only the fixed size remains.
        AppWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.IsMaximizable = false;
            overlapped.IsResizable = false;
        }
        AppWindow.Resize(new SizeInt32(FixedWidth, FixedHeight));
    }

    private void ApplyCustomTitleBar()
    {
        // Content fills the caption area and DragRegion becomes the draggable part. The caption
        // buttons are recoloured to suit that content.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);
        var titleBar = AppWindow.TitleBar;
        // When there is no title bar object, the default caption colours stay.
        if (titleBar is null)
            return;
        titleBar.IconShowOptions = IconShowOptions.HideIconAndSystemMenu;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = Colors.White;
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 160, 160, 160);
        titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 46, 46, 46);
        titleBar.ButtonHoverForegroundColor = Colors.White;
        titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 37, 37, 37);
        titleBar.ButtonPressedForegroundColor = Colors.White;
    }

    private void RestoreOrCenterBounds()
    {
        // In ghost mode no saved position is used and OnClosed stores none, so the window opens
        // centred.
        if (SharedState?.Settings.General.GhostMode == true)
        {
            CenterWindow();
            return;
        }

        var saved = SharedState?.Settings.Window;
        // A saved position is used only if the whole window fits on the virtual screen. Otherwise,
        // for example after the monitor layout changes, the window is centred.
        if (saved is not null && IsOnScreen(saved.Left, saved.Top))
            AppWindow.Move(new PointInt32(saved.Left, saved.Top));
        else
            CenterWindow();
    }

    private void CenterWindow()
    {
        // Uses the display holding the window, or the primary one, and centres within its work
        // area. Example: a work area at (0,0) sized 1920x1040 gives (1920-480)/2 = 720 and
        // (1040-658)/2 = 191.
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        if (display is null)
            return;
        var work = display.WorkArea;
        AppWindow.Move(new PointInt32(work.X + (work.Width - FixedWidth) / 2,
                                      work.Y + (work.Height - FixedHeight) / 2));
    }

    private static bool IsOnScreen(int left, int top)
    {
        // Negative coordinates are rejected before the virtual screen is consulted.
        if (left < 0 || top < 0)
            return false;
        var (vx, vy, vw, vh) = NativeWindow.GetVirtualScreen();
        // The whole 480x658 rectangle must lie inside the virtual screen. With a virtual screen of
        // (0,0,1920,1080), left 1500 fails because 1500 + 480 = 1980 > 1920.
        return left >= vx && top >= vy
            && left + FixedWidth <= vx + vw && top + FixedHeight <= vy + vh;
    }

    // ---- closing / minimize-to-tray ---------------------------------------
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // Closing turns into hiding only when minimize-to-tray is on and the close did not come
        // from the tray's Exit command. OnTrayExit sets _reallyExiting before Close, so this check
        // lets that close through.
        if (!_reallyExiting && SharedState?.Settings.General.MinimizeToTray == true)
        {
            args.Cancel = true;
            AppWindow.Hide();
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Teardown order: stop radar sampling, wait for the engine to stop, then release the
        // hotkeys, the tray icon and the beacon overlay.
        _radarTimer.Stop();
        // Blocks until the engine stop completes, before the hotkeys and tray are released.
        _engine.StopAsync().GetAwaiter().GetResult();
        _hotkeys.Dispose();
        _tray?.Dispose();
        _tray = null;
        _beaconOverlay?.Close();
        _beaconOverlay = null;

        // Position is stored only outside ghost mode. The save is waited on synchronously, so it
        // completes before this handler returns.
        if (SharedState is { Settings.General.GhostMode: false } state)
        {
            var p = AppWindow.Position;
            state.Settings.Window.Left = p.X;
            state.Settings.Window.Top = p.Y;
            state.SaveAsync().GetAwaiter().GetResult();
        }
    }

    private void RefreshHotkeys()
    {
        var profile = SharedState?.ActiveProfile;
        if (profile is null)
            return;
        // Also called from RefreshEngineUi, so the manager gets the current running flag after
        // each engine state change. Without an active profile the registrations are left as they
        // are.
        _hotkeys.Refresh(profile.ToggleHotkey, profile.EmergencyStopHotkey, _engine.IsRunning);
    }

    private void RefreshTray()
    {
        var wantTray = SharedState?.Settings.General.MinimizeToTray == true;
        var ghost = SharedState?.Settings.General.GhostMode == true;

        // The tray icon exists only while minimize-to-tray is on. It is created and wired on the
        // first call that wants it, and disposed when the option is turned off.
        if (wantTray && _tray is null)
        {
            _tray = new TrayManager(WinRT.Interop.WindowNative.GetWindowHandle(this));
            _tray.OpenRequested += OnTrayOpen;
            _tray.ToggleRequested += OnTrayToggle;
            _tray.GhostToggleRequested += OnTrayGhost;
            _tray.ExitRequested += OnTrayExit;
            _tray.Visible = true;
            _ = _tray.EnsureBaseIconAsync();
        }
        else if (!wantTray && _tray is not null)
        {
            _tray.Dispose();
            _tray = null;
        }

        if (_tray is not null)
        {
            // Runs for a new or an existing tray, so the menu matches the current ghost and
            // running state. The icon gets the same arguments RefreshEngineUi uses when the engine
            // is not running.
            _tray.RefreshMenu(ghost, _engine.IsRunning);
            _tray.UpdateIcon(null, ghost, halted: false);
        }
    }

    /// <summary>
    /// Tray callbacks queue their work onto the dispatcher rather than touching the window
    /// directly.
    /// </summary>
    private void OnTrayOpen() => DispatcherQueue.TryEnqueue(() =>
    {
        AppWindow.Show();
        Activate();
    });

    private void OnTrayGhost() => DispatcherQueue.TryEnqueue(async () =>
    {
        if (SharedState is not null)
        {
            // Flips the stored ghost mode. OnDialogChanged then refreshes the banner, theme,
            // inputs, hotkeys and tray to match.
            await SharedState.SetGhostModeAsync(!SharedState.Settings.General.GhostMode);
            OnDialogChanged();
        }
    });

    private void OnTrayExit() => DispatcherQueue.TryEnqueue(() =>
    {
        // Must be set before Close. Otherwise OnAppWindowClosing would cancel the close and hide
        // the window again when minimize-to-tray is on.
        _reallyExiting = true;
        Close();
    });

    // ============================================================================
    // MARK: - Population
    // ============================================================================
    private void RefreshModeBanner()
    {
        var ghost = SharedState?.Settings.General.GhostMode == true;
        // Setting IsOn under _refreshing keeps OnGhostToggled from calling SetGhostModeAsync again
        // for a change that came from the state.
        _refreshing = true;
        GhostToggle.IsOn = ghost;
        _refreshing = false;
        // Every switch of the mode passes through here, so the theme fades to match it.
        if (ThemeManager.IsGhost != ghost)
            ThemeManager.ApplyTheme(ghost);
        ModeBannerText.Text = ghost ? "MODE: GHOST (Volatile - In-Memory Only)" : "MODE: PERSISTENT";
    }

    private void RefreshAllInputs()
    {
        var p = SharedState?.ActiveProfile;
        if (p is null)
            return;
        // While this is set, each profile input handler returns early, so writing the profile into
        // the controls does not save it back. The finally block clears the flag even if an
        // assignment throws.
        _refreshing = true;
        try
        {
            ProfileButton.Content = $"{p.Name}  ▼";
            StartButton.Content = $"▶ START ({p.ToggleHotkey})";
            StopButton.Content = $"■ STOP ({p.EmergencyStopHotkey})";
            HoursBox.Value = p.Hours;
            MinutesBox.Value = p.Minutes;
            SecondsBox.Value = p.Seconds;
            MillisBox.Value = p.Milliseconds;
            ButtonSelector.SelectedItem = p.Button;
            TypeSelector.SelectedItem = p.ClickType;
            HoldBox.Value = p.HoldDurationMs;
            RepeatUntilRadio.IsChecked = p.RepeatMode == RepeatMode.UntilStopped;
            RepeatCountRadio.IsChecked = p.RepeatMode == RepeatMode.RepeatCount;
            // The box shows at least 1 even if the profile stores 0 or less. The stored value
            // changes only when the box is edited.
            RepeatCountBox.Value = Math.Max(1, p.RepeatCount);
            RepeatCountBox.IsEnabled = p.RepeatMode == RepeatMode.RepeatCount;
            TargetCurrentRadio.IsChecked = p.TargetType == TargetType.CurrentLocation;
            TargetFixedRadio.IsChecked = p.TargetType == TargetType.PickedLocation;
            TargetXBox.Value = p.TargetX;
            TargetYBox.Value = p.TargetY;
            TargetXBox.IsEnabled = p.TargetType == TargetType.PickedLocation;
            TargetYBox.IsEnabled = p.TargetType == TargetType.PickedLocation;
            WinRelativeBox.IsChecked = p.UseWindowRelativeTargets;
            JitterIntervalBox.Value = p.IntervalJitterMs;
            JitterCoordBox.Value = p.CoordinateJitterPx;
            UpdateCycleSummary();
            UpdateTelemetryIdle();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void UpdateCycleSummary()
    {
        var p = SharedState?.ActiveProfile;
        if (p is null)
            return;
        // Math.Max avoids dividing by zero. A 100 ms total gives 10.0 clicks/sec, and a 0 ms total
        // is treated as 1 ms and shows 1000.0.
        var cps = 1000.0 / Math.Max(1, p.TotalIntervalMs);
        CycleSummary.Text = $"Total Cycle: {p.TotalIntervalMs:N0} ms (~{cps:F1} clicks/sec)";
    }

    private void UpdateTelemetryIdle()
    {
        var p = SharedState?.ActiveProfile;
        if (p is null)
            return;
        // A picked location shows WinRel or Fixed with the stored coordinates; otherwise the label
        // is Cur.
        var target = p.TargetType == TargetType.PickedLocation
            ? (p.UseWindowRelativeTargets ? $"WinRel({p.TargetX},{p.TargetY})" : $"Fixed({p.TargetX},{p.TargetY})")
            : "Cur";
        TelemetryText.Text = $"Idle | {p.TotalIntervalMs:N0}ms | Hold {p.HoldDurationMs}ms | {target}";
        // Returning to idle text also clears any alert colouring left by a conflict message or a
        // tripwire.
        SetStripAlert(false);
    }

    private void SetStripAlert(bool alert)
    {
        // Colours change only if both theme brushes exist as SolidColorBrush. AppBorderBrush is
        // read by indexer, so it must exist when alert is false.
        if (Application.Current.Resources.TryGetValue("AppWarningBrush", out var warningObj) &&
            warningObj is SolidColorBrush warning &&
            Application.Current.Resources.TryGetValue("AppTextSecondaryBrush", out var secondaryObj) &&
            secondaryObj is SolidColorBrush secondary)
        {
            TelemetryText.Foreground = alert ? warning : secondary;
            StripBorder.BorderBrush = alert
                ? warning
                : (Brush)Application.Current.Resources["AppBorderBrush"];
        }
    }

    // ============================================================================
    // MARK: - Event handlers
    // ============================================================================
    private static int ClampInt(double value, int min, int max) =>
        Math.Clamp((int)Math.Round(value), min, max);

    /// <summary>
    /// All four interval boxes share this handler, and it reads every box. The profile therefore
    /// holds all four current values, whichever box changed.
    /// </summary>
    private void OnIntervalChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // ClampInt rounds before clamping, so 59.6 becomes 60 and is then limited to 59.
        // Math.Round sends halves to the even neighbour: 0.5 gives 0 and 1.5 gives 2.
        p.Hours = ClampInt(HoursBox.Value, 0, 99);
        p.Minutes = ClampInt(MinutesBox.Value, 0, 59);
        p.Seconds = ClampInt(SecondsBox.Value, 0, 59);
        p.Milliseconds = ClampInt(MillisBox.Value, 0, 999);
        UpdateCycleSummary();
        UpdateTelemetryIdle();
        SharedState.SaveAsync();
    }

    private void OnButtonChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // Only an actual MouseButton selection is stored; any other SelectedItem, such as null, is
        // ignored.
        if (ButtonSelector.SelectedItem is MouseButton b)
        {
            p.Button = b;
            UpdateTelemetryIdle();
            SharedState.SaveAsync();
        }
    }

    private void OnTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        if (TypeSelector.SelectedItem is ClickType t)
        {
            p.ClickType = t;
            SharedState.SaveAsync();
        }
    }

    private void OnHoldChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // Hold is kept between 1 and 1000 ms, so this box cannot store a hold of zero.
        p.HoldDurationMs = ClampInt(HoldBox.Value, 1, 1000);
        UpdateTelemetryIdle();
        SharedState.SaveAsync();
    }

    private void OnRepeatChanged(object sender, RoutedEventArgs e)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // Both radios raise Checked into this handler, and RepeatCountRadio alone decides the
        // mode. The count box is enabled only in RepeatCount mode.
        p.RepeatMode = RepeatCountRadio.IsChecked == true ? RepeatMode.RepeatCount : RepeatMode.UntilStopped;
        RepeatCountBox.IsEnabled = p.RepeatMode == RepeatMode.RepeatCount;
        SharedState.SaveAsync();
    }

    private void OnRepeatCountChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // The count stays between 1 and 100,000.
        p.RepeatCount = ClampInt(RepeatCountBox.Value, 1, 100_000);
        SharedState.SaveAsync();
    }

    private void OnTargetChanged(object sender, RoutedEventArgs e)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // The fixed coordinate boxes are enabled only for a picked location, the same rule
        // RefreshAllInputs applies.
        p.TargetType = TargetFixedRadio.IsChecked == true ? TargetType.PickedLocation : TargetType.CurrentLocation;
        TargetXBox.IsEnabled = p.TargetType == TargetType.PickedLocation;
        TargetYBox.IsEnabled = p.TargetType == TargetType.PickedLocation;
        UpdateTelemetryIdle();
        SharedState.SaveAsync();
    }

    private void OnTargetCoordChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // Both coordinates are read together. The ±10,000 range allows negative values.
        p.TargetX = ClampInt(TargetXBox.Value, -10_000, 10_000);
        p.TargetY = ClampInt(TargetYBox.Value, -10_000, 10_000);
        UpdateTelemetryIdle();
        SharedState.SaveAsync();
    }

    private void OnWinRelative(object sender, RoutedEventArgs e)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        p.UseWindowRelativeTargets = WinRelativeBox.IsChecked == true;
        UpdateTelemetryIdle();
        SharedState.SaveAsync();
    }

    private async void OnPanelBeacon(object sender, RoutedEventArgs e)
    {
        // Settings panel handlers check _loadingPanel instead of _refreshing, because
        // LoadSettingsPanel is what fills these controls.
        if (_loadingPanel || SharedState is not { } s) return;
        s.Settings.General.ShowClickBeacon = PBeaconToggle.IsOn;
        await s.SaveAsync();
    }

    private void OnJitterChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_refreshing || SharedState?.ActiveProfile is not { } p) return;
        // Interval jitter is capped at 5000 ms and coordinate jitter at 500 px. Both boxes share
        // the handler and are saved together.
        p.IntervalJitterMs = ClampInt(JitterIntervalBox.Value, 0, 5000);
        p.CoordinateJitterPx = ClampInt(JitterCoordBox.Value, 0, 500);
        SharedState.SaveAsync();
    }

    private void OnProfiles(object sender, RoutedEventArgs e)
    {
        // Profiles cannot be opened while the engine runs, and only one panel is open at a time.
        if (_engine.IsRunning || _dialogOpen || SharedState == null) return;
        RebuildProfileRows();
        ShowPanel(ProfilesPanel);
    }

    private void OnSettings(object sender, RoutedEventArgs e)
    {
        if (_dialogOpen || SharedState == null) return;
        LoadSettingsPanel();
        ShowPanel(SettingsPanel);
    }

    private void OnProfilesDone(object sender, RoutedEventArgs e) => CloseAllPanels();

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning || _dialogOpen) return;
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        AboutVersion.Text = v is null ? "v1.0.0" : $"v{v.Major}.{v.Minor}.{v.Build}";
        AboutMode.Text = SharedState?.Settings.General.GhostMode == true
            ? "Mode: Ghost (Volatile)"
            : "Mode: Persistent";
        ShowPanel(AboutPanel);
    }

    private void OnAboutDone(object sender, RoutedEventArgs e) => CloseAllPanels();

    private void OnAboutKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
            CloseAllPanels();
    }

    private void OnSettingsDone(object sender, RoutedEventArgs e) => CloseAllPanels();

    /// <summary>
    /// Marks a panel as open, which blocks the other panels and the global toggle, then fades it
    /// from 0 to 1 over 150 ms. Focus moves to the panel so its key events, such as Escape on
    /// AboutPanel, reach it.
    /// </summary>
    private void ShowPanel(Grid panel)
    {
        _dialogOpen = true;
        panel.Visibility = Visibility.Visible;
        panel.Opacity = 0;
        var anim = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        var sb = new Storyboard();
        Storyboard.SetTarget(anim, panel);
        Storyboard.SetTargetProperty(anim, "Opacity");
        sb.Children.Add(anim);
        sb.Begin();
        panel.Focus(FocusState.Programmatic);
    }

    private void CloseAllPanels()
    {
        // Any recording in progress is cancelled, and the recorder buttons get back the saved
        // hotkey names before the panels are hidden.
        StopRecording();
        LoadRecorderTexts();
        SettingsPanel.Visibility = Visibility.Collapsed;
        ProfilesPanel.Visibility = Visibility.Collapsed;
        AboutPanel.Visibility = Visibility.Collapsed;
        _dialogOpen = false;
    }

    /// <summary>
    /// Full refresh after anything that changes the active profile or the general settings. Banner
    /// and theme come first, then inputs, then hotkey registration and the tray.
    /// </summary>
    private void OnDialogChanged()
    {
        RefreshModeBanner();
        RefreshAllInputs();
        RefreshHotkeys();
        RefreshTray();
        UpdateTelemetryIdle();
    }

    /// <summary>
    /// Lighter than OnDialogChanged: inputs and hotkeys are not reloaded here.
    /// </summary>
    private async void OnGhostToggled(object sender, RoutedEventArgs e)
    {
        if (_refreshing || SharedState is not { } s) return;
        await s.SetGhostModeAsync(GhostToggle.IsOn);
        RefreshModeBanner();
        RefreshTray();
        UpdateTelemetryIdle();
    }

    private void RebuildProfileRows()
    {
        var s = SharedState;
        if (s is null) return;

        // Rows are rebuilt from scratch, one per profile. Each row has a radio and a rename box
        // that carry the profile in Tag.
        ProfileRowsPanel.Children.Clear();
        foreach (var profile in s.Settings.Profiles)
        {
            var selectRadio = new RadioButton
            {
                GroupName = "PanelProfiles",
                IsChecked = profile.Id == s.Settings.ActiveProfileId,
                Tag = profile,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Attached after IsChecked is set in the initializer, so building the list does not
            // fire a selection for the active profile.
            selectRadio.Checked += OnPanelProfileSelect;

            var renameBox = new TextBox
            {
                Text = profile.Name ?? string.Empty,
                Tag = profile,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            renameBox.LostFocus += OnPanelRenameLostFocus;
            renameBox.KeyDown += OnPanelRenameKey;

            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(selectRadio);
            row.Children.Add(renameBox);
            Grid.SetColumn(selectRadio, 0);
            Grid.SetColumn(renameBox, 1);

            ProfileRowsPanel.Children.Add(row);
        }

        // Delete is offered only while more than one profile exists, matching the guard in
        // OnProfileDelete.
        PDeleteButton.IsEnabled = s.Settings.Profiles.Count > 1;
    }

    private void OnPanelProfileSelect(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Profile p) return;
        if (SharedState is not { } s) return;
        // Switches the active profile by id, refreshes the whole window, then rebuilds the rows so
        // the radios match.
        s.Settings.ActiveProfileId = p.Id;
        _ = s.SaveAsync();
        OnDialogChanged();
        RebuildProfileRows();
    }

    private void OnPanelRenameLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            CommitPanelRename(tb);
    }

    /// <summary>
    /// Enter commits just as leaving the box does. The LostFocus that follows then finds the name
    /// unchanged and does nothing.
    /// </summary>
    private void OnPanelRenameKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            if (sender is TextBox tb)
                CommitPanelRename(tb);
        }
    }

    private void CommitPanelRename(TextBox box)
    {
        if (box.Tag is not Profile p) return;
        if (SharedState is not { } s) return;
        // Whitespace is trimmed. An empty result puts the old name back into the box without
        // saving, and an unchanged name saves nothing.
        var newName = box.Text.Trim();
        if (newName.Length == 0)
        {
            box.Text = p.Name ?? string.Empty;
            return;
        }
        if (newName != p.Name)
        {
            p.Name = newName;
            _ = s.SaveAsync();
            OnDialogChanged();
        }
    }

    private void OnProfileNew(object sender, RoutedEventArgs e)
    {
        if (SharedState is not { } s) return;
        // A new profile gets a fresh GUID id and a name built from the current count, so with 3
        // profiles it is New Profile 4. It clicks the left button once every 100 ms at the cursor
        // until stopped. Fields not listed keep the Profile defaults.
        var p = new Profile
        {
            Id = Guid.NewGuid().ToString(),
            Name = $"New Profile {s.Settings.Profiles.Count + 1}",
            Hours = 0, Minutes = 0, Seconds = 0, Milliseconds = 100,
            Button = MouseButton.Left,
            ClickType = ClickType.Single,
            HoldDurationMs = 25,
            RepeatMode = RepeatMode.UntilStopped,
            RepeatCount = 100,
            TargetType = TargetType.CurrentLocation,
            TargetX = 0, TargetY = 0,
            ToggleHotkey = "F6",
            EmergencyStopHotkey = "Escape",
        };
        s.Settings.Profiles.Add(p);
        // The new profile becomes active at once, so the main inputs show it after
        // OnDialogChanged.
        s.Settings.ActiveProfileId = p.Id;
        _ = s.SaveAsync();
        OnDialogChanged();
        RebuildProfileRows();
    }

    private void OnProfileDuplicate(object sender, RoutedEventArgs e)
    {
        if (SharedState is not { } s || s.ActiveProfile is not { } source) return;
        // Copies each listed field of the active profile into a new profile with its own id and
        // Copy appended to the name. A field added to Profile is copied only if it is added here
        // too.
        var p = new Profile
        {
            Id = Guid.NewGuid().ToString(),
            Name = source.Name + " Copy",
            Hours = source.Hours,
            Minutes = source.Minutes,
            Seconds = source.Seconds,
            Milliseconds = source.Milliseconds,
            Button = source.Button,
            ClickType = source.ClickType,
            HoldDurationMs = source.HoldDurationMs,
            RepeatMode = source.RepeatMode,
            RepeatCount = source.RepeatCount,
            TargetType = source.TargetType,
            TargetX = source.TargetX,
            TargetY = source.TargetY,
            UseWindowRelativeTargets = source.UseWindowRelativeTargets,
            IntervalJitterMs = source.IntervalJitterMs,
            CoordinateJitterPx = source.CoordinateJitterPx,
            ToggleHotkey = source.ToggleHotkey,
            EmergencyStopHotkey = source.EmergencyStopHotkey,
        };
        s.Settings.Profiles.Add(p);
        s.Settings.ActiveProfileId = p.Id;
        _ = s.SaveAsync();
        OnDialogChanged();
        RebuildProfileRows();
    }

    private void OnProfileDelete(object sender, RoutedEventArgs e)
    {
        if (SharedState is not { } s || s.Settings.Profiles.Count <= 1) return;
        var target = s.ActiveProfile;
        if (target is null) return;
        s.Settings.Profiles.Remove(target);
        // Removes the active profile, never the last one, and makes the first remaining profile
        // active.
        s.Settings.ActiveProfileId = s.Settings.Profiles[0].Id;
        _ = s.SaveAsync();
        OnDialogChanged();
        RebuildProfileRows();
    }

    private void LoadSettingsPanel()
    {
        if (SharedState is not { } s) return;
        // Controls are filled under _loadingPanel, so their Toggled and ValueChanged handlers do
        // not save the values just read. The conflict badge is refreshed afterwards.
        _loadingPanel = true;
        try
        {
            // Startup state is read from the registry, not from the stored LaunchOnStartup
            // setting.
            PStartupToggle.IsOn = IsStartupEnabled();
            PTrayToggle.IsOn = s.Settings.General.MinimizeToTray;
            PGhostToggle.IsOn = s.Settings.General.GhostMode;
            if (s.ActiveProfile is { } p)
            {
                ToggleHotkeyRecorder.Content = p.ToggleHotkey;
                StopHotkeyRecorder.Content = p.EmergencyStopHotkey;
            }
            PCpsBox.Value = s.Settings.Safety.MaxClicksPerSecond;
            PBreakToggle.IsOn = s.Settings.Safety.BreakOnMouseMove;
            PThresholdBox.Value = s.Settings.Safety.MouseMoveThresholdPx;
            PBeaconToggle.IsOn = s.Settings.General.ShowClickBeacon;
        }
        finally
        {
            _loadingPanel = false;
        }
        RefreshConflictBadge();
    }

    private void RefreshConflictBadge()
    {
        if (SharedState?.ActiveProfile is not { } p) return;
        _hotkeys.ValidateProfile(p.ToggleHotkey, p.EmergencyStopHotkey,
            out bool availToggle, out bool availStop);
        // The badge shows when the manager reports either hotkey as unavailable.
        ConflictBadge.Visibility = (availToggle && availStop) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnPanelStartup(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel || SharedState is not { } s) return;
        // If the registry write fails, the toggle is put back under _loadingPanel so the revert
        // does not run this handler again. The stored setting is left unchanged.
        if (!TrySetStartup(PStartupToggle.IsOn))
        {
            _loadingPanel = true;
            PStartupToggle.IsOn = !PStartupToggle.IsOn;
            _loadingPanel = false;
            return;
        }
        s.Settings.General.LaunchOnStartup = PStartupToggle.IsOn;
        await s.SaveAsync();
    }

    private async void OnPanelTray(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel || SharedState is not { } s) return;
        s.Settings.General.MinimizeToTray = PTrayToggle.IsOn;
        await s.SaveAsync();
        // OnDialogChanged calls RefreshTray, which creates or disposes the tray icon to match the
        // new value.
        OnDialogChanged();
    }

    private async void OnPanelGhost(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel || SharedState is not { } s) return;
        await s.SetGhostModeAsync(PGhostToggle.IsOn);
        OnDialogChanged();
    }

    private void OnPanelCps(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_loadingPanel || SharedState is not { } s) return;
        // The click rate limit is held between 1 and 1000. StartEngine hands these safety settings
        // to the engine.
        s.Settings.Safety.MaxClicksPerSecond = Math.Clamp((int)Math.Round(PCpsBox.Value), 1, 1000);
        s.SaveAsync();
    }

    private void OnPanelBreak(object sender, RoutedEventArgs e)
    {
        if (_loadingPanel || SharedState is not { } s) return;
        s.Settings.Safety.BreakOnMouseMove = PBreakToggle.IsOn;
        s.SaveAsync();
    }

    private void OnPanelThreshold(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_loadingPanel || SharedState is not { } s) return;
        // The movement threshold is held between 1 and 500 px.
        s.Settings.Safety.MouseMoveThresholdPx = Math.Clamp((int)Math.Round(PThresholdBox.Value), 1, 500);
        s.SaveAsync();
    }

    private void OnRecorderClick(object sender, RoutedEventArgs e)
    {
        // Pressing Space or Enter on a focused Button also raises Click. Without this flag, the
        // keypress that was just recorded would immediately start a new recording. The flag is set
        // only when one of those keys was recorded, and swallows exactly one click.
        if (_justCaptured)
        {
            _justCaptured = false;
            return;
        }
        // Clicking the recorder that is already recording cancels it. Clicking the other recorder
        // moves recording there, because StopRecording clears both flags first.
        bool isToggle = sender == ToggleHotkeyRecorder;
        if ((isToggle && _recordingToggle) || (!isToggle && _recordingStop))
        {
            StopRecording();
            LoadRecorderTexts();
            return;
        }
        StopRecording();
        _recordingToggle = isToggle;
        _recordingStop = !isToggle;
        var target = isToggle ? ToggleHotkeyRecorder : StopHotkeyRecorder;
        // Focus on the button lets OnRecorderKey receive the next keys.
        target.Content = "Press key combination...";
        target.Focus(FocusState.Programmatic);
    }

    private void OnRecorderKey(object sender, KeyRoutedEventArgs e)
    {
        bool isToggle = sender == ToggleHotkeyRecorder;
        if (!(isToggle ? _recordingToggle : _recordingStop))
            return;
        // Marked handled, so the pressed key does no other work on the button while it is being
        // recorded.
        e.Handled = true;

        // A lone modifier shows a partial name and recording continues. For example, holding Ctrl
        // and Shift shows Ctrl+Shift+...
        if (IsModifierKey(e.Key))
        {
            ((Button)sender).Content = BuildHotkeyName(0, ReadModifiers()) + "+...";
            return;
        }

        var key = e.Key;
        var modifiers = ReadModifiers();
        var name = BuildHotkeyName(key, modifiers);
        // If the parser rejects the name, for example for a key that BuildHotkeyName maps to
        // nothing, recording stays active for the next key.
        if (!HotkeyParser.TryParse(name, out _, out _))
            return;

        CommitRecorderBinding(isToggle, name);
        StopRecording();
        // Set after StopRecording, so OnRecorderClick swallows the Click that Space or Enter
        // raises next.
        _justCaptured = key is Windows.System.VirtualKey.Space or Windows.System.VirtualKey.Enter;
        LoadRecorderTexts();
    }

    private void StopRecording()
    {
        _recordingToggle = false;
        _recordingStop = false;
    }

    private void LoadRecorderTexts()
    {
        var p = SharedState?.ActiveProfile;
        if (p is null)
            return;
        // A recorder that is still recording keeps its prompt; the other shows its saved name.
        if (!_recordingToggle)
            ToggleHotkeyRecorder.Content = p.ToggleHotkey;
        if (!_recordingStop)
            StopHotkeyRecorder.Content = p.EmergencyStopHotkey;
    }

    private void CommitRecorderBinding(bool isToggle, string name)
    {
        var p = SharedState?.ActiveProfile;
        if (p is null)
            return;
        // A key the manager reports as unavailable is not stored. The badge and window are
        // refreshed, and the old binding stays.
        if (!_hotkeys.IsKeyAvailable(name))
        {
            RefreshConflictBadge();
            OnDialogChanged();
            return;
        }
        if (isToggle)
            p.ToggleHotkey = name;
        else
            p.EmergencyStopHotkey = name;
        SharedState.SaveAsync();
        RefreshConflictBadge();
        OnDialogChanged();
    }

    /// <summary>
    /// Shift, Control and Menu (the Alt key) form one contiguous range of virtual key values; the
    /// two Windows keys are added separately.
    /// </summary>
    private static bool IsModifierKey(Windows.System.VirtualKey key) =>
        key is >= Windows.System.VirtualKey.Shift and <= Windows.System.VirtualKey.Menu
            or Windows.System.VirtualKey.LeftWindows or Windows.System.VirtualKey.RightWindows;

    /// <summary>
    /// Reads the current key states rather than the event, so modifiers held at the moment of the
    /// key press are included. Either Windows key sets the Win flag.
    /// </summary>
    private static uint ReadModifiers()
    {
        uint m = 0;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down)) m |= HotkeyManager.ModControl;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu)
            .HasFlag(CoreVirtualKeyStates.Down)) m |= HotkeyManager.ModAlt;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(CoreVirtualKeyStates.Down)) m |= HotkeyManager.ModShift;
        if (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.LeftWindows)
            .HasFlag(CoreVirtualKeyStates.Down) ||
            InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.RightWindows)
            .HasFlag(CoreVirtualKeyStates.Down)) m |= HotkeyManager.ModWin;
        return m;
    }

    private static string BuildHotkeyName(Windows.System.VirtualKey key, uint modifiers)
    {
        // Modifiers are always written in the order Ctrl, Alt, Shift, Win, so one combination
        // always gives one name, such as Ctrl+Shift+F6.
        var prefix = string.Empty;
        if ((modifiers & HotkeyManager.ModControl) != 0) prefix += "Ctrl+";
        if ((modifiers & HotkeyManager.ModAlt) != 0) prefix += "Alt+";
        if ((modifiers & HotkeyManager.ModShift) != 0) prefix += "Shift+";
        if ((modifiers & HotkeyManager.ModWin) != 0) prefix += "Win+";

        // Letters and F1 to F24 use their enum names. Top-row digits become characters, so Number5
        // gives '0' + 5 = '5'. The other listed keys have fixed names, and every other key gives
        // an empty name.
        var baseName = key == 0 ? string.Empty : key switch
        {
            >= Windows.System.VirtualKey.A and <= Windows.System.VirtualKey.Z
                or >= Windows.System.VirtualKey.F1 and <= Windows.System.VirtualKey.F24 => key.ToString().ToUpperInvariant(),
            >= Windows.System.VirtualKey.Number0 and <= Windows.System.VirtualKey.Number9 =>
                ((char)('0' + (key - Windows.System.VirtualKey.Number0))).ToString(),
            Windows.System.VirtualKey.Escape => "Escape",
            Windows.System.VirtualKey.Space => "Space",
            Windows.System.VirtualKey.Pause => "Pause",
            Windows.System.VirtualKey.Insert => "Insert",
            Windows.System.VirtualKey.Delete => "Delete",
            Windows.System.VirtualKey.Home => "Home",
            Windows.System.VirtualKey.End => "End",
            Windows.System.VirtualKey.PageUp => "PageUp",
            Windows.System.VirtualKey.PageDown => "PageDown",
            _ => string.Empty,
        };
        // With no base name, only the prefix remains, without its trailing plus. Key 0 with Ctrl
        // held therefore gives Ctrl.
        return string.IsNullOrEmpty(baseName) ? prefix.TrimEnd('+') : prefix + baseName;
    }

    private static bool IsStartupEnabled()
    {
        try
        {
            // Opened read-only, and any registry error reads as disabled.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
            return key?.GetValue(RunValueName) is not null;
        }
        catch { return false; }
    }

    private static bool TrySetStartup(bool enable)
    {
        try
        {
            // The Run value holds the quoted path, so a path with spaces stays one command.
            // Deleting a missing value does not throw, and any other failure returns false.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
                return false;
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            if (key is null)
                return false;
            if (enable)
                key.SetValue(RunValueName, $"\"{exe}\"");
            else
                key.DeleteValue(RunValueName, false);
            return true;
        }
        catch { return false; }
    }

    private void OnStart(object sender, RoutedEventArgs e)
    {
        // Edits are flushed before the start, so the engine gets the interval that was just typed.
        FlushEdits();
        StartEngine();
    }

    private async void OnStop(object sender, RoutedEventArgs e)
    {
        await StopEngineAsync();
    }

    private void FlushEdits()
    {
        // Commit any half-typed spin box value before starting.
        StartButton.Focus(FocusState.Programmatic);
    }

    private void StartEngine()
    {
        // Starting is refused while the point picker is shown or when there is no active profile.
        if (RadarOverlay.Visibility == Visibility.Visible || SharedState?.ActiveProfile is not { } profile)
            return;
        _hotkeys.ValidateProfile(profile.ToggleHotkey, profile.EmergencyStopHotkey,
            out var toggleOk, out var stopOk);
        // Both hotkeys must be available before clicking starts. Otherwise the strip shows the
        // message in the alert colour.
        if (!toggleOk || !stopOk)
        {
            TelemetryText.Text = "Resolve the hotkey conflict in Settings before starting.";
            SetStripAlert(true);
            return;
        }
        SetStripAlert(false);
        // The engine starts with the active profile and the safety settings. RefreshEngineUi then
        // switches the window to the running layout.
        _engine.Start(profile, SharedState.Settings.Safety);
        RefreshEngineUi();
    }

    private async Task StopEngineAsync()
    {
        await _engine.StopAsync();
        RefreshEngineUi();
    }

    private void OnGlobalToggle()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // The toggle hotkey only starts. It is ignored while a panel is open or the engine
            // runs, and while picking it locks the radar point instead.
            if (_dialogOpen)
                return;
            if (_engine.IsRunning)
                return;
            if (RadarOverlay.Visibility == Visibility.Visible)
            {
                LockRadar();
                return;
            }
            FlushEdits();
            StartEngine();
        });
    }

    private void OnTrayToggle()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // Unlike the hotkey, the tray command both starts and stops.
            if (_dialogOpen)
                return;
            if (_engine.IsRunning)
                _ = StopEngineAsync();
            else
            {
                FlushEdits();
                StartEngine();
            }
        });
    }

    private void OnGlobalStop()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            // The stop hotkey first cancels picking, then closes the about panel. Otherwise it
            // releases the mouse buttons and stops the engine, which it also does while the
            // settings or profiles panel is open.
            if (RadarOverlay.Visibility == Visibility.Visible)
            {
                CancelRadar();
                return;
            }
            if (AboutPanel.Visibility == Visibility.Visible)
            {
                CloseAllPanels();
                return;
            }
            // Buttons are released first, before the engine stop begins.
            MouseInterop.ReleaseAllButtons();
            _ = StopEngineAsync();
        });
    }

    private void OnGlobalRadarLock()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (RadarOverlay.Visibility == Visibility.Visible)
                LockRadar();
        });
    }

    private void RefreshEngineUi()
    {
        // While running, configuration is locked: the header and cards fade to 0.25 opacity, the
        // inputs are disabled, and the HUD replaces the config view.
        var running = _engine.IsRunning;
        const double lockedOpacity = 0.25;
        HeaderBar.Opacity = running ? lockedOpacity : 1;
        ProfileButton.IsEnabled = !running;
        SettingsButton.IsEnabled = !running;
        IntervalCard.Opacity = running ? lockedOpacity : 1;
        HumanizationCard.Opacity = running ? lockedOpacity : 1;
        HoursBox.IsEnabled = !running;
        MinutesBox.IsEnabled = !running;
        SecondsBox.IsEnabled = !running;
        MillisBox.IsEnabled = !running;
        WinRelativeBox.IsEnabled = !running;
        JitterIntervalBox.IsEnabled = !running;
        JitterCoordBox.IsEnabled = !running;
        ConfigContent.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        HudView.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        StartButton.IsEnabled = !running;
        StopButton.IsEnabled = running;
        PickButton.IsEnabled = !running;
        RefreshHotkeys();
        if (Application.Current.Resources.TryGetValue("AppAccentBrush", out var accentObj) && accentObj is SolidColorBrush accent)
        {
            StopButton.BorderBrush = running
                ? accent
                : (Brush)Application.Current.Resources["AppBorderBrush"];
            StopButton.BorderThickness = new Thickness(running ? 2 : 1);
        }
        // On stop, the HUD highlight and idle telemetry are restored, and the tray icon gets its
        // idle arguments back.
        if (!running)
        {
            _pulseGen++;
            ResetHudZones();
            UpdateTelemetryIdle();
        }
        _tray?.RefreshMenu(SharedState?.Settings.General.GhostMode == true, running);
        if (!running)
            _tray?.UpdateIcon(null, SharedState?.Settings.General.GhostMode == true, halted: false);
    }

    private void OnTelemetry(int clicks, double cps)
    {
        // Queued events can arrive after a stop, so telemetry is ignored once the engine no longer
        // reports running.
        if (!_engine.IsRunning || SharedState?.ActiveProfile is not { } p) return;
        HudStats.Text = $"{clicks:N0} clicks ({cps:F1}/s)";
        TelemetryText.Text = $"RUN | {clicks:N0} clicks ({cps:F1}/s) | {p.TotalIntervalMs:N0}ms";
        _tray?.UpdateIcon(p.Button, SharedState.Settings.General.GhostMode, halted: false);
        PulseActiveButton(p);

        if (SharedState.Settings.General.ShowClickBeacon && _beaconOverlay is { } b)
        {
            // The beacon goes to the stored target for a picked location. Otherwise it goes to the
            // centre of the foreground window when one is found, and failing that to the cursor.
            int beaconX, beaconY;
            if (p.TargetType == TargetType.PickedLocation)
            {
                beaconX = p.TargetX;
                beaconY = p.TargetY;
            }
            else if (MouseInterop.TryGetForegroundWindowCenter(out var center))
            {
                beaconX = center.X;
                beaconY = center.Y;
            }
            else
            {
                var cursor = MouseInterop.GetCursorPosition();
                beaconX = cursor.X;
                beaconY = cursor.Y;
            }
            b.Pulse(beaconX, beaconY, SharedState.Settings.General.GhostMode);
        }
    }

    private void OnHalted(string reason, bool emergency)
    {
        // Refreshes first. When the engine reports not running, this writes the idle text, which
        // the emergency text then replaces, so this order must stay.
        RefreshEngineUi();
        if (emergency)
        {
            TelemetryText.Text = $"TRIPWIRE — {reason}";
            SetStripAlert(true);
            _tray?.UpdateIcon(SharedState?.ActiveProfile?.Button, SharedState?.Settings.General.GhostMode == true, halted: true);
        }
    }

    private void PulseActiveButton(Profile profile)
    {
        // Left and Right light their own zones; every other button lights the wheel zone.
        Microsoft.UI.Xaml.Shapes.Shape zone = profile.Button switch
        {
            MouseButton.Left => LeftZone,
            MouseButton.Right => RightZone,
            _ => WheelZone,
        };
        if (Application.Current.Resources.TryGetValue("AppAccentBrush", out var acObj) && acObj is SolidColorBrush accent)
        {
            ResetHudZones();
            zone.Fill = accent;
        }
        // Restarting resets the 75 ms countdown, so rapid clicks keep the zone lit until they
        // pause.
        _hudPulseTimer.Stop();
        _hudPulseTimer.Start();
    }

    private void ResetHudZones()
    {
        if (Application.Current.Resources.TryGetValue("AppControlBackgroundBrush", out var ctrlObj) && ctrlObj is SolidColorBrush ctrl)
        {
            LeftZone.Fill = ctrl;
            RightZone.Fill = ctrl;
            WheelZone.Fill = ctrl;
        }
    }

    // ============================================================================
    // MARK: - Radar / point picker
    // ============================================================================
    private void OnPick(object sender, RoutedEventArgs e)
    {
        if (_engine.IsRunning || SharedState?.ActiveProfile is not { } p)
            return;
        // Checking this radio raises OnTargetChanged, which stores picked-location mode before any
        // point is chosen. CancelRadar sets current location back.
        TargetFixedRadio.IsChecked = true;
        RadarOverlay.Visibility = Visibility.Visible;
        RadarOverlay.Focus(FocusState.Programmatic);
        _radarTimer.Start();
        // Tells the engine that picking has begun; CloseRadar reports the end.
        _engine.NotifyPickingLocation(true);
        _hotkeys.RegisterExtra(3, 0, 0x20); // Space
        _hotkeys.RegisterExtra(4, 0, 0x0D); // Enter
        // One immediate update, so the lens shows before the first timer tick.
        UpdateRadar();
    }

    private void OnRadarKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Escape)
            CancelRadar();
        else if (e.Key == Windows.System.VirtualKey.Space || e.Key == Windows.System.VirtualKey.Enter)
            LockRadar();
    }

    /// <summary>
    /// Stores the last point read by UpdateRadar as the target. That point is window-relative if
    /// the option was on during sampling.
    /// </summary>
    private void LockRadar()
    {
        if (SharedState?.ActiveProfile is { } p)
        {
            p.TargetType = TargetType.PickedLocation;
            p.TargetX = _lastRadarX;
            p.TargetY = _lastRadarY;
            SharedState.SaveAsync();
            RefreshAllInputs();
        }
        CloseRadar();
    }

    private void CancelRadar()
    {
        if (SharedState?.ActiveProfile is { } p)
        {
            p.TargetType = TargetType.CurrentLocation;
            SharedState.SaveAsync();
            RefreshAllInputs();
        }
        CloseRadar();
    }

    private void CloseRadar()
    {
        // Stops sampling and releases extra ids 3 and 4, the ones OnPick registered, before hiding
        // the overlay. Then tells the engine picking has ended.
        _radarTimer.Stop();
        _hotkeys.UnregisterExtra(3);
        _hotkeys.UnregisterExtra(4);
        RadarOverlay.Visibility = Visibility.Collapsed;
        _engine.NotifyPickingLocation(false);
    }

    private void UpdateRadar()
    {
        try
        {
            // Capture must succeed and return pixels. Any failure or exception shows the fallback
            // grid instead of the lens.
            if (ScreenCapture.TryCaptureAroundCursor(LensSize, out var pixels, out var x, out var y) && pixels is not null)
            {
                // With window-relative targets, the point is converted into the client coordinates
                // of the window under the cursor. If no window is found or the conversion fails,
                // screen coordinates are kept without the (Win) tag.
                if (SharedState?.ActiveProfile?.UseWindowRelativeTargets == true)
                {
                    var point = new POINT { X = x, Y = y };
                    var hwnd = MouseInterop.WindowFromPoint(point);
                    if (hwnd != IntPtr.Zero && MouseInterop.ScreenToClient(hwnd, ref point))
                    {
                        _lastRadarX = point.X;
                        _lastRadarY = point.Y;
                        RadarCoords.Text = $"X: {_lastRadarX}  Y: {_lastRadarY} (Win)";
                    }
                    else
                    {
                        _lastRadarX = x;
                        _lastRadarY = y;
                        RadarCoords.Text = $"X: {_lastRadarX}  Y: {_lastRadarY}";
                    }
                }
                else
                {
                    _lastRadarX = x;
                    _lastRadarY = y;
                    RadarCoords.Text = $"X: {_lastRadarX}  Y: {_lastRadarY}";
                }

                // Every fourth byte is set to 255 so the lens is opaque. The 68x68 patch is then
                // enlarged into the reused buffer and copied into the bitmap, and Invalidate
                // redraws it.
                ForceOpaque(pixels);
                UpscaleNearest(pixels);
                using (var stream = _lensBitmap.PixelBuffer.AsStream())
                    stream.Write(_lensUpScaled, 0, _lensUpScaled.Length);
                _lensBitmap.Invalidate();

                // A capture of only black pixels counts as unavailable and shows the fallback. The
                // fourth byte is skipped in that check because ForceOpaque has already set it.
                bool allBlack = IsAllBlack(pixels);
                LensImage.Visibility = allBlack ? Visibility.Collapsed : Visibility.Visible;
                FallbackGrid.Visibility = allBlack ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                LensImage.Visibility = Visibility.Collapsed;
                FallbackGrid.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            LensImage.Visibility = Visibility.Collapsed;
            FallbackGrid.Visibility = Visibility.Visible;
        }
    }

    private static void ForceOpaque(byte[] pixels)
    {
        // Starts at index 3, the last byte of each 4-byte pixel.
        for (int i = 3; i < pixels.Length; i += 4)
            pixels[i] = 255;
    }

    private void UpscaleNearest(byte[] source)
    {
        for (int dy = 0; dy < LensDisplay; dy++)
        {
            // Each source pixel fills a 4x4 block. For dy = 5 and dx = 9, it reads source row 5 /
            // 4 = 1 and column 9 / 4 = 2, so srcIndex = (68 + 2) * 4 = 280 and dstIndex = (5 * 272
            // + 9) * 4 = 5476.
            int srcRow = (dy / LensScale) * LensSize;
            for (int dx = 0; dx < LensDisplay; dx++)
            {
                int srcIndex = (srcRow + dx / LensScale) * 4;
                int dstIndex = (dy * LensDisplay + dx) * 4;
                _lensUpScaled[dstIndex] = source[srcIndex];
                _lensUpScaled[dstIndex + 1] = source[srcIndex + 1];
                _lensUpScaled[dstIndex + 2] = source[srcIndex + 2];
                _lensUpScaled[dstIndex + 3] = source[srcIndex + 3];
            }
        }
    }

    private static bool IsAllBlack(byte[] pixels)
    {
        // Returns at the first pixel with any non-zero colour byte; an empty array counts as all
        // black.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            if (pixels[i] != 0 || pixels[i + 1] != 0 || pixels[i + 2] != 0)
                return false;
        }
        return true;
    }
}
