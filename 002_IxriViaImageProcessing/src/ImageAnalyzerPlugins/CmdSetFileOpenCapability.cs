using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// Adds a file filter to the host's open dialog; Tag is the menu item run for such files.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdSetFileOpenCapability : IDisposable
    {
        public IntPtr Filter;
        public int Tag;

        public void Dispose()
        {
            if (Filter != IntPtr.Zero) Marshal.FreeHGlobal(Filter);
            Filter = IntPtr.Zero;
        }
    }
}
