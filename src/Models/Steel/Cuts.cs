/*
 * Holds option sets for face, miter, cope and contour cuts and for deleting a beam. Lengths are in
 * millimetres and angles in degrees. Cope cuts have two CopeSide entries, and flags switch each
 * side on or off.
 */
using System.Linq;
using Inventor;
using GalnoNia.Core;

namespace GalnoNia.Models.Steel;

public sealed class FaceCutOptions
{
    public bool Invert { get; set; }             // cut the other side instead
    public bool ExtendToFace { get; set; }
    public double GapMm { get; set; }            // set the beam back from the face
}

public sealed class MiterCutOptions
{
    public double GapMm { get; set; }            // leave a gap instead of cutting to touch
    public bool LengthenBeams { get; set; } = true;
    public bool ForceAngle { get; set; }
    public double AngleDeg { get; set; } = 45;
}

/// <summary>
/// By default only the first side is active. The second side keeps its own values while it is
/// switched off.
/// </summary>
public sealed class CopeCutOptions
{
    public CopeSide First { get; set; } = new();
    public CopeSide Second { get; set; } = new();
    public bool FirstActive { get; set; } = true;
    public bool SecondActive { get; set; }
    public double GapMm { get; set; } = 2;
    public bool LengthenBeam { get; set; } = true;
}

public sealed class CopeSide
{
    public CopeCorner Corner { get; set; }
    /// <summary>
    /// A new cope side is a 20 by 20 mm notch with a 10 mm corner radius.
    /// </summary>
    public double HeightMm { get; set; } = 20;
    public double WidthMm { get; set; } = 20;
    public double CornerRadiusMm { get; set; } = 10;
}

public sealed class ContourCutOptions
{
    public ContourDirection Direction { get; set; }
    /// <summary>
    /// Extent defaults to ThroughAll, and DistanceMm defaults to 50.
    /// </summary>
    public ContourExtent Extent { get; set; } = ContourExtent.ThroughAll;
    public double DistanceMm { get; set; } = 50;
    public bool Invert { get; set; }
    public double GapMm { get; set; }
    /// <summary>
    /// The custom components default to (0, 0, 1).
    /// </summary>
    public double CustomX { get; set; }
    public double CustomY { get; set; }
    public double CustomZ { get; set; } = 1;
}

public sealed class DeleteBeamOptions
{
    public bool DeletePartFiles { get; set; } = true;
    public bool RemoveCutsOnNeighbours { get; set; } = true;
}
