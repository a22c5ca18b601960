/*
 * Reads JSON nodes leniently: each reader returns null unless the node is a value of the expected
 * JSON kind, so a missing field and a wrong type look the same to callers.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyviRio.Engine.Runtime;

/// <summary>Lectures tolérantes d'un nœud JSON : null quand il manque ou n'est pas du bon genre.</summary>
internal static class Json
{
    public static string? Str(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    public static string? Str(JsonObject? obj, string field) => obj is null ? null : Str(obj[field]);

    public static bool? Bool(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;

    public static int? Int(JsonNode? node)
    {
        // Numbers in the int range are rounded to even, so 2.6 gives 3, 2.5 gives 2 and 3e10 gives
        // null.
        return Double(node) is { } x && x >= int.MinValue && x <= int.MaxValue ? (int)Math.Round(x) : null;
    }

    public static double? Double(JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture)
            : null;
}
