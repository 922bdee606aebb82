namespace Encore.Logger
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Writes the program's errors to the trace listeners
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Logs an error with the exception that caused it
        /// </summary>
        /// <param name="message">What failed</param>
        /// <param name="exception">The exception that was caught</param>
        /// <param name="source">The type that logs the error</param>
        public static void LogError(string message, System.Exception exception, Type source)
        {
            Trace.TraceError("{0}: {1}{2}{3}", source, message, Environment.NewLine, exception);
        }

        /// <summary>
        /// Logs an error
        /// </summary>
        /// <param name="message">What failed</param>
        /// <param name="source">The type that logs the error</param>
        public static void LogError(string message, Type source)
        {
            Trace.TraceError("{0}: {1}", source, message);
        }
    }
}
