/*
 * Describes the bolting tool as a dialog command: its display texts, its icon resource name, and a
 * CreateForm override that returns a new BoltingForm each time it is called.
 */
using GalnoNia.UI;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Commands;

[SupportedOSPlatform("windows")]
public sealed class BoltingCommand : DialogCommand
{
    public override string DisplayName => "Bolting";
    public override string InternalName => "GalnoNia.Bolting";
    public override string Description => "Bolt components through holes, cuts or sketch points";
    public override string Tooltip => "Pick the reference features and assemble the fastener stack";
    public override string IconResourceName => "GalnoNia.Resources.bolting.png";

    protected override Form CreateForm() => new BoltingForm();
}
