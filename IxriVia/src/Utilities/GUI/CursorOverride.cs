/*
 * Sets the WPF mouse override cursor, using the wait cursor when none is given, and restores the
 * previous override on Dispose, so nested instances unwind level by level.
 */
namespace IxriVia.Utilities.GUI
{
    using System;
    using System.Windows.Input;

    public class CursorOverride : IDisposable
    {
        private readonly Cursor _previousCursor;

        public CursorOverride(Cursor cursor = null)
        {
            this._previousCursor = Mouse.OverrideCursor;

            Mouse.OverrideCursor = cursor ?? Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = this._previousCursor;
        }
    }
}
