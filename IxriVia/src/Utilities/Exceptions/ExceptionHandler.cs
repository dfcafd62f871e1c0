/*
 * Shows unhandled UI-thread exceptions to the user in message boxes: Install() sets this up for
 * Windows Forms and Install(app) for WPF. HandleException sorts an exception into fatal, abort or
 * ordinary, and decides whether the application continues. BuildExceptionMessage joins the
 * messages of the inner-exception chain for display.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace IxriVia.Utilities.Exceptions
{
    public class ExceptionHandler
    {
        public static void Install()
        {
            Application.ThreadException += DefaultExceptionHandler;
            // CatchException sends UI-thread exceptions to ThreadException instead of the default
            // dialog; this mode can only be set before the first window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        }

        public static void Install(System.Windows.Application app)
        {
            app.DispatcherUnhandledException += DefaultExceptionHandlerWPF;
        }

        public static StringBuilder BuildExceptionMessage(Exception e, bool includeStackTrace = false)
        {
            StringBuilder result = new StringBuilder();
            BuildExceptionMessage(e, result, includeStackTrace);
            return result;
        }

        /// <summary>
        /// Appends each message from the outer exception to the innermost, separated by " \r\n", so
        /// an outer "A" wrapping "B" gives "A \r\nB". The optional stack trace is that of the
        /// innermost exception.
        /// </summary>
        public static void BuildExceptionMessage(Exception ex, StringBuilder result, bool includeStackTrace = false)
        {
            result.Append(ex.Message);
            var lastEx = ex;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                result.Append(" \r\n");
                result.Append(ex.Message);
                lastEx = ex;
            }
            if (includeStackTrace)
            {
                var strace = lastEx.StackTrace;
                if (!String.IsNullOrEmpty(strace))
                {
                    result.Append("\r\n");
                    result.Append(strace);
                }
            }
        }

        /// <summary>
        /// Returns true if ok to continue
        /// </summary>
        /// <returns>True if there was no exception</returns>
        public static bool HandleException(Exception e)
        {
            DialogResult Res = DialogResult.Cancel;
            try
            {
                // Only these types count as fatal; for them the stack trace is shown and the user
                // may choose to terminate.
                bool isFatal = e is NullReferenceException ||
                    e is DivideByZeroException ||
                    e is IndexOutOfRangeException ||
                    e is ArgumentOutOfRangeException ||
                    e is AccessViolationException;

                var msg = BuildExceptionMessage(e, isFatal).ToString();

                if (isFatal)
                {
                    Res = MessageBox.Show(msg + "\n\nClick Cancel to terminate the application.", "Fatal error", MessageBoxButtons.OKCancel, MessageBoxIcon.Stop);
                }
                else if (e is AbortException || e.InnerException is AbortException)
                {
                    // An abort, thrown directly or wrapped once, is dropped without a message and
                    // treated as OK.
                    Res = DialogResult.OK;
                }
                else
                {
                    Res = MessageBox.Show(msg, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch
            {
                // If building or showing the message fails, Res stays Cancel, so the method
                // returns false.
                try
                {
                    MessageBox.Show("Fatal Error. The application will terminate.", "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch { }
            }
            return Res == DialogResult.OK;
        }

        private static void DefaultExceptionHandler(object sender, ThreadExceptionEventArgs t)
        {
            // False, from Cancel or from a failure, exits the application.
            if (!HandleException(t.Exception))
                Application.Exit();
        }

        private static void DefaultExceptionHandlerWPF(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // If the exception is not marked handled here, WPF goes on with its default handling
            // of it.
            if (HandleException(e.Exception))
                e.Handled = true;
        }
    }
}
