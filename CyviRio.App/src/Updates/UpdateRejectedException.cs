namespace CyviRio.App.Updates;

/// <summary>Une mise à jour refusée : manifeste, signature, taille ou empreinte qui ne vont pas.</summary>
internal sealed class UpdateRejectedException(string message) : Exception(message);
