namespace BFontSharp.Tests;

public class BFontTests
{
    // A minimal TrueType file: its tag and 7 more bytes, so the 4-byte key wraps mid-word.
    private static readonly byte[] Font = [0x00, 0x01, 0x00, 0x00, 1, 2, 3, 4, 5, 6, 7];

    [Theory]
    [InlineData(BFontPlatform.NX)]
    [InlineData(BFontPlatform.Cafe)]
    [InlineData(BFontPlatform.Win)]
    public void EncryptedFontDecryptsBack(BFontPlatform platform)
    {
        var encrypted = BFont.Encrypt(Font, platform);

        Assert.Equal(platform, BFont.DetectPlatform(encrypted));
        Assert.False(BFont.IsOpenFont(encrypted));
        Assert.Equal(Font, BFont.Decrypt(encrypted));
        Assert.Equal(Font, BFont.ToOpenFont(encrypted));
        // Unencrypted input must come back as the same array, not a copy.
        Assert.Same(Font, BFont.ToOpenFont(Font));
        Assert.Null(BFont.DetectPlatform(Font));
        Assert.Throws<InvalidDataException>(() => BFont.Decrypt(Font));
    }

    [Theory]
    [InlineData("a.bfttf.zs", true, true, BFontPlatform.NX)]
    [InlineData("A.BFOTF", true, true, BFontPlatform.Win)]
    [InlineData("a.otf", true, false, BFontPlatform.NX)]
    [InlineData("a.txt", false, false, BFontPlatform.NX)]
    public void PathsClassify(string path, bool font, bool encrypted, BFontPlatform platform)
    {
        Assert.Equal(font, BFont.IsFontPath(path));
        Assert.Equal(encrypted, BFont.IsEncryptedFontPath(path));
        Assert.Equal(platform, BFont.PlatformFor(path));
    }

    [Theory]
    [InlineData(true, false, true)]   // payload keyed with seed ^ payload length
    [InlineData(false, false, true)]  // length word wrong, payload under the normal seed
    [InlineData(false, true, false)]  // neither seed gives a font tag
    public void TryDecryptWithBadLengthWord(bool alternateSeed, bool breakTag, bool decrypts)
    {
        var data = BFont.Encrypt(Font, BFontPlatform.NX);
        // 0xFFFFFFFF XOR the NX seed is far larger than the 11-byte payload, which forces the
        // fallback branch.
        data.AsSpan(4, 4).Fill(0xFF);
        if (alternateSeed)
            for (var i = 11; i < data.Length; i += 4)
                data[i] ^= (byte)Font.Length;
        if (breakTag)
            data[8] ^= 0x40;

        Assert.Equal(decrypts, BFont.TryDecrypt(data, out var font));
        if (decrypts)
            Assert.Equal(Font, font);
    }

    [Fact]
    public void PrepareReplacementBranches()
    {
        var nx = BFont.Encrypt(Font, BFontPlatform.NX);
        var cafe = BFont.Encrypt(Font, BFontPlatform.Cafe);

        Assert.Equal(nx, BFont.PrepareReplacement(nx, "Font/a.bfotf"));
        Assert.Equal(Font, BFont.PrepareReplacement(nx, "a.ttf"));
        Assert.Equal(Font, BFont.PrepareReplacement(Font, "a.ttf"));
        // No existing target: the extension picks the platform; else the target's header.
        Assert.Equal(BFont.Encrypt(Font, BFontPlatform.Win), BFont.PrepareReplacement(Font, "a.bfotf"));
        // The Cafe header of the existing target overrides the NX that the .bfttf extension would
        // give.
        Assert.Equal(cafe, BFont.PrepareReplacement(Font, "a.bfttf.zs", cafe));

        // Not a font, plain or once decrypted.
        Assert.Throws<InvalidDataException>(() => BFont.PrepareReplacement("hello world"u8, "a.bfttf"));
        // Corrupting the first payload byte makes decryption succeed but produce no font tag.
        nx[8] ^= 0x40;
        Assert.Throws<InvalidDataException>(() => BFont.PrepareReplacement(nx, "a.ttf"));
        Assert.Throws<InvalidDataException>(() => BFont.Encrypt("hello"u8));
    }
}
