/*
 * Parses the common header of these audio files. Endianness comes from the mark at offset 4, then
 * the sizes and version are read. After that comes a table of 12-byte block entries (type, offset,
 * size) starting at 0x14.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace BfAudioSharp;

public sealed class NwHeader {
    public string Magic = "";
    public bool BigEndian;
    public ushort HeaderSize;
    public uint Version;
    public uint FileSize;
    public List<NwBlock> Blocks = [];

    // The version as dotted quad.
    public string VersionString => $"{Version >> 24}.{(Version >> 16) & 0xff}.{(Version >> 8) & 0xff}.{Version & 0xff}";

    public static NwHeader Read(ReadOnlySpan<byte> d) {
        bool big = NwReader.IsBig(d, 4);
        var r = new NwReader(d, big);
        var header = new NwHeader {
            Magic = r.Magic(0),
            BigEndian = big,
            HeaderSize = r.U16(0x06),
            Version = r.U32(0x08),
            FileSize = r.U32(0x0c)
        };
        int count = r.U16(0x10);
        for (int i = 0; i < count; i++) {
            int at = 0x14 + i * 12;
            header.Blocks.Add(new NwBlock(r.U16(at), r.S32(at + 0x04), (int)r.U32(at + 0x08)));
        }
        return header;
    }

    /// <summary>
    /// Returns the first entry of that type whose offset is not -1, so entries marked -1 are
    /// skipped. Returns null if none match.
    /// </summary>
    public NwBlock? Find(ushort type) {
        foreach (var b in Blocks) {
            if (b.Type == type && b.Offset != -1)
                return b;
        }
        return null;
    }

    /// <summary>
    /// Reads only the file-size field at 0x0c, with the same endianness check, without parsing the
    /// block table.
    /// </summary>
    public static int Length(ReadOnlySpan<byte> d) => (int)new NwReader(d, NwReader.IsBig(d, 4)).U32(0x0c);
}
