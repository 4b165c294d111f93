/*
 * Scans message text with one case-insensitive regex whose alternatives cover relative words,
 * weekdays, month and day in either order, "the Nth" and slash dates, then resolves each match
 * against today's local date. FirstMatch walks matches in text order and passes each one to
 * Resolve, which tests the named groups in the same order as the alternatives. Every date built
 * from numbers goes through SafeDate, so an impossible day gives null instead of an exception, and
 * FirstMatch then moves on to the next match. Each phrase kind has its own rule for rolling a past
 * date forward.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

/// <summary>Finds plain-language date phrases in message text and resolves them to calendar days.</summary>
public static class DateDetector
{
    /// <summary>Returns the first phrase that resolves to a date, as noon local time converted to UTC.</summary>
    public static Found? FirstMatch(string text, DateTime localNow)
    {
        foreach (Match match in Pattern.Matches(text))
        {
            // Only the date part of localNow is passed on, so the time of day never changes which
            // day is picked.
            DateTime? day = Resolve(match, localNow.Date);
            if (day is null)
            {
                continue;
            }

            // Noon local time keeps the UTC value on the same calendar date for any zone less than
            // 12 hours from UTC.
            var local = DateTime.SpecifyKind(day.Value.AddHours(12), DateTimeKind.Local);
            return new Found(match.Index, match.Length, local.ToUniversalTime());
        }

        return null;
    }

    /// <summary>Offset and length of the phrase in the text, and the resolved date in UTC.</summary>
    public sealed record Found(int Index, int Length, DateTime Date);

    /// <summary>
    /// The short forms follow the full names. Resolve maps any weekday by its first three letters,
    /// so "tues" and "thurs" land on the right day.
    /// </summary>
    private const string Weekday = "(?:sunday|monday|tuesday|wednesday|thursday|friday|saturday|tues|thurs)";

    /// <summary>
    /// The optional trailing dot lets "Sept." match. MonthDay strips it before the lookup.
    /// </summary>
    private const string Month =
        @"(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?";

    /// <summary>
    /// The order follows DayOfWeek numbering (Sunday = 0), so an index can be compared directly
    /// with today.DayOfWeek.
    /// </summary>
    private static readonly string[] Weekdays =
    [
        "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday",
    ];

    /// <summary>
    /// A month's index plus one is its month number.
    /// </summary>
    private static readonly string[] Months =
    [
        "january", "february", "march", "april", "may", "june",
        "july", "august", "september", "october", "november", "december",
    ];

    /// <summary>
    /// The "the Nth" form needs an ordinal suffix, so "the 5" alone does not match. Slash dates
    /// need a slash, so bare numbers are never read as dates.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"(?i)\b(?:"
        + @"(?<rel>today|tonight|tomorrow|tmrw|next\s+week|end\s+of\s+(?:the\s+)?(?:day|week))\b"
        + @"|(?:(?<mod>next|this|coming)\s+)?(?<wd>" + Weekday + @")\b"
        + @"|(?<m1>" + Month + @")\s+(?<d1>\d{1,2})(?:st|nd|rd|th)?\b"
        + @"|(?:the\s+)?(?<d2>\d{1,2})(?:st|nd|rd|th)?(?:\s+of)?\s+(?<m2>" + Month + @")\b"
        + @"|the\s+(?<d3>\d{1,2})(?:st|nd|rd|th)\b"
        + @"|(?<n1>\d{1,2})/(?<n2>\d{1,2})(?:/(?<y>\d{2,4}))?\b"
        + ")",
        RegexOptions.CultureInvariant);

    private static DateTime? Resolve(Match match, DateTime today)
    {
        if (match.Groups["rel"].Success)
        {
            // Collapsing runs of whitespace lets "next   week" and "end of  day" compare equal to
            // the single-spaced literals.
            var raw = Regex.Replace(match.Groups["rel"].Value.ToLowerInvariant(), @"\s+", " ");
            if (raw is "today" or "tonight")
            {
                return today;
            }

            if (raw is "tomorrow" or "tmrw")
            {
                return today.AddDays(1);
            }

            if (raw is "next week")
            {
                // Gives the next Monday, always at least one day ahead. For a Wednesday (3):
                // (3+6)%7 = 2, so 7-2 = 5 days. For a Monday the result is 7.
                return today.AddDays(7 - ((int)today.DayOfWeek + 6) % 7);
            }

            if (raw is "end of the day" or "end of day")
            {
                return today;
            }

            // "end of week" / "end of the week": the coming Friday.
            return today.AddDays((5 - (int)today.DayOfWeek + 7) % 7);
        }

        if (match.Groups["wd"].Success)
        {
            var raw = match.Groups["wd"].Value.ToLowerInvariant();
            // Comparing three-letter prefixes maps "thurs" to "thu", which is thursday at index 4.
            var target = Array.FindIndex(Weekdays, d => d.StartsWith(raw[..3], StringComparison.Ordinal));
            if (target < 0)
            {
                return null;
            }

            // Days forward to the target, from 0 to 6. With today Wednesday (3) and "monday" (1):
            // (1-3+7)%7 = 5.
            var delta = (target - (int)today.DayOfWeek + 7) % 7;
            if (match.Groups["mod"].Success
                && match.Groups["mod"].Value.ToLowerInvariant() == "next"
                && delta == 0)
            {
                delta = 7;
            }

            // A named weekday that is today always means one week ahead, with or without "this" or
            // "coming".
            if (delta == 0)
            {
                delta = 7;
            }

            return today.AddDays(delta);
        }

        if (match.Groups["m1"].Success)
        {
            return MonthDay(match.Groups["m1"].Value, match.Groups["d1"].Value, today);
        }

        if (match.Groups["m2"].Success)
        {
            return MonthDay(match.Groups["m2"].Value, match.Groups["d2"].Value, today);
        }

        if (match.Groups["d3"].Success)
        {
            var day = int.Parse(match.Groups["d3"].Value, CultureInfo.InvariantCulture);
            if (day < 1 || day > 31)
            {
                return null;
            }

            // Example: on the 20th, "the 5th" rolls to the 5th of next month. A day missing from
            // the current month, such as the 31st in April, gives null with no retry.
            var dated = SafeDate(today.Year, today.Month, day);
            if (dated != null && dated.Value < today)
            {
                dated = SafeDate(today.AddMonths(1).Year, today.AddMonths(1).Month, day);
            }

            return dated;
        }

        if (match.Groups["n1"].Success)
        {
            var x = int.Parse(match.Groups["n1"].Value, CultureInfo.InvariantCulture);
            var y = int.Parse(match.Groups["n2"].Value, CultureInfo.InvariantCulture);
            // The current culture's short date pattern decides the order:
            // day-first cultures read 23/4 as day/month, others read 6/30 as month/day.
            if (CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern
                .TrimStart().StartsWith("d", StringComparison.OrdinalIgnoreCase))
            {
                (x, y) = (y, x);
            }

            // A two-digit year is read as 20yy, so "6/30/24" gives 2024. Otherwise the current
            // year is used.
            var year = today.Year;
            if (match.Groups["y"].Success)
            {
                var yy = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
                year = yy < 100 ? 2000 + yy : yy;
            }

            var numeric = SafeDate(year, x, y);
            // Only a date with no year is moved to next year when it is already past. An explicit
            // year is kept even if it is in the past.
            if (numeric != null && !match.Groups["y"].Success && numeric.Value < today)
            {
                numeric = SafeDate(year + 1, x, y);
            }

            return numeric;
        }

        return null;
    }

    private static DateTime? MonthDay(string monthText, string dayText, DateTime today)
    {
        var key = monthText.ToLowerInvariant().TrimEnd('.');
        // Plus one turns the index into a month number. A failed lookup gives 0, which the check
        // below rejects.
        var rawMonth = Array.FindIndex(Months, m => m.StartsWith(key[..Math.Min(3, key.Length)], StringComparison.Ordinal)) + 1;
        var day = int.Parse(dayText, CultureInfo.InvariantCulture);
        if (rawMonth < 1)
        {
            return null;
        }

        var dated = SafeDate(today.Year, rawMonth, day);
        // A date more than 30 days in the past moves to next year. On March 15, "Feb 1" becomes
        // next February, but "Mar 1" stays this year.
        if (dated is not null && dated.Value < today.AddDays(-30))
        {
            dated = SafeDate(today.Year + 1, rawMonth, day);
        }

        return dated;
    }

    private static DateTime? SafeDate(int year, int month, int day)
    {
        // The month check comes first and short-circuits, so DaysInMonth, which leap years affect
        // (Feb 29, 2025 gives null), is only reached with a valid month.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return null;
        }

        return new DateTime(year, month, day);
    }
}
