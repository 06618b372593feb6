/*
 * A command receives its arguments and stdin, as bytes or text, and returns a JSON node.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Tkvsc.Plugins;

public interface IPluginCommand
{
    IReadOnlyList<string> Args { get; }
    byte[] StdinBytes { get; }
    string StdinText { get; }
}

public delegate JsonNode PluginCommand(IPluginCommand command);
