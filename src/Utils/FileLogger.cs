/*
 * Process-wide singleton logger that appends timestamped lines to one file per run. Callers never
 * touch the file. WriteLog filters by level, appends to a shared StringBuilder under a lock and
 * signals an event. A background thread wakes on that event, swaps the buffer out under the same
 * lock, and writes outside it, so logging callers do not wait on disk I/O. The level comes from
 * user settings, and the file name is stamped with the start time.
 */
namespace DMCStack.Utils
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    public sealed class FileLogger : ILog
    {
        private LogLevel currentLevel;
        private string fileName;
        /// <summary>
        /// Auto-reset, so several Sets before the thread wakes collapse into one wake, which still
        /// drains everything buffered.
        /// </summary>
        private AutoResetEvent evtWrite;
        private const int InitialBufferSize = 0x800;
        private bool run = true;
        private StringBuilder localBuffer;
        private Thread thread;

        private FileLogger()
        {
            // Parsed case-insensitively. An unknown name throws during type initialization, so the
            // first use of Instance fails with TypeInitializationException.
            this.currentLevel = (LogLevel)Enum.Parse(typeof(LogLevel), UserSettings.Instance.LogLevel, true);
            this.fileName = Path.Combine(UserSettings.Instance.UserApplicationDirectory, string.Format("EvravelLog_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));
            this.localBuffer = new StringBuilder(InitialBufferSize);
            this.evtWrite = new AutoResetEvent(false);
            this.thread = new Thread(new ParameterizedThreadStart(this.ThreadFlushProc));
            // A background thread does not keep the process alive, so text still buffered at exit
            // may not reach the file.
            this.thread.IsBackground = true;
            this.thread.Start();
        }

        public LogLevel Level
        {
            get
            {
                return this.currentLevel;
            }
        }

        public string LogFile
        {
            get
            {
                return this.fileName;
            }
        }

        public static FileLogger Instance
        {
            get
            {
                return instance;
            }
        }

        public void Log(LogLevel level, string message)
        {
            this.WriteLog(level, message);
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            this.WriteLog(level, string.Format(format, args));
        }

        public void Log(LogLevel level, Exception e)
        {
            this.WriteLog(level, e.ToString());
        }

        public void Log(LogLevel level, string message, Exception e)
        {
            this.WriteLog(level, string.Format("{0} {1}", message, e.ToString()));
        }

        /// <summary>
        /// Clearing run and then setting the event wakes the thread for one last flush, after which
        /// its loop ends.
        /// </summary>
        public void Stop()
        {
            this.run = false;
            this.evtWrite.Set();
        }

        private void ThreadFlushProc(object state)
        {
            while (this.run)
            {
                this.evtWrite.WaitOne();
                string text = string.Empty;
                lock (this.localBuffer)
                {
                    text = this.localBuffer.ToString();
                    this.localBuffer.Length = 0;
                }
                try
                {
                    // The file is opened in append mode and closed on every flush. An empty flush
                    // still opens it and creates it if needed.
                    using (StreamWriter writer = new StreamWriter(this.fileName, true))
                    {
                        if (text.Length > 0)
                        {
                            writer.Write(text);
                        }
                    }
                }
                catch
                {
                    // An exception here would end the process. The text goes back in front of
                    // the buffer, and the next flush writes it.
                    lock (this.localBuffer)
                    {
                        this.localBuffer.Insert(0, text);
                    }
                }
            }
        }

        private void WriteLog(LogLevel level, string message)
        {
            // A message is kept when its enum value is at most the configured level's value.
            if (level <= this.currentLevel)
            {
                lock (this.localBuffer)
                {
                    this.localBuffer.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} ", DateTime.Now);
                    this.localBuffer.AppendFormat("{0} ", level);
                    this.localBuffer.AppendFormat("{0}", message);
                    this.localBuffer.AppendFormat("\r\n");
                }
                // Signalled outside the lock, so the flush thread can take the buffer right away.
                this.evtWrite.Set();
            }
        }

        /// <summary>
        /// Built during type initialization, before the first access to Instance.
        /// </summary>
        private static readonly FileLogger instance = new FileLogger();
    }
}
