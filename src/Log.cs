/*
 * Routes all logging of the auto-update assembly through one static, replaceable ILog instance,
 * with one helper per LogMsgType level funnelling into WriteLog. Until LogInstance is assigned,
 * every call is silently dropped, since each path checks it for null first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.AutoUpdate
{
    [ExcludeFromCodeCoverage]
    public static class Log
    {
        /// <summary>
        /// The getter is private, so other code can install a logger but cannot read it back.
        /// </summary>
        public static ILog LogInstance { private get; set; }

        public static void SetVerbosity(LogMsgType level)
        {
            if (LogInstance != null)
                LogInstance.Verbosity = level;
        }

        public static void WriteLog(LogMsgType msgType, string message)
        {
            LogInstance?.Write(msgType, message);
        }

        public static void Dump(string message)
        {
            WriteLog(LogMsgType.Dump, message);
        }

        public static void Fatal(string message)
        {
            WriteLog(LogMsgType.Fatal, message);
        }

        public static void Error(string message)
        {
            WriteLog(LogMsgType.Error, message);
        }

        public static void Warning(string message)
        {
            WriteLog(LogMsgType.Warning, message);
        }

        public static void Info(string message)
        {
            WriteLog(LogMsgType.Info, message);
        }

        public static void Verbose(string message)
        {
            WriteLog(LogMsgType.Verbose, message);
        }

        public static void Trace(string message)
        {
            WriteLog(LogMsgType.Trace, message);
        }

        public static void Debug(string message)
        {
            WriteLog(LogMsgType.Debug, message);
        }

        public static void Exception(Exception ex)
        {
            Exception(null, ex);
        }

        /// <summary>
        /// Logs one Error line per exception in the InnerException chain, then the outermost
        /// exception's full ToString at Trace. Only the first line carries the caller's message,
        /// and later lines use "Inner exception" instead. For example, message "Setup" with
        /// exception "A" wrapping "B" logs "Setup - A", then "Inner exception - B". A null or
        /// whitespace message logs the bare exception message.
        /// </summary>
        public static void Exception(string message, Exception ex)
        {
            var e = ex;
            var m = message;
            while (e != null)
            {
                var msg = string.IsNullOrWhiteSpace(m) ? e.Message : m + " - " + e.Message;
                LogInstance?.Error(msg);
                e = e.InnerException;
                m = @"Inner exception";
            }

            LogInstance?.Trace(ex.ToString());
        }
    }
}
