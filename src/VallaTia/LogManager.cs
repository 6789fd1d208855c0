using System;
using System.IO;

namespace BELVEVEX.Utility
{
    /// <summary>
    /// Gives the loggers that write to ..\log\<name>.log beside the bin folder.
    /// </summary>
    public class LogManager
    {
        /// <summary>
        /// Resolved once per process from the bin folder, so every log sits in the log folder
        /// beside bin whatever the working directory.
        /// </summary>
        private static readonly String PathLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\log");

        public static Logger GetLogger(String name)
        {
            return new Logger(Path.Combine(PathLog, name + ".log"));
        }
    }

    /// <summary>
    /// Appends one line a message to its log file; never throws.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Static, so all Logger instances share one lock and writes from different threads never
        /// interleave, even to different files.
        /// </summary>
        private static object LOCK = new object();
        private readonly String fileName;

        internal Logger(String fileName)
        {
            this.fileName = fileName;
        }

        public void Error(String format, params object[] args)
        {
            try
            {
                lock (LOCK)
                {
                    // Creates the log folder on first write, so nothing has to exist beforehand.
                    Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                    // A format such as "{1}" with one argument throws FormatException here; the
                    // catch drops that line, as it does any I/O failure.
                    File.AppendAllText(fileName, String.Format("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}", DateTime.Now, String.Format(format, args)) + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
