// Stand-in for Inventor's client graphics / preview / highlighting API (Inventor cannot run here): records what is added and deleted, renders nothing.
using System;
using System.Collections.Generic;

namespace Inventor;

public partial class ClientGraphicsCollection
{
    internal ClientGraphicsCollection()
    {
    }

    internal List<ClientGraphics> Items { get; } = new List<ClientGraphics>();

    // Every graphics ever deleted from this collection, in order.
    internal List<ClientGraphics> Deleted { get; } = new List<ClientGraphics>();

    public int Count => Items.Count;

    public ClientGraphics this[int Index] => Items[Index - 1];

    public ClientGraphics Add(string ClientId)
    {
        var graphics = new ClientGraphics(this, ClientId);
        Items.Add(graphics);
        return graphics;
    }

    internal ClientGraphics ItemById(string clientId) =>
        Items.Find(item => string.Equals(item.ClientId, clientId, StringComparison.OrdinalIgnoreCase));
}

public partial class ClientGraphics
{
    private readonly ClientGraphicsCollection _owner;

    internal ClientGraphics(ClientGraphicsCollection owner, string clientId)
    {
        _owner = owner;
        ClientId = clientId;
    }

    public string ClientId { get; }

    internal List<GraphicsNode> Nodes { get; } = new List<GraphicsNode>();

    internal bool IsDeleted { get; private set; }

    // Node ids must be unique within the graphics.
    public GraphicsNode AddNode(int ID)
    {
        ThrowIfDeleted();
        if (Nodes.Exists(node => node.Id == ID)) throw new ArgumentException($"A graphics node with id {ID} already exists.");
        var added = new GraphicsNode(ID);
        Nodes.Add(added);
        return added;
    }

    public void Delete()
    {
        ThrowIfDeleted();
        IsDeleted = true;
        if (_owner != null)
        {
            _owner.Items.Remove(this);
            _owner.Deleted.Add(this);
        }
    }

    private void ThrowIfDeleted()
    {
        if (IsDeleted) throw new InvalidOperationException("The client graphics has been deleted.");
    }
}

public partial class GraphicsNode
{
    internal GraphicsNode(int id)
    {
        Id = id;
    }

    internal int Id { get; }

    // The primitives added to the node (SurfaceGraphics, LineStripGraphics), in order.
    internal List<object> Items { get; } = new List<object>();

    public RenderStyle RenderStyle { get; set; }

    public LineStripGraphics AddLineStripGraphics()
    {
        var strip = new LineStripGraphics();
        Items.Add(strip);
        return strip;
    }

    public SurfaceGraphics AddSurfaceGraphics(SurfaceBody Body)
    {
        if (Body == null) throw new ArgumentNullException(nameof(Body));
        var surface = new SurfaceGraphics(Body);
        Items.Add(surface);
        return surface;
    }
}

public partial class SurfaceGraphics
{
    internal SurfaceGraphics(SurfaceBody body)
    {
        Body = body;
    }

    internal SurfaceBody Body { get; }

    public bool BurnThrough { get; set; }

    public int DepthPriority { get; set; }
}

public partial class LineStripGraphics
{
    internal LineStripGraphics()
    {
    }

    public bool BurnThrough { get; set; }

    public GraphicsCoordinateSet CoordinateSet { get; set; }

    public int DepthPriority { get; set; }

    public double LineWeight { get; set; } = 1.0;

    internal int[] StripLengths { get; private set; } = new int[0];

    public void PutStripLengths(ref int[] StripLengths)
    {
        this.StripLengths = (int[])(StripLengths ?? throw new ArgumentNullException(nameof(StripLengths))).Clone();
    }
}

public partial class GraphicsDataSetsCollection
{
    internal GraphicsDataSetsCollection()
    {
    }

    internal List<GraphicsDataSets> Items { get; } = new List<GraphicsDataSets>();

    // Every data set ever deleted from this collection, in order.
    internal List<GraphicsDataSets> Deleted { get; } = new List<GraphicsDataSets>();

    public int Count => Items.Count;

    public GraphicsDataSets this[int Index] => Items[Index - 1];

    public GraphicsDataSets Add(string ClientId)
    {
        var sets = new GraphicsDataSets(this, ClientId);
        Items.Add(sets);
        return sets;
    }
}

public partial class GraphicsDataSets
{
    private readonly GraphicsDataSetsCollection _owner;

    internal GraphicsDataSets(GraphicsDataSetsCollection owner, string clientId)
    {
        _owner = owner;
        ClientId = clientId;
    }

    public string ClientId { get; }

    internal List<GraphicsCoordinateSet> CoordinateSets { get; } = new List<GraphicsCoordinateSet>();

    internal bool IsDeleted { get; private set; }

    // Data set ids must be unique within the data sets.
    public GraphicsCoordinateSet CreateCoordinateSet(int ID)
    {
        if (IsDeleted) throw new InvalidOperationException("The graphics data sets have been deleted.");
        if (CoordinateSets.Exists(set => set.Id == ID)) throw new ArgumentException($"A data set with id {ID} already exists.");
        var set = new GraphicsCoordinateSet(ID);
        CoordinateSets.Add(set);
        return set;
    }

    public void Delete()
    {
        if (IsDeleted) throw new InvalidOperationException("The graphics data sets have been deleted.");
        IsDeleted = true;
        if (_owner != null)
        {
            _owner.Items.Remove(this);
            _owner.Deleted.Add(this);
        }
    }
}

public partial class GraphicsCoordinateSet
{
    internal GraphicsCoordinateSet(int id)
    {
        Id = id;
    }

    internal int Id { get; }

    // Flat x, y, z triples in cm.
    internal double[] Coordinates { get; private set; } = new double[0];

    internal int PointCount => Coordinates.Length / 3;

    public void PutCoordinates(ref double[] Coordinates)
    {
        if (Coordinates == null) throw new ArgumentNullException(nameof(Coordinates));
        if (Coordinates.Length % 3 != 0) throw new ArgumentException("Coordinates must be x, y, z triples.");
        this.Coordinates = (double[])Coordinates.Clone();
    }
}

// A document's render styles. A new collection holds a small set of plain colour styles.
public partial class RenderStyles
{
    internal RenderStyles()
    {
        Add("Default", 180, 180, 180);
        Add("Black", 20, 20, 20);
        Add("Blue", 0, 0, 255);
        Add("Dark Grey", 64, 64, 64);
        Add("Green", 0, 200, 0);
        Add("Grey", 128, 128, 128);
        Add("Orange", 255, 128, 0);
        Add("Red", 220, 0, 0);
        Add("White", 255, 255, 255);
        Add("Yellow", 255, 230, 0);
    }

    internal List<RenderStyle> Items { get; } = new List<RenderStyle>();

    public int Count => Items.Count;

    // By 1-based position (int) or by name (string); a missing style throws.
    public RenderStyle this[object Index]
    {
        get
        {
            switch (Index)
            {
                case int position:
                    if (position < 1 || position > Items.Count) throw new ArgumentException($"There is no render style at position {position}.");
                    return Items[position - 1];
                case string name:
                    return Find(name) ?? throw new ArgumentException($"There is no render style named \"{name}\".");
                default:
                    throw new ArgumentException("A render style is looked up by position or by name.");
            }
        }
    }

    internal RenderStyle Find(string name) =>
        Items.Find(style => string.Equals(style.Name, name, StringComparison.OrdinalIgnoreCase));

    internal RenderStyle Add(string name, byte red, byte green, byte blue, double opacity = 1.0)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("A render style needs a name.");
        if (Find(name) != null) throw new ArgumentException($"A render style named \"{name}\" already exists.");
        var style = new RenderStyle(this, name);
        style.SetDiffuseColor(red, green, blue);
        style.SetAmbientColor(red, green, blue);
        style.Opacity = opacity;
        Items.Add(style);
        return style;
    }
}

public partial class RenderStyle
{
    private readonly RenderStyles _owner;

    internal RenderStyle(RenderStyles owner, string name)
    {
        _owner = owner;
        Name = name;
    }

    internal string Name { get; }

    internal Color DiffuseColor { get; private set; } = new Color(0, 0, 0);

    internal Color AmbientColor { get; private set; } = new Color(0, 0, 0);

    public double Opacity { get; set; } = 1.0;

    // The copy joins the same document's styles under the new name.
    public RenderStyle Copy(string Name)
    {
        if (_owner == null) throw new InvalidOperationException("The render style belongs to no document.");
        var copy = _owner.Add(Name, DiffuseColor.Red, DiffuseColor.Green, DiffuseColor.Blue, Opacity);
        copy.SetAmbientColor(AmbientColor.Red, AmbientColor.Green, AmbientColor.Blue);
        return copy;
    }

    public void SetAmbientColor(byte Red, byte Green, byte Blue) => AmbientColor = new Color(Red, Green, Blue);

    public void SetDiffuseColor(byte Red, byte Green, byte Blue) => DiffuseColor = new Color(Red, Green, Blue);
}

public partial class HighlightSet
{
    private readonly List<HighlightSet> _owner;

    internal HighlightSet(List<HighlightSet> owner = null)
    {
        _owner = owner;
    }

    internal List<ComponentOccurrence> Items { get; } = new List<ComponentOccurrence>();

    // How many times the set was cleared.
    internal int ClearCount { get; private set; }

    public Color Color { get; set; }

    public void AddItem(ComponentOccurrence Item)
    {
        // This stub takes only occurrences, while Inventor's highlight sets also accept other
        // selectable entities such as faces and edges.
        if (Item == null) throw new ArgumentNullException(nameof(Item));
        if (!Items.Contains(Item)) Items.Add(Item);
    }

    public void Clear()
    {
        Items.Clear();
        ClearCount++;
    }

    // Removes the set from its document.
    public void Delete() => _owner?.Remove(this);
}
