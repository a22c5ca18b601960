using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyviRio.Engine.Profiles;

/// <summary>
/// Source-generated serializer context for CyviRio.Engine JSON models.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip, Converters = [typeof(LenientInt32Converter)])]
[JsonSerializable(typeof(ProfileModel))]
[JsonSerializable(typeof(ProfileFileModel))]
[JsonSerializable(typeof(MacrosFileModel))]
[JsonSerializable(typeof(MacroModel))]
[JsonSerializable(typeof(SettingsModel))]
[JsonSerializable(typeof(ExportFileModel))]
internal sealed partial class EngineJson : JsonSerializerContext
{
}
