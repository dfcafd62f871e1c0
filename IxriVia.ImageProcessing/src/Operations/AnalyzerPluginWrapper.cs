/*
 * Loads an analyzer plug-in DLL by file name, looks up its RegisterPlugin and ProcessImage
 * exports, and exposes them as managed calls. RegisterPlugin hands the plug-in a function pointer
 * to a host callback; ProcessImage marshals an ImageContainer into unmanaged memory for one call
 * and maps the plug-in's return code to a result or an exception. The module stays loaded until
 * the finalizer frees it.
 */
using System;
using System.Runtime.InteropServices;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;
using IxriVia.Win32;

namespace IxriVia.ImageProcessing.Operations
{
    public class AnalyzerPluginWrapper
    {
        private readonly IntPtr _hModule;
        private readonly IntPtr _registerPluginPtr;
        private readonly IntPtr _processImagePtr;
        private IntPtr _analyzerCallbackPtr;

        /// <summary>
        /// Keeps the callback delegate referenced so the garbage collector cannot collect it while
        /// the plug-in still holds its function pointer.
        /// </summary>
        private AnalyzerCallback _analyzerCallback;
        private LibProcessImage _processImage;

        public AnalyzerPluginWrapper(string fileName)
        {
            _hModule = Win32API.LoadLibrary(fileName);
            if (_hModule == IntPtr.Zero)
                throw new Win32Exception();
            _registerPluginPtr = Win32API.GetProcAddress(_hModule, "RegisterPlugin");
            if (_registerPluginPtr == IntPtr.Zero)
                throw new Win32Exception();
            _processImagePtr = Win32API.GetProcAddress(_hModule, "ProcessImage");
            if (_processImagePtr == IntPtr.Zero)
                throw new Win32Exception();
            // Only ProcessImage is bound once here; RegisterPlugin is bound at each registration.
            _processImage = (LibProcessImage)Marshal.GetDelegateForFunctionPointer(_processImagePtr, typeof(LibProcessImage));
        }

        ~AnalyzerPluginWrapper()
        {
            Win32API.FreeLibrary(_hModule);
        }

        public delegate bool LibRegisterPlugin(IntPtr callback);

        public bool RegisterPlugin(AnalyzerCallback analyzerCallback)
        {
            // The method group makes a new delegate that this wrapper owns, so its lifetime is
            // tied to this object rather than to the caller's delegate.
            _analyzerCallback = analyzerCallback.Invoke;
            LibRegisterPlugin register = (LibRegisterPlugin)Marshal.GetDelegateForFunctionPointer(_registerPluginPtr, typeof(LibRegisterPlugin));
            _analyzerCallbackPtr = Marshal.GetFunctionPointerForDelegate(_analyzerCallback);
            return register.Invoke(_analyzerCallbackPtr);
        }

        public delegate int LibProcessImage(int tag, IntPtr image);

        public bool ProcessImage(int tag, ref ImageContainer image)
        {
            int result;
            // The structure is copied into a buffer that lives only for the duration of the call
            // and is freed even if the plug-in throws.
            int structSize = Marshal.SizeOf(image);
            IntPtr bufferPtr = Marshal.AllocHGlobal(structSize);
            try
            {
                Marshal.StructureToPtr(image, bufferPtr, false);
                result = _processImage(tag, bufferPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(bufferPtr);
            }

            // Code 0 means success and 1 means the plug-in declined; 4 and every other code throw.
            switch (result)
            {
                case 0:
                    return true;
                case 1:
                    return false;
                case 4:
                    throw new Exception("Unsupported pixel format");
                default:
                    throw new Exception(string.Format("Error processing image (error code: {0})", result));
            }
        }
    }
}
