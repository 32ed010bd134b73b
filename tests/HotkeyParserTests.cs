/*
 * Checks HotkeyParser.TryParse against every key name it should accept, both alone and behind all
 * modifiers, and against each modifier's RegisterHotKey flag. It also checks that malformed names
 * are rejected. Each result is a modifier bitmask plus a virtual-key code, and the tests compare
 * the two together as a tuple.
 */
using DraneRen.MouseOps.UI;

namespace DraneRen.MouseOps.Tests;

public sealed class HotkeyParserTests
{
    /// <summary>
    /// Every key BuildHotkeyName can name, with the Windows.System.VirtualKey value it came from.
    /// </summary>
    public static TheoryData<string, uint> NamedKeys()
    {
        var keys = new TheoryData<string, uint>
        {
            { "Escape", 0x1B }, { "Space", 0x20 }, { "Pause", 0x13 }, { "Insert", 0x2D }, { "Delete", 0x2E },
            { "Home", 0x24 }, { "End", 0x23 }, { "PageUp", 0x21 }, { "PageDown", 0x22 },
        };
        // Virtual-key codes for letters equal their uppercase ASCII codes, so casting gives the
        // name: 0x41 becomes "A".
        for (uint vk = 0x41; vk <= 0x5A; vk++)
            keys.Add(((char)vk).ToString(), vk);
        for (uint vk = 0x30; vk <= 0x39; vk++)
            keys.Add(((char)vk).ToString(), vk);
        // Subtracting 0x6F numbers the keys from one: 0x70 gives F1 and 0x87 gives F24.
        for (uint vk = 0x70; vk <= 0x87; vk++)
            keys.Add($"F{vk - 0x6F}", vk);
        return keys;
    }

    [Theory]
    [MemberData(nameof(NamedKeys))]
    public void EveryNamedKeyParsesAloneAndBehindAllModifiers(string name, uint virtualKey)
    {
        Assert.True(HotkeyParser.TryParse(name, out var modifiers, out var key));
        Assert.Equal((0u, virtualKey), (modifiers, key));

        Assert.True(HotkeyParser.TryParse("Ctrl+Alt+Shift+Win+" + name, out modifiers, out key));
        // 0x0F is all four modifier flags ORed together.
        Assert.Equal((0x0Fu, virtualKey), (modifiers, key));
    }

    [Theory]
    [InlineData("Ctrl+F6", HotkeyManager.ModControl)]
    [InlineData("Alt+F6", HotkeyManager.ModAlt)]
    [InlineData("Shift+F6", HotkeyManager.ModShift)]
    [InlineData("Win+F6", HotkeyManager.ModWin)]
    [InlineData("Ctrl+Shift+F6", HotkeyManager.ModControl | HotkeyManager.ModShift)]
    public void EachModifierGivesItsRegisterHotKeyFlag(string name, uint expected)
    {
        Assert.True(HotkeyParser.TryParse(name, out var modifiers, out var key));
        // 0x75 is F6, which is 0x70 plus 5.
        Assert.Equal((expected, 0x75u), (modifiers, key));
    }

    /// <summary>
    /// The rejected cases are modifiers with no key, a trailing plus, F25 past the range, an
    /// unnamed key, a lowercase name, a key placed before a modifier, and an unknown modifier.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+")]
    [InlineData("F25")]
    [InlineData("Tab")]
    [InlineData("escape")]
    [InlineData("F6+Ctrl")]
    [InlineData("Hyper+F6")]
    public void RejectsNamesThatAreNotAHotkey(string name) =>
        Assert.False(HotkeyParser.TryParse(name, out _, out _));
}
