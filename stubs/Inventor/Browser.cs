// Stand-in for Inventor's browser API (Inventor cannot run here): an assembly's "Model" pane as a tree of occurrence nodes and folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor;

public partial class BrowserPanes : IEnumerable
{
    internal readonly List<BrowserPaneObject> Items = new();

    internal BrowserPanes(AssemblyDocument document)
    {
        Document = document;
        Items.Add(new BrowserPaneObject(document, "Model"));
    }

    internal AssemblyDocument Document { get; }

    public int Count => Items.Count;

    public BrowserPaneObject this[string Name] =>
        Items.FirstOrDefault(p => string.Equals(p.InternalName, Name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException("There is no browser pane named '" + Name + "'.", nameof(Name));

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public partial class BrowserPaneObject
{
    private readonly BrowserNode _topNode;

    internal BrowserPaneObject(AssemblyDocument document, string internalName)
    {
        Document = document;
        InternalName = internalName;
        _topNode = new BrowserNode(this, document, internalName);
    }

    internal AssemblyDocument Document { get; }

    public string InternalName { get; }

    // The root node; its children are the occurrences and folders of the assembly.
    public BrowserNode TopNode
    {
        get
        {
            Sync();
            return _topNode;
        }
    }

    // The node of a top-level occurrence of the assembly; anything else is refused.
    public BrowserNode GetBrowserNodeFromObject(ComponentOccurrence Object)
    {
        if (Object == null)
        {
            throw new ArgumentNullException(nameof(Object));
        }

        Sync();
        return _topNode.Descendants().FirstOrDefault(n => n.Folder == null && ReferenceEquals(n.NativeObject, Object))
               ?? throw new ArgumentException("The object has no node in the '" + InternalName + "' pane.",
                   nameof(Object));
    }

    // Makes a folder under the top node and moves the given nodes into it.
    public BrowserFolder AddBrowserFolder(string Name, ObjectCollection BrowserNodes)
    {
        if (string.IsNullOrEmpty(Name))
        {
            throw new ArgumentException("A browser folder needs a name.", nameof(Name));
        }

        var nodes = new List<BrowserNode>();
        if (BrowserNodes != null)
        {
            foreach (object item in BrowserNodes.Items)
            {
                if (item is not BrowserNode node || node.Pane != this || node == _topNode || !node.InTree)
                {
                    throw new ArgumentException("Only nodes of this pane can go into a folder.", nameof(BrowserNodes));
                }

                nodes.Add(node);
            }
        }

        var folder = new BrowserFolder(this, Name);
        _topNode.AddChild(folder.BrowserNode);
        foreach (BrowserNode node in nodes)
        {
            folder.Add(node);
        }

        return folder;
    }

    public void Refresh()
    {
        Sync();
    }

    // Adds a node for each occurrence not shown yet and drops the nodes of occurrences that are gone.
    internal void Sync()
    {
        List<ComponentOccurrence> occurrences;
        try
        {
            occurrences = Document.ComponentDefinition.Occurrences.Cast<ComponentOccurrence>().ToList();
        }
        catch
        {
            return;
        }

        List<BrowserNode> nodes = _topNode.Descendants().Where(n => n.Folder == null && n != _topNode).ToList();
        foreach (BrowserNode node in nodes)
        {
            if (!occurrences.Any(o => ReferenceEquals(o, node.NativeObject)))
            {
                node.Parent?.RemoveChild(node);
            }
        }

        foreach (ComponentOccurrence occurrence in occurrences)
        {
            if (!nodes.Any(n => ReferenceEquals(n.NativeObject, occurrence)))
            {
                _topNode.AddChild(new BrowserNode(this, occurrence, null));
            }
        }
    }
}

public partial class BrowserNode
{
    internal readonly List<BrowserNode> Children = new();
    private readonly string _label;

    internal BrowserNode(BrowserPaneObject pane, object nativeObject, string label)
    {
        Pane = pane;
        NativeObject = nativeObject;
        _label = label;
    }

    internal BrowserPaneObject Pane { get; }

    internal BrowserNode Parent { get; private set; }

    // Set when the node is a folder's own node.
    internal BrowserFolder Folder { get; set; }

    // The object the node stands for: an occurrence, the document for the top node, null for a folder.
    public object NativeObject { get; }

    // The text the node shows.
    internal string Label
    {
        get
        {
            if (Folder != null)
            {
                return Folder.Name;
            }

            if (_label != null)
            {
                return _label;
            }

            try
            {
                return (NativeObject as ComponentOccurrence)?.Name ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    // The child nodes, folders' nodes included.
    public BrowserNodesEnumerator BrowserNodes => new BrowserNodesEnumerator(Children.ToList());

    // The folders directly under this node.
    public BrowserFoldersEnumerator BrowserFolders =>
        new BrowserFoldersEnumerator(Children.Where(c => c.Folder != null).Select(c => c.Folder).ToList());

    internal bool InTree => Parent != null;

    internal void AddChild(BrowserNode child)
    {
        child.Parent?.RemoveChild(child);
        Children.Add(child);
        child.Parent = this;
    }

    internal void RemoveChild(BrowserNode child)
    {
        if (Children.Remove(child))
        {
            child.Parent = null;
        }
    }

    internal IEnumerable<BrowserNode> Descendants()
    {
        yield return this;
        foreach (BrowserNode child in Children.ToList())
        {
            foreach (BrowserNode node in child.Descendants())
            {
                yield return node;
            }
        }
    }
}

public partial class BrowserNodesEnumerator : IEnumerable
{
    internal readonly List<BrowserNode> Items;

    internal BrowserNodesEnumerator(List<BrowserNode> items)
    {
        Items = items;
    }

    public int Count => Items.Count;

    public BrowserNode this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class BrowserFoldersEnumerator : IEnumerable
{
    internal readonly List<BrowserFolder> Items;

    internal BrowserFoldersEnumerator(List<BrowserFolder> items)
    {
        Items = items;
    }

    public int Count => Items.Count;

    public BrowserFolder this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public partial class BrowserFolder
{
    private readonly BrowserPaneObject _pane;

    internal BrowserFolder(BrowserPaneObject pane, string name)
    {
        _pane = pane;
        Name = name;
        BrowserNode = new BrowserNode(pane, null, null) { Folder = this };
    }

    public string Name { get; }

    // The folder's own node; its children are what the folder holds.
    public BrowserNode BrowserNode { get; }

    // Moves a node of the same pane into the folder.
    public void Add(BrowserNode BrowserNode)
    {
        if (BrowserNode == null)
        {
            throw new ArgumentNullException(nameof(BrowserNode));
        }

        if (!this.BrowserNode.InTree)
        {
            throw new InvalidOperationException("The browser folder '" + Name + "' has been deleted.");
        }

        if (BrowserNode.Pane != _pane || !BrowserNode.InTree || BrowserNode.Descendants().Contains(this.BrowserNode))
        {
            throw new ArgumentException("The node cannot go into the folder '" + Name + "'.", nameof(BrowserNode));
        }

        this.BrowserNode.AddChild(BrowserNode);
    }

    // Removes the folder. Its contents move up to where the folder was, unless DeleteChildren drops them too.
    public void Delete(bool DeleteChildren)
    {
        BrowserNode parent = BrowserNode.Parent
            ?? throw new InvalidOperationException("The browser folder '" + Name + "' has been deleted.");
        if (!DeleteChildren)
        {
            foreach (BrowserNode child in BrowserNode.Children.ToList())
            {
                parent.AddChild(child);
            }
        }

        parent.RemoveChild(BrowserNode);
    }
}
