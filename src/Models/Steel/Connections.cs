/*
 * Holds the settings for an angular connection: the angle profile, its width, material and
 * offsets, plus one AngularSideOptions for each leg. Each leg carries its own weld flag, bolt
 * grid, hole size and bolt choice, so the two legs can be set differently.
 */
using Inventor;

namespace GalnoNia.Models.Steel;

/// <summary>
/// Angular connection: angle legs fastened across a beam.
/// </summary>
public sealed class AngularConnectionOptions
{
    public string FamilyId { get; set; } = "L-EQ";
    public string Designation { get; set; } = "L 80x8"; // angle size
    public double WidthMm { get; set; } = 100;
    public string MaterialName { get; set; } = "";
    public AngularSideOptions First { get; set; } = new();
    /// <summary>
    /// Only the second leg starts out welded. The first keeps Welded false.
    /// </summary>
    public AngularSideOptions Second { get; set; } = new() { Welded = true };
    public bool SidesFlipped { get; set; }
    public bool SingleAngle { get; set; }
    public double OffsetXMm { get; set; }
    public double OffsetYMm { get; set; }
    public double OffsetZMm { get; set; }
}

/// <summary>
/// One leg's worth of the angular connection's options.
/// </summary>
public sealed class AngularSideOptions
{
    public bool Welded { get; set; }
    /// <summary>
    /// A default leg has one row of two holes, 70 mm apart and 35 mm to the edge, each 18 mm
    /// across.
    /// </summary>
    public int RowCount { get; set; } = 1;
    public double RowDistanceMm { get; set; } = 40;
    public int ColumnCount { get; set; } = 2;
    public double ColumnDistanceMm { get; set; } = 70;
    public double ToEdgeMm { get; set; } = 35;
    public bool FlipBolts { get; set; }
    public double GaugeFromHeelMm { get; set; }
    public double HoleDiameterMm { get; set; } = 18;
    public BoltSelection BoltSelection { get; set; } = new();
    public bool PlaceBolts { get; set; } = true;
}
