using System;

namespace DMCStack.Utils
{
    public interface ILog
    {
        /// <summary>
        /// Log a debug message using the internal format which calls into string.Format
        /// automatically
        /// </summary>
        /// <param name="level">Debug level of this message</param>
        /// <param name="message">Debug message to be written</param> 
        void Log(LogLevel level, string message);

        /// <summary>
        /// Log an exception
        /// </summary>
        /// <param name="level">Debug level of this message</param>
        /// <param name="e">Object of type Exceptions</param> 
        void Log(LogLevel level, Exception e);

        /// <summary>
        /// Log an exception with a debug message
        /// </summary>
        /// <param name="level">Debug level of this message</param>
        /// <param name="message">Debug message to be written</param> 
        /// <param name="e">Object of type Exceptions</param> 
        void Log(LogLevel level, string message, Exception e);

        /// <summary>
        /// Log a debug message using a given format
        /// </summary>
        /// <param name="level">Debug level of this message</param>
        /// <param name="format">Format specified for a given debug message</param> 
        /// <param name="args">Message to be written with format applied </param>
        void Log(LogLevel level, string format, params object[] args);

        /// <summary>
        /// Log level for a message
        /// </summary>
        LogLevel Level
        {
            // ResolutionSelector checks whether this equals DEBUG before writing its list of
            // matches, so nothing is built at other levels.
            get;
        }
    }

    /// <summary>
    /// Levels rise with verbosity from OFF at 0 to ALL at 5. ResolutionSelector compares Level with
    /// DEBUG to decide whether to write its match list.
    /// </summary>
    public enum LogLevel 
    {
        OFF = 0,
        CRITICAL = 1,
        WARNING = 2,
        INFO = 3,
        DEBUG = 4,
        ALL = 5
    }
}
