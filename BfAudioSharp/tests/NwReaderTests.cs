namespace BfAudioSharp.Tests;

using System.Collections;
using System.Globalization;
using static BfAudioSharp.NwBlockType;

public class NwReaderTests
{
    // Values as invariant text, sequences joined with commas, for comparing many fields at once.
    internal static string S(params object?[] v) => string.Join(" ", v.Select(x => x is IEnumerable e and not string
        ? string.Join(",", e.Cast<object>()) : Convert.ToString(x, CultureInfo.InvariantCulture)));

    /// <summary>
    /// A trailing odd byte is dropped, and the byte order is the machine's, as BitConverter uses
    /// it.
    /// </summary>
    static short[] Shorts(byte[] d) => [.. Enumerable.Range(0, d.Length / 2).Select(i => BitConverter.ToInt16(d, i * 2))];

    // The project's DSP-ADPCM encoder, through a mono Bwav.Build: coefficients at 0x20, data from the offset at 0x40.
    static (short[] Coefs, byte[] Data) Encode(short[] pcm)
    {
        var b = Bwav.Build([pcm], 48000);
        return (Shorts(b[0x20..0x40]), b[BitConverter.ToInt32(b, 0x40)..]);
    }

    // A BFWAV: loop from 5 (original loop start 3 from version 1.1), each channel's data 32-byte aligned.
    static byte[] Fwav(NwCodec codec, bool big, uint version, params short[][] pcm)
    {
        // Codec, loop flag 1 and padding come first, then the sample rate, loop start 5 and sample
        // count that the tests expect back.
        var info = new NwWriter(big).U8((int)codec, 1).U16(0).U32(48000, 5, pcm[0].Length);
        if (version >= 0x00010100)
            info.U32(3);
        var data = new NwWriter(big);
        var t = info.Table(pcm.Length);
        for (int c = 0; c < pcm.Length; c++)
        {
            // Channel data offsets count from the start of DATA's body, so data.Pos is taken
            // before this channel's bytes are written.
            info.Link(t, c).Ref(0x1F00, data.Pos);
            if (codec == NwCodec.DspAdpcm)
            {
                // Parameters after the 20-byte channel record: coefficients, start and loop contexts, padding.
                var (coefs, bytes) = Encode(pcm[c]);
                info.Ref(DspAdpcm, 20).U32(0).U16([.. coefs.Select(x => (int)x)]).U16(bytes[0], 0, 0, bytes[0], 0, 0, 0).Align(4);
                data.Raw(bytes);
            }
            else
            {
                // PCM channels get a null parameter reference followed by 4 zero bytes.
                info.Ref(0).U32(0);
                foreach (var s in pcm[c])
                    if (codec == NwCodec.Pcm8)
                        data.U8(s >> 8);
                    else
                        data.U16(s);
            }
            // Pads so that the next channel's data starts 32-byte aligned.
            data.Align(32);
        }
        return NwWriter.File("FWAV", big, version, (WaveInfo, "INFO", info), (WaveData, "DATA", data));
    }

    [Fact]
    public void BfwavDspChannelsDecodeToTheTone()
    {
        short[] Tone(double hz, double amp) => [.. Enumerable.Range(0, 500).Select(i => (short)(amp * Math.Sin(i * hz / 48000 * 2 * Math.PI)))];
        short[][] pcm = [Tone(440, 12000), Tone(1250, 3000)];
        var f = BfwavFile.FromBinary(Fwav(NwCodec.DspAdpcm, false, 0x00010100, pcm));
        Assert.Equal("DspAdpcm True 48000 5 500 3 2", S(f.Codec, f.Loop, f.SampleRate, f.LoopStart, f.SampleCount, f.OriginalLoopStart, f.Channels.Count));
        for (int c = 0; c < 2; c++)
        {
            var output = new short[500];
            Dsp.Decode(f.Codec, f.Channels[c].Data, f.Channels[c].Dsp, output);
            // The decode stays 20 dB under the tone.
            double err = pcm[c].Zip(output, (a, b) => (double)(a - b) * (a - b)).Sum(), sig = pcm[c].Sum(a => (double)a * a);
            // err * 100 < sig means the signal-to-error ratio is above 20 dB.
            Assert.True(err * 100 < sig, $"channel {c}: {10 * Math.Log10(sig / err):F1} dB");
        }
    }

    [Theory]
    [InlineData(NwCodec.Pcm16, true)]
    [InlineData(NwCodec.Pcm8, false)]
    public void BfwavPcmChannelsRead(NwCodec codec, bool big)
    {
        // Multiples of 256 survive PCM8.
        short[] pcm = [.. Enumerable.Range(0, 9).Select(i => (short)(i * 0x0D00 - 0x4000))];
        // Version 1.0 omits the original loop start, so it reads back as null. The second channel
        // is the first one negated.
        var f = BfwavFile.FromBinary(Fwav(codec, big, 0x00010000, pcm, [.. pcm.Select(s => (short)-s)]));
        Assert.Equal(big, f.BigEndian);
        Assert.Null(f.OriginalLoopStart);
        for (int c = 0; c < 2; c++)
        {
            var output = new short[9];
            Dsp.Decode(codec, f.Channels[c].Data, null, output);
            Assert.Equal(pcm.Select(s => (short)(c == 0 ? s : -s)), output);
        }
    }

    // Stream INFO: two PCM16 channels in one track, 14 samples in blocks of 6, 6 and 2 (padded to 4),
    // 4-byte seek entries, two regions of 0x20 bytes at 0x18 in REGN, sample data at 0x18 in DATA.
    static NwWriter StmInfo(bool big)
    {
        // The three leading references are stream info at 24, then the track and channel tables,
        // which are linked at 8 and 16 below. 12-byte blocks hold 6 PCM16 samples; the last block
        // holds 2 samples in 4 bytes, padded to 8.
        var w = new NwWriter(big).Ref(0x4100, 24).Ref(0x0101).Ref(0x0101)
            .U8(1, 1, 2, 2).U32(48000, 2, 14, 3, 12, 6, 4, 2, 8, 4, 6).Ref(0x1F00, 0x18).U16(0x20, 0).Ref(0, 0x18).U32(2, 14, 0);
        // One track with volume 100 and pan 64, then a reference 12 bytes in, after those 4 bytes
        // and the 8-byte reference, to its channel list (0, 1).
        w.Link(w.Link(8, 0).Table(1), 0).U8(100, 64, 0, 0).Ref(0x0100, 12).U32(2).U8(0, 1).Align(4);
        var ch = w.Link(16, 0).Table(2);
        // Both channel entries lead to a null info reference.
        return w.Link(ch, 0).Ref(0).Link(ch, 1).Ref(0);
    }

    // Blocks from `first` on, each one's channels in turn; channel c holds c * 1000 + sample, padding 0x7F7F.
    static NwWriter Blocks(int first, NwWriter w)
    {
        // Block 2 writes 4 samples per channel, samples 12 and 13 and then two 0x7F7F pads, which
        // the reader must drop to return exactly 14.
        for (int b = first; b < 3; b++)
            for (int c = 0; c < 2; c++)
                for (int s = b * 6; s < b * 6 + (b == 2 ? 4 : 6); s++)
                    w.U16(s < 14 ? c * 1000 + s : 0x7F7F);
        return w;
    }

    static IEnumerable<short> Samples(int c, int from) => Enumerable.Range(from, 14 - from).Select(s => (short)(c * 1000 + s));

    [Fact]
    public void BfstmDeinterleavesBlocksWithSeekAndRegions()
    {
        var seek = new NwWriter(true);
        // Six pairs, one per block and channel. SeekHistory(2, 1) reads pair 2 * 2 + 1 = 5, which
        // is (105, -5).
        for (int i = 0; i < 6; i++)
            seek.U16(100 + i, -i);
        // The 0x18 leading bytes put the regions at 0x18, the offset INFO declares. DATA gets the
        // same lead.
        var regn = new NwWriter(true).Raw(new byte[0x18]);
        for (int i = 0; i < 2; i++)
            regn.U32(i * 7, i * 7 + 7).U16(0x10 + i, 7, -7, 0x20 + i, 8, -8).Raw(new byte[12]);
        var f = BfstmFile.FromBinary(NwWriter.File("FSTM", true, 0x00060100, (StreamInfo, "INFO", StmInfo(true)),
            (StreamSeek, "SEEK", seek), (StreamRegion, "REGN", regn), (StreamData, "DATA", Blocks(0, new NwWriter(true).Raw(new byte[0x18])))));

        Assert.Equal("Pcm16 2 3 8 14", S(f.Info.Codec, f.Info.ChannelCount, f.Info.BlockCount, f.Info.LastBlockPaddedSize, f.Info.OriginalLoopEnd));
        Assert.Equal("100 64 0,1", S(f.Tracks![0].Volume, f.Tracks[0].Pan, f.Tracks[0].Channels));
        for (int c = 0; c < 2; c++)
            Assert.Equal(Samples(c, 0), Shorts(f.Channels[c].Data));
        Assert.Equal("(105, -5)", S(f.SeekHistory(2, 1)));
        Assert.Equal("7 14", S(f.Regions![1].Start, f.Regions[1].End));
        Assert.Equal(new[] { new DspContext(0x11, 7, -7), new DspContext(0x21, 8, -8) }, f.Regions[1].Contexts);
    }

    [Fact]
    public void BfstpReadsItsPrefetchedBlocks()
    {
        // One entry from frame 6: blocks 1 and 2 (40 bytes), right after the 20-byte entry.
        var pdat = Blocks(1, new NwWriter(false).U32(1, 6, 40, 0).Ref(0, 20));
        var f = BfstpFile.FromBinary(NwWriter.File("FSTP", false, 0x00050000, (StreamInfo, "INFO", StmInfo(false)), (StreamPdat, "PDAT", pdat)));
        var p = Assert.Single(f.Prefetch);
        // 40 bytes is block 1 (2 channels * 12) plus the padded block 2 (2 channels * 8). 8
        // samples is 14 - 6.
        Assert.Equal("6 40 8", S(p.StartFrame, p.PrefetchSize, p.Samples));
        for (int c = 0; c < 2; c++)
            Assert.Equal(Samples(c, 6), Shorts(f.Channels[c].Data));
    }

    [Fact]
    public void BfsarReadsStringsAndEveryInfoTable()
    {
        string[] names = ["STM_A", "WSD_B", "SEQ_C"];
        var s = new NwWriter(false).Ref(0x2400, 16).Ref(0x2401).U32(names.Length);
        // Name offsets count from the table start, past the 4-byte count and three 12-byte sized
        // references, so the first name is at 4 + 36 = 40.
        int o = 4 + names.Length * 12;
        foreach (var n in names)
        {
            // The size includes the terminating zero.
            s.SRef(0x1F01, o, n.Length + 1);
            o += n.Length + 1;
        }
        foreach (var n in names)
            s.Str(n + "\0");
        // Tree: root 0 branches on bit 3 to the leaves of strings 0 and 1.
        s.Align(4).Link(8, 0).U32(0, 3).U16(0, 3).U32(1, 2, -1, -1).U16(1, 0).U32(-1, -1, 0, 0x01000000).U16(1, 0).U32(-1, -1, 1, 0x01000001);

        var w = new NwWriter(false);
        // The eight table references lie 8 bytes apart, which the Link calls at 0, 8, ..., 56
        // below rely on.
        foreach (var t in new[] { SoundInfo, SoundGroupInfo, BankInfo, WaveArchiveInfo, GroupInfo, PlayerInfo, FileInfo, PlayerParam })
            w.Ref(t);
        // Sounds name themselves through optional-param bit 0; the stream sound also sets bit 3.
        var snd = w.Link(0, 0).Table(3);
        int a = w.Link(snd, 0).Pos;
        // Flags 0b1001 set bits 0 and 3. The values follow in bit order, so bit 0, the name, gets
        // string 0 and bit 3 gets 77.
        w.U32(0, 0).U8(100, 0).U16(0).Ref(StreamSoundInfo).U32(0b1001, 0, 77);
        // The detail reference starts 12 bytes into the entry, after two ids, volume and padding;
        // its offset counts from the entry.
        int d = w.Link(a + 12, a).Pos;
        w.U16(1, 2).Ref(0x0101).F32(2).Ref(0).Ref(0).U32(5);
        int tr = w.Link(w.Link(d + 4, d).Table(1), 0).Pos;
        w.U8(90, 64, 10, 0).Ref(0x0100).Ref(0).U8(64, 1, 50, 0)
            .Link(tr + 4, tr).U32(2).U8(0, 1).Align(4).Link(tr + 12, tr).U8(127, 10, 20, 30).Link(d + 16, d).U8(100, 1, 2, 3);
        a = w.Link(snd, 1).Pos;
        w.U32(1, 0).U8(80, 0).U16(0).Ref(WaveSoundInfo).U32(1, 1).Link(a + 12, a).U32(7, 2, 0);
        a = w.Link(snd, 2).Pos;
        w.U32(2, 0).U8(64, 0).U16(0).Ref(SequenceSoundInfo).U32(1, 2);
        d = w.Link(a + 12, a).Pos;
        w.Ref(0x0100).U32(15, 0).Link(d, d).U32(2, 5, 6);
        // Sound group: file ids, and wave-archive ids behind a reference to a reference.
        a = w.Link(w.Link(8, 0).Table(1), 0).Pos;
        w.U32(0, 2).Ref(0x0100).Ref(0x0100).U32(0).Link(a + 8, a).U32(2, 3, 4).Link(a + 16, a).Ref(0x0100, 8).U32(1, 9);
        a = w.Link(w.Link(16, 0).Table(1), 0).Pos;
        w.U32(6).Ref(0x0100).U32(0).Link(a + 4, a).U32(1, 9);
        w.Link(w.Link(24, 0).Table(1), 0).U32(8, 1, 0);
        w.Link(w.Link(32, 0).Table(1), 0).U32(10, 0);
        w.Link(w.Link(40, 0).Table(1), 0).U32(4, 0);
        var fl = w.Link(48, 0).Table(2);
        // The sized reference at 0x10 for 8 bytes picks "FWAVdata" out of FILE, past the 0x10 zero
        // bytes written there.
        w.Link(fl, 0).Ref(InternalFileDataInfo, 8).SRef(0x1F00, 0x10, 8).Ref(0x0100, 20).U32(1, 11);
        w.Link(fl, 1).Ref(ExternalFilePathInfo, 8).Str("stream/BGM_A.bfstm\0").Align(4);
        w.Link(56, 0).U16(1, 2, 3, 4, 5, 6, 7).U8(2, 0).U32(16);

        var f = BfsarFile.FromBinary(NwWriter.File("FSAR", false, 0x00020400, (Strg, "STRG", s), (Info, "INFO", w),
            (Info2, "FILE", new NwWriter(false).Raw(new byte[0x10]).Str("FWAVdata"))));
        Assert.Equal(names, f.Strings);
        // 16777217 is 0x01000001, the item id of the second leaf as written.
        Assert.Equal("0 3 False 3 1 2 True 1 16777217", S(f.TreeRoot, f.Tree.Count, f.Tree[0].Leaf, f.Tree[0].Bit, f.Tree[0].Left, f.Tree[0].Right,
            f.Tree[2].Leaf, f.Tree[2].StringId, f.Tree[2].ItemId));
        Assert.Equal(names, f.Sounds.Select(x => f.NameOf(x.Params.Get(0))));
        // Index 3 is past the three strings, so NameOf(3) is empty, like NameOf(null).
        Assert.Equal("77  ", S(f.Sounds[0].Params.Get(3), f.NameOf(3), f.NameOf(null)));
        var st = f.Sounds[0].Stream!;
        var tk = Assert.Single(st.Tracks);
        Assert.Equal("1 2 2 5 True 100 1,2,3", S(st.ValidTracks, st.ChannelCount, st.Pitch, st.PrefetchFileId, st.ExtensionRef.IsNull, st.Send!.MainSend, st.Send.FxSend));
        Assert.Equal("90 64 10 0,1 127 10,20,30 64 1 50", S(tk.Volume, tk.Pan, tk.Span, tk.Channels, tk.Send!.MainSend, tk.Send.FxSend, tk.LpfFrequency, tk.BiquadType, tk.BiquadValue));
        Assert.Equal("1 80 7 2 | 2 64 5,6 15", S(f.Sounds[1].FileId, f.Sounds[1].Volume, f.Sounds[1].Wave!.Index, f.Sounds[1].Wave!.TrackCount,
            "|", f.Sounds[2].FileId, f.Sounds[2].Volume, f.Sounds[2].Sequence!.BankIds, f.Sounds[2].Sequence!.AllocateTrackFlags));
        var (g, bk, wa) = (Assert.Single(f.SoundGroups), Assert.Single(f.Banks), Assert.Single(f.WaveArchives));
        Assert.Equal("0 2 3,4 9 | 6 9 | 8 True | 10 | 4", S(g.StartId, g.EndId, g.FileIds, g.WaveArchiveIds, "|", bk.FileId, bk.WaveArchiveIds,
            "|", wa.FileId, wa.LoadIndividual, "|", Assert.Single(f.Groups).FileId, "|", Assert.Single(f.Players).PlayableSoundMax));
        Assert.Equal("FWAVdata"u8.ToArray(), f.Files[0].Data);
        Assert.Equal("11 stream/BGM_A.bfstm", S(f.Files[0].AttachedGroups, f.Files[1].ExternalPath));
        var l = f.PlayerLimits!;
        Assert.Equal("1 2 3 4 5 6 7 2 16", S(l.SequenceSoundMax, l.SequenceTrackMax, l.StreamSoundMax, l.StreamTrackMax, l.StreamChannelMax,
            l.WaveSoundMax, l.WaveTrackMax, l.StreamBufferTimes, l.Options));
    }

    [Fact]
    public void BfwarAndBfgrpReadTheirFiles()
    {
        var bytes = Enumerable.Range(1, 40).Select(i => (byte)i);
        var war = BfwarFile.FromBinary(NwWriter.File("FWAR", true, 0x00010000,
            (WarInfo, "INFO", new NwWriter(true).U32(3).SRef(0x1F00, 0x20, 4).SRef(0, -1, 0).SRef(0x1F00, 0, 8)), (WarFile, "FILE", new NwWriter(true).Raw(bytes))));
        Assert.Equal(new byte[][] { [33, 34, 35, 36], [], [.. bytes.Take(8)] }, war.Waves);

        // The second group only has dependencies, so no FILE block.
        byte[] Grp(bool files)
        {
            var info = new NwWriter(false);
            var t = info.Table(2);
            info.Link(t, 0).U32(3).SRef(0x1F00, 0x20, 4).Link(t, 1).U32(4).SRef(0, -1, 0);
            var deps = new NwWriter(false);
            deps.Link(deps.Table(1), 0).U32(4, 2);
            (int, string, NwWriter)[] blocks = [(GrpInfo, "INFO", info), (GrpFile, "FILE", new NwWriter(false).Raw(bytes)), (GrpDeps, "INFX", deps)];
            // Without files the FILE block is left out, and the entries read back with empty data.
            return NwWriter.File("FGRP", false, 0x00010000, files ? blocks : [blocks[0], blocks[2]]);
        }
        foreach (var files in new[] { true, false })
        {
            var grp = BfgrpFile.FromBinary(Grp(files));
            Assert.Equal(files ? "3 33,34,35,36 4 " : "3  4 ", S(grp.Entries[0].FileId, grp.Entries[0].Data, grp.Entries[1].FileId, grp.Entries[1].Data));
            Assert.Equal(new[] { (4u, 2u) }, grp.Dependencies);
        }
    }
}
