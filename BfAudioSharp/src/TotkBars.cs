using System.Buffers.Binary;
using System.Text;

namespace BfAudioSharp;

/// <summary>
/// A BARS file holds a header, a table of name hashes and a table of entries,
/// each pointing at an AMTA (metadata) block and, optionally, an embedded BWAV
/// (audio) block by absolute offset.
/// </summary>
public sealed class TotkBars
{
    public List<TotkBarsEntry> Entries = [];

    /// <summary>
    /// Throws rather than returning zero so a truncated file fails at the first bad offset.
    /// </summary>
    static uint U32(ReadOnlySpan<byte> d, int at) =>
        at >= 0 && at + 4 <= d.Length ? BinaryPrimitives.ReadUInt32LittleEndian(d[at..])
        : throw new InvalidDataException($"The BARS file ends before offset 0x{at:x}.");
    // Sign-preserving reader for fields Nintendo uses -1 == "not present" in.
    static int S32(ReadOnlySpan<byte> d, int at) => (int)U32(d, at);
    static float F32(ReadOnlySpan<byte> d, int at) => BitConverter.UInt32BitsToSingle(U32(d, at));
    static string CString(ReadOnlySpan<byte> d, int at)
    {
        if (at < 0 || at >= d.Length) throw new InvalidDataException($"The BARS file ends before offset 0x{at:x}.");
        int end = d[at..].IndexOf((byte)0);
        return end < 0 ? throw new InvalidDataException("substring not found") : Encoding.UTF8.GetString(d.Slice(at, end));
    }
    public static bool IsBars(ReadOnlySpan<byte> data) => data.Length >= 4 && data[..4].SequenceEqual("BARS"u8);

    public static TotkBars Parse(ReadOnlySpan<byte> data)
    {
        if (!IsBars(data)) throw new InvalidDataException("Not a BARS file");
        // The entry count is at offset 12; the name-hash table follows the header,
        // then the entry table.
        int count = (int)U32(data, 12);
        int nameHash = 16;                     // UInt32 name hashes
        int blocks = 16 + count * 4;           // AMTA/BWAV offset pairs, 8 bytes each
        var result = new TotkBars();
        for (int i = 0; i < count; i++)
        {
            int blockOffset = (int)U32(data, blocks + i * 8);
            int bwavOff = S32(data, blocks + i * 8 + 4);
            // Offsets -1 and -2 both mark an entry with no embedded audio; so does a block whose
            // header doesn't fit, lacks BWAV magic, or reports itself as a dummy. All of these
            // collapse to -1 so callers test one sentinel.
            if (bwavOff is -1 or -2 || bwavOff + 14 > data.Length || !Bwav.IsBwav(data[bwavOff..]) || Bwav.IsDummy(data[bwavOff..])) bwavOff = -1;
            var meta = ParseAmta(data, blockOffset);
            result.Entries.Add(new TotkBarsEntry
            {
                Name = meta.Name,
                NameHash = U32(data, nameHash + i * 4),
                AmtaOffset = blockOffset,
                BwavOffset = bwavOff,
                Metadata = meta,
            });
        }
        return result;
    }

    static TotkAmta ParseAmta(ReadOnlySpan<byte> data, int amta)
    {
        if (amta < 0 || amta + 4 > data.Length || !data.Slice(amta, 4).SequenceEqual("AMTA"u8))
            throw new InvalidDataException($"Expected AMTA magic at offset 0x{amta:x}");
        // The version is the high byte of the 16-bit field at offset 6.
        int version = (BinaryPrimitives.ReadUInt16LittleEndian(data[(amta + 6)..]) >> 8) & 0xff;

        if (version >= 5)
        {
            uint vol         = U32(data, amta + 16);   // offset of the volume block (0 when absent)
            uint markerTable = U32(data, amta + 20);   // optional marker-table offset
            var v5 = new TotkAmta { ChannelCount = amta + 49 < data.Length ? data[amta + 49] : 0 };
            if (markerTable != 0)
            {
                // The marker-table offset is relative to the start of the AMTA block.
                int off = amta + (int)markerTable;
                uint n = U32(data, off);
                for (int j = 0; j < n; j++)
                {
                    int e = off + 4 + j * 0x10;
                    v5.Markers.Add(new TotkAmtaMarker
                    {
                        Id     = U32(data, e),
                        Name   = CString(data, e + 4 + (int)U32(data, e + 4)),
                        Start  = U32(data, e + 8),
                        Length = U32(data, e + 12),
                    });
                }
            }
            // The name is the sound path string, relative to its own offset field;
            // it stays empty when it can't be read.
            try
            {
                int soundPath = (int)U32(data, amta + 36);
                v5.Name = CString(data, amta + 36 + soundPath);
            }
            catch (InvalidDataException) { v5.Name = ""; }
            if (vol != 0)
            {
                v5.VolumeDb = F32(data, amta + (int)vol + 12);
                // Volumes at or below -100 dB are treated as silence rather than converted.
                v5.VolumeLinear = v5.VolumeDb > -100f ? Math.Pow(10, v5.VolumeDb / 20.0) : 0.0;
            }
            return v5;
        }

        int fileSec = amta + (int)U32(data, amta + 12);
        int markers = (int)U32(data, amta + 16);
        // v3 and later keep the STRG offset at 24, earlier versions at 20.
        int strgOffset = (int)U32(data, amta + (version >= 3 ? 24 : 20));
        if (strgOffset == 0) throw new InvalidDataException($"AMTA at 0x{amta:x}: STRG section offset is zero - cannot read asset name");
        // A zero STRG offset would point the string table back at the AMTA header, so it is
        // rejected above.
        int strg = amta + strgOffset + 8;                 // past the 8-byte block header
        int file = fileSec + 8;

        // Bit 2 of this byte is the loop flag.
        byte audioType = data[file + 11];
        var m = new TotkAmta
        {
            Name         = CString(data, strg + (int)U32(data, file)),
            AudioType    = data[file + 8] == 1 ? "Stream" : "Wave",
            ChannelCount = data[file + 9],
            SampleRate   = U32(data, file + 16),
            LoopStart    = U32(data, file + 20),
            SampleCount  = U32(data, file + 24),
            VolumeDb     = F32(data, file + 28),
            IsLooped     = (audioType & 0x04) != 0,
        };
        m.VolumeLinear = Math.Pow(10, m.VolumeDb / 20.0);
        // At most 8 tracks are read, whatever count the file gives.
        int trackCount = Math.Min(data[file + 10], (byte)8);
        for (int i = 0; i < trackCount; i++)
            m.StreamTracks.Add(new TotkAmtaTrack { ChannelCount = U32(data, file + 32 + i * 8), Volume = F32(data, file + 36 + i * 8) });
        if (version >= 4)
            m.AmplitudePeak = F32(data, file + 96);
        if (markers != 0)
        {
            int mb = amta + markers + 8;
            uint n = U32(data, mb);
            for (int j = 0; j < n; j++)
            {
                int e = mb + 4 + j * 0x10;
                m.Markers.Add(new TotkAmtaMarker
                {
                    Id     = U32(data, e),
                    Name   = CString(data, strg + (int)U32(data, e + 4)),
                    Start  = U32(data, e + 8),
                    Length = U32(data, e + 12),
                });
            }
        }
        return m;
    }

    /// <summary>The embedded BWAV block, or empty if the entry has none.</summary>
    public static ReadOnlySpan<byte> EmbeddedBwav(ReadOnlySpan<byte> data, TotkBarsEntry entry) =>
        entry.BwavOffset >= 0 ? data[entry.BwavOffset..] : default;

    /// <summary>
    /// Rebuild a BARS with selected embedded BWAV blocks replaced. Every other
    /// byte is preserved and offsets are rebased. Entries without an embedded
    /// BWAV (stream-only) can't be patched. Each BWAV block is padded to a
    /// 64-byte boundary.
    /// </summary>
    public static byte[] Rebuild(ReadOnlySpan<byte> data, IReadOnlyDictionary<int, byte[]> replacements)
    {
        if (!IsBars(data)) throw new InvalidDataException("Not a BARS file");
        int count = (int)U32(data, 12);
        int blocks = 16 + count * 4;        // AMTA/BWAV offset pairs

        var rawOffset = new int[count];
        for (int i = 0; i < count; i++) rawOffset[i] = S32(data, blocks + i * 8 + 4);
        foreach (var (idx, _) in replacements)
        {
            if (idx < 0 || idx >= count) throw new ArgumentOutOfRangeException(nameof(replacements), $"Entry index {idx} out of range (BARS has {count} entries)");
            if (!Bwav.IsBwav(replacements[idx])) throw new InvalidDataException($"Replacement for entry {idx} is not a BWAV");
            if (rawOffset[idx] is -1 or -2) throw new InvalidDataException($"Entry {idx} has no embedded BWAV to replace (stream-only entry; replace the romfs .bwav instead)");
        }

        // Unique BWAV offsets in file order.
        var offsets = rawOffset.Where(o => o is not (-1 or -2)).Distinct().Order().ToArray();
        if (offsets.Length == 0)
        {
            if (replacements.Count != 0) throw new InvalidDataException("BARS has no embedded BWAV blocks to replace");
            // With nothing to rebuild, a copy of the input is returned unchanged.
            return [.. data];
        }
        // Everything before the first BWAV block, including headers and AMTA blocks, is copied
        // verbatim, so no AMTA offsets need rebasing.
        int dataStart = offsets[0];

        var blocksByOffset = new Dictionary<int, byte[]>();
        for (int i = 0; i < offsets.Length; i++)
        {
            // A block runs up to the next distinct offset, so any trailing bytes between blocks
            // stay attached to the block before them; the last block runs to end of file.
            int end = i + 1 < offsets.Length ? offsets[i + 1] : data.Length;
            if (!data.Slice(offsets[i], 4).SequenceEqual("BWAV"u8)) throw new InvalidDataException($"No BWAV magic at offset 0x{offsets[i]:x}");
            blocksByOffset[offsets[i]] = [.. data[offsets[i]..end]];
        }
        // Replacements are keyed by original offset, so entries that share one BWAV block all
        // receive the same replacement, and a later entry in the dictionary overwrites an earlier
        // one for that shared block.
        foreach (var (idx, bytes) in replacements) blocksByOffset[rawOffset[idx]] = bytes;

        // Pad each block to a 64-byte boundary in the output.
        var dataArea = new List<byte>();
        var newOffsets = new Dictionary<int, int>();
        foreach (int o in offsets)
        {
            // Rounds the absolute output position up to a multiple of 64, e.g. position 0x1234
            // gets 12 pad bytes to reach 0x1240.
            int pad = (dataStart + dataArea.Count + 63) / 64 * 64 - (dataStart + dataArea.Count);
            dataArea.AddRange(new byte[pad]);
            newOffsets[o] = dataStart + dataArea.Count;
            dataArea.AddRange(blocksByOffset[o]);
        }

        var output = new byte[dataStart + dataArea.Count];
        data[..dataStart].CopyTo(output);
        dataArea.CopyTo(output, dataStart);
        // The header's file-size field at offset 4 must match the new length.
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(4), (uint)output.Length);
        for (int i = 0; i < count; i++)
            if (rawOffset[i] is not (-1 or -2))                         // keep the entry sentinels untouched
                BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(blocks + i * 8 + 4), newOffsets[rawOffset[i]]);
        return output;
    }

    /// <summary>
    /// Reads the raw offset without sentinel normalisation, so -1 and -2 stay distinct; the entry
    /// index isn't range-checked beyond the file length.
    /// </summary>
    public static int RawBwavOffset(ReadOnlySpan<byte> data, int entryIndex)
    {
        int count = (int)U32(data, 12);
        return S32(data, 16 + count * 4 + entryIndex * 8 + 4);
    }
}
