using System.Runtime.InteropServices;
using static DraneRen.MouseOps.Interop.NativeWindow;

namespace DraneRen.MouseOps.UI;

/// <summary>
/// Global hotkeys registered on the main window, whose WM_HOTKEY messages are received by
/// subclassing it. Id 1 is the start/stop toggle, id 2 the emergency stop; the extra ids 3 and 4
/// (Space and Enter while picking a point) lock the point picker. Both profile keys stay registered
/// in every state, since the stop key also cancels the picker and closes About.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008;

    private const int ToggleId = 1, StopId = 2, ProbeId = 0xBFFF;
    private const uint WmHotkey = 0x0312;
    private const nuint SubclassId = 1;

    private readonly IntPtr _hwnd;
    /// <summary>
    /// Held in a field so the delegate lives as long as the subclass that calls it.
    /// </summary>
    private readonly SubclassProc _subclassProc;
    private readonly Dictionary<int, (uint Modifiers, uint Key)> _registered = [];

    public HotkeyManager(IntPtr hwnd)
    {
        _hwnd = hwnd;
        _subclassProc = OnWindowMessage;
        SetWindowSubclass(hwnd, _subclassProc, SubclassId, 0);
    }

    public event Action? ToggleRequested;

    public event Action? StopRequested;

    public event Action? RadarLockRequested;

    public void Refresh(string toggleName, string stopName, bool isRunning)
    {
        Unregister(ToggleId);
        Unregister(StopId);
        if (HotkeyParser.TryParse(toggleName, out var modifiers, out var key))
            RegisterExtra(ToggleId, modifiers, key);
        if (HotkeyParser.TryParse(stopName, out modifiers, out key))
            RegisterExtra(StopId, modifiers, key);
    }

    public void RegisterExtra(int id, uint modifiers, uint virtualKey)
    {
        if (RegisterHotKey(_hwnd, id, modifiers, virtualKey))
            _registered[id] = (modifiers, virtualKey);
    }

    public void UnregisterExtra(int id) => Unregister(id);

    /// <summary>
    /// Each key must be available, and the two must differ.
    /// </summary>
    public void ValidateProfile(string toggleName, string stopName, out bool toggleAvailable, out bool stopAvailable)
    {
        var same = HotkeyParser.TryParse(toggleName, out var toggleModifiers, out var toggleKey)
            && HotkeyParser.TryParse(stopName, out var stopModifiers, out var stopKey)
            && (toggleModifiers, toggleKey) == (stopModifiers, stopKey);
        toggleAvailable = !same && IsKeyAvailable(toggleName);
        stopAvailable = !same && IsKeyAvailable(stopName);
    }

    /// <summary>
    /// True when the name parses and is either registered by this manager already or can be
    /// registered now.
    /// </summary>
    public bool IsKeyAvailable(string name)
    {
        if (!HotkeyParser.TryParse(name, out var modifiers, out var key))
            return false;
        if (_registered.ContainsValue((modifiers, key)))
            return true;
        if (!RegisterHotKey(_hwnd, ProbeId, modifiers, key))
            return false;
        UnregisterHotKey(_hwnd, ProbeId);
        return true;
    }

    public void Dispose()
    {
        foreach (var id in _registered.Keys.ToList())
            Unregister(id);
        RemoveWindowSubclass(_hwnd, _subclassProc, SubclassId);
    }

    private void Unregister(int id)
    {
        if (_registered.Remove(id))
            UnregisterHotKey(_hwnd, id);
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, nuint id, nuint refData)
    {
        if (message != WmHotkey)
            return DefSubclassProc(hwnd, message, wParam, lParam);
        switch ((int)wParam)
        {
            case ToggleId:
                ToggleRequested?.Invoke();
                break;
            case StopId:
                StopRequested?.Invoke();
                break;
            case 3 or 4:
                RadarLockRequested?.Invoke();
                break;
        }
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
