namespace Selnenia.Device.Common
{
    using System;

    /// <summary>
    /// Writes log lines to standard error. Lines below the static level are dropped.
    /// </summary>
    public static class Logger
    {
        public static LogLevel level = LogLevel.Info;

        public static bool should_log(LogLevel log_level)
        {
            return log_level >= level;
        }
        public static void write(LogLevel log_level, String format, params object[] args)
        {
            if (should_log(log_level))
            {
                Console.Error.WriteLine(format, args);
            }
        }
    }
}
