/*
 * Uia: the one UI Automation client the app shares, and reading the text a field holds. Calls can
 * throw COMException when the element has gone; callers decide what that means.
 */
using Interop.UIAutomationClient;

namespace ZalriRa;

internal static class Uia
{
    public const int ValuePatternId = 10002, TextPatternId = 10014;
    public const int EditControlType = 50004, DocumentControlType = 50030;

    public static readonly IUIAutomation Automation = new CUIAutomationClass();

    /// <summary>The element's Value pattern, or null when it has none.</summary>
    public static IUIAutomationValuePattern? Value(IUIAutomationElement element) =>
        element.GetCurrentPattern(ValuePatternId) as IUIAutomationValuePattern;

    /// <summary>The element's Text pattern, or null when it has none.</summary>
    public static IUIAutomationTextPattern? Text(IUIAutomationElement element) =>
        element.GetCurrentPattern(TextPatternId) as IUIAutomationTextPattern;

    /// <summary>All the text in a field, from its Text pattern or else its value; null when it
    /// offers neither.</summary>
    public static string? FieldText(IUIAutomationElement element) =>
        Text(element)?.DocumentRange.GetText(-1) ?? Value(element)?.CurrentValue;

    /// <summary>The text selected in a field, or null when nothing is.</summary>
    public static string? Selection(IUIAutomationElement element)
    {
        var ranges = Text(element)?.GetSelection();
        if (ranges is null || ranges.Length == 0) return null;
        var text = ranges.GetElement(0).GetText(-1);
        return text.Length > 0 ? text : null;
    }
}
