/*
 * Adds Warn, Error, Info and Debug overloads to NLog's Logger that take the exception first, build
 * the message with string.Format and pass it on to the matching NLog exception-logging method.
 */
namespace Ixsator.OnlineTender.WebPagePlugin
{
    using System;

    using NLog;

    internal static class NLogExtensions
    {
        public static void Warn(this Logger logger, Exception ex, string message, params object[] args)
        {
            // The message is formatted before it reaches NLog, so braces that do not match args,
            // such as "{1}" with a single argument, throw FormatException here.
            logger.WarnException(string.Format(message, args), ex);
        }

        public static void Error(this Logger logger, Exception ex, string message, params object[] args)
        {
            logger.ErrorException(string.Format(message, args), ex);
        }

        public static void Info(this Logger logger, Exception ex, string message, params object[] args)
        {
            logger.InfoException(string.Format(message, args), ex);
        }

        public static void Debug(this Logger logger, Exception ex, string message, params object[] args)
        {
            logger.DebugException(string.Format(message, args), ex);
        }
    }
}
