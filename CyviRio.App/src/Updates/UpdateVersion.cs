using System.Globalization;

namespace CyviRio.App.Updates;

/// <summary>Versions en nombres pointés (1.2.0) : 1.10 passe après 1.9, une partie absente vaut 0.</summary>
internal static class UpdateVersion
{
    /// <summary>Vrai si <paramref name="candidate"/> est plus récente ; une version illisible ne l'est jamais.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        var a = Parse(candidate);
        var b = Parse(current);
        if (a is null || b is null) return false;
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static int[]? Parse(string text)
    {
        var parts = text.Trim().Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }
        return numbers;
    }
}
