using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;

namespace BymlSharp;

/// <summary>A complete byml document: root node plus the format version it was read or will be written as.</summary>
public sealed class BymlFile
{
    /// <summary>Captures a root node for writing.</summary>
    public BymlFile(Byml root, int version = BymlVersion.Default, bool bigEndian = false)
    {
        // No version check here; an unsupported version only fails when Write is called.
        Root = root;
        Version = version;
        BigEndian = bigEndian;
    }

    public Byml Root { get; set; }
    public int Version { get; set; }
    public bool BigEndian { get; set; }

    /// <summary>
    /// Passed to the writer: share structurally identical containers instead
    /// of writing each copy; see <see cref="BymlSharing"/>. Off by default.
    /// </summary>
    public bool ShareIdenticalContainers { get; set; }

    /// <summary>Parses a binary BYML document.</summary>
    public static BymlFile FromBinary(ReadOnlySpan<byte> data) => BymlReader.Read(data);

    /// <summary>Reads a file from disk and parses it.</summary>
    public static BymlFile FromFile(string path) => FromBinary(File.ReadAllBytes(path));

    /// <summary>
    /// Parses YAML text into a document with the default version and byte order.
    /// </summary>
    /// <param name="original">
    /// The file the YAML was produced from, whose layout is adopted, or null
    /// for the defaults.
    /// </param>
    public static BymlFile FromYaml(string yaml, BymlFile? original = null)
    {
        // The new file starts with the default version, little-endian and sharing off until a
        // layout is adopted.
        var file = new BymlFile(Byml.FromYaml(yaml));
        if (original is not null)
            file.AdoptLayoutFrom(original);
        return file;
    }

    /// <summary>
    /// Adopts the version, byte order and container-sharing switch of the
    /// original file, and hands both roots to <see cref="BymlSharing"/>.
    /// </summary>
    public void AdoptLayoutFrom(BymlFile original)
    {
        // Version and byte order are copied before sharing is adopted, so a later Write uses the
        // original file's layout.
        ArgumentNullException.ThrowIfNull(original);
        Version = original.Version;
        BigEndian = original.BigEndian;
        ShareIdenticalContainers = original.ShareIdenticalContainers;
        // Runs against this file's current Root; replacing Root afterwards leaves the new tree
        // without the adopted sharing.
        BymlSharing.Adopt(Root, original.Root);
    }

    /// <summary>Serializes the tree to a byte[].</summary>
    public byte[] Write()
    {
        // Checked here rather than in the setters, so Version may hold any int until writing.
        if (!BymlVersion.IsSupported(Version))
            throw new InvalidOperationException(
                $"BYML version {Version} is outside the supported range "
                + $"{BymlVersion.Minimum}-{BymlVersion.Latest}.");
        return BymlWriter.Write(Root, Version, BigEndian, ShareIdenticalContainers);
    }

    public void WriteTo(string path) => File.WriteAllBytes(path, Write());
}
