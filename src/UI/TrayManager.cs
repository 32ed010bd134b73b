using System.Runtime.InteropServices;
using DraneRen.MouseOps.Core;
using DraneRen.MouseOps.Interop;
using static DraneRen.MouseOps.Interop.NativeWindow;

namespace DraneRen.MouseOps.UI;

/// <summary>
/// The notification-area icon. Its callback messages reach the main window, which is subclassed
/// to receive them: a click on the icon opens the window, a right click shows the menu.
/// </summary>
public sealed class TrayManager : IDisposable
{
    private const uint CallbackMessage = 0x8001; // WM_APP + 1
    private const uint WmLButtonUp = 0x0202, WmRButtonUp = 0x0205;
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2;
    private const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4;
    private const uint MfString = 0x0, MfChecked = 0x8, MfSeparator = 0x800;
    private const uint TpmReturnCmd = 0x100, TpmRightButton = 0x2;
    private const uint ImageIcon = 1, LrLoadFromFile = 0x10, LrDefaultSize = 0x40;
    private const int CmdOpen = 1, CmdToggle = 2, CmdGhost = 3, CmdExit = 4;
    private const nuint SubclassId = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int Size;
        public IntPtr Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public IntPtr Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Info;
        public uint Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public IntPtr BalloonIcon;
    }

    private readonly IntPtr _hwnd;
    /// <summary>
    /// Held in a field so the delegate lives as long as the subclass that calls it.
    /// </summary>
    private readonly SubclassProc _subclassProc;
    private IntPtr _icon;
    private string _tip = "MouseOps";
    private bool _visible, _ghost, _running;

    public TrayManager(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _subclassProc = OnWindowMessage;
        SetWindowSubclass(hwnd, _subclassProc, SubclassId, 0);
    }

    public event Action? OpenRequested;

    public event Action? ToggleRequested;

    public event Action? GhostToggleRequested;

    public event Action? ExitRequested;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value)
                return;
            _visible = value;
            Notify(value ? NimAdd : NimDelete);
        }
    }

    /// <summary>
    /// Loads the base icon from Assets/frog.ico in the output folder.
    /// </summary>
    public Task EnsureBaseIconAsync()
    {
        if (_icon == IntPtr.Zero)
        {
            _icon = LoadImage(IntPtr.Zero, Path.Combine(AppContext.BaseDirectory, "Assets", "frog.ico"),
                ImageIcon, 0, 0, LrLoadFromFile | LrDefaultSize);
            Update();
        }
        return Task.CompletedTask;
    }

    public void RefreshMenu(bool ghost, bool running)
    {
        _ghost = ghost;
        _running = running;
    }

    /// <summary>
    /// Shows the state in the icon's tooltip; halted means the run ended on the tripwire.
    /// </summary>
    public void UpdateIcon(MouseButton? button, bool ghost, bool halted)
    {
        var state = halted ? "Halted (tripwire)" : button is { } b ? $"Clicking {b}" : "Idle";
        _tip = $"MouseOps - {state}{(ghost ? " - Ghost" : string.Empty)}";
        Update();
    }

    public void Dispose()
    {
        Visible = false;
        RemoveWindowSubclass(_hwnd, _subclassProc, SubclassId);
        if (_icon != IntPtr.Zero)
            DestroyIcon(_icon);
        _icon = IntPtr.Zero;
    }

    private void Update()
    {
        if (_visible)
            Notify(NimModify);
    }

    private void Notify(uint command)
    {
        var data = new NOTIFYICONDATA
        {
            Size = Marshal.SizeOf<NOTIFYICONDATA>(),
            Window = _hwnd,
            Id = 1,
            Flags = NifMessage | NifTip | (_icon != IntPtr.Zero ? NifIcon : 0),
            CallbackMessage = CallbackMessage,
            Icon = _icon,
            Tip = _tip,
            Info = string.Empty,
            InfoTitle = string.Empty,
        };
        Shell_NotifyIcon(command, ref data);
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, nuint id, nuint refData)
    {
        if (message != CallbackMessage)
            return DefSubclassProc(hwnd, message, wParam, lParam);
        switch ((uint)lParam)
        {
            case WmLButtonUp:
                OpenRequested?.Invoke();
                break;
            case WmRButtonUp:
                ShowMenu();
                break;
        }
        return IntPtr.Zero;
    }

    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        AppendMenu(menu, MfString, CmdOpen, "Open");
        AppendMenu(menu, MfString, CmdToggle, _running ? "Stop" : "Start");
        AppendMenu(menu, MfString | (_ghost ? MfChecked : 0), CmdGhost, "Ghost mode");
        AppendMenu(menu, MfSeparator, 0, null);
        AppendMenu(menu, MfString, CmdExit, "Exit");
        var (x, y) = MouseInterop.GetCursorPosition();
        // The window must be in the foreground for the menu to close when the user clicks away.
        SetForegroundWindow(_hwnd);
        var command = TrackPopupMenu(menu, TpmReturnCmd | TpmRightButton, x, y, 0, _hwnd, IntPtr.Zero);
        DestroyMenu(menu);
        switch (command)
        {
            case CmdOpen:
                OpenRequested?.Invoke();
                break;
            case CmdToggle:
                ToggleRequested?.Invoke();
                break;
            case CmdGhost:
                GhostToggleRequested?.Invoke();
                break;
            case CmdExit:
                ExitRequested?.Invoke();
                break;
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Shell_NotifyIcon(uint message, ref NOTIFYICONDATA data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadImageW")]
    private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int width, int height, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AppendMenu(IntPtr menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int reserved, IntPtr hwnd, IntPtr rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(IntPtr menu);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hwnd);
}
