using System;
using System.Collections.Generic;
using Inventor;

using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Turns an EndplatePlacement's holes into transient bolt bodies.
    /// </summary>
    /// <remarks>
    /// These are throwaway bodies, with no browser node and no feature to roll back.
    /// </remarks>
    public static class BoltPreviewBodyBuilder
    {
        private const double HoleClearanceCm = 0.1;   // 1mm on the radius

        /// <summary>Head and nut size relative to the shank diameter.</summary>
        private const double HeadDiameterFactor = 1.6;
        private const double HeadThicknessFactor = 0.65;
        private const double NutThicknessFactor = 0.8;

        /// <summary>
        /// A head, a shank and a nut for every hole centre. By default the head sits
        /// above the frame and the nut below the grip; flip swaps the two sides.
        /// </summary>
        public static IEnumerable<SurfaceBody> Create(EndplatePlacement placement, bool flip = false)
        {
            var bodies = new List<SurfaceBody>();
            // No holes, or a non-positive radius, yields an empty list rather than an error.
            if (placement == null || placement.HoleCentres.Count == 0 || placement.HoleRadiusCm <= 0) return bodies;

            // The secondary frame wins when both are set.
            Matrix frame = placement.SecondaryTransform ?? placement.PrimaryTransform;
            if (frame == null) return bodies;

            Inventor.Application app = AddInContext.App;
            TransientGeometry tg = app.TransientGeometry;
            TransientBRep tb = app.TransientBRep;

            // A hole of radius 0.8cm gives a 0.7cm shank; a hole no wider than the clearance gives
            // nothing.
            double shankRadius = placement.HoleRadiusCm - HoleClearanceCm;
            if (shankRadius <= 0) return bodies;

            double shankDiameter = shankRadius * 2.0;
            // Passed as AddHex's across-corners radius: a 1.4cm shank gives 1.4 * 1.6 / 2 =
            // 1.12cm.
            double acrossCornersRadius = shankDiameter * HeadDiameterFactor / 2.0;
            double headThickness = shankDiameter * HeadThicknessFactor;
            double nutThickness = shankDiameter * NutThicknessFactor;

            double grip = placement.GripCm;
            // Unflipped, the head spans -headThickness..0 and the nut grip..grip+nut; flipped,
            // they swap ends.
            double topFrom = flip ? grip : -headThickness;
            double topTo   = flip ? grip + headThickness : 0;
            double bottomFrom = flip ? -nutThickness : grip;
            double bottomTo   = flip ? 0 : grip + nutThickness;

            // The shank always spans the whole grip plus the nut side, so it reaches through the
            // nut.
            double shankFrom = Math.Min(0, bottomFrom);
            double shankTo   = Math.Max(grip, bottomTo);

            foreach (Point2d c in placement.HoleCentres)
            {
                // Head: hexagonal prism.
                AddHex(bodies, tb, tg, frame, c, acrossCornersRadius, topFrom, topTo);

                // Shank through the grip.
                Add(bodies, tb, tg, frame, c, shankRadius, shankFrom, shankTo);

                // Nut: hexagonal prism.
                AddHex(bodies, tb, tg, frame, c, acrossCornersRadius, bottomFrom, bottomTo);
            }

            return bodies;
        }

        /// <summary>
        /// Head and nut as hexagonal prisms, built as a cylinder intersected with
        /// three slabs turned 60 degrees apart. Where that fails, a plain cylinder
        /// stands in.
        /// </summary>
        private static void AddHex(List<SurfaceBody> bodies, TransientBRep brep, TransientGeometry tg,
            Matrix frame, Point2d centre, double acrossCornersRadius, double fromCm, double toCm)
        {
            // A zero or reversed span builds nothing.
            if (toCm - fromCm <= 1e-6) return;

            try
            {
                SurfaceBody cylinder = brep.CreateSolidCylinderCone(
                    tg.CreatePoint(centre.X, centre.Y, fromCm), tg.CreatePoint(centre.X, centre.Y, toCm),
                    acrossCornersRadius, acrossCornersRadius, acrossCornersRadius);

                // Each slab keeps the band between two opposite flats, which sit
                // acrossCornersRadius * sqrt(3)/2 either side of the centre.
                double halfAcrossFlats = acrossCornersRadius * Math.Sqrt(3) / 2.0;
                // Long enough in X and Z that the slab trims only the two flats, never the
                // cylinder's ends or sides.
                double halfLength = acrossCornersRadius * 4.0;
                Vector axis = tg.CreateVector(0, 0, 1);

                for (int i = 0; i < 3; i++)
                {
                    Box box = tg.CreateBox();
                    box.MinPoint = tg.CreatePoint(centre.X - halfLength, centre.Y - halfAcrossFlats, fromCm - halfLength);
                    box.MaxPoint = tg.CreatePoint(centre.X + halfLength, centre.Y + halfAcrossFlats, toCm + halfLength);

                    SurfaceBody wedge = brep.CreateSolidBlock(box);
                    if (i > 0)
                    {
                        Matrix turned = tg.CreateMatrix();
                        // Slabs at 0, 60 and 120 degrees give the six flats of a hexagon.
                        turned.SetToRotation(i * Math.PI / 3.0, axis, tg.CreatePoint(centre.X, centre.Y, 0));
                        brep.Transform(wedge, turned);
                    }
                    brep.DoBoolean(cylinder, wedge, BooleanTypeEnum.kBooleanTypeIntersect);
                }

                // Built in the frame's local coordinates, where Z runs along the bolt, then moved
                // into place.
                brep.Transform(cylinder, frame);
                bodies.Add(cylinder);
            }
            catch
            {
                // A failed boolean falls back to a round cylinder the size of the hex's corners.
                Add(bodies, brep, tg, frame, centre, acrossCornersRadius, fromCm, toCm);
            }
        }

        private static void Add(List<SurfaceBody> bodies, TransientBRep brep, TransientGeometry tg,
            Matrix frame, Point2d centre, double radius, double fromCm, double toCm)
        {
            if (toCm - fromCm <= 1e-6) return;

            try
            {
                var bottom = tg.CreatePoint(centre.X, centre.Y, fromCm);
                var top = tg.CreatePoint(centre.X, centre.Y, toCm);
                SurfaceBody body = brep.CreateSolidCylinderCone(bottom, top, radius, radius, radius);
                brep.Transform(body, frame);
                bodies.Add(body);
            }
            catch
            {
                // A bolt body that cannot be built is left out.
            }
        }
    }
}
