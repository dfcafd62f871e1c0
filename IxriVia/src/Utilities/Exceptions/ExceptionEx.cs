/*
 * Follows InnerException links to the end and returns the innermost exception, or the given one
 * when it has none.
 */
namespace IxriVia.Utilities.Exceptions
{
    using System;

    public static class ExceptionEx
    {
        public static Exception InnerExceptionRecursive(this Exception exception)
        {
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            return exception;
        }
    }
}
