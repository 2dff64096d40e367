using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalnoNia.Models.Steel;

/// <summary>
/// A saved connection - a set of parts, their placement and any cuts - that can be applied
/// again to beams whose profiles match it.
/// </summary>
public sealed class CustomConnectionDefinition
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Stored as an ISO 8601 round-trip string ("o" format), so the value keeps its UTC marker when
    /// saved and read back.
    /// </summary>
    public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("o");
    public string FilePath { get; set; } = "";        // where it lives, so it can be replaced in place

    /// <summary>
    /// A definition only matches beams whose profile family and designation equal these values.
    /// </summary>
    public string CrossFamilyId { get; set; } = "";
    public string CrossDesignation { get; set; } = "";
    public string EndFamilyId { get; set; } = "";
    public string EndDesignation { get; set; } = "";

    public List<CustomConnectionPart> Parts { get; set; } = new();
    public List<CustomConnectionCut> Cuts { get; set; } = new();

    public double AngleDeg { get; set; }
    public double EndTrimMm { get; set; }
    public bool TrimAtStart { get; set; }

    public bool HasBolts { get; set; }

    /// <summary>
    /// A one-line description in the form "Name - 1 part, 3 cuts, End into Cross".
    /// </summary>
    public string Describe()
    {
        // Describes a definition in one line. Example: 2 parts and no cuts gives "Name - 2 parts,
        // HEA 200 into IPE 300"; the cuts segment is left out entirely when there are none.
        string parts = Parts.Count == 1 ? "1 part" : Parts.Count + " parts";
        string cuts = Cuts.Count == 0 ? "" : ", " + (Cuts.Count == 1 ? "1 cut" : Cuts.Count + " cuts");
        return $"{Name} - {parts}{cuts}, {EndDesignation} into {CrossDesignation}";
    }
}

/// <summary>
/// One plate or profile in a connection.
/// </summary>
public sealed class CustomConnectionPart
{
    /// <summary>
    /// Kind and WeldedTo are plain strings, so they round-trip through JSON. Only the values in
    /// these constants are expected.
    /// </summary>
    public const string PlateKind = "Plate";
    public const string ProfileKind = "Profile";
    public const string WeldedToEnd = "End";
    public const string WeldedToCross = "Cross";
    public const string WeldedToNothing = "None";

    public string Kind { get; set; } = PlateKind;
    public string Description { get; set; } = "";
    public string MaterialName { get; set; } = "";
    public double ThicknessMm { get; set; }

    /// <summary>
    /// Outline, Holes and Bores each hold one double array per point.
    /// </summary>
    public List<double[]> Outline { get; set; } = new();
    public List<double[]> Holes { get; set; } = new();

    /// <summary>
    /// Origin and the three axes give the part's local frame. The defaults are the identity frame.
    /// </summary>
    public double[] Origin { get; set; } = { 0, 0, 0 };
    public double[] AxisX { get; set; } = { 1, 0, 0 };
    public double[] AxisY { get; set; } = { 0, 1, 0 };
    public double[] AxisZ { get; set; } = { 0, 0, 1 };

    /// <summary>
    /// FamilyId, Designation, LengthMm and the bore data describe a profile part. Outline and
    /// ThicknessMm describe a plate.
    /// </summary>
    public string FamilyId { get; set; } = "";
    public string Designation { get; set; } = "";
    public double HoleDiameterMm { get; set; }
    public List<double[]> Bores { get; set; } = new();
    public double LengthMm { get; set; }
    // "Cross", "End" or "None".
    public string WeldedTo { get; set; } = "Cross";
}

/// <summary>
/// A cut made on one beam of a connection.
/// </summary>
public sealed class CustomConnectionCut
{
    public string CutType { get; set; } = "";
    public string RelatedBeam { get; set; } = "";

    public double[] Origin { get; set; } = { 0, 0, 0 };
    public double[] AxisU { get; set; } = { 1, 0, 0 };
    public double[] AxisV { get; set; } = { 0, 1, 0 };
    public double[] Normal { get; set; } = { 0, 0, 1 };

    // Each loop is a closed polyline in the plane the axes define; LoopSizes says how many
    // points belong to each one.
    public List<double[]> Loops { get; set; } = new();
    /// <summary>
    /// The loop points are stored flat in Loops. The sum of LoopSizes must equal Loops.Count.
    /// Example: sizes [4, 5] means points 0–3 form the first loop and points 4–8 the second.
    /// </summary>
    public List<int> LoopSizes { get; set; } = new();
}

/// <summary>
/// Where to put a custom connection, and how.
/// </summary>
public sealed class CustomConnectionOptions
{
    public bool ApplyTrim { get; set; } = true;
    public bool PlaceBolts { get; set; } = true;
    /// <summary>
    /// When set, connections whose profiles match only nearly are offered as well.
    /// </summary>
    public bool SuggestNearMatches { get; set; }
}
