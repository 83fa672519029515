using System.Text.RegularExpressions;

namespace InfinityStones.Tests;

internal static class Listing
{
    /// <summary>The lines of `list` output that name the word.</summary>
    internal static string[] Lines(string output, string word) =>
        output.Split('\n').Where(l => Regex.IsMatch(l, @"^\d+ ") && l.Contains(word)).Select(l => l.Trim()).ToArray();

    /// <summary>The dollar value a `list` line shows.</summary>
    internal static int Value(string line) => int.Parse(Regex.Match(line, @"value \$(\d+)").Groups[1].Value);
}
