namespace CyviRio.App.Updates;

/// <summary>Ce que le démarrage fait de l'essai d'une mise à jour.</summary>
internal enum TrialStart
{
    /// <summary>Rien à faire maintenant (version refusée : la note reste).</summary>
    None,

    /// <summary>La nouvelle version démarre son essai.</summary>
    Attempt,

    /// <summary>Elle s'est arrêtée pendant son essai : retour à l'ancienne version.</summary>
    Cancelled,

    /// <summary>Essai d'une autre version ou périmé : oublié.</summary>
    Forget,
}
