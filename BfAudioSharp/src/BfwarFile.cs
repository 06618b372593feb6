/*
 * Parses a BFWAR wave archive. INFO and FILE blocks are both required, otherwise it throws. INFO's
 * count-prefixed list of 12-byte sized refs is walked, and each referenced span of the FILE body
 * is copied into Waves in table order. A null ref yields an empty array, so list indices stay
 * aligned with table entries.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BfAudioSharp;

/// <summary>
/// Wave archive (BFWAR): a table of plain BFWAV blobs.
/// </summary>
public sealed class BfwarFile
{
    public NwHeader Header = new();
    public List<byte[]> Waves = new();

    public static BfwarFile FromBinary(ReadOnlySpan<byte> d)
    {
        var f = new BfwarFile { Header = NwHeader.Read(d) };
        if (f.Header.Magic != "FWAR")
            throw new InvalidDataException("not a BFWAR");
        var r = new NwReader(d, f.Header.BigEndian);
        var info = f.Header.Find(NwBlockType.WarInfo) ?? throw new InvalidDataException("BFWAR without INFO");
        var file = f.Header.Find(NwBlockType.WarFile) ?? throw new InvalidDataException("BFWAR without FILE");
        int tb = info.Offset + 8;
        int n = (int)r.U32(tb);
        for (int i = 0; i < n; i++)
        {
            var sr = r.SizedRef(tb + 4 + i * 12);
            f.Waves.Add(sr.IsNull ? Array.Empty<byte>()
                : d.Slice(file.Offset + 8 + sr.Offset, (int)sr.Size).ToArray());
        }

        return f;
    }
}
