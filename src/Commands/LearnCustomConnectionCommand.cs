/*
 * Describes the learn custom connection tool as a dialog command; CreateForm returns a new
 * LearnCustomConnectionForm per call, and the properties give its texts and icon name.
 */
using GalnoNia.UI;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace GalnoNia.Commands;

[SupportedOSPlatform("windows")]
public sealed class LearnCustomConnectionCommand : DialogCommand
{
    /// <summary>
    /// This label keeps all three words on one line, with no NewLine.
    /// </summary>
    public override string DisplayName => "Learn Custom Connection";
    public override string InternalName => "GalnoNia.LearnCustomConnection";
    public override string Description => "Record a joint already built, to place again elsewhere";
    public override string Tooltip => "Pick the beams of a joint you have built and choose which of its connections and cuts to keep";
    public override string IconResourceName => "GalnoNia.Resources.learn-custom-connection.png";

    protected override Form CreateForm() => new LearnCustomConnectionForm();
}
