using GalnoNia.Core;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Cuts a plate's bolt holes into the frame member the plate sits on.
///
/// The hole centres of the plate placement are mapped into the member's own coordinate system and drilled with a
/// single through-all cut extrusion carrying every hole.
/// </summary>
public sealed class HolePropagationService
{
    /// <summary>
    /// 5 cm back from the plate frame, so the through-all cut starts outside the member's material.
    /// </summary>
    private const double ClearanceCm = 5.0;

    /// <summary>
    /// Drills the plate's holes into the member its face lies on, where there is one.
    /// </summary>
    /// <returns>The number of holes cut; 0 when the plate has nothing to propagate into.</returns>
    public int Propagate(Inventor.Face face, EndplatePlacement? placement, double holeDiameterMm)
    {
        if (face is null || placement is null || placement.HoleCentres.Count == 0 || holeDiameterMm <= 0)
        {
            return 0;
        }

        // A face picked in an assembly arrives as a proxy. A plain face with no containing
        // occurrence is not drilled.
        var occurrence = (face as Inventor.FaceProxy)?.ContainingOccurrence
            ?? (face.SurfaceBody as Inventor.SurfaceBodyProxy)?.ContainingOccurrence;
        if (occurrence is null)
        {
            return 0;
        }

        // The occurrence may be the member itself or a part of a weldment that wraps one.
        var member = FrameStructureService.IsMember(occurrence) ? occurrence : WeldmentService.TryGetMember(occurrence);
        if (member is null || OccurrenceScope.Native(member)?.Definition is not Inventor.PartComponentDefinition definition)
        {
            return 0;
        }

        // The member itself is passed, not its native occurrence: seen through its weldment, its
        // transformation reaches the top assembly, where the plate's frame is.
        return Cut(definition, member, placement, holeDiameterMm);
    }

    /// <summary>
    /// Cuts a pattern of parallel clearance holes into a member, given the pattern's frame (with <c>Z</c> along the
    /// drill direction) expressed in the member definition's own space, and the hole centres on that frame's
    /// <c>X</c>/<c>Y</c> axes.
    /// </summary>
    public int Drill(Inventor.PartComponentDefinition? definition, Inventor.Matrix? frameInPartSpace, IReadOnlyList<Inventor.Point2d>? centres, double holeDiameterMm)
    {
        if (definition is null || frameInPartSpace is null || centres is null || centres.Count == 0 || holeDiameterMm <= 0)
        {
            return 0;
        }

        var geometry = AddInContext.App.TransientGeometry;
        frameInPartSpace.GetCoordinateSystem(out var origin, out var x, out var y, out var z);
        return DrillLocal(
            definition,
            geometry.CreatePoint(origin.X, origin.Y, origin.Z),
            geometry.CreateVector(x.X, x.Y, x.Z),
            geometry.CreateVector(y.X, y.Y, y.Z),
            geometry.CreateVector(z.X, z.Y, z.Z),
            centres,
            holeDiameterMm);
    }

    /// <summary>
    /// Maps the plate's frame into the member's space and cuts the plate's holes through the member.
    /// </summary>
    private static int Cut(Inventor.PartComponentDefinition definition, Inventor.ComponentOccurrence member, EndplatePlacement placement, double holeDiameterMm)
    {
        var geometry = AddInContext.App.TransientGeometry;
        // Only the primary plate frame is used; on a double plate the holes line up through both
        // plates, so the primary frame is enough.
        placement.PrimaryTransform.GetCoordinateSystem(out var plateOrigin, out var plateX, out var plateY, out var plateZ);

        // Inverting maps assembly coordinates into the member part's own space, where the sketch
        // must live.
        var inverse = member.Transformation;
        inverse.Invert();

        var origin = geometry.CreatePoint(plateOrigin.X, plateOrigin.Y, plateOrigin.Z);
        origin.TransformBy(inverse);

        var axisX = geometry.CreateVector(plateX.X, plateX.Y, plateX.Z);
        var axisY = geometry.CreateVector(plateY.X, plateY.Y, plateY.Z);
        var axisZ = geometry.CreateVector(plateZ.X, plateZ.Y, plateZ.Z);
        axisX.TransformBy(inverse);
        axisY.TransformBy(inverse);
        axisZ.TransformBy(inverse);

        return DrillLocal(definition, origin, axisX, axisY, axisZ, placement.HoleCentres, holeDiameterMm);
    }

    /// <summary>A single through-all extrusion carrying every circle, on one work plane.</summary>
    private static int DrillLocal(
        Inventor.PartComponentDefinition definition,
        Inventor.Point localOrigin,
        Inventor.Vector localX,
        Inventor.Vector localY,
        Inventor.Vector localZ,
        IReadOnlyList<Inventor.Point2d> centres,
        double holeDiameterMm)
    {
        var geometry = AddInContext.App.TransientGeometry;

        // The sketch plane is pulled back against the drill direction so the cut starts outside the material.
        var planeOrigin = geometry.CreatePoint(
            localOrigin.X - localZ.X * ClearanceCm,
            localOrigin.Y - localZ.Y * ClearanceCm,
            localOrigin.Z - localZ.Z * ClearanceCm);

        Inventor.WorkPlane? workPlane = null;
        Inventor.PlanarSketch? sketch = null;
        try
        {
            // The work plane is fixed rather than associative, so it does not follow later edits
            // to the member.
            workPlane = definition.WorkPlanes.AddFixed(planeOrigin, localX.AsUnitVector(), localY.AsUnitVector(), true);
            workPlane.Visible = false;
            sketch = definition.Sketches.Add(workPlane, false);

            // Example: a 22 mm hole gives a radius of 1.1 cm.
            var radius = holeDiameterMm / 20d; // diameter in mm to radius in cm
            var drilled = 0;
            foreach (var center in centres)
            {
                var world = geometry.CreatePoint(
                    planeOrigin.X + localX.X * center.X + localY.X * center.Y,
                    planeOrigin.Y + localX.Y * center.X + localY.Y * center.Y,
                    planeOrigin.Z + localX.Z * center.X + localY.Z * center.Y);
                // Centres are offset within the plane only, so the pull-back along Z carries over
                // unchanged.
                sketch.SketchCircles.AddByCenterRadius(sketch.ModelToSketchSpace(world), radius);
                drilled++;
            }

            if (drilled == 0)
            {
                return 0;
            }

            var extrudes = definition.Features.ExtrudeFeatures;
            var extrudeDef = extrudes.CreateExtrudeDefinition(
                sketch.Profiles.AddForSolid(),
                Inventor.PartFeatureOperationEnum.kCutOperation);
            // The positive direction runs along localZ, because the plane's normal follows X × Y.
            extrudeDef.SetThroughAllExtent(Inventor.PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
            extrudes.Add(extrudeDef);
            return drilled;
        }
        catch
        {
            // Any failure reports 0 holes, and the sketch and work plane made for them are removed.
            try { sketch?.Delete(); workPlane?.Delete(); } catch { }
            return 0;
        }
    }
}
