/*
 * Keys for ribbon panels as constants; being const, their values are compiled into every caller,
 * so changes need a rebuild.
 */
namespace GalnoNia.Ribbon;

public static class RibbonPanelKeys
{
    public const string Beams = "Beams";
    public const string Cuts = "Cuts";
    public const string Connections = "Connections";
    public const string Stairs = "Stairs";
    public const string Export = "Export";
    public const string Import = "Import";
    public const string Tools = "Tools";
    public const string Utility = "Utility";
    public const string Settings = "Settings";
}
