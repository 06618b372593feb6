using System.Collections.Generic;

namespace MsbtSharp;

/// <summary>A tag's structure, as the Gcf sidecar declares it.</summary>
public sealed record MsbtTagDefinition(
    string Name,
    ushort Group,
    ushort Type,
    IReadOnlyList<MsbtTagArgument> Arguments);
