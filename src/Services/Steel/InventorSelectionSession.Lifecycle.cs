/*
 * Starts an Inventor picking interaction for the session and undoes its wiring when that fails.
 * Start creates interaction events from the command manager, applies the session's status text and
 * filters, and subscribes the session's pre-select, select, unselect and terminate handlers. It
 * then starts the interaction and marks the session active. DetachHandlers removes those
 * subscriptions and drops both event references, so a later Start can begin again from scratch.
 */
using System;
using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    public abstract partial class InventorSelectionSession
    {
        /// <summary>
        /// Starts picking with this session's filters; does nothing while already active. Throws an
        /// exception with a readable message when the interaction cannot be started.
        /// </summary>
        public void Start()
        {
            if (IsActive)
                return;

            // This check runs before any event object is created, so a missing application throws
            // without anything to detach.
            Inventor.Application app = AddInContext.App
                ?? throw new InvalidOperationException("Inventor is not available, so picking cannot start.");

            try
            {
                _interactionEvents = app.CommandManager.CreateInteractionEvents();
                _interactionEvents.StatusBarText = StatusBarText;
                _selectEvents = _interactionEvents.SelectEvents;
                foreach (Inventor.SelectionFilterEnum filter in Filters)
                    _selectEvents.AddSelectionFilter(filter);
                // Turning single selection off lets more than one entity be selected while the
                // interaction runs.
                _selectEvents.SingleSelectEnabled = false;

                _selectEvents.OnPreSelect += SelectEvents_OnPreSelect;
                _selectEvents.OnPreSelectMouseMove += SelectEvents_OnPreSelectMouseMove;
                _selectEvents.OnStopPreSelect += SelectEvents_OnStopPreSelect;
                _selectEvents.OnSelect += SelectEvents_OnSelect;
                _selectEvents.OnUnSelect += SelectEvents_OnUnSelect;
                _interactionEvents.OnTerminate += InteractionEvents_OnTerminate;

                _interactionEvents.Start();
                // IsActive is set only after the interaction has started, so a failure leaves the
                // session inactive and Start can be tried again.
                IsActive = true;
            }
            catch (Exception ex)
            {
                // Removes whatever handlers were attached before the failure, so a retry does not
                // subscribe them twice; the first exception is kept as the inner exception.
                DetachHandlers();
                throw new InvalidOperationException("Picking could not be started: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Also used after a partial Start: each reference is checked for null before its handlers
        /// are removed, and both references are cleared afterwards.
        /// </summary>
        private void DetachHandlers()
        {
            if (_selectEvents != null)
            {
                _selectEvents.OnPreSelect -= SelectEvents_OnPreSelect;
                _selectEvents.OnPreSelectMouseMove -= SelectEvents_OnPreSelectMouseMove;
                _selectEvents.OnStopPreSelect -= SelectEvents_OnStopPreSelect;
                _selectEvents.OnSelect -= SelectEvents_OnSelect;
                _selectEvents.OnUnSelect -= SelectEvents_OnUnSelect;
            }

            if (_interactionEvents != null)
                _interactionEvents.OnTerminate -= InteractionEvents_OnTerminate;

            _selectEvents = null;
            _interactionEvents = null;
        }
    }
}
