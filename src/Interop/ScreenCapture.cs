using System.Runtime.InteropServices;

namespace DraneRen.MouseOps.Interop;

/// <summary>
/// Copies the screen around the cursor for the point picker's lens (GDI).
/// </summary>
public static class ScreenCapture
{
    private const uint SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    /// <summary>
    /// Copies the size × size square of the screen centred on the cursor into a 32-bit top-down DIB
    /// and returns it as BGRA bytes, size × size × 4 of them, with the cursor's screen position.
    /// </summary>
    public static bool TryCaptureAroundCursor(int size, out byte[]? pixels, out int x, out int y)
    {
        pixels = null;
        (x, y) = MouseInterop.GetCursorPosition();
        var screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero)
            return false;
        var memory = CreateCompatibleDC(screen);
        // A negative height makes the DIB top-down, so row 0 is the top of the square.
        var header = new BITMAPINFOHEADER
        {
            Size = Marshal.SizeOf<BITMAPINFOHEADER>(), Width = size, Height = -size, Planes = 1, BitCount = 32,
        };
        var bitmap = CreateDIBSection(screen, ref header, 0, out var bits, IntPtr.Zero, 0);
        try
        {
            if (memory == IntPtr.Zero || bitmap == IntPtr.Zero)
                return false;
            var previous = SelectObject(memory, bitmap);
            var copied = BitBlt(memory, 0, 0, size, size, screen, x - size / 2, y - size / 2, SrcCopy | CaptureBlt);
            SelectObject(memory, previous);
            if (!copied)
                return false;
            pixels = new byte[size * size * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return true;
        }
        finally
        {
            if (bitmap != IntPtr.Zero)
                DeleteObject(bitmap);
            if (memory != IntPtr.Zero)
                DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BITMAPINFOHEADER header, uint usage, out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr gdiObject);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(IntPtr dc);
}
