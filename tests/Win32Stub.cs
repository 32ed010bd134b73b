/*
 * Wraps entry points of a native stub that is loaded under the user32 and winmm names. Tests use
 * it to reset the stub, place a window, and count the mouse events and timer periods it recorded.
 * Parallel runs are disabled because all tests share this single stub state.
 */
using System.Runtime.InteropServices;
using DraneRen.MouseOps.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneRen.MouseOps.Tests;

/// <summary>
/// Reads and sets the state of stubs/win32.c, which the test build loads as user32 and winmm.
/// </summary>
internal static class Win32Stub
{
    public const IntPtr DefaultWindow = 0x10;

    [DllImport("user32.dll")]
    public static extern void StubSetWindow(IntPtr hwnd, int left, int top, int right, int bottom);

    [DllImport("user32.dll")]
    public static extern void StubReset();

    [DllImport("user32.dll")]
    public static extern int StubHeldButtons();

    [DllImport("user32.dll")]
    private static extern int StubEventCount();

    [DllImport("user32.dll")]
    private static extern uint StubEventFlags(int index);

    [DllImport("winmm.dll")]
    public static extern int StubTimerPeriods();

    public static void ResetAll()
    {
        StubReset();
        // The default window rectangle is 800 by 600.
        StubSetWindow(DefaultWindow, 100, 100, 900, 700);
    }

    /// <summary>
    /// Each button value shifts the flag by two bits: 0 gives 0x02, 1 gives 0x08 and 2 gives 0x20.
    /// </summary>
    public static uint DownFlag(MouseButton button) => 0x02u << (2 * (int)button);

    /// <summary>
    /// Only events whose flags equal the given value exactly are counted, so an event that carries
    /// combined flags does not match.
    /// </summary>
    public static int Count(uint flag) =>
        Enumerable.Range(0, StubEventCount()).Count(i => StubEventFlags(i) == flag);
}
