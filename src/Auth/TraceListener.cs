/*
 * Receives trace output from the Exchange service and appends each message to a log file named
 * after its trace type, such as a per-type .log file, inside the application's log directory.
 */
using Microsoft.Exchange.WebServices.Data;

namespace LogFileMailer365.Auth
{
    public class TraceListener : ITraceListener
    {
        /// <summary>
        /// Create log files for trace.
        /// </summary>
        /// <param name="traceType"></param>
        /// <param name="traceMessage"></param>
        public void Trace(string traceType, string traceMessage)
        {
            string file = AppSettings.LogDirectoryPath + "\\" + traceType + ".log";
            CreateTextFile(file, traceMessage);
        }

        private void CreateTextFile(string filePath, string traceContent)
        {
            FileManager.WriteToFile(filePath, traceContent);
        }
    }
}
