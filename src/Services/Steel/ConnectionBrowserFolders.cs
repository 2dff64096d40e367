using System;
using System.Collections.Generic;
using System.Linq;
using Inventor;
using GalnoNia.Core;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Groups the occurrences a connection made under a browser folder of its own, one folder per
/// connection id, named for the connection's type.
/// </summary>
public static class ConnectionBrowserFolders
{
    // Written under the same "GalnoNiaConnection" set the connection's own Id lives in.
    private const string FolderAttributeName = "Folder";

    private static readonly Dictionary<string, string> FriendlyTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Endplate"] = "End plate",
        ["Baseplate"] = "Base plate",
        ["Miterplate"] = "Miter plate",
        ["Rib"] = "Rib",
        ["Gusset"] = "Gusset",
        ["Angle"] = "Angle connection",
        ["ManualBolting"] = "Bolting"
    };

    /// <param name="document">An assembly, or <c>null</c>.</param>
    public static void File(AssemblyDocument? document)
    {
        if (document is null)
        {
            return;
        }

        try
        {
            BrowserPaneObject? pane = ModelPane(document);
            if (pane is null)
            {
                return;
            }

            // Every tagged occurrence that no folder holds yet, grouped by connection id.
            List<Part> unfiled = Unfiled(document);
            if (unfiled.Count == 0)
            {
                return;
            }

            bool added = false;
            // Ordinal grouping matches the ordinal id compare in ExistingName.
            foreach (IGrouping<string, Part> run in unfiled.GroupBy(p => p.Id, StringComparer.Ordinal))
            {
                added |= FileOne(document, pane, run.Key, run.ToList());
            }

            if (added)
            {
                try
                {
                    pane.Refresh();
                }
                catch
                {
                    // Purely visual; the occurrences are where they should be either way.
                }
            }
        }
        catch
        {
            // No browser pane to write to, or a folder that refuses a node: the
            // connection is still all there, just not grouped.
        }
    }

    /// <summary>Removes the empty folders whose names this class would have made.</summary>
    public static void RemoveEmpty(AssemblyDocument? document)
    {
        if (document is null)
        {
            return;
        }

        try
        {
            BrowserPaneObject? pane = ModelPane(document);
            if (pane is null)
            {
                return;
            }

            // Walks the folders in reverse so deleting one does not shift the folders still ahead
            // in the walk.
            foreach (BrowserFolder folder in Folders(pane).AsEnumerable().Reverse())
            {
                string? name = Safe(() => folder.Name);
                if (name is null || !IsOurName(name) || Children(folder) != 0)
                {
                    continue;
                }

                try
                {
                    folder.Delete(false);
                }
                catch
                {
                    // Already gone, or not removable: leave it.
                }
            }

            try
            {
                pane.Refresh();
            }
            catch
            {
                // Purely visual, as in File above.
            }
        }
        catch
        {
            // No pane to write to: nothing to remove.
        }
    }

    // A friendly type name (or "Connection") followed by a number, as NewName makes them.
    private static bool IsOurName(string name)
    {
        // A trailing number is required, so a folder with a user's own name is never deleted.
        int space = name.LastIndexOf(' ');
        if (space <= 0 || !int.TryParse(name.Substring(space + 1), out _))
        {
            return false;
        }

        string stem = name[..space];
        return FriendlyTypes.Values.Any(v => string.Equals(v, stem, StringComparison.OrdinalIgnoreCase)) ||
               string.Equals(stem, "Connection", StringComparison.OrdinalIgnoreCase);
    }

    private static int Children(BrowserFolder folder)
    {
        try
        {
            int count = 0;
            foreach (object child in folder.BrowserNode.BrowserNodes)
            {
                // The cast throws on a child that is not a node, which makes the count -1 and
                // keeps the folder.
                _ = (BrowserNode)child;
                count++;
            }

            return count;
        }
        catch
        {
            return -1;
        }
    }

    private static bool FileOne(AssemblyDocument document, BrowserPaneObject pane, string id, IReadOnlyList<Part> parts)
    {
        // An occurrence of the same connection already in a folder: file the rest next to it.
        string? name = ExistingName(document, id) ?? NewName(document, pane, parts[0].Type);
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        ObjectCollection nodes = AddInContext.App.TransientObjects.CreateObjectCollection();
        var filed = new List<Part>();

        foreach (Part part in parts)
        {
            try
            {
                nodes.Add(pane.GetBrowserNodeFromObject(part.Occurrence));
                filed.Add(part);
            }
            catch
            {
                // One occurrence the browser will not hand over leaves the rest where they are.
            }
        }

        if (filed.Count == 0)
        {
            return false;
        }

        // The name can be in use already, by an earlier part of this connection or by a folder of
        // the same name.
        BrowserFolder? existing = FolderNamed(pane, name);

        try
        {
            if (existing is null)
            {
                pane.AddBrowserFolder(name, nodes);
            }
            else
            {
                foreach (Part part in filed)
                {
                    existing.Add(pane.GetBrowserNodeFromObject(part.Occurrence));
                }
            }
        }
        catch
        {
            return false;
        }

        // Only written once the browser has taken the nodes, so a failed move leaves the parts
        // unfiled and a later call tries them again.
        foreach (Part part in filed)
        {
            // Recorded so later scans see it as already filed.
            OccurrenceAttributes.Set(part.Set, FolderAttributeName, name);
        }

        return true;
    }

    /// <summary>Every occurrence some connection tagged with an id, that no folder holds yet.</summary>
    private static List<Part> Unfiled(AssemblyDocument document)
    {
        var unfiled = new List<Part>();
        foreach (ComponentOccurrence occurrence in document.ComponentDefinition.Occurrences)
        {
            AttributeSet? set = OccurrenceAttributes.TryGetSet(occurrence, "GalnoNiaConnection", false);
            if (set is null || !string.IsNullOrEmpty(OccurrenceAttributes.GetString(set, FolderAttributeName)))
            {
                continue;
            }

            string id = OccurrenceAttributes.GetString(set, "Id");
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }

            unfiled.Add(new Part
            {
                Occurrence = occurrence,
                Set = set,
                Id = id,
                Type = OccurrenceAttributes.GetString(set, "Type")
            });
        }

        return unfiled;
    }

    /// <summary>Which folder the connection's earlier pieces sit in, if any of them are already filed.</summary>
    private static string? ExistingName(AssemblyDocument document, string id)
    {
        foreach (ComponentOccurrence occurrence in document.ComponentDefinition.Occurrences)
        {
            AttributeSet? set = OccurrenceAttributes.TryGetSet(occurrence, "GalnoNiaConnection", false);
            if (set is not null &&
                string.Equals(OccurrenceAttributes.GetString(set, "Id"), id, StringComparison.Ordinal) &&
                OccurrenceAttributes.GetString(set, FolderAttributeName) is { Length: > 0 } name)
            {
                return name;
            }
        }

        return null;
    }

    /// <summary>"End plate 1", "End plate 2", … — the lowest one no folder already carries.</summary>
    private static string? NewName(AssemblyDocument document, BrowserPaneObject pane, string? type)
    {
        string stem = type is not null && FriendlyTypes.TryGetValue(type, out string? friendly)
            ? friendly
            : "Connection";

        var taken = Folders(pane)
            .Select(f => Safe(() => f.Name))
            .Where(n => n is not null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Names are compared case-blind, so "end plate 1" also counts as taken.
        for (int number = 1; number < 1000; number++)
        {
            string candidate = stem + " " + number;
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static BrowserFolder? FolderNamed(BrowserPaneObject pane, string name)
    {
        return Folders(pane).FirstOrDefault(f => string.Equals(Safe(() => f.Name), name, StringComparison.OrdinalIgnoreCase));
    }

    private static List<BrowserFolder> Folders(BrowserPaneObject pane)
    {
        var folders = new List<BrowserFolder>();
        try
        {
            foreach (BrowserFolder folder in pane.TopNode.BrowserFolders)
            {
                folders.Add(folder);
            }
        }
        catch
        {
            // An unreadable root reads as empty.
        }

        return folders;
    }

    // The browser pane an assembly shows its occurrences in.
    private static BrowserPaneObject? ModelPane(AssemblyDocument document)
    {
        try
        {
            // "Model" is the key of the assembly's model browser pane; a missing pane comes back
            // as null.
            return document.BrowserPanes["Model"];
        }
        catch
        {
            return null;
        }
    }

    private static string? Safe(Func<string?> read)
    {
        try
        {
            return read.Invoke();
        }
        catch
        {
            return null;
        }
    }

    private sealed class Part
    {
        public ComponentOccurrence Occurrence = default!;

        public AttributeSet Set = default!;

        public string Id = string.Empty;

        public string? Type;
    }
}
