/*
 * Named options and states shared by profiles, settings and the click engine, with explicit values
 * so stored numbers stay fixed if members are reordered.
 */
namespace DraneRen.MouseOps.Core;

public enum ClickType
{
    Single = 0,
    Double = 1
}

public enum MouseButton
{
    Left = 0,
    Right = 1,
    Middle = 2
}

public enum OperationalState
{
    Idle = 0,
    Running = 1,
    PickingLocation = 2,
    Error = 3
}

public enum RepeatMode
{
    UntilStopped = 0,
    RepeatCount = 1
}

public enum TargetType
{
    CurrentLocation = 0,
    PickedLocation = 1
}
