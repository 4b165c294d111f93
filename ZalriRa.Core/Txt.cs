/*
 * Text helpers that count in user-perceived characters (text elements), so a cut never splits an
 * emoji or a letter from its accent.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

public static class Txt
{
    /// <summary>The number of text elements.</summary>
    public static int Len(string? text) => string.IsNullOrEmpty(text) ? 0 : new StringInfo(text).LengthInTextElements;

    /// <summary>The first <paramref name="count"/> text elements.</summary>
    public static string Prefix(string text, int count)
    {
        var info = new StringInfo(text);
        return count >= info.LengthInTextElements ? text : info.SubstringByTextElements(0, Math.Max(count, 0));
    }

    /// <summary>The last <paramref name="count"/> text elements.</summary>
    public static string Suffix(string text, int count)
    {
        var info = new StringInfo(text);
        var length = info.LengthInTextElements;
        return count >= length ? text : count <= 0 ? "" : info.SubstringByTextElements(length - count);
    }

    /// <summary>Whitespace trimmed at both ends; null becomes empty.</summary>
    public static string Trim(string? text) => text?.Trim() ?? "";

    public static bool IsBlank(this string? text) => string.IsNullOrWhiteSpace(text);

    /// <summary>The first text element upper-cased.</summary>
    public static string CapitalizeFirst(string text)
    {
        if (text.Length == 0) return text;
        var first = Prefix(text, 1);
        return first.ToUpper(CultureInfo.CurrentCulture) + text[first.Length..];
    }

    /// <summary>Runs of blank lines shortened to one blank line.</summary>
    public static string CollapseBlankLines(string text) => Regex.Replace(text, @"\n[ \t]*(\n[ \t]*)+\n", "\n\n");

    /// <summary>Accents stripped: "José" becomes "Jose".</summary>
    public static string FoldDiacritics(string text)
    {
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var kept = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) kept.Append(c);
        return kept.ToString().Normalize(NormalizationForm.FormC);
    }
}
