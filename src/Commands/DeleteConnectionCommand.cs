/*
 * Describes the delete connection tool as a dialog command with fixed texts and icon name;
 * CreateForm returns a new DeleteConnectionForm on every call.
 */
using GalnoNia.UI;
using System.Runtime.Versioning;
using System.Windows.Forms;
using static System.Environment;

namespace GalnoNia.Commands;

[SupportedOSPlatform("windows")]
public sealed class DeleteConnectionCommand : DialogCommand
{
    /// <summary>
    /// Environment.NewLine places the two words of the label on separate lines.
    /// </summary>
    public override string DisplayName => "Delete" + NewLine + "connection";
    public override string InternalName => "GalnoNia.DeleteConnection";
    public override string Description => "Remove a connection created with GalnoNia";
    public override string Tooltip => "Pick one of the connected parts, then choose the connection to remove";
    public override string IconResourceName => "GalnoNia.Resources.delete-connection.png";

    protected override Form CreateForm() => new DeleteConnectionForm();
}
