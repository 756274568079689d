/*
 * Sends each log message to the console and, when MainWindow.EnableLogFile is set, appends it to a
 * text file in the user's local app data folder. StartLog clears that file and writes a header,
 * and Write or WriteLine add to it afterwards. Each write opens, writes and closes the file under
 * one shared lock, so no handle stays open between calls.
 */
namespace ZalleRia
{
    using System;
    using System.IO;
    using System.Windows.Forms;

    public static class iDSPLog
    {
        private static string logPath = Application.LocalUserAppDataPath + @"\logfile.txt";
        private static TextWriter textLogWriter;
        private static readonly object logLock = new object();

        public static void StartLog()
        {
            // Clears the previous log so this session starts fresh; the header lines reach the
            // file only if EnableLogFile is already set.
            File.Delete(logPath);
            WriteLine("iDSP Started: " + DateTime.Now.ToString());
            WriteLine("Database     :" + Properties.Settings.Default.DBName);
            WriteLine("Autoupdate Rate:" + Properties.Settings.Default.RTUpdateRate.ToString());
        }

        /// <summary>
        /// Writes a line of text to the log file.
        /// </summary>
        public static void WriteLine(string outStr)
        {
            Console.Out.WriteLine(outStr);

            if (ZalleRia.MainWindow.EnableLogFile)
            {
                lock (logLock)
                {
                    // The lock stops two threads from appending to the file at the same time.
                    textLogWriter = new StreamWriter(logPath, true);
                    textLogWriter.WriteLine(outStr);
                    textLogWriter.Close();
                }
            }
        }

        /// <summary>
        /// Writes the text to the log file, without a carriage return at the end.
        /// </summary>
        public static void Write(string outStr)
        {
            Console.Out.Write(outStr);
            if (ZalleRia.MainWindow.EnableLogFile)
            {
                lock (logLock)
                {
                    textLogWriter = new StreamWriter(logPath, true);
                    textLogWriter.Write(outStr);
                    textLogWriter.Close();
                }
            }
        }
    }

}
