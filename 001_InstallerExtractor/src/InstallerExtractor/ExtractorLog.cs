/*
 * Appends timestamped or plain lines to a log file and flushes after each line so nothing is
 * buffered when the process ends; the file stays open until Close.
 */
using System;
using System.IO;

namespace InstallerExtractor
{
    internal sealed class ExtractorLog
    {
        private readonly TextWriter _file;

        /// <summary>
        /// Opens the file for append, creating it if missing; the synchronized wrapper serializes
        /// writes from different threads on this instance.
        /// </summary>
        public ExtractorLog(string pathToLog) => _file = TextWriter.Synchronized(File.AppendText(pathToLog));

        public void WriteLine(string msg)
        {
            _file.WriteLine($"{DateTime.Now:yyyy.MM.dd_HH.mm.ss}: {msg}");
            _file.Flush();
        }

        public void WriteWithoutDateLine(string msg)
        {
            _file.WriteLine(msg);
            _file.Flush();
        }

        public void Close() => _file.Close();
    }
}
