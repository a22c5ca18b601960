using System.Diagnostics.CodeAnalysis;
using CyviRio.Engine.Licensing;

namespace CyviRio.App.Updates;

/// <summary>Adresses acceptées pour les mises à jour : https, ou http seulement vers localhost (essais).</summary>
internal static class UpdatePolicy
{
    public static bool TryGetAllowedUrl(string raw, [NotNullWhen(true)] out Uri? uri)
        => Uri.TryCreate(raw, UriKind.Absolute, out uri) && HttpLicenceService.IsAllowed(uri);
}
