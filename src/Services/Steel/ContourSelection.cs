/*
 * Holds a picked planar contour as 2D loops and collects the sketch curves a user picks for it.
 * ContourProfile carries a plane frame (Origin, AxisU, AxisV): Project turns a model point into
 * U/V coordinates on that plane, and ToModel maps them back, so segments and loops can be stored
 * flat and rebuilt in 3D. ContourSelectionSession keeps the picked entities in one list shared by
 * its add, remove and clear paths, with no duplicates.
 */
using System.Collections.Generic;
using Inventor;

namespace GalnoNia.Services.Steel;

public readonly struct ContourPoint(double u, double v)
{
    public double U { get; } = u;
    public double V { get; } = v;
}

/// <summary>One edge of a contour, in the plane's own coordinates.</summary>
public sealed class ContourSegment2d
{
    public ContourSegmentKind Kind { get; set; }

    public ContourPoint Start { get; set; }

    public ContourPoint End { get; set; }

    public ContourPoint Centre { get; set; }

    public double RadiusCm { get; set; }

    public bool CounterClockwise { get; set; }
}

/// <summary>
/// One closed boundary, made of straight and round segments.
/// </summary>
public sealed class ContourLoop
{
    public List<ContourSegment2d> Segments { get; } = new();

    public bool Closed { get; set; }
}

public sealed class ContourProfile
{
    /// <summary>A point on the picked shape's own plane.</summary>
    public V3 Origin { get; set; }

    public V3 Normal { get; set; }

    /// <summary>Which way the contour is extruded.</summary>
    public V3 ContourNormal { get; set; }

    public V3 AxisU { get; set; }

    public V3 AxisV { get; set; }

    public List<ContourLoop> Loops { get; } = new();

    /// <summary>
    /// Subtracts Origin, then dots with each axis. If AxisU and AxisV are perpendicular unit
    /// vectors, ToModel(Project(p)) gives back p minus its part along the plane normal, so points
    /// off the plane are flattened onto it.
    /// </summary>
    public ContourPoint Project(V3 point)
    {
        V3 local = point - Origin;
        return new ContourPoint(V3.Dot(local, AxisU), V3.Dot(local, AxisV));
    }

    public V3 ToModel(ContourPoint point) => Origin + AxisU * point.U + AxisV * point.V;
}

/// <summary>
/// A selection of loose curves and circles lying flat — the outline of a plate.
/// </summary>
public sealed class ContourSelectionSession : InventorSelectionSession
{
    private readonly List<object> _picked = new();

    public IReadOnlyList<object> SelectedCurves => _picked;

    public bool HasSelection => _picked.Count > 0;

    protected override string StatusBarText => "Select the curves of the contour. Press Esc to finish.";

    protected override IEnumerable<Inventor.SelectionFilterEnum> Filters { get; } =
    [
        Inventor.SelectionFilterEnum.kSketchCurveFilter, Inventor.SelectionFilterEnum.kSketchCircleFilter,
        Inventor.SelectionFilterEnum.kSketch3DCurveFilter
    ];

    public override void ClearSelection()
    {
        // Listeners are told only after the list is already empty.
        _picked.Clear();
        RaiseSelectionChanged();
    }

    protected override bool Accept(object entity) => ContourGeometry.CanUse(entity);

    protected override bool AddEntity(object entity)
    {
        // A null entity or one already held is refused, and false reports that nothing changed.
        if (entity is null || IndexOf(entity) >= 0)
        {
            return false;
        }

        _picked.Add(entity);
        return true;
    }

    protected override bool RemoveEntity(object entity)
    {
        int index = IndexOf(entity);
        if (index < 0)
        {
            return false;
        }

        _picked.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Tries reference identity first, then Equals, so two distinct objects that compare equal
    /// still count as the same entity. Returns -1 when nothing matches.
    /// </summary>
    private int IndexOf(object entity)
    {
        for (int i = 0; i < _picked.Count; i++)
        {
            if (ReferenceEquals(_picked[i], entity))
            {
                return i;
            }

            try
            {
                if (Equals(_picked[i], entity))
                {
                    return i;
                }
            }
            catch
            {
                // Not every entity compares safely.
            }
        }

        return -1;
    }
}
