/*
 * Shared logic for the structural-editing commands: when executed, each command opens one modeless
 * dialog owned by Inventor's main window, but only while an assembly is the active document.
 * Subclasses supply the name, description, tooltip, icon resource and a factory for their dialog,
 * while DialogCommand owns the open-or-activate behaviour and the error reporting. The reference
 * to the open dialog lives in each command instance. Two different commands can each have a window
 * open at once, and executing the same command again only brings its window forward. Exceptions
 * raised while checking the document or creating and showing the form are reported in a warning
 * box.
 */
using System;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Commands
{
    /// <summary>
    /// A command that opens a single modeless dialog over Inventor while an assembly is active.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public abstract class DialogCommand : IInventorCommand
    {
        /// <summary>
        /// The window this command instance opened, or null when none is open; it is set in Execute
        /// and cleared by the form's FormClosed handler.
        /// </summary>
        private Form _activeForm;

        public abstract string DisplayName { get; }

        public abstract string InternalName { get; }

        public abstract string Description { get; }

        public abstract string Tooltip { get; }

        public abstract string IconResourceName { get; }

        /// <summary>
        /// Called only when no live window exists, so each call should return a new form that has
        /// not yet been shown; Execute subscribes to its FormClosed event and shows it.
        /// </summary>
        protected abstract Form CreateForm();

        /// <summary>
        /// Single-line title for message boxes: a name split over two lines, such as "Face" +
        /// NewLine + "cut", becomes "Face cut".
        /// </summary>
        protected string Caption => DisplayName.Replace(Environment.NewLine, " ");

        /// <summary>
        /// The context map is ignored; the outcome depends only on the active document and on
        /// whether this command already has a window open.
        /// </summary>
        public void Execute(Inventor.NameValueMap context)
        {
            try
            {
                // With a part, a drawing or no document open, ActiveDocument is not an
                // AssemblyDocument, so the user gets a warning and no dialog is created.
                if (!(GalnoNia.Core.AddInContext.App.ActiveDocument is Inventor.AssemblyDocument))
                {
                    MessageBox.Show("Open an assembly (.iam) to use " + Caption + ".", Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A disposed form can still be referenced, so IsDisposed is tested as well as
                // null; a live window is activated rather than duplicated.
                if (_activeForm != null && !_activeForm.IsDisposed)
                {
                    _activeForm.Activate();
                    return;
                }

                _activeForm = CreateForm();
                // Resetting the field on close makes the next Execute create a new form rather
                // than activate a closed one.
                _activeForm.FormClosed += (_, _) => _activeForm = null;
                // Passing an owner keeps the dialog modeless, so Inventor stays usable, while the
                // dialog stays in front of Inventor's main frame window.
                _activeForm.Show(new GalnoNia.Utils.InventorWindowWrapper(GalnoNia.Core.AddInContext.App.MainFrameHWND));
            }
            catch (Exception ex)
            {
                // This catch covers failures from the document check and from CreateForm or Show;
                // the exception text appears under the command's caption.
                MessageBox.Show(ex.Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Each concrete command only describes itself and names its dialog; opening, reuse and error
    /// handling come from DialogCommand.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class DeleteBeamCommand : DialogCommand
    {
        public override string DisplayName => "Delete Beam";

        public override string InternalName => "GalnoNia.DeleteBeam";

        public override string Description => "Delete structural members created with GalnoNia";

        public override string Tooltip => "Pick the beams to remove, optionally deleting their part files";

        public override string IconResourceName => "GalnoNia.Resources.delete-beam.png";

        /// <summary>
        /// Returns a new form on every call, as DialogCommand.Execute expects.
        /// </summary>
        protected override Form CreateForm() => new GalnoNia.UI.DeleteBeamForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class FaceCutCommand : DialogCommand
    {
        /// <summary>
        /// The name is split over two lines; warnings show it through Caption as "Face cut".
        /// </summary>
        public override string DisplayName => "Face" + Environment.NewLine + "cut";

        public override string InternalName => "GalnoNia.FaceCut";

        public override string Description => "Cut a beam with a face or work plane";

        public override string Tooltip => "Pick a cutting face and the beam to trim or extend against it";

        public override string IconResourceName => "GalnoNia.Resources.face-cut.png";

        protected override Form CreateForm() => new GalnoNia.UI.FaceCutForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class MiterCutCommand : DialogCommand
    {
        /// <summary>
        /// Like the other two-line names, this appears in warnings as "Miter cut" through Caption.
        /// </summary>
        public override string DisplayName => "Miter" + Environment.NewLine + "cut";

        public override string InternalName => "GalnoNia.MiterCut";

        public override string Description => "Cut two beams to miter length";

        public override string Tooltip => "Pick both beams; they are lengthened automatically when they do not meet";

        public override string IconResourceName => "GalnoNia.Resources.miter-cut.png";

        protected override Form CreateForm() => new GalnoNia.UI.MiterCutForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class CopeCutCommand : DialogCommand
    {
        public override string DisplayName => "Cope" + Environment.NewLine + "cut";

        public override string InternalName => "GalnoNia.CopeCut";

        public override string Description => "Create one or two sided cope cuts between two beams";

        public override string Tooltip => "Pick the beam to cut and the beam it runs into, then set each side";

        public override string IconResourceName => "GalnoNia.Resources.cope-cut.png";

        protected override Form CreateForm() => new GalnoNia.UI.CopeCutForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class ContourCutCommand : DialogCommand
    {
        public override string DisplayName => "Contour" + Environment.NewLine + "cut";

        public override string InternalName => "GalnoNia.ContourCut";

        public override string Description => "Cut a beam along a sketch contour or a chain of edges";

        public override string Tooltip => "Pick the contour and the beam, then set direction and extent";

        public override string IconResourceName => "GalnoNia.Resources.contour-cut.png";

        protected override Form CreateForm() => new GalnoNia.UI.ContourCutForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class RemoveCutCommand : DialogCommand
    {
        /// <summary>
        /// A single-line name, so Caption returns it unchanged.
        /// </summary>
        public override string DisplayName => "Remove cut";

        public override string InternalName => "GalnoNia.RemoveCut";

        public override string Description => "Remove cuts created with GalnoNia";

        public override string Tooltip => "Pick a beam to list its cuts and remove them one by one";

        public override string IconResourceName => "GalnoNia.Resources.remove-cut.png";

        protected override Form CreateForm() => new GalnoNia.UI.RemoveCutForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class EndplateCommand : DialogCommand
    {
        public override string DisplayName => "Endplate";

        public override string InternalName => "GalnoNia.Endplate";

        public override string Description => "Place an end plate between a beam and one or more faces";

        public override string Tooltip => "Pick the beam and the mating faces, then set plate, holes and bolts";

        public override string IconResourceName => "GalnoNia.Resources.endplate.png";

        protected override Form CreateForm() => new GalnoNia.UI.EndplateForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class MiterplateCommand : DialogCommand
    {
        public override string DisplayName => "Miterplate";

        public override string InternalName => "GalnoNia.Miterplate";

        public override string Description => "Place a plate between the end faces of two beams";

        public override string Tooltip => "Pick both beams; the plate follows the angle bisector unless an angle is forced";

        public override string IconResourceName => "GalnoNia.Resources.miterplate.png";

        protected override Form CreateForm() => new GalnoNia.UI.MiterplateForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class BaseplateCommand : DialogCommand
    {
        public override string DisplayName => "Baseplate";

        public override string InternalName => "GalnoNia.Baseplate";

        public override string Description => "Place a base plate at the end of a column";

        public override string Tooltip => "Pick the beam and optionally a target face, with an optional shear stub";

        public override string IconResourceName => "GalnoNia.Resources.baseplate.png";

        protected override Form CreateForm() => new GalnoNia.UI.BaseplateForm();
    }

    [SupportedOSPlatform("windows")]
    public sealed class RibCommand : DialogCommand
    {
        public override string DisplayName => "Rib";

        public override string InternalName => "GalnoNia.Rib";

        public override string Description => "Place stiffeners inside an open profile";

        public override string Tooltip => "Pick the profile and position the ribs by distance or by a reference edge";

        public override string IconResourceName => "GalnoNia.Resources.rib.png";

        protected override Form CreateForm() => new GalnoNia.UI.RibForm();
    }
}
