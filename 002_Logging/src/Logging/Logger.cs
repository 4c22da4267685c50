/*
 * Forwards messages and exceptions to a single NLog logger, with one static method per severity
 * level. Exception overloads fall back to a shared default text, and AddMessage sends strings to
 * Debug and exceptions to Error.
 */
namespace Logging
{
    using System;
    using NLog;

    public static class Logger
    {
        /// <summary>
        /// Named after this class, so all entries share one logger name whatever the caller.
        /// </summary>
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used by AddMessage(Exception) and as the default message of every exception overload.
        /// </summary>
        private const string defaultMessage = "Exception:";

        public static void AddMessage(string message)
        {
            Debug(message);
        }

        /// <summary>
        /// Unlike the string overload, exceptions always go to Error level.
        /// </summary>
        public static void AddMessage(Exception ex)
        {
            Log.Error(ex, defaultMessage);
        }

        public static void Trace(string message)
        {
            Log.Trace(message);
        }

        public static void Debug(string message)
        {
            Log.Debug(message);
        }

        public static void Info(string message)
        {
            Log.Info(message);
        }

        public static void Warn(string message)
        {
            Log.Warn(message);
        }

        public static void Error(string message)
        {
            Log.Error(message);
        }

        public static void Fatal(string message)
        {
            Log.Fatal(message);
        }

        /// <summary>
        /// The default text applies only when the argument is omitted; an explicit null passes
        /// through.
        /// </summary>
        public static void Trace(Exception ex, string message = defaultMessage)
        {
            Log.Trace(ex, message);
        }

        public static void Debug(Exception ex, string message = defaultMessage)
        {
            Log.Debug(ex, message);
        }

        public static void Info(Exception ex, string message = defaultMessage)
        {
            Log.Info(ex, message);
        }

        public static void Warn(Exception ex, string message = defaultMessage)
        {
            Log.Warn(ex, message);
        }

        public static void Error(Exception ex, string message = defaultMessage)
        {
            Log.Error(ex, message);
        }

        public static void Fatal(Exception ex, string message = defaultMessage)
        {
            Log.Fatal(ex, message);
        }
    }
}
