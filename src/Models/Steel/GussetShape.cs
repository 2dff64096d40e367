/*
 * Values start at 1, so an unset default of 0 matches no shape.
 */
namespace GalnoNia.Models.Steel;

public enum GussetShape
{
    Standard = 1,
    Compact = 2,
    Rectangular = 3,
}
