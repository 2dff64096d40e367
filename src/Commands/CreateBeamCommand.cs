/*
 * Opens the beam-creation window over Inventor, but only when an assembly is the active document,
 * and keeps at most one such window for each command instance. The profile library and material
 * service are created once with the command and passed to every window it opens. Each window also
 * gets a new frame-structure service built on that same profile library. Any exception during the
 * document check or while building and showing the window is shown as a warning instead of
 * reaching the caller.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Commands
{
    [SupportedOSPlatform("windows")]
    public sealed class CreateBeamCommand : IInventorCommand
    {
        private GalnoNia.UI.CreateBeamForm _activeForm;

        private readonly GalnoNia.Services.Steel.ProfileLibraryService _profileLibrary =
            new GalnoNia.Services.Steel.ProfileLibraryService();
        private readonly GalnoNia.Services.MaterialService _materialService =
            new GalnoNia.Services.MaterialService();

        public string DisplayName => "Create Beam";

        public string InternalName => "GalnoNia.CreateBeam";

        public string Description => "Create structural members on selected sketch lines";

        public string Tooltip => "Select a profile, pick sketch lines and preview the beam before placement";

        public string IconResourceName => "GalnoNia.Resources.create-beam.png";

        public void Execute(Inventor.NameValueMap context)
        {
            try
            {
                if (!(GalnoNia.Core.AddInContext.App.ActiveDocument is Inventor.AssemblyDocument))
                {
                    MessageBox.Show("Open an assembly (.iam) to create beams.", "Create Beam",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Only one Create Beam window at a time; bring the open one forward.
                if (_activeForm != null && !_activeForm.IsDisposed)
                {
                    _activeForm.Activate();
                    return;
                }

                _activeForm = new GalnoNia.UI.CreateBeamForm(_profileLibrary, _materialService,
                    new GalnoNia.Services.Steel.FrameStructureService(_profileLibrary));
                // Clearing the field on close is what lets the next Execute open a new window
                // instead of activating the closed one.
                _activeForm.FormClosed += (_, _) => _activeForm = null;
                // Passing an owner keeps the window modeless while it stays tied to Inventor's
                // main frame.
                _activeForm.Show(new GalnoNia.Utils.InventorWindowWrapper(GalnoNia.Core.AddInContext.App.MainFrameHWND));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Create Beam", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
