using System;
using System.Collections.Generic;
using GalnoNia.Models.Steel;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Draws live non-transacting preview geometry in the assembly view for the currently selected or
    /// hovered beam line(s). The caller decides when a refresh is needed (initial pick, hover change,
    /// preview-relevant dialog field change) rather than refreshing on every mouse move.
    /// </summary>
    public sealed class BeamPreviewService : IDisposable
    {
        private const string PreviewClientId = "GalnoNiaBeamPreview";
        private const string TranslucentStyleName = "GalnoNia Preview (Green)";
        private const double PreviewOpacity = 0.55;
        /// <summary>
        /// Candidate source styles, tried in order; the first one the document has is copied to
        /// make the translucent style.
        /// </summary>
        private static readonly string[] PreviewStyleNames = { "Green", "Green (Flat)", "Yellow", "Smooth Green" };

        private Inventor.ClientGraphics _clientGraphics;
        private Inventor.AssemblyDocument _assemblyDocument;

        public void Attach(Inventor.AssemblyDocument assemblyDocument)
        {
            // Attaching clears first, so graphics from a previous document are swept from the new
            // one as well.
            _assemblyDocument = assemblyDocument ?? throw new ArgumentNullException(nameof(assemblyDocument));
            Clear();
        }

        /// <summary>
        /// Rebuilds the preview from scratch: clears whatever was drawn before, then draws one
        /// translucent ghost of the chosen profile, aligned to each given line. Call this on discrete
        /// events (pick/hover change, dialog field change), not on every mouse move.
        /// </summary>
        public void UpdatePreview(IEnumerable<BeamLine> selectedLines, BeamLine hoverLine,
            SteelProfileFamily family, SteelProfileSize size, BeamPlacementOptions options)
        {
            Clear();

            // With nothing valid to draw, the view is still repainted so the graphics cleared
            // above disappear from screen.
            if (_assemblyDocument == null || family == null || size == null || options == null)
            {
                RefreshView();
                return;
            }

            try
            {
                // Every preview lives under one client id, which lets Clear find leftovers by id
                // even after this reference is lost.
                _clientGraphics = _assemblyDocument.NonTransactingClientGraphicsCollection.Add(PreviewClientId);
            }
            catch
            {
                RefreshView();
                return;
            }

            var renderStyle = FindPreviewStyle();

            var lines = CollectLines(selectedLines, hoverLine);
            // Client graphics node ids start at 1 and must be unique within the collection, so
            // each line gets the next number.
            int nodeIndex = 1;

            // Lines are passed through the orientation resolver as a group, so each beam's
            // orientation may depend on the others.
            foreach (var line in BeamOrientationResolver.Resolve(lines))
            {
                try
                {
                    AddPreviewBody(nodeIndex++, line, family, size, options, renderStyle);
                }
                catch
                {
                    // isolate a single failure - one bad line never aborts the rest of the preview
                }
            }

            RefreshView();
        }

        public void Clear()
        {
            if (_clientGraphics != null)
            {
                try
                {
                    _clientGraphics.Delete();
                }
                catch
                {
                    // already deleted / view gone
                }

                _clientGraphics = null;
            }

            // Also sweep any leftover preview graphics that weren't cleaned up.
            if (_assemblyDocument == null)
                return;

            try
            {
                var collection = _assemblyDocument.NonTransactingClientGraphicsCollection;
                // Iterates backwards because Delete removes items from the 1-based collection;
                // going forwards would skip entries.
                for (int i = collection.Count; i >= 1; i--)
                {
                    var existing = collection[i];
                    if (string.Equals(existing.ClientId, PreviewClientId, StringComparison.OrdinalIgnoreCase))
                        existing.Delete();
                }
            }
            catch
            {
                // graphics collection may be unavailable mid-close
            }
        }

        /// <summary>Removes the preview and repaints once - meant for session end / cancel, not mouse-move.</summary>
        public void ClearAndRefresh()
        {
            Clear();
            RefreshView();
        }

        public void Dispose()
        {
            ClearAndRefresh();
            _assemblyDocument = null;
        }

        private void RefreshView()
        {
            try
            {
                GalnoNia.Core.AddInContext.App.ActiveView?.Update();
            }
            catch
            {
                // preview cleanup must not fail the session
            }
        }

        private Inventor.RenderStyle FindPreviewStyle()
        {
            try
            {
                // Indexing a missing style name throws, so the catch is the "not found" path and
                // not an error.
                return _assemblyDocument.RenderStyles[TranslucentStyleName];
            }
            catch
            {
                // not created yet - make one now
            }

            var source = FindNamedStyle();
            if (source == null)
                return null;

            try
            {
                // The style is copied, not changed in place, so shared document styles keep their
                // own opacity. The copy is saved under a fixed name, so later calls find it
                // directly.
                var copy = source.Copy(TranslucentStyleName);
                copy.Opacity = PreviewOpacity;
                return copy;
            }
            catch
            {
                // If the copy cannot be made, the opaque source style is still used, so the ghost
                // stays visible.
                return source;
            }
        }

        private Inventor.RenderStyle FindNamedStyle()
        {
            foreach (var name in PreviewStyleNames)
            {
                try
                {
                    return _assemblyDocument.RenderStyles[name];
                }
                catch
                {
                    // style name not present in this document - continue to the next candidate
                }
            }

            return null;
        }

        private void AddPreviewBody(int nodeId, BeamLine line, SteelProfileFamily family, SteelProfileSize size,
            BeamPlacementOptions options, Inventor.RenderStyle renderStyle)
        {
            var adjustedLine = BeamPlacementMath.ApplyPlacementOffsets(line, options);
            // Lines of 0.1 mm or less after offsets are skipped, so near-zero lines produce no
            // degenerate body.
            if (adjustedLine.LengthMm <= 0.1)
                return;

            var body = CreatePreviewBody(family, size, adjustedLine, options);
            if (body == null)
                return;

            var node = _clientGraphics.AddNode(nodeId);
            var surface = node.AddSurfaceGraphics(body);
            // BurnThrough and the raised depth priority keep the ghost visible through existing
            // geometry it lies inside.
            surface.BurnThrough = true;
            surface.DepthPriority = 10;

            if (renderStyle != null)
            {
                try
                {
                    node.RenderStyle = renderStyle;
                }
                catch
                {
                    // style can't be applied to this node - the unstyled ghost is still visible
                }
            }
        }

        private static Inventor.SurfaceBody CreatePreviewBody(SteelProfileFamily family, SteelProfileSize size,
            BeamLine line, BeamPlacementOptions options)
        {
            // LengthMm / 10 gives cm: a 1500 mm line becomes a 150 cm body. The body is built at
            // the origin along +Z and only then moved onto the line by the transform.
            var body = BeamPreviewBodyBuilder.Create(family, size, line.LengthMm / 10.0);
            if (body == null)
                return null;

            var matrix = BeamPlacementMath.BuildBeamTransform(line, options);
            GalnoNia.Core.AddInContext.App.TransientBRep.Transform(body, matrix);
            return body;
        }

        private static List<BeamLine> CollectLines(IEnumerable<BeamLine> selectedLines, BeamLine hoverLine)
        {
            // The copy means adding the hover line never changes the caller's collection; a null
            // selection counts as empty.
            var lines = selectedLines == null ? new List<BeamLine>() : new List<BeamLine>(selectedLines);

            // A hover line that matches a selected line within tolerance is not added again, so no
            // beam is drawn twice.
            if (hoverLine != null && !ContainsLine(lines, hoverLine))
                lines.Add(hoverLine);

            return lines;
        }

        private static bool ContainsLine(IEnumerable<BeamLine> lines, BeamLine candidate)
        {
            if (lines == null)
                return false;

            foreach (var line in lines)
            {
                // A line is a duplicate only if both endpoints match in the same direction; a
                // reversed line counts as different.
                if (System.Math.Abs(line.StartX - candidate.StartX) < 0.000001 &&
                    System.Math.Abs(line.StartY - candidate.StartY) < 0.000001 &&
                    System.Math.Abs(line.StartZ - candidate.StartZ) < 0.000001 &&
                    System.Math.Abs(line.EndX - candidate.EndX) < 0.000001 &&
                    System.Math.Abs(line.EndY - candidate.EndY) < 0.000001 &&
                    System.Math.Abs(line.EndZ - candidate.EndZ) < 0.000001)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
