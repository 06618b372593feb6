/*
 * Builds a BARS of three version-5 AMTA blocks and two embedded BWAVs byte by byte. It checks that
 * TotkBars.Parse reads names, offsets, hashes and metadata, and that Rebuild swaps out one BWAV.
 * Amta lays out one 0x90-byte block; Bars places three of them from 0x40 and the BWAVs from 0x200.
 * After rebuilding with entry 0 replaced, the test checks the size field, the 64-byte alignment of
 * each BWAV, the unchanged AMTA region, and that an entry without a BWAV is refused.
 */
namespace BfAudioSharp.Tests;

using System.Buffers.Binary;

public class TotkBarsTests
{
    // An AMTA v5 block of 0x90 bytes: volume block at 0x30, loudness record at 0x44 (when asked),
    // marker table at 0x60, marker name at 0x78 and sound path at 0x80.
    internal static byte[] Amta(string name, bool details)
    {
        var a = new byte[0x90];
        var s = a.AsSpan();
        "AMTA"u8.CopyTo(s);
        a[7] = 5;
        // The sound path offset is relative to its own field: 0x24 + 0x5C lands on 0x80, where the
        // name is copied.
        BinaryPrimitives.WriteInt32LittleEndian(s[0x24..], 0x80 - 0x24);
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(s[0x80..]);
        // Byte 0x31, one past the volume block start at 0x30, is what reads back as ChannelCount
        // 2. It is set even in blocks without details.
        a[49] = 2;
        if (!details)
            return a;
        // Slot 0x10 points at the volume block. The float at 0x3C, 0x0C into that block, reads
        // back as VolumeDb -6.
        BinaryPrimitives.WriteInt32LittleEndian(s[0x10..], 0x30);
        BinaryPrimitives.WriteSingleLittleEndian(s[0x3C..], -6f);
        BinaryPrimitives.WriteInt32LittleEndian(s[0x44..], 0x4F);
        BinaryPrimitives.WriteSingleLittleEndian(s[0x50..], -96f);
        BinaryPrimitives.WriteInt32LittleEndian(s[0x14..], 0x60);
        // The marker table holds count 1, then id 7, then a name offset relative to its own field
        // (0x68 + 0x10 = 0x78), then start 100 and length 50.
        foreach (var (at, v) in new[] { (0x60, 1), (0x64, 7), (0x68, 0x78 - 0x68), (0x6C, 100), (0x70, 50) })
            BinaryPrimitives.WriteInt32LittleEndian(s[at..], v);
        "Loop"u8.CopyTo(s[0x78..]);
        return a;
    }

    // Entries: SE_A with a BWAV at 0x200, BGM_B stream-only (-1), SE_C with a BWAV after SE_A's.
    internal static byte[] Bars(byte[] bwavA, byte[] bwavC)
    {
        // The header and the three AMTA blocks (at 0x40, 0xD0 and 0x160, the last ending at 0x1F0)
        // fit below 0x200. The two BWAVs follow there back to back.
        var bars = new byte[0x200 + bwavA.Length + bwavC.Length];
        var s = bars.AsSpan();
        "BARS"u8.CopyTo(s);
        BinaryPrimitives.WriteInt32LittleEndian(s[4..], bars.Length);
        // Byte 12 holds the entry count 3.
        bars[12] = 3;
        foreach (var (i, name, bwav) in new[] { (0, "SE_A", 0x200), (1, "BGM_B", -1), (2, "SE_C", 0x200 + bwavA.Length) })
        {
            // Hashes sit at 16, 20 and 24 with values 0x1000 + i. The {AMTA, BWAV} offset pairs
            // follow from 28 in 8-byte steps, with -1 for BGM_B.
            BinaryPrimitives.WriteInt32LittleEndian(s[(16 + i * 4)..], 0x1000 + i);
            BinaryPrimitives.WriteInt32LittleEndian(s[(28 + i * 8)..], 0x40 + i * 0x90);
            BinaryPrimitives.WriteInt32LittleEndian(s[(32 + i * 8)..], bwav);
            // Only SE_A's block gets the volume and marker details.
            Amta(name, i == 0).CopyTo(s[(0x40 + i * 0x90)..]);
        }
        bwavA.CopyTo(s[0x200..]);
        bwavC.CopyTo(s[(0x200 + bwavA.Length)..]);
        return bars;
    }

    [Fact]
    public void ParsesAndRebuildsWithAReplacedBwav()
    {
        var a = Bwav.Build([BwavTests.Tone(100, 440, 5000)], 48000);
        var c = Bwav.Build([BwavTests.Tone(50, 880, 5000)], 48000);
        var bars = Bars(a, c);
        var entries = TotkBars.Parse(bars).Entries;
        Assert.Equal(["SE_A", "BGM_B", "SE_C"], entries.Select(e => e.Name));
        Assert.Equal([0x40, 0xD0, 0x160], entries.Select(e => e.AmtaOffset));
        Assert.Equal([0x200, -1, 0x200 + a.Length], entries.Select(e => e.BwavOffset));
        var marker = Assert.Single(entries[0].Metadata.Markers);
        Assert.Equal(("Loop", 7u, 100u, 50u), (marker.Name, marker.Id, marker.Start, marker.Length));
        Assert.Equal((2, -6f, 0x1000u), (entries[0].Metadata.ChannelCount, entries[0].Metadata.VolumeDb, entries[0].NameHash));

        var replacement = Bwav.Build([BwavTests.Tone(333, 440, 5000)], 44100);
        // Only entry 0 is replaced. The replacement has a different length and sample rate, so
        // SE_C's BWAV has to move.
        var rebuilt = TotkBars.Rebuild(bars, new Dictionary<int, byte[]> { [0] = replacement });
        Assert.Equal(rebuilt.Length, BinaryPrimitives.ReadInt32LittleEndian(rebuilt.AsSpan(4)));
        var after = TotkBars.Parse(rebuilt).Entries;
        // Every embedded BWAV starts on a 64-byte boundary after the rebuild; the original 0x200
        // already was one.
        Assert.All(after.Where(e => e.BwavOffset >= 0), e => Assert.Equal(0, e.BwavOffset % 64));
        Assert.Equal(-1, after[1].BwavOffset);
        // Only a prefix of replacement.Length bytes is compared, since entry 0's embedded span may
        // run longer than the replacement.
        Assert.Equal(replacement, TotkBars.EmbeddedBwav(rebuilt, after[0])[..replacement.Length].ToArray());
        Assert.Equal(c, TotkBars.EmbeddedBwav(rebuilt, after[2]).ToArray());
        // The AMTA region from 0x40 to 0x200 comes back unchanged, byte for byte.
        Assert.Equal(bars[0x40..0x200], rebuilt[0x40..0x200]);
        // Entry 1 has no BWAV (-1), so replacing it throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TotkBars.Rebuild(bars, new Dictionary<int, byte[]> { [1] = replacement }));
    }
}
