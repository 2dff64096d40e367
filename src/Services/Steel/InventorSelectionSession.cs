using System;
using System.Collections.Generic;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Base for the hover/point-to-pick sessions used by the beam flows. Wires up the common
    /// Inventor InteractionEvents/SelectEvents lifecycle plus hover tracking; subclasses decide
    /// what counts as pickable, what to do with a picked entity, and how hover feedback is presented.
    /// </summary>
    public abstract partial class InventorSelectionSession : IDisposable
    {
        private Inventor.InteractionEvents _interactionEvents;
        private Inventor.SelectEvents _selectEvents;

        public bool IsActive { get; private set; }

        /// <summary>Raised after any successful picks/unpicks that changed the selected set.</summary>
        public event EventHandler SelectionChanged;

        /// <summary>Raised whenever the hovered entity changes (or is cleared).</summary>
        public event EventHandler HoverChanged;

        public event EventHandler Stopped;

        /// <summary>Clears everything picked so far (escape key, or a fresh run).</summary>
        public abstract void ClearSelection();

        protected abstract string StatusBarText { get; }
        protected abstract IEnumerable<Inventor.SelectionFilterEnum> Filters { get; }

        protected abstract bool Accept(object entity);

        /// <summary>Adds the picked entity; returns false if it was already picked / unusable.</summary>
        protected abstract bool AddEntity(object entity);

        protected abstract bool RemoveEntity(object entity);

        /// <summary>
        /// Records the hover target. Returns true when the hover actually changed. The base
        /// class provides nothing for this - sessions that don't need hover feedback
        /// simply don't override it.
        /// </summary>
        protected virtual bool SetHover(object entity)
        {
            return false;
        }

        public void Stop()
        {
            if (!IsActive)
                return;

            // IsActive is cleared before the events stop, so a terminate callback triggered during
            // the stop cannot raise Stopped a second time through the guard.
            IsActive = false;

            // Stop can be called after Inventor has already ended the interaction; the catch keeps
            // cleanup going.
            try
            {
                _interactionEvents?.Stop();
            }
            catch
            {
                // already stopped by the application (e.g. they started another command)
            }

            DetachHandlers();
            Stopped?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Stop();
        }

        protected void RaiseSelectionChanged()
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseHoverChanged()
        {
            HoverChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SelectEvents_OnPreSelect(
            ref object preSelectEntity,
            out bool doHighlight,
            ref Inventor.ObjectCollection morePreSelectEntities,
            Inventor.SelectionDeviceEnum selectionDevice,
            Inventor.Point modelPosition,
            Inventor.Point2d viewPosition,
            Inventor.View view)
        {
            // Only entities the session accepts get Inventor's pre-select highlight.
            doHighlight = false;

            try
            {
                // Accept runs on every pre-select; an exception there only disables the highlight
                // and never breaks the pick.
                doHighlight = Accept(preSelectEntity);
            }
            catch
            {
                doHighlight = false;
            }
        }

        private void SelectEvents_OnPreSelectMouseMove(object preSelectEntity, Inventor.Point modelPosition,
            Inventor.Point2d viewPosition, Inventor.View view)
        {
            // Notify only when the hover actually changed.
            var entity = Accept(preSelectEntity) ? preSelectEntity : null;
            if (SetHover(entity))
                RaiseHoverChanged();
        }

        private void SelectEvents_OnStopPreSelect(Inventor.Point modelPosition, Inventor.Point2d viewPosition,
            Inventor.View view)
        {
            if (SetHover(null))
                RaiseHoverChanged();
        }

        private void SelectEvents_OnSelect(
            Inventor.ObjectsEnumerator justSelectedEntities,
            Inventor.SelectionDeviceEnum selectionDevice,
            Inventor.Point modelPosition,
            Inventor.Point2d viewPosition,
            Inventor.View view)
        {
            bool changed = false;

            // Only entities that are both accepted and newly added count, so one SelectionChanged
            // is raised per batch, and none when nothing changed.
            foreach (object entity in justSelectedEntities)
            {
                if (Accept(entity) && AddEntity(entity))
                    changed = true;
            }

            if (changed)
                RaiseSelectionChanged();
        }

        private void SelectEvents_OnUnSelect(
            Inventor.ObjectsEnumerator unSelectedEntities,
            Inventor.SelectionDeviceEnum selectionDevice,
            Inventor.Point modelPosition,
            Inventor.Point2d viewPosition,
            Inventor.View view)
        {
            bool changed = false;

            foreach (object entity in unSelectedEntities)
            {
                // Entities are not run through Accept here; RemoveEntity returns false for
                // anything it does not hold.
                if (RemoveEntity(entity))
                    changed = true;
            }

            if (changed)
                RaiseSelectionChanged();
        }

        /// <summary>
        /// Inventor ended the interaction itself, so the state is reset directly; the terminate that
        /// Stop itself causes finds IsActive already cleared and does nothing.
        /// </summary>
        private void InteractionEvents_OnTerminate()
        {
            if (!IsActive)
                return;

            IsActive = false;
            DetachHandlers();
            Stopped?.Invoke(this, EventArgs.Empty);
        }
    }
}
