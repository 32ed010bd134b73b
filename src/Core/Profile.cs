/*
 * One click configuration serialized with System.Text.Json; the interval is stored as hours,
 * minutes, seconds and milliseconds and combined into TotalIntervalMs.
 */
using System.Text.Json.Serialization;

namespace DraneRen.MouseOps.Core;

public sealed class Profile
{
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = "Minecraft Fishing";

    public int Hours { get; set; }

    public int Minutes { get; set; }

    public int Seconds { get; set; } = 1;

    public int Milliseconds { get; set; } = 100;

    /// <summary>
    /// Derived, so kept out of JSON; the defaults of 1 s and 100 ms give 1,100 ms, and a zero or
    /// negative sum becomes 1.
    /// </summary>
    [JsonIgnore]
    public int TotalIntervalMs => Math.Max(1, Hours * 3_600_000 + Minutes * 60_000 + Seconds * 1_000 + Milliseconds);

    public MouseButton Button { get; set; } = MouseButton.Right;

    public ClickType ClickType { get; set; } = ClickType.Single;

    public int HoldDurationMs { get; set; } = 25;

    public RepeatMode RepeatMode { get; set; } = RepeatMode.UntilStopped;

    /// <summary>
    /// Read by the engine only when RepeatMode is RepeatCount.
    /// </summary>
    public int RepeatCount { get; set; } = 100;

    public TargetType TargetType { get; set; } = TargetType.CurrentLocation;

    /// <summary>
    /// Screen coordinates, or client coordinates of the foreground window when
    /// UseWindowRelativeTargets is set.
    /// </summary>
    public int TargetX { get; set; }

    public int TargetY { get; set; }

    public bool UseWindowRelativeTargets { get; set; }

    public int IntervalJitterMs { get; set; }

    public int CoordinateJitterPx { get; set; }

    public string ToggleHotkey { get; set; } = "F6";

    public string EmergencyStopHotkey { get; set; } = "Escape";
}
