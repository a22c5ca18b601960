/*
 * Gives the licence engine Windows clocks, a machine identity read once, and two ordered lists of
 * storage slots: trial marks and licence certificates. Create picks the slots, either a test
 * layout of files under the test folder or the machine layout, which mixes a per-user registry
 * value with files in per-user and all-users application data. Each slot class reads, writes and
 * deletes one location. A failed read returns null, and a failed write or delete is only logged,
 * so callers see an unreadable store as absent.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;
using CyviRio.Engine.Native;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Licensing;

// --- environnement Windows de la licence : horloges, stockages, identité des machines
//
// le seul côté du moteur qui touche Windows : registre et fichiers.
sealed class WindowsLicenceEnvironment : ILicenceEnvironment
{
    /// <summary>
    /// The machine ids are read on the first access to Machine and then reused for later calls.
    /// </summary>
    readonly Lazy<MachinePieces> _machine = new(MachineIds.Read);

    WindowsLicenceEnvironment(
        IReadOnlyList<ILicenceSlot> marks,
        IReadOnlyList<ILicenceSlot> certificates)
    {
        MarkSlots = marks;
        CertificateSlots = certificates;
    }

    /// <summary>
    /// The confined file layout is used only when a test directory is given and the public key
    /// fails IsValidPublicKey. With a test directory and a valid key, the machine stores are used
    /// and a read-only test certificate is added.
    /// </summary>
    public static ILicenceEnvironment Create(string? testDirectory, string publicKey)
    {
        // chemin de test : écritures confinées à <test>/licence/, les stockages
        // machine (registre, dossiers utilisateur) sont coupés.
        if (testDirectory is not null && !LicenceCertificate.IsValidPublicKey(publicKey))
        {
            var folder = Path.Combine(testDirectory, "licence");
            return new WindowsLicenceEnvironment(
                [
                    new FileLicenceSlot(Path.Combine(folder, "marque-1.dat")),
                    new FileLicenceSlot(Path.Combine(folder, "marque-2.dat")),
                    new FileLicenceSlot(Path.Combine(folder, "marque-3.dat")),
                ],
                [
                    new FileLicenceSlot(Path.Combine(folder, "licence-1.cert")),
                    new FileLicenceSlot(Path.Combine(folder, "licence-2.cert")),
                ]);
        }

        var localUser = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nebula");
        var allUsers = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Nebula");
        var certificates = new List<ILicenceSlot>
        {
            new FileLicenceSlot(Path.Combine(localUser, "licence.cert")),
            new FileLicenceSlot(Path.Combine(allUsers, "licence.cert")),
        };
        // Inserting at index 0 puts the test certificate ahead of the per-user and all-users
        // certificates, so it comes first in list order.
        if (testDirectory is not null)
            certificates.Insert(0, new ReadOnlyFileLicenceSlot(Path.Combine(
                testDirectory, "licence-test.cert")));
        // There are three mark slots in this order: the registry value "Trial", then the per-user
        // file, then the all-users file.
        return new WindowsLicenceEnvironment(
            [
                new RegistryLicenceSlot("Trial"),
                new FileLicenceSlot(Path.Combine(localUser, "licence.dat")),
                new FileLicenceSlot(Path.Combine(allUsers, "licence.dat")),
            ],
            certificates);
    }

    public DateTime UtcNow => DateTime.UtcNow;
    /// <summary>
    /// TickCount64 counts milliseconds since the system started. Unlike UtcNow, it does not move
    /// when the user changes the wall clock.
    /// </summary>
    public long MonotonicMs => Environment.TickCount64;
    public MachinePieces Machine => _machine.Value;
    public string MachineName => Environment.MachineName;
    public IReadOnlyList<ILicenceSlot> MarkSlots { get; }
    public IReadOnlyList<ILicenceSlot> CertificateSlots { get; }
}

// --- stockages Windows : registre HKCU et fichiers
//
// la lecture échoue en « absent » en journalisant ; l'écriture se
// tait en journalisant — un état illisible ou non écrit rend la
// licence inactive sans planter l'éditeur (ADR 019).

sealed class FileLicenceSlot(string path) : ILicenceSlot
{
    public string Path { get; } = path;
    public string Name => Path;

    public string? Read()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            // A file larger than 8 KiB is treated as absent and is not read.
            if (new FileInfo(Path).Length > 8 * 1024) return null;
            return File.ReadAllText(Path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            EngineLog.Warn($"Licence : lecture impossible de {Path} ({e.Message})");
            return null;
        }
    }

    public void Write(string text)
    {
        try
        {
            var directory = System.IO.Path.GetDirectoryName(Path);
            // GetDirectoryName returns null for a root path. CreateDirectory does nothing if the
            // folder already exists.
            if (directory is not null) Directory.CreateDirectory(directory);
            File.WriteAllText(Path, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            EngineLog.Warn($"Licence : écriture impossible de {Path} ({e.Message})");
        }
    }

    public void Delete()
    {
        // File.Delete does not throw when the file itself is missing. A missing folder raises
        // DirectoryNotFoundException, an IOException, which is logged.
        try { File.Delete(Path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            EngineLog.Warn($"Licence : suppression impossible de {Path} ({e.Message})");
        }
    }
}

// --- stockage certificat de licence en lecture seule
//
// le produit ne fait que lire ce fichier : écriture et suppression
// sont sans effet.

sealed class ReadOnlyFileLicenceSlot(string path) : ILicenceSlot
{
    readonly FileLicenceSlot _file = new(path);
    public string Name => _file.Name;
    public string? Read() => _file.Read();
    public void Write(string text) { } // lecture seule : jamais écrit
    /// <summary>
    /// Delete has no effect either, so the file is never removed from here.
    /// </summary>
    public void Delete() { }
}

// --- stockage licence en registre utilisateur (HKCU)
//
// valeurs en REG_SZ ; une valeur d'un autre type se lit comme absente.

sealed class RegistryLicenceSlot(string value) : ILicenceSlot
{
    const string KeyPath = @"Software\Nebula";
    readonly string _value = value;

    // Open/Create/DeleteValue lèvent Security/IO/UnauthorizedAccess : on les journalise
    public string Name => "HKCU\\" + KeyPath + "\\" + _value;

    public string? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key gives null through ?., and a value that is not a string becomes null
            // through as.
            return key?.GetValue(_value) as string;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            EngineLog.Warn($"Licence : lecture impossible de {Name} ({e.Message})");
            return null;
        }
    }

    public void Write(string text)
    {
        try
        {
            // CreateSubKey opens the key for writing, or creates it if it is missing.
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath, true);
            key.SetValue(_value, text, RegistryValueKind.String);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            EngineLog.Warn($"Licence : écriture impossible de {Name} ({e.Message})");
        }
    }

    public void Delete()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath, true);
            // Passing false means a missing value is not an error, and a missing key is skipped by
            // ?.
            key?.DeleteValue(_value, false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
        {
            EngineLog.Warn($"Licence : suppression impossible de {Name} ({e.Message})");
        }
    }
}
