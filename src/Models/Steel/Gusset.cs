/*
 * Holds the settings for a gusset plate: its shape, chamfers, thickness and gap to the beam, a
 * bolt grid with distances to the beam and plate edges, and the hole and bolt options.
 */
using Inventor;

namespace GalnoNia.Models.Steel;

public sealed class GussetOptions
{
    public GussetShape Shape { get; set; } = GussetShape.Standard;
    public double ChamferMm { get; set; } = 15;
    public double FreeEndChamferMm { get; set; }
    public double BeamGapMm { get; set; } = 10;
    public bool DrillMember { get; set; } = true;
    public double ThicknessMm { get; set; } = 10;
    public bool CutBeam { get; set; }
    public double OffsetTopMm { get; set; } = 20;
    public double OffsetBottomMm { get; set; } = 20;
    /// <summary>
    /// By default the grid is one row of two holes, 70 mm apart, in a 10 mm plate.
    /// </summary>
    public int RowCount { get; set; } = 1;
    public double RowDistanceMm { get; set; } = 70;
    public double RowToBeamEdgeMm { get; set; } = 50;
    public int ColumnCount { get; set; } = 2;
    public double ColumnDistanceMm { get; set; } = 70;
    public double ColumnToBeamCutEdgeMm { get; set; } = 60;
    public double ColumnToPlateEdgeMm { get; set; } = 40;
    public double HoleDiameterMm { get; set; } = 18;
    public bool ExtractHoles { get; set; }
    public bool PlaceBolts { get; set; } = true;
    public BoltSelection BoltSelection { get; set; } = new();
    public bool FlipBolts { get; set; }
    public string MaterialName { get; set; } = "";
}
