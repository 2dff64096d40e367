/*
 * Defines the License command, which asks for a product key and confirms activation with an
 * information box when the prompt succeeds.
 */
using GalnoNia.Licensing;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Inventor;

namespace GalnoNia.Commands;

/// <summary>
/// The 'License' command: lets the user enter (or re-enter) the product key.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LicenseCommand : IInventorCommand, IUngatedCommand
{
    public string DisplayName => "License";

    public string InternalName => "GalnoNia.License";

    public string Description => "Enter or change the ValneRo Frames license key";

    public string Tooltip => "Enter or change the license key used by ValneRo Frames";

    public string IconResourceName => "GalnoNia.Resources.license.png";

    public void Execute(NameValueMap? context)
    {
        // The message appears only when PromptForKey returns true; on false the command ends
        // without feedback, and the box has no owner window, unlike the About dialog.
        if (LicenseGate.PromptForKey(null))
        {
            MessageBox.Show(
                "ValneRo Frames is activated.",
                "ValneRo Frames",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
