using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Adds file types to the host's open dialog. Filter is an ANSI HGlobal string in open dialog
    /// filter form, freed by Dispose; a file of these types is passed to ProcessImage with Tag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdSetFileOpenCapability : IDisposable
    {
        public IntPtr Filter;
        public int Tag;

        public void Dispose()
        {
            Marshal.FreeHGlobal(Filter);
            Filter = IntPtr.Zero;
        }
    }
}
