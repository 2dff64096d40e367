using System.Collections.Generic;
using Inventor;

namespace GalnoNia.Models.Steel;

/// <summary>
/// A connection that has been committed, with the parts and weldments that belong to it.
/// </summary>
public sealed class ConnectionInfo
{
    public string Id { get; set; } = "";
    public string ConnectionType { get; set; } = "";
    public string BeamFile { get; set; } = "";
    /// <summary>
    /// These lists are get-only; callers add to them but never replace them.
    /// </summary>
    public List<ComponentOccurrence> Parts { get; } = new();
    public List<ComponentOccurrence> Weldments { get; } = new();

    /// <summary>
    /// Keeps the length and the end of the main beam's trim, as the first part found records it, or
    /// the first tagged with the beam it was found through; removing the connection undoes each
    /// part's own trim.
    /// </summary>
    public double BeamTrimMm { get; set; }            // how much the main beam was shortened on this connection's behalf
    public bool ShortenedAtStart { get; set; }

    public string Describe()
    {
        string name = string.IsNullOrEmpty(ConnectionType) ? "Connection" : ConnectionType;
        // A connection with more than one part is labelled "(double)". An empty ConnectionType
        // falls back to "Connection".
        return Parts.Count > 1 ? name + " (double)" : name;
    }
}
