/*
 * Computes the reflected CRC-32 with polynomial 0xEDB88320, using a 256-entry table built once
 * when the class initializes.
 */
namespace BfAudioSharp;

/// <summary>The plain CRC-32 (PKZIP polynomial, reflected) a BWAV header stores.</summary>
internal static class Crc32
{
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var crc = i;
            for (var b = 0; b < 8; b++)
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            table[i] = crc;
        }
        return table;
    }

    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        // The xor on entry undoes the final xor of an earlier result, so passing 0 starts a fresh
        // CRC and passing a prior result continues it.
        crc ^= 0xFFFFFFFF;
        foreach (var b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}
