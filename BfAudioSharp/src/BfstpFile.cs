using System;
using System.IO;

namespace BfAudioSharp;

/// <summary>
/// BFSTP prefetch stream: a BFSTM-shaped INFO region plus a PDAT list of
/// prefetched blocks that stand in for the first frames, so a stream can
/// start playback before its first real block loads.
/// </summary>
public sealed class BfstpFile : StreamFileBase
{
    /// <summary>PDAT entries.</summary>
    public List<PrefetchData> Prefetch = new();

    public static BfstpFile FromBinary(ReadOnlySpan<byte> d)
    {
        var f = new BfstpFile { Header = NwHeader.Read(d) };
        if (f.Header.Magic != "FSTP")
            throw new InvalidDataException("not a BFSTP");
        var r = new NwReader(d, f.BigEndian);
        f.ReadInfo(r); // INFO has the same layout as BFSTM's

        var pdat = f.Header.Find(NwBlockType.StreamPdat)
            ?? throw new InvalidDataException("BFSTP without PDAT");
        int b = pdat.Offset + 8;
        int count = (int)r.U32(b); // u32 count + 20-byte entries
        for (int i = 0; i < count; i++)
        {
            int at = b + 4 + i * 20;
            var p = new PrefetchData
            {
                StartFrame = r.U32(at),
                PrefetchSize = r.U32(at + 4),
                Reserved = r.U32(at + 8),
            };
            var dref = r.Ref(at + 12);
            f.Prefetch.Add(p);

            // Only the first prefetch is de-interleaved into the channels.
            if (i == 0)
            {
                var info = f.Info;
                uint firstBlock = info.BlockSamples == 0 ? 0 : p.StartFrame / info.BlockSamples;

                long total = 0;
                int bytes = 0;
                for (uint bk = firstBlock; bk < info.BlockCount && bytes < p.PrefetchSize; bk++)
                {
                    bool last = bk == info.BlockCount - 1;
                    total += last ? info.LastBlockSamples : info.BlockSamples;
                    bytes += (int)((long)(last ? info.LastBlockPaddedSize : info.BlockSize) * f.Channels.Count);
                }

                p.Samples = (uint)Math.Min(total, (long)(info.SampleCount - p.StartFrame));

                int ddat = at + dref.Offset;
                f.Deinterleave(d.Slice(ddat, Math.Min((int)p.PrefetchSize, d.Length - ddat)),
                    firstBlock, (int)p.PrefetchSize, p.Samples);
            }
        }

        return f;
    }
}
