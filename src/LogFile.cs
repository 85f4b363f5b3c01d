/*
 * Appends text to a single log file, prefixing each LogLine with the local time and the managed
 * thread id. Before each line, WriteLine trims the file to its newest half once it exceeds a size
 * limit. Every write locks on the instance, so threads in the process do not interleave. Write and
 * WriteLine swallow all exceptions, so logging failures never reach callers.
 */
using System;
using System.IO;
using System.Threading;

namespace EvnoRix
{
    public class LogFile
    {
        protected string _logFileName = null;

        public LogFile(string logFileName)
        {
            _logFileName = logFileName;
        }

        protected virtual string CalculateLogEntryPrefix()
        {
            DateTime now = DateTime.Now;
            // The timestamp shows hundredths of a second, and the thread id is four hex digits, so
            // thread 10 gives "0x000A - ".
            return String.Format("[{0:yyyy-MM-dd HH:mm:ss.ff}] 0x{1:X4} - ", now, Thread.CurrentThread.ManagedThreadId);
        }

        public void Write(string text)
        {
            // Opens and closes the file on every call and, unlike WriteLine, never truncates.
            lock (this)
            {
                try
                {
                    using (StreamWriter outputFile = new StreamWriter(_logFileName, true))
                    {
                        outputFile.Write(text);
                    }
                }
                catch
                {
                    // don't care
                }
            }
        }

        public void WriteLine(string text)
        {
            lock (this)
            {
                try
                {
                    // The limit is 30 * 1024 = 30720 KB, about 30 MB, and it is checked before
                    // every line.
                    TruncateIfLargerThan(30 * 1024); // in KB
                    using (StreamWriter outputFile = new StreamWriter(_logFileName, true))
                    {
                        outputFile.WriteLine(text);
                    }
                }
                catch
                {
                    // don't care
                }
            }
        }

        public void LogLine(string logText)
        {
            WriteLine(CalculateLogEntryPrefix() + logText);
        }

        public void LogLine(string logText, params object[] parameters)
        {
            // Formats through string.Format, so braces in logText must be doubled when parameters
            // are passed.
            LogLine(string.Format(logText, parameters));
        }

        // Swallows all exceptions; never interrupts program flow.
        public void LogSafe(string logText)
        {
            try
            {
                LogLine(logText);
            }
            catch
            {
            }
        }

        public void TruncateIfLargerThan(int maxSizeInKB)
        {
            if (!File.Exists(_logFileName))
                return;

            FileInfo info = new FileInfo(_logFileName);

            // Integer division drops partial kilobytes, so with a 30720 KB limit truncation starts
            // at 30721 KB, that is 31,457,280 bytes.
            long fileSizeInKB = info.Length / 1024;

            if (fileSizeInKB > maxSizeInKB)   // if greater than maxSizeInKB, keep only the last half of that size
            {
                // Re-entering the lock already held by WriteLine is allowed because Monitor locks
                // are reentrant.
                lock (this)
                {
                    using (FileStream readFileStream = new FileStream(_logFileName, FileMode.Open, FileAccess.Read))
                    {
                        // For 30720 KB, halfSize is 15,728,640 bytes. The tail is read into
                        // memory, then the file is reopened with Truncate and rewritten with only
                        // that tail, which may begin mid-line.
                        int halfSize = (maxSizeInKB * 1024) / 2;
                        byte[] buffer = new byte[halfSize];
                        using (readFileStream)
                        {
                            readFileStream.Seek(-halfSize, SeekOrigin.End);
                            readFileStream.Read(buffer, 0, halfSize);
                        }
                        readFileStream.Close();
                        using (FileStream writeFileStream = new FileStream(_logFileName, FileMode.Truncate, FileAccess.Write))
                        {
                            writeFileStream.Write(buffer, 0, halfSize);
                            writeFileStream.Close();
                        }
                    }
                }
            }
        }
    }
}
