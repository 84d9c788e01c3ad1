/*
 * Helper extensions for the extractor: reporting an exception while falling back to a message box
 * when logging fails, flattening an exception chain into text, a whitespace check, and shortening
 * of GUID-shaped names.
 */
using System;
using System.Text;

namespace InstallerExtractor
{
    internal static class ExtractorExtensions
    {
        /// <summary>
        /// Logs through LogWrapper.Error. Any exception there, including one raised by first-time
        /// logger setup, is swallowed, and the exception text is shown in a dialog instead, without
        /// the caller's message.
        /// </summary>
        public static void HandleException(this Exception ex, string message)
        {
            try
            {
                LogWrapper.Error(message, ex);
            }
            catch (Exception)
            {
                LogWrapper.ShowError(ex.ToText());
            }
        }

        /// <summary>
        /// Walks the InnerException chain outermost first, writing the type and message of each
        /// followed by two blank lines; stack traces are not included.
        /// </summary>
        public static string ToText(this Exception exception)
        {
            var sb = new StringBuilder();
            var inner = false;
            while (exception != null)
            {
                var key = inner ? $"InnerException  {exception.GetType()}" : $"Exception {exception.GetType()}";
                sb.AppendLine(key);
                sb.AppendLine($"Message: {exception.Message}");
                sb.AppendLine();
                sb.AppendLine();
                exception = exception.InnerException;
                inner = true;
            }
            return sb.ToString();
        }

        public static bool IsNotNullOrWhiteSpace(this string value) =>
            !string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Non-GUID input comes back unchanged. For a GUID it drops the first and last character
        /// and keeps four characters from index 4, so "{12345678-...}" becomes "5678"; any
        /// exception returns the input.
        /// </summary>
        public static string EncryptGuidName(this string name)
        {
            try
            {
                if (!Guid.TryParse(name, out _))
                    return name;
                name = name.Remove(0, 1);
                name = name.Remove(name.Length - 1, 1);
                return name.Substring(4, 4);
            }
            catch (Exception)
            {
                return name;
            }
        }
    }
}
