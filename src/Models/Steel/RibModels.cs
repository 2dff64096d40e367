/*
 * Rib options; only RibType pins its values, at 0, 1 and 2.
 */
namespace GalnoNia.Models.Steel;

public enum RibType
{
    Full = 0,
    Half = 1,
    HalfSlanted = 2
}

public enum RibOffset
{
    Centred,
    FlushBefore,
    FlushAfter,
}

public enum RibCorner
{
    Chamfer,
    Radius,
    ReliefHole,
}
