/*
 * Builds a solid preview body for a steel profile as a transient B-rep. Create picks a builder
 * from the family's section type, and each builder unions or subtracts axis-aligned blocks and
 * cylinders that all run along +Z from z = 0 for the given length. Profile dimensions arrive in
 * millimetres and are divided by ten into centimetres, while the length is already in centimetres.
 * Each section is centred on its bounding box, not its centroid, and null comes back for a
 * non-positive length or a section type with no case.
 */
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Builds a transient solid body of a beam profile, centred on the origin and extending along +Z
    /// (units: cm).
    /// </summary>
    public static class BeamPreviewBodyBuilder
    {
        public static Inventor.SurfaceBody Create(SteelProfileFamily family, SteelProfileSize size, double lengthCm)
        {
            // A zero or negative length would give a degenerate box, so no body is built at all.
            if (lengthCm <= 0)
                return null;

            switch (family.SectionType)
            {
                case SteelProfileSectionType.I:
                    return CreateI(size, lengthCm);
                case SteelProfileSectionType.U:
                    return CreateU(size, lengthCm);
                case SteelProfileSectionType.L:
                    return CreateL(size, lengthCm);
                case SteelProfileSectionType.T:
                    return CreateT(size, lengthCm);
                case SteelProfileSectionType.Shs:
                    return CreateHollowRect(size.A, size.A, size.T, lengthCm);
                case SteelProfileSectionType.Rhs:
                    return CreateHollowRect(size.H, size.B, size.T, lengthCm);
                case SteelProfileSectionType.Chs:
                    return CreateHollowCircle(size.D, size.T, lengthCm);
                case SteelProfileSectionType.Flat:
                    return Block(-Mm(size.B) / 2.0, -Mm(size.T) / 2.0, Mm(size.B) / 2.0, Mm(size.T) / 2.0, lengthCm);
                case SteelProfileSectionType.Round:
                    return Cylinder(Mm(size.D) / 2.0, lengthCm, 0.0);
            }

            // Section types without a case fall through to null, so callers must cope with a
            // missing body.
            return null;
        }

        private static Inventor.SurfaceBody CreateI(SteelProfileSize size, double lengthCm)
        {
            // h and b are half sizes and tw is half the web thickness so the web is centred on x =
            // 0, while tf stays full. Example: H 200, B 100, Tw 6, Tf 10 gives a top flange at y
            // 9..10 cm, a bottom flange at y -10..-9 and a web at x -0.3..0.3 between y -9 and 9.
            double h = Mm(size.H) / 2.0;
            double b = Mm(size.B) / 2.0;
            double tw = Mm(size.Tw) / 2.0;
            double tf = Mm(size.Tf);

            // The web spans only the gap between the flanges, so the three blocks touch without
            // overlapping; each Union merges into body in place.
            var body = Block(-b, h - tf, b, h, lengthCm);
            Union(body, Block(-b, -h, b, -h + tf, lengthCm));
            Union(body, Block(-tw, -h + tf, tw, h - tf, lengthCm));
            return body;
        }

        private static Inventor.SurfaceBody CreateU(SteelProfileSize size, double lengthCm)
        {
            double h = Mm(size.H) / 2.0;
            double b = Mm(size.B) / 2.0;
            double tw = Mm(size.Tw);
            double tf = Mm(size.Tf);

            var body = Block(-b, h - tf, b, h, lengthCm);
            Union(body, Block(-b, -h, b, -h + tf, lengthCm));
            Union(body, Block(-b, -h + tf, -b + tw, h - tf, lengthCm));
            return body;
        }

        private static Inventor.SurfaceBody CreateL(SteelProfileSize size, double lengthCm)
        {
            // The first leg is laid along x and the second along y, each halved so the angle's
            // bounding box is centred on the origin.
            BeamGeometryHelper.AngleLegs(size, out double leg1, out double leg2);
            double horizontal = Mm(leg1) / 2.0;
            double vertical = Mm(leg2) / 2.0;
            double t = Mm(size.T);

            // The vertical leg on the left edge and the horizontal leg along the bottom overlap in
            // a t by t corner square, which the union absorbs.
            var body = Block(-horizontal, -vertical, -horizontal + t, vertical, lengthCm);
            Union(body, Block(-horizontal, -vertical, horizontal, -vertical + t, lengthCm));
            return body;
        }

        private static Inventor.SurfaceBody CreateT(SteelProfileSize size, double lengthCm)
        {
            double h = Mm(size.H) / 2.0;
            double b = Mm(size.B) / 2.0;
            // The flange sits at the top and the centred web hangs from its underside down to -h.
            double tw = Mm(size.Tw) / 2.0;
            double tf = Mm(size.Tf);

            var body = Block(-b, h - tf, b, h, lengthCm);
            Union(body, Block(-tw, -h, tw, h - tf, lengthCm));
            return body;
        }

        private static Inventor.SurfaceBody CreateHollowRect(double heightMm, double widthMm, double thicknessMm,
            double lengthCm)
        {
            double h = Mm(heightMm) / 2.0;
            double b = Mm(widthMm) / 2.0;
            double t = Mm(thicknessMm);

            var body = Block(-b, -h, b, h, lengthCm);
            // The cavity is cut only when the walls leave material on both sides: with H 100 and T
            // 5 the check is 1.0 < 10 cm, but T 0 or T 50 keeps a solid block.
            if (t > 0 && t * 2 < System.Math.Min(Mm(heightMm), Mm(widthMm)))
            {
                // The cutter reaches 0.1 cm past each end so the difference opens both end faces
                // instead of leaving coincident faces at z = 0 and z = length.
                var inner = Block(-b + t, -h + t, b - t, h - t, lengthCm + 0.2, startZ: -0.1);
                Subtract(body, inner);
            }

            return body;
        }

        private static Inventor.SurfaceBody CreateHollowCircle(double diameterMm, double thicknessMm,
            double lengthCm)
        {
            double outer = Mm(diameterMm) / 2.0;
            // A thickness equal to or above the radius leaves inner at zero or below, and the tube
            // then stays a solid bar.
            double inner = outer - Mm(thicknessMm);

            var body = Cylinder(outer, lengthCm, 0.0);
            if (inner > 0)
                Subtract(body, Cylinder(inner, lengthCm + 0.2, -0.1));
            return body;
        }

        private static Inventor.SurfaceBody Block(double x1, double y1, double x2, double y2, double lengthCm,
            double startZ = 0.0)
        {
            var tg = GalnoNia.Core.AddInContext.App.TransientGeometry;
            var box = tg.CreateBox();
            // Min and Max make corner order irrelevant, so callers can pass either diagonal of the
            // rectangle.
            box.MinPoint = tg.CreatePoint(System.Math.Min(x1, x2), System.Math.Min(y1, y2), startZ);
            box.MaxPoint = tg.CreatePoint(System.Math.Max(x1, x2), System.Math.Max(y1, y2), startZ + lengthCm);
            return GalnoNia.Core.AddInContext.App.TransientBRep.CreateSolidBlock(box);
        }

        private static Inventor.SurfaceBody Cylinder(double radiusCm, double lengthCm, double startZ)
        {
            var tg = GalnoNia.Core.AddInContext.App.TransientGeometry;
            // Equal base and top radii make the cone a cylinder along Z from startZ; the optional
            // last argument is omitted with Type.Missing.
            return GalnoNia.Core.AddInContext.App.TransientBRep.CreateSolidCylinderCone(
                tg.CreatePoint(0, 0, startZ), tg.CreatePoint(0, 0, startZ + lengthCm),
                radiusCm, radiusCm, radiusCm,
                System.Type.Missing);
        }

        private static void Union(Inventor.SurfaceBody body, Inventor.SurfaceBody tool)
        {
            // DoBoolean changes body in place, which is why the builders keep using the same body
            // variable after each call.
            GalnoNia.Core.AddInContext.App.TransientBRep.DoBoolean(body, tool, Inventor.BooleanTypeEnum.kBooleanTypeUnion);
        }

        private static void Subtract(Inventor.SurfaceBody body, Inventor.SurfaceBody tool)
        {
            GalnoNia.Core.AddInContext.App.TransientBRep.DoBoolean(body, tool, Inventor.BooleanTypeEnum.kBooleanTypeDifference);
        }

        /// <summary>
        /// Converts millimetres to centimetres, Inventor's internal length unit: 200 mm becomes
        /// 20.0.
        /// </summary>
        private static double Mm(double value) => value / 10.0;
    }
}
