/*
 * Presents a raw window handle as an IWin32Window, so WinForms dialogs can take that window as
 * their owner.
 */
using System;
using System.Windows.Forms;

namespace GalnoNia.Utils
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class InventorWindowWrapper : IWin32Window
    {
        public InventorWindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }
}
