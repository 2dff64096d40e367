// Stand-in for Inventor's assembly API (Inventor cannot run here): component definitions, placed occurrences, proxies and interference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Inventor;

public partial class ComponentDefinition
{
    private Sketches3D _sketches3D;

    internal ComponentDefinition(_Document document)
    {
        OwnerDocument = document;
    }

    internal _Document OwnerDocument { get; }

    public object Document => OwnerDocument;

    // Host-side 3D sketches (the host program draws a beam skeleton in them).
    public Sketches3D Sketches3D => _sketches3D ??= new Sketches3D(this);

    /// <summary>
    /// Describe has no counterpart in Inventor's API. It writes the model as text, one line per 3D
    /// sketch, sketch line and occurrence, with fields separated by '|' and numbers in invariant
    /// round-trip format.
    /// </summary>
    internal virtual void Describe(StringBuilder text)
    {
        if (_sketches3D == null)
            return;
        foreach (Sketch3D sketch in _sketches3D.Items)
        {
            text.Append("Sketch3D|").Append(sketch.Name).Append('|').Append(sketch.Lines.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (SketchLine3D line in sketch.Lines)
            {
                text.Append("Line3D|")
                    .Append(ModelMath.Format(line.Start.X, line.Start.Y, line.Start.Z)).Append('|')
                    .Append(ModelMath.Format(line.End.X, line.End.Y, line.End.Z)).Append('\n');
            }
        }
    }
}

public partial class AssemblyComponentDefinition : ComponentDefinition
{
    private ComponentOccurrences _occurrences;

    internal AssemblyComponentDefinition(AssemblyDocument document)
        : base(document)
    {
    }

    internal AssemblyDocument Assembly => (AssemblyDocument)OwnerDocument;

    public ComponentOccurrences Occurrences => _occurrences ??= new ComponentOccurrences(this);

    // Every pair of bodies (one from each set's occurrences) whose common volume is not empty,
    // worked out in this assembly's space (the occurrences' bodies as placed) by the transient B-rep.
    public InterferenceResults AnalyzeInterference(ObjectCollection Set1, ObjectCollection Set2)
    {
        // A null Set2 gives no results in this stub, because Occurrences yields nothing for null,
        // unlike Inventor, which then checks the Set1 items against each other.
        var results = new InterferenceResults();
        TransientBRep brep = OwnerDocument.Documents.Application.TransientBRep;
        foreach (ComponentOccurrence first in ModelMath.Occurrences(Set1))
        {
            foreach (ComponentOccurrence second in ModelMath.Occurrences(Set2))
            {
                if (ReferenceEquals(first, second))
                    continue;
                foreach (SurfaceBody one in first.SurfaceBodies.Items)
                {
                    foreach (SurfaceBody two in second.SurfaceBodies.Items)
                    {
                        SurfaceBody common = new SurfaceBody(), tool = new SurfaceBody();
                        common.CopyFrom(one, null);
                        tool.CopyFrom(two, null);
                        brep.DoBoolean(common, tool, BooleanTypeEnum.kBooleanTypeIntersect);
                        if (common.IsEmpty || common.Shape != null && common.get_Volume(0) < 1e-6)
                            continue;
                        results.Items.Add(new InterferenceResult(first, second, common));
                    }
                }
            }
        }
        return results;
    }

    internal override void Describe(StringBuilder text)
    {
        foreach (ComponentOccurrence occurrence in Occurrences.Items)
        {
            occurrence.Transformation.GetCoordinateSystem(out Point origin, out Vector x, out Vector y, out Vector z);
            text.Append("Occurrence|").Append(occurrence.Name).Append('|')
                .Append(occurrence.ReferencedDocumentDescriptor.FullDocumentName).Append('|')
                .Append(occurrence.Grounded ? "grounded" : "free").Append('|')
                .Append(ModelMath.Format(origin.X, origin.Y, origin.Z)).Append('|')
                .Append(ModelMath.Format(x.X, x.Y, x.Z)).Append('|')
                .Append(ModelMath.Format(y.X, y.Y, y.Z)).Append('|')
                .Append(ModelMath.Format(z.X, z.Y, z.Z)).Append('\n');
        }
        base.Describe(text);
    }
}

public partial class ComponentOccurrences : IEnumerable
{
    internal readonly List<ComponentOccurrence> Items = new List<ComponentOccurrence>();
    private readonly Dictionary<string, int> _lastNumber = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    internal ComponentOccurrences(AssemblyComponentDefinition parent)
    {
        Parent = parent;
    }

    internal AssemblyComponentDefinition Parent { get; }

    public int Count => Items.Count;

    public ComponentOccurrence this[int Index]
    {
        get
        {
            if (Index < 1 || Index > Items.Count)
                throw new ArgumentException($"There is no occurrence {Index}; the assembly holds {Items.Count}.", nameof(Index));
            return Items[Index - 1];
        }
    }

    // Places the document known for that path (see Documents.Find) at the given position.
    public ComponentOccurrence Add(string FullDocumentName, Matrix Position)
    {
        // The path must belong to a document this stub's Documents already knows, and an unknown
        // path throws FileNotFoundException, while Inventor opens the file from disk.
        _Document document = Parent.OwnerDocument.Documents.Find(FullDocumentName)
            ?? throw new FileNotFoundException($"The file \"{FullDocumentName}\" was not found.", FullDocumentName);
        if (ReferenceEquals(document, Parent.OwnerDocument) || ModelMath.Contains(document, Parent.OwnerDocument))
            throw new InvalidOperationException("An assembly cannot be placed inside itself.");

        string baseName = Path.GetFileNameWithoutExtension(Documents.Normalise(FullDocumentName));
        _lastNumber.TryGetValue(baseName, out int number);
        foreach (ComponentOccurrence existing in Items)
        {
            int colon = existing.Name.LastIndexOf(':');
            if (colon > 0
                && string.Equals(existing.Name.Substring(0, colon), baseName, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(existing.Name.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int taken))
            {
                number = Math.Max(number, taken);
            }
        }
        number++;
        _lastNumber[baseName] = number;

        var occurrence = new ComponentOccurrence(
            Parent,
            document,
            Documents.Normalise(FullDocumentName),
            baseName + ":" + number.ToString(CultureInfo.InvariantCulture),
            Position == null ? new Matrix() : ModelMath.Copy(Position));
        Items.Add(occurrence);
        return occurrence;
    }

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class ComponentOccurrence
{
    private readonly Dictionary<ComponentOccurrence, ComponentOccurrenceProxy> _proxies = new Dictionary<ComponentOccurrence, ComponentOccurrenceProxy>();
    private readonly Dictionary<SurfaceBody, SurfaceBodyProxy> _bodyProxies = new Dictionary<SurfaceBody, SurfaceBodyProxy>();
    private Matrix _transformation;
    private bool _grounded;
    private AttributeSets _attributeSets;
    private DocumentDescriptor _descriptor;

    internal ComponentOccurrence(AssemblyComponentDefinition parent, _Document document, string placedPath, string name, Matrix transformation)
    {
        OwnerDefinition = parent;
        ReferencedDocument = document;
        PlacedPath = placedPath;
        OccurrenceName = name;
        _transformation = transformation;
    }

    // For a proxy, which reads everything through its native occurrence.
    internal ComponentOccurrence()
    {
    }

    internal AssemblyComponentDefinition OwnerDefinition { get; }

    internal _Document ReferencedDocument { get; }

    internal string PlacedPath { get; }

    internal string OccurrenceName { get; }

    internal bool IsDeleted { get; private set; }

    public virtual string Name => OccurrenceName;

    public virtual AssemblyComponentDefinition Parent => OwnerDefinition;

    // Null for an occurrence placed directly in the assembly it is read from.
    public virtual ComponentOccurrence ParentOccurrence => null;

    public virtual ComponentDefinition Definition => ModelMath.DefinitionOf(ReferencedDocument);

    public virtual DocumentDescriptor ReferencedDocumentDescriptor => _descriptor ??= new DocumentDescriptor(ReferencedDocument, PlacedPath);

    public virtual AttributeSets AttributeSets => _attributeSets ??= new AttributeSets();

    public virtual bool Grounded
    {
        get => _grounded;
        set => _grounded = value;
    }

    // Returned and stored as copies: changing a returned matrix does not move the occurrence.
    public virtual Matrix Transformation
    {
        get => ModelMath.Copy(_transformation);
        set => _transformation = ModelMath.Copy(value ?? throw new ArgumentNullException(nameof(value)));
    }

    // The referenced part's bodies moved to where this occurrence places them (for a
    // subassembly, those of every part in it, through its sub-occurrences). The same proxy comes
    // back for a body on every read; its faces and edges stay the same objects until the part is
    // rebuilt or the occurrence moved.
    public SurfaceBodies SurfaceBodies
    {
        get
        {
            var bodies = new List<SurfaceBody>();
            switch (Definition)
            {
                case PartComponentDefinition part:
                    foreach (SurfaceBody body in part.SurfaceBodies.Items)
                    {
                        if (!_bodyProxies.TryGetValue(body, out SurfaceBodyProxy proxy))
                            _bodyProxies[body] = proxy = new SurfaceBodyProxy(body, this);
                        bodies.Add(proxy.Refresh());
                    }
                    break;
                case AssemblyComponentDefinition _:
                    foreach (ComponentOccurrence sub in SubOccurrences.Items)
                        bodies.AddRange(sub.SurfaceBodies.Items);
                    break;
            }
            return new SurfaceBodies(bodies);
        }
    }

    // Nothing for a part; for a subassembly, its occurrences as seen through this one.
    public ComponentOccurrencesEnumerator SubOccurrences
    {
        get
        {
            var list = new ComponentOccurrencesEnumerator();
            if (Definition is AssemblyComponentDefinition assembly)
            {
                foreach (ComponentOccurrence native in assembly.Occurrences.Items)
                    list.Items.Add(ProxyFor(native));
            }
            return list;
        }
    }

    public virtual void Delete()
    {
        if (IsDeleted)
            return;
        IsDeleted = true;
        OwnerDefinition?.Occurrences.Items.Remove(this);
    }

    // One proxy per native occurrence, so the same sub-occurrence reads back as the same object.
    internal ComponentOccurrenceProxy ProxyFor(ComponentOccurrence native)
    {
        if (!_proxies.TryGetValue(native, out ComponentOccurrenceProxy proxy))
        {
            proxy = new ComponentOccurrenceProxy(native, this);
            _proxies[native] = proxy;
        }
        return proxy;
    }
}

// An occurrence inside a subassembly, seen from the assembly above: its position is the
// containing occurrence's placement applied to the native one's.
public partial class ComponentOccurrenceProxy : ComponentOccurrence
{
    internal ComponentOccurrenceProxy(ComponentOccurrence native, ComponentOccurrence container)
    {
        Native = native;
        Container = container;
    }

    internal ComponentOccurrence Native { get; }

    internal ComponentOccurrence Container { get; }

    public ComponentOccurrence NativeObject => Native;

    public ComponentOccurrence ContainingOccurrence => Container;

    public override string Name => Native.Name;

    public override AssemblyComponentDefinition Parent => Container.Parent;

    public override ComponentOccurrence ParentOccurrence => Container;

    public override ComponentDefinition Definition => Native.Definition;

    public override DocumentDescriptor ReferencedDocumentDescriptor => Native.ReferencedDocumentDescriptor;

    public override AttributeSets AttributeSets => Native.AttributeSets;

    public override bool Grounded
    {
        get => Native.Grounded;
        set => Native.Grounded = value;
    }

    public override Matrix Transformation
    {
        get => ModelMath.Compose(Container.Transformation, Native.Transformation);
        set
        {
            Matrix toContainer = Container.Transformation;
            toContainer.Invert();
            Native.Transformation = ModelMath.Compose(toContainer, value ?? throw new ArgumentNullException(nameof(value)));
        }
    }

    public override void Delete() => Native.Delete();
}

public partial class ComponentOccurrencesEnumerator : IEnumerable
{
    internal readonly List<ComponentOccurrence> Items = new List<ComponentOccurrence>();

    internal ComponentOccurrencesEnumerator()
    {
    }

    public int Count => Items.Count;

    public ComponentOccurrence this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToArray().GetEnumerator();
}

public partial class InterferenceResults
{
    internal readonly List<InterferenceResult> Items = new List<InterferenceResult>();

    internal InterferenceResults()
    {
    }

    public int Count => Items.Count;

    public InterferenceResult this[int Index]
    {
        get
        {
            if (Index < 1 || Index > Items.Count)
                throw new ArgumentException($"There is no interference {Index}; {Items.Count} were found.", nameof(Index));
            return Items[Index - 1];
        }
    }
}

public partial class InterferenceResult
{
    internal InterferenceResult(ComponentOccurrence occurrenceOne, ComponentOccurrence occurrenceTwo, SurfaceBody body)
    {
        OccurrenceOne = occurrenceOne;
        OccurrenceTwo = occurrenceTwo;
        Body = body;
    }

    internal ComponentOccurrence OccurrenceOne { get; }

    internal ComponentOccurrence OccurrenceTwo { get; }

    internal SurfaceBody Body { get; }

    public SurfaceBody InterferenceBody => Body;

    public double Volume => Body.get_Volume(0.0001);
}

// Matrix and collection helpers for the model types.
internal static class ModelMath
{
    internal static Matrix Copy(Matrix source) => source.Clone();

    // outer * inner: inner's placement carried into outer's space.
    internal static Matrix Compose(Matrix outer, Matrix inner) => Matrix.Multiply(outer, inner);

    internal static Xyz Apply(Matrix matrix, Xyz value, bool isPosition)
    {
        matrix.Apply(value.X, value.Y, value.Z, isPosition, out double x, out double y, out double z);
        return new Xyz(x, y, z);
    }

    internal static ComponentDefinition DefinitionOf(_Document document)
    {
        switch (document)
        {
            case PartDocument part:
                return part.ComponentDefinition;
            case AssemblyDocument assembly:
                return assembly.ComponentDefinition;
            default:
                return null;
        }
    }

    // True when the assembly 'outer' places 'inner' at any depth.
    internal static bool Contains(_Document outer, _Document inner)
    {
        if (!(outer is AssemblyDocument assembly))
            return false;
        foreach (ComponentOccurrence occurrence in assembly.ComponentDefinition.Occurrences.Items)
        {
            if (ReferenceEquals(occurrence.ReferencedDocument, inner) || Contains(occurrence.ReferencedDocument, inner))
                return true;
        }
        return false;
    }

    internal static IEnumerable<ComponentOccurrence> Occurrences(ObjectCollection collection)
    {
        if (collection == null)
            yield break;
        foreach (object item in collection.Items)
        {
            if (item is ComponentOccurrence occurrence)
                yield return occurrence;
        }
    }

    internal static string Format(double x, double y, double z, string format = "R") =>
        string.Format(CultureInfo.InvariantCulture, "{0:" + format + "},{1:" + format + "},{2:" + format + "}", x, y, z);

    internal static Xyz ToXyz(Point p) => new Xyz(p.X, p.Y, p.Z);
}
