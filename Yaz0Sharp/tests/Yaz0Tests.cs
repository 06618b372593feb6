namespace Yaz0Sharp.Tests;

public class Yaz0Tests
{
    /// A run longer than one match, then 6000 bytes over a 4-letter alphabet (short matches, a
    /// window that wraps), then a phrase repeated.
    private static byte[] Sample()
    {
        var random = new Random(7);
        return Enumerable.Repeat((byte)'A', 600)
            .Concat(Enumerable.Range(0, 6000).Select(_ => (byte)"ACGT"[random.Next(4)]))
            .Concat(Enumerable.Repeat("the quick brown fox "u8.ToArray(), 40).SelectMany(b => b))
            .ToArray();
    }

    [Theory]
    [InlineData(0)]
    [InlineData(null)]
    [InlineData(9)]
    public void CompressedDataDecompresses(int? level)
    {
        var data = Sample();
        var packed = level is int l ? Yaz0.Compress(data, 0x80, l) : Yaz0.Compress(data, 0x80);

        Assert.True(Yaz0.IsCompressed(packed));
        Assert.Equal(data.Length, Yaz0.GetDecompressedSize(packed));
        Assert.Equal(0x80u, Yaz0.GetAlignment(packed));
        if (level == 0)
            Assert.Equal(0x10 + data.Length + (data.Length + 7) / 8, packed.Length);
        else
            Assert.True(packed.Length < data.Length / 2, $"{packed.Length} bytes");
        Assert.Equal(data, Yaz0.Decompress(packed));

        // Into a larger buffer: bytes past the declared size stay untouched.
        var output = new byte[data.Length + 1];
        output[^1] = 0xEE;
        Yaz0.Decompress(packed, output);
        Assert.Equal(data, output[..^1]);
        Assert.Equal(0xEE, output[^1]);
    }

    [Fact]
    public void FilesAndPlainData()
    {
        var data = Sample();
        var path = Path.GetTempFileName();
        Yaz0.CompressFile(path, data, level: 3);
        var unpacked = Yaz0.DecompressFile(path);
        var packed = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.Equal(data, unpacked);
        Assert.Equal(0u, Yaz0.GetAlignment(packed));
        Assert.Equal(data, Yaz0.DecompressIfNeeded(packed));
        Assert.Same(data, Yaz0.DecompressIfNeeded(data));
        Assert.False(Yaz0.IsCompressed(data));
    }

    [Theory]
    [InlineData("59617A30 00000010 00000000 00000000 FF41")]      // stream ends early
    [InlineData("59617A30 00000004 00000000 00000000 00 1000")]   // back-reference before the start
    [InlineData("59617A30 00000004 00000000 00000000 80 41 0000 00")] // 18-byte reference past the size
    [InlineData("59617A31 00000004 00000000 00000000 FF41")]      // not Yaz0
    public void BadStreamThrows(string hex)
    {
        var data = Convert.FromHexString(hex.Replace(" ", ""));
        Assert.Throws<InvalidDataException>(() => Yaz0.Decompress(data));
    }
}
