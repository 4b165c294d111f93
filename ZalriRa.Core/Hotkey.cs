/*
 * Models a global hotkey as a JSON-serialized record holding either a lone ModifierKey or a
 * KeyCombo of modifier flags plus a virtual-key code. Its label and edit members are computed on
 * read and marked JsonIgnore, so only the modifier and combo fields reach JSON. KeyCombo labels go
 * through the static, settable KeyName delegate, so replacing it changes every DisplayString. The
 * edit combination reads HotkeyNames.Chosen when built. The nested HotkeyEvent records describe
 * one press, and a PressId switch ties its events together.
 */
using System.Text.Json.Serialization;

namespace ZalriRa.Core;

/// <summary>
/// The positional parameters are copied into explicit init properties, so equality covers both
/// values and `with` can replace Modifiers while keeping KeyCode.
/// </summary>
public sealed record KeyCombo(int KeyCode, Mods Modifiers)
{
    /// <summary>The Windows virtual-key code of the main key (e.g. <c>0x46</c> for <c>F</c>, <c>0x70</c> for
    /// <c>F1</c>, <c>0x2D</c> for <c>Insert</c>).</summary>
    public int KeyCode { get; init; } = KeyCode;

    /// <summary><see cref="Mods"/> flags: any combination of <see cref="Mods.Ctrl"/>, <see cref="Mods.Alt"/>,
    /// <see cref="Mods.Shift"/>, and <see cref="Mods.Win"/>.</summary>
    public Mods Modifiers { get; init; } = Modifiers;

    /// <summary>A short human-readable label like <c>"Ctrl+F"</c> or <c>"F1"</c> for display in the UI.</summary>
    [JsonIgnore]
    public string DisplayString
    {
        get
        {
            // When ModsText returns an empty string, no "+" is prepended. With the default
            // KeyName, a bare 0x70 shows as "F1", because 0x70 - 0x70 + 1 = 1.
            var mods = HotkeyNames.ModsText(Modifiers);
            return (mods.Length > 0 ? mods + "+" : "") + KeyName(KeyCode);
        }
    }

    /// <summary>Whether this combination is a sensible standalone hotkey: it holds Ctrl, Alt, or Win, or its
    /// main key is a function key.</summary>
    [JsonIgnore]
    public bool IsAcceptable => (Modifiers & (Mods.Ctrl | Mods.Alt | Mods.Win)) != 0 || Vk.IsFunctionKey(KeyCode);

    /// <summary>The combination to edit, building from the combo already stored instead of overwriting it: the chosen
    /// modifier (<see cref="HotkeyNames.Chosen"/>) if none of that type is held, else the first of Ctrl, Alt, then
    /// Shift that isn't, or <c>null</c> when all three are held.</summary>
    [JsonIgnore]
    public KeyCombo? EditCombo
    {
        // The value is rebuilt from the current Modifiers on every read, so a change to
        // HotkeyNames.Chosen shows up on the next access.
        get
        {
            // This branch is skipped when Chosen is null, is EditKey.None, or its flag is already
            // held. The code then falls through to the fixed scan below.
            if (HotkeyNames.Chosen is { } chosen && chosen != EditKey.None && !Modifiers.HasFlag(HotkeyNames.Flag(chosen)))
                return this with { Modifiers = Modifiers | HotkeyNames.Flag(chosen) };
            // The order is significant, and only the first modifier that is not held is added,
            // with KeyCode unchanged. For example, Ctrl+F with no chosen key yields Ctrl+Alt+F,
            // and Ctrl+Alt+F yields Ctrl+Alt+Shift+F.
            foreach (var m in new[] { Mods.Ctrl, Mods.Alt, Mods.Shift })
                if (!Modifiers.HasFlag(m))
                    return this with { Modifiers = Modifiers | m };
            // Reached only when Ctrl, Alt and Shift are all held. Hotkey.EditDisplayName then
            // becomes null for such a combo.
            return null;
        }
    }

    /// <summary>Turns a virtual-key code into a label like <c>"F12"</c> or <c>"A"</c>.</summary>
    public static Func<int, string> KeyName { get; set; } = vk => vk switch
    {
        >= 0x70 and <= 0x87 => "F" + (vk - 0x70 + 1),
        >= 0x30 and <= 0x5A => ((char)vk).ToString(),
        0x20 => "Space",
        _ => "Key " + vk,
    };
}

/// <summary>A global push-to-talk / edit hotkey: either a lone modifier key (e.g. Right Alt) or a combination
/// of <see cref="ZalriRa.Core.Mods"/> and a main key (e.g. Ctrl+F, F1). Compared by value and serialized as JSON.</summary>
public sealed record Hotkey
{
    /// <summary>The lone modifier acting as the hotkey, or <c>null</c> when this is a combination (see <see cref="Combo"/>).</summary>
    [JsonPropertyName("modifier")] public ModifierKey? ModifierKey { get; init; }

    /// <summary>The key combination, or <c>null</c> when this is a lone modifier (see <see cref="ModifierKey"/>).</summary>
    [JsonPropertyName("combo")] public KeyCombo? Combo { get; init; }

    /// <summary>A lone-modifier hotkey, e.g. <c>Hotkey.Modifier(ModifierKey.RightAlt)</c>.</summary>
    public static Hotkey Modifier(ModifierKey key) => new() { ModifierKey = key };

    /// <summary>A key-combination hotkey, e.g. <c>Hotkey.FromCombo(new KeyCombo(VK_F, Mods.Ctrl))</c>.</summary>
    public static Hotkey FromCombo(KeyCombo combo) => new() { Combo = combo };

    /// <summary>The default configuration: Right Alt as a lone-modifier hotkey.</summary>
    public static readonly Hotkey Default = Modifier(ZalriRa.Core.ModifierKey.RightAlt);

    /// <summary>
    /// This depends only on ModifierKey being set, so a record that also carries a Combo still
    /// counts as modifier-only. DisplayName likewise prefers the modifier in that case.
    /// </summary>
    [JsonIgnore] public bool IsModifierOnly => ModifierKey != null;

    /// <summary>A short human-readable label: the lone modifier's symbol, or the combination's display string.</summary>
    [JsonIgnore]
    public string DisplayName => ModifierKey is { } mk ? HotkeyNames.Symbol(mk) : Combo?.DisplayString ?? "";

    /// <summary>Like <see cref="DisplayName"/> but for the combination used when editing: a lone modifier is shown
    /// together with its resolved modifier as <c>"X + Y"</c>, a combination as its <see cref="KeyCombo.EditCombo"/>.</summary>
    [JsonIgnore]
    public string? EditDisplayName => ModifierKey is { } mk
        ? $"{HotkeyNames.Symbol(mk)} + {HotkeyNames.Symbol(HotkeyNames.Resolved(mk))}"
        : Combo?.EditCombo?.DisplayString;
}

/// <summary>Lifecycle of a single hotkey press. The events of one press share the same <see cref="PressId"/>.</summary>
public abstract record HotkeyEvent
{
    /// <summary>The per-press identifier shared by <see cref="Down"/>, <see cref="HoldBegan"/>,
    /// <see cref="Interrupted"/>, <see cref="EditRequested"/>, and <see cref="Up"/>. <c>null</c> for
    /// <see cref="Escape"/>, which is not tied to any press.</summary>
    public ulong? PressId => this switch
    {
        Down d => d.Press,
        HoldBegan h => h.Press,
        Up u => u.Press,
        Interrupted i => i.Press,
        EditRequested e => e.Press,
        _ => null,
    };

    /// <summary>The key was pressed.</summary>
    public sealed record Down(ulong Press) : HotkeyEvent;

    /// <summary>The key has been held long enough to count as a hold. <see cref="Edit"/> is true when this press
    /// started an edit recording rather than an ordinary hold.</summary>
    public sealed record HoldBegan(ulong Press, bool Edit = false) : HotkeyEvent;

    /// <summary>The key was released. <see cref="HeldFor"/> is the press duration in seconds.</summary>
    public sealed record Up(ulong Press, double HeldFor, bool Edit = false) : HotkeyEvent;

    /// <summary>The current press was disqualified mid-flight.</summary>
    public sealed record Interrupted(ulong Press) : HotkeyEvent;

    /// <summary>An edit was requested for this press.</summary>
    public sealed record EditRequested(ulong Press) : HotkeyEvent;

    /// <summary>Escape was pressed.</summary>
    public sealed record Escape : HotkeyEvent;
}
