/*
 * ScreenReader: reads the conversation around a focused field through UI Automation. It walks up
 * from the field one ancestor at a time and, at each level, reads the text of every leaf below that
 * ancestor in order, split into what comes before the field and what comes after it. It stops at
 * the first level whose text ScreenText.IsEnough accepts, at the window, or when the time budget
 * runs out.
 */
using Interop.UIAutomationClient;
using ZalriRa.Core;

namespace ZalriRa;

internal static class ScreenReader
{
    /// <summary>The conversation around the field, or null when no level held enough of one.</summary>
    public static ScreenText.Conversation? Conversation(IUIAutomationElement field)
    {
        var automation = Uia.Automation;
        var walker = automation.ControlViewWalker;
        var root = automation.GetRootElement();
        var deadline = DateTime.UtcNow + ScreenText.TimeBudget;
        var levels = 0;

        for (var current = field; DateTime.UtcNow < deadline;)
        {
            var parent = walker.GetParentElement(current);
            if (parent is null || automation.CompareElements(parent, root) != 0) break;
            levels++;

            var before = new List<string>();
            var after = new List<string>();
            var seenField = false;
            var nodes = 0;
            void Collect(IUIAutomationElement element)
            {
                if (DateTime.UtcNow >= deadline) return;
                if (automation.CompareElements(element, field) != 0)
                {
                    seenField = true;
                    return;
                }
                var child = walker.GetFirstChildElement(element);
                if (child is null)
                {
                    nodes++;
                    var name = element.CurrentName;
                    var side = seenField ? after : before;
                    // Repeats of the same text side by side (a label and its value) are read once.
                    if (!Txt.IsBlank(name) && (side.Count == 0 || side[^1] != name))
                        side.Add(Txt.Prefix(name, ScreenText.NodeBudget));
                    return;
                }
                for (; child is not null; child = walker.GetNextSiblingElement(child))
                    Collect(child);
            }
            Collect(parent);

            if (ScreenText.IsEnough(before.Concat(after)))
                return ScreenText.Trimmed(string.Join("\n", before), string.Join("\n", after), nodes) with { Levels = levels };
            current = parent;
        }
        return null;
    }
}
