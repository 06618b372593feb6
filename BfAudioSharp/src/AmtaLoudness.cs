/*
 * Measures the loudness of 16-bit PCM channels and patches the results into an AMTA chunk held in
 * a byte buffer. Measure runs each channel through two cascaded weighting filters and sums each
 * channel's filtered energy into tenth-of-a-second blocks. From sliding windows of those blocks it
 * derives the peak, the maximum RMS, the momentary maximum, a gated integrated level and a
 * percentile range. LocateBlock scans the chunk for a record of a type word and five floats. Write
 * then overwrites those five floats in place, so it relies on LocateBlock's checks to pick the
 * right slot.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace BfAudioSharp;

/// <summary>
/// Peak and RmsMax are linear fractions of full scale rounded to four places. MomentaryMax and
/// Integrated use the logarithmic scale of Lufs, floored at FloorDb, and LoudnessRange is the
/// difference between two such levels.
/// </summary>
public sealed record LoudnessStats(
    double Peak,
    double RmsMax,
    double MomentaryMax,
    double Integrated,
    double LoudnessRange);

/// <summary>
/// Computes and writes AMTA loudness metadata.
/// </summary>
public static class AmtaLoudness
{
    /// <summary>
    /// Lowest level any logarithmic value here reports; zero energy and silence map to it.
    /// </summary>
    public const double FloorDb = -96.0;

    /// <summary>
    /// Builds coefficients for two filter stages at the given rate from the tangent term k. The
    /// first array holds three feed-forward and two feedback terms, already divided by a0. The
    /// second array holds only the two feedback terms, because Measure hard-codes that stage's
    /// numerator.
    /// </summary>
    private static (double[] BHi, double[] BLo) KWeighting(int sampleRate)
    {
        var f0 = 1681.974450955533;
        var gaindB = 3.999843853973347;
        var q = 0.7071752369554196;
        var k = Math.Tan(Math.PI * f0 / sampleRate);
        var vh = Math.Pow(10.0, gaindB / 20.0);
        var vb = Math.Pow(vh, 0.4996667741545416);
        var a0 = 1.0 + k / q + k * k;
        var hi = new[]
        {
            (vh + vb * k / q + k * k) / a0,
            2.0 * (k * k - vh) / a0,
            (vh - vb * k / q + k * k) / a0,
            2.0 * (k * k - 1.0) / a0,
            (1.0 - k / q + k * k) / a0,
        };
        // Reuses f0, q, k and a0 for the second stage; hi was built from the first-stage values
        // beforehand, so these assignments do not change it.
        f0 = 38.13547087602444;
        q = 0.5003270373238773;
        k = Math.Tan(Math.PI * f0 / sampleRate);
        a0 = 1.0 + k / q + k * k;
        var lo = new[] { 2.0 * (k * k - 1.0) / a0, (1.0 - k / q + k * k) / a0 };
        return (hi, lo);
    }

    /// <summary>
    /// Maps a mean-square energy to a level. Energy 1.0 gives -0.691 and energy 0.01 gives -20.691;
    /// zero or negative energy, where Log10 is undefined, returns FloorDb.
    /// </summary>
    private static double Lufs(double energy)
        => energy <= 0.0 ? FloorDb : Math.Max(FloorDb, -0.691 + 10.0 * Math.Log10(energy));

    /// <summary>
    /// Interpolates linearly between neighbouring ranks of an ascending, non-empty list. Five
    /// values at pct 95 give rank 3.8, so the result is sorted[3] + 0.8 * (sorted[4] - sorted[3]).
    /// The clamp on upper keeps pct 100 in range.
    /// </summary>
    private static double Percentile(List<double> sorted, double pct)
    {
        var rank = (sorted.Count - 1) * pct / 100.0;
        var lower = (int)Math.Floor(rank);
        var upper = Math.Min(lower + 1, sorted.Count - 1);
        return sorted[lower] + ((sorted[upper] - sorted[lower]) * (rank - lower));
    }

    /// <summary>
    /// Returns the means of every run of width consecutive blocks, stepping one block at a time.
    /// Six blocks with width 4 give three windows, and fewer blocks than width give an empty list.
    /// </summary>
    private static List<double> WindowMeans(List<double> blocks, int width)
    {
        var windows = new List<double>();
        for (int start = 0; start + width <= blocks.Count; start++)
        {
            double sum = 0;
            for (int i = 0; i < width; i++) sum += blocks[start + i];
            windows.Add(sum / width);
        }
        return windows;
    }

    public static LoudnessStats Measure(short[][] channels, int sampleRate)
    {
        // The frame count comes from the first channel, and the filter loop reads every channel at
        // these indices.
        var frames = channels.Length == 0 ? 0 : channels[0].Length;
        if (frames == 0 || sampleRate <= 0)
            return new LoudnessStats(0, 0, FloorDb, FloorDb, 0);

        var (hi, lo) = KWeighting(sampleRate);
        double b0 = hi[0], b1 = hi[1], b2 = hi[2], a1 = hi[3], a2 = hi[4];
        double d1 = lo[0], d2 = lo[1];

        // At 48000 Hz a block holds 4800 frames, and 100000 frames round up to 21 blocks. The Max
        // keeps rates below 10 from producing zero-sized blocks.
        int blockSize = Math.Max(1, sampleRate / 10);
        int blocks = (frames + blockSize - 1) / blockSize;
        var mean = new List<double>(new double[blocks]);
        var rms = new List<double>(new double[blocks]);

        int maxSample = 0;
        foreach (var channel in channels)
        {
            // Filter history is reset for each channel but carried across block boundaries, so
            // each channel is filtered as one continuous signal.
            double x1 = 0, x2 = 0, y1 = 0, y2 = 0, v1 = 0, v2 = 0;
            for (int block = 0; block < blocks; block++)
            {
                double meanSum = 0, rmsSum = 0;
                int start = block * blockSize, end = Math.Min(frames, start + blockSize);
                for (int i = start; i < end; i++)
                {
                    var raw = channel[i];
                    if (raw > maxSample) maxSample = raw;
                    else if (-raw > maxSample) maxSample = -raw;
                    // Scales the sample to about -1..1; -32768 maps to exactly -1.
                    double sample = raw / 32768.0;
                    rmsSum += sample * sample;

                    // First stage: a biquad over the input history x1, x2 and the output history
                    // y1, y2.
                    double y = b0 * sample + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                    // Second stage with the numerator 1, -2, 1, applied to the first stage's
                    // outputs; v1 and v2 hold its own output history.
                    double w = y - 2 * y1 + y2 - d1 * v1 - d2 * v2;
                    x2 = x1; x1 = sample; y2 = y1; y1 = y; v2 = v1; v1 = w;
                    meanSum += w * w;
                }
                // Filtered energy is summed across channels, while the unfiltered RMS energy on
                // the next line is averaged over them.
                mean[block] += meanSum / blockSize;
                rms[block] += rmsSum / blockSize / channels.Length;
            }
        }

        // Pads to four blocks so that the 4-block windows below yield at least one value and Max
        // never runs on an empty sequence.
        while (mean.Count < 4)
        {
            mean.Add(0);
            rms.Add(0);
        }

        // Four 100 ms blocks make 400 ms momentary windows.
        var momentary = WindowMeans(mean, 4);
        double momentaryMax = Lufs(momentary.Max());

        double integrated = FloorDb;
        // Applies two gates. The absolute gate drops windows at or below -70. The relative gate
        // then drops windows not above the level of the survivors' mean minus 10.
        var gated = momentary.Where(e => Lufs(e) > -70.0).ToList();
        if (gated.Count > 0)
        {
            double relative = Lufs(gated.Sum() / gated.Count) - 10.0;
            gated = gated.Where(e => Lufs(e) > relative).ToList();
            if (gated.Count > 0)
                integrated = Lufs(gated.Sum() / gated.Count);
        }

        double lra = 0;
        // The range needs 30 blocks, i.e. at least one 3-second window; shorter input keeps 0.
        if (mean.Count >= 30)
        {
            var shortTerm = WindowMeans(mean, 30).Where(e => Lufs(e) > -70.0).ToList();
            if (shortTerm.Count > 0)
            {
                double relative = Lufs(shortTerm.Sum() / shortTerm.Count) - 20.0;
                // Keeps the windows above the mean level minus 20, converts them to levels and
                // sorts them ascending, as Percentile requires. The range is the spread between
                // the 10th and 95th percentiles.
                var lufs = shortTerm.Select(Lufs).Where(l => l > relative).Order().ToList();
                if (lufs.Count > 0)
                    lra = Percentile(lufs, 95.0) - Percentile(lufs, 10.0);
            }
        }

        var rmsWindows = WindowMeans(rms, 4);
        double rmsMax = Math.Sqrt(rmsWindows.Max());
        // Peak is divided as a decimal so that rounding works on an exact quotient: 32767 gives
        // 0.99997, which rounds to 1.0. A -32768 sample makes maxSample 32768, and the Min caps
        // that at 1.
        return new LoudnessStats(
            (double)Math.Round(Math.Min((decimal)maxSample / 32768, decimal.One), 4, MidpointRounding.ToEven),
            Math.Round(Math.Min(rmsMax, 1.0), 4, MidpointRounding.ToEven),
            momentaryMax,
            integrated,
            lra);
    }

    /// <summary>
    /// Returns the offset of the loudness block, or null if not found.
    /// </summary>
    public static int? LocateBlock(ReadOnlySpan<byte> data, int amtaOffset)
    {
        // Needs the AMTA magic and at least 40 bytes from the offset.
        if (amtaOffset < 0 || amtaOffset + 40 > data.Length || !data.Slice(amtaOffset, 4).SequenceEqual("AMTA"u8))
            return null;
        // Takes the top byte of the little-endian word at +4, i.e. the byte at +7, which must be
        // at least 5.
        if ((BinaryPrimitives.ReadUInt32LittleEndian(data[(amtaOffset + 4)..]) >> 24 & 0xFF) < 5)
            return null;

        // The word at +36 is an offset relative to its own position; the scan stops so that a
        // record ends before that target.
        var extAt = amtaOffset + 36 + (int)BinaryPrimitives.ReadUInt32LittleEndian(data[(amtaOffset + 36)..]);
        var start = amtaOffset + 52;
        // Scans 4-byte steps for a 24-byte record: a type word followed by five floats.
        for (var at = start; at < extAt - 23 && at + 24 <= data.Length; at += 4)
        {
            var kind = BinaryPrimitives.ReadUInt32LittleEndian(data[at..]);
            // Accepts type words from 0x40 to 0xFF whose low nibble is F, such as 0x4F or 0xAF.
            // The peak slot must then lie in 0..1.0001, and the slots Write fills with
            // MomentaryMax and Integrated must be zero or negative. The first match wins.
            if (kind >= 0x40 && kind < 0x100 && (kind & 0xF) == 0xF)
            {
                var peak = BitConverter.UInt32BitsToSingle(BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 4)..]));
                if (peak >= 0f && peak <= 1.0001f
                    && BitConverter.UInt32BitsToSingle(BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 12)..])) <= 0f
                    && BitConverter.UInt32BitsToSingle(BinaryPrimitives.ReadUInt32LittleEndian(data[(at + 16)..])) <= 0f)
                    return at;
            }
        }
        return null;
    }

    /// <summary>
    /// Write stats into the located block. Returns true when written.
    /// </summary>
    public static bool Write(Span<byte> data, int amtaOffset, LoudnessStats stats)
    {
        // Returns false and leaves data unchanged when no record matches. Otherwise it keeps the
        // type word and stores the five values after it as little-endian floats, in LoudnessStats
        // order.
        if (LocateBlock(data, amtaOffset) is not { } at) return false;
        var values = new[] { stats.Peak, stats.RmsMax, stats.MomentaryMax, stats.Integrated, stats.LoudnessRange };
        for (int i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(data[(at + 4 + i * 4)..], BitConverter.SingleToUInt32Bits((float)values[i]));
        return true;
    }
}
