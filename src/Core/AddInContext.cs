using System;
using Inventor;

namespace GalnoNia.Core;

/// <summary>
/// Process-wide holder of the Inventor application; App stays null before Initialize and after
/// Clear.
/// </summary>
public static class AddInContext
{
    public static Inventor.Application? App { get; private set; }

    public static bool IsInitialized => App is not null;

    public static void Initialize(Inventor.Application app)
    {
        // A null app is rejected, so IsInitialized is true only after a real application has been
        // given.
        App = app ?? throw new ArgumentNullException(nameof(app));
    }

    public static void Clear()
    {
        App = null;
    }

    /// <summary>
    /// Makes <paramref name="document"/> the active one again, if it still is open.
    /// Quietly ignored when the document has gone away.
    /// </summary>
    public static void TryReactivate(Document? document)
    {
        // Any exception from Activate is swallowed, so callers cannot tell whether reactivation
        // worked.
        try { document?.Activate(); } catch { /* document no longer open */ }
    }
}
