using System;

namespace LogWrapper
{
    /// <summary>
    /// Writes one line a call, with its level, to standard error.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Logs a step of normal work.
        /// </summary>
        /// <param name="message"></param>
        public static void Info(string message)
        {
            Console.Error.WriteLine("INFO  " + message);
        }

        /// <summary>
        /// Logs a failure that the caller goes on from.
        /// </summary>
        /// <param name="message"></param>
        public static void Error(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        /// <summary>
        /// Logs a failure that stops the work at hand.
        /// </summary>
        /// <param name="message"></param>
        public static void Fatal(string message)
        {
            Console.Error.WriteLine("FATAL " + message);
        }
    }
}
