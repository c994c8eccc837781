using System.Text;
using System.Text.RegularExpressions;

namespace Helpers;

public static class ClassStringExtensions
{
    private static readonly string[] LineBreaks = ["\r\n", "\n", "\r"];

    /// <summary>Splits on \r\n, \n or \r, keeping empty lines.</summary>
    public static string[] GetLines(this string text) => text.Split(LineBreaks, StringSplitOptions.None);

    /// <summary>Removes every leading occurrence of the word <paramref name="prefix"/> (ordinal).</summary>
    public static string TrimStart(this string text, string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return text;
        int start = 0;
        while (text.AsSpan(start).StartsWith(prefix, StringComparison.Ordinal))
            start += prefix.Length;
        return text[start..];
    }

    /// <summary>Removes every trailing occurrence of the word <paramref name="suffix"/> (ordinal).</summary>
    public static string TrimEnd(this string text, string suffix) => TrimEnd(text, suffix, int.MaxValue);

    /// <summary>Removes at most <paramref name="count"/> trailing occurrences of the word <paramref name="suffix"/> (ordinal).</summary>
    public static string TrimEnd(this string text, string suffix, int count)
    {
        if (string.IsNullOrEmpty(suffix)) return text;
        int end = text.Length;
        for (int i = 0; i < count && text.AsSpan(0, end).EndsWith(suffix, StringComparison.Ordinal); i++)
            end -= suffix.Length;
        return text[..end];
    }

    public static string WrapWithQuotes(this string text) => "\"" + text + "\"";

    /// <summary>Removes one surrounding pair of double quotes, if present.</summary>
    public static string UnwrapQuotes(this string text) =>
        text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    /// <summary>"[x]" gives ("x", true); any other text gives (text, false).</summary>
    public static (string, bool) UnwrapSqureBrakets(this string text) =>
        text.Length >= 2 && text[0] == '[' && text[^1] == ']' ? (text[1..^1], true) : (text, false);

    public static bool IgnoreCaseEquals(this string? text, string? other) =>
        string.Equals(text, other, StringComparison.OrdinalIgnoreCase);

    public static string FirstCharToUpper(this string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The text from <paramref name="from"/> up to, not including, <paramref name="to"/>; a negative <paramref name="to"/> means to the end.</summary>
    public static string SubstringBetween(this string text, ref int from, ref int to) =>
        text[from..(to < 0 ? text.Length : to)];

    /// <summary>In every match replaces only the captures of the named group by replace(captured text).</summary>
    public static string ReplaceGroup(this string text, Regex regex, string groupName, Func<string, string> replace) =>
        ReplaceGroups(text, regex, (groupName, replace));

    /// <summary>In every match replaces only the captures of the named groups, each by its own replace(captured text).</summary>
    public static string ReplaceGroups(this string text, Regex regex, params (string group, Func<string, string> replace)[] groups) =>
        regex.Replace(text, match =>
        {
            var captures = groups
                .SelectMany(g => match.Groups[g.group].Captures.Select(c => (capture: c, g.replace)))
                .OrderBy(c => c.capture.Index)
                .ThenByDescending(c => c.capture.Length);
            var result = new StringBuilder();
            int position = match.Index;
            foreach (var (capture, replace) in captures)
            {
                if (capture.Index < position) continue; // overlaps a capture already replaced
                result.Append(text, position, capture.Index - position).Append(replace(capture.Value));
                position = capture.Index + capture.Length;
            }
            return result.Append(text, position, match.Index + match.Length - position).ToString();
        });
}
