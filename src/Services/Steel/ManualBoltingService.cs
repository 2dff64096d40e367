using System;
using System.Collections.Generic;
using Inventor;

using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Bolts picked holes. The placement itself lives in <see cref="BoltService"/>;
    /// this class merges the picks and tags every bolt of a run with one connection id.
    /// </summary>
    public sealed class ManualBoltingService
    {
        // A suggested bolt is this much smaller than its hole.
        private const double HoleClearanceMm = 2.0;

        private readonly BoltService _boltService = new BoltService();

        /// <summary>The service that places the bolts.</summary>
        public BoltService Bolts => _boltService;

        /// <summary>A bolt diameter that fits a hole of the given diameter, never below 1mm.</summary>
        public static double SuggestBoltDiameterMm(double holeDiameterMm) => Math.Max(1, holeDiameterMm - HoleClearanceMm);

        /// <summary>
        /// Places one bolt in each hole.
        /// </summary>
        public int PlaceBolts(IReadOnlyList<BoltHole> holes, double boltDiameterMm, double gripMm, bool flip)
        {
            // Checked before touching the document, so bad input never starts a run.
            if (holes == null || holes.Count == 0) throw new InvalidOperationException("Select at least one hole to bolt.");
            if (boltDiameterMm <= 0) throw new InvalidOperationException("The bolt diameter must be greater than zero.");
            if (gripMm <= 0) throw new InvalidOperationException("The grip length must be greater than zero.");

            AssemblyDocument assembly = AddInContext.App.ActiveDocument as AssemblyDocument
                ?? throw new InvalidOperationException("Open an assembly (.iam) to place bolts.");

            // One id stamped on every bolt in this run, so the run groups back into a
            // single connection.
            string connectionId = Guid.NewGuid().ToString("N");

            // Coaxial picks are one hole: collapse them so each gets one bolt.
            List<BoltHole> distinct = BoltHole.Merge(holes);

            using (SuspendScreenUpdates())
            {
                int count = _boltService.PlaceBoltsInHoles(
                    assembly.ComponentDefinition, distinct, boltDiameterMm, gripMm, flip,
                    placed => ConnectionService.TagConnectionPart(placed, connectionId, "ManualBolting"));
                // Runs while screen updates are still off, so the rebuild also repaints once.
                assembly.Update2(true);
                return count;
            }
        }

        /// <summary>
        /// Stops Inventor repainting as each bolt arrives. Disposed around the whole
        /// placement so a run of forty bolts produces one refresh, not forty.
        /// </summary>
        private static IDisposable SuspendScreenUpdates() => new ScreenUpdateScope();

        private sealed class ScreenUpdateScope : IDisposable
        {
            /// <summary>
            /// Stays false when reading the setting failed, so Dispose may turn updating off.
            /// </summary>
            private readonly bool _previous;

            public ScreenUpdateScope()
            {
                try
                {
                    _previous = AddInContext.App.ScreenUpdating;
                    AddInContext.App.ScreenUpdating = false;
                }
                catch
                {
                    // Screen updating is cosmetic; never let it block the placement.
                }
            }

            public void Dispose()
            {
                // Restores the earlier state rather than forcing updates on, so nested scopes keep
                // an outer suspension.
                try { AddInContext.App.ScreenUpdating = _previous; }
                catch { }
            }
        }
    }
}
