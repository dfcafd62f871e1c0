using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace IxriVia.ImageProcessing.Operations
{
    [Serializable]
    public class AMPNotSupported : Exception
    {
        public AMPNotSupported()
        {
        }

        public AMPNotSupported(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        protected AMPNotSupported(
            System.Runtime.Serialization.SerializationInfo serializationInfo,
            System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }

        /// <summary>
        /// A zero pointer means success; otherwise it points to an ANSI error message. Exactly
        /// "Operation aborted" becomes OperationCanceledException, and any other message becomes
        /// AMPNotSupported.
        /// </summary>
        public static void ThrowIfFailed(IntPtr result)
        {
            if (result != IntPtr.Zero)
            {
                var errorMessage = Marshal.PtrToStringAnsi(result);
                if (errorMessage == "Operation aborted")
                {
                    throw new OperationCanceledException(errorMessage);
                }
                throw new AMPNotSupported(errorMessage);
            }
        }
    }

    public static class AMP
    {
        [DllImport("ImageProcessingAmp", EntryPoint="CheckAMPSupport", CallingConvention=CallingConvention.StdCall)]
        private static extern IntPtr CheckAMPSupport();

        /// <summary>
        /// Returns null when AMP is supported and the reason otherwise. Exceptions from the call,
        /// such as a missing native DLL, are returned as their message instead of thrown.
        /// </summary>
        public static string CheckHardwareAMPSupport()
        {
            try
            {
                var result = CheckAMPSupport();
                if (result == IntPtr.Zero)
                {
                    return null;
                }
                return Marshal.PtrToStringAnsi(result);
            } catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public static AMPStatus Status = AMPStatus.Unknown;
        public static readonly object Sync = new object();

        public static string TracePrefix;

        public static IntPtr ComparePlaneSetup(BitmapPlane image, BitmapPlane fixedImage, ref int keepAlive)
        {
            throw new NotImplementedException("stub");
        }
    }
}
