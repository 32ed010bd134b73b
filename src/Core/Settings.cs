/*
 * Root of persisted application state: general options, safety limits, window position and the
 * profile list, with ActiveProfileId naming one profile by its Id.
 */
namespace DraneRen.MouseOps.Core;

public sealed class Settings
{
    public int Version { get; set; } = 1;

    public GeneralSettings General { get; set; } = new();

    public SafetySettings Safety { get; set; } = new();

    public WindowBounds Window { get; set; } = new();

    public string ActiveProfileId { get; set; } = string.Empty;

    public List<Profile> Profiles { get; set; } = [];
}

public sealed class GeneralSettings
{
    public bool LaunchOnStartup { get; set; }

    public bool MinimizeToTray { get; set; } = true;

    public bool ShowClickBeacon { get; set; } = true;

    public bool GhostMode { get; set; }
}

public sealed class SafetySettings
{
    /// <summary>
    /// Limits the engine's click rate; zero or less disables the limit.
    /// </summary>
    public int MaxClicksPerSecond { get; set; } = 100;

    public bool TripwireEnabled { get; set; } = true;

    public bool BreakOnMouseMove { get; set; } = true;

    /// <summary>
    /// Straight-line pixel distance the cursor may drift from a picked target before a run halts.
    /// </summary>
    public int MouseMoveThresholdPx { get; set; } = 50;
}

public sealed class WindowBounds
{
    public int Left { get; set; } = -1;

    public int Top { get; set; } = -1;
}
