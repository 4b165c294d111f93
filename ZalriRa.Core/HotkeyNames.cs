/*
 * The key vocabulary of hotkeys: modifier flags of a combination (Mods), the lone modifiers that
 * can be the hotkey (ModifierKey), the modifier held with it to edit (EditKey), their names and
 * flags (HotkeyNames), and the Windows virtual-key codes the hook sees (Vk).
 */
namespace ZalriRa.Core;

[Flags]
public enum Mods { None = 0, Ctrl = 1, Alt = 2, Shift = 4, Win = 8 }

/// <summary>A modifier that is the hotkey on its own: the right Alt, or the right Ctrl.</summary>
public enum ModifierKey { RightAlt, Control }

/// <summary>What is held with the hotkey to edit. Beside is the key next to the right Alt, the right
/// Ctrl, or on keyboards without one the right Win or menu key.</summary>
public enum EditKey { None, Beside, Ctrl, Alt, Shift }

public static class HotkeyNames
{
    /// <summary>The edit key the user picked, kept in step with the settings; null for the default.</summary>
    public static EditKey? Chosen { get; set; }

    /// <summary>The edit keys that can go with a hotkey: none of the hotkey's own kind, none already held
    /// in its combination.</summary>
    public static List<EditKey> Available(Hotkey hotkey) => hotkey.ModifierKey switch
    {
        ModifierKey.RightAlt => [EditKey.Beside, EditKey.Shift],
        ModifierKey.Control => [EditKey.Alt, EditKey.Shift],
        _ => new[] { EditKey.Ctrl, EditKey.Alt, EditKey.Shift }
            .Where(k => hotkey.Combo is { } c && !c.Modifiers.HasFlag(Flag(k))).ToList(),
    };

    /// <summary>The chosen edit key when it fits this hotkey, else the hotkey's first.</summary>
    public static EditKey Resolved(ModifierKey key)
    {
        var available = Available(Hotkey.Modifier(key));
        return Chosen is { } chosen && available.Contains(chosen) ? chosen : available[0];
    }

    /// <summary>The modifier flag an edit key sets.</summary>
    public static Mods Flag(EditKey key) => key switch
    {
        EditKey.Beside or EditKey.Ctrl => Mods.Ctrl,
        EditKey.Alt => Mods.Alt,
        EditKey.Shift => Mods.Shift,
        _ => Mods.None,
    };

    public static int VirtualKey(ModifierKey key) => key == ModifierKey.RightAlt ? Vk.VK_RMENU : Vk.VK_RCONTROL;

    public static string Symbol(ModifierKey key) => key == ModifierKey.RightAlt ? "Right Alt" : "Right Ctrl";

    public static string Symbol(EditKey key) => key switch
    {
        EditKey.Beside => "the key beside it",
        EditKey.None => "",
        _ => key.ToString(),
    };

    public static string DisplayName(ModifierKey key) => Symbol(key);

    public static string DisplayName(EditKey key) => key == EditKey.Beside ? "The key beside it" : Symbol(key);

    /// <summary>The held modifiers as "Ctrl+Alt+Shift+Win", in that order; empty for none.</summary>
    public static string ModsText(Mods mods) =>
        string.Join("+", new[] { Mods.Ctrl, Mods.Alt, Mods.Shift, Mods.Win }.Where(m => mods.HasFlag(m)));
}

/// <summary>Windows virtual-key codes.</summary>
public static class Vk
{
    public const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_ESCAPE = 0x1B, VK_SPACE = 0x20;
    public const int VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_APPS = 0x5D;
    public const int VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;

    public static bool IsFunctionKey(int vk) => vk is >= 0x70 and <= 0x87;

    /// <summary>Shift, Ctrl, Alt and Win, in their generic and sided forms.</summary>
    public static bool IsModifier(int vk) => vk is >= VK_SHIFT and <= VK_MENU or VK_LWIN or VK_RWIN or >= VK_LSHIFT and <= VK_RMENU;

    /// <summary>Caps Lock, Num Lock and Scroll Lock.</summary>
    public static bool IsToggle(int vk) => vk is 0x14 or 0x90 or 0x91;
}
