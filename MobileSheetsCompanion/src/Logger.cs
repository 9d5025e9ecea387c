using System;
using System.IO;

namespace Utility
{
    /// <summary>
    /// A log file that SocketConnector writes while logging is enabled: each Log call appends one
    /// time-stamped line. Log may be called from several threads at once.
    /// </summary>
    public class Logger
    {
        private readonly object _lock = new object();
        private StreamWriter _writer;

        /// <summary>
        /// Opens the file for appending, creating it and its folder when they do not exist.
        /// </summary>
        public Logger(string filePath)
        {
            string dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            _writer = new StreamWriter(filePath, true);
            _writer.AutoFlush = true;
        }

        public void Log(string msg)
        {
            lock (_lock)
            {
                // A call after Close is dropped.
                if (_writer != null)
                    _writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg);
            }
        }

        public void Close()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Close();
                    _writer = null;
                }
            }
        }
    }
}
