// Stand-in for Inventor's selection API (Inventor cannot run here): one interaction runs at a time; its text shows on the main window's status line; picks come from the main window's pick list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace Inventor;

/// <summary>
/// Lets one interaction run at a time: starting one makes it the command manager's active
/// interaction and stops any other, and stopping it clears its picks, raises OnTerminate and tells
/// the main window. A pick goes through SelectEvents.Pick, which drops entities the added selection
/// filters refuse. A repeated pick unselects; otherwise OnPreSelect may swap the entity or offer
/// more, and the result replaces or extends SelectedEntities before OnSelect reports it. PickModel
/// lists the active document's pickable occurrences, sketch curves, faces and edges as PickRows,
/// with model lengths in cm shown in mm. It also builds the model summary and a signature that
/// changes when what the window shows changes. Entities seen through occurrences are compared by
/// occurrence and native object rather than by reference.
/// </summary>
public delegate void InteractionEventsSink_OnTerminateEventHandler();

public delegate void SelectEventsSink_OnPreSelectEventHandler(ref object PreSelectEntity, out bool DoHighlight,
    ref ObjectCollection MorePreSelectEntities, SelectionDeviceEnum SelectionDevice, Point ModelPosition,
    Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnPreSelectMouseMoveEventHandler(object PreSelectEntity, Point ModelPosition,
    Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnStopPreSelectEventHandler(Point ModelPosition, Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnSelectEventHandler(ObjectsEnumerator JustSelectedEntities,
    SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

public delegate void SelectEventsSink_OnUnSelectEventHandler(ObjectsEnumerator UnSelectedEntities,
    SelectionDeviceEnum SelectionDevice, Point ModelPosition, Point2d ViewPosition, View View);

public partial class CommandManager
{
    // The interaction that is running, or null.
    public InteractionEvents ActiveInteraction { get; private set; }

    public InteractionEvents CreateInteractionEvents()
    {
        return new InteractionEvents(this);
    }

    // Start of an interaction stops the one running first (which raises its OnTerminate).
    internal void Activate(InteractionEvents interaction)
    {
        ActiveInteraction?.Stop();
        ActiveInteraction = interaction;
    }

    internal void Deactivate(InteractionEvents interaction)
    {
        if (ActiveInteraction == interaction)
        {
            ActiveInteraction = null;
            Application.MainWindow?.InteractionChanged();
        }
    }
}

public partial class InteractionEvents
{
    private string _statusBarText = string.Empty;

    internal InteractionEvents(CommandManager commandManager)
    {
        CommandManager = commandManager;
        // Inventor's InteractionEvents also carries mouse and keyboard events and interaction
        // graphics; here there is only SelectEvents and the status text.
        SelectEvents = new SelectEvents(this);
    }

    internal CommandManager CommandManager { get; }

    public SelectEvents SelectEvents { get; }

    // Shown on the main window's status line while the interaction runs.
    public string StatusBarText
    {
        get => _statusBarText;
        set
        {
            _statusBarText = value ?? string.Empty;
            if (IsRunning)
            {
                CommandManager.Application.MainWindow?.InteractionChanged();
            }
        }
    }

    public bool IsRunning { get; private set; }

    // The selection filters added to SelectEvents, in the order they were added.
    public IReadOnlyList<SelectionFilterEnum> Filters => SelectEvents.Filters;

    public event InteractionEventsSink_OnTerminateEventHandler OnTerminate;

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }

        CommandManager.Activate(this);
        IsRunning = true;
        CommandManager.Application.MainWindow?.InteractionChanged();
    }

    // Ends the interaction: it is no longer the running one, its picks are dropped and OnTerminate is raised.
    public void Stop()
    {
        if (!IsRunning)
        {
            return;
        }

        IsRunning = false;
        SelectEvents.SelectedEntities.Items.Clear();
        CommandManager.Deactivate(this);
        OnTerminate?.Invoke();
    }
}

public partial class SelectEvents
{
    internal readonly List<SelectionFilterEnum> Filters = new();

    internal SelectEvents(InteractionEvents parent)
    {
        Parent = parent;
        SelectedEntities = new SelectSet();
    }

    internal InteractionEvents Parent { get; }

    // True: each pick replaces the one before; false: picks add up.
    public bool SingleSelectEnabled { get; set; } = true;

    /// <summary>
    /// Stored but never read: a pick here is always a single entity, whereas Inventor lets the user
    /// drag a window to select many when this is true.
    /// </summary>
    public bool WindowSelectEnabled { get; set; }

    public SelectSet SelectedEntities { get; }

    public event SelectEventsSink_OnPreSelectEventHandler OnPreSelect;

    /// <summary>
    /// Pick never calls RaisePreSelectMouseMove or RaiseStopPreSelect, so these events do not fire
    /// here; Inventor raises them as the cursor moves over and leaves an entity.
    /// </summary>
    public event SelectEventsSink_OnPreSelectMouseMoveEventHandler OnPreSelectMouseMove;

    public event SelectEventsSink_OnStopPreSelectEventHandler OnStopPreSelect;

    public event SelectEventsSink_OnSelectEventHandler OnSelect;

    public event SelectEventsSink_OnUnSelectEventHandler OnUnSelect;

    public void AddSelectionFilter(SelectionFilterEnum Filter)
    {
        if (!Filters.Contains(Filter))
        {
            Filters.Add(Filter);
        }
    }

    public void ClearSelectionFilter()
    {
        Filters.Clear();
    }

    // Raisers for the window's picking (the entity arguments are made by the caller).
    internal bool RaisePreSelect(ref object entity, ref ObjectCollection more, SelectionDeviceEnum device,
        Point modelPosition, Point2d viewPosition, View view)
    {
        bool highlight = true;
        if (OnPreSelect != null)
        {
            OnPreSelect(ref entity, out highlight, ref more, device, modelPosition, viewPosition, view);
        }

        return highlight;
    }

    internal void RaisePreSelectMouseMove(object entity, Point modelPosition, Point2d viewPosition, View view)
    {
        OnPreSelectMouseMove?.Invoke(entity, modelPosition, viewPosition, view);
    }

    internal void RaiseStopPreSelect(Point modelPosition, Point2d viewPosition, View view)
    {
        OnStopPreSelect?.Invoke(modelPosition, viewPosition, view);
    }

    internal void RaiseSelect(ObjectsEnumerator entities, SelectionDeviceEnum device, Point modelPosition,
        Point2d viewPosition, View view)
    {
        OnSelect?.Invoke(entities, device, modelPosition, viewPosition, view);
    }

    internal void RaiseUnSelect(ObjectsEnumerator entities, SelectionDeviceEnum device, Point modelPosition,
        Point2d viewPosition, View view)
    {
        OnUnSelect?.Invoke(entities, device, modelPosition, viewPosition, view);
    }
}

// What the running interaction has picked so far.
public partial class SelectSet : IEnumerable
{
    /// <summary>
    /// Read-only from outside; Inventor's SelectSet also has methods such as Select, Remove and
    /// Clear to change the selection from code.
    /// </summary>
    internal readonly List<object> Items = new();

    internal SelectSet()
    {
    }

    public int Count => Items.Count;

    public object this[int Index] => Items[Index - 1];

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public partial class SelectEvents
{
    // A pick from the main window. An entity the filters refuse is not picked; one already picked
    // is unpicked (OnUnSelect). Otherwise OnPreSelect runs (its highlight answer does not stop the
    // pick, as in Inventor), then the entity joins SelectedEntities and OnSelect reports it.
    // Returns true when the selection changed.
    internal bool Pick(object entity, Point modelPosition, View view)
    {
        if (!Parent.IsRunning || entity == null || !PickModel.Accepts(Filters, entity))
        {
            return false;
        }

        // The view position is always (0, 0) and the device always the graphics window, whereas
        // Inventor passes where the cursor was in the view.
        var viewPosition = new Point2d(0, 0);
        List<object> items = SelectedEntities.Items;
        int index = items.FindIndex(e => PickModel.Same(e, entity));
        if (index >= 0)
        {
            object removed = items[index];
            items.RemoveAt(index);
            RaiseUnSelect(new ObjectsEnumerator(new[] { removed }), SelectionDeviceEnum.kGraphicsWindowSelection,
                modelPosition, viewPosition, view);
            return true;
        }

        object picked = entity;
        ObjectCollection more = null;
        // OnPreSelect is raised only once, at the pick itself, whereas Inventor raises it while
        // the cursor passes over an entity before any click.
        RaisePreSelect(ref picked, ref more, SelectionDeviceEnum.kGraphicsWindowSelection, modelPosition, viewPosition, view);
        if (!Parent.IsRunning)
        {
            return false;
        }

        var picks = new List<object> { picked ?? entity };
        if (more != null && !SingleSelectEnabled)
        {
            picks.AddRange(more.Items.Where(e => e != null && PickModel.Accepts(Filters, e)));
        }

        picks = picks.Where((e, i) => picks.FindIndex(o => PickModel.Same(o, e)) == i
                                      && !items.Any(o => PickModel.Same(o, e))).ToList();
        if (SingleSelectEnabled && items.Count > 0)
        {
            var replaced = items.ToList();
            items.Clear();
            RaiseUnSelect(new ObjectsEnumerator(replaced), SelectionDeviceEnum.kGraphicsWindowSelection, modelPosition,
                viewPosition, view);
        }

        items.AddRange(picks);
        RaiseSelect(new ObjectsEnumerator(picks), SelectionDeviceEnum.kGraphicsWindowSelection, modelPosition,
            viewPosition, view);
        return true;
    }
}

// A sketch curve of a part as seen in the assembly through an occurrence, as the pick list hands it
// out: NativeObject is the part's own curve (SketchLine, SketchArc, SketchCircle or SketchLine3D),
// ContainingOccurrence places it.
public partial class SketchCurveProxy
{
    /// <summary>
    /// One class serves for every proxied sketch curve, whereas Inventor has a proxy type per curve
    /// kind (SketchLineProxy, SketchArcProxy, SketchCircleProxy, SketchLine3DProxy). Two proxies of
    /// the same curve and occurrence are Equal here.
    /// </summary>
    internal SketchCurveProxy(object native, ComponentOccurrence occurrence)
    {
        NativeObject = native;
        ContainingOccurrence = occurrence;
    }

    public object NativeObject { get; }

    public ComponentOccurrence ContainingOccurrence { get; }

    public object Parent => NativeObject is SketchEntity entity ? entity.Parent : (NativeObject as SketchLine3D)?.Parent;

    public override bool Equals(object obj) => obj is SketchCurveProxy other
        && ReferenceEquals(other.NativeObject, NativeObject) && ReferenceEquals(other.ContainingOccurrence, ContainingOccurrence);

    public override int GetHashCode() =>
        RuntimeHelpers.GetHashCode(NativeObject) * 31 + RuntimeHelpers.GetHashCode(ContainingOccurrence);
}

// One row of the main window's pick list: an entity and what it is.
internal sealed class PickRow
{
    internal PickRow(object entity, string text)
    {
        Entity = entity;
        Text = text;
    }

    internal object Entity { get; }

    internal string Text { get; }
}

// What the active document offers for picking, which filters accept what, and the model's summary.
// Everything is read through the model's public members; lengths are shown in mm.
internal static class PickModel
{
    internal static bool Accepts(IReadOnlyList<SelectionFilterEnum> filters, object entity) =>
        entity != null && (filters.Count == 0 || filters.Any(f => Accepts(f, entity)));

    internal static bool Accepts(SelectionFilterEnum filter, object entity)
    {
        object native = entity is SketchCurveProxy proxy ? proxy.NativeObject : entity;
        switch (filter)
        {
            case SelectionFilterEnum.kPartFilter:
                return entity is ComponentOccurrence;
            case SelectionFilterEnum.kPartFaceFilter:
                return entity is Face;
            case SelectionFilterEnum.kPartFacePlanarFilter:
                return entity is Face face && face.SurfaceType == SurfaceTypeEnum.kPlaneSurface;
            case SelectionFilterEnum.kPartEdgeFilter:
                return entity is Edge;
            case SelectionFilterEnum.kSketchCurveFilter:
                return native is SketchLine || native is SketchArc || native is SketchCircle;
            case SelectionFilterEnum.kSketchCurveLinearFilter:
                return native is SketchLine;
            case SelectionFilterEnum.kSketchCircleFilter:
                return native is SketchCircle;
            case SelectionFilterEnum.kSketch3DCurveFilter:
            case SelectionFilterEnum.kSketch3DCurveLinearFilter:
                return native is SketchLine3D;
            default:
                return false;
        }
    }

    // The same model entity: faces and edges are read afresh through occurrences, so proxies
    // compare by occurrence and native entity.
    internal static bool Same(object a, object b)
    {
        switch (a)
        {
            case FaceProxy face when b is FaceProxy other:
                return ReferenceEquals(face.ContainingOccurrence, other.ContainingOccurrence)
                       && ReferenceEquals(face.NativeObject, other.NativeObject);
            case EdgeProxy edge when b is EdgeProxy other:
                return ReferenceEquals(edge.ContainingOccurrence, other.ContainingOccurrence)
                       && ReferenceEquals(edge.NativeObject, other.NativeObject);
            default:
                return ReferenceEquals(a, b) || (a is SketchCurveProxy && a.Equals(b));
        }
    }

    internal static ComponentDefinition DefinitionOf(_Document document) => document switch
    {
        AssemblyDocument assembly => assembly.ComponentDefinition,
        PartDocument part => part.ComponentDefinition,
        _ => null
    };

    // Every pickable entity of the active document, in the order the window lists them.
    internal static List<PickRow> Rows(Application application)
    {
        var rows = new List<PickRow>();
        ComponentDefinition definition = DefinitionOf(application.ActiveDocument);
        if (definition == null)
        {
            return rows;
        }

        AddSketchRows(rows, definition, null, string.Empty, string.Empty);
        if (definition is AssemblyComponentDefinition assembly)
        {
            foreach (ComponentOccurrence occurrence in assembly.Occurrences)
            {
                AddOccurrenceRows(rows, occurrence, occurrence.Name, 0);
            }
        }
        else if (definition is PartComponentDefinition part)
        {
            AddBodyRows(rows, part.SurfaceBodies, "the part", string.Empty);
        }

        return rows;
    }

    private static void AddOccurrenceRows(List<PickRow> rows, ComponentOccurrence occurrence, string path, int depth)
    {
        string indent = new string(' ', 2 * depth);
        rows.Add(new PickRow(occurrence, indent + "Occurrence: " + path + " — " + Path.GetFileName(FileOf(occurrence))));
        if (occurrence.Definition is AssemblyComponentDefinition)
        {
            foreach (ComponentOccurrence sub in occurrence.SubOccurrences)
            {
                AddOccurrenceRows(rows, sub, path + "/" + sub.Name, depth + 1);
            }

            return;
        }

        if (occurrence.Definition != null)
        {
            AddSketchRows(rows, occurrence.Definition, occurrence, indent + "  ", " of " + path);
        }

        AddBodyRows(rows, occurrence.SurfaceBodies, path, indent + "  ");
    }

    // The definition's 3D sketch lines and the curves of its planar sketches that no feature used up;
    // through an occurrence they are proxies placed by it.
    private static void AddSketchRows(List<PickRow> rows, ComponentDefinition definition, ComponentOccurrence occurrence,
        string indent, string owner)
    {
        Matrix placement = occurrence?.Transformation;
        foreach (Sketch3D sketch in definition.Sketches3D)
        {
            foreach (SketchLine3D line in sketch.SketchLines3D)
            {
                LineSegment segment = line.Geometry;
                rows.Add(new PickRow(Wrap(line, occurrence), indent + "3D sketch line" + owner + ": "
                    + Mm(segment.StartPoint, placement) + " – " + Mm(segment.EndPoint, placement) + " mm"));
            }
        }

        PlanarSketches sketches = PlanarSketchesOf(definition);
        for (int i = 1; i <= (sketches?.Count ?? 0); i++)
        {
            PlanarSketch sketch = sketches[i];
            if (Consumed(definition, sketch))
            {
                continue;
            }

            string where = owner + " (sketch " + i.ToString(CultureInfo.InvariantCulture) + "): ";
            foreach (SketchEntity entity in sketch.SketchEntities)
            {
                string text = DescribeSketchCurve(entity, sketch, placement);
                if (text != null)
                {
                    rows.Add(new PickRow(Wrap(entity, occurrence), indent + text.Replace("@", where)));
                }
            }
        }
    }

    private static object Wrap(object native, ComponentOccurrence occurrence) =>
        occurrence == null ? native : new SketchCurveProxy(native, occurrence);

    private static string DescribeSketchCurve(SketchEntity entity, PlanarSketch sketch, Matrix placement)
    {
        Point Model(Point2d point) => sketch.SketchToModelSpace(point);
        switch (entity)
        {
            case SketchLine line:
                return "Sketch line@" + Mm(Model(line.StartSketchPoint.Geometry), placement) + " – "
                       + Mm(Model(line.EndSketchPoint.Geometry), placement) + " mm";
            case SketchArc arc:
                return "Sketch arc@R " + N(arc.Geometry.Radius * 10) + " mm, " + Mm(Model(arc.StartSketchPoint.Geometry), placement)
                       + " – " + Mm(Model(arc.EndSketchPoint.Geometry), placement) + " mm, centre "
                       + Mm(Model(arc.Geometry.Center), placement) + " mm";
            case SketchCircle circle:
                return "Sketch circle@Ø " + N(circle.Geometry.Radius * 20) + " mm, centre "
                       + Mm(Model(circle.Geometry.Center), placement) + " mm";
            default:
                return null;
        }
    }

    private static PlanarSketches PlanarSketchesOf(ComponentDefinition definition) =>
        definition is PartComponentDefinition part
            ? part.Sketches
            : definition.GetType().GetProperty("Sketches")?.GetValue(definition) as PlanarSketches;

    // A sketch an extrusion was made from is used up (Inventor hides it), so it is not offered.
    private static bool Consumed(ComponentDefinition definition, PlanarSketch sketch) =>
        definition is PartComponentDefinition part
        && part.Features.OfType<ExtrudeFeature>().Any(f => ReferenceEquals(f.Profile?.Parent, sketch));

    // Faces first, then edges, numbered across the bodies.
    private static void AddBodyRows(List<PickRow> rows, SurfaceBodies bodies, string owner, string indent)
    {
        var edgeRows = new List<PickRow>();
        int faces = 0;
        foreach (SurfaceBody body in bodies)
        {
            foreach (Face face in body.Faces)
            {
                rows.Add(new PickRow(face, indent + "Face " + (++faces).ToString(CultureInfo.InvariantCulture) + " of " + owner
                                           + ": " + DescribeFace(face)));
            }

            foreach (Edge edge in body.Edges)
            {
                edgeRows.Add(new PickRow(edge, indent + "Edge " + (edgeRows.Count + 1).ToString(CultureInfo.InvariantCulture)
                                               + " of " + owner + ": " + DescribeEdge(edge)));
            }
        }

        rows.AddRange(edgeRows);
    }

    private static string DescribeFace(Face face)
    {
        string centre = ", centre " + Mm(Centre(face.Evaluator.RangeBox), null) + " mm";
        switch (face.Geometry)
        {
            case Plane plane:
                double sign = face.IsParamReversed ? -1 : 1;
                UnitVector n = plane.Normal;
                return "planar, normal (" + N(sign * n.X, 3) + ", " + N(sign * n.Y, 3) + ", " + N(sign * n.Z, 3) + ")" + centre;
            case Cylinder cylinder:
                UnitVector a = cylinder.AxisVector;
                return "cylindrical, Ø " + N(cylinder.Radius * 20) + " mm, axis (" + N(a.X, 3) + ", " + N(a.Y, 3) + ", "
                       + N(a.Z, 3) + ")" + centre;
            default:
                return face.SurfaceType + centre;
        }
    }

    private static string DescribeEdge(Edge edge)
    {
        switch (edge.Geometry)
        {
            case LineSegment line:
                Point a = line.StartPoint, b = line.EndPoint;
                double length = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2) + Math.Pow(b.Z - a.Z, 2));
                return "line, length " + N(length * 10) + " mm, " + Mm(a, null) + " – " + Mm(b, null) + " mm";
            case Circle circle:
                return "circle, Ø " + N(circle.Radius * 20) + " mm, centre " + Mm(circle.Center, null) + " mm";
            case Arc3d arc:
                return "arc, R " + N(arc.Radius * 10) + " mm, sweep " + N(arc.SweepAngle * 180 / Math.PI) + "°, centre "
                       + Mm(arc.Center, null) + " mm";
            default:
                return edge.GeometryType.ToString();
        }
    }

    // Where the entity is, in model space (the pick's ModelPosition); null when unknown.
    internal static Point Locate(object entity)
    {
        switch (entity)
        {
            case ComponentOccurrence occurrence:
                Vector t = occurrence.Transformation.Translation;
                return new Point(t.X, t.Y, t.Z);
            case Face face:
                return Centre(face.Evaluator.RangeBox);
            case Edge edge:
                return Centre(edge.Evaluator.RangeBox);
            case SketchLine3D line:
                return Middle(line.Geometry.StartPoint, line.Geometry.EndPoint);
            case SketchCurveProxy proxy:
                Point point = Locate(proxy.NativeObject);
                point?.TransformBy(proxy.ContainingOccurrence.Transformation);
                return point;
            case SketchLine line when line.Parent is PlanarSketch sketch:
                return Middle(sketch.SketchToModelSpace(line.StartSketchPoint.Geometry),
                    sketch.SketchToModelSpace(line.EndSketchPoint.Geometry));
            case SketchArc arc when arc.Parent is PlanarSketch sketch:
                return sketch.SketchToModelSpace(arc.Geometry.Center);
            case SketchCircle circle when circle.Parent is PlanarSketch sketch:
                return sketch.SketchToModelSpace(circle.Geometry.Center);
            default:
                return null;
        }
    }

    // The file, then each occurrence (nested ones indented) with its file and attribute sets.
    internal static string ModelText(Application application)
    {
        _Document document = application.ActiveDocument;
        if (document == null)
        {
            return "No document is open.";
        }

        var text = new StringBuilder();
        text.Append(document is AssemblyDocument ? "Assembly: " : "Part: ")
            .AppendLine(document.FullFileName.Length > 0 ? document.FullFileName : "(not saved)");
        ComponentDefinition definition = DefinitionOf(document);
        int lines = definition?.Sketches3D.Cast<Sketch3D>().Sum(s => s.SketchLines3D.Count) ?? 0;
        text.Append("3D sketch lines: ").AppendLine(lines.ToString(CultureInfo.InvariantCulture));
        if (definition is AssemblyComponentDefinition assembly)
        {
            foreach (ComponentOccurrence occurrence in assembly.Occurrences)
            {
                AppendOccurrence(text, occurrence, 0);
            }
        }

        return text.ToString();
    }

    private static void AppendOccurrence(StringBuilder text, ComponentOccurrence occurrence, int depth)
    {
        string indent = new string(' ', 2 * depth);
        text.Append(indent).Append(occurrence.Name).Append(" — ").Append(FileOf(occurrence))
            .AppendLine(occurrence.Grounded ? " (grounded)" : string.Empty);
        foreach (AttributeSet set in occurrence.AttributeSets.Items)
        {
            text.Append(indent).Append("  [").Append(set.Name).AppendLine("]");
            foreach (Attribute attribute in set)
            {
                text.Append(indent).Append("    ").Append(attribute.Name).Append(" = ")
                    .AppendLine(Convert.ToString(attribute.Value, CultureInfo.InvariantCulture));
            }
        }

        if (occurrence.Definition is AssemblyComponentDefinition)
        {
            foreach (ComponentOccurrence sub in occurrence.SubOccurrences)
            {
                AppendOccurrence(text, sub, depth + 1);
            }
        }
    }

    // A cheap fingerprint of what the window shows: when it is unchanged, nothing is rebuilt.
    internal static string Signature(Application application)
    {
        var text = new StringBuilder();
        InteractionEvents interaction = application.CommandManager.ActiveInteraction;
        if (interaction != null)
        {
            text.Append(RuntimeHelpers.GetHashCode(interaction)).Append(interaction.IsRunning).Append('|')
                .Append(string.Join(",", interaction.Filters)).Append('|')
                .Append(interaction.SelectEvents.SelectedEntities.Count).Append('\n');
        }

        _Document document = application.ActiveDocument;
        text.Append(RuntimeHelpers.GetHashCode(document)).Append('\n');
        AppendSignature(text, DefinitionOf(document));
        return text.Append(ModelText(application)).ToString();
    }

    private static void AppendSignature(StringBuilder text, ComponentDefinition definition)
    {
        if (definition == null)
        {
            return;
        }

        foreach (Sketch3D sketch in definition.Sketches3D)
        {
            text.Append("3d ").Append(sketch.SketchLines3D.Count).Append('\n');
        }

        PlanarSketches sketches = PlanarSketchesOf(definition);
        for (int i = 1; i <= (sketches?.Count ?? 0); i++)
        {
            text.Append("2d ").Append(sketches[i].SketchEntities.Count).Append('\n');
        }

        switch (definition)
        {
            case PartComponentDefinition part:
                text.Append("features ").Append(part.Features.Count).Append('\n');
                foreach (SurfaceBody body in part.SurfaceBodies)
                {
                    text.Append("body ").Append(body.Faces.Count).Append(' ').Append(body.Edges.Count).Append(' ')
                        .Append(Mm(body.RangeBox.MinPoint, null)).Append(Mm(body.RangeBox.MaxPoint, null)).Append('\n');
                }

                break;
            case AssemblyComponentDefinition assembly:
                foreach (ComponentOccurrence occurrence in assembly.Occurrences)
                {
                    occurrence.Transformation.GetCoordinateSystem(out Point origin, out Vector x, out Vector y, out _);
                    text.Append("occurrence ").Append(RuntimeHelpers.GetHashCode(occurrence)).Append(' ')
                        .Append(Mm(origin, null)).Append(N(x.X, 6)).Append(N(x.Y, 6)).Append(N(x.Z, 6))
                        .Append(N(y.X, 6)).Append(N(y.Y, 6)).Append(N(y.Z, 6)).Append('\n');
                    AppendSignature(text, occurrence.Definition);
                }

                break;
        }
    }

    private static string FileOf(ComponentOccurrence occurrence) =>
        occurrence.ReferencedDocumentDescriptor?.FullDocumentName ?? string.Empty;

    private static Point Centre(Box box)
    {
        return box == null ? null : Middle(box.MinPoint, box.MaxPoint);
    }

    private static Point Middle(Point a, Point b) => new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);

    // A point (cm) as "(x, y, z)" in mm, first moved by placement when given.
    private static string Mm(Point point, Matrix placement)
    {
        if (point == null)
        {
            return "(?)";
        }

        if (placement != null)
        {
            point.TransformBy(placement);
        }

        return "(" + N(point.X * 10) + ", " + N(point.Y * 10) + ", " + N(point.Z * 10) + ")";
    }

    private static string N(double value, int decimals = 2)
    {
        double rounded = Math.Round(value, decimals);
        return (rounded == 0 ? 0 : rounded).ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
    }
}
