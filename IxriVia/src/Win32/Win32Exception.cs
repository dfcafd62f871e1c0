using System.Runtime.InteropServices;

namespace IxriVia.Win32
{
    public class Win32Exception : System.Exception
    {
        /// <summary>
        /// Returns the system text for a Win32 error code, or an empty string if there is none.
        /// </summary>
        public static string Win32ErrorMessage(int errorCode)
        {
            string sMsg = "";

            System.IntPtr lpMsgBuf = new System.IntPtr();

            // Call FormatMessage to get the message text associated with
            // the error code (Regardless of language, This is the message 
            // that would be displayed by Win32)
            int bufLen = Win32API.FormatMessage(
                Win32API.FORMAT_MESSAGE_ALLOCATE_BUFFER |
                Win32API.FORMAT_MESSAGE_IGNORE_INSERTS |
                Win32API.FORMAT_MESSAGE_FROM_SYSTEM,
                System.IntPtr.Zero,
                errorCode,
                0,
                out lpMsgBuf,
                0,
                System.IntPtr.Zero);
            if (bufLen > 0)
            {
                sMsg = Marshal.PtrToStringUni(lpMsgBuf);
                // With ALLOCATE_BUFFER, the system allocates the buffer, so it is freed here after
                // copying.
                Marshal.FreeHGlobal(lpMsgBuf);
            }
            return sMsg;
        }

        /// <summary>
        /// Reads the last error of the calling thread; only meaningful right after a P/Invoke
        /// declared with SetLastError.
        /// </summary>
        public Win32Exception()
            : base(Win32ErrorMessage(Marshal.GetLastWin32Error()))
        {
        }

        public Win32Exception(int errorCode)
            : base(Win32ErrorMessage(errorCode))
        {
        }
    }
}
