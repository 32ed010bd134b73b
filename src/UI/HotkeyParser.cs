namespace DraneRen.MouseOps.UI;

/// <summary>
/// Reads a hotkey name as MainWindow.BuildHotkeyName writes it ("F6", "Escape", "Ctrl+Alt+F6":
/// optional Ctrl+, Alt+, Shift+ and Win+, then one key) into RegisterHotKey's MOD_ flags and
/// virtual-key code.
/// </summary>
public static class HotkeyParser
{
    private static readonly Dictionary<string, uint> Modifiers = new()
    {
        ["Ctrl"] = HotkeyManager.ModControl,
        ["Alt"] = HotkeyManager.ModAlt,
        ["Shift"] = HotkeyManager.ModShift,
        ["Win"] = HotkeyManager.ModWin,
    };

    private static readonly Dictionary<string, uint> Keys = BuildKeys();

    public static bool TryParse(string name, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        var parts = (name ?? string.Empty).Split('+');
        uint flags = 0;
        foreach (var part in parts[..^1])
        {
            if (!Modifiers.TryGetValue(part, out var flag))
                return false;
            flags |= flag;
        }
        if (!Keys.TryGetValue(parts[^1], out var key))
            return false;
        modifiers = flags;
        virtualKey = key;
        return true;
    }

    /// <summary>
    /// The virtual-key codes: A-Z and 0-9 are their ASCII codes, F1-F24 run from 0x70.
    /// </summary>
    private static Dictionary<string, uint> BuildKeys()
    {
        var keys = new Dictionary<string, uint>
        {
            ["Escape"] = 0x1B, ["Space"] = 0x20, ["Pause"] = 0x13, ["Insert"] = 0x2D, ["Delete"] = 0x2E,
            ["Home"] = 0x24, ["End"] = 0x23, ["PageUp"] = 0x21, ["PageDown"] = 0x22,
        };
        for (var c = 'A'; c <= 'Z'; c++)
            keys[c.ToString()] = c;
        for (var c = '0'; c <= '9'; c++)
            keys[c.ToString()] = c;
        for (var n = 1; n <= 24; n++)
            keys[$"F{n}"] = (uint)(0x70 + n - 1);
        return keys;
    }
}
