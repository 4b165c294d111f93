/*
 * Maps hotkeys and held virtual keys to keycap ids that do not depend on the layout, for an
 * on-screen keyboard to light while a user learns the shortcut. KeySpot wraps a string id that is
 * either a fixed spot or a "named:" id carrying a key name. Spots builds the set for a whole
 * hotkey through one of two paths: a modifier-only hotkey gives its modifier's spot plus edit
 * additions, and a combo gives its key and modifiers. PressedSpots turns the keys held right now
 * into the same kind of ids.
 */
namespace ZalriRa.Core;

/// <summary>
/// An on-screen keyboard key, by a name that is the same in every layout.
/// </summary>
public readonly record struct KeySpot(string Id)
{
    /// <summary>The modifier keys, by the generic physical spot every layout has.</summary>
    public static readonly KeySpot CtrlLeft = new("ctrlLeft");
    public static readonly KeySpot WinLeft = new("winLeft");
    public static readonly KeySpot AltLeft = new("altLeft");
    public static readonly KeySpot Space = new("space");
    public static readonly KeySpot AltRight = new("altRight");
    public static readonly KeySpot Menu = new("menu");
    public static readonly KeySpot CtrlRight = new("ctrlRight");

    /// <summary>
    /// Shift has one spot per side; Spots(KeyCombo) and EditAdditions light both together.
    /// </summary>
    public static readonly KeySpot ShiftLeft = new("shiftLeft");
    public static readonly KeySpot ShiftRight = new("shiftRight");

    /// <summary>A keycap that carries a specific letter, digit or word.</summary>
    public static KeySpot Named(string name) => new("named:" + name);

    /// <summary>
    /// An ordinal compare, so the prefix match does not depend on the current culture.
    /// </summary>
    public bool IsNamed => Id.StartsWith("named:", StringComparison.Ordinal);

    /// <summary>
    /// Strips the prefix from named spots, so Named("A") yields Name "A"; fixed spots return the Id
    /// itself, such as "ctrlLeft".
    /// </summary>
    public string Name => IsNamed ? Id["named:".Length..] : Id;
}

/// <summary>Which keys the onboarding keyboard lights up for the shortcut being learned.</summary>
public static class OnboardingKeys
{
    /// <summary>
    /// The keys a hotkey is made of. An edit press of a modifier-only hotkey adds the keys of its
    /// edit modifier.
    /// </summary>
    public static HashSet<KeySpot> Spots(Hotkey hotkey, bool edit)
    {
        // A modifier-only hotkey lights its modifier's spot. An edit press also lights the
        // EditAdditions spots, so a right Alt hotkey that resolves to Beside lights AltRight and
        // CtrlRight.
        if (hotkey.ModifierKey is { } key)
        {
            var spots = new HashSet<KeySpot> { Spot(key) };
            if (edit)
            {
                spots.UnionWith(EditAdditions(key));
            }
            return spots;
        }

        // A hotkey without a ModifierKey is taken to have a Combo; if Combo is null, the member
        // access that follows throws NullReferenceException.
        var combo = hotkey.Combo!;
        // An edit press of a combo shows its edit form, when it has one.
        return Spots(edit ? combo.EditCombo ?? combo : combo);
    }

    /// <summary>The art's spot for a hotkey's modifier.</summary>
    public static KeySpot Spot(ModifierKey key) => key switch
    {
        ModifierKey.RightAlt => KeySpot.AltRight,
        _ => KeySpot.CtrlRight,
    };

    /// <summary>The extra spots an edit press lights, by its edit modifier.</summary>
    public static HashSet<KeySpot> EditAdditions(ModifierKey key) =>
        HotkeyNames.Resolved(key) switch
        {
            EditKey.Beside => new HashSet<KeySpot> { KeySpot.CtrlRight },
            EditKey.Ctrl => new HashSet<KeySpot> { KeySpot.CtrlLeft, KeySpot.CtrlRight },
            EditKey.Alt => new HashSet<KeySpot> { KeySpot.AltLeft, KeySpot.AltRight },
            EditKey.Shift => new HashSet<KeySpot> { KeySpot.ShiftLeft, KeySpot.ShiftRight },
            _ => new HashSet<KeySpot> { KeySpot.WinLeft },
        };

    /// <summary>The keys a combo is made of: its main key and every modifier held with it.</summary>
    public static HashSet<KeySpot> Spots(KeyCombo combo)
    {
        // Ctrl, Alt and Shift light both sides because Mods has one flag per kind of key.
        // Ctrl+Shift+Space lights Space and four modifier spots, five in all.
        var spots = new HashSet<KeySpot> { SpotForKey(combo.KeyCode) };
        if (combo.Modifiers.HasFlag(Mods.Ctrl))
        {
            spots.UnionWith(new[] { KeySpot.CtrlLeft, KeySpot.CtrlRight });
        }
        if (combo.Modifiers.HasFlag(Mods.Alt))
        {
            spots.UnionWith(new[] { KeySpot.AltLeft, KeySpot.AltRight });
        }
        if (combo.Modifiers.HasFlag(Mods.Shift))
        {
            spots.UnionWith(new[] { KeySpot.ShiftLeft, KeySpot.ShiftRight });
        }
        if (combo.Modifiers.HasFlag(Mods.Win))
        {
            // Win has a single spot, the left one.
            spots.Add(KeySpot.WinLeft);
        }
        return spots;
    }

    /// <summary>The art's spot for a virtual key: both Win keys share the left one.</summary>
    public static KeySpot SpotForKey(int vk) => vk switch
    {
        Vk.VK_SPACE => KeySpot.Space,
        Vk.VK_LCONTROL => KeySpot.CtrlLeft,
        Vk.VK_RCONTROL => KeySpot.CtrlRight,
        Vk.VK_LMENU => KeySpot.AltLeft,
        Vk.VK_RMENU => KeySpot.AltRight,
        Vk.VK_LWIN or Vk.VK_RWIN => KeySpot.WinLeft,
        Vk.VK_LSHIFT => KeySpot.ShiftLeft,
        Vk.VK_RSHIFT => KeySpot.ShiftRight,
        Vk.VK_APPS => KeySpot.Menu,
        _ => KeySpot.Named(KeyCombo.KeyName(vk)),
    };

    /// <summary>Lights for the held keys among Space, the Win and menu keys and the modifiers.</summary>
    public static HashSet<KeySpot> PressedSpots(IEnumerable<int> held)
    {
        var spots = new HashSet<KeySpot>();
        foreach (var vk in held)
        {
            // In Windows virtual-key numbering, the two ranges cover left and right Win with the
            // menu key, and left and right Shift, Ctrl and Alt; any other held key lights nothing.
            if (vk == Vk.VK_SPACE || vk is >= Vk.VK_LWIN and <= Vk.VK_APPS
                || vk is >= Vk.VK_LSHIFT and <= Vk.VK_RMENU)
            {
                // Both Win keys map to WinLeft, and the set keeps it only once.
                spots.Add(SpotForKey(vk));
            }
        }
        return spots;
    }
}
