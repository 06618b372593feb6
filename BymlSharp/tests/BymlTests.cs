/*
 * Checks Byml against one tree that uses every node type and holds one map in two places. The
 * tests cover binary round trips over versions and byte orders, writing a container held twice
 * only once, and YAML round trips with and without anchors. They also cover the exact YAML form,
 * adopting layout from an original file, rejecting bad input, and the building and inspection API.
 * Round trips are compared through ToYaml, and sharing is checked by reference identity.
 */
using System.IO;
using System.Linq;
using BymlSharp;
using YamlDotNet.Core;

namespace BymlSharp.Tests;

public class BymlTests
{
    // Every node type. A map keeps inline values at their sorted key, out-of-line ones in file
    // order: scalars as placed, a container by the first scalar nested in it, else by key.
    static Byml Tree(Byml shared, Byml? copy = null) => Byml.Map(new Dictionary<string, Byml>
    {
        ["a"] = Byml.Null,
        ["b"] = true,
        ["c"] = -5,
        ["d"] = 1.5f,
        ["e"] = 7u,
        ["f"] = "5",
        ["n"] = Byml.From(new byte[] { 9, 8, 7 }, 16),
        ["m"] = Byml.From(-6L),
        ["z"] = Byml.Array(new List<Byml> { 0.25, "true", "", 3f, Byml.Array() }),
        ["l"] = Byml.From(ulong.MaxValue),
        ["k"] = 0.1,
        ["j"] = Byml.From(new byte[] { 1, 2 }),
        ["y"] = Byml.HashMap(new Dictionary<ulong, Byml> { [1] = 2u, [0xDEADBEEF] = shared }, wide: false),
        ["v"] = copy ?? shared,
        ["p"] = Byml.HashMap(new Dictionary<ulong, Byml> { [3] = Byml.Map(), [ulong.MaxValue] = "h" }),
    });

    /// <summary>
    /// -0f must come back as a negative-zero float, and the string null must not turn into
    /// Byml.Null, in both binary and YAML.
    /// </summary>
    static Byml Shared() => Byml.Map(new Dictionary<string, Byml> { ["w"] = -0f, ["x"] = "null" });

    [Theory]
    [InlineData(2, false)]
    [InlineData(2, true)]
    [InlineData(3, false)]
    [InlineData(3, true)]
    [InlineData(7, false)]
    [InlineData(7, true)]
    public void BinaryRoundTripKeepsTypesValuesOrderAndSharing(int version, bool big)
    {
        var tree = Tree(Shared());
        // Versions 2, 3 and 7 round-trip in both byte orders.
        var file = BymlFile.FromBinary(tree.ToBinary(version, big));
        Assert.Equal((version, big), (file.Version, file.BigEndian));
        // Comparing the YAML text checks types and values together, because the tag or the quoting
        // changes whenever a type does.
        Assert.Equal(tree.ToYaml(), file.Root.ToYaml());
        // The reader returns one object for v and y[0xDEADBEEF], matching the single map the tree
        // held there.
        Assert.Same(file.Root["v"], file.Root["y"]!.AsHashMap[0xDEADBEEF]);
    }

    [Fact]
    public void ContainerHeldTwiceIsWrittenOnce()
    {
        // once holds one Shared() map in both places, while twice holds two equal but separate
        // maps.
        var once = Tree(Shared()).ToBinary();
        var twice = new BymlFile(Tree(Shared(), Shared()));
        var copies = BymlFile.FromBinary(twice.Write()).Root;
        // By default the two equal maps are written as separate copies and read back as separate
        // objects.
        Assert.NotSame(copies["v"], copies["y"]!.AsHashMap[0xDEADBEEF]);
        // With ShareIdenticalContainers the equal maps are written once, giving the same bytes as
        // the tree that shared a single object.
        twice.ShareIdenticalContainers = true;
        Assert.Equal(once, twice.Write());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void YamlRoundTrip(bool anchors)
    {
        var tree = Tree(Shared());
        var yaml = tree.ToYaml(anchors);
        var back = Byml.FromYaml(yaml);
        Assert.Equal(tree.ToYaml(), back.ToYaml());
        // Only with anchors does the text carry & and * for the map held twice.
        Assert.Equal(anchors, yaml.Contains('&') && yaml.Contains('*'));
        // A shared node reads back as one object, so it is written once again.
        Assert.Equal(anchors, ReferenceEquals(back["v"], back["y"]!.AsHashMap[0xDEADBEEF]));
        // Without anchors the map comes back as two copies, so its binary differs from the
        // original's.
        Assert.Equal(anchors, tree.ToBinary().SequenceEqual(back.ToBinary()));
        // Control characters in a key or a string come back unchanged.
        var texts = Byml.Map(new Dictionary<string, Byml> { ["\tkey"] = "x\t", ["s"] = "\tx", ["t"] = "\t", ["r"] = "a\r\nb", ["n"] = "\n" });
        Assert.Equal(texts.AsMap.Select(e => (e.Key, e.Value.String)),
            Byml.FromYaml(texts.ToYaml(anchors)).AsMap.Select(e => (e.Key, e.Value.String)));
    }

    [Fact]
    public void YamlFormTagsAndQuotes()
    {
        var yaml = Byml.Map(new Dictionary<string, Byml>
        {
            ["f"] = 3f, ["i"] = "12", ["n"] = Byml.Null, ["s"] = "x", ["u"] = 1u, ["l"] = 2L, ["ul"] = 3UL, ["d"] = 4.0,
            ["h"] = Byml.HashMap(new Dictionary<ulong, Byml> { [0xAB] = 1 }, wide: false), ["b"] = Byml.From(new byte[] { 1, 2, 3 }),
        }).ToYaml();
        // Keys keep insertion order, and 12 is quoted because it would read as an int. 3f gains
        // .0, and the double 4 needs !d. Hash key 0xAB becomes 000000ab, and the bytes 1, 2, 3
        // become base64 AQID.
        Assert.Equal("f: 3.0\ni: '12'\nn: null\ns: x\nu: !u 1\nl: !l 2\nul: !ul 3\nd: !d 4\nh: !h32\n  000000ab: 1\nb: !!binary AQID\n", yaml);
    }

    [Fact]
    public void FromYamlAdoptsOriginalLayout()
    {
        var original = BymlFile.FromBinary(Tree(Shared()).ToBinary(3, bigEndian: true));
        // Swapping the aligned tag for !!binary drops the alignment from the text.
        var yaml = original.Root.ToYaml().Replace("!binary/16", "!!binary");
        // Given the original file, FromYaml takes back version 3, big endian, alignment 16 and the
        // sharing, so the bytes match the original build.
        var file = BymlFile.FromYaml(yaml, original);
        Assert.Equal((3, true), (file.Version, file.BigEndian));
        Assert.Equal((BymlType.BinaryAligned, 16), (file.Root["n"]!.Type, file.Root["n"]!.BinaryAlignment));
        Assert.Same(file.Root["v"], file.Root["y"]!.AsHashMap[0xDEADBEEF]);
        Assert.Equal(Tree(Shared()).ToBinary(3, true), file.Write());
    }

    [Fact]
    public void RejectsBadInput()
    {
        var good = Byml.Map(new Dictionary<string, Byml> { ["a"] = Byml.From(new byte[] { 1, 2, 3 }) }).ToBinary();
        // With returns a copy of the good file with one byte changed.
        byte[] With(int at, byte value) { var copy = (byte[])good.Clone(); copy[at] = value; return copy; }
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(0, (byte)'X')));
        // Byte 2 is set to 0 or 8, the same two values that ToBinary refuses as versions further
        // down.
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(2, 0)));
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(With(2, 8)));
        // The last four bytes are cut off.
        Assert.Throws<InvalidDataException>(() => Byml.FromBinary(good[..^4]));
        Assert.Throws<InvalidOperationException>(() => Byml.Map().ToBinary(0));
        Assert.Throws<InvalidOperationException>(() => Byml.Map().ToBinary(8));
        // A scalar root cannot be written.
        Assert.Throws<InvalidOperationException>(() => Byml.From(1).ToBinary());
        Assert.Contains("Line 2", Assert.Throws<YamlException>(() => Byml.FromYaml("a: 1\n- b\nc: 2")).Message);
        Assert.Contains("Line 2", Assert.Throws<YamlException>(() => Byml.FromYaml("a: 1\nb: !u -1")).Message);
        Assert.Contains("Line 1", Assert.Throws<YamlException>(() => Byml.FromYaml("a: !h32 {100000000: 1}")).Message);
    }

    [Fact]
    public void BuildAndInspect()
    {
        var node = Byml.Map();
        node["a"] = Byml.Array(new List<Byml> { 1, "s" });
        // Assigning null stores Byml.Null, as the Same check below shows.
        node["n"] = null;
        Assert.True(node.TryGet("a", out var array));
        Assert.False(node.TryGet("b", out _));
        Assert.Same(Byml.Null, node["n"]);
        Assert.Equal("s", array[1]!.AsString());
        // Indexing past the end of an array gives null instead of throwing, and AsString gives
        // null for a non-string.
        Assert.Null(array[2]);
        Assert.Null(array[0]!.AsString());
        // AsNumber widens int, ulong and bool (true becomes 1.0) and gives null for a string.
        Assert.Equal([1.0, 2.0, 1.0, null], new[] { array[0]!, 2UL, true, "x" }.Select(b => b.AsNumber()));
        Assert.Equal(BymlType.HashMap32, Byml.HashMap(wide: false).Type);
        // Reading Int64 on an Int node throws rather than widening.
        Assert.Throws<InvalidOperationException>(() => array[0]!.Int64);
    }
}
