using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Pure placement geometry for baseplates. Computes where a plate sits from the member's material end and the face
/// it stands on, with no knowledge of how holes are written or how the part definition is built.
/// </summary>
public static class BaseplateGeometry
{
    /// <summary>
    /// The global Z axis is treated as vertical when choosing the lower end, as Create Beam
    /// sets a section's height along it.
    /// </summary>
    public static readonly V3 GlobalUp = new(0, 0, 1);

    /// <summary>
    /// Where the baseplate sits at the lower material end of the member, aligned with the face it stands on, with
    /// the typed gap, offset, rotation and manual angle applied.
    /// </summary>
    public static EndplatePlacement Compute(PlacedBeam beam, Inventor.Face? face, BaseplateOptions options)
    {
        if (beam is null)
        {
            throw new ArgumentNullException(nameof(beam));
        }

        if (options?.Plate is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        var plate = options.Plate;
        var thicknessCm = plate.ThicknessMm / 10d;
        if (thicknessCm <= 0)
        {
            throw new InvalidOperationException("The plate thickness must be greater than zero.");
        }

        // The lower end is whichever material end sits lower along the global up vector.
        var startHeight = V3.Dot(beam.MaterialStart, GlobalUp);
        var endHeight = V3.Dot(beam.MaterialEnd, GlobalUp);
        // Horizontal members are accepted only with an explicit end switch; that switch then picks
        // the end end.
        if (Math.Abs(startHeight - endHeight) < 1e-6 && !options.SwitchBeamEnd)
        {
            throw new InvalidOperationException("This member is horizontal, so it has no lower end. Use \"Switch beam end\" to choose which end the plate belongs on.");
        }

        // On equal heights the start is chosen, and the switch then moves the plate to the end.
        var atStart = startHeight <= endHeight;

        // The switch moves the plate to the other end.
        if (options.SwitchBeamEnd)
        {
            atStart = !atStart;
        }

        var end = atStart ? beam.MaterialStart : beam.MaterialEnd;
        // Plate Z points back into the member, so the gap and offset move the plate outward along
        // the opposite direction.
        var outward = atStart ? -beam.Along : beam.Along;   // plate face direction, pointing away from the member
        var inward = -outward;                              // the direction the member runs

        var width = beam.Width.Normalized();                // in the plate (its width axis)
        var height = V3.Cross(inward, width).Normalized(); // up the side of the plate

        // First: the plate width rotation.
        if (Math.Abs(plate.RotationDeg) > 1e-6)
        {
            var r = plate.RotationDeg * Math.PI / 180d;
            // Rotation is about the member axis, before the angle or face alignment.
            width = V3.Rotate(width, inward, r).Normalized();
            height = V3.Rotate(height, inward, r).Normalized();
        }

        // Then: the manual angle turns the plate about its width axis; an angle of zero keeps it
        // square to the member, whatever face is picked.
        if (options.UseManualAngle)
        {
            var a = options.ManualAngleDeg * Math.PI / 180d;
            inward = V3.Rotate(inward, width, a).Normalized();
            height = V3.Cross(inward, width).Normalized();
        }
        else if (face?.Geometry is Inventor.Plane supporting && supporting.Normal is not null)
        {
            // Otherwise follow the supporting face: its normal becomes the inward axis.
            var normal = V3.From(supporting.Normal).Normalized();
            // The normal's sign is flipped if needed so that inward still points into the member.
            inward = V3.Dot(normal, inward) < 0 ? -normal : normal;
            width = V3.ProjectOntoPlane(width, inward).Normalized();
            // A width lying along the face normal projects to zero, so any perpendicular is used
            // instead.
            if (width.Length < 1e-6)
            {
                width = V3.AnyPerpendicular(inward);
            }

            height = V3.Cross(inward, width).Normalized();
        }

        // Offset along the member, then the gap.
        var offsetCm = options.OffsetMm / 10d;
        if (options.SwitchOffsetDirection)
        {
            offsetCm = -offsetCm;
        }

        var gapCm = plate.GapMm / 10d;
        // The offset extends the member, and a negative offset shortens it; the gap is added
        // beyond that, and the thickness, so the plate extruded back along Z lies outside the member.
        var planeOrigin = end + outward * (offsetCm + gapCm + thicknessCm);

        var placement = new EndplatePlacement
        {
            ThicknessCm = thicknessCm,
            GapCm = gapCm,
            ShortenAtStart = atStart,
            MinXCm = -(beam.SectionWidthCm / 2d + plate.LeftDistanceMm / 10d),
            MaxXCm = beam.SectionWidthCm / 2d + plate.RightDistanceMm / 10d,
            MinYCm = -(beam.SectionHeightCm / 2d + plate.LowerDistanceMm / 10d),
            MaxYCm = beam.SectionHeightCm / 2d + plate.UpperDistanceMm / 10d,
            HoleRadiusCm = plate.HoleDiameterMm / 20d,
            PrimaryTransform = BuildTransform(planeOrigin, width, height, inward)
        };

        if (plate.DoublePlate)
        {
            // The second plate sits one thickness further outward.
            placement.SecondaryTransform = BuildTransform(planeOrigin + outward * thicknessCm, width, height, inward);
        }

        EndplateGeometry.FillHoles(placement, plate);
        // The gap is not added to the member length, so it stays empty between member and plate.
        placement.NewBeamLengthCm = beam.LengthCm + offsetCm;
        // At 0.1 cm or less nothing of the member would remain.
        if (placement.NewBeamLengthCm <= 0.1)
        {
            throw new InvalidOperationException("That offset would consume the whole column. Use a smaller value.");
        }

        return placement;
    }

    private static Inventor.Matrix BuildTransform(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis)
    {
        var geometry = GalnoNia.Core.AddInContext.App.TransientGeometry;
        var matrix = geometry.CreateMatrix();
        matrix.SetCoordinateSystem(
            geometry.CreatePoint(origin.X, origin.Y, origin.Z),
            geometry.CreateVector(xAxis.X, xAxis.Y, xAxis.Z),
            geometry.CreateVector(yAxis.X, yAxis.Y, yAxis.Z),
            geometry.CreateVector(zAxis.X, zAxis.Y, zAxis.Z));
        return matrix;
    }
}
