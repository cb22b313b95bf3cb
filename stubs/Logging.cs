// Stand-in for the hosting framework's logging: the log contract and a logger that writes to the
// console.
using System;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Message levels, most severe first; a logger writes the levels up to its Verbosity.
    /// </summary>
    public enum LogMsgType
    {
        Fatal,
        Error,
        Warning,
        Info,
        Verbose,
        Debug,
        Trace,
        Dump
    }

    public interface ILog
    {
        LogMsgType Verbosity { get; set; }
        void Write(LogMsgType msgType, string message);
        void Error(string message);
        void Info(string message);
        void Trace(string message);
    }

    public class ConsoleLog : ILog
    {
        private readonly string _Id;

        public ConsoleLog(string id)
        {
            _Id = id;
        }

        public LogMsgType Verbosity { get; set; } = LogMsgType.Warning;

        public void Write(LogMsgType msgType, string message)
        {
            if (msgType <= Verbosity)
            {
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{_Id}] {msgType}: {message}");
            }
        }

        public void Error(string message) => Write(LogMsgType.Error, message);

        public void Info(string message) => Write(LogMsgType.Info, message);

        public void Trace(string message) => Write(LogMsgType.Trace, message);
    }
}
