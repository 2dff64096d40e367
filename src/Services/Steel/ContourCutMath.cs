/*
 * Enums for contour geometry: segment kinds and parallel offset positions.
 */
namespace GalnoNia.Services.Steel;

public enum ContourSegmentKind
{
    Line,
    Arc,
    Circle,
}

public enum ParallelOffset
{
    Centre,
    Top,
    Bottom,
    Left,
    Right,
}
