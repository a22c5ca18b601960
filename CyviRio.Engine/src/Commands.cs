namespace CyviRio.Engine;

/// <summary>
/// Refus d'une commande, avec son message en français et en anglais.
/// </summary>
public sealed class EngineRequestException(string messageFr, string messageEn) : Exception(messageFr)
{
    /// <summary>Le texte dans la langue de la fenêtre.</summary>
    public string For(bool english) => english ? MessageEn : MessageFr;

    /// <summary>Copie française, reprise telle quelle pour les surfaces qui n'ont pas de langue.</summary>
    public string MessageFr { get; } = messageFr;

    /// <summary>Copie anglaise.</summary>
    public string MessageEn { get; } = messageEn;
}

/// <summary>Réponse de l'enregistrement sous.</summary>
public readonly record struct FileSaveResult(bool Saved, string? Path);
