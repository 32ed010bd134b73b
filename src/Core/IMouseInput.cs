/*
 * Abstracts cursor reads and button presses so ClickEngine can run against something other than
 * its Win32 default.
 */
namespace DraneRen.MouseOps.Core;

public interface IMouseInput
{
    (int X, int Y) GetCursorPosition();

    void SendDown(MouseButton button, int targetX, int targetY);

    void SendUp(MouseButton button, int targetX, int targetY);

    void ReleaseAll();
}
