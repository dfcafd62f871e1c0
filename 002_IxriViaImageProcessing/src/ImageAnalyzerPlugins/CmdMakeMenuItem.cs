using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Adds a menu item to the host; the strings are HGlobal ANSI strings freed by Dispose.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdMakeMenuItem : IDisposable
    {
        public IntPtr Menu;
        public IntPtr Caption;
        public IntPtr Hint;
        public int Tag;

        public void Dispose()
        {
            if (Menu != IntPtr.Zero) Marshal.FreeHGlobal(Menu);
            Menu = IntPtr.Zero;
            if (Caption != IntPtr.Zero) Marshal.FreeHGlobal(Caption);
            Caption = IntPtr.Zero;
            if (Hint != IntPtr.Zero) Marshal.FreeHGlobal(Hint);
            Hint = IntPtr.Zero;
        }
    }
}
