using GalnoNia.Core;
using GalnoNia.Models;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Selects a bolt set (screw, washer, nut) from the Content Center and places it in every hole as grounded part
/// occurrences: screw, washer under the head, washer on the nut side, nut.
///
/// Without an explicit selection, the washer and nut are the first rows of the default families matching the
/// nominal diameter, and the screw is the shortest row of that diameter whose Nominal Length covers both washers,
/// the grip, the nut and a thread overshoot proportional to the diameter.
/// </summary>
public sealed class BoltService
{
    /// <summary>
    /// Screw and nut use the same family name; they are told apart only by the category path they
    /// are looked up under.
    /// </summary>
    private const string ScrewFamily = "DIN EN 14399-4";
    private const string WasherFamily = "DIN EN 14399-6";
    private const string NutFamily = "DIN EN 14399-4";
    /// <summary>
    /// Thread protrusion past the nut as a fraction of the diameter: M20 needs 20 × 0.3 = 6 mm.
    /// </summary>
    private const double ThreadOvershootFactor = 0.3;

    /// <summary>
    /// These lists are not used by the automatic lookup, which uses only the single family
    /// constants above.
    /// </summary>
    public static readonly string[] DefaultScrewFamilies = ["DIN EN 14399-4", "ISO 4014", "ISO 4017"];
    public static readonly string[] DefaultWasherFamilies = ["DIN EN 14399-6", "ISO 7089", "ISO 7090"];
    public static readonly string[] DefaultNutFamilies = ["DIN EN 14399-4", "ISO 4032"];

    private readonly ContentCenterService _contentCenter = new();

    public ContentCenterService ContentCenter => _contentCenter;

    /// <summary>
    /// Places a bolt in every hole of the plate.
    /// </summary>
    public int PlaceBolts(
        Inventor.AssemblyComponentDefinition owner,
        EndplatePlacement placement,
        double boltDiameterMm,
        bool flip,
        BoltSelection selection,
        Action<Inventor.ComponentOccurrence>? tagPart)
    {
        // No holes means nothing is placed, and this is not an error.
        if (owner is null || placement is null || placement.HoleCentres.Count == 0)
        {
            return 0;
        }

        if (!_contentCenter.IsAvailable)
        {
            throw new InvalidOperationException("Content Center is not available, so no bolts could be placed. Check that the active project has the content libraries attached.");
        }

        // GripCm is in centimetres, but ResolveStack takes millimetres. An explicit but
        // unresolvable selection falls back to the automatic set for the diameter.
        var stack = ResolveStack(selection, placement.GripCm * 10)
            ?? ResolveStack(boltDiameterMm, placement.GripCm * 10)
            ?? throw new InvalidOperationException($"No EN 14399 bolt set was found for M{boltDiameterMm:0} clamping {placement.GripCm * 10:0.#} mm. Check the hole diameter.");

        (placement.SecondaryTransform ?? placement.PrimaryTransform).GetCoordinateSystem(out var plateOrigin, out var plateX, out var plateY, out var plateZ);
        var count = 0;
        var geometry = AddInContext.App.TransientGeometry;
        // BoltHeadAtCm is where the bolt heads sit along the plate normal. BoltsRunInward reverses the run, and Flip
        // moves the heads a grip length further along and reverses the run again.
        var headAtCm = placement.BoltHeadAtCm;
        // The run sign starts at −1 when BoltsRunInward is set and +1 otherwise.
        var alongSign = placement.BoltsRunInward ? -1 : 1;
        if (flip)
        {
            // Example: headAtCm 0, inward, grip 2.5 cm; a flip gives −2.5 cm and then runs
            // outward.
            headAtCm += alongSign * placement.GripCm;
            alongSign = -alongSign;
        }

        // The negated vector is built afresh, so plateZ keeps its direction for the head offset
        // below.
        var axis = alongSign > 0 ? plateZ : geometry.CreateVector(-plateZ.X, -plateZ.Y, -plateZ.Z);
        // A reversed axis reverses the third axis of the stack too, so axis, plateX and side stay
        // a right-handed frame rather than a mirror.
        var side = alongSign > 0 ? plateY : geometry.CreateVector(-plateY.X, -plateY.Y, -plateY.Z);
        foreach (Inventor.Point2d center in placement.HoleCentres)
        {
            var holeOrigin = Offset(plateOrigin, plateX, center.X, plateY, center.Y);
            // The head offset is always applied along plateZ itself, with the sign carried in
            // headAtCm, independent of axis.
            if (Math.Abs(headAtCm) > 1e-9)
            {
                holeOrigin = geometry.CreatePoint(
                    holeOrigin.X + plateZ.X * headAtCm,
                    holeOrigin.Y + plateZ.Y * headAtCm,
                    holeOrigin.Z + plateZ.Z * headAtCm);
            }

            count += PlaceStack(owner, stack, holeOrigin, axis, plateX, side, placement.GripCm, tagPart);
        }

        return count;
    }

    /// <summary>
    /// Places one bolt stack in each of the given holes, each run along the hole's own axis from its entry point.
    /// </summary>
    /// <param name="owner">Assembly definition the stacks are added to.</param>
    /// <param name="holes">Hole entry and exit points with their axes.</param>
    /// <param name="boltDiameterMm">Nominal diameter of the bolt set.</param>
    /// <param name="gripMm">Total thickness clamped.</param>
    /// <param name="flip">Heads on the far face and nuts on this one instead of the other way round.</param>
    /// <param name="tagPart">Hook for the occurrence tagging of every placed part.</param>
    /// <returns>The number of parts placed.</returns>
    public int PlaceBoltsInHoles(
        Inventor.AssemblyComponentDefinition owner,
        IReadOnlyList<BoltHole> holes,
        double boltDiameterMm,
        double gripMm,
        bool flip,
        Action<Inventor.ComponentOccurrence>? tagPart)
    {
        if (owner is null || holes is null || holes.Count == 0)
        {
            return 0;
        }

        if (!_contentCenter.IsAvailable)
        {
            throw new InvalidOperationException("Content Center is not available, so no bolts could be placed. Check that the active project has the content libraries attached.");
        }

        var stack = ResolveStack(boltDiameterMm, gripMm)
            ?? throw new InvalidOperationException($"No EN 14399 bolt set was found for M{boltDiameterMm:0} clamping {gripMm:0.#} mm.");

        var geometry = AddInContext.App.TransientGeometry;
        var gripCm = gripMm / 10d;
        var placed = 0;
        foreach (var hole in holes)
        {
            // Flip puts the heads on the far face and the nuts on this one, which is simply the same stack run in
            // the opposite direction through the same holes.
            var axis = flip ? -hole.Axis : hole.Axis;
            var origin = flip ? hole.Exit : hole.Entry;
            // Any two axes perpendicular to the bolt axis are enough, because the bolt parts are
            // rotationally symmetric.
            var helper = V3.AnyPerpendicular(axis);
            var side = V3.Cross(axis, helper).Normalized();
            placed += PlaceStack(
                owner,
                stack,
                geometry.CreatePoint(origin.X, origin.Y, origin.Z),
                geometry.CreateVector(axis.X, axis.Y, axis.Z),
                geometry.CreateVector(helper.X, helper.Y, helper.Z),
                geometry.CreateVector(side.X, side.Y, side.Z),
                gripCm,
                tagPart);
        }

        return placed;
    }

    public BoltStack? ResolveStack(BoltSelection? selection, double gripMm)
    {
        // An incomplete selection returns null so the caller falls back to the automatic set.
        if (selection is null || !selection.IsComplete)
        {
            return null;
        }

        try
        {
            var screw = Find(ContentCenterService.HexBolts, selection.ScrewFamily, selection.ScrewDesignation);
            var washer = Find(ContentCenterService.PlainWashers, selection.WasherFamily, selection.WasherDesignation);
            var nut = Find(ContentCenterService.HexNuts, selection.NutFamily, selection.NutDesignation);
            if (screw is null || washer is null || nut is null)
            {
                return null;
            }

            // Creating member files happens only after all three rows are found, so a missing part
            // leaves no stray files.
            var screwFile = _contentCenter.CreateMember(screw.Family, screw.Row);
            var washerFile = _contentCenter.CreateMember(washer.Family, washer.Row);
            var nutFile = _contentCenter.CreateMember(nut.Family, nut.Row);
            if (string.IsNullOrEmpty(screwFile) || string.IsNullOrEmpty(washerFile) || string.IsNullOrEmpty(nutFile))
            {
                return null;
            }

            return new BoltStack
            {
                ScrewFile = screwFile,
                WasherFile = washerFile,
                NutFile = nutFile,
                WasherCm = washer.Row.GetNumber("Height") / 10d,
                NutCm = nut.Row.GetNumber("Head Height") / 10d,
                Description = selection.ScrewFamily + " - " + selection.ScrewDesignation
            };
        }
        catch
        {
            // Any failure, including an exception thrown by CreateMember, turns into null so the
            // caller can fall back.
            return null;
        }
    }

    private FamilyRow? Find(string[] categoryPath, string familyName, string designation)
    {
        var family = _contentCenter.FindFamily(categoryPath, familyName);
        if (family is null)
        {
            return null;
        }

        // The column list includes Height and Head Height so that both washer and nut rows carry
        // their thickness.
        var row = _contentCenter.GetRows(family, "Nominal Diameter", "Nominal Length", "Height", "Head Height")
            .FirstOrDefault(candidate => string.Equals(candidate.Designation, designation, StringComparison.OrdinalIgnoreCase));
        return row is null ? null : new FamilyRow(family, row);
    }

    /// <summary>
    /// The screw, washer and nut set for a nominal diameter and grip, in millimetres.
    /// </summary>
    public BoltStack? ResolveStack(double boltDiameterMm, double gripMm)
    {
        var washer = FindRow(ContentCenterService.PlainWashers, WasherFamily, boltDiameterMm, "Nominal Diameter", "Height");
        var nut = FindRow(ContentCenterService.HexNuts, NutFamily, boltDiameterMm, "Nominal Diameter", "Head Height");
        if (washer is null || nut is null)
        {
            return null;
        }

        var washerHeightMm = washer.Row.GetNumber("Height");
        var nutHeightMm = nut.Row.GetNumber("Head Height");
        // Example for M20, with 4 mm washers, a 20 mm grip and an 18 mm nut: 8 + 20 + 18 + 6 = 52
        // mm minimum length.
        var neededMm = 2 * washerHeightMm + gripMm + nutHeightMm + boltDiameterMm * ThreadOvershootFactor;

        var screwFamily = _contentCenter.FindFamily(ContentCenterService.HexBolts, ScrewFamily);
        if (screwFamily is null)
        {
            return null;
        }

        var screw = _contentCenter.GetRows(screwFamily, "Nominal Diameter", "Nominal Length")
            .Where(row => Math.Abs(row.GetNumber("Nominal Diameter") - boltDiameterMm) < 0.01 && row.GetNumber("Nominal Length") >= neededMm)
            .OrderBy(row => row.GetNumber("Nominal Length"))
            .FirstOrDefault();
        if (screw is null)
        {
            return null;
        }

        var screwFile = _contentCenter.CreateMember(screwFamily, screw);
        var washerFile = _contentCenter.CreateMember(washer.Family, washer.Row);
        var nutFile = _contentCenter.CreateMember(nut.Family, nut.Row);
        if (string.IsNullOrEmpty(screwFile) || string.IsNullOrEmpty(washerFile) || string.IsNullOrEmpty(nutFile))
        {
            return null;
        }

        return new BoltStack
        {
            ScrewFile = screwFile,
            WasherFile = washerFile,
            NutFile = nutFile,
            WasherCm = washerHeightMm / 10d,
            NutCm = nutHeightMm / 10d,
            Description = $"{ScrewFamily} - M{boltDiameterMm:0} x {screw.GetNumber("Nominal Length"):0}"
        };
    }

    /// <summary>Places screw, washer, washer and nut in one hole.</summary>
    private static int PlaceStack(
        Inventor.AssemblyComponentDefinition owner,
        BoltStack stack,
        Inventor.Point origin,
        Inventor.Vector axis,
        Inventor.Vector sideA,
        Inventor.Vector sideB,
        double gripCm,
        Action<Inventor.ComponentOccurrence>? tagPart)
    {
        // The four occurrences are placed in order; an exception thrown partway leaves the earlier
        // parts in the assembly.
        var count = 0;
        // Screw and the washer under its head, one washer height before the hole origin.
        count += Place(owner, stack.ScrewFile, origin, axis, sideA, sideB, -stack.WasherCm, tagPart);
        count += Place(owner, stack.WasherFile, origin, axis, sideA, sideB, -stack.WasherCm, tagPart);
        // Washer on the nut side, then the nut.
        count += Place(owner, stack.WasherFile, origin, axis, sideA, sideB, gripCm, tagPart);
        // Example: grip 2 cm, washer 0.4 cm; the second washer starts at 2 cm and the nut at 2.4
        // cm.
        count += Place(owner, stack.NutFile, origin, axis, sideA, sideB, gripCm + stack.WasherCm, tagPart);
        return count;
    }

    private static int Place(
        Inventor.AssemblyComponentDefinition owner,
        string filePath,
        Inventor.Point holeOrigin,
        Inventor.Vector axis,
        Inventor.Vector sideA,
        Inventor.Vector sideB,
        double alongCm,
        Action<Inventor.ComponentOccurrence>? tagPart)
    {
        try
        {
            var matrix = AddInContext.App.TransientGeometry.CreateMatrix();
            var origin = AddInContext.App.TransientGeometry.CreatePoint(
                holeOrigin.X + axis.X * alongCm,
                holeOrigin.Y + axis.Y * alongCm,
                holeOrigin.Z + axis.Z * alongCm);
            // This orientation assumes axis, sideA and sideB are mutually perpendicular.
            matrix.SetCoordinateSystem(origin, axis, sideA, sideB);

            var occurrence = owner.Occurrences.Add(filePath, matrix);
            // Grounded so later constraints or drags cannot move the fasteners off their holes.
            occurrence.Grounded = true;
            tagPart?.Invoke(occurrence);
            return 1;
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("A bolt could not be placed: " + exception.Message);
        }
    }

    private FamilyRow? FindRow(string[] category, string familyName, double diameterMm, params string[] columns)
    {
        var family = _contentCenter.FindFamily(category, familyName);
        if (family is null)
        {
            return null;
        }

        var row = _contentCenter.GetRows(family, columns)
            .FirstOrDefault(candidate => Math.Abs(candidate.GetNumber("Nominal Diameter") - diameterMm) < 0.01);
        return row is null ? null : new FamilyRow(family, row);
    }

    /// <summary>Transient point <paramref name="a"/> along <paramref name="alongA"/> and <paramref name="b"/> along <paramref name="alongB"/> from <paramref name="origin"/>.</summary>
    private static Inventor.Point Offset(Inventor.Point origin, Inventor.Vector alongA, double a, Inventor.Vector alongB, double b)
    {
        var geometry = AddInContext.App.TransientGeometry;
        return geometry.CreatePoint(
            origin.X + alongA.X * a + alongB.X * b,
            origin.Y + alongA.Y * a + alongB.Y * b,
            origin.Z + alongA.Z * a + alongB.Z * b);
    }

    /// <summary>A content family with one of its rows.</summary>
    private sealed class FamilyRow
    {
        public FamilyRow(ContentFamilyRef family, ContentRowRef row)
        {
            Family = family;
            Row = row;
        }

        public ContentFamilyRef Family { get; }
        public ContentRowRef Row { get; }
    }
}

public sealed class BoltStack
{
    public string ScrewFile { get; set; } = string.Empty;
    public string WasherFile { get; set; } = string.Empty;
    public string NutFile { get; set; } = string.Empty;

    /// <summary>Washer height in centimetres.</summary>
    public double WasherCm { get; set; }

    /// <summary>Nut height in centimetres.</summary>
    public double NutCm { get; set; }

    public string Description { get; set; } = string.Empty;
}
