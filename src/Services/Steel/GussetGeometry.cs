using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel;

/// <summary>
/// Works out where the plate goes and what shape it is, from the two faces and the bolt settings.
/// Nothing in here touches the document.
/// </summary>
public static class GussetGeometry
{
    private const double MinimumCrossLength = 0.05;

    public static EndplatePlacement Compute(Face sourceFace, Face targetFace, GussetOptions options, PlacedBeam? sourceMember = null)
    {
        if (sourceFace is null || targetFace is null) throw new ArgumentNullException(nameof(sourceFace));
        if (options is null) throw new ArgumentNullException(nameof(options));

        if (!FaceGeometry.TryOutward(sourceFace, out V3 sourceOutward, out V3 sourceRoot))
            throw new InvalidOperationException("The source face must be flat.");

        if (!FaceGeometry.TryOutward(targetFace, out V3 targetOutward, out V3 targetRoot))
            throw new InvalidOperationException("The target face must be flat.");

        // Options are in mm and the Inventor API works in cm, so every mm setting is divided by 10
        // (and a diameter by 20 to give a radius in cm).
        double thickness = options.ThicknessMm / 10d;
        if (thickness <= 0d)
            throw new InvalidOperationException("The plate thickness must be greater than zero.");

        // The joint line is both faces crossed.
        V3 weldDirection = V3.Cross(sourceOutward, targetOutward);
        // The cross of two unit normals has length sin(angle). Below 0.05, roughly under 3
        // degrees, the faces are treated as parallel.
        if (weldDirection.Length < MinimumCrossLength)
            throw new InvalidOperationException(
                "These two faces are parallel, so they never meet. Pick a source face and a target face that form a corner.");
        weldDirection = weldDirection.Normalized();

        // The plate pushes out of the source member, directed at the target face.
        V3 outDirection = V3.Cross(weldDirection, sourceOutward).Normalized();
        // Flipping the outward direction alone would mirror the frame. Flipping the weld direction
        // with it keeps weld × source normal pointing the same way as out.
        if (V3.Dot(outDirection, targetOutward) < 0d)
        {
            outDirection = -outDirection;
            weldDirection = -weldDirection;
        }

        // A point on both planes: from the member's axis where there is one, else the centre of the
        // source face.
        V3 weldPoint = JointAnchor(
            sourceFace,
            sourceRoot,
            sourceOutward,
            targetRoot,
            targetOutward,
            sourceMember);
        // Distance from the weld point back along the outward direction to the target plane. The
        // divisor is non-zero, because outDirection was flipped to lie with targetOutward and the
        // faces are not parallel.
        double outHeight = V3.Dot(targetRoot - weldPoint, targetOutward) / V3.Dot(-outDirection, targetOutward);
        V3 faceWeld = weldPoint + -outDirection * outHeight;

        // Along the plates: across the member so the bolt lines are square with the weld. Across the
        // weld: along the member. With no member this falls back to the two faces' own lines.
        V3 alongPlate = outDirection;
        V3 acrossPlate = weldDirection;
        bool orthogonalMember = false;
        if (sourceMember is not null)
        {
            // The member axis with its component along the source normal taken out. Length over
            // 0.2 means the axis lies mostly in the face, so it can serve as the plate's long
            // direction.
            V3 across = sourceMember.Along - sourceOutward * V3.Dot(sourceMember.Along, sourceOutward);
            if (across.Length > 0.2)
            {
                across = across.Normalized();
                if (V3.Dot(across, outDirection) < 0d) across = -across;
                V3 side = V3.Cross(sourceOutward, across).Normalized();
                if (side.Length > 0.5)
                {
                    alongPlate = across;
                    acrossPlate = side;
                    orthogonalMember = true;
                }
            }
        }

        // The member's own faces give the width across the plate; failing that its section, and
        // failing that the row pattern.
        (double acrossMin, double acrossMax)? memberEdges = MemberEdgesAcross(sourceFace, acrossPlate, faceWeld);
        double flushLow;
        double flushHigh;
        double minYCm;
        double maxYCm;
        if (memberEdges is { } widths)
        {
            flushLow = widths.acrossMin;
            flushHigh = widths.acrossMax;
            minYCm = flushLow - options.OffsetBottomMm / 10d;
            maxYCm = flushHigh + options.OffsetTopMm / 10d;
        }
        else
        {
            double? sectionHalf = orthogonalMember
                ? HalfSectionAlong(sourceMember!, acrossPlate)
                : HalfFootprintAlongWeld(sourceMember, weldDirection, sourceOutward);
            double half = sectionHalf ?? HalfFromRowPattern(options);
            flushLow = -half;
            flushHigh = half;
            minYCm = flushLow - options.OffsetBottomMm / 10d;
            maxYCm = flushHigh + options.OffsetTopMm / 10d;
        }

        int columnCount = Math.Max(1, options.ColumnCount);
        // Plate length past the weld: cut-edge distance, plus the column pitch times (columns -
        // 1), plus the plate-edge distance. For example 40 + 2×70 + 40 mm gives 22 cm.
        double lengthCm = options.ColumnToBeamCutEdgeMm / 10d
            + (columnCount - 1) * (options.ColumnDistanceMm / 10d)
            + options.ColumnToPlateEdgeMm / 10d;
        if (lengthCm <= 0.1)
            throw new InvalidOperationException("The column distances leave the plate with no length. Increase them.");

        double cosAngle = V3.Dot(weldDirection, alongPlate);
        double sinAngle = V3.Dot(weldDirection, acrossPlate);

        double weldAtMinY = 0d;
        double weldAtMaxY = 0d;
        // With the weld slanting across the plate, its X position changes with Y by cos/sin. When
        // sin is near zero the weld would run along the plate, so it is held at X = 0.
        if (Math.Abs(sinAngle) > MinimumCrossLength)
        {
            double tanAngle = cosAngle / sinAngle;
            // For example a weld at 45° gives tan = 1, so at Y = -5 cm the weld sits at X = -5 cm.
            weldAtMinY = minYCm * tanAngle;
            weldAtMaxY = maxYCm * tanAngle;
        }

        double weldFurthest = Math.Max(weldAtMinY, weldAtMaxY);
        double weldNearest = Math.Min(weldAtMinY, weldAtMaxY);

        // With extraction on, holes are read from the model later, once the placement's transform
        // exists, so none are laid out here.
        List<Spot> holes = options.ExtractHoles
            ? []
            : HolesAlongMember(
                options,
                weldFurthest,
                flushHigh,
                minYCm,
                maxYCm,
                weldAtMinY,
                weldAtMaxY,
                weldFurthest + lengthCm);

        // Except for a compact plate, a plate on a member is laid out square to the weld and the
        // outward direction, and the holes are carried over into that frame.
        bool squareToMember = options.Shape != GussetShape.Compact && orthogonalMember;
        V3 usedAlong = alongPlate;
        V3 usedAcross = acrossPlate;
        if (squareToMember)
        {
            // Square it up around where the plate already is, not where the weld happens to come out.
            usedAlong = outDirection;
            usedAcross = weldDirection;

            // farthest starts at 0 so the new frame always reaches back to the weld line, even if
            // every corner lies behind it.
            double farthest = 0d;
            double lowest = double.MaxValue;
            double highest = double.MinValue;

            void Cover(double intoSection, double alongMember)
            {
                V3 world = alongPlate * intoSection + acrossPlate * alongMember;
                farthest = Math.Max(farthest, V3.Dot(world, outDirection));
                lowest = Math.Min(lowest, V3.Dot(world, weldDirection));
                highest = Math.Max(highest, V3.Dot(world, weldDirection));
            }

            Cover(weldNearest, flushLow);
            Cover(weldNearest, flushHigh);
            Cover(weldFurthest + lengthCm, flushLow);
            Cover(weldFurthest + lengthCm, flushHigh);

            // A hole can be the only thing that reaches past an edge.
            double holeLimit = Math.Max(0.5, options.HoleDiameterMm / 10d);
            foreach (Spot hole in holes)
            {
                V3 world = alongPlate * hole.X + acrossPlate * hole.Y;
                farthest = Math.Max(farthest, V3.Dot(world, outDirection) + holeLimit);
                lowest = Math.Min(lowest, V3.Dot(world, weldDirection) - holeLimit);
                highest = Math.Max(highest, V3.Dot(world, weldDirection) + holeLimit);
            }

            // This must run after the coverage loop, which still reads the holes in the old
            // along/across frame.
            holes = Reframe(holes, alongPlate, acrossPlate, outDirection, weldDirection);

            flushLow = lowest;
            flushHigh = highest;
            minYCm = lowest;
            maxYCm = highest;

            // In the square frame the weld is the Y axis itself, so the cut end is straight at X =
            // 0.
            weldAtMinY = 0d;
            weldAtMaxY = 0d;
            minYCm -= options.OffsetBottomMm / 10d;
            maxYCm = maxYCm + options.OffsetTopMm / 10d;

            weldFurthest = 0d;
            lengthCm = Math.Max(0.1, farthest);
            weldNearest = 0d;
        }

        var placement = new EndplatePlacement
        {
            ThicknessCm = thickness,
            GapCm = 0d,
            ShortenAtStart = false,
            MinXCm = weldNearest,
            MaxXCm = weldFurthest + lengthCm,
            MinYCm = minYCm,
            MaxYCm = maxYCm,
            HoleRadiusCm = options.HoleDiameterMm / 20d,
            PrimaryTransform = BuildTransform(faceWeld, usedAlong, usedAcross, sourceOutward),
            ExtraGripCm = ThicknessBehind(sourceFace, sourceOutward, sourceRoot),
            BoltHeadAtCm = thickness,
            BoltsRunInward = true
        };

        // ExtractHoles reads PrimaryTransform and MinY/MaxY, so it must run after the placement is
        // built. It also overwrites MaxXCm and HoleRadiusCm.
        if (options.ExtractHoles)
        {
            ExtractHoles(placement, sourceFace, sourceOutward, usedAlong, usedAcross, options);
        }
        else
        {
            TransientGeometry geom = AddInContext.App.TransientGeometry;
            foreach (Spot hole in holes)
                placement.HoleCentres.Add(geom.CreatePoint2d(hole.X, hole.Y));
        }

        // Runs last, because both the outline and the bolt-line cut depend on the final hole
        // centres and Y range.
        ShapePlate(placement, options, weldAtMinY, weldAtMaxY, flushLow, flushHigh);

        return placement;
    }

    /// <summary>
    /// Shapes the cut end and the free end of a plate that otherwise came out as a plain rectangle.
    ///
    /// A standard plate steps out over the bolt line and chamfers its cut corner; a compact plate
    /// stops at the bolt line. The free end takes its chamfer in both cases. A plain rectangle
    /// keeps no outline at all.
    /// </summary>
    private static void ShapePlate(
        EndplatePlacement placement,
        GussetOptions options,
        double weldAtMinY,
        double weldAtMaxY,
        double flushLowCm,
        double flushHighCm)
    {
        double boltLine = BoltLineCut(placement);
        // Stepping only happens when cutting back to the bolt line actually removes more than 0.05
        // cm of the plate.
        bool stepped = options.Shape == GussetShape.Standard && boltLine > placement.MinYCm + MinimumCrossLength;

        if (options.Shape == GussetShape.Compact && boltLine > placement.MinYCm + MinimumCrossLength)
        {
            // Stop at the bolt line instead of running to the member's edge.
            weldAtMinY = WeldXAt(boltLine, placement, weldAtMinY, weldAtMaxY);
            placement.MinYCm = boltLine;
        }

        double freeChamferCm = Math.Max(0d, options.FreeEndChamferMm / 10d);
        double cutChamferCm = stepped ? Math.Max(0d, options.ChamferMm / 10d) : 0d;

        double topStep = Math.Max(0d, placement.MaxYCm - flushHighCm);
        double bottomStep = Math.Max(0d, flushLowCm - placement.MinYCm);

        bool cutIsFlat = Math.Abs(weldAtMaxY - weldAtMinY) < MinimumCrossLength;
        bool sidesAreFlat = topStep <= MinimumCrossLength && bottomStep <= MinimumCrossLength;
        // Nothing to shape: clearing the outline leaves the plate as the plain MinX..MaxX by
        // MinY..MaxY box.
        if (!stepped && freeChamferCm <= MinimumCrossLength && cutIsFlat && sidesAreFlat)
        {
            placement.Outline.Clear();
            placement.OutlineSteps.Clear();
            return;
        }

        var corners = new List<PlateOutline.Corner>();
        // The member's flush edges are clamped into the plate's Y range, so the outline never
        // passes outside it.
        double flushHigh = Math.Min(flushHighCm, placement.MaxYCm);
        double flushLow = Math.Max(flushLowCm, placement.MinYCm);

        void Corner(double x, double y, double chamferCm) =>
            corners.Add(new PlateOutline.Corner(x, y, chamferCm, PlateOutline.CornerShape.Chamfer));

        if (stepped)
        {
            // Up the member's own edge, out over the bolt line, back to the end.
            Corner(weldAtMaxY, placement.MaxYCm, 0d);
            Corner(placement.MaxXCm, flushHigh, freeChamferCm);
            // The step corner sits at the bolt cut, kept within [MinY, flushHigh].
            Corner(placement.MaxXCm, Math.Max(Math.Min(boltLine, flushHigh), placement.MinYCm), freeChamferCm);
            Corner(weldAtMinY, placement.MinYCm, cutChamferCm);
        }
        else
        {
            // Up the member's own edge without stepping out.
            Corner(weldAtMaxY, placement.MaxYCm, 0d);
            Corner(placement.MaxXCm, flushHigh, freeChamferCm);
            Corner(placement.MaxXCm, flushLow, freeChamferCm);
            Corner(weldAtMinY, placement.MinYCm, 0d);
        }

        PlateOutline.Write(placement, corners);
    }

    /// <summary>
    /// Where the plate may be cut back to: the lowest bolt row, less an edge distance, but never
    /// below the plate itself.
    /// </summary>
    private static double BoltLineCut(EndplatePlacement placement)
    {
        double boltLine = placement.MaxYCm;
        foreach (Point2d centre in placement.HoleCentres)
            boltLine = Math.Min(boltLine, centre.Y);

        // No hole size, so allow a quarter of the plate instead.
        double margin = placement.HoleRadiusCm > 0d ? placement.HoleRadiusCm * 2.5 : (placement.MaxYCm - placement.MinYCm) / 4d;

        // With no holes the bolt line starts at MaxY, so the cut becomes MaxY - margin, floored at
        // MinY.
        return Math.Max(placement.MinYCm, boltLine - margin);
    }

    /// <summary>
    /// Reads the drilled holes out of the source member: every cylindrical face whose axis runs
    /// along the face normal, and whose centre lies within the plate's width and ahead of its origin.
    /// </summary>
    private static void ExtractHoles(EndplatePlacement placement, Face sourceFace, V3 sourceNormal, V3 outDirection, V3 weldDirection, GussetOptions options)
    {
        placement.HoleCentres.Clear();

        TransientGeometry geom = AddInContext.App.TransientGeometry;
        V3 corner = PlateOrigin(placement);
        var seen = new List<(double ToOut, double ToWeld, double Radius)>();
        double radius = double.MaxValue;

        foreach (Face face in sourceFace.SurfaceBody.Faces)
        {
            if (face.SurfaceType != SurfaceTypeEnum.kCylinderSurface) continue;
            if (face.Geometry is not Cylinder cylinder) continue;

            V3 axis = V3.From(cylinder.AxisVector);
            // Only holes whose axis lies within about 8° of the face normal count, which means
            // drilled straight through the wall.
            if (Math.Abs(V3.Dot(axis.Normalized(), sourceNormal)) < 0.99) continue;

            V3 offset = V3.From(cylinder.BasePoint) - corner;
            double toOut = V3.Dot(offset, outDirection);
            double toWeld = V3.Dot(offset, weldDirection);
            // Y is checked against the full plate width. X only needs to be ahead of the origin,
            // because MaxX is reset below to fit the holes.
            if (toWeld < placement.MinYCm || toWeld > placement.MaxYCm || toOut < 0d) continue;

            bool duplicate = false;
            // The two faces of one bore give the same centre twice. Centres closer than 0.05 cm in
            // both directions are kept once.
            foreach ((double ToOut, double ToWeld, double Radius) kept in seen)
                if (Math.Abs(kept.ToOut - toOut) < MinimumCrossLength && Math.Abs(kept.ToWeld - toWeld) < MinimumCrossLength)
                {
                    duplicate = true;
                    break;
                }
            if (duplicate) continue;

            seen.Add((toOut, toWeld, cylinder.Radius));
            // The smallest bore found sets the one hole radius used for the whole plate.
            radius = Math.Min(radius, cylinder.Radius);
        }

        if (seen.Count == 0)
            throw new InvalidOperationException(
                "No holes were found in the bolted member. Clear \"Extract holes\" to set the pattern out from the row and column distances instead.");

        double furthestHoleOut = 0d;
        foreach ((double ToOut, double ToWeld, double Radius) kept in seen)
        {
            furthestHoleOut = Math.Max(furthestHoleOut, kept.ToOut);
            placement.HoleCentres.Add(geom.CreatePoint2d(kept.ToOut, kept.ToWeld));
        }

        placement.HoleRadiusCm = radius;

        // The plate ends an edge distance past the furthest hole.
        placement.MaxXCm = furthestHoleOut + options.ColumnToPlateEdgeMm / 10d;
    }

    private static V3 PlateOrigin(EndplatePlacement placement)
    {
        placement.PrimaryTransform.GetCoordinateSystem(out Point origin, out Vector _, out Vector _, out Vector _);
        return V3.From(origin);
    }

    private static List<Spot> HolesAlongMember(
        GussetOptions options,
        double weldFurthest,
        double flushHighCm,
        double minYCm,
        double maxYCm,
        double weldAtMinY,
        double weldAtMaxY,
        double maxXCm)
    {
        var holes = new List<Spot>();
        if (options.RowCount <= 0 || options.ColumnCount <= 0 || options.HoleDiameterMm <= 0d) return holes;

        double firstOut = weldFurthest + options.ColumnToBeamCutEdgeMm / 10d;
        double stepOut = options.ColumnDistanceMm / 10d;
        double topRow = flushHighCm - options.RowToBeamEdgeMm / 10d;
        double stepDown = options.RowDistanceMm / 10d;
        double span = maxYCm - minYCm;

        for (int column = 0; column < options.ColumnCount; column++)
        {
            double along = firstOut + column * stepOut;
            for (int row = 0; row < options.RowCount; row++)
            {
                double across = topRow - row * stepDown;
                // The weld's X at this row, interpolated linearly across the plate width. A hole
                // on the weld side of it would sit in the member, so it is dropped.
                double weldX = span <= 1e-9 ? weldAtMinY : weldAtMinY + (weldAtMaxY - weldAtMinY) * ((across - minYCm) / span);
                if (along < weldX || along > maxXCm || across < minYCm || across > maxYCm)
                    continue;

                holes.Add(new Spot(along, across));
            }
        }
        return holes;
    }

    /// <summary>
    /// Points are kept wherever they are, in world space, and only their description changes -
    /// a hole does not move, the frame is simply measured from somewhere else.
    /// </summary>
    private static List<Spot> Reframe(List<Spot> holes, V3 fromX, V3 fromY, V3 toX, V3 toY)
    {
        var moved = new List<Spot>(holes.Count);
        foreach (Spot hole in holes)
        {
            V3 world = fromX * hole.X + fromY * hole.Y;
            moved.Add(new Spot(V3.Dot(world, toX), V3.Dot(world, toY)));
        }

        return moved;
    }

    /// <summary>
    /// Position of the weld where it crosses <paramref name="y"/>, keeping its current slope.
    /// </summary>
    private static double WeldXAt(double y, EndplatePlacement placement, double weldAtMinY, double weldAtMaxY)
    {
        double span = placement.MaxYCm - placement.MinYCm;
        if (span <= 1e-9) return weldAtMinY;

        double fraction = (y - placement.MinYCm) / span;
        return weldAtMinY + (weldAtMaxY - weldAtMinY) * fraction;
    }

    private readonly struct Spot
    {
        public Spot(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    private static double? HalfFootprintAlongWeld(PlacedBeam? member, V3 weld, V3 plateNormal)
    {
        double? half = HalfSectionAlong(member, weld);
        if (half is null) return null;

        // A member that slants across the weld covers more of it than its section does.
        V3 alongMember = member!.Along - plateNormal * V3.Dot(member.Along, plateNormal);
        if (alongMember.Length < 0.2) return half;
        alongMember = alongMember.Normalized();

        // The cross of unit vectors gives sin of the angle between member and weld. Dividing by
        // its square widens the footprint as the member slants. For example sin 0.5 quadruples it.
        // Below 0.2 the section half is kept as it is.
        double sine = V3.Cross(alongMember, weld).Length;
        if (sine < 0.2) return half;

        return half.Value / (sine * sine);
    }

    /// <summary>
    /// Where the member's faces that stand square to <paramref name="across"/> lie, measured from
    /// the weld point; null when there are none on either side.
    /// </summary>
    private static (double Low, double High)? MemberEdgesAcross(Face sourceFace, V3 across, V3 weldPoint)
    {
        try
        {
            SurfaceBody body = sourceFace.SurfaceBody;
            if (body is null) return null;

            double low = double.MaxValue;
            double high = double.MinValue;

            foreach (Face face in body.Faces)
            {
                if (!FaceGeometry.TryOutward(face, out V3 outward, out V3 root)) continue;

                double alignment = V3.Dot(outward, across);
                // Only faces within about 2.5° of square to the across direction count as the
                // member's sides.
                if (Math.Abs(alignment) < 0.999) continue;

                double mark = V3.Dot(root - weldPoint, across);
                if (alignment > 0d)
                    high = Math.Max(high, mark);
                else
                    low = Math.Min(low, mark);
            }

            // Both sides must be found and at least 0.05 cm apart, or the geometry falls back to
            // the section or the row pattern.
            if (low == double.MaxValue || high == double.MinValue || high - low < MinimumCrossLength) return null;
            return (low, high);
        }
        catch
        {
            return null;
        }
    }

    internal static double ThicknessBehind(Face sourceFace, V3 outward, V3 root)
    {
        // The nearest face behind this one that faces the opposite way: the wall the plate grips through.
        try
        {
            SurfaceBody body = sourceFace.SurfaceBody;
            if (body is null) return 0d;

            double nearest = double.MaxValue;
            foreach (Face face in body.Faces)
            {
                if (!FaceGeometry.TryOutward(face, out V3 normal, out V3 point)) continue;
                // Only faces almost exactly opposite count. They must be at least 0.1 mm behind,
                // which skips the face itself and coplanar faces.
                if (V3.Dot(normal, outward) > -0.999) continue;

                double behind = V3.Dot(root - point, outward);
                if (behind > 0.01 && behind < nearest) nearest = behind;
            }

            return nearest == double.MaxValue ? 0d : nearest;
        }
        catch
        {
            return 0d;
        }
    }

    /// <summary>
    /// Half the member's cross-section, measured along a direction: the section is taken as an
    /// oblong, so the footprint along any direction is the support function of that oblong.
    /// </summary>
    private static double? HalfSectionAlong(PlacedBeam? member, V3 direction)
    {
        if (member is null) return null;

        // Half an axis-aligned rectangle's extent along a direction: |d·w|·W/2 + |d·h|·H/2. For
        // example a 20×10 cm section taken at 45° from the width axis gives 0.707×10 + 0.707×5 ≈
        // 10.6 cm.
        double half = Math.Abs(V3.Dot(direction, member.Width)) * (member.SectionWidthCm / 2d)
                    + Math.Abs(V3.Dot(direction, member.Height)) * (member.SectionHeightCm / 2d);

        return half > MinimumCrossLength ? half : null;
    }

    /// <summary>Scales the half-width with the number of rows, when geometry fails.</summary>
    private static double HalfFromRowPattern(GussetOptions options)
    {
        int rows = Math.Max(1, options.RowCount);
        return Math.Max((options.RowToBeamEdgeMm / 10d + (rows - 1) * (options.RowDistanceMm / 10d)) / 2d, 1d);
    }

    /// <summary>A point on both planes: where the member's axis meets the target plane, else the centre of the source face.</summary>
    private static V3 JointAnchor(Face sourceFace, V3 sourceRoot, V3 sourceNormal, V3 targetRoot, V3 targetNormal, PlacedBeam? member)
    {
        V3 anchor = FaceCentre(sourceFace, sourceRoot);
        if (member is null) return anchor;

        // Where the member's own axis meets the target plane.
        double alongTarget = V3.Dot(member.Along, targetNormal);
        if (Math.Abs(alongTarget) < MinimumCrossLength) return anchor;

        double atMaterialStart = V3.Dot(targetRoot - member.MaterialStart, targetNormal) / alongTarget;
        // The axis hit is accepted up to three section sizes past either end of the member. Beyond
        // that the face centre is used.
        double slack = Math.Max(member.SectionHeightCm, member.SectionWidthCm) * 3d;
        if (atMaterialStart < -slack || atMaterialStart > member.LengthCm + slack) return anchor;

        V3 onMemberAxis = member.MaterialStart + member.Along * atMaterialStart;

        // Back onto the source plane, so the point sits on both.
        return onMemberAxis - sourceNormal * V3.Dot(onMemberAxis - sourceRoot, sourceNormal);
    }

    private static V3 FaceCentre(Face face, V3 fallback)
    {
        try
        {
            Box box = face.Evaluator.RangeBox;
            return new V3((box.MinPoint.X + box.MaxPoint.X) / 2d, (box.MinPoint.Y + box.MaxPoint.Y) / 2d, (box.MinPoint.Z + box.MaxPoint.Z) / 2d);
        }
        catch
        {
            return fallback;
        }
    }

    private static Matrix BuildTransform(V3 origin, V3 xAxis, V3 yAxis, V3 zAxis)
    {
        TransientGeometry geom = AddInContext.App.TransientGeometry;
        Matrix matrix = geom.CreateMatrix();
        matrix.SetCoordinateSystem(
            geom.CreatePoint(origin.X, origin.Y, origin.Z),
            geom.CreateVector(xAxis.X, xAxis.Y, xAxis.Z),
            geom.CreateVector(yAxis.X, yAxis.Y, yAxis.Z),
            geom.CreateVector(zAxis.X, zAxis.Y, zAxis.Z));
        return matrix;
    }
}
