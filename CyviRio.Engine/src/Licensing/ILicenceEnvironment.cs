namespace CyviRio.Engine.Licensing;

/// <summary>Ce que la licence lit de la machine : l'heure, les empreintes et les emplacements.</summary>
internal interface ILicenceEnvironment
{
    DateTime UtcNow { get; }

    /// <summary>Temps monotone en millisecondes, insensible aux changements d'horloge.</summary>
    long MonotonicMs { get; }

    MachinePieces Machine { get; }

    string MachineName { get; }

    /// <summary>Les emplacements des marques d'essai.</summary>
    IReadOnlyList<ILicenceSlot> MarkSlots { get; }

    /// <summary>Les emplacements du certificat.</summary>
    IReadOnlyList<ILicenceSlot> CertificateSlots { get; }
}
