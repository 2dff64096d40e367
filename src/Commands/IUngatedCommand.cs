namespace GalnoNia.Commands;

/// <summary>
/// Marks a command that runs without the licence check and usage report (RibbonManager.Gated).
/// </summary>
public interface IUngatedCommand
{
}
