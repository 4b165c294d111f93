/*
 * Produces draw data for a small illustrated keyboard. A fixed QWERTY block is built from
 * coordinates in key-cap units, and the hotkey's anchor and lit keys are located in it. Every
 * other key then gets an opacity from its centre distance to the nearest lit key. Cluster drives
 * the flow: it calls Anchor, then EmphasizedSpots to thin the lit set, then Faded for each key.
 * The only shared state is RightAltLabel, which is read each time the layout is rebuilt, so a new
 * label shows on the next Cluster call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRa.Core;

/// <summary>
/// A key in the spotlight cluster — a keyboard location, not a key code, so the illustration
/// can compare "which Alt" and "left vs right side" without ever losing the key's identity.
/// </summary>
public sealed record OnboardingKey(KeySpot Spot, string Label, double X, double Y, double W, double H);

/// <summary>
/// One key as the view draws it this frame — its layout plus how prominent it is. Opacity
/// falls with distance from the emphasized keys.
/// </summary>
public sealed record OnboardingKeyDraw(
    KeySpot Spot, string Label, double X, double Y, double W, double H,
    double Opacity, bool Emphasized);

/// <summary>
/// The onboarding illustration's own keyboard: a compact block of keys around which the
/// recorded hotkey is spotlighted while everything else recedes.
/// </summary>
public static class OnboardingKeyboard
{
    /// How far the fade reaches from an emphasized key. Farther than this contributes nothing at all.
    public const double Reach = 2.45;

    /// The full, static layout. Geometry only: emphasis is per-hotkey and lives in
    /// <see cref="Cluster"/>. Built anew on every access.
    public static IReadOnlyList<OnboardingKey> Keys => Layout();

    /// The legend drawn on the right-hand Alt key.
    public static string RightAltLabel { get; set; } = "Alt";

    /// <summary>
    /// The keys of one illustration cluster, each with how prominent it should be drawn.
    /// Emphasized keys are drawn at full strength; every other key fades with its distance
    /// to the nearest emphasized key and is left out once it has faded completely.
    /// </summary>
    public static List<OnboardingKeyDraw> Cluster(Hotkey hotkey, bool edit)
    {
        // Fetched once because each access to Keys builds a fresh list, so every lookup below
        // works against the same instances.
        var keys = Keys;
        var anchorSpot = Anchor(hotkey);
        // Only the first key with the anchor's spot is used.
        var anchor = keys.FirstOrDefault(k => k.Spot == anchorSpot);

        // A missing anchor would leave nothing to measure distances from, so draw the
        // anchor alone instead of an invisible cluster.
        if (anchor == null)
            return [new OnboardingKeyDraw(anchorSpot, anchorSpot.Name, 0d, 0d, 1.4, 1d, 1d, true)];

        // Spots that have no key in the layout can sit in this set but never reach the drawn list,
        // because only layout keys are iterated.
        var emphasized = EmphasizedSpots(anchor, hotkey, edit, keys);
        var emphasizedKeys = keys.Where(k => emphasized.Contains(k.Spot)).ToList();

        var drawn = new List<OnboardingKeyDraw>();
        foreach (var key in keys)
        {
            // Distance of this key to whichever emphasized key is nearest it.
            var distance = emphasizedKeys.Count == 0
                ? Reach
                : emphasizedKeys.Min(a => Distance(Center(a), Center(key)));

            // When nothing is emphasized the distance is Reach, and Faded(Reach) gives (1−1)^0.72
            // = 0, so every key is skipped and the cluster comes back empty.
            bool isEmphasized = emphasized.Contains(key.Spot);
            double opacity = isEmphasized ? 1d : Faded(distance);
            // Keys exactly at Reach also get 0 and are skipped rather than drawn invisibly.
            if (opacity <= 0d) continue;

            drawn.Add(new OnboardingKeyDraw(key.Spot, key.Label, key.X, key.Y, key.W, key.H,
                                            opacity, isEmphasized));
        }
        return drawn;
    }

    /// The key the cluster is centred on: the modifier when the combination has one,
    /// else the trigger key's own slot.
    public static KeySpot Anchor(Hotkey hotkey)
    {
        return hotkey.ModifierKey is { } modifierKey
            ? OnboardingKeys.Spot(modifierKey)
            : OnboardingKeys.SpotForKey(hotkey.Combo.KeyCode);
    }

    /// When both sides of a modifier family would be lit and neither is the anchor, only the
    /// side nearer the anchor stays. Spots farther than 2.7 from the anchor are dropped.
    private static HashSet<KeySpot> EmphasizedSpots(
        OnboardingKey anchorKey, Hotkey hotkey, bool edit,
        IReadOnlyList<OnboardingKey> keys)
    {
        var spots = OnboardingKeys.Spots(hotkey, edit);
        foreach (var (left, right) in new[]
        {
            (KeySpot.AltLeft, KeySpot.AltRight),
            (KeySpot.CtrlLeft, KeySpot.CtrlRight),
            (KeySpot.ShiftLeft, KeySpot.ShiftRight),
        })
        {
            // A pair is left alone when either side is absent or one side is the anchor; in that
            // case both sides stay lit.
            if (!spots.Contains(left) || !spots.Contains(right) ||
                left == anchorKey.Spot || right == anchorKey.Spot) continue;

            var leftDistance = DistanceTo(anchorKey, left, keys);
            var rightDistance = DistanceTo(anchorKey, right, keys);
            // Example: with anchor WinLeft, centre (2.2, 3.95), AltLeft is 1.45 away and AltRight
            // 9.05, so AltRight is removed. A tie keeps the left side.
            spots.Remove(leftDistance <= rightDistance ? right : left);
        }
        // The anchor always survives whatever its distance. Example: from CtrlLeft, centre (0.7,
        // 3.95), AltLeft lies 2.95 away and is dropped here.
        return spots
            .Where(spot => spot == anchorKey.Spot || DistanceTo(anchorKey, spot, keys) <= 2.7)
            .ToHashSet();
    }

    /// The falloff shape, isolated so it stays testable: `1−(d/Reach)^0.72`, and zero
    /// beyond <see cref="Reach"/>.
    public static double Faded(double distance)
    {
        // Distances are between key centres, in key-cap units.
        if (distance > Reach) return 0d;
        // Example: A to S is 1.15 apart, giving normalized 0.469 and opacity (1 − 0.469)^0.72 ≈
        // 0.63.
        var normalized = distance / Reach;
        return Math.Pow(1d - normalized, 0.72);
    }

    private static double DistanceTo(
        OnboardingKey key, KeySpot spot, IReadOnlyList<OnboardingKey> keys)
    {
        // A spot absent from the layout gets double.MaxValue. It then loses every nearer-side
        // comparison and fails the 2.7 cut-off.
        var other = keys.FirstOrDefault(k => k.Spot == spot);
        return other == null ? double.MaxValue : Distance(Center(key), Center(other));
    }

    /// <summary>
    /// Example: the space bar at x 4.45, width 6 yields (7.45, 3.95).
    /// </summary>
    private static (double X, double Y) Center(OnboardingKey key) =>
        (key.X + key.W / 2, key.Y + key.H / 2);

    private static double Distance((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// The QWERTY block the cluster is cut from: three letter rows plus the bottom modifier
    /// row. Static layout only: hotkey emphasis and drawn opacity live in <see cref="Cluster"/>.
    private static List<OnboardingKey> Layout()
    {
        // Within a letter row, key starts are 1.15 apart, which leaves 0.15 gaps between 1-wide
        // caps. Rows sit at y 0, 1.15, 2.30 and 3.45.
        const double u = 1.0;  // one key cap width
        var keys = new List<OnboardingKey>();

        // Top letter row.
        foreach (var (x, label) in new[] { (0.30, "Q"), (1.45, "W"), (2.60, "E"), (3.75, "R"), (4.90, "T"),
                                             (6.05, "Y"), (7.20, "U"), (8.35, "I"), (9.50, "O"), (10.65, "P") })
            Add(KeySpot.Named(label), label, x, 0, u);

        // Home row, staggered right of the top row.
        foreach (var (x, label) in new[] { (0.70, "A"), (1.85, "S"), (3.00, "D"), (4.15, "F"), (5.30, "G"),
                                             (6.45, "H"), (7.60, "J"), (8.75, "K"), (9.90, "L") })
            Add(KeySpot.Named(label), label, x, 1.15, u);

        // The shift row is laid out left Shift, letters and punctuation, right Shift, with the
        // right Shift starting just past "/".
        Add(KeySpot.ShiftLeft, "Shift", 0.00, 2.30, 1.70);
        foreach (var (x, label) in new[] { (1.85, "Z"), (3.00, "X"), (4.15, "C"), (5.30, "V"), (6.45, "B"),
                                             (7.60, "N"), (8.75, "M"), (9.90, ","), (11.05, "."), (12.20, "/") })
            Add(KeySpot.Named(label), label, x, 2.30, u);
        Add(KeySpot.ShiftRight, "Shift", 13.35, 2.30, 1.85);

        // Modifier bottom row.
        Add(KeySpot.CtrlLeft, "Ctrl", 0.0, 3.45, 1.4);
        Add(KeySpot.WinLeft, "⊞", 1.55, 3.45, 1.3);
        Add(KeySpot.AltLeft, "Alt", 3.0, 3.45, 1.3);
        // No text face for the space bar.
        Add(KeySpot.Space, "", 4.45, 3.45, 6.0);
        // The label is read when the layout is built, not stored, so each rebuild picks up the
        // current value.
        Add(KeySpot.AltRight, RightAltLabel, 10.6, 3.45, 1.3);
        Add(KeySpot.CtrlRight, "Ctrl", 12.05, 3.45, 1.5);

        return keys;

        // Every key's height is fixed at 1, so a centre's Y is always its row's y plus 0.5.
        void Add(KeySpot spot, string label, double x, double y, double w) =>
            keys.Add(new OnboardingKey(spot, label, x, y, w, 1));
    }
}
