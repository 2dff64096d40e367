using Inventor;

namespace GalnoNia.Models.Steel;

/// <summary>
/// An end-plate preset stores its options together with the profile and bolt they were recorded
/// for.
/// </summary>
public sealed class EndplatePreset
{
    public string Name { get; set; } = "";
    public string ProfileDesignation { get; set; } = "";   // main beam profile it was recorded for
    public string BoltDesignation { get; set; } = "";      // bolt type
    public EndplateOptions Options { get; set; } = new();

    /// <summary>
    /// Returning Name means a list control displays the preset by its name.
    /// </summary>
    public override string ToString() => Name;
}
