using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Adds a menu item to the host. Menu is the '|' separated menu path, Tag is passed back to
    /// ProcessImage when the item is clicked. The strings are ANSI HGlobal strings owned by the
    /// plugin, freed by Dispose; the host copies them.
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
            Marshal.FreeHGlobal(Menu);
            Marshal.FreeHGlobal(Caption);
            Marshal.FreeHGlobal(Hint);
            Menu = Caption = Hint = IntPtr.Zero;
        }
    }
}
