using CyviRio.Engine.Licensing;
using CyviRio.Engine.Output;

namespace CyviRio.Engine;

/// <summary>Réglages de construction du moteur.</summary>
public sealed class EngineOptions
{
    /// <summary>Dossier des données ; absent, le moteur prend l'emplacement par défaut.</summary>
    public string? DataDirectory { get; init; }

    /// <summary>
    /// These four switches default to true; only an explicit false turns one off.
    /// </summary>
    public bool InstallHooks { get; init; } = true;

    public bool EnableGamepad { get; init; } = true;

    public bool InjectInput { get; init; } = true;

    public bool HandleProcessExit { get; init; } = true;

    /// <summary>
    /// Internal, so only this assembly or one it grants access can set these overrides.
    /// </summary>
    internal bool ManualCore { get; init; }

    /// <summary>Sortie de remplacement.</summary>
    internal IOutputSink? SinkOverride { get; init; }

    internal ILicenceEnvironment? LicenceEnvironment { get; init; }

    internal ILicenceService? LicenceService { get; init; }

    internal string? LicencePublicKey { get; init; }

    /// <summary>Le dossier des données sous le profil itinérant de l'utilisateur.</summary>
    internal static string DefaultDataDirectory()
    {
        // ApplicationData is the roaming profile folder, so the data follows the user between
        // machines.
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(roaming, "Nebula");
    }
}
