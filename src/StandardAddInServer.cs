/*
 * Handles Inventor's load and unload of the add-in. Activate stores the application in
 * AddInContext, builds the "Assembly" tab, registers every command through RibbonManager, and then
 * starts the update check. An exception during Activate is logged and, when Inventor is visible,
 * shown in a message box rather than escaping. Deactivate undoes this by stopping the update
 * check, detaching button handlers, clearing the shared context and forcing a garbage collection.
 * The add-in id given to ribbon items comes from the class's Guid attribute.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Inventor;
using GalnoNia.Commands;
using GalnoNia.Core;
using GalnoNia.Licensing;
using GalnoNia.Ribbon;
using GalnoNia.Updates;
using Environment = System.Environment;
using File = System.IO.File;
using Path = System.IO.Path;

namespace GalnoNia
{
    /// <summary>
    /// GetAddInId reads this attribute, so it also supplies the client id of every tab, panel and
    /// button.
    /// </summary>
    [System.Runtime.InteropServices.Guid("612ceb05-3aa5-4fdc-82d7-6d6e5e21b716")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class StandardAddInServer : ApplicationAddInServer
    {
        private Inventor.Application _inventorApplication;
        private RibbonManager? _ribbonManager;

        public void Activate(ApplicationAddInSite addInSiteObject, bool firstTime)
        {
            try
            {
                _inventorApplication = addInSiteObject.Application;
                // Must run before any ribbon work, because RibbonManager and ButtonFactory read
                // AddInContext.App.
                AddInContext.Initialize(_inventorApplication);

                _ribbonManager = new RibbonManager(GetAddInId());
                // Empties reused panels before the AddCommand calls, so a reload does not
                // duplicate buttons.
                _ribbonManager.InitializeSteelTab("Assembly");

                _ribbonManager.AddCommand(new CreateBeamCommand(), "Assembly", "Beams");
                _ribbonManager.AddCommand(new DeleteBeamCommand(), "Assembly", "Beams");

                // Small icon with a one-line caption.
                _ribbonManager.AddCommand(new FaceCutCommand(), "Assembly", "Cuts", largeIcon: false);
                _ribbonManager.AddCommand(new MiterCutCommand(), "Assembly", "Cuts", largeIcon: false);
                _ribbonManager.AddCommand(new CopeCutCommand(), "Assembly", "Cuts", largeIcon: false);
                _ribbonManager.AddCommand(new ContourCutCommand(), "Assembly", "Cuts", largeIcon: false);
                _ribbonManager.AddCommand(new RemoveCutCommand(), "Assembly", "Cuts");

                // Grouped into one split button whose default is the first array element.
                _ribbonManager.AddSplitCommands(new IInventorCommand[]
                {
                    new EndplateCommand(),
                    new MiterplateCommand(),
                    new BaseplateCommand()
                }, "Assembly", "Connections");
                _ribbonManager.AddCommand(new RibCommand(), "Assembly", "Connections");
                _ribbonManager.AddCommand(new GussetCommand(), "Assembly", "Connections");
                _ribbonManager.AddSplitCommands(new IInventorCommand[]
                {
                    new CustomConnectionCommand(),
                    new LearnCustomConnectionCommand()
                }, "Assembly", "Connections");
                _ribbonManager.AddCommand(new AngularConnectionCommand(), "Assembly", "Connections", largeIcon: false);
                _ribbonManager.AddCommand(new BoltingCommand(), "Assembly", "Connections", largeIcon: false);
                _ribbonManager.AddCommand(new DeleteConnectionCommand(), "Assembly", "Connections", largeIcon: false);

                _ribbonManager.AddCommand(new LicenseCommand(), "Assembly", "Settings", largeIcon: false);
                _ribbonManager.AddCommand(new AboutCommand(), "Assembly", "Settings", largeIcon: false);

                // Reached only if all ribbon setup succeeded; an earlier exception skips it and
                // leaves a partly built ribbon.
                UpdateCheck.Start();
            }
            catch (Exception ex)
            {
                ReportLoadFailure(ex);
            }
        }

        /// <summary>An Activate() exception otherwise surfaces nowhere - the add-in simply does not appear.</summary>
        private void ReportLoadFailure(Exception ex)
        {
            // The exception's full text, including its stack trace, goes into both the log and the
            // dialog.
            var message = "Failed to load GalnoNia:\n" + ex;
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GalnoNia");
                Directory.CreateDirectory(folder);
                // Entries are appended with a sortable "s" timestamp and a blank line between
                // them; a logging failure is ignored so the dialog can still show.
                File.AppendAllText(Path.Combine(folder, "load-errors.log"),
                    DateTime.Now.ToString("s") + "  " + message + Environment.NewLine + Environment.NewLine);
            }
            catch
            {
            }

            bool inventorVisible = false;
            try
            {
                // Reading Visible is guarded because the application object may not respond; the
                // default of false suppresses the dialog.
                inventorVisible = _inventorApplication != null && _inventorApplication.Visible;
            }
            catch
            {
            }

            // When Inventor is not visible, the log file is the only record.
            if (!inventorVisible)
            {
                return;
            }

            MessageBox.Show(message, "ValneRo Frames",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void Deactivate()
        {
            UpdateCheck.Stop();
            // Only detaches handlers; the ribbon items stay in Inventor for the next load to find.
            _ribbonManager?.Cleanup();
            _ribbonManager = null;
            AddInContext.Clear();
            _inventorApplication = null;
            // Forces a collection and waits for finalizers so objects released by the cleared
            // references above are finalized now.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public void ExecuteCommand(int commandID)
        {
            // Not used.
        }

        /// <summary>
        /// No automation object is exposed.
        /// </summary>
        public object Automation => null;

        private static string GetAddInId()
        {
            var attr = (System.Runtime.InteropServices.GuidAttribute)
                System.Attribute.GetCustomAttribute(typeof(StandardAddInServer),
                    typeof(System.Runtime.InteropServices.GuidAttribute));
            // GuidAttribute.Value has no braces, so they are added here, giving the form
            // "{xxxxxxxx-...}".
            return "{" + attr.Value + "}";
        }
    }
}
