/*
 * Reads and sets a RichTextBox's scroll position by sending it EM_GETSCROLLPOS and EM_SETSCROLLPOS
 * with a point structure.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using IxriVia.Win32;

namespace IxriVia.Utilities.GUI
{
    public static class RichTextBoxExt
    {
        // для чтения и установки вертикальной прокрутки
        [StructLayout(LayoutKind.Sequential)]
        public struct ScrollPoint
        {
            /// <summary>
            /// Two sequential ints, matching the POINT the messages exchange; the fields are
            /// private, so callers can only store the value and pass it back.
            /// </summary>
            int X;
            int Y;
        }

        [DllImport("user32", EntryPoint = "SendMessage")] 
        private static extern int SendScrollMessage(IntPtr hWnd, int wMsg, int wParam, ref ScrollPoint pos);

        public static ScrollPoint GetScrollbarPosition(this RichTextBox textBox)
        {
            ScrollPoint point = new ScrollPoint();            
            // The control writes its scroll offset into point.
            RichTextBoxExt.SendScrollMessage(textBox.Handle, Win32API.EM_GETSCROLLPOS, 0, ref point);
            return point;
        }

        public static bool SetScrollbarPosition(this RichTextBox textBox, ScrollPoint position)
        {
            // Returns true only when SendMessage returns 1.
            return RichTextBoxExt.SendScrollMessage(textBox.Handle, Win32API.EM_SETSCROLLPOS, 0, ref position) == 1;            
        }
    }
}
