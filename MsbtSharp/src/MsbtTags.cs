/*
 * Loads tag definitions from a Gcf YAML document and indexes each one by its (group, type) pair
 * and by its name. FromGcf walks the root mapping, then its "msbt" mapping, then that mapping's
 * "tags" sequence, and builds a definition with its arguments for each usable entry. Malformed
 * entries are skipped silently, and a document without this structure yields an empty set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using YamlDotNet.RepresentationModel;

namespace MsbtSharp;

/// <summary>
/// The tag definitions a game ships, read from the Gcf sidecar.
/// </summary>
public sealed class MsbtTags
{
    private readonly Dictionary<(ushort Group, ushort Type), MsbtTagDefinition> _byId = new();
    private readonly Dictionary<string, MsbtTagDefinition> _byName
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Lazy reads and parses the embedded resource once, on first use of TotK, and gives every
    /// later caller that same instance.
    /// </summary>
    private static readonly Lazy<MsbtTags> TotKTags = new(() =>
    {
        using var stream = typeof(MsbtTags).Assembly
            .GetManifestResourceStream("MsbtSharp.TotK.gcf")
            ?? throw new InvalidOperationException(
                "MsbtSharp was built without its tag list.");
        using var reader = new StreamReader(stream);
        return FromGcf(reader.ReadToEnd());
    });

    public static MsbtTags TotK => TotKTags.Value;

    /// <summary>
    /// Only the id index is enumerated, so if two entries share a group and type, only the later
    /// one is listed here.
    /// </summary>
    public IEnumerable<MsbtTagDefinition> All => _byId.Values;

    public MsbtTagDefinition? Find(ushort group, ushort type)
        => _byId.GetValueOrDefault((group, type));

    public MsbtTagDefinition? Find(string name) => _byName.GetValueOrDefault(name);

    public static MsbtTags FromGcfFile(string path)
        => FromGcf(File.ReadAllText(path));

    public static MsbtTags FromGcf(string yaml)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        var tags = new MsbtTags();

        if (stream.Documents.Count == 0
            || stream.Documents[0].RootNode is not YamlMappingNode root)
        {
            // An empty document or a non-mapping root gives an empty set, not an exception.
            return tags;
        }

        if (Child(root, "msbt") is not YamlMappingNode msbt
            || Child(msbt, "tags") is not YamlSequenceNode tagList)
        {
            return tags;
        }

        foreach (var node in tagList)
        {
            if (node is not YamlMappingNode tagNode)
            {
                continue;
            }

            var name = Text(tagNode, "name");
            // Group and type must be decimal numbers from 0 to 65535. "300" parses, while "-1",
            // "70000" or "0x12" cause the whole tag to be skipped.
            if (name is null
                || !ushort.TryParse(Text(tagNode, "group"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var group)
                || !ushort.TryParse(Text(tagNode, "type"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var type))
            {
                continue;
            }

            var arguments = new List<MsbtTagArgument>();
            if (Child(tagNode, "arguments") is YamlSequenceNode argumentList)
            {
                foreach (var argumentNode in argumentList)
                {
                    if (argumentNode is not YamlMappingNode arg)
                    {
                        continue;
                    }

                    var argName = Text(arg, "name");
                    var dataType = Text(arg, "dataType");
                    if (argName is null || dataType is null)
                    {
                        continue;
                    }

                    // This stays null when the argument has no valueMap, so callers can tell a
                    // missing map from an empty one.
                    Dictionary<long, string>? valueMap = null;
                    if (Child(arg, "valueMap") is YamlMappingNode mapNode)
                    {
                        valueMap = new Dictionary<long, string>();
                        foreach (var (key, value) in mapNode.Children)
                        {
                            // A pair is dropped if its key is not an integer or its value is not a
                            // scalar. If a key repeats, the last text wins.
                            if (long.TryParse(
                                    (key as YamlScalarNode)?.Value,
                                    NumberStyles.Integer, CultureInfo.InvariantCulture,
                                    out var valueKey)
                                && (value as YamlScalarNode)?.Value is { } text)
                            {
                                valueMap[valueKey] = text;
                            }
                        }
                    }

                    arguments.Add(new MsbtTagArgument(argName, dataType, valueMap));
                }
            }

            var definition = new MsbtTagDefinition(name, group, type, arguments);
            // Each index is overwritten on its own. An earlier name can still resolve through
            // Find(string) after another entry has taken its group and type.
            tags._byId[(group, type)] = definition;
            tags._byName[name] = definition;
        }

        return tags;
    }

    private static YamlNode? Child(YamlMappingNode node, string key)
        => node.Children.TryGetValue(new YamlScalarNode(key), out var value)
            ? value : null;

    /// <summary>
    /// Returns null both when the key is absent and when its value is a sequence or a mapping.
    /// </summary>
    private static string? Text(YamlMappingNode node, string key)
        => (Child(node, key) as YamlScalarNode)?.Value;
}
