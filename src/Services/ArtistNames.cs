/*
 * Splits an artist credit string into separate names, dropping blanks and case-insensitive
 * duplicates, with the first spelling kept.
 */
using System.Text.RegularExpressions;

namespace SoundyNative.Services;

/// <summary>
/// Имена артистов из поля вида «Imagine Dragons, JID» / «А • Б».
/// </summary>
public static class ArtistNames
{
    /// <summary>
    /// An ampersand splits only when it has whitespace on both sides, so "A&amp;B" stays one name,
    /// while "A feat. B" gives A and B.
    /// </summary>
    private static readonly Regex Separators = new(@"\s*,\s*|\s*•\s*|\s+&\s+|\s+(?:feat\.?|ft\.?)\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<string> Split(string? credit)
        => string.IsNullOrWhiteSpace(credit)
            ? new()
            : Separators.Split(credit.TrimStart('●', ' ', '•').Trim())
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
}
