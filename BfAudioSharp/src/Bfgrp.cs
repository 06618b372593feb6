using System;
using System.Collections.Generic;
using System.IO;

namespace BfAudioSharp;

/// <summary>One embedded file in a BFGRP (a complete BFWAV/BFSTM/BFSEQ).</summary>
public sealed class BfgrpEntry
{
    public uint FileId;
    public NwSizedRef Location;

    /// <summary>Raw embedded bytes; null when the entry has no data in the FILE block.</summary>
    public byte[]? Data;
}

/// <summary>
/// Group (BFGRP): a set of embedded files extracted as one load unit, plus a
/// dependency list of (file, group) pairs it needs resolved first.
/// </summary>
public sealed class BfgrpFile
{
    public NwHeader Header = new();
    public List<BfgrpEntry> Entries = new();
    public List<(uint File, uint Group)> Dependencies = new();

    public static BfgrpFile FromBinary(ReadOnlySpan<byte> d)
    {
        var f = new BfgrpFile { Header = NwHeader.Read(d) };
        if (f.Header.Magic != "FGRP")
            throw new InvalidDataException("not a BFGRP");
        var r = new NwReader(d, f.Header.BigEndian);

        // Optional on both sides: a group with dependencies but no embedded
        // files has no FILE block, and one with files but no DEPS has no
        // dependency block.
        var file = f.Header.Find(NwBlockType.GrpFile);
        if (f.Header.Find(NwBlockType.GrpInfo) is { } info)
        {
            // Skip the 8-byte block header; ref-table offsets, and the entry fields they point to,
            // are relative to the block body.
            int tb = info.Offset + 8;
            foreach (var e in r.RefTable(tb))
            {
                int at = tb + e.Offset;
                var g = new BfgrpEntry { FileId = r.U32(at), Location = r.SizedRef(at + 4) };
                // Data stays null when the location is null, the size is zero, or there is no FILE
                // block. Location offsets count from the FILE body, past its 8-byte header.
                if (!g.Location.IsNull && file is { } fb && g.Location.Size > 0)
                    g.Data = d.Slice(fb.Offset + 8 + g.Location.Offset, (int)g.Location.Size).ToArray();
                f.Entries.Add(g);
            }
        }

        if (f.Header.Find(NwBlockType.GrpDeps) is { } deps)
        {
            int tb = deps.Offset + 8;
            foreach (var e in r.RefTable(tb))
                f.Dependencies.Add((r.U32(tb + e.Offset), r.U32(tb + e.Offset + 4)));
        }

        return f;
    }
}
