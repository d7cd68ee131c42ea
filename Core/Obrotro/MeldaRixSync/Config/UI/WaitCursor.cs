using System;
using System.Windows.Forms;

namespace Obrotro.MeldaRixSync.Config.UI {
    /// <summary>
    /// Shows the wait cursor until disposed, then the cursor that was there before.
    /// </summary>
    public sealed class WaitCursor : IDisposable {
        private readonly Cursor _previous = Cursor.Current;

        public WaitCursor() {
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose() {
            Cursor.Current = _previous;
        }
    }
}
