using System.Buffers.Binary;

namespace CyviRio.Engine.Input;

/// <summary>
/// The CRC-32 PlayStation reports carry: the reflected polynomial 0xEDB88320 with init/xorout 0xFFFFFFFF,
/// run over a seed byte and then the report.
/// </summary>
internal static class PlayStationCrc
{
    public const byte InputSeed = 0xA1;
    public const int ReportLength = 78;

    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; ++i)
        {
            var c = i;
            for (var k = 0; k < 8; ++k)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    /// <summary>Running update over raw bytes (no per-call init/final). For continuing after a seed.</summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        var table = Table;
        foreach (var b in data)
            crc = table[(crc ^ b) & 0xFFu] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// The CRC of <paramref name="seed"/> followed by <paramref name="data"/>, with the usual initial value and final
    /// inversion.
    /// </summary>
    public static uint Compute(byte seed, ReadOnlySpan<byte> data)
    {
        // This is the initial value 0xFFFFFFFF updated by the seed byte, the same as
        // Update(0xFFFFFFFF, [seed]).
        var crc = Table[(0xFFFFFFFFu ^ seed) & 0xFFu] ^ (0xFFFFFFFFu >> 8);
        return ~Update(crc, data);
    }

    /// <summary>
    /// Checks the CRC an input report carries after its first 74 bytes.
    /// </summary>
    public static bool Check(ReadOnlySpan<byte> report)
    {
        // A report too short to hold the CRC fails the check.
        if (report.Length < ReportLength)
            return false;

        // The trailing CRC is a little-endian u32 at offset 74.
        var observed = BinaryPrimitives.ReadUInt32LittleEndian(report.Slice(74, 4));
        // Bytes 0 to 73 are covered and the CRC occupies bytes 74 to 77, which makes the 78-byte
        // ReportLength.
        return Compute(InputSeed, report.Slice(0, 74)) == observed;
    }
}

/// <summary>
/// Checks the CRC of input reports until too many fail in a row, then stops checking and accepts every report.
/// </summary>
internal struct CrcGuard
{
    /// <summary>
    /// The number of failures in a row after which checking stops.
    /// </summary>
    public const int GiveUpAfter = 30;
    /// <summary>
    /// A struct, so it must be passed by ref, as the decoders take it. A copy would lose the count
    /// and the Disabled flag.
    /// </summary>
    public int ConsecutiveFailures;
    public bool Disabled;

    /// <summary>Whether a report should be acted on.</summary>
    public bool Accept(ReadOnlySpan<byte> report)
    {
        // Nothing here ever clears Disabled, so once set it stays set.
        if (Disabled)
            return true;

        if (PlayStationCrc.Check(report))
        {
            ConsecutiveFailures = 0;
            return true;
        }

        // The 30th failure in a row is itself accepted. Any passing report resets the count to 0.
        if (++ConsecutiveFailures >= GiveUpAfter)
        {
            Disabled = true;
            return true;
        }

        return false;
    }
}
