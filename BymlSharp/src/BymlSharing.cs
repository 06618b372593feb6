using System;
using System.Collections.Generic;
using System.Linq;

namespace BymlSharp;

// Carries the sharing of a template document over to an edited tree.
//
// Positions that held one shared node in the template are pointed at one
// object again when their contents are still structurally equal, so the
// encoder writes that node once. Plain binaries that hold the same bytes as
// an aligned binary of the template take back the template's alignment.
static class BymlSharing
{
    public static void Adopt(Byml root, Byml template)
    {
        foreach (var (node, paths) in Collect(template))
        {
            // An aligned binary can also be shared, so both steps may run for the same node.
            if (node.Type == BymlType.BinaryAligned)
            {
                AdoptAlignment(root, node, paths);
            }

            if (paths.Count > 1)
            {
                Unify(root, paths);
            }
        }
    }

    // Every node the template references more than once, plus every aligned
    // binary, mapped to the paths at which it appears.
    static Dictionary<Byml, List<object[]>> Collect(Byml template)
    {
        var seen = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
        var shared = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
        Count(template, seen, shared);

        var groups = new Dictionary<Byml, List<object[]>>(ReferenceEqualityComparer.Instance);
        var descended = new HashSet<Byml>(ReferenceEqualityComparer.Instance);
        Walk(template, [], shared, groups, descended);
        return groups;
    }

    static void Count(Byml node, HashSet<Byml> seen, HashSet<Byml> shared)
    {
        // Inline values have no identity on disk, so only out-of-line nodes can be shared.
        if (BymlWriter.IsInline(node.Type))
        {
            return;
        }

        // A second sighting marks the node shared; its children were already counted on the first
        // visit.
        if (!seen.Add(node))
        {
            shared.Add(node);
            return;
        }

        if (node.IsContainer)
        {
            foreach (var child in BymlWriter.PlacementOrder(node))
            {
                Count(child, seen, shared);
            }
        }
    }

    static void Walk(Byml node, List<object> path, HashSet<Byml> shared,
        Dictionary<Byml, List<object[]>> groups, HashSet<Byml> descended)
    {
        if (BymlWriter.IsInline(node.Type))
        {
            return;
        }

        // Shared nodes are recorded for Unify; aligned binaries are recorded
        // even when they occur once, so AdoptAlignment sees them too.
        if (shared.Contains(node) || node.Type == BymlType.BinaryAligned)
        {
            if (!groups.TryGetValue(node, out var paths))
            {
                groups[node] = paths = [];
            }

            // The path is copied because the list is mutated as the walk proceeds.
            paths.Add([.. path]);
        }

        // Every occurrence records its path, but each container is descended
        // into only once.
        if (!node.IsContainer || !descended.Add(node))
        {
            return;
        }

        switch (node.Type)
        {
            case BymlType.Array:
                for (var i = 0; i < node.AsArray.Count; i++)
                {
                    path.Add(i);
                    Walk(node.AsArray[i], path, shared, groups, descended);
                    path.RemoveAt(path.Count - 1);
                }

                break;

            case BymlType.Map:
                foreach (var (key, value) in node.AsMap)
                {
                    path.Add(key);
                    Walk(value, path, shared, groups, descended);
                    path.RemoveAt(path.Count - 1);
                }

                break;

            default:
                foreach (var (key, value) in node.AsHashMap)
                {
                    path.Add(key);
                    Walk(value, path, shared, groups, descended);
                    path.RemoveAt(path.Count - 1);
                }

                break;
        }
    }

    // Makes every position in `paths` whose node is structurally equal
    // (BymlWriter.ContentComparer.Instance.Equals) to the first resolved one
    // refer to that same Byml object.
    static void Unify(Byml root, List<object[]> paths)
    {
        Byml? first = null;
        foreach (var path in paths)
        {
            if (!Resolve(root, path, out var parent, out var key, out var node))
            {
                continue;
            }

            if (first is null)
            {
                first = node;
            }
            else if (!ReferenceEquals(node, first) && BymlWriter.ContentComparer.Instance.Equals(first, node))
            {
                Replace(parent!, key!, first);
            }
        }
    }

    // Gives a plain binary that holds the same bytes as an aligned binary of
    // the template that binary's alignment back, so an untouched aligned
    // array keeps its alignment on a re-encode.
    static void AdoptAlignment(Byml root, Byml original, List<object[]> paths)
    {
        foreach (var path in paths)
        {
            if (!Resolve(root, path, out var parent, out var key, out var node))
            {
                continue;
            }

            // Only plain binaries with identical bytes are upgraded; a binary that is already
            // aligned or edited is left unchanged.
            if (node!.Type == BymlType.Binary && node.Binary.AsSpan().SequenceEqual(original.Binary))
            {
                Replace(parent!, key!, Byml.From(node.Binary, original.BinaryAlignment));
            }
        }
    }

    // Resolves a path recorded by Walk against the new tree. Fails when an
    // edit removed that part of the tree, in which case there is nothing to
    // replace there.
    static bool Resolve(Byml root, object[] path, out Byml? parent, out object? key, out Byml? node)
    {
        parent = null;
        key = null;
        node = root;
        foreach (var segment in path)
        {
            parent = node;
            key = segment;
            node = parent.Type switch
            {
                BymlType.Map when segment is string s =>
                    parent.AsMap.TryGetValue(s, out var value) ? value : null,
                BymlType.Array when segment is int i =>
                    i < parent.AsArray.Count ? parent.AsArray[i] : null,
                BymlType.HashMap32 or BymlType.HashMap64 when segment is ulong u =>
                    parent.AsHashMap.TryGetValue(u, out var value) ? value : null,
                _ => null,
            };

            if (node is null)
            {
                return false;
            }
        }

        // Callers dereference `parent!` after a successful return, so an
        // empty path (which leaves it null) counts as a failed resolve.
        return parent is not null;
    }

    static void Replace(Byml parent, object key, Byml node)
    {
        switch (key)
        {
            case string s:
                parent.AsMap[s] = node;
                break;
            case int i:
                parent.AsArray[i] = node;
                break;
            case ulong u:
                parent.AsHashMap[u] = node;
                break;
        }
    }
}
