using System;
using System.Diagnostics;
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

        /// <summary>
        /// Starts the trace lines of failed native calls, naming the job that made them.
        /// </summary>
        public static string TracePrefix = "AMP";

        /// <summary>
        /// Notes why a call into ImageProcessingAmp failed and returns the reason. A library that
        /// cannot be loaded sets Status to Disabled, so later calls take the managed path at once.
        /// </summary>
        internal static string ExternalFailed(Exception ex)
        {
            if (!(ex is AMPNotSupported)) Status = AMPStatus.Disabled;
            Trace.WriteLine(TracePrefix + ": " + ex.Message);
            return ex.Message;
        }

        /// <summary>
        /// True for the errors that mean the native call could not be made or did not succeed.
        /// </summary>
        internal static bool IsExternalFailure(Exception ex)
        {
            return ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException || ex is AMPNotSupported;
        }

        /// <summary>
        /// Hands both planes to the native comparison and returns its handle. keepAlive becomes 1
        /// when the native side is ready and 2 when it is not (no library, no device), so that
        /// AlignImage, which waits for a non-zero value, then compares in managed code.
        /// </summary>
        public static unsafe IntPtr ComparePlaneSetup(BitmapPlane image, BitmapPlane fixedImage, ref int keepAlive)
        {
            if (Status != AMPStatus.Disabled)
                try
                {
                    var handle = IntPtr.Zero;
                    fixed (float* pImage = &image.Elements[0, 0], pFixedImage = &fixedImage.Elements[0, 0])
                        AMPNotSupported.ThrowIfFailed(RegistrationOperation.ComparePlaneSetup(pImage, image.Width, image.Height,
                            pFixedImage, fixedImage.Width, fixedImage.Height, ref handle, ref keepAlive));
                    if (keepAlive == 0) keepAlive = 1;
                    return handle;
                }
                catch (Exception ex) when (IsExternalFailure(ex))
                {
                    ExternalFailed(ex);
                }
            keepAlive = 2;
            return IntPtr.Zero;
        }
    }
}
