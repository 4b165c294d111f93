/*
 * Holds the overlay's data types. OverlayAction is a closed set of nested action records, and
 * Title gives each one's button label. OverlayMessage pairs a kind and text with an optional
 * action.
 */
using System;

namespace ZalriRa;

internal abstract record OverlayAction
{
    /// <summary>
    /// Payloads such as the tab or the permission don't change the label.
    /// </summary>
    public sealed record OpenSettings(SettingsTab Tab) : OverlayAction;
    public sealed record FixPermission(Permission Permission) : OverlayAction;
    public sealed record Retry : OverlayAction;
    public sealed record Resume : OverlayAction;
    public sealed record Subscribe : OverlayAction;
    public sealed record SignIn : OverlayAction;
    public sealed record AllowBrowserAccess : OverlayAction;
    /// <summary>
    /// Any other OverlayAction subtype gets an empty title.
    /// </summary>
    public string Title => this switch
    {
        OpenSettings => "Open Settings…",
        FixPermission => "Allow Microphone…",
        Retry => "Try Again",
        Resume => "Resume",
        Subscribe => "Upgrade",
        SignIn => "Sign In…",
        AllowBrowserAccess => "Allow",
        _ => "",
    };
}

/// <summary>What the overlay shows apart from a plain phase: a named condition and what fixing it takes.</summary>
internal sealed record OverlayMessage(OverlayMessage.MessageKind Kind, string Title, string Detail,
    OverlayAction? Action)
{
    public enum MessageKind { Error, Notice, Warning }
}

internal sealed record PersonChoice(Guid Id, string Name);
