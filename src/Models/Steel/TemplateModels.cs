/*
 * Plain data shapes for the steel tools: profile families with their size tables, beam lines and
 * placement settings, and option sets for end plates, base plates, miter plates, bolts and ribs. A
 * family's sizes can be filled at once or deferred to a loader that runs the first time Sizes is
 * read. EndplateOptions is the shared plate shape: BaseplateOptions and MiterplateOptions each
 * hold one as Plate. BeamLine carries a line's end points plus an optional plane normal, and
 * derives its own length.
 */
using System;
using System.Collections.Generic;

namespace GalnoNia.Models.Steel;

/// <summary>
/// One row of a family's size table: a Designation string plus a set of dimension values, each zero
/// until assigned.
/// </summary>
public sealed class SteelProfileSize
{
    public string Designation { get; set; } = string.Empty;
    public double H { get; set; }
    public double B { get; set; }
    public double Tw { get; set; }
    public double Tf { get; set; }
    public double R { get; set; }
    public double R2 { get; set; }
    public double LegA { get; set; }
    public double LegB { get; set; }
    public double T { get; set; }
    public double A { get; set; }
    public double D { get; set; }
}

public sealed class SteelProfileFamily
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Standard { get; set; } = string.Empty;
    /// <summary>
    /// Backing list for Sizes; it is replaced as a whole by the setter or by a loader's non-null
    /// result, never edited in place here.
    /// </summary>
    private List<SteelProfileSize> _sizes = new();
    /// <summary>
    /// Pending loader set by DeferSizes; null means there is nothing left to load and _sizes is
    /// final.
    /// </summary>
    private Func<SteelProfileFamily, List<SteelProfileSize>>? _sizeLoader;

    public SteelProfileSectionType SectionType { get; set; }

    public List<SteelProfileSize> Sizes
    {
        get
        {
            // The loader is copied to a local and the field cleared before it runs, so it runs at
            // most once, and a read of Sizes made from inside the loader returns the current list
            // instead of calling the loader again.
            Func<SteelProfileFamily, List<SteelProfileSize>>? loader = _sizeLoader;
            if (loader == null)
                return _sizes;
            _sizeLoader = null;
            // A null result or a thrown exception keeps the list that was there before (an empty
            // list unless one was assigned), and the load is not tried again because the loader is
            // already cleared.
            try { _sizes = loader(this) ?? _sizes; } catch { }
            return _sizes;
        }
        set
        {
            // A null value becomes a new empty list, so the getter never returns null; assigning
            // also drops any deferred loader, so an explicit list always wins over a pending load.
            _sizes = value ?? new List<SteelProfileSize>();
            _sizeLoader = null;
        }
    }

    /// <summary>
    /// Computed from the loader state, so it is kept out of JSON; it reads true both after a load
    /// and when nothing was ever deferred.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool SizesLoaded => _sizeLoader == null;

    /// <summary>
    /// Replaces any earlier loader; nothing runs until Sizes is next read.
    /// </summary>
    public void DeferSizes(Func<SteelProfileFamily, List<SteelProfileSize>> loader) => _sizeLoader = loader;
}

public sealed class BeamPlacementOptions
{
    public string FamilyId { get; set; } = string.Empty;
    public string Designation { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;
    public double RotationDeg { get; set; }
    public double OffsetWidthMm { get; set; }
    public double OffsetHeightMm { get; set; }
    public double StartOffsetWidthMm { get; set; }
    public double StartOffsetHeightMm { get; set; }
    public double StartOffsetLengthMm { get; set; }
    public double EndOffsetWidthMm { get; set; }
    public double EndOffsetHeightMm { get; set; }
    public double EndOffsetLengthMm { get; set; }
    public bool Flipped { get; set; }
}

public sealed class BeamLine
{
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double StartZ { get; set; }
    public double EndX { get; set; }
    public double EndY { get; set; }
    public double EndZ { get; set; }
    public bool HasPlaneNormal { get; set; }
    public double NormalX { get; set; }
    public double NormalY { get; set; }
    public double NormalZ { get; set; }

    /// <summary>
    /// Straight-line distance between the two end points in the coordinates' own unit, taken as
    /// centimetres by the name; for example (0,0,0) to (30,40,0) gives 50.
    /// </summary>
    public double LengthCm => Math.Sqrt(Math.Pow(EndX - StartX, 2) + Math.Pow(EndY - StartY, 2) + Math.Pow(EndZ - StartZ, 2));

    /// <summary>
    /// Centimetres times ten: the 50 from the example above becomes 500.
    /// </summary>
    public double LengthMm => LengthCm * 10.0;

    /// <summary>
    /// Copies only the normal flag and its three components onto target, leaving target's end
    /// points unchanged, and returns target so the call can be chained.
    /// </summary>
    public BeamLine CopyPlaneNormalTo(BeamLine target)
    {
        target.HasPlaneNormal = HasPlaneNormal;
        target.NormalX = NormalX;
        target.NormalY = NormalY;
        target.NormalZ = NormalZ;
        return target;
    }
}

public sealed class BeamMemberInfo
{
    public BeamLine SourceLine { get; set; } = new();
    public BeamPlacementOptions Options { get; set; } = new();
    public string Standard { get; set; } = string.Empty;
}

public sealed class EndplateOptions
{
    /// <summary>
    /// These defaults stay in force for any preset column left empty or unparseable, since
    /// EndplatePresetCsv starts every row from a new instance.
    /// </summary>
    public double LeftDistanceMm { get; set; } = 30;
    public double RightDistanceMm { get; set; } = 30;
    public double UpperDistanceMm { get; set; } = 30;
    public double LowerDistanceMm { get; set; } = 30;
    public double ThicknessMm { get; set; } = 15;
    public double RotationDeg { get; set; }
    public bool PropagateHoles { get; set; } = true;
    public bool PlaceBolts { get; set; } = true;
    public BoltSelection BoltSelection { get; set; } = new();
    public string MaterialName { get; set; } = string.Empty;
    public double HoleDiameterMm { get; set; } = 18;
    public int RowCount { get; set; } = 2;
    public double FirstRowOffsetMm { get; set; } = 40;
    public double RowSpacingMm { get; set; } = 80;
    public int ColumnCount { get; set; } = 2;
    public double ColumnSpacingMm { get; set; } = 70;
    public double GapMm { get; set; }
    public bool DoublePlate { get; set; }
    public bool FlipBolts { get; set; }
    public double[]? RowDistancesMm { get; set; }
    public double[]? ColumnDistancesMm { get; set; }

    public EndplateOptions Clone()
    {
        // MemberwiseClone copies every field, so the copy refers to the same BoltSelection object
        // as the source; only the two distance arrays are duplicated, so editing them on one
        // instance does not reach the other.
        EndplateOptions copy = (EndplateOptions)MemberwiseClone();
        copy.RowDistancesMm = (double[]?)RowDistancesMm?.Clone();
        copy.ColumnDistancesMm = (double[]?)ColumnDistancesMm?.Clone();
        return copy;
    }
}

public sealed class BoltSelection
{
    public string ScrewFamily { get; set; } = string.Empty;
    public string ScrewDesignation { get; set; } = string.Empty;
    public string WasherFamily { get; set; } = string.Empty;
    public string WasherDesignation { get; set; } = string.Empty;
    public string NutFamily { get; set; } = string.Empty;
    public string NutDesignation { get; set; } = string.Empty;

    /// <summary>
    /// A part counts as present only when both its family and its designation hold non-whitespace
    /// text; IsComplete requires screw, washer and nut all present.
    /// </summary>
    public bool HasScrew => !string.IsNullOrWhiteSpace(ScrewFamily) && !string.IsNullOrWhiteSpace(ScrewDesignation);
    public bool HasWasher => !string.IsNullOrWhiteSpace(WasherFamily) && !string.IsNullOrWhiteSpace(WasherDesignation);
    public bool HasNut => !string.IsNullOrWhiteSpace(NutFamily) && !string.IsNullOrWhiteSpace(NutDesignation);
    public bool IsComplete => HasScrew && HasWasher && HasNut;

    public BoltSelection Clone()
    {
        // A field-by-field copy; every member is a string, so nothing mutable is shared with the
        // source.
        return new BoltSelection
        {
            ScrewFamily = ScrewFamily,
            ScrewDesignation = ScrewDesignation,
            WasherFamily = WasherFamily,
            WasherDesignation = WasherDesignation,
            NutFamily = NutFamily,
            NutDesignation = NutDesignation
        };
    }
}

public sealed class BaseplateOptions
{
    /// <summary>
    /// Plate dimensions, holes and bolts come from a nested EndplateOptions with that type's
    /// defaults.
    /// </summary>
    public EndplateOptions Plate { get; set; } = new();
    public string ShearStubFamilyId { get; set; } = string.Empty;
    public string ShearStubDesignation { get; set; } = string.Empty;
    public bool SwitchBeamEnd { get; set; }
    public double OffsetMm { get; set; }
    public bool SwitchOffsetDirection { get; set; }
    public bool UseManualAngle { get; set; }
    public double ManualAngleDeg { get; set; }
    public bool PlaceShearStub { get; set; }
    public double ShearStubOffsetXMm { get; set; }
    public double ShearStubOffsetYMm { get; set; }
    public double ShearStubRotationDeg { get; set; }
    public double ShearStubLengthMm { get; set; } = 140;
}

public sealed class MiterplateOptions
{
    public EndplateOptions Plate { get; set; } = new();
    public bool PlatesAreIdentical { get; set; } = true;
    public bool ForceAngle { get; set; }
    public double AngleDeg { get; set; }
}

public sealed class RibOptions
{
    /// <summary>
    /// Only the thickness, HalfAtTop and the two flange gaps have non-zero defaults; every other
    /// number starts at zero and each enum at its zero value.
    /// </summary>
    public double ThicknessMm { get; set; } = 10;
    public bool HalfAtTop { get; set; } = true;
    public double GapTopFlangeMm { get; set; } = 2;
    public double GapBottomFlangeMm { get; set; } = 2;
    public RibType Type { get; set; }
    public bool ManualHeight { get; set; }
    public double HeightMm { get; set; }
    public double SlantDropMm { get; set; }
    public double BevelMm { get; set; }
    public RibCorner CornerType { get; set; }
    public bool ManualRadius { get; set; }
    public double RadiusMm { get; set; }
    public double TiltAngleDeg { get; set; }
    public bool SwitchTiltDirection { get; set; }
    public bool ColinearAlignment { get; set; }
    public RibOffset Offset { get; set; }
    public bool SingleRib { get; set; }
    public bool UseOtherSide { get; set; }
    public double AdditionalOffsetMm { get; set; }
    public bool ManualWidth { get; set; }
    public double WidthMm { get; set; }
    public string MaterialName { get; set; } = string.Empty;
}
