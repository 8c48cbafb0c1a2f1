using Microsoft.UI.Xaml;
using System;

namespace CageSetup.WinUI
{
    // Allows only one open ContentDialog on the single main window. WinUI raises
    // InvalidOperationException when a second dialog is shown while another is open. The gate is
    // synchronous — TryEnter runs on the UI thread at each call site and marks the gate before the dialog can
    // yield at an await, which makes the check and the claim atomic: a reentrant callback that asks again
    // while a dialog awaits sees the gate already taken and is told no, instead of opening a second dialog.
    internal sealed class WindowDialogGate
    {
        /// <summary>
        /// No lock is used; every call is expected on the UI thread.
        /// </summary>
        private bool _open;

        // True and the gate is taken when no dialog is open; false and it stays taken by the one already open.
        internal bool TryEnter() { if (_open) return false; _open = true; return true; }

        // Hands the gate back — once the dialog has closed, or when no dialog could be shown after TryEnter — so
        // a later open is not blocked.
        internal void Exit() { _open = false; }
    }
}
