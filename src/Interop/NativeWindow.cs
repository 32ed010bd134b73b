using System.Runtime.InteropServices;

namespace DraneRen.MouseOps.Interop;

/// <summary>
/// Window-level user32 calls, and the comctl32 subclassing through which the window's own
/// messages are seen.
/// </summary>
public static class NativeWindow
{
    private const uint WmGetMinMaxInfo = 0x0024;
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;
    private const nuint FixedSizeSubclassId = 3;

    /// <summary>
    /// Keeps each LockFixedSize delegate alive for as long as its subclass calls it.
    /// </summary>
    private static readonly List<SubclassProc> FixedSizeProcs = [];

    public delegate IntPtr SubclassProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, nuint id, nuint refData);

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public MouseInterop.POINT Reserved;
        public MouseInterop.POINT MaxSize;
        public MouseInterop.POINT MaxPosition;
        public MouseInterop.POINT MinTrackSize;
        public MouseInterop.POINT MaxTrackSize;
    }

    /// <summary>
    /// Keeps the window at width × height: its frame cannot resize it, and maximising keeps the size.
    /// </summary>
    public static void LockFixedSize(IntPtr hwnd, int width, int height)
    {
        SubclassProc proc = (window, message, wParam, lParam, _, _) =>
        {
            if (message != WmGetMinMaxInfo)
                return DefSubclassProc(window, message, wParam, lParam);
            var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            info.MaxSize = info.MinTrackSize = info.MaxTrackSize = new MouseInterop.POINT { X = width, Y = height };
            Marshal.StructureToPtr(info, lParam, false);
            return IntPtr.Zero;
        };
        FixedSizeProcs.Add(proc);
        SetWindowSubclass(hwnd, proc, FixedSizeSubclassId, 0);
    }

    public static (int X, int Y, int Width, int Height) GetVirtualScreen() =>
        (GetSystemMetrics(SmXVirtualScreen), GetSystemMetrics(SmYVirtualScreen),
         GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen));

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWindowSubclass(IntPtr hwnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RemoveWindowSubclass(IntPtr hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    public static extern IntPtr DefSubclassProc(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam);
}
