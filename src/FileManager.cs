/*
 * Provides the file work of the mailer: splitting an input file into groups of lines used as
 * separate message bodies, clearing the log directory at start-up, and appending text to log
 * files. WriteToFile creates the log directory on demand, so tracing and error logging still work
 * after DeleteLogFiles has removed it. Errors are printed to the console and not rethrown, so
 * callers get an empty or partial result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LogFileMailer365
{
    class FileManager
    {
        /// <summary>
        /// Serializes reads of the input file in GetMailBody; WriteToFile does not take this lock.
        /// </summary>
        private static readonly object FileLocker = new object();

        /// <summary>
        /// Read the file and collect every maxLinesLength lines into a separate email body.
        /// </summary>
        /// <param name="filePath"></param>
        public static List<StringBuilder> GetMailBody(string filePath, int maxLinesLength)
        {
            List<StringBuilder> mailBodies = new List<StringBuilder>();

            // A limit of zero or less skips reading entirely and returns an empty list.
            if (maxLinesLength > 0)
            {
                try
                {
                    StreamReader file = null;
                    int i = 0;
                    StringBuilder mailBody = new StringBuilder();
                    try
                    {
                        lock (FileLocker)
                        {
                            using (StreamReader sr = file = File.OpenText(filePath))
                            {
                                try
                                {
                                    String line;
                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        // A body is closed only when a further line arrives, so
                                        // with a limit of 3 and 7 lines the bodies hold 3, 3 and 1
                                        // lines, and an exact multiple leaves no empty trailing
                                        // body.
                                        if (i == maxLinesLength)
                                        {
                                            mailBodies.Add(mailBody);
                                            mailBody = new StringBuilder();
                                            i = 0;
                                        }

                                        mailBody.AppendLine(line);

                                        i++;
                                    }

                                    // Adds the last, partly filled body; an empty file yields no
                                    // bodies at all.
                                    if (i > 0)
                                    {
                                        mailBodies.Add(mailBody);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // After a read failure the bodies completed so far stay in the
                                    // list, while the partly filled one is dropped.
                                    Console.WriteLine(e);
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        // Open failures, such as a missing file, are logged to LogError.log in the
                        // log directory, and an empty list is returned.
                        WriteToFile(AppSettings.LogDirectoryPath + "\\LogError.log", ex.Message);
                    }
                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    WriteToFile(AppSettings.LogDirectoryPath + "\\LogError.log", ex.Message);
                }
            }
            return mailBodies;
        }

        /// <summary>
        /// Delete directory and files from user SpecialFolder.LocalApplicationData + "\LogFileMailer365"
        /// </summary>
        public static void DeleteLogFiles()
        {
            try
            {
                // The recursive delete clears logs left by earlier runs before new traces are
                // written.
                if (Directory.Exists(AppSettings.LogDirectoryPath))
                {
                    Directory.Delete(AppSettings.LogDirectoryPath, true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                try
                {
                    // When the recursive delete fails, this falls back to deleting each writable
                    // file at the top level; read-only files and subdirectories are left in place.
                    DirectoryInfo di = new DirectoryInfo(AppSettings.LogDirectoryPath);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        if (!file.IsReadOnly)
                        {
                            file.Delete();
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Console.WriteLine(ex2.Message);
                }
            }
        }

        /// <summary>
        /// Write string value into a file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="message"></param>
        public static void WriteToFile(string filePath, string message)
        {
            FileStream file = null;
            StreamWriter writer = null;
            try
            {
                // Only the log directory is created, not the folder of filePath itself, which is
                // enough for the trace and error log paths built under it.
                if (!Directory.Exists(AppSettings.LogDirectoryPath))
                {
                    Directory.CreateDirectory(AppSettings.LogDirectoryPath);
                }

                // Existing files are appended to and new ones are created, so repeated messages of
                // one trace type accumulate in one file.
                file = File.Exists(filePath) ? new FileStream(filePath, FileMode.Append)
                    : new FileStream(filePath, FileMode.OpenOrCreate);

                using (writer = new StreamWriter(file))
                {
                    try
                    {
                        writer.Write(message);
                        // Each message ends with a line break, so successive messages land on
                        // separate lines.
                        writer.WriteLine();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }
    }
}
