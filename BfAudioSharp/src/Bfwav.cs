using System;
using System.Collections.Generic;
using System.IO;

namespace BfAudioSharp;

/// <summary>
/// Per-channel payload of a BFWAV. The params block is type-tagged: a Ref
/// whose .Type is DSP_ADPCM carries DSP ADPCM parameters, one whose .Type
/// is IMA_ADPCM carries IMA ADPCM parameters, and a null Ref means there is
/// no parameter block.
/// </summary>
public sealed class WaveChannel
{
    public DspAdpcmInfo? Dsp;
    public ImaAdpcmInfo? Ima;
    public uint Reserved;

    /// <summary>Raw codec-native bytes.</summary>
    public byte[] Data = Array.Empty<byte>();
}

/// <summary>
/// BFWAV: a small, fully self-contained wave with its payload inline.
/// </summary>
public sealed class BfwavFile
{
    public NwHeader Header = new();
    public NwCodec Codec;
    public bool Loop;
    public ushort Padding;
    public uint SampleRate;
    public uint LoopStart;
    public uint SampleCount;

    /// <summary>Original loop start; present only in version 0x00010100 and later.</summary>
    public uint? OriginalLoopStart;

    public List<WaveChannel> Channels = new();

    public bool BigEndian => Header.BigEndian;

    public static BfwavFile FromBinary(ReadOnlySpan<byte> d)
    {
        var h = NwHeader.Read(d);
        if (h.Magic != "FWAV")
            throw new InvalidDataException("not a BFWAV");
        var r = new NwReader(d, h.BigEndian);

        var info = h.Find(NwBlockType.WaveInfo)
            ?? throw new InvalidDataException("BFWAV without INFO");
        var data = h.Find(NwBlockType.WaveData)
            ?? throw new InvalidDataException("BFWAV without DATA");
        // Skip the 8-byte INFO block header to reach the fixed fields.
        int ib = info.Offset + 8;
        var f = new BfwavFile
        {
            Header = h,
            Codec = (NwCodec)r.U8(ib),
            Loop = r.U8(ib + 1) != 0,
            Padding = r.U16(ib + 2),
            SampleRate = r.U32(ib + 4),
            LoopStart = r.U32(ib + 8),
            SampleCount = r.U32(ib + 12),
        };
        int ch = ib + 16;

        // Newer versions: original loop start, then the channel ref-table.
        if (h.Version >= 0x00010100)
        {
            f.OriginalLoopStart = r.U32(ib + 16);
            ch = ib + 20;
        }

        // Computed once from codec and sample count, so every channel is read with the same
        // expected byte length.
        long byteLength = NwAudio.DataLength(f.Codec, f.SampleCount);
        foreach (var entry in r.RefTable(ch))
        {
            int ci = ch + entry.Offset;
            var wavRef = r.Ref(ci);
            var pRef = r.Ref(ci + 8);
            // Channel info layout: wave ref at ci, params ref at ci + 8, a u32 at ci + 16.
            var c = new WaveChannel { Reserved = r.U32(ci + 16) };
            // Per-type params: DSP or IMA ADPCM.
            if (!pRef.IsNull)
            {
                // Param offsets are relative to this channel's info, not the table base. Any other
                // type leaves both Dsp and Ima null.
                if (pRef.Type == NwBlockType.DspAdpcm)
                    c.Dsp = DspAdpcmInfo.Read(r, ci + pRef.Offset);
                else if (pRef.Type == NwBlockType.ImaAdpcm)
                    c.Ima = ImaAdpcmInfo.Read(r, ci + pRef.Offset);
            }

            int di = data.Offset + 8 + wavRef.Offset;
            // Clamps to the bytes left in the file, so a truncated final channel yields a shorter
            // buffer rather than a slice past the end.
            int len = (int)Math.Min(byteLength, d.Length - di);
            c.Data = new byte[len];
            NwAudio.CopyCanonical(f.Codec, h.BigEndian, d.Slice(di, len), c.Data);
            f.Channels.Add(c);
        }

        return f;
    }
}
