namespace SarcSharp.Tests;

using System.Text;

public class SarcFileTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WrittenArchiveReadsBack(bool bigEndian)
    {
        // Names of 1, 3, 4 and 9 bytes cross the 4-byte name padding both ways.
        var sarc = new SarcFile { BigEndian = bigEndian, HashKey = bigEndian ? 31u : SarcFile.DefaultHashKey };
        foreach (var name in new[] { "a", "abc", "Map/x.bin", "abcd" })
            sarc.Entries.Add(new SarcEntry(name, Encoding.UTF8.GetBytes(name + "!"), name == "abc" ? 0x100 : 8));
        var path = Path.GetTempFileName();
        sarc.WriteTo(path);
        var bytes = File.ReadAllBytes(path);
        var read = SarcFile.FromFile(path);
        File.Delete(path);

        Assert.Equal(bigEndian ? new byte[] { 0xFE, 0xFF } : [0xFF, 0xFE], bytes[6..8]);
        Assert.Equal(bigEndian, read.BigEndian);
        Assert.Equal(sarc.HashKey, read.HashKey);
        // Archive order is by name hash.
        Assert.Equal(sarc.Entries.Select(e => e.Name).OrderBy(n => SarcFile.Hash(n, sarc.HashKey)), read.Entries.Select(e => e.Name));
        foreach (var entry in sarc.Entries)
            Assert.Equal(entry.Data, read[entry.Name]!.Data);
        Assert.Equal(0, read["abc"]!.Alignment % 0x100);
        Assert.True(read.Contains("abcd"));
        Assert.False(read.Contains("ABCD"));
        Assert.Null(read["ab"]);
    }

    [Fact]
    public void KnownHashNamesNodeAndUnnamedEntry()
    {
        // ((97 * 101) + 98) * 101 + 99 = 999494 = 0x000F4046.
        Assert.Equal(999494u, SarcFile.Hash("abc"));
        Assert.Equal(999494u, SarcFile.Hash("abc", 101));
        var bytes = new SarcFile { Entries = { new SarcEntry("abc", [1, 2]) } }.Write();
        Assert.Equal(999494u, BitConverter.ToUInt32(bytes, 0x20));

        // Attributes cleared: the node has no name and is known by its hash.
        bytes[0x27] = 0;
        var entry = Assert.Single(SarcFile.FromBinary(bytes).Entries);
        Assert.Equal("0x000F4046", entry.Name);
        Assert.Equal([1, 2], entry.Data);
        // Rewritten, the node keeps its stored hash and stays unnamed.
        Assert.Equal(bytes[0x20..0x28], new SarcFile { Entries = { entry } }.Write()[0x20..0x28]);
    }

    [Theory]
    [InlineData(0, 0x58)]     // not SARC
    [InlineData(6, 0x00)]     // byte-order mark 00 FE
    [InlineData(0x2F, 0x7F)]  // entry end far past the archive
    [InlineData(0x2B, 0x80)]  // entry begin wraps negative
    public void FromBinaryRejects(int at, byte value)
    {
        var bytes = new SarcFile { Entries = { new SarcEntry("abc", [1, 2]) } }.Write();
        bytes[at] = value;
        Assert.Throws<InvalidDataException>(() => SarcFile.FromBinary(bytes));
    }
}
