namespace BfAudioSharp.Tests;

using System.Buffers.Binary;

public class LoudnessTests
{
    /// <summary>
    /// Four seconds (48000 * 4 = 192000 samples) of a 997 Hz tone at 48 kHz.
    /// </summary>
    static short[] Sine(double amp) => [.. Enumerable.Range(0, 48000 * 4).Select(i => (short)Math.Round(amp * Math.Sin(2 * Math.PI * 997 * i / 48000)))];

    [Fact]
    public void MeasuresAFullScaleSineAsBs1770Does()
    {
        var full = AmtaLoudness.Measure([Sine(32767)], 48000);
        Assert.Equal(1.0, full.Peak);
        Assert.Equal(0.7071, full.RmsMax, 0.0002);
        // A full-scale sine's RMS is 0.7071, and 20 * log10(0.7071) is about -3.01. A steady tone
        // keeps every window at that level, so the range is 0.
        Assert.Equal(-3.01, full.Integrated, 0.05);
        Assert.Equal(-3.01, full.MomentaryMax, 0.05);
        Assert.Equal(0, full.LoudnessRange, 0.05);

        var quiet = AmtaLoudness.Measure([Sine(3276.7)], 48000);
        // A tenth of the amplitude is 20 dB lower.
        Assert.Equal(full.Integrated - 20, quiet.Integrated, 0.05);
        Assert.Equal(0.1, quiet.Peak, 0.0001);

        var silence = AmtaLoudness.Measure([new short[48000]], 48000);
        Assert.Equal((0.0, AmtaLoudness.FloorDb, AmtaLoudness.FloorDb), (silence.Peak, silence.MomentaryMax, silence.Integrated));
    }

    [Fact]
    public void WritesIntoTheAmtaLoudnessBlockOnly()
    {
        var bars = TotkBarsTests.Bars(Bwav.Build([new short[20]], 48000), Bwav.Build([new short[20]], 48000));
        // The loudness block sits 0x44 into the AMTA at 0x40, and its five floats start 4 bytes
        // later, at 0x88.
        Assert.Equal(0x40 + 0x44, AmtaLoudness.LocateBlock(bars, 0x40));
        var stats = new LoudnessStats(0.5, 0.25, -8, -10, 3);
        Assert.True(AmtaLoudness.Write(bars, 0x40, stats));
        var floats = Enumerable.Range(0, 5).Select(i => (double)BinaryPrimitives.ReadSingleLittleEndian(bars.AsSpan(0x88 + i * 4)));
        Assert.Equal([0.5, 0.25, -8, -10, 3], floats);

        var copy = bars.ToArray();
        // 0xD0 is BGM_B's AMTA, built without a loudness record, so Write returns false and leaves
        // every byte as it was.
        Assert.False(AmtaLoudness.Write(bars, 0xD0, stats));
        Assert.Equal(copy, bars);
        // Byte 7 holds the AMTA version.
        bars[0x47] = 4; // AMTA v4
        Assert.Null(AmtaLoudness.LocateBlock(bars, 0x40));
    }
}
