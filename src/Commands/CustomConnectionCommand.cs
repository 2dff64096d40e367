/*
 * Describes the custom connection tool as a dialog command with fixed texts and icon name;
 * CreateForm builds a new CustomConnectionForm on each call.
 */
using GalnoNia.UI;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Commands;

[SupportedOSPlatform("windows")]
public sealed class CustomConnectionCommand : DialogCommand
{
    /// <summary>
    /// Unlike the two-word labels of some other commands, this display name holds no line break.
    /// </summary>
    public override string DisplayName => "Custom Connection";
    public override string InternalName => "GalnoNia.CustomConnection";
    public override string Description => "Place a taught joint on two beams";
    public override string Tooltip => "Pick both beams and choose from the connections that match the situation";
    public override string IconResourceName => "GalnoNia.Resources.custom-connection.png";

    protected override Form CreateForm() => new CustomConnectionForm();
}
