/*
 * The nine section families by which a steel profile is classed.
 */
namespace GalnoNia.Models.Steel;

public enum SteelProfileSectionType
{
    I,
    U,
    L,
    T,
    Shs,
    Rhs,
    Chs,
    Flat,
    Round,
}
