using MsbtSharp;

namespace MsbtSharp.Tests;

public class MsbtTagsTests
{
    [Fact]
    public void ReadsTagsFromGcf()
    {
        // Tags with no name, or with a group or type outside 0 to 65535, are skipped. A later tag
        // with the same group and type replaces the earlier one.
        var tags = MsbtTags.FromGcf("""
            msbt:
              tags:
              - name: Col
                group: 0
                type: 3
                arguments:
                - name: id
                  dataType: s16
                  valueMap: {-1: Reset, 0: Red, x: Bad, 1: [a]}
                - dataType: u8
                - name: noType
                - name: on
                  dataType: bool
              - name: Old
                group: 1
                type: 1
              - name: New
                group: 1
                type: 1
              - name: Col
                group: 2
                type: 0
              - {group: 5, type: 5}
              - {name: Neg, group: -1, type: 0}
              - {name: Big, group: 0, type: 65536}
            """);

        var color = tags.Find(0, 3)!;
        Assert.Equal(["id:s16", "on:bool"], color.Arguments.Select(a => $"{a.Name}:{a.DataType}"));
        // Map entries with a non-integer key or a non-scalar value are dropped.
        Assert.Equal([new(-1, "Reset"), new(0, "Red")], color.Arguments[0].ValueMap!);
        Assert.Null(color.Arguments[1].ValueMap);
        Assert.Equal("New", tags.Find(1, 1)!.Name);
        Assert.Equal((ushort)2, tags.Find("Col")!.Group);
        Assert.Equal(["Col", "New", "Col"], tags.All.Select(t => t.Name));
    }

    /// <summary>
    /// A missing or malformed tags list gives no tags rather than an error.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("- a")]
    [InlineData("msbt: 1")]
    [InlineData("msbt:\n  tags: x")]
    [InlineData("other:\n  tags: []")]
    public void GivesNoTagsForAnEmptyOrMalformedDocument(string yaml)
        => Assert.Empty(MsbtTags.FromGcf(yaml).All);
}
