namespace BfAudioSharp;

/// <summary>
/// Encodes PCM into DSP-ADPCM, the inverse of <see cref="Dsp.Decode(ReadOnlySpan{byte}, ReadOnlySpan{short}, short, short, Span{short})"/>.
/// </summary>
internal static class DspAdpcmEncoder
{
    /// <summary>
    /// Pairs used when the input gives fewer than eight predictors (silence or very short clips).
    /// </summary>
    private static readonly (double A, double B)[] Defaults =
        [(0, 0), (1, 0), (2, -1), (0.5, 0), (1.5, -0.5), (1.875, -0.9375), (-1, 0), (1, -0.5)];

    public static (short[] Coefficients, byte[] Data) Encode(short[] pcm)
    {
        var coefficients = Coefficients(pcm);
        var data = new byte[Dsp.ByteLength(pcm.Length)];
        int a = 0, b = 0; // the decoder's history: newest, then older
        var best = new short[Dsp.FrameSamples];
        var trial = new short[Dsp.FrameSamples];
        var nibbles = new int[Dsp.FrameSamples];
        var bestNibbles = new int[Dsp.FrameSamples];
        for (var start = 0; start < pcm.Length; start += Dsp.FrameSamples)
        {
            var count = Math.Min(Dsp.FrameSamples, pcm.Length - start);
            var bestError = double.MaxValue;
            var header = 0;
            for (var pair = 0; pair < 8; pair++)
                for (var exponent = 0; exponent < 16; exponent++)
                {
                    var error = Trial(pcm.AsSpan(start, count), coefficients[pair * 2], coefficients[pair * 2 + 1], exponent, a, b, trial, nibbles);
                    if (error >= bestError)
                        continue;
                    bestError = error;
                    header = pair << 4 | exponent;
                    (best, trial) = (trial, best);
                    (bestNibbles, nibbles) = (nibbles, bestNibbles);
                }
            var at = start / Dsp.FrameSamples * Dsp.FrameBytes;
            data[at] = (byte)header;
            // High nibble first; an odd last sample leaves the low nibble of its byte zero.
            for (var j = 0; j < count; j++)
                data[at + 1 + (j >> 1)] |= (byte)((bestNibbles[j] & 0xF) << ((j & 1) == 0 ? 4 : 0));
            // The history carried on is what the decoder will have output.
            (a, b) = count > 1 ? (best[count - 1], best[count - 2]) : (best[0], a);
        }
        return (coefficients, data);
    }

    /// <summary>
    /// Encodes one frame with a fixed pair and scale, choosing each nibble whose decode lands
    /// closest, and returns the squared error against the input.
    /// </summary>
    private static double Trial(ReadOnlySpan<short> input, int c0, int c1, int exponent, int a, int b, short[] output, int[] nibbles)
    {
        var scale = 1 << exponent;
        double error = 0;
        for (var j = 0; j < input.Length; j++)
        {
            var prediction = c0 * a + c1 * b;
            var guess = (int)Math.Round(((input[j] << 11) - (double)prediction) / (scale << 11));
            int bestValue = 0, bestNibble = 0;
            long bestDiff = long.MaxValue;
            for (var n = Math.Clamp(guess - 1, -8, 7); n <= Math.Clamp(guess + 1, -8, 7); n++)
            {
                // The decoder's own arithmetic, rounding and clamp.
                var v = Math.Clamp(((n * scale << 11) + 1024 + prediction) >> 11, short.MinValue, short.MaxValue);
                long diff = Math.Abs(v - input[j]);
                if (diff < bestDiff)
                    (bestDiff, bestValue, bestNibble) = (diff, v, n);
            }
            error += (double)bestDiff * bestDiff;
            output[j] = (short)bestValue;
            nibbles[j] = bestNibble;
            b = a;
            a = bestValue;
        }
        return error;
    }

    /// <summary>
    /// Fits a second-order predictor to each frame by least squares, then clusters the pairs into
    /// eight (k-means, seeded evenly across the pairs sorted by the first tap).
    /// </summary>
    private static short[] Coefficients(short[] pcm)
    {
        var pairs = new List<(double A, double B)>();
        for (var start = 0; start < pcm.Length; start += Dsp.FrameSamples)
        {
            double r01 = 0, r02 = 0, r11 = 0, r12 = 0, r22 = 0;
            for (var n = start; n < Math.Min(start + Dsp.FrameSamples, pcm.Length); n++)
            {
                double x = pcm[n], x1 = n > 0 ? pcm[n - 1] : 0, x2 = n > 1 ? pcm[n - 2] : 0;
                r01 += x * x1; r02 += x * x2; r11 += x1 * x1; r12 += x1 * x2; r22 += x2 * x2;
            }
            var det = r11 * r22 - r12 * r12;
            if (det > 1e-9 * r11 * r22 && det > 0)
                pairs.Add(((r01 * r22 - r02 * r12) / det, (r02 * r11 - r01 * r12) / det));
            else if (r11 > 0)
                pairs.Add((r01 / r11, 0));
        }
        pairs = [.. pairs.Select(p => (Math.Clamp(p.A, -4, 4), Math.Clamp(p.B, -4, 4))).OrderBy(p => p.Item1)];
        var centers = Enumerable.Range(0, 8)
            .Select(i => pairs.Count >= 8 ? pairs[(2 * i + 1) * pairs.Count / 16] : i < pairs.Count ? pairs[i] : Defaults[i])
            .ToArray();
        for (var round = 0; pairs.Count >= 8 && round < 16; round++)
        {
            var groups = pairs.GroupBy(p => Enumerable.Range(0, 8).MinBy(i => Math.Pow(p.A - centers[i].A, 2) + Math.Pow(p.B - centers[i].B, 2)));
            foreach (var g in groups)
                centers[g.Key] = (g.Average(p => p.A), g.Average(p => p.B));
        }
        return [.. centers.SelectMany(c => new[] { c.A, c.B }).Select(v => (short)Math.Clamp(Math.Round(v * 2048), short.MinValue, short.MaxValue))];
    }
}
