// A plain stand-in of the Tkvsc host (another program, not served by any registry) for the example:
// it keeps what a plug-in registers and serves IPluginHost over a romfs folder through those registrations.
using Tkvsc.Plugins;

namespace Examples.Stubs;

public sealed class StubHost(string romfsPath) : IPluginBuilder, IPluginHost
{
    // What the plug-in registered.
    public readonly Dictionary<string, IFormatHandler> Formats = new();
    public readonly Dictionary<string, PluginCommand> Commands = new();
    ICompressionBackend? _compression;
    readonly List<IArchiveFormat> _archives = [];

    public IPluginHost Host => this;
    public void AddFormat(string kind, IFormatHandler handler) => Formats[kind] = handler;
    public void UseCompression(ICompressionBackend backend) => _compression = backend;
    public void AddArchiveFormat(IArchiveFormat format) => _archives.Add(format);
    public void AddCommand(string name, PluginCommand handler) => Commands[name] = handler;

    public string GameId => "example";
    public string RomfsPath => romfsPath;
    public string PluginDirectory => AppContext.BaseDirectory;
    public bool IsArchiveName(string name) => Path.GetExtension(name) is ".sarc" or ".szs" or ".pack";

    public byte[] Decompress(byte[] data, string logicalPath)
        => _compression is { } c && c.IsCompressed(data) ? c.Decompress(data, logicalPath) : data;

    public byte[] CompressLike(byte[] original, byte[] data, string logicalPath)
        => _compression is { } c && c.IsCompressed(original) ? c.Compress(data, logicalPath) : data;

    public IReadOnlyList<string> ListArchive(string archivePath, string innerPath = "")
        => [.. Open(archivePath).Files.Select(f => f.Name).Where(n => n.StartsWith(innerPath, StringComparison.Ordinal))];

    public byte[] ReadArchiveFile(string archivePath, string innerPath)
        => Open(archivePath).Files.First(f => f.Name == innerPath).Data;

    public void WriteArchiveFile(string archivePath, string innerPath, byte[] data)
    {
        var (raw, plain, format, files) = Open(archivePath);
        files.RemoveAll(f => f.Name == innerPath);
        files.Add(new ArchiveFile(innerPath, data));
        var written = format.Write(files, plain, archivePath);
        File.WriteAllBytes(Path.Combine(RomfsPath, archivePath), CompressLike(raw, written, archivePath));
    }

    // The stored bytes, their decompressed form, the archive format that matches them and its files.
    (byte[] Raw, byte[] Plain, IArchiveFormat Format, List<ArchiveFile> Files) Open(string archivePath)
    {
        var raw = File.ReadAllBytes(Path.Combine(RomfsPath, archivePath));
        var plain = Decompress(raw, archivePath);
        var format = _archives.First(a => a.Matches(plain));
        return (raw, plain, format, [.. format.Read(plain, archivePath)]);
    }
}

/// <summary>A command call as the host hands it to a plug-in.</summary>
public sealed record StubCommand(IReadOnlyList<string> Args, byte[] StdinBytes, string StdinText) : IPluginCommand;
