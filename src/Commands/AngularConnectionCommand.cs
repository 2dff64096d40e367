/*
 * Describes the angular connection tool as a dialog command: fixed display texts, an icon resource
 * name and a CreateForm override that builds a new AngularConnectionForm on every call.
 */
using GalnoNia.UI;
using System.Runtime.Versioning;
using System.Windows.Forms;
using static System.Environment;

namespace GalnoNia.Commands;

[SupportedOSPlatform("windows")]
public sealed class AngularConnectionCommand : DialogCommand
{
    /// <summary>
    /// Environment.NewLine splits the label in two.
    /// </summary>
    public override string DisplayName => "Angular" + NewLine + "connection";
    public override string InternalName => "GalnoNia.AngularConnection";
    public override string Description => "Place single or double clip angles between two faces";
    public override string Tooltip => "Pick both faces, then set each side as bolted or welded";
    public override string IconResourceName => "GalnoNia.Resources.angular-connection.png";

    protected override Form CreateForm() => new AngularConnectionForm();
}
