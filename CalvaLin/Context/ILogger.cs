/*
 * Declares a logging contract that records a message at a given level, plus the level values.
 */
namespace CalvaLin.Context
{
    public interface ILogger
    {
        /// <summary>
        /// Saves the logs.
        /// </summary>
        void WriteLog(string message, LogLevel targetLevelLog);
    }

    /// <summary>
    /// Levels are uint values from None at 0 up to Info at 5.
    /// </summary>
    public enum LogLevel : uint
    {
        None = 0,
        Debug = 1,
        Error = 2,
        Warning = 3,
        Fatal = 4,
        Info = 5,
    }
}
