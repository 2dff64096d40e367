/*
 * Holds the resource name of each tool icon as a constant, grouped by tool family. Every name is
 * the GalnoNia.Resources prefix plus a lower-case, hyphenated png file name.
 */
namespace GalnoNia.Utils;

public static class IconResources
{
    public const string CreateBeam = "GalnoNia.Resources.create-beam.png";
    public const string DeleteBeam = "GalnoNia.Resources.delete-beam.png";

    public const string FaceCut = "GalnoNia.Resources.face-cut.png";
    public const string MiterCut = "GalnoNia.Resources.miter-cut.png";
    public const string CopeCut = "GalnoNia.Resources.cope-cut.png";
    public const string ContourCut = "GalnoNia.Resources.contour-cut.png";
    public const string RemoveCut = "GalnoNia.Resources.remove-cut.png";

    public const string Endplate = "GalnoNia.Resources.endplate.png";
    public const string Miterplate = "GalnoNia.Resources.miterplate.png";
    public const string Baseplate = "GalnoNia.Resources.baseplate.png";
    public const string Rib = "GalnoNia.Resources.rib.png";
    /// <summary>
    /// Gusset and AngularConnection also appear as literals in their command classes'
    /// IconResourceName, so renaming a resource means changing both places.
    /// </summary>
    public const string Gusset = "GalnoNia.Resources.gusset.png";
    public const string AngularConnection = "GalnoNia.Resources.angular-connection.png";

    /// <summary>
    /// The same duplication holds for both custom connection commands.
    /// </summary>
    public const string CustomConnection = "GalnoNia.Resources.custom-connection.png";
    public const string LearnCustomConnection = "GalnoNia.Resources.learn-custom-connection.png";

    public const string Bolting = "GalnoNia.Resources.bolting.png";
    public const string DeleteConnection = "GalnoNia.Resources.delete-connection.png";

    /// <summary>
    /// About and License repeat the literals in AboutCommand and LicenseCommand; keep them in step.
    /// </summary>
    public const string About = "GalnoNia.Resources.about.png";
    public const string License = "GalnoNia.Resources.license.png";
}
