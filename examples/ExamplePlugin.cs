using System.Text.Json.Nodes;
using BymlSharp;
using SarcSharp;
using Tkvsc.Plugins;
using Yaz0Sharp;

[assembly: TkvscPlugin(typeof(Examples.ExamplePlugin))]

namespace Examples;

/// <summary>A plug-in whose registrations are thin adapters over this project's libraries.</summary>
public sealed class ExamplePlugin : IGamePlugin
{
    public void Configure(IPluginBuilder builder)
    {
        builder.AddFormat("byml", new BymlFormat());
        builder.UseCompression(new Yaz0Compression());
        builder.AddArchiveFormat(new SarcArchive());
        // Lists the archive named by the first argument, through the host.
        builder.AddCommand("list", command =>
            new JsonArray([.. builder.Host.ListArchive(command.Args[0]).Select(name => (JsonNode)name)]));
    }
}

sealed class BymlFormat : IFormatHandler
{
    public string Read(byte[] data, string logicalPath) => Byml.FromBinary(data).ToYaml();
    public byte[] Write(byte[] original, string text, string logicalPath)
        => BymlFile.FromYaml(text, BymlFile.FromBinary(original)).Write();
}

sealed class Yaz0Compression : ICompressionBackend
{
    public bool IsCompressed(ReadOnlySpan<byte> data) => Yaz0.IsCompressed(data);
    public byte[] Decompress(byte[] data, string logicalPath) => Yaz0.Decompress(data);
    public byte[] Compress(byte[] data, string logicalPath) => Yaz0.Compress(data);
}

sealed class SarcArchive : IArchiveFormat
{
    public bool Matches(ReadOnlySpan<byte> data) => data.StartsWith("SARC"u8);
    public IReadOnlyList<ArchiveFile> Read(byte[] data, string logicalPath)
        => [.. SarcFile.FromBinary(data).Entries.Select(e => new ArchiveFile(e.Name, e.Data))];
    public byte[] Write(IReadOnlyList<ArchiveFile> files, byte[] original, string logicalPath)
    {
        // Keeps the original archive's byte order and hash key.
        var old = SarcFile.FromBinary(original);
        var sarc = new SarcFile { BigEndian = old.BigEndian, HashKey = old.HashKey };
        sarc.Entries.AddRange(files.Select(f => new SarcEntry(f.Name, f.Data)));
        return sarc.Write();
    }
}
