namespace CyviRio.Engine.Licensing;

/// <summary>Un emplacement de texte (registre ou fichier) ; une lecture qui échoue vaut absent.</summary>
internal interface ILicenceSlot
{
    string Name { get; }

    string? Read();

    void Write(string text);

    void Delete();
}
