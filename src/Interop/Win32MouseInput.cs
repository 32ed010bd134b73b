using DraneRen.MouseOps.Core;

namespace DraneRen.MouseOps.Interop;

/// <summary>
/// IMouseInput over SendInput. The engine has already moved the cursor onto the target, so each
/// press is sent at the cursor.
/// </summary>
public sealed class Win32MouseInput : IMouseInput
{
    private readonly HashSet<MouseButton> _held = [];
    private readonly Lock _gate = new();

    public (int X, int Y) GetCursorPosition() => MouseInterop.GetCursorPosition();

    public void SendDown(MouseButton button, int targetX, int targetY)
    {
        lock (_gate)
        {
            MouseInterop.SendButton(button, down: true);
            _held.Add(button);
        }
    }

    public void SendUp(MouseButton button, int targetX, int targetY)
    {
        lock (_gate)
        {
            MouseInterop.SendButton(button, down: false);
            _held.Remove(button);
        }
    }

    public void ReleaseAll()
    {
        lock (_gate)
        {
            foreach (var button in _held)
                MouseInterop.SendButton(button, down: false);
            _held.Clear();
        }
    }
}
