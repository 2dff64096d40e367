using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// How much of a cope was actually needed, on each side, measured off where the beam and its
/// reference really overlap.
/// </summary>
public sealed class CopeFit
{
    /// <summary>
    /// True when the overlap asks for a cope on either side or a trim of the beam's end.
    /// </summary>
    public bool Found { get; init; }

    /// <summary>Nearest the member's start. False = nearest its end.</summary>
    public bool FromStart { get; init; }

    /// <summary>
    /// The cope from the top of the section, or null when none is needed there.
    /// </summary>
    public CopeSide? Top { get; init; }

    /// <summary>The cope from the bottom of the section, or null when none is needed there.</summary>
    public CopeSide? Bottom { get; init; }

    /// <summary>How far the beam's end is trimmed back, in cm.</summary>
    public double TrimCm { get; init; }

    public double TrimMm => TrimCm * 10d;

    /// <summary>Total interference volume reported, in mm³.</summary>
    public double SharedVolumeMm3 { get; init; }

    public bool BothSides => Top is not null && Bottom is not null;

    /// <summary>
    /// The top cope is the one to use when there is no bottom one, or when it is at least as deep.
    /// </summary>
    public bool TopIsTheOne => Bottom is null || Top is not null && Top.HeightMm >= Bottom.HeightMm;

    /// <summary>The one cope worth recording.</summary>
    public CopeSide? OneSide => TopIsTheOne ? Top : Bottom;
}

public static class CopeFitService
{
    private const double ToleranceCm = 0.01;

    public static CopeFit Measure(ComponentOccurrence beamOccurrence, ComponentOccurrence referenceOccurrence, PlacedBeam beam)
    {
        var notMeasured = new CopeFit { Found = false, FromStart = true };

        if (beamOccurrence is null || referenceOccurrence is null || beam is null)
        {
            return notMeasured;
        }

        InterferenceResults? interferences = Analyse(beamOccurrence, referenceOccurrence);
        if (interferences is null || interferences.Count == 0)
        {
            return notMeasured;
        }

        TransientBRep brep = AddInContext.App.TransientBRep;
        Matrix fromModel = IntoBeamFrame(beam);
        double sharedVolumeCm3 = 0d;
        var shared = new List<SurfaceBody>();

        for (int index = 1; index <= interferences.Count; index++)
        {
            InterferenceResult interference = interferences[index];

            try
            {
                sharedVolumeCm3 += interference.Volume;
            }
            catch
            {
                // not every result reports a volume
            }

            SurfaceBody? body;
            try
            {
                body = interference.InterferenceBody;
            }
            catch
            {
                continue;
            }

            if (body is null) continue;

            // Copied before being moved into the beam's frame.
            try
            {
                SurfaceBody tool = brep.Copy(body);
                brep.Transform(tool, fromModel);
                shared.Add(tool);
            }
            catch
            {
                continue;
            }
        }

        if (shared.Count == 0)
        {
            return new CopeFit { Found = false, FromStart = true, SharedVolumeMm3 = sharedVolumeCm3 * 1000d };
        }

        double half = beam.SectionHeightCm / 2d;
        Reach shape = Extent(shared);

        // Which end the overlap sits nearer: that is the end the cope belongs at.
        bool fromStart = (shape.AlongLow + shape.AlongHigh) / 2d < beam.LengthCm / 2d;

        // Wider than anything the bodies could span, on any axis.
        double extra = Math.Max(beam.LengthCm, Math.Max(beam.SectionHeightCm, beam.SectionWidthCm)) * 4d;

        double ownEnd = Trim(brep, shared, beam, fromStart, half, extra);
        // The cope is measured only on material past the trim. Without a trim the whole overlap is
        // used.
        List<SurfaceBody> beyond = ownEnd > ToleranceCm
            ? Beyond(brep, shared, beam, fromStart, ownEnd, extra)
            : shared;

        // The overlap above and below the middle of the section.
        Reach above = Extent(Half(brep, beyond, 0d, extra, extra));
        Reach below = Extent(Half(brep, beyond, -extra, 0d, extra));

        // Cope depth runs from the flange face to the overlap: half - lowest Y above the middle,
        // or half + highest Y below it. Its length along the beam excludes what the trim already
        // removes.
        CopeSide? top = above.Any ? Side(half - above.HeightLow, Back(above, beam, fromStart) - ownEnd) : null;
        CopeSide? bottom = below.Any ? Side(half + below.HeightHigh, Back(below, beam, fromStart) - ownEnd) : null;

        return new CopeFit
        {
            Found = top is not null || bottom is not null || ownEnd > ToleranceCm,
            FromStart = fromStart,
            Top = top,
            Bottom = bottom,
            TrimCm = ownEnd,
            SharedVolumeMm3 = sharedVolumeCm3 * 1000d
        };
    }

    /// <summary>
    /// How far back from the beam's end the shared material reaches at the middle of the section;
    /// nothing when that material starts away from the end.
    /// </summary>
    private static double Trim(TransientBRep brep, IReadOnlyList<SurfaceBody> shared, PlacedBeam beam, bool fromStart, double halfHeightCm, double span)
    {
        // A thin slab around the section's mid-height, at least 0.2 mm thick, scaled by 1% of the
        // half height.
        double contact = Math.Max(0.02, halfHeightCm * ToleranceCm);
        Reach touching = Extent(Half(brep, shared, -contact, contact, span));

        if (!touching.Any)
        {
            return 0d;
        }

        double at = fromStart ? touching.AlongLow : beam.LengthCm - touching.AlongHigh;
        double back = fromStart ? touching.AlongHigh : beam.LengthCm - touching.AlongLow;

        // Overlap starting more than 1 mm away from the end lies along the span, not at the end,
        // so there is no trim.
        if (at > 0.1)
        {
            return 0d;
        }

        return back < 0d ? 0d : back;
    }

    /// <summary>
    /// The part of each body that lies past the trimmed end of the beam, in the beam's own frame.
    /// A body that cannot be cut is left out.
    /// </summary>
    private static List<SurfaceBody> Beyond(TransientBRep brep, IReadOnlyList<SurfaceBody> shared, PlacedBeam beam, bool fromStart, double trimCm, double span)
    {
        TransientGeometry geom = AddInContext.App.TransientGeometry;
        var beyond = new List<SurfaceBody>();
        // Keeps Z beyond the trim: from trim onwards at the start end, or up to length - trim at
        // the far end.
        double cutsFrom = fromStart ? trimCm : -span;
        double cutsTo = fromStart ? span : beam.LengthCm - trimCm;

        foreach (SurfaceBody body in shared)
        {
            try
            {
                Box kept = geom.CreateBox();
                kept.Extend(geom.CreatePoint(-span, -span, cutsFrom));
                kept.Extend(geom.CreatePoint(span, span, cutsTo));
                SurfaceBody cut = brep.Copy(body);
                brep.DoBoolean(cut, brep.CreateSolidBlock(kept), BooleanTypeEnum.kBooleanTypeIntersect);
                if (cut is not null && Volume(cut) > 0.0001) beyond.Add(cut);
            }
            catch
            {
                // a body that will not cut is left out
            }
        }

        return beyond;
    }

    /// <summary>World to beam coordinates: X across, Y up, Z along.</summary>
    private static Matrix IntoBeamFrame(PlacedBeam beam)
    {
        TransientGeometry geom = AddInContext.App.TransientGeometry;
        Matrix beamBack = geom.CreateMatrix();
        beamBack.SetCoordinateSystem(
            geom.CreatePoint(beam.MaterialStart.X, beam.MaterialStart.Y, beam.MaterialStart.Z),
            geom.CreateVector(beam.Width.X, beam.Width.Y, beam.Width.Z),
            geom.CreateVector(beam.Height.X, beam.Height.Y, beam.Height.Z),
            geom.CreateVector(beam.Along.X, beam.Along.Y, beam.Along.Z));
        // The matrix is built as beam-to-world, so it is inverted to bring world bodies into the
        // beam's frame.
        beamBack.Invert();
        return beamBack;
    }

    /// <summary>
    /// Whatever of the bodies sits between two heights in the beam's frame. A body with nothing
    /// between them is left out.
    /// </summary>
    private static List<SurfaceBody> Half(TransientBRep brep, IReadOnlyList<SurfaceBody> shared, double heightLow, double heightHigh, double span)
    {
        TransientGeometry geom = AddInContext.App.TransientGeometry;
        var halves = new List<SurfaceBody>();

        foreach (SurfaceBody body in shared)
        {
            try
            {
                Box half = geom.CreateBox();
                half.Extend(geom.CreatePoint(-span, heightLow, -span));
                half.Extend(geom.CreatePoint(span, heightHigh, span));
                SurfaceBody cut = brep.Copy(body);
                brep.DoBoolean(cut, brep.CreateSolidBlock(half), BooleanTypeEnum.kBooleanTypeIntersect);
                if (cut is not null && Volume(cut) > 0.0001) halves.Add(cut);
            }
            catch
            {
                // a body that will not cut is left out, not guessed at
            }
        }

        return halves;
    }

    private static double Volume(SurfaceBody body)
    {
        try
        {
            // The volume is computed at a 0.01 cm tolerance. A body that fails to report one
            // counts as empty and is dropped.
            return body.get_Volume(ToleranceCm);
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// The overall extent of the bodies in height and along the beam, from their precise range boxes.
    /// </summary>
    private static Reach Extent(IReadOnlyList<SurfaceBody> bodies)
    {
        double heightLow = double.MaxValue;
        double heightHigh = double.MinValue;
        double alongLow = double.MaxValue;
        double alongHigh = double.MinValue;
        bool any = false;

        foreach (SurfaceBody body in bodies)
        {
            Box? box;
            try
            {
                box = body.PreciseRangeBox;
            }
            catch
            {
                continue;
            }

            if (box is null) continue;

            heightLow = Math.Min(heightLow, box.MinPoint.Y);
            heightHigh = Math.Max(heightHigh, box.MaxPoint.Y);
            alongLow = Math.Min(alongLow, box.MinPoint.Z);
            alongHigh = Math.Max(alongHigh, box.MaxPoint.Z);
            any = true;
        }

        // The default Reach has Any false, because the true initialiser only runs through the
        // constructor.
        return any
            ? new Reach(heightLow, heightHigh, alongLow, alongHigh)
            : default;
    }

    private static double Back(Reach reach, PlacedBeam beam, bool fromStart)
    {
        double back = fromStart ? reach.AlongHigh : beam.LengthCm - reach.AlongLow;
        return back < 0d ? 0d : back;
    }

    private static CopeSide? Side(double depthCm, double backCm)
    {
        if (depthCm <= ToleranceCm || backCm <= ToleranceCm)
        {
            return null;
        }

        // Rounded up to a tenth of a millimetre.
        return new CopeSide
        {
            HeightMm = Math.Ceiling(depthCm * 100d) / 10d,
            WidthMm = Math.Ceiling(backCm * 100d) / 10d
        };
    }

    /// <summary>
    /// Interference between the two occurrences, tried in the active assembly first and then in the
    /// one that owns the beam.
    /// </summary>
    private static InterferenceResults? Analyse(ComponentOccurrence beamOccurrence, ComponentOccurrence referenceOccurrence)
    {
        foreach (AssemblyComponentDefinition definition in Candidates(beamOccurrence))
        {
            try
            {
                TransientObjects objects = AddInContext.App.TransientObjects;

                ObjectCollection beam = objects.CreateObjectCollection();
                beam.Add(beamOccurrence);

                ObjectCollection reference = objects.CreateObjectCollection();
                reference.Add(referenceOccurrence);

                InterferenceResults? result = definition.AnalyzeInterference(beam, reference);
                if (result is not null && result.Count > 0)
                {
                    return result;
                }
            }
            catch
            {
                // try the next assembly
            }
        }

        return null;
    }

    private static IEnumerable<AssemblyComponentDefinition> Candidates(ComponentOccurrence occurrence)
    {
        AssemblyComponentDefinition? active = null;
        AssemblyComponentDefinition? owner = null;

        try
        {
            if (AddInContext.App.ActiveDocument is AssemblyDocument assembly)
            {
                active = assembly.ComponentDefinition;
            }
        }
        catch
        {
        }

        try
        {
            owner = OccurrenceScope.Owner(occurrence);
        }
        catch
        {
        }

        if (active is not null) yield return active;
        // The owning assembly is tried only when it differs from the active one, so the same
        // analysis is not run twice.
        if (owner is not null && owner != active) yield return owner;
    }

    /// <summary>
    /// The extent of some bodies in the beam's frame; the default value when there were none.
    /// </summary>
    private readonly struct Reach(double heightLow, double heightHigh, double alongLow, double alongHigh)
    {
        /// <summary>
        /// Any is true for every constructed value and false only for default, which marks an empty
        /// result.
        /// </summary>
        public bool Any { get; } = true;
        public double HeightLow { get; } = heightLow;
        public double HeightHigh { get; } = heightHigh;
        public double AlongLow { get; } = alongLow;
        public double AlongHigh { get; } = alongHigh;
    }
}
