/*
 * Defines the About command; executing it shows the about dialog as a modal window owned by
 * Inventor's main frame.
 */
using GalnoNia.Core;
using GalnoNia.Updates;
using GalnoNia.Utils;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Inventor;

namespace GalnoNia.Commands;

/// <summary>
/// The 'About' command: shows the installed version and a manual check for a newer one.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AboutCommand : IInventorCommand, IUngatedCommand
{
    public string DisplayName => "About";

    public string InternalName => "GalnoNia.About";

    public string Description => "Installed version of ValneRo Frames and check for updates";

    public string Tooltip => "Show the installed version, the license state, and check for a newer version";

    public string IconResourceName => "GalnoNia.Resources.about.png";

    public void Execute(NameValueMap? context)
    {
        // A form opened with ShowDialog is only hidden when it closes, not disposed, so the using
        // declaration frees it once the dialog returns.
        using var aboutForm = new AboutForm();
        aboutForm.ShowDialog(new InventorWindowWrapper(AddInContext.App!.MainFrameHWND));
    }
}
