using System.Collections.Generic;

namespace MsbtSharp;

/// <summary>One tag argument: its name, how its bytes are shown, and optional value names.</summary>
public sealed record MsbtTagArgument(string Name, string DataType, IReadOnlyDictionary<long, string>? ValueMap);
