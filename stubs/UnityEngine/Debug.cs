// Stand-in for UnityEngine.Debug and UnityException: the engine's own log goes to the console.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message)
            : base(message)
        {
        }
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);

        /// <summary>Unity logs an exception a message threw and carries on; the host can read them in EngineHost.Exceptions.</summary>
        public static void LogException(Exception exception, Object context)
        {
            EngineHost.Exceptions.Add(exception);
            Write(LogType.Exception, exception);
        }

        private static void Write(LogType type, object message)
        {
            string line = $"[Unity {type}] {message}";
            if (type == LogType.Log) Console.WriteLine(line);
            else Console.Error.WriteLine(line);
        }
    }
}
