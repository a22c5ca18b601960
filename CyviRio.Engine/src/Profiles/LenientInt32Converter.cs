using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyviRio.Engine.Profiles;

/// <summary>
/// Lecture tolérante de tout entier des modèles : une fraction est arrondie (12.6 → 13), une
/// chaîne numérique est lue ("120" → 120), un nombre hors plage est borné, tout autre jeton
/// donne 0 sans faire échouer le fichier. L'écriture reste un nombre brut.
/// </summary>
internal sealed class LenientInt32Converter : JsonConverter<int>
{
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                if (reader.TryGetInt32(out var number)) return number;
                return reader.TryGetDouble(out var real) ? Bound(real) : 0;
            case JsonTokenType.String:
                return double.TryParse(reader.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? Bound(parsed) : 0;
            default:
                // Un objet ou un tableau est sauté en entier : le reste du fichier se lit encore.
                reader.Skip();
                return 0;
        }
    }

    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        => writer.WriteNumberValue(value);

    private static int Bound(double value) =>
        double.IsNaN(value) ? 0 : (int)Math.Round(Math.Clamp(value, int.MinValue, int.MaxValue));
}
