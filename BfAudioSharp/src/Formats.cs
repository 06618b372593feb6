/*
 * Parses binary AMTA metadata chunks and BARS archives into plain objects, and declares data
 * holders for sound-archive information. BarsFile.FromBinary walks a hash table and a table of
 * offset pairs. It hands each AMTA slice to AmtaFile.FromBinary and copies each audio blob whose
 * length NwHeader.Length reports. AmtaFile.FromBinary picks the byte order once and loads the
 * string table first, then reads the data, marker and ext chunks and resolves their name offsets
 * against that table. The Sar classes only hold fields, apart from SarOptionalParams and
 * SarSendValue, which read themselves through an NwReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BfAudioSharp;

public sealed class AmtaStreamTrack
{
    public uint ChannelCount;
    public float Volume;
}

/// <summary>
/// Fields follow the data chunk payload in order; AmtaFile.FromBinary reads them at offsets counted
/// from the payload start, eight bytes past the chunk header.
/// </summary>
public sealed class AmtaData
{
    public uint NameOffset;
    public uint Unknown04;
    public byte Type;
    public byte WaveChannels;
    public byte UsedStreamTracks;
    public byte Flags;
    public float Volume;
    public uint SampleRate;
    public uint LoopStart;
    public uint LoopEnd;
    public float Loudness;
    /// <summary>
    /// Holds zero to eight tracks, depending on the chunk size.
    /// </summary>
    public AmtaStreamTrack[] StreamTracks = [];
    /// <summary>
    /// Null unless the data chunk is at least 100 bytes.
    /// </summary>
    public float? AmplitudePeak;
}

public sealed class AmtaMarker
{
    public uint Id;
    public uint NameOffset;
    public uint Start;
    public uint Length;
    /// <summary>
    /// Resolved from NameOffset through the string table; empty when the offset falls outside it.
    /// </summary>
    public string Name = "";
}

public sealed class AmtaExtEntry
{
    public uint NameOffset;
    public uint Value;
    public string Name = "";
}

public sealed class AmtaFile
{
    public bool BigEndian;
    public ushort Version;
    public uint Size;
    public AmtaData Data = new();
    public List<AmtaMarker> Markers = [];
    public List<AmtaExtEntry> Ext = [];
    /// <summary>
    /// Raw bytes of the string table payload; names are read from it at their offsets.
    /// </summary>
    public byte[] StringTable = [];
    public string Name = "";

    public static AmtaFile FromBinary(ReadOnlySpan<byte> d)
    {
        // Needs the magic and the 28-byte header that holds the four chunk offsets read below.
        if (d.Length < 28 || d[0] != 'A' || d[1] != 'M' || d[2] != 'T' || d[3] != 'A')
            throw new InvalidDataException("not an AMTA");
        // Byte order is decided once, from offset 4, and used for every read, including string
        // lookups.
        var big = NwReader.IsBig(d, 4);
        var r = new NwReader(d, big);
        var f = new AmtaFile { BigEndian = big, Version = r.U16(6), Size = r.U32(8) };
        // Offsets at or past the end of the table give an empty string instead of failing, which
        // also covers a missing table.
        string Str(uint off) => off >= f.StringTable.Length ? "" : new NwReader(f.StringTable, big).CStr((int)off);
        // Offsets of the data, marker, ext and string table chunks; a value of zero or below marks
        // the chunk as absent.
        int dataAt = r.S32(12), markerAt = r.S32(16), extAt = r.S32(20), tableAt = r.S32(24);
        // The string table is loaded before the other chunks so that Str can resolve their names.
        // Its declared size is capped at the bytes left after its 8-byte header.
        if (tableAt > 0 && tableAt + 8 <= d.Length)
        {
            var size = (int)Math.Min(r.U32(tableAt + 4), (uint)(d.Length - tableAt - 8));
            f.StringTable = d.Slice(tableAt + 8, size).ToArray();
        }
        if (dataAt > 0)
        {
            int chunkSize = (int)r.U32(dataAt + 4);
            int at = dataAt + 8;
            var data = f.Data;
            data.NameOffset = r.U32(at);
            data.Unknown04 = r.U32(at + 4);
            data.Type = r.U8(at + 8);
            data.WaveChannels = r.U8(at + 9);
            data.UsedStreamTracks = r.U8(at + 10);
            data.Flags = r.U8(at + 11);
            data.Volume = r.F32(at + 12);
            data.SampleRate = r.U32(at + 16);
            data.LoopStart = r.U32(at + 20);
            data.LoopEnd = r.U32(at + 24);
            data.Loudness = r.F32(at + 28);
            // Tracks take 8 bytes each after the 32 fixed bytes, up to eight. A 100-byte chunk
            // gives 68 / 8 = 8 tracks, a 48-byte chunk gives 2, and sizes under 32 give none.
            int count = Math.Clamp((chunkSize - 32) / 8, 0, 8);
            data.StreamTracks = new AmtaStreamTrack[count];
            for (int i = 0; i < count; i++)
                data.StreamTracks[i] = new AmtaStreamTrack { ChannelCount = r.U32(at + 32 + i * 8), Volume = r.F32(at + 36 + i * 8) };
            // With eight tracks ending at payload offset 96, the peak float follows directly after
            // them.
            if (chunkSize >= 100) data.AmplitudePeak = r.F32(at + 96);
            f.Name = Str(data.NameOffset);
        }
        if (markerAt > 0)
        {
            // The marker count sits 8 bytes into the chunk, followed by 16-byte records of id,
            // name offset, start and length.
            int count = (int)r.U32(markerAt + 8);
            for (int i = 0; i < count; i++)
            {
                int at = markerAt + 12 + i * 16;
                var marker = new AmtaMarker { Id = r.U32(at), NameOffset = r.U32(at + 4), Start = r.U32(at + 8), Length = r.U32(at + 12) };
                marker.Name = Str(marker.NameOffset);
                f.Markers.Add(marker);
            }
        }
        if (extAt > 0)
        {
            // Same layout as the markers, but with 8-byte name-and-value records.
            int count = (int)r.U32(extAt + 8);
            for (int i = 0; i < count; i++)
            {
                int at = extAt + 12 + i * 8;
                var e = new AmtaExtEntry { NameOffset = r.U32(at), Value = r.U32(at + 4) };
                e.Name = Str(e.NameOffset);
                f.Ext.Add(e);
            }
        }
        return f;
    }
}

public sealed class BarsEntry
{
    public uint Hash;
    public uint AmtaOffset;
    public uint AudioOffset;
    public AmtaFile Amta = new();
    public byte[]? Audio;
    /// <summary>
    /// Empty rather than null when the entry had no AMTA, since Amta defaults to a new AmtaFile.
    /// </summary>
    public string? Name => Amta.Name;
    /// <summary>
    /// The first four bytes as ASCII, or null when the blob is missing or shorter.
    /// </summary>
    public string? AudioMagic => Audio is { Length: >= 4 } ? Encoding.ASCII.GetString(Audio, 0, 4) : null;
}

public sealed class BarsFile
{
    public bool BigEndian;
    public ushort Version;
    public uint FileSize;
    public List<BarsEntry> Entries = [];

    public static BarsFile FromBinary(ReadOnlySpan<byte> d)
    {
        if (d.Length < 16 || d[0] != 'B' || d[1] != 'A' || d[2] != 'R' || d[3] != 'S')
            throw new InvalidDataException("not a BARS");
        // Byte order comes from offset 8, after the magic and the file size.
        var big = NwReader.IsBig(d, 8);
        var r = new NwReader(d, big);
        var f = new BarsFile { BigEndian = big, FileSize = r.U32(4), Version = r.U16(10) };
        // After the 16-byte header come count hashes of 4 bytes each, then count pairs of AMTA and
        // audio offsets. With 3 entries the pairs start at 28, and entry 1's pair sits at 36.
        int count = (int)r.U32(12);
        for (int i = 0; i < count; i++)
        {
            var e = new BarsEntry { Hash = r.U32(16 + i * 4) };
            int linkAt = 16 + count * 4 + i * 8;
            e.AmtaOffset = r.U32(linkAt);
            e.AudioOffset = r.U32(linkAt + 4);
            // 0xFFFFFFFF marks a missing AMTA or audio part.
            if (e.AmtaOffset != 0xFFFFFFFF)
            {
                var chunk = d.Slice((int)e.AmtaOffset);
                // Each AMTA chunk has its own byte order and a size at +8. That size trims the
                // slice so the parser sees only this chunk, and a size past the buffer end is cut
                // to what remains.
                int size = (int)new NwReader(chunk, NwReader.IsBig(chunk, 4)).U32(8);
                e.Amta = AmtaFile.FromBinary(chunk.Slice(0, Math.Min(size, chunk.Length)));
            }
            // Audio needs at least 16 bytes in the buffer. Its length comes from NwHeader.Length
            // and is capped at the remaining bytes before the blob is copied out.
            if (e.AudioOffset != 0xFFFFFFFF && e.AudioOffset + 16 <= d.Length)
            {
                var blob = d.Slice((int)e.AudioOffset);
                e.Audio = blob.Slice(0, Math.Min(NwHeader.Length(blob), blob.Length)).ToArray();
            }
            f.Entries.Add(e);
        }
        return f;
    }
}

public sealed class SarStringNode
{
    public bool Leaf;
    public ushort Bit;
    public int Left;
    public int Right;
    public int StringId;
    public uint ItemId;
}

/// <summary>
/// Stores one value for each set bit in Flags, in ascending bit order, with no slots for clear
/// bits.
/// </summary>
public sealed class SarOptionalParams
{
    public uint Flags;
    public uint[] Values = [];

    public static SarOptionalParams Read(NwReader r, int at)
    {
        var o = new SarOptionalParams { Flags = r.U32(at) };
        // Reads one uint after the flags word for each set bit.
        o.Values = new uint[System.Numerics.BitOperations.PopCount(o.Flags)];
        for (int i = 0; i < o.Values.Length; i++) o.Values[i] = r.U32(at + 4 + i * 4);
        return o;
    }
    /// <summary>
    /// The index is the number of set bits below the requested one. With Flags 0b1011, Get(3) reads
    /// Values[2] and Get(2) returns null.
    /// </summary>
    public uint? Get(int bit)
        => (Flags & (1 << bit)) != 0 ? Values[System.Numerics.BitOperations.PopCount(Flags & ((1u << bit) - 1))] : null;
    /// <summary>
    /// Bytes the block occupies: the flags word plus one word per value, so three set bits give 16.
    /// </summary>
    public int Size => 4 + Values.Length * 4;
}

public sealed class SarSendValue
{
    public byte MainSend;
    public byte[] FxSend = [];

    /// <summary>
    /// Reads one main send byte followed by fx effect-send bytes, three by default.
    /// </summary>
    public static SarSendValue Read(NwReader r, int at, int fx = 3)
        => new() { MainSend = r.U8(at), FxSend = r.D.Slice(at + 1, fx).ToArray() };
}

public sealed class SarStreamTrack
{
    public byte[] Channels = [];
    public byte Volume;
    public byte Pan;
    public byte Span;
    public byte Flags;
    public SarSendValue? Send;
    public byte LpfFrequency;
    public byte BiquadType;
    public byte BiquadValue;
}

public sealed class SarStreamSoundInfo
{
    public ushort ValidTracks;
    public ushort ChannelCount;
    public float Pitch;
    public SarSendValue? Send;
    public uint PrefetchFileId;
    public NwRef ExtensionRef;
    public List<SarStreamTrack> Tracks = [];
}

public sealed class SarWaveSoundInfo
{
    public uint Index;
    public uint TrackCount;
    public SarOptionalParams Params = new();
}

public sealed class SarSequenceSoundInfo
{
    public uint AllocateTrackFlags;
    public uint[] BankIds = [];
    public SarOptionalParams Params = new();
}

public sealed class SarSoundInfo
{
    public uint FileId;
    public uint PlayerId;
    public byte Volume;
    public byte RemoteFilter;
    public ushort Padding;
    public ushort DetailType;
    public SarStreamSoundInfo? Stream;
    public SarWaveSoundInfo? Wave;
    public SarSequenceSoundInfo? Sequence;
    public SarOptionalParams Params = new();
}

public sealed class SarSoundGroupInfo
{
    public uint StartId;
    public uint EndId;
    public uint[]? WaveArchiveIds;
    public uint[] FileIds = [];
    public SarOptionalParams Params = new();
}

public sealed class SarBankInfo
{
    public uint FileId;
    public uint[] WaveArchiveIds = [];
    public SarOptionalParams Params = new();
}

public sealed class SarWaveArchiveInfo
{
    public uint FileId;
    public bool LoadIndividual;
    public SarOptionalParams Params = new();
}

public sealed class SarGroupInfo
{
    public uint FileId;
    public SarOptionalParams Params = new();
}

public sealed class SarPlayerInfo
{
    public uint PlayableSoundMax;
    public SarOptionalParams Params = new();
}

public sealed class SarFileInfo
{
    public ushort LocationType;
    public NwSizedRef? Internal;
    public string? ExternalPath;
    public byte[]? Data;
    public uint[] AttachedGroups = [];
}

public sealed class SarPlayerLimits
{
    public ushort SequenceSoundMax;
    public ushort SequenceTrackMax;
    public ushort StreamSoundMax;
    public ushort StreamTrackMax;
    public ushort StreamChannelMax;
    public ushort WaveSoundMax;
    public ushort WaveTrackMax;
    public byte StreamBufferTimes;
    public uint Options;
}
