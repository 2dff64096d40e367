/*
 * Draws preview geometry as client graphics in an assembly document's non-transacting collections,
 * all under one client id. Attach sets the document and clears it. Show draws whole surface
 * bodies, and ShowOutlines draws their edges as line strips backed by a graphics data set. Each of
 * these calls begins with Clear, so only the latest call's graphics remain. Clear deletes the held
 * objects and also sweeps every collection carrying the same client id. The render style is looked
 * up by its own name first, or built once by copying a base style and setting its opacity and
 * colour. Most failures are caught, so a failed preview only means less is drawn.
 */
using System;
using System.Collections.Generic;
using Inventor;
using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Shows transient geometry in an assembly document without entering edit mode.
    ///
    /// Graphics are created in the document's non-transactive collections with a
    /// stable client id, so cancelling a command leaves nothing behind. Call
    /// <see cref="ClearAndRefresh"/> when the page stops needing them.
    /// </summary>
    public sealed class TransientPreview : IDisposable
    {
        /// <summary>
        /// Key for both collections and for the sweep in Clear, compared without regard to case.
        /// </summary>
        private readonly string _clientId;
        /// <summary>
        /// Name of the document render style that is looked up first and, if missing, created as a
        /// copy.
        /// </summary>
        private readonly string _styleName;
        /// <summary>
        /// Base style names tried in order; the first one the document has is used.
        /// </summary>
        private readonly string[] _baseStyleNames;
        /// <summary>
        /// Applied only to the copied style, never to the base.
        /// </summary>
        private readonly double _opacity;
        /// <summary>
        /// Null keeps the base style's colour, and also rules out falling back to an arbitrary
        /// style in FindPreviewStyle.
        /// </summary>
        private readonly (byte R, byte G, byte B)? _colour;
        private const double DefaultOpacity = 0.55;

        // Line weight of the outline strips.
        private const double OutlineWeight = 0.1;

        /// <summary>
        /// Graphics from the latest Show or ShowOutlines call; null when nothing is drawn.
        /// </summary>
        private ClientGraphics _clientGraphics;
        /// <summary>
        /// Set only by ShowOutlines, which needs a coordinate set for its line strips.
        /// </summary>
        private GraphicsDataSets _dataSets;
        /// <summary>
        /// Null until Attach and after Dispose; while it is null, Show and ShowOutlines only
        /// refresh the view.
        /// </summary>
        private AssemblyDocument _assemblyDocument;

        /// <summary>
        /// Render styles tried in order as the base of the preview style.
        /// </summary>
        public static readonly string[] GreenStyleNames =
        {
            "Green",
            "Green (Flat)",
            "Smooth Green",
            "Yellow",
        };

        /// <summary>
        /// Base style names used by ForBolts.
        /// </summary>
        public static readonly string[] BlackStyleNames =
        {
            "Black",
            "Black (Flat)",
            "Smooth Black",
            "Dark Grey",
            "Grey",
        };

        /// <summary>
        /// Base style names used by ForPlates.
        /// </summary>
        public static readonly string[] BlueStyleNames =
        {
            "Blue",
            "Blue (Flat)",
            "Smooth Blue",
            "Violet",
            "Purple",
        };

        /// <summary>
        /// Colour that ForPlates passes in to override the base style's colour.
        /// </summary>
        public static readonly (byte R, byte G, byte B) PlateBlue = (60, 110, 230);

        /// <summary>
        /// Colour that ForBolts passes in to override the base style's colour.
        /// </summary>
        public static readonly (byte R, byte G, byte B) BoltBlack = (45, 45, 55);

        /// <param name="colour">
        /// What to draw in, overriding the base style's colour.
        /// </param>
        public TransientPreview(
            string clientId,
            string styleName = "GalnoNia Preview (Green)",
            string[] baseStyleNames = null,
            double opacity = DefaultOpacity,
            (byte R, byte G, byte B)? colour = null)
        {
            // A client id is required because every delete and sweep matches on it.
            _clientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            _styleName = styleName;
            // Null falls back to the green names.
            _baseStyleNames = baseStyleNames ?? GreenStyleNames;
            _opacity = opacity;
            _colour = colour;
        }

        /// <summary>
        /// An opaque, dark preview for bolts.
        /// </summary>
        public static TransientPreview ForBolts(string clientId) => new TransientPreview(
            clientId,
            "GalnoNia Preview (Bolt)",
            BlackStyleNames,
            opacity: 1.0,
            colour: BoltBlack);

        /// <summary>
        /// A semi-transparent preview at the default opacity, with its own style name so it does
        /// not share a style with bolts.
        /// </summary>
        public static TransientPreview ForPlates(string clientId) => new TransientPreview(
            clientId,
            "GalnoNia Preview (Blue)",
            BlueStyleNames,
            opacity: DefaultOpacity,
            colour: PlateBlue);

        public void Attach(AssemblyDocument assemblyDocument)
        {
            _assemblyDocument = assemblyDocument
                ?? throw new ArgumentNullException(nameof(assemblyDocument));

            // Clearing straight away sweeps any leftover graphics with this client id from the
            // newly attached document.
            Clear();
        }

        public void Show(IEnumerable<SurfaceBody> bodies)
        {
            // Each call replaces what was drawn before.
            Clear();

            if (_assemblyDocument == null || bodies == null)
            {
                // The view is still refreshed so that the graphics just cleared disappear.
                RefreshView();
                return;
            }

            try
            {
                // If creating the collection throws, nothing is drawn.
                _clientGraphics = _assemblyDocument.NonTransactingClientGraphicsCollection.Add(
                    _clientId);
            }
            catch
            {
                // A preview that can't be drawn is not worth failing over.
                RefreshView();
                return;
            }

            // Looked up once for all bodies; when it is null, the nodes keep their default look.
            var style = FindPreviewStyle();
            int index = 1;

            foreach (var body in bodies)
            {
                if (body == null)
                {
                    continue;
                }

                try
                {
                    // index++ runs before AddNode does, so an id is used up even if that node then
                    // fails, and ids stay unique.
                    var node = _clientGraphics.AddNode(index++);

                    var graphics = node.AddSurfaceGraphics(body);
                    // Burn-through together with a raised depth priority keeps the preview visible
                    // in front of other geometry.
                    graphics.BurnThrough = true;
                    graphics.DepthPriority = 10;

                    if (style != null)
                    {
                        node.RenderStyle = style;
                    }
                }
                catch
                {
                    // One body that won't draw shouldn't block the rest.
                }
            }

            RefreshView();
        }

        /// <summary>
        /// Draws only the bodies' edges, one line strip per body, drawn
        /// through whatever geometry lies in front of them.
        /// </summary>
        public void ShowOutlines(IEnumerable<SurfaceBody> bodies)
        {
            Clear();

            if (_assemblyDocument == null || bodies == null)
            {
                RefreshView();
                return;
            }

            try
            {
                _clientGraphics = _assemblyDocument.NonTransactingClientGraphicsCollection.Add(_clientId);
                // Both collections use the same id, so the sweep in Clear finds both.
                _dataSets = _assemblyDocument.NonTransactingGraphicsDataSetsCollection.Add(_clientId);
            }
            catch
            {
                // Removes whichever of the two collections was created before the failure.
                Clear();
                RefreshView();
                return;
            }

            var style = FindPreviewStyle();
            int node = 1;
            // Node ids and coordinate-set ids are counted apart, because a body with no usable
            // edges takes neither.
            int set = 1;

            foreach (var body in bodies)
            {
                if (body == null)
                {
                    continue;
                }

                try
                {
                    // One line-strip graphics per body, holding all of its edges.
                    var points = new List<double>();
                    var lengths = new List<int>();

                    foreach (Edge edge in body.Edges)
                    {
                        // Each edge adds its flattened x,y,z points and one length. For example,
                        // edges of 5 and 3 points give 24 doubles and lengths {5, 3}, so the strip
                        // breaks between edges instead of joining them.
                        AppendEdge(edge, points, lengths);
                    }

                    if (lengths.Count == 0)
                    {
                        // No strokes at all, so no set or node is created and no id is used.
                        continue;
                    }

                    // One coordinate set holds every edge of the body as a single flat x,y,z
                    // array.
                    var coordinateSet = _dataSets.CreateCoordinateSet(set++);
                    var coordinates = points.ToArray();
                    coordinateSet.PutCoordinates(ref coordinates);

                    var graphicsNode = _clientGraphics.AddNode(node++);
                    var strip = graphicsNode.AddLineStripGraphics();
                    strip.CoordinateSet = coordinateSet;

                    var stripLengths = lengths.ToArray();
                    // The strip lengths split that array back into one polyline per edge.
                    strip.PutStripLengths(ref stripLengths);

                    strip.LineWeight = OutlineWeight;
                    strip.BurnThrough = true;
                    strip.DepthPriority = 10;

                    if (style != null)
                    {
                        graphicsNode.RenderStyle = style;
                    }
                }
                catch
                {
                }
            }

            RefreshView();
        }

        private static void AppendEdge(Edge edge, List<double> points, List<int> lengths)
        {
            try
            {
                var evaluator = edge.Evaluator;
                evaluator.GetParamExtents(out double start, out double end);

                // 0.02 cm, which is 0.2 mm.
                evaluator.GetStrokes(start, end, 0.02, out int count, out double[] coordinates);

                // Fewer than two points cannot form a segment, and a short array cannot supply
                // count triples, so the edge is skipped.
                if (count < 2 || coordinates == null || coordinates.Length < count * 3)
                {
                    return;
                }

                // Only the first count triples are copied; any values past them are ignored.
                for (int i = 0; i < count * 3; i++)
                {
                    points.Add(coordinates[i]);
                }

                lengths.Add(count);
            }
            catch
            {
                // Anything that throws here is one edge this preview can do without.
            }
        }

        public void Clear()
        {
            if (_dataSets != null)
            {
                // Each delete has its own try, so a failed delete still lets the reference be
                // dropped.
                try { _dataSets.Delete(); } catch { }
                _dataSets = null;
            }

            if (_clientGraphics != null)
            {
                try { _clientGraphics.Delete(); } catch { }
                _clientGraphics = null;
            }

            if (_assemblyDocument == null)
            {
                return;
            }

            // Sweep anything still left in the document under the same client
            // id, such as graphics an earlier session never deleted.
            try
            {
                var collections = _assemblyDocument.NonTransactingClientGraphicsCollection;
                // Runs from Count down to 1 because deleting from this 1-based collection shifts
                // the items that come after.
                for (int i = collections.Count; i >= 1; i--)
                {
                    var client = collections[i];
                    if (string.Equals(client.ClientId, _clientId, StringComparison.OrdinalIgnoreCase))
                    {
                        client.Delete();
                    }
                }
            }
            catch { }

            // A separate try, so a failure in the graphics sweep does not stop the data-set sweep.
            try
            {
                var sets = _assemblyDocument.NonTransactingGraphicsDataSetsCollection;
                for (int i = sets.Count; i >= 1; i--)
                {
                    var client = sets[i];
                    if (string.Equals(client.ClientId, _clientId, StringComparison.OrdinalIgnoreCase))
                    {
                        client.Delete();
                    }
                }
            }
            catch { }
        }

        public void ClearAndRefresh()
        {
            // Clear alone does not refresh the view, so the old graphics would stay on screen
            // until the next update.
            Clear();
            RefreshView();
        }

        public void Dispose()
        {
            ClearAndRefresh();
            // Dropped after clearing, so any later Show only refreshes the view.
            _assemblyDocument = null;
        }

        private void RefreshView()
        {
            try
            {
                // With no active view there is nothing to update.
                AddInContext.App.ActiveView?.Update();
            }
            catch
            {
                // A view that can't be refreshed is not worth failing over.
            }
        }

        /// <summary>
        /// Tries the style's own name, then the base names, then (only when a colour is set) the
        /// document's first style. For example, the first ForBolts call finds no "GalnoNia Preview
        /// (Bolt)" and copies "Black" if it exists, with opacity 1.0 and the bolt colour; later
        /// calls find that copy by name.
        /// </summary>
        private RenderStyle FindPreviewStyle()
        {
            // Once we've created our own, reuse it without worrying which
            // base it was built from.
            try
            {
                return _assemblyDocument.RenderStyles[_styleName];
            }
            catch
            {
            }

            // With no colour set and no named base found, null is returned and nodes keep their
            // default look.
            var baseStyle = FindNamedStyle() ?? (_colour == null ? null : AnyStyle());
            if (baseStyle == null)
            {
                return null;
            }

            // Copy the base under our own name so its opacity and colour can
            // be set without touching the base itself.
            try
            {
                var copy = baseStyle.Copy(_styleName);
                copy.Opacity = _opacity;
                Recolour(copy);
                return copy;
            }
            catch
            {
                // If copying fails, the base is used unchanged, without the opacity or colour.
                return baseStyle;
            }
        }

        private void Recolour(RenderStyle style)
        {
            if (_colour == null)
            {
                return;
            }

            try
            {
                // Diffuse and ambient are given the same colour; if this throws, the copy keeps
                // the base's colour but still has the new opacity.
                style.SetDiffuseColor(_colour.Value.R, _colour.Value.G, _colour.Value.B);
                style.SetAmbientColor(_colour.Value.R, _colour.Value.G, _colour.Value.B);
            }
            catch
            {
            }
        }

        private RenderStyle AnyStyle()
        {
            try
            {
                // Render styles are indexed from 1.
                return _assemblyDocument.RenderStyles.Count > 0
                    ? _assemblyDocument.RenderStyles[1]
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private RenderStyle FindNamedStyle()
        {
            foreach (var name in _baseStyleNames)
            {
                try
                {
                    // The indexer throws for a missing name; that is caught and the next name is
                    // tried, so the first name found wins.
                    return _assemblyDocument.RenderStyles[name];
                }
                catch
                {
                }
            }

            return null;
        }
    }
}
