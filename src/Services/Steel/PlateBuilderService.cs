/*
 * Builds a plate as its own part file from an EndplatePlacement, working in the plate's own X/Y
 * coordinates. CreatePlatePart opens a hidden metric part, sketches the outline from OutlineSteps,
 * Outline or the plain extents in that order of preference, adds a circle per hole centre, and
 * extrudes the sketch by the plate thickness as a new body. It then assigns material, writes the
 * part number and description, and saves under partNumber in saveFolder. DrawSteps and DrawOutline
 * chain each sketch entity onto the previous one's end point so the profile closes. Any failure
 * after the document exists closes it unsaved and rethrows.
 */
using System.IO;
using Inventor;
using GalnoNia.Core;
using Path = System.IO.Path;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Builds an endplate as a stand-alone part document that can later be placed into an
    /// assembly like any other part.
    /// </summary>
    public sealed class PlateBuilderService
    {
        public PartDocument CreatePlatePart(
            EndplatePlacement placement,
            string description,
            string materialName,
            string partNumber,
            string saveFolder)
        {
            if (placement == null)
                throw new System.ArgumentNullException(nameof(placement));

            // A zero or negative span, e.g. MinXCm = 5 and MaxXCm = 5, would leave nothing to
            // extrude, so it is refused before any document is created.
            if (placement.WidthCm <= 0 || placement.HeightCm <= 0)
                throw new System.InvalidOperationException("The plate has no area. Check the edge distances.");

            Directory.CreateDirectory(saveFolder);

            Inventor.Application app = AddInContext.App;
            string template = app.FileManager.GetTemplateFile(
                DocumentTypeEnum.kPartDocumentObject,
                SystemOfMeasureEnum.kMetricSystemOfMeasure,
                DraftingStandardEnum.kDefault_DraftingStandard);
            // The active document is captured before Add so that TryReactivate can hand focus back
            // to it once the new part is opened hidden.
            _Document parentDocument = app.ActiveDocument;

            PartDocument partDocument = (PartDocument)app.Documents.Add(DocumentTypeEnum.kPartDocumentObject, template, false);
            AddInContext.TryReactivate(parentDocument);

            try
            {
                PartComponentDefinition definition = partDocument.ComponentDefinition;
                // The placement's extents and hole centres are used directly as sketch coordinates
                // on this plane, so the plate's local origin becomes the part's origin.
                PlanarSketch sketch = definition.Sketches.Add(definition.WorkPlanes[3], false);
                TransientGeometry tg = app.TransientGeometry;

                // Each outline source needs at least three entries to enclose an area; below that,
                // the next source is tried.
                if (placement.OutlineSteps.Count >= 3)
                {
                    DrawSteps(sketch, placement.OutlineSteps);
                }
                else if (placement.Outline.Count >= 3)
                {
                    DrawOutline(sketch, placement.Outline);
                }
                else
                {
                    // A plain rectangle over the plate's extents.
                    sketch.SketchLines.AddAsTwoPointRectangle(
                        tg.CreatePoint2d(placement.MinXCm, placement.MinYCm),
                        tg.CreatePoint2d(placement.MaxXCm, placement.MaxYCm));
                }

                // With the outline closed, each circle forms a void in the profile that
                // AddForSolid picks up, so the holes are cut by the same extrude.
                foreach (Inventor.Point2d center in placement.HoleCentres)
                    sketch.SketchCircles.AddByCenterRadius(center, placement.HoleRadiusCm);

                // Extrude the profile through the plate thickness as a new body.
                ExtrudeFeatures extrudes = definition.Features.ExtrudeFeatures;
                ExtrudeDefinition extrude = extrudes.CreateExtrudeDefinition(
                    sketch.Profiles.AddForSolid(true),
                    PartFeatureOperationEnum.kNewBodyOperation);
                extrude.SetDistanceExtent(placement.ThicknessCm, PartFeatureExtentDirectionEnum.kPositiveExtentDirection);
                extrudes.Add(extrude);

                if (!string.IsNullOrWhiteSpace(materialName))
                    _materialService.AssignMaterial(partDocument, materialName);

                ApplyProperties(partDocument, partNumber, description);
                // The part is updated before saving so the file holds the rebuilt body and
                // properties.
                partDocument.Update2(true);

                partDocument.SaveAs(Path.Combine(saveFolder, partNumber + ".ipt"), false);
                return partDocument;
            }
            catch
            {
                TryCloseDocument(partDocument);
                throw;
            }
        }

        /// <summary>
        /// Draws the steps in order, each from the previous step's end; the last step closes
        /// on the first point drawn, as <see cref="DrawOutline"/> does.
        /// </summary>
        private static void DrawSteps(PlanarSketch sketch, System.Collections.Generic.IReadOnlyList<OutlineStep> steps)
        {
            SketchPoint firstPoint = null;
            SketchPoint previousPoint = null;

            for (int i = 0; i < steps.Count; i++)
            {
                OutlineStep step = steps[i];
                bool isLast = i == steps.Count - 1;
                // Step i starts where step i-1 ended; for i = 0 the index wraps to the last step,
                // so with steps A, B, C, D the first side runs from D.To to A.To.
                Inventor.Point2d start = steps[(i - 1 + steps.Count) % steps.Count].To;
                // Reusing the previous sketch point instead of a fresh position joins the
                // entities, which a closed profile needs.
                object startRef = previousPoint != null ? (object)previousPoint : start;
                // Only the last step ends on the first point drawn; e.g. D runs from C.To back to
                // that point instead of creating a second point at D.To.
                object endRef = isLast && firstPoint != null ? (object)firstPoint : (object)step.To;

                if (step.IsArc)
                {
                    SketchArc arc = sketch.SketchArcs.AddByCenterStartEndPoint(step.Centre, startRef, endRef, step.CounterClockwise);
                    // The arc's start and end sketch points are not assumed to match the order
                    // passed in, so each end is picked by closeness to the position it should sit
                    // at.
                    if (firstPoint == null)
                        firstPoint = Nearer(arc.StartSketchPoint, arc.EndSketchPoint, start);
                    previousPoint = Nearer(arc.EndSketchPoint, arc.StartSketchPoint, step.To);
                }
                else
                {
                    SketchLine line = sketch.SketchLines.AddByTwoPoints(startRef, endRef);
                    if (firstPoint == null)
                        firstPoint = line.StartSketchPoint;
                    previousPoint = line.EndSketchPoint;
                }
            }
        }

        /// <summary>
        /// Of an arc's two end points, the one closer to the wanted position, so the next
        /// step continues from the right end.
        /// </summary>
        private static SketchPoint Nearer(SketchPoint first, SketchPoint second, Inventor.Point2d wanted)
        {
            double d1 = Distance(first, wanted);
            double d2 = Distance(second, wanted);
            // On a tie the first point is returned.
            return d1 <= d2 ? first : second;
        }

        private static double Distance(SketchPoint point, Inventor.Point2d wanted)
        {
            double dx = point.Geometry.X - wanted.X;
            double dy = point.Geometry.Y - wanted.Y;
            // This is the squared distance, which is enough for the comparison in Nearer and skips
            // the square root.
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Straight sides only, each from the previous line's end point; the closing line
        /// reuses the first line's start point.
        /// </summary>
        private static void DrawOutline(PlanarSketch sketch, System.Collections.Generic.IReadOnlyList<Inventor.Point2d> outline)
        {
            SketchPoint firstPoint = null;
            SketchPoint previousPoint = null;

            for (int i = 0; i < outline.Count; i++)
            {
                bool isLast = i == outline.Count - 1;
                // The first line starts at outline[0]; every later line starts on the previous
                // line's end point.
                object start = (object)previousPoint ?? outline[i];
                object end = isLast && firstPoint != null ? (object)firstPoint : (object)outline[(i + 1) % outline.Count];

                SketchLine line = sketch.SketchLines.AddByTwoPoints(start, end);
                if (firstPoint == null)
                    firstPoint = line.StartSketchPoint;
                previousPoint = line.EndSketchPoint;
            }
        }

        private static void ApplyProperties(PartDocument partDocument, string partNumber, string description)
        {
            try
            {
                // A missing property set or property lands in the catch, leaving the part saved
                // without these values.
                PropertySet designTracking = partDocument.PropertySets["Design Tracking Properties"];
                designTracking["Part Number"].Value = partNumber;
                designTracking["Description"].Value = description;
            }
            catch
            {
                // File properties are nice-to-have, not worth losing the part over.
            }
        }

        private static void TryCloseDocument(PartDocument document)
        {
            // Passing true closes the document without saving its changes.
            try { document.Close(true); }
            catch { /* the part never opened properly, there is nothing to close. */ }
        }

        private readonly MaterialService _materialService = new MaterialService();
    }
}
