/*
 * The three corner treatments a cope cut can be given.
 */
namespace GalnoNia.Models.Steel;

public enum CopeCorner
{
    Square,
    Radius,
    ReliefHole,
}
