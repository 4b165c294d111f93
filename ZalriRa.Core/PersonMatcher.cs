/*
 * Scores each person against the folded message text and returns the best match, or null. Per
 * person, Note keeps the highest-valued term found, with the earlier position breaking ties. An
 * alias containing '@' scores 100 and may match anywhere. A name of two or more words scores 80
 * and any other alias 60. A first name scores 30 when it has at least three letters and belongs to
 * no one else. Across people the higher score wins, then the earlier position, and a full tie
 * keeps whoever is listed first.
 */
using System.Text.RegularExpressions;

namespace ZalriRa.Core;

/// <summary>Finds which person a message is about, by name or alias. An email address is as unmistakable as a
/// name gets, and someone's first name counts when nothing else matches — that's how "I saw Ross today" opens
/// Ross's card even though the memory file lists him by his full name. What it won't do is guess between two people
/// sharing a first name: the first name alone then matches neither.</summary>
public static class PersonMatcher
{
    public static Person? Match(string text, IReadOnlyList<Person> people)
    {
        var haystack = MemoryStore.Fold(text);
        // Empty folded text or an empty list returns null.
        if (haystack.Length == 0 || people.Count == 0) return null;

        // How many people share a first name. One of them gets it; two means the name alone decides nothing.
        var firstNames = people.GroupBy(p => MemoryStore.Fold(p.FirstName)).ToDictionary(g => g.Key, g => g.Count());

        (Person person, int score, int position)? best = null;
        foreach (var person in people)
        {
            int score = 0, position = int.MaxValue;

            void Note(string term, int value, bool wholeWord = true)
            {
                // Folded before the length check, so a bare accented letter is judged the same as what it becomes.
                var folded = MemoryStore.Fold(term.Trim(' ', '\t'));
                // Terms shorter than two by Txt.Len are ignored.
                if (Txt.Len(folded) < 2) return;
                if (Find(folded, haystack, wholeWord) is not int at) return;
                if (value > score || (value == score && at < position)) { score = value; position = at; }
            }

            foreach (var alias in person.Aliases)
                Note(alias, alias.Contains('@') ? 100 : 60, wholeWord: !alias.Contains('@'));

            // Single-word names aren't scored at this level.
            if (person.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2)
                Note(person.Name, 80);

            var foldedFirst = MemoryStore.Fold(person.FirstName);
            // A first name shorter than three letters is too weak to count on its own.
            if (Txt.Len(foldedFirst) >= 3 && firstNames.TryGetValue(foldedFirst, out var sharing) && sharing == 1)
                Note(person.FirstName, 30);

            if (score == 0) continue;
            if (best is null)
            {
                best = (person, score, position);
                continue;
            }

            // Ties go to whoever appears first in the text — the person being discussed comes before a list.
            if (score > best.Value.score || (score == best.Value.score && position < best.Value.position))
                best = (person, score, position);
        }

        return best?.person;
    }

    // Word-bounded so "Ann" doesn't match inside "Banana", and punctuation-tolerant so "Charli, thanks" works.
    static int? Find(string term, string text, bool wholeWord)
    {
        // Escaping keeps dots or plus signs in a term literal; without the boundary lookarounds
        // the term matches at its first occurrence anywhere.
        var escaped = Regex.Escape(term);
        var pattern = wholeWord ? @"(?<![\p{L}\p{N}])" + escaped + @"(?![\p{L}\p{N}])" : escaped;
        var hit = Regex.Match(text, pattern);
        return hit.Success ? hit.Index : null;
    }
}
