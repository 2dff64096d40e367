/*
 * Builds the add-in's ribbon tabs, panels and buttons in Inventor and remembers them for reuse and
 * teardown. Tabs are cached per ribbon name and panels per "ribbon::panel" key. EnsurePanel calls
 * EnsureTab first, and each add method calls EnsurePanel, so callers need no setup order. A button
 * is looked up in a case-insensitive cache, then among Inventor's existing control definitions,
 * and is created only when neither has it. Every handler attached is recorded so that Cleanup can
 * detach it, and commands are wrapped by Gated so the license check runs before each execution.
 */
using System;
using System.Collections.Generic;
using Inventor;
using GalnoNia.Commands;
using GalnoNia.Core;
using GalnoNia.Licensing;

namespace GalnoNia.Ribbon
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class RibbonManager
    {
        private readonly string _addInId;
        /// <summary>
        /// Each button paired with the handler this manager attached to it; Cleanup walks this list
        /// to unsubscribe.
        /// </summary>
        private readonly List<(ButtonDefinition button, ButtonDefinitionSink_OnExecuteEventHandler handler)> _buttons = new();
        /// <summary>
        /// Keyed on ribbon name alone, so once a ribbon has a tab, later EnsureTab calls for that
        /// ribbon return early whatever tab names they pass.
        /// </summary>
        private readonly Dictionary<string, RibbonTab> _tabs = new();
        /// <summary>
        /// Keyed by BuildPanelKey, e.g. "Assembly::Beams".
        /// </summary>
        private readonly Dictionary<string, RibbonPanel> _panels = new();
        /// <summary>
        /// Case-insensitive to match FindExistingButton, so "CreateBeam" and "createbeam" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ButtonDefinition> _buttonsByInternalName = new(StringComparer.OrdinalIgnoreCase);

        public RibbonManager(string addInId)
        {
            _addInId = addInId ?? throw new ArgumentNullException(nameof(addInId));
        }

        public void EnsureTab(string ribbonName, string tabDisplayName, string tabInternalName)
        {
            // Only the first call per ribbon name reaches Inventor.
            if (_tabs.ContainsKey(ribbonName))
            {
                return;
            }

            Inventor.Ribbon ribbon = AddInContext.App.UserInterfaceManager.Ribbons[ribbonName];
            // A tab with this internal name left from an earlier load is reused; a new one is
            // added only if none exists.
            RibbonTab tab = FindTab(ribbon, tabInternalName) ?? ribbon.RibbonTabs.Add(
                tabDisplayName, tabInternalName, _addInId, "", false);
            // Show swallows failures, so a visibility error cannot abort ribbon setup.
            Show(() => tab.Visible = true);
            _tabs[ribbonName] = tab;
        }

        public void EnsurePanel(string ribbonName, string panelKey, string panelDisplayName)
        {
            // Uses the same caption and internal name as InitializeSteelTab, so a tab created from
            // here matches it; for ribbon "Assembly" the name is "GalnoNiaTabId_Assembly".
            EnsureTab(ribbonName, "ValneRo Frames", "GalnoNiaTabId_" + ribbonName);

            // Inventor sees "GalnoNiaPanelId_Assembly_Beams", while the cache key is
            // "Assembly::Beams".
            string panelInternalName = "GalnoNiaPanelId_" + ribbonName + "_" + panelKey;
            string panelStorageKey = BuildPanelKey(ribbonName, panelKey);

            // For a cached panel, panelDisplayName is ignored.
            if (_panels.ContainsKey(panelStorageKey))
            {
                return;
            }

            // Present because EnsureTab above stored it.
            RibbonTab tab = _tabs[ribbonName];
            RibbonPanel panel = FindPanel(tab, panelInternalName) ?? tab.RibbonPanels.Add(
                panelDisplayName, panelInternalName, _addInId, "", false);
            Show(() => panel.Visible = true);
            _panels[panelStorageKey] = panel;
        }

        public void InitializeSteelTab(string ribbonName = "Assembly")
        {
            EnsureTab(ribbonName, "ValneRo Frames", "GalnoNiaTabId_" + ribbonName);

            // New panels are added in this sequence; panels found from an earlier load keep their
            // existing place.
            EnsurePanel(ribbonName, "Beams", "Beams");
            EnsurePanel(ribbonName, "Cuts", "Cuts");
            EnsurePanel(ribbonName, "Connections", "Connections");
            EnsurePanel(ribbonName, "Stairs", "Stairs");
            EnsurePanel(ribbonName, "Export", "Export");
            EnsurePanel(ribbonName, "Import", "Import");
            EnsurePanel(ribbonName, "Tools", "Tools");
            EnsurePanel(ribbonName, "Utility", "Utility");
            EnsurePanel(ribbonName, "Settings", "Settings");

            // Panels reused from an earlier load may still hold buttons; emptying them here means
            // the AddCommand calls that follow start from empty panels.
            ClearCommandControls(ribbonName, "Beams");
            ClearCommandControls(ribbonName, "Cuts");
            ClearCommandControls(ribbonName, "Connections");
            ClearCommandControls(ribbonName, "Stairs");
            ClearCommandControls(ribbonName, "Export");
            ClearCommandControls(ribbonName, "Import");
            ClearCommandControls(ribbonName, "Tools");
            ClearCommandControls(ribbonName, "Utility");
            ClearCommandControls(ribbonName, "Settings");
        }

        public ButtonDefinition AddButton(
            string displayName,
            string internalName,
            string description,
            string tooltip,
            ButtonDefinitionSink_OnExecuteEventHandler onExecute,
            string ribbonName,
            string panelKey,
            string? iconResourceName = null,
            bool largeIcon = true)
        {
            // The panel key doubles as the caption of a panel first created here.
            EnsurePanel(ribbonName, panelKey, panelKey);

            // Small-icon buttons get a one-line caption, e.g. "Face\r\nCut" becomes "Face Cut";
            // "\r\n" is replaced first so no stray "\r" is left.
            string buttonText = largeIcon ? displayName : displayName.Replace("\r\n", " ").Replace("\n", " ");

            // This possibly flattened text is what GetOrCreateButton compares against a surviving
            // definition's caption.
            ButtonDefinition button = GetOrCreateButton(
                buttonText,
                internalName,
                description,
                tooltip,
                onExecute,
                iconResourceName);

            // A new control is added on every call, so adding the same internal name twice gives
            // two controls for one definition.
            _panels[BuildPanelKey(ribbonName, panelKey)].CommandControls.AddButton(button, largeIcon);
            return button;
        }

        /// <summary>Wraps a command's Execute in the license gate: the license is checked and usage
        /// reported each time the button is executed. An IUngatedCommand runs as it is.</summary>
        private static ButtonDefinitionSink_OnExecuteEventHandler Gated(IInventorCommand command)
        {
            if (command is IUngatedCommand)
            {
                return command.Execute;
            }

            return context =>
            {
                // On a false result the command does not run and no usage is reported.
                if (!LicenseGate.EnsureLicense())
                {
                    return;
                }

                // Usage is reported before Execute, so a command that throws is still counted.
                LicenseGate.ReportUsage();
                command.Execute(context);
            };
        }

        public ButtonDefinition AddCommand(IInventorCommand command, string ribbonName, string panelKey, bool largeIcon = true)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            return AddButton(
                command.DisplayName,
                command.InternalName,
                command.Description,
                command.Tooltip,
                Gated(command),
                ribbonName,
                panelKey,
                command.IconResourceName,
                largeIcon);
        }

        public void AddSplitCommands(IReadOnlyList<IInventorCommand> commands, string ribbonName, string panelKey)
        {
            // A split button needs a default entry, so an empty list is rejected.
            if (commands == null || commands.Count == 0)
            {
                throw new ArgumentException("At least one command is required.", nameof(commands));
            }

            EnsurePanel(ribbonName, panelKey, panelKey);

            ObjectCollection buttonControls = AddInContext.App.TransientObjects.CreateObjectCollection();
            // The check above guarantees at least one pass through the loop, so this is set before
            // it is used.
            ButtonDefinition defaultButton = null!;

            foreach (IInventorCommand command in commands)
            {
                ButtonDefinition button = GetOrCreateButton(command);
                // The first command's button becomes the default, e.g. Endplate in the
                // Endplate/Miterplate/Baseplate group.
                defaultButton ??= button;
                buttonControls.Add(button);
            }

            _panels[BuildPanelKey(ribbonName, panelKey)].CommandControls.AddSplitButton(
                defaultButton,
                buttonControls,
                true);
        }

        /// <summary>
        /// Only detaches handlers and forgets the caches; tabs, panels and definitions stay in
        /// Inventor, and the Find methods locate them again on the next load.
        /// </summary>
        public void Cleanup()
        {
            foreach ((ButtonDefinition button, ButtonDefinitionSink_OnExecuteEventHandler handler) in _buttons)
            {
                button.OnExecute -= handler;
            }

            _buttons.Clear();
            _panels.Clear();
            _tabs.Clear();
            _buttonsByInternalName.Clear();
        }

        private ButtonDefinition GetOrCreateButton(IInventorCommand command)
        {
            // A fresh Gated delegate is built on each call; when the cache already holds the
            // button, this delegate is dropped unused.
            return GetOrCreateButton(
                command.DisplayName,
                command.InternalName,
                command.Description,
                command.Tooltip,
                Gated(command),
                command.IconResourceName);
        }

        private ButtonDefinition GetOrCreateButton(
            string displayName,
            string internalName,
            string description,
            string tooltip,
            ButtonDefinitionSink_OnExecuteEventHandler onExecute,
            string? iconResourceName)
        {
            // On a cache hit, onExecute is not attached, so the button keeps the handler from its
            // first registration.
            if (_buttonsByInternalName.TryGetValue(internalName, out ButtonDefinition? existing))
            {
                return existing;
            }

            ButtonDefinition button = FindExistingButton(internalName);

            // Button definitions live in Inventor's CommandManager and survive an add-in
            // reload. One whose caption no longer matches is deleted and created afresh.
            if (button != null && !string.Equals(button.DisplayName, displayName, StringComparison.Ordinal))
            {
                try
                {
                    // If Delete throws, the old definition is kept, with its old caption; this
                    // call's handler is attached to it below.
                    button.Delete();
                    button = null!;
                }
                catch
                {
                    // Keep the existing definition.
                }
            }

            // A definition kept from an earlier load gets this load's handler, as a new one would.
            if (button != null)
            {
                button.OnExecute += onExecute;
            }

            // Only this path applies icons, so a definition kept from an earlier load keeps the
            // icons it already had.
            button ??= ButtonFactory.Create(
                displayName,
                internalName,
                description,
                tooltip,
                _addInId,
                onExecute,
                iconResourceName);

            _buttonsByInternalName[internalName] = button;
            // Recorded on both the kept and created paths, so Cleanup detaches either one.
            _buttons.Add((button, onExecute));
            return button;
        }

        private void ClearCommandControls(string ribbonName, string panelKey)
        {
            // Does nothing for a panel that EnsurePanel never stored.
            if (!_panels.TryGetValue(BuildPanelKey(ribbonName, panelKey), out RibbonPanel? panel))
            {
                return;
            }

            CommandControls controls = panel.CommandControls;
            // The collection is 1-based, and deleting shifts later items; counting down avoids
            // skipping any. With three controls it deletes 3, then 2, then 1.
            for (int index = controls.Count; index >= 1; index--)
            {
                controls[index].Delete();
            }
        }

        private static string BuildPanelKey(string ribbonName, string panelKey)
        {
            // ("Assembly", "Beams") gives "Assembly::Beams".
            return ribbonName + "::" + panelKey;
        }

        private static ButtonDefinition FindExistingButton(string internalName)
        {
            try
            {
                ControlDefinitions definitions = AddInContext.App.CommandManager.ControlDefinitions;
                foreach (ControlDefinition definition in definitions)
                {
                    // Returns the first definition whose name matches ignoring case and that is a
                    // button; a non-button definition with that name is passed over.
                    if (string.Equals(definition.InternalName, internalName, StringComparison.OrdinalIgnoreCase)
                        && definition is ButtonDefinition buttonDefinition)
                    {
                        return buttonDefinition;
                    }
                }
            }
            catch
            {
                // Fall through and let caller create a new button.
            }

            // The null result means "not found", and also covers a failed enumeration, so the
            // caller creates a new button.
            return null!;
        }

        private static void Show(Action show)
        {
            try
            {
                show();
            }
            catch
            {
                // Visibility calls can fail when the add-in UI is unavailable.
            }
        }

        private static RibbonTab? FindTab(Inventor.Ribbon ribbon, string internalName)
        {
            // Matches internal names ignoring case; null tells EnsureTab to add a tab.
            foreach (RibbonTab tab in ribbon.RibbonTabs)
            {
                if (string.Equals(tab.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
                {
                    return tab;
                }
            }

            return null;
        }

        private static RibbonPanel? FindPanel(RibbonTab tab, string internalName)
        {
            // Matches internal names ignoring case; null tells EnsurePanel to add a panel.
            foreach (RibbonPanel panel in tab.RibbonPanels)
            {
                if (string.Equals(panel.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
                {
                    return panel;
                }
            }

            return null;
        }
    }
}
