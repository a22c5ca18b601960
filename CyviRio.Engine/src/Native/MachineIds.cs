using System.Runtime.InteropServices;
using System.Text;

namespace CyviRio.Engine.Native;

// ════════════════════════════════════════════════════════════════════════════
//  MachineIds — deux empreintes du PC pour la licence.
//
//  L'UUID vient du BIOS/UEFI de la carte mère (table SMBIOS type 1), lu via
//  GetSystemFirmwareTable ; le MachineGuid vient du registre (vue 64 bits).
//  Chacune est hachée (SHA-256 avec préfixe). Les UUID génériques (tout à
//  zéro, tout à 0xFF ou valeurs de remplissage connues) sont ignorés.
//  Si aucune empreinte n'est lisible, une valeur de secours fixe est hachée
//  à la place du MachineGuid et un avertissement est journalisé.
// ════════════════════════════════════════════════════════════════════════════
internal static class MachineIds
{
    private const uint ProviderRsmb = 0x52534D42;      // 'RSMB'
    /// <summary>
    /// The RSMB buffer begins with an 8-byte header (calling method, version bytes, table length),
    /// and the first structure follows it.
    /// </summary>
    private const int SmbiosHeaderSize = 8;
    /// <summary>
    /// A type 1 structure holds a 4-byte header, four string indices and then the 16-byte UUID, so
    /// it needs a length of at least 24.
    /// </summary>
    private const int UuidOffset = 8;                  // dans la structure type 1

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint firmwareTableProviderSignature, uint firmwareTableId, byte[]? buffer, uint bufferSize);

    public static CyviRio.Engine.Licensing.MachinePieces Read()
    {
        string firmware = string.Empty, guid = string.Empty;

        // L'échec est journalisé, jamais muet.
        try
        {
            var raw = ReadUuid();
            // The hash covers the lowercase hex of the 16 raw bytes. A generic or missing UUID
            // leaves firmware empty.
            if (raw is not null) { firmware = Hash(Convert.ToHexStringLower(raw)); }
        }
        catch (Exception ex) { CyviRio.Engine.Runtime.EngineLog.Warn($"Licence : UUID du PC illisible ({ex.GetType().Name})"); }

        // This read has its own try block, so a failure in one source still keeps the other.
        try
        {
            var mg = ReadMachineGuid();
            // The value is trimmed and lowercased so that whitespace or case differences in the
            // registry value hash the same.
            if (!string.IsNullOrWhiteSpace(mg)) { guid = Hash(mg.Trim().ToLowerInvariant()); }
        }
        catch (Exception ex) { CyviRio.Engine.Runtime.EngineLog.Warn($"Licence : MachineGuid illisible ({ex.GetType().Name})"); }

        // An empty string means "not read". Every machine where both reads fail gets this same
        // fallback hash.
        if (firmware.Length == 0 && guid.Length == 0)
        {
            guid = Hash("nebula-sans-empreinte");
            CyviRio.Engine.Runtime.EngineLog.Warn("Licence : aucune empreinte du PC lisible, valeur de secours.");
        }

        return new CyviRio.Engine.Licensing.MachinePieces(firmware, guid);
    }

    /// <summary>SHA-256 (hex minuscule) de la valeur préfixée.</summary>
    internal static string Hash(string raw)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"nebula:{raw}")));

    // Vue 64 bits du registre, quel que soit le processus.
    private static string? ReadMachineGuid()
    {
        using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    private static byte[]? ReadUuid()
    {
        // Called first with a null buffer, it returns the required size. A result of 0 means there
        // is no table or the call failed.
        uint size = GetSystemFirmwareTable(ProviderRsmb, 0, null, 0);
        if (size == 0) return null;
        var buffer = new byte[size];
        if (GetSystemFirmwareTable(ProviderRsmb, 0, buffer, size) == 0) return null;

        return ParseUuid(buffer);
    }

    /// <summary>Extrait les 16 octets du champ UUID de la table type 1.</summary>
    internal static byte[]? ParseUuid(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < SmbiosHeaderSize) return null;
        int offset = SmbiosHeaderSize;
        // Each structure must have at least its 4-byte header (type, length, handle) inside the
        // buffer.
        while (offset + 4 <= raw.Length)
        {
            byte type = raw[offset];
            byte structLen = raw[offset + 1];
            // A length below 4 or one running past the end means the table is corrupt, so parsing
            // stops instead of reading out of range.
            if (structLen < 4 || offset + structLen > raw.Length) return null;

            if (type == 1 && structLen >= UuidOffset + 16)
            {
                var uuid = raw.Slice(offset + UuidOffset, 16).ToArray();
                // Les valeurs génériques rendraient la clé identique sur des
                // machines différentes : inutilisables.
                return IsGeneric(uuid) ? null : uuid;
            }
            // Type 127 ends the table, so no type 1 structure comes after it.
            if (type == 127) return null;

            // The formatted area is followed by a string set that ends in two zero bytes. For
            // example, a structure at 8 with length 27 and no strings has zeros at 35 and 36, so
            // the next structure starts at 37.
            int next = offset + structLen;
            while (next + 1 < raw.Length && !(raw[next] == 0 && raw[next + 1] == 0)) next++;
            offset = next + 2;
        }
        return null;
    }

    // UUID non défini (tout à zéro ou tout à 0xFF) ou valeurs de remplissage connues.
    internal static bool IsGeneric(ReadOnlySpan<byte> uuid)
    {
        // Any length other than 16 is treated as unusable.
        if (uuid.Length != 16) return true;
        bool allZero = true, allFf = true;
        foreach (var b in uuid) { allZero &= b == 0x00; allFf &= b == 0xFF; }
        if (allZero || allFf) return true;

        var hex = Convert.ToHexString(uuid);
        // Convert.ToHexString returns uppercase, so these constants must stay uppercase to match.
        return hex is "03000200040005000006000700080009" or "00020003000400050006000700080009";
    }
}
