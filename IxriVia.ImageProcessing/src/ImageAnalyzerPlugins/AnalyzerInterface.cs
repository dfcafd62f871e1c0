/*
 * Payload structures for host–plugin commands: a sender passes a struct's ID as the command and a
 * pointer to the struct as the data of AnalyzerCallback. Every struct uses sequential layout
 * packed to 4 bytes, so field offsets follow declaration order with at most 4-byte alignment.
 */
using System;
using System.Runtime.InteropServices;

namespace IxriVia.ImageProcessing.ImageAnalyzerPlugins
{
    /// <summary>
    /// General signature of the callback function used for host-plugin communication.
    /// </summary>
    /// <param name="command">Command identificator</param>
    /// <param name="data">Pointer to the data for the command</param>
    public delegate bool AnalyzerCallback(int command, IntPtr data);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdCreateImageWindow
    {
        /// <summary>
        /// The ID is a constant, so it takes no space in the struct.
        /// </summary>
        public const int ID = 2;
        public IntPtr Name;
        public ImageContainer Image;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdGetImageWindow
    {
        public const int ID = 3;
        public int WindowNumber;
        public int TotalWindowCount;
        public IntPtr Name;
        public ImageContainer Image;
        /// <summary>
        /// Four bounds of the window's selection rectangle.
        /// </summary>
        public int SelLeft, SelTop, SelRight, SelBottom;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdGetImageSettings
    {
        public const int ID = 10;
        public int Size;
        public float ImageGamma;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdGetMainWindowHandle
    {
        public const int ID = 4;
        public IntPtr Handle;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdUpdateProgress
    {
        public const int ID = 5;
        public int Progress;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdRefreshChildren
    {
        /// <summary>
        /// Carries no fields; the command ID alone is the message.
        /// </summary>
        public const int ID = 9;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct CmdReplaceActiveImage
    {
        public const int ID = 11;
        public ImageContainer Image;
    }
}
