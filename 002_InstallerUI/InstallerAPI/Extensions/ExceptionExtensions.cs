using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.MefImpl;

namespace InstallerAPI.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The product name for message captions (engine variable DisplayProductName); null
        /// without an engine.
        /// </summary>
        public static string DisplayProductName()
        {
            return Mef.GetService<IEngineWrapper>()?["DisplayProductName"];
        }

        /// <summary>
        /// False for the exceptions after which the process cannot go on (out of memory, stack
        /// overflow, thread abort, access violation, SEH), which must not be caught.
        /// </summary>
        public static bool IsOverallHandledException(this Exception exception)
        {
            return !(exception is OutOfMemoryException
                     || exception is StackOverflowException
                     || exception is ThreadAbortException
                     || exception is AccessViolationException
                     || exception is SEHException);
        }

        /// <summary>
        /// Logs the exception with the message; a critical one (severityLevel) as an error.
        /// Returns true when it is handled by logging, false when it is critical, null when there
        /// is no engine to log to.
        /// </summary>
        public static bool? HandleException(this Exception exception, IEngineWrapper engine, string message = null, bool severityLevel = false)
        {
            if (engine == null)
            {
                return null;
            }
            engine.LogSeverity(message ?? exception?.Message, exception, severityLevel ? SeverityLevel.Error : SeverityLevel.Warning);
            return !severityLevel;
        }

        /// <summary>
        /// Type and message of the exception and its inner exceptions; empty for null.
        /// </summary>
        public static string ToText(this Exception exception)
        {
            var sb = new StringBuilder();
            var inner = false;
            while (exception != null)
            {
                sb.AppendLine(inner ? $"InnerException {exception.GetType()}" : $"Exception {exception.GetType()}");
                sb.AppendLine($"Message: {exception.Message}");
                sb.AppendLine(exception.StackTrace);
                exception = exception.InnerException;
                inner = true;
            }
            return sb.ToString();
        }
    }
}
