/*
 * Builds a steel beam as a new, hidden Inventor part and saves it. CreateBeamPart sketches the
 * chosen section, extrudes it to length, rounds root and toe edges where the size gives radii,
 * assigns a material when one is named, writes part properties, and saves the file under the part
 * number in the given folder. Millimetre inputs are divided by ten because the Inventor API works
 * in centimetres. A failure after the document is created closes it without saving and rethrows.
 * Fillets and properties each swallow their own failures, so they never abort the build.
 */
using System;
using System.IO;
using Inventor;
using GalnoNia.Core;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    public sealed class BeamBuilderService
    {
        /// <summary>
        /// The library only serves the GetFamily and GetSize lookups; building a part does not use
        /// it.
        /// </summary>
        private readonly ProfileLibraryService _profileLibrary;
        private readonly MaterialService _materialService = new MaterialService();

        /// <summary>
        /// A null library falls back to a new default ProfileLibraryService, so callers may leave
        /// it out.
        /// </summary>
        public BeamBuilderService(ProfileLibraryService profileLibrary = null)
        {
            _profileLibrary = profileLibrary ?? new ProfileLibraryService();
        }

        public PartDocument CreateBeamPart(
            SteelProfileFamily family,
            SteelProfileSize size,
            double lengthMm,
            string materialName,
            string partNumber,
            string saveFolder)
        {
            if (family == null)
            {
                throw new ArgumentNullException(nameof(family));
            }

            if (size == null)
            {
                throw new ArgumentNullException(nameof(size));
            }

            if (lengthMm <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(lengthMm), "Length must be greater than zero.");
            }

            // Creates the folder if it is missing and does nothing if it exists, so SaveAs at the
            // end has somewhere to write.
            Directory.CreateDirectory(saveFolder);

            var app = AddInContext.App;
            var templatePath = app.FileManager.GetTemplateFile(
                DocumentTypeEnum.kPartDocumentObject,
                SystemOfMeasureEnum.kMetricSystemOfMeasure,
                DraftingStandardEnum.kDefault_DraftingStandard);

            // The document active before the call is captured before Add opens the new part
            // invisibly (the false argument), and is then handed to AddInContext.TryReactivate.
            var activeDocument = app.ActiveDocument;
            var partDocument = (PartDocument)app.Documents.Add(DocumentTypeEnum.kPartDocumentObject, templatePath, false);
            AddInContext.TryReactivate(activeDocument);

            // From here on, any exception closes the new document unsaved and is rethrown, so no
            // half-built part is left open.
            try
            {
                var compDef = partDocument.ComponentDefinition;
                // RoundEdges treats Z as the beam axis, so the sketch plane here and the extrusion
                // below must keep the beam running along Z.
                var sketch = compDef.Sketches.Add(compDef.WorkPlanes[3]);
                BeamGeometryHelper.DrawSection(sketch, family, size);

                var profile = sketch.Profiles.AddForSolid();
                var extrudeFeatures = compDef.Features.ExtrudeFeatures;
                var extrudeDefinition = extrudeFeatures.CreateExtrudeDefinition(profile, PartFeatureOperationEnum.kNewBodyOperation);
                // Length is converted to centimetres, so 6000 mm becomes 600, and the part is
                // extruded in the positive direction only.
                extrudeDefinition.SetDistanceExtent(lengthMm / 10.0, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
                extrudeFeatures.Add(extrudeDefinition);

                // Fillets must come after the extrusion because they are found among the solid's
                // edges.
                ApplyRootFillets(compDef, family, size);

                if (!string.IsNullOrWhiteSpace(materialName))
                {
                    _materialService.AssignMaterial(partDocument, materialName);
                }

                ApplyProperties(partDocument, family, size, lengthMm, partNumber);
                partDocument.Update2(true);

                // The file name is the part number plus ".ipt", so part number B-101 is saved as
                // B-101.ipt in saveFolder.
                var savePath = System.IO.Path.Combine(saveFolder, partNumber + ".ipt");
                partDocument.SaveAs(savePath, false);
                return partDocument;
            }
            catch
            {
                TryCloseDocument(partDocument);
                throw;
            }
        }

        public SteelProfileFamily GetFamily(string familyId)
        {
            return _profileLibrary.GetFamily(familyId);
        }

        public SteelProfileSize GetSize(string familyId, string designation)
        {
            return _profileLibrary.GetSize(familyId, designation);
        }

        private static void ApplyRootFillets(PartComponentDefinition compDef, SteelProfileFamily family, SteelProfileSize size)
        {
            // A size with only one positive radius still goes on, and RoundEdges skips the other.
            if (size.R <= 0 && size.R2 <= 0)
            {
                return;
            }

            var halfH = size.H / 2;
            var halfB = size.B / 2;
            var innerY = halfH - size.Tf;

            (double x, double y)[] r1Positions;
            (double x, double y)[] r2Positions;
            switch (family.SectionType)
            {
                case SteelProfileSectionType.I:
                    r1Positions = new[]
                    {
                        (size.Tw / 2, innerY), (-size.Tw / 2, innerY),
                        (size.Tw / 2, -innerY), (-size.Tw / 2, -innerY)
                    };
                    r2Positions = new[]
                    {
                        (halfB, halfH), (-halfB, halfH), (halfB, innerY), (-halfB, innerY),
                        (halfB, -halfH), (-halfB, -halfH), (halfB, -innerY), (-halfB, -innerY)
                    };
                    break;

                case SteelProfileSectionType.U:
                    // The channel's web lies along the left side, from -halfB to -halfB + Tw, so
                    // root points sit there and toe corners on the right at +halfB.
                    r1Positions = new[] { (-halfB + size.Tw, innerY), (-halfB + size.Tw, -innerY) };
                    r2Positions = new[] { (halfB, halfH), (halfB, innerY), (halfB, -halfH), (halfB, -innerY) };
                    break;

                case SteelProfileSectionType.T:
                    // A tee has only a top flange, so it uses just the two root points above the
                    // web and the four corners of that flange.
                    r1Positions = new[] { (size.Tw / 2, innerY), (-size.Tw / 2, innerY) };
                    r2Positions = new[] { (halfB, halfH), (-halfB, halfH), (halfB, innerY), (-halfB, innerY) };
                    break;

                case SteelProfileSectionType.L:
                    // AngleLegs supplies the leg lengths, and the heel sits at (-c1, -c2). The
                    // single root point is the inner corner one thickness in from the heel, and
                    // the toe points are the ends of each leg.
                    BeamGeometryHelper.AngleLegs(size, out var L1, out var L2);
                    var c1 = L1 / 2;
                    var c2 = L2 / 2;
                    var thickness = size.T;
                    r1Positions = new[] { (-c1 + thickness, -c2 + thickness) };
                    r2Positions = new[] { (-c1, c2), (-c1 + thickness, c2), (c1, -c2), (c1, -c2 + thickness) };
                    break;

                default:
                    return;
            }

            RoundEdges(compDef, r1Positions, size.R);
            RoundEdges(compDef, r2Positions, size.R2);
        }

        // Rounds the edges that go straight through the beam (open out of both ends) at the
        // section's corners, in centimetres as the fillet feature expects.
        //
        // This is a best-effort detail: an edge the model makes awkward to fillet is skipped rather
        // than failing the whole member, because the squared-off part is still usable while a part
        // that never builds is not.
        private static void RoundEdges(PartComponentDefinition compDef, (double x, double y)[] positions, double radiusMm)
        {
            // Radii at or below 0.01 mm count as absent.
            if (radiusMm <= 0.01)
            {
                return;
            }

            try
            {
                // All matched edges of one radius go into a single fillet feature, so if that
                // feature fails, the catch leaves every one of them square.
                var edges = AddInContext.App.TransientObjects.CreateEdgeCollection();
                foreach (SurfaceBody body in compDef.SurfaceBodies)
                {
                    foreach (Edge edge in body.Edges)
                    {
                        if (edge.GeometryType != CurveTypeEnum.kLineSegmentCurve)
                        {
                            continue;
                        }

                        // The range box is in centimetres. Edges spanning less than 0.1 cm (1 mm)
                        // in Z are taken as lying on an end face, which keeps only edges running
                        // the length of the beam.
                        var box = edge.Evaluator.RangeBox;

                        // The ends of the beam are flat and are filleted nowhere.
                        if (box.MaxPoint.Z - box.MinPoint.Z < 0.1)
                        {
                            continue;
                        }

                        var cx = (box.MinPoint.X + box.MaxPoint.X) / 2;
                        var cy = (box.MinPoint.Y + box.MaxPoint.Y) / 2;
                        foreach (var (x, y) in positions)
                        {
                            // An edge matches when its box centre lies within 0.02 cm (0.2 mm) of
                            // a target point converted from millimetres, so the point (2.8, 91.5)
                            // mm is sought at (0.28, 9.15).
                            if (Math.Abs(cx - x / 10.0) < 0.02 && Math.Abs(cy - y / 10.0) < 0.02)
                            {
                                edges.Add(edge);
                            }
                        }
                    }
                }

                if (edges.Count == 0)
                {
                    return;
                }

                compDef.Features.FilletFeatures.AddSimple(
                    edges,
                    radiusMm / 10.0,
                    false, false, false, false,
                    true, false);
            }
            catch
            {
                // Leave the edge square rather than lose the member.
            }
        }

        /// <summary>
        /// Writes the part number and description to the design tracking set, and the profile data
        /// to user properties. Each set has its own try, so a failure in one still lets the other
        /// be written, and no exception reaches CreateBeamPart to close the part.
        /// </summary>
        private static void ApplyProperties(
            PartDocument partDocument,
            SteelProfileFamily family,
            SteelProfileSize size,
            double lengthMm,
            string partNumber)
        {
            try
            {
                var designProperties = partDocument.PropertySets["Design Tracking Properties"];
                designProperties["Part Number"].Value = partNumber;
                // The "0.#" format keeps at most one decimal, so 6000 gives "L=6000 mm" and
                // 1234.56 gives "L=1234.6 mm".
                designProperties["Description"].Value = $"{family.Name} {size.Designation} L={lengthMm:0.#} mm";
            }
            catch
            {
            }

            try
            {
                var userProperties = partDocument.PropertySets["Inventor User Defined Properties"];
                // A new part has none of these properties, and looking up a missing one throws, so
                // it is added instead.
                void Set(string name, object value)
                {
                    try { userProperties[name].Value = value; }
                    catch { userProperties.Add(value, name); }
                }

                Set("GalnoNia.Family", family.Id);
                Set("GalnoNia.Designation", size.Designation);
                Set("GalnoNia.Standard", family.Standard);
                Set("GalnoNia.LengthMm", lengthMm);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Close(true) discards unsaved changes. Errors from closing are swallowed so that the
        /// exception CreateBeamPart rethrows is the original one.
        /// </summary>
        private static void TryCloseDocument(PartDocument document)
        {
            try
            {
                document.Close(true);
            }
            catch
            {
            }
        }
    }
}
