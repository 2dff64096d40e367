using System;
using GalnoNia.Core;

namespace GalnoNia.Services.Steel
{
    /// <summary>
    /// Holds off Inventor's screen redraws across a batch of changes to an assembly.
    /// </summary>
    public sealed class ScreenUpdateScope : IDisposable
    {
        private readonly bool _wasEnabled;
        private bool _restored;

        public ScreenUpdateScope()
        {
            try
            {
                // The previous state is restored on dispose, so nested scopes leave updating as
                // the outermost one found it.
                _wasEnabled = AddInContext.App.ScreenUpdating;
                AddInContext.App.ScreenUpdating = false;
            }
            catch
            {
                // Some hosts do not expose the flag; building proceeds without it.
                _wasEnabled = true;
                // Marking the scope restored here stops Dispose from writing a flag the host
                // rejected.
                _restored = true;
            }
        }

        /// <summary>The same scope, named for how it reads at the call site.</summary>
        public static IDisposable Suspend() => new ScreenUpdateScope();

        public void Dispose()
        {
            // Dispose is idempotent; a second call does nothing.
            if (_restored)
                return;

            _restored = true;
            try
            {
                AddInContext.App.ScreenUpdating = _wasEnabled;
            }
            catch
            {
                // Leaving the session with updating off is preferable to a thrown dispose.
            }
        }
    }
}
