using System;
using System.Text;

namespace RunicStorage.Integration;

/// <summary>
/// Small helpers for counting items and spotting other mods that also craft from storage.
/// </summary>
internal static class IntegrationPolicy
{
    /// <summary>
    /// Saturating add of non-negative counts: a = int.MaxValue - 5 and b = 10 give min(5, 10) + a =
    /// int.MaxValue. Negative input throws.
    /// </summary>
    internal static int AddCount(int a, int b)
    {
        if (a < 0 || b < 0)
            throw new ArgumentOutOfRangeException();
        return Math.Min(int.MaxValue - a, b) + a;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased: "Craft-From Chest 2" becomes "craftfromchest2".
    /// </summary>
    internal static string Normalized(string value)
    {
        var text = new StringBuilder();
        foreach (var character in value)
            if (char.IsLetterOrDigit(character))
                text.Append(char.ToLowerInvariant(character));
        return text.ToString();
    }

    /// <summary>
    /// Expects a Normalized name and matches it against fixed substrings.
    /// </summary>
    internal static bool StorageConflict(string normalized) =>
        normalized.Contains("craftfromcontainer") ||
        normalized.Contains("craftfromchest") ||
        normalized.Contains("craftfromstorage") ||
        normalized.Contains("craftfromnearby") ||
        normalized.Contains("craftyboxes") ||
        normalized.Contains("pullfromcontainer") ||
        normalized.Contains("valheimplus");
}
