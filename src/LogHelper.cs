/*
 * Keeps a timestamped text log in the current working directory, with rotation keeping one older
 * copy.
 */
using System;
using System.IO;

namespace SkylinePurge
{
    class LogHelper
    {
        /// <summary>
        /// Rotates the log when it is oversized; errors are ignored.
        /// </summary>
        public static void RotateLogFile()
        {
            try
            {
                var logFile = Path.Combine(Environment.CurrentDirectory, "SkylinePurge.log");
                var logFileOld = Path.Combine(Environment.CurrentDirectory, "SkylinePurge_old.log");
                if (File.Exists(logFile))
                {
                    // Above 2,000,000 bytes the log becomes the _old file, replacing any earlier
                    // one, so at most two log files exist.
                    if (new FileInfo(logFile).Length > 2000000)
                    {
                        if (File.Exists(logFileOld))
                            File.Delete(logFileOld);
                        // The file is copied and then deleted. If the delete fails, the catch
                        // leaves both files, and the next call rotates again.
                        File.Copy(logFile, logFileOld, true);
                        File.Delete(logFile);
                    }
                }
            }
            catch(Exception)
            {

            }
        }

        public static void LogToFile(string message)
        {
            var logFile = Path.Combine(Environment.CurrentDirectory, "SkylinePurge.log");

            try
            {
                StreamWriter logFileWriter;

                // A missing file is created and an existing one is appended to. Each call opens
                // and closes the file, and any failure loses the message silently.
                if (!File.Exists(logFile))
                    logFileWriter = new StreamWriter(logFile);
                else
                    logFileWriter = File.AppendText(logFile);

                logFileWriter.WriteLine(DateTime.Now + " - " + message);
                logFileWriter.Close();
            }
            catch(Exception)
            {
                // Not critical to logging, so do nothing
            }
        }
    }
}
