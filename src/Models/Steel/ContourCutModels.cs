/*
 * Options for a contour cut's direction and extent, chosen by name.
 */
namespace GalnoNia.Models.Steel;

public enum ContourDirection
{
    NormalToContour,
    AlongBeamAxis,
    CustomVector,
}

public enum ContourExtent
{
    ThroughAll,
    ToNextFace,
    Distance,
}
