using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Static helpers that trim a beam by editing the extrusion in its own part and then moving its
/// occurrence in the assembly. Lengths here are in centimetres; the frame record is written in
/// millimetres.
/// </summary>
public static class MemberLengthService
{
    /// <summary>
    /// Smallest change, in centimetres, that FitToPlane acts on; it is also the smallest
    /// beam-to-normal cosine accepted before the beam counts as parallel to the plane.
    /// </summary>
    private const double MinimumLean = 0.01;

    /// <summary>
    /// Lengthens or shortens a beam by resizing its own extrusion. When the
    /// start end is the one that moves, the occurrence is shifted along the
    /// beam so the far end stays where it was, and the part's work planes are
    /// shifted back so what the beam already has stays where it was too.
    /// </summary>
    public static void SetLength(PlacedBeam beam, double newLengthCm, bool atStart)
    {
        if (beam == null) throw new ArgumentNullException(nameof(beam));
        var previous = beam.LengthCm;
        // A change under a millionth of a centimetre returns early, so the part is not rebuilt and
        // saved for nothing.
        if (Math.Abs(newLengthCm - previous) < 0.000001) return;

        var partDocument = beam.TryGetPartDocument();
        if (partDocument == null)
            throw new InvalidOperationException("The beam part could not be opened to trim it.");

        var extrude = FindLengthExtrude(partDocument);
        if (extrude == null)
            throw new InvalidOperationException("The beam part has no extrusion to trim.");

        // The extrusion grows from its sketch in the positive direction, so editing it alone
        // always moves the far end. Moving the start end therefore also needs the shifts below.
        extrude.SetDistanceExtent(newLengthCm, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
        if (atStart)
            ShiftWorkPlanes(partDocument, newLengthCm - previous);
        // The part is rebuilt before the occurrence is moved, so the assembly sees the new length
        // when it updates.
        partDocument.Update2(true);
        TrySave(partDocument);

        if (atStart)
            ShiftOccurrence(beam.Occurrence, beam.Along, previous - newLengthCm);

        // The frame record keeps millimetres, so 25 cm is stored as 250.
        FrameStructureService.SetMemberLengthMm(beam.Occurrence, newLengthCm * 10.0);
    }

    /// <summary>
    /// Lengthens or shortens the beam so its end nearer the plane finishes at
    /// the given gap from it. Returns how far that end moved along the beam,
    /// or zero when nothing was changed. <paramref name="fromStart"/> lets the end grow out to the
    /// plane (lengthening), <paramref name="trim"/> lets it be cut back (shortening).
    /// </summary>
    public static double FitToPlane(PlacedBeam beam, Plane plane, double offsetCm,
        bool fromStart, bool trim = true)
    {
        if (beam == null) throw new ArgumentNullException(nameof(beam));
        if (plane == null) throw new ArgumentNullException(nameof(plane));

        var origin = V3.From(plane.RootPoint);
        var normal = V3.From(plane.Normal).Normalized();

        // Signed distances of both ends from the plane along its normal. The end with the smaller
        // value is the one treated as nearer.
        var startOffset = V3.Dot(beam.MaterialStart - origin, normal);
        var endOffset = V3.Dot(beam.MaterialEnd - origin, normal);
        var atStart = startOffset < endOffset;
        var nearerOffset = atStart ? startOffset : endOffset;

        // A positive value means the end has to retreat from the plane, which shortens the beam; a
        // negative value lengthens it. For example, a gap of 1 with the end at 4 gives -3, which
        // lengthens.
        var adjustCm = offsetCm - nearerOffset;
        if (Math.Abs(adjustCm) < MinimumLean) return 0;
        if (adjustCm < 0 && !fromStart) return 0;
        if (adjustCm > 0 && !trim) return 0;

        // How far along the beam corresponds to a movement straight towards
        // the face.
        var moveAlong = Math.Abs(V3.Dot(beam.Along, normal));
        if (moveAlong < MinimumLean)
            throw new InvalidOperationException(
                "This beam runs parallel to that face, so changing its length would never bring it to the face.");

        // This converts a distance along the normal into a distance along the beam. A beam at 60
        // degrees to the normal has a cosine of 0.5, so 3 cm towards the face is 6 cm of length.
        var movementCm = adjustCm / moveAlong;
        var newLengthCm = beam.LengthCm - movementCm;
        if (newLengthCm <= 0.1)
            throw new InvalidOperationException(
                "Cutting the beam back to that face would leave nothing of it. Reduce the gap.");

        SetLength(beam, newLengthCm, atStart);
        // A positive return value means the beam grew.
        return -movementCm;
    }

    private static ExtrudeFeature FindLengthExtrude(PartDocument partDocument)
    {
        try
        {
            var extrudes = partDocument.ComponentDefinition.Features.ExtrudeFeatures;
            // Inventor collections are indexed from 1, and the first extrusion is taken to be the
            // one that sets the length.
            return extrudes.Count > 0 ? extrudes[1] : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Moves every work plane of the part but the three origin planes, which Inventor lists
    /// first, along the part's Z axis, the beam's length. The sketches, cuts, splits and holes
    /// on them move with them, so they stay put in the assembly when the occurrence is shifted
    /// the other way.
    /// </summary>
    private static void ShiftWorkPlanes(PartDocument partDocument, double distanceCm)
    {
        var planes = partDocument.ComponentDefinition.WorkPlanes;
        for (var i = 4; i <= planes.Count; i++)
        {
            planes[i].GetPosition(out var origin, out var xAxis, out var yAxis);
            var moved = AddInContext.App.TransientGeometry.CreatePoint(origin.X, origin.Y, origin.Z + distanceCm);
            planes[i].SetFixed(moved, xAxis, yAxis);
        }
    }

    /// <summary>
    /// Moves an occurrence along a direction in the assembly, restoring its
    /// grounded state afterwards.
    /// </summary>
    private static void ShiftOccurrence(ComponentOccurrence occurrence, V3 direction, double distanceCm)
    {
        if (Math.Abs(distanceCm) < 1e-9) return;

        var wasGrounded = occurrence.Grounded;
        // A grounded occurrence cannot be moved, so it is freed here. The finally block restores
        // its state even when the move throws.
        occurrence.Grounded = false;
        try
        {
            var transformation = occurrence.Transformation;
            var translation = transformation.Translation;
            var moved = direction * distanceCm;
            translation.X += moved.X;
            translation.Y += moved.Y;
            translation.Z += moved.Z;
            transformation.SetTranslation(translation, false);
            // The matrix is changed on a local copy, so it only takes effect once it is assigned
            // back to the occurrence.
            occurrence.Transformation = transformation;
        }
        finally
        {
            occurrence.Grounded = wasGrounded;
        }
    }

    private static void TrySave(PartDocument document)
    {
        // Failures are ignored, so the change stays in memory even when the part cannot be saved.
        try { document.Save2(true); }
        catch { }
    }
}
