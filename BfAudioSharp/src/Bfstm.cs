using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BfAudioSharp;

/// <summary>
/// INFO block of a stream file (BFSTM/BFSTP share it). <see cref="Size"/> is
/// the measured record length; the trailing optional fields are read only
/// when it is large enough to hold them.
/// </summary>
public sealed class StreamInfo
{
    public NwCodec Codec;
    public bool Loop;
    public byte ChannelCount;
    public byte RegionCount;
    public uint SampleRate;
    public uint LoopStart;
    public uint SampleCount;
    public uint BlockCount;
    public uint BlockSize;
    public uint BlockSamples;
    public uint LastBlockSize;
    public uint LastBlockSamples;
    public uint LastBlockPaddedSize;
    public uint SeekSize;
    public uint SeekInterval;
    public NwRef SampleData;
    public ushort? RegionInfoSize;
    public NwRef? RegionRef;
    public uint? OriginalLoopStart;
    public uint? OriginalLoopEnd;
    public uint? Crc32;
    public int Size;
}

/// <summary>One logical track: its channel indices with volume and panning.</summary>
public sealed class StreamTrack
{
    public byte Volume;
    public byte Pan;
    public byte Span;
    public byte Flags;
    public byte[] Channels = Array.Empty<byte>();
}

/// <summary>
/// One stream channel: its DSP/IMA parameter block plus its slice of the
/// DATA blob, de-interleaved from the block-major packing into
/// channel-major order.
/// </summary>
public sealed class StreamChannel
{
    public DspAdpcmInfo? Dsp;
    public ImaAdpcmInfo? Ima;

    /// <summary>Raw codec-native bytes for this channel.</summary>
    public byte[] Data = Array.Empty<byte>();
}

/// <summary>A playback region (BFSTM): frame range + per-channel DSP context.</summary>
public sealed class StreamRegion
{
    public uint Start;
    public uint End;
    public DspContext[] Contexts = Array.Empty<DspContext>();
}

/// <summary>PDAT entry (BFSTP): a prefetched range of blocks at a start frame.</summary>
public sealed class PrefetchData
{
    public uint StartFrame;
    public uint PrefetchSize;
    public uint Reserved;

    /// <summary>Samples covered by the prefetched blocks.</summary>
    public uint Samples;
}

public abstract class StreamFileBase
{
    public NwHeader Header = new();
    public StreamInfo Info = new();
    public List<StreamTrack>? Tracks;
    public List<StreamChannel> Channels = new();

    public bool BigEndian => Header.BigEndian;

    private protected void ReadInfo(NwReader r)
    {
        // Stream INFO: ref{Info} ref{TrackInfo} ref{ChannelInfo}. The Info
        // record ends at the block end or at the first non-null ref that
        // follows it, whichever comes first.
        var info = Header.Find(NwBlockType.StreamInfo)
            ?? throw new InvalidDataException("stream without INFO");
        int b = info.Offset + 8;
        int nullEnd = info.Offset + info.Size;
        var rinfo = r.Ref(b);
        var rtracks = r.Ref(b + 8);
        var rch = r.Ref(b + 16);
        int start = b + rinfo.Offset;
        int end = nullEnd;
        if (!rtracks.IsNull && b + rtracks.Offset > start)
            end = Math.Min(end, b + rtracks.Offset);
        if (!rch.IsNull && b + rch.Offset > start)
            end = Math.Min(end, b + rch.Offset);
        var i = Info;
        i.Size = end - start;
        i.Codec = (NwCodec)r.U8(start);
        i.Loop = r.U8(start + 1) != 0;
        i.ChannelCount = r.U8(start + 2);
        i.RegionCount = r.U8(start + 3);
        i.SampleRate = r.U32(start + 4);
        i.LoopStart = r.U32(start + 8);
        i.SampleCount = r.U32(start + 12);
        i.BlockCount = r.U32(start + 16);
        i.BlockSize = r.U32(start + 20);
        i.BlockSamples = r.U32(start + 24);
        i.LastBlockSize = r.U32(start + 28);
        i.LastBlockSamples = r.U32(start + 32);
        i.LastBlockPaddedSize = r.U32(start + 36);
        i.SeekSize = r.U32(start + 40);
        i.SeekInterval = r.U32(start + 44);
        i.SampleData = r.Ref(start + 48);
        if (i.Size >= 68)
        {
            i.RegionInfoSize = r.U16(start + 56);
            i.RegionRef = r.Ref(start + 60);
        }

        if (i.Size >= 76)
        {
            i.OriginalLoopStart = r.U32(start + 68);
            i.OriginalLoopEnd = r.U32(start + 72);
        }

        if (i.Size >= 80)
            i.Crc32 = r.U32(start + 76);

        // Track table.
        if (!rtracks.IsNull)
        {
            Tracks = new List<StreamTrack>();
            int t = b + rtracks.Offset;
            foreach (var e in r.RefTable(t))
            {
                int tr = t + e.Offset;
                var tk = new StreamTrack
                {
                    Volume = r.U8(tr),
                    Pan = r.U8(tr + 1),
                    Span = r.U8(tr + 2),
                    Flags = r.U8(tr + 3),
                };
                var channelsRef = r.Ref(tr + 4);
                if (!channelsRef.IsNull)
                {
                    int rd = tr + channelsRef.Offset;
                    tk.Channels = r.D.Slice(rd + 4, (int)r.U32(rd)).ToArray();
                }

                Tracks.Add(tk);
            }
        }

        // Channel info table.
        if (!rch.IsNull)
        {
            int t = b + rch.Offset;
            foreach (var e in r.RefTable(t))
            {
                int ch = t + e.Offset;
                var c = new StreamChannel();
                var codec = r.Ref(ch);
                if (!codec.IsNull)
                {
                    if (codec.Type == NwBlockType.DspAdpcm)
                        c.Dsp = DspAdpcmInfo.Read(r, ch + codec.Offset);
                    else if (codec.Type == NwBlockType.ImaAdpcm)
                        c.Ima = ImaAdpcmInfo.Read(r, ch + codec.Offset);
                }

                Channels.Add(c);
            }
        }
    }

    /// <summary>
    /// Shared DATA-part loader: starting at <paramref name="firstBlock"/>, take
    /// blocks while fewer than <paramref name="maxBytes"/> of block space are
    /// used, cap the result at the byte length of <paramref name="maxSamples"/>
    /// and at the length of <paramref name="src"/>, and de-interleave the
    /// block-major packing into per-channel canonical bytes.
    /// </summary>
    private protected void Deinterleave(ReadOnlySpan<byte> src, uint firstBlock, int maxBytes, long maxSamples)
    {
        var info = Info;
        int channels = Channels.Count;
        if (channels == 0)
            return;

        // Each block holds one chunk per channel; the last block uses its
        // padded size as the per-channel stride.
        var dst = new byte[channels][];
        long total = 0;
        long srcLen = 0;
        for (uint b = firstBlock; b < info.BlockCount && srcLen < maxBytes; b++)
        {
            bool last = b == info.BlockCount - 1;
            total += last ? info.LastBlockSize : info.BlockSize;
            srcLen += (long)(last ? info.LastBlockPaddedSize : info.BlockSize) * channels;
        }

        long needBytes = NwAudio.DataLength(info.Codec, maxSamples);
        total = Math.Min(total, needBytes);
        total = Math.Max(0, Math.Min(total, src.Length));
        for (int c = 0; c < channels; c++)
            dst[c] = new byte[total];

        int srcOffset = 0;
        long dstOffset = 0;
        for (uint b = firstBlock; b < info.BlockCount && dstOffset < total; b++)
        {
            bool last = b == info.BlockCount - 1;
            int padded = (int)(last ? info.LastBlockPaddedSize : info.BlockSize);
            int copy = (int)Math.Min(last ? info.LastBlockSize : info.BlockSize, total - dstOffset);
            for (int c = 0; c < channels; c++)
            {
                int at = srcOffset + c * padded;
                int avail = Math.Max(0, Math.Min(copy, src.Length - at));
                if (avail > 0)
                    NwAudio.CopyCanonical(info.Codec, BigEndian, src.Slice(at, avail),
                        dst[c].AsSpan((int)dstOffset, avail));
            }

            srcOffset += padded * channels;
            dstOffset += copy;
        }

        for (int c = 0; c < channels; c++)
            Channels[c].Data = dst[c];
    }
}

public sealed class BfstmFile : StreamFileBase
{
    /// <summary>REGN regions; null when the REGN block is absent.</summary>
    public List<StreamRegion>? Regions;

    /// <summary>
    /// Raw SEEK table bytes, or null when the SEEK block is absent.
    /// </summary>
    public byte[]? SeekTable;

    /// <summary>
    /// The two i16 history samples stored for <paramref name="block"/> and
    /// <paramref name="channel"/>; zeros when the entry lies outside the table.
    /// </summary>
    public (short Hist1, short Hist2) SeekHistory(int block, int channel)
    {
        int i = (block * Channels.Count + channel) * 4;
        return SeekTable == null || i + 4 > SeekTable.Length
            ? ((short)0, (short)0)
            : (new NwReader(SeekTable, BigEndian).S16(i), new NwReader(SeekTable, BigEndian).S16(i + 2));
    }

    public static BfstmFile FromBinary(ReadOnlySpan<byte> d)
    {
        var f = new BfstmFile { Header = NwHeader.Read(d) };
        if (f.Header.Magic != "FSTM")
            throw new InvalidDataException("not a BFSTM");
        var r = new NwReader(d, f.BigEndian);
        f.ReadInfo(r);
        var info = f.Info;

        // SEEK (optional): blocks × seek size × channels, bounded by the block.
        if (f.Header.Find(NwBlockType.StreamSeek) is { } seek)
            f.SeekTable = d.Slice(seek.Offset + 8, Math.Min(seek.Size - 8,
                (int)(info.BlockCount * info.SeekSize * f.Channels.Count))).ToArray();

        // REGN (optional): each region is SampleRange(u32+u32) + per-channel
        // DSP contexts (u16 + s16 + s16) at RegionInfoSize stride.
        if (f.Header.Find(NwBlockType.StreamRegion) is { } regn
            && info.RegionRef is { } regRef && !regRef.IsNull
            && info.RegionInfoSize is { } regSz)
        {
            f.Regions = new List<StreamRegion>();
            for (int i = 0; i < info.RegionCount; i++)
            {
                int at = regn.Offset + 8 + regRef.Offset + i * regSz;
                var rg = new StreamRegion
                {
                    Start = r.U32(at),
                    End = r.U32(at + 4),
                    Contexts = new DspContext[f.Channels.Count],
                };
                for (int c = 0; c < f.Channels.Count; c++)
                {
                    int o = at + 8 + c * 6;
                    rg.Contexts[c] = new DspContext(r.U16(o), r.S16(o + 2), r.S16(o + 4));
                }

                f.Regions.Add(rg);
            }
        }

        var data = f.Header.Find(NwBlockType.StreamData)
            ?? throw new InvalidDataException("BFSTM without DATA");
        int sdat = data.Offset + 8 + info.SampleData.Offset;
        f.Deinterleave(d.Slice(sdat), 0, int.MaxValue, info.SampleCount);
        return f;
    }
}
