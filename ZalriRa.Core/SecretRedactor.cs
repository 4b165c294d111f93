/*
 * Replaces secrets in text before it is stored or sent: card numbers that pass the Luhn check,
 * API keys and tokens of well-known shapes, and the value after "password:" and the like.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

public static class SecretRedactor
{
    public const string Marker = "[redacted]";

    /// <summary>The text with its secrets replaced, and how many were replaced.</summary>
    public sealed record Result(string Text, int Count);

    static readonly Regex Card = new(@"(?<!\d)\d(?:[ -]?\d){12,18}(?!\d)");
    static readonly Regex Key = new(
        @"\b(?:sk-[A-Za-z0-9_\-]{16,}|gh[pousr]_[A-Za-z0-9]{20,}|AKIA[0-9A-Z]{16}|xox[abpr]-[A-Za-z0-9\-]{10,}|eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,})");
    static readonly Regex Labelled = new(
        @"(?i)\b(password|passwd|pwd|passcode|pin|api[ _-]?key|secret|token)(\s*[:=]\s*)(\S+)");

    public static Result Redact(string text)
    {
        var count = 0;
        text = Card.Replace(text, m => Luhn(m.Value) ? Count(ref count) : m.Value);
        text = Key.Replace(text, _ => Count(ref count));
        text = Labelled.Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + Count(ref count));
        return new Result(text, count);
    }

    static string Count(ref int count) { count++; return Marker; }

    static bool Luhn(string value)
    {
        var digits = value.Where(char.IsDigit).Select(c => c - '0').Reverse().ToList();
        var sum = digits.Select((d, i) => i % 2 == 1 ? (d * 2 > 9 ? d * 2 - 9 : d * 2) : d).Sum();
        return sum % 10 == 0;
    }
}
