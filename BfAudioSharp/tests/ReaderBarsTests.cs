/*
 * Tests the BARS and AMTA readers on files assembled in memory with NwWriter. The first test
 * builds one BARS holding a full AMTA, a bare AMTA and an embedded FSTP, then checks every field
 * that comes back. The second feeds a wrong magic to eight readers, each of which must throw
 * InvalidDataException. Offset slots are filled by Put once the position they point at is reached,
 * so a header slot is written only after the block it names has started.
 */
namespace BfAudioSharp.Tests;

using static NwReaderTests;

public class ReaderBarsTests
{
    // AMTA: DATA (100 bytes: 8 stream tracks, then the peak), MARK and EXT_ when `full`, STRG; offsets at 12-24.
    static byte[] Amta(string name, bool full)
    {
        // 0x1C is where DATA starts, right after the 28-byte header. DATA's 100 bytes hold the
        // fields read back as Data, then the first stream track (2 channels, volume 1), then 56
        // zero bytes for the other seven 8-byte tracks, then the peak.
        var w = new NwWriter(false).Str("AMTA").U16(0xFEFF, 4).U32(0, 0x1C, 0, 0, 0)
            .Str("DATA").U32(100).U32(0, 0).U8(0, 2, 1, 0).F32(1).U32(48000, 10, 1000).F32(-14).U32(2).F32(1).Raw(new byte[56]).F32(1);
        if (full)
        {
            // The marker name offset name.Length + 1 points past the entry name and its NUL in
            // STRG. For BGM_A that is 6, where Loop starts.
            w.Put(w.Pos, 4, 16).Str("MARK").U32(20, 1, 0, name.Length + 1, 100, 50);
            // The EXT_ name offset name.Length + 6 skips the name and Loop together with their
            // NULs. For BGM_A that is 11, where Gain starts; the value is 7.
            w.Put(w.Pos, 4, 20).Str("EXT_").U32(12, 1, name.Length + 6, 7);
        }
        var strings = name + "\0Loop\0Gain\0";
        // Slot 24 points at STRG, and slot 8 gets the total length once the block has been padded
        // to 4 bytes.
        return w.Put(w.Pos, 4, 24).Str("STRG").U32(strings.Length).Str(strings).Align(4).Put(w.Pos, 4, 8).ToArray();
    }

    [Fact]
    public void BarsReadsAmtaEntriesAndAudio()
    {
        var audio = NwWriter.File("FSTP", false, 0x00050000);
        // Two entries: hashes, then {AMTA, audio} offsets; the second has no audio.
        var w = new NwWriter(false).Str("BARS").U32(0).U16(0xFEFF, 0x0102).U32(2, 0x1111, 0x2222, 0, 0, 0, 0xFFFFFFFF);
        // The audio is aligned to 32 bytes before its offset goes into slot 28.
        w.Put(w.Pos, 4, 24).Raw(Amta("BGM_A", true)).Put(w.Pos, 4, 32).Raw(Amta("SE_B", false)).Align(32).Put(w.Pos, 4, 28).Raw(audio);
        var f = BarsFile.FromBinary(w.Put(w.Pos, 4, 4).ToArray());

        // Version 0x0102 reads as 258, and the hashes read as 4369 and 8738.
        Assert.Equal("False 258 4369,8738 BGM_A,SE_B", S(f.BigEndian, f.Version, f.Entries.Select(e => e.Hash), f.Entries.Select(e => e.Name)));
        Assert.Equal(audio, f.Entries[0].Audio);
        Assert.Equal("FSTP", f.Entries[0].AudioMagic);
        Assert.Null(f.Entries[1].Audio);
        var (a, d) = (f.Entries[0].Amta, f.Entries[0].Amta.Data);
        Assert.Equal("4 2 1 48000 10 1000 -14 8 2 1 1", S(a.Version, d.WaveChannels, d.UsedStreamTracks, d.SampleRate, d.LoopStart, d.LoopEnd,
            d.Loudness, d.StreamTracks.Length, d.StreamTracks[0].ChannelCount, d.StreamTracks[0].Volume, d.AmplitudePeak));
        var (m, x) = (Assert.Single(a.Markers), Assert.Single(a.Ext));
        Assert.Equal("0 Loop 100 50 Gain 7", S(m.Id, m.Name, m.Start, m.Length, x.Name, x.Value));
        Assert.Equal("BGM_A\0Loop\0Gain\0"u8.ToArray(), a.StringTable);
        // SE_B was built without MARK and EXT_, so their offsets stay 0 and both lists come back
        // empty.
        Assert.Empty(f.Entries[1].Amta.Markers);
        Assert.Empty(f.Entries[1].Amta.Ext);
    }

    [Fact]
    public void ReadersRejectAWrongMagic()
    {
        var bad = NwWriter.File("XXXX", false, 0x00010000);
        Action[] readers = [() => BfwavFile.FromBinary(bad), () => BfstmFile.FromBinary(bad), () => BfstpFile.FromBinary(bad), () => BfsarFile.FromBinary(bad),
            () => BfwarFile.FromBinary(bad), () => BfgrpFile.FromBinary(bad), () => BarsFile.FromBinary(bad), () => AmtaFile.FromBinary(bad)];
        Assert.All(readers, r => Assert.Throws<InvalidDataException>(r));
    }
}
