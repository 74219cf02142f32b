using System;

namespace LogFileMailer365
{
    public class AppSettings
    {
        /// <summary>
        /// Where log files will be saved.
        /// </summary>
        public static string LogDirectoryPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\LogFileMailer365";

        /// <summary>
        /// Also names the config folder and file that UserData reads its settings from.
        /// </summary>
        public static string AppName = "LogFileMailer365";
    }
}
