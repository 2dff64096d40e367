using System;
using Inventor;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// A beam placed in the assembly, read back from its member tag and its
    /// occurrence position.
    /// </summary>
    /// <remarks>
    /// The material start and the section sizes are in centimetres and each of
    /// Width, Height and Along is a unit vector taken from the occurrence's
    /// transformation; Along points from the start of the material to the far end.
    /// </remarks>
    public sealed class PlacedBeam
    {
        /// <summary>
        /// Instances come only from TryRead, so every property is set together or not at all.
        /// </summary>
        private PlacedBeam() { }

        /// <summary>The live occurrence, for tagging, grounding and anchoring features to.</summary>
        public ComponentOccurrence Occurrence { get; private init; }

        public BeamMemberInfo Member { get; private init; }

        public SteelProfileFamily Family { get; private init; }
        public SteelProfileSize Size { get; private init; }

        public V3 MaterialStart { get; private init; }
        public V3 Along { get; private init; }
        public V3 Width { get; private init; }
        public V3 Height { get; private init; }

        /// <summary>Material length, cm.</summary>
        public double LengthCm { get; private init; }

        /// <summary>The profile's own width and height, cm.</summary>
        public double SectionWidthCm { get; private init; }

        public double SectionHeightCm { get; private init; }

        public V3 MaterialEnd => MaterialStart + Along * LengthCm;

        /// <summary>
        /// Reads the beam's position and section. Returns false when the occurrence is not
        /// one of the add-in's members, or its tag names a section the library lacks.
        /// </summary>
        public static bool TryRead(ComponentOccurrence occurrence, ProfileLibraryService profileLibrary, out PlacedBeam beam)
        {
            beam = null;
            if (occurrence == null || profileLibrary == null)
                return false;

            if (!FrameStructureService.TryReadMember(occurrence, out BeamMemberInfo member))
                return false;

            try
            {
                SteelProfileFamily family = profileLibrary.GetFamily(member.Options.FamilyId);
                SteelProfileSize size = profileLibrary.GetSize(member.Options.FamilyId, member.Options.Designation);

                // The position is read from the native occurrence so the transformation is in the
                // assembly that owns it rather than a proxy's context.
                ComponentOccurrence native = OccurrenceScope.Native(occurrence);
                Inventor.Point startPoint;
                Inventor.Vector widthAxis;
                Inventor.Vector heightAxis;
                Inventor.Vector alongAxis;
                // The transformation's X, Y and Z axes are the section width, section height and
                // beam direction; the origin is the material start.
                native.Transformation.GetCoordinateSystem(out startPoint, out widthAxis, out heightAxis, out alongAxis);

                // The member's measured length first; the recorded line with its placement
                // offsets when that cannot be read.
                double lengthCm = FrameStructureService.GetMemberLengthMm(occurrence) / 10.0;
                // The stored length is in millimetres; below 1e-6 cm it counts as unreadable and
                // the source line is used instead.
                if (lengthCm < 1e-6)
                    lengthCm = BeamPlacementMath.ApplyPlacementOffsets(member.SourceLine, member.Options).LengthCm;
                // A member with no usable length from either source cannot be placed against, so
                // it is rejected.
                if (lengthCm < 1e-6)
                    return false;

                // Bounds come back in millimetres and are converted to centimetres below.
                BeamLineGeometry.GetPreviewBounds(family, size, out double sectionWidthMm, out double sectionHeightMm);

                beam = new PlacedBeam
                {
                    Occurrence = native,
                    Member = member,
                    Family = family,
                    Size = size,
                    MaterialStart = V3.From(startPoint),
                    Width = V3.From(widthAxis).Normalized(),
                    Height = V3.From(heightAxis).Normalized(),
                    Along = V3.From(alongAxis).Normalized(),
                    LengthCm = lengthCm,
                    SectionWidthCm = sectionWidthMm / 10.0,
                    SectionHeightCm = sectionHeightMm / 10.0,
                };
                return true;
            }
            catch
            {
                // A profile the library no longer has, or a position that cannot be read,
                // is treated as "not a readable member" rather than an error.
                beam = null;
                return false;
            }
        }

        /// <summary>
        /// The beam's part document. Null when the occurrence does not reference a resolvable
        /// part document.
        /// </summary>
        public PartDocument TryGetPartDocument()
        {
            try
            {
                // A missing descriptor or an assembly reference both yield null rather than
                // throwing.
                return Occurrence.ReferencedDocumentDescriptor?.ReferencedDocument as PartDocument;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Half-width and half-height, in centimetres, of the beam's section bounds once rotated
        /// by <paramref name="rotationDeg"/> about its own axis.
        /// </summary>
        public void GetRotatedHalfExtents(double rotationDeg, out double halfXCm, out double halfYCm)
        {
            double theta = rotationDeg * System.Math.PI / 180.0;
            // Absolute values make the result the bounding box of the rotated rectangle in every
            // quadrant.
            double c = System.Math.Abs(System.Math.Cos(theta));
            double s = System.Math.Abs(System.Math.Sin(theta));

            double halfW = SectionWidthCm / 2.0;
            double halfH = SectionHeightCm / 2.0;

            // For a 20 x 10 cm section at 90 degrees the half extents swap to 5 and 10; at 45
            // degrees both are about 10.6.
            halfXCm = halfW * c + halfH * s;
            halfYCm = halfW * s + halfH * c;
        }

        public string Describe() => Family.Name + " " + Size.Designation;
    }
}
