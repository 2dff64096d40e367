/*
 * Describes the gusset tool as a dialog command: its texts, its icon resource name, and a
 * CreateForm override that produces a new GussetForm on each call.
 */
using GalnoNia.UI;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Commands;

[SupportedOSPlatform("windows")]
public sealed class GussetCommand : DialogCommand
{
    public override string DisplayName => "Gusset";
    public override string InternalName => "GalnoNia.Gusset";
    public override string Description => "Place a one sided welded gusset plate";
    public override string Tooltip => "Pick the bolted and the welded face, then choose the plate geometry";
    public override string IconResourceName => "GalnoNia.Resources.gusset.png";

    protected override Form CreateForm() => new GussetForm();
}
