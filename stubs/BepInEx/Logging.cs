// Stand-in for BepInEx's logging: named log sources that write "[Level  :Source] message" to the
// console and to BepInEx/LogOutput.log, plus the interpolated-string handlers of BepInEx 6.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        private static readonly object s_gate = new();
        private static string s_logFile;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Raised for each line any source writes; the host reads the log through it.</summary>
        public static event EventHandler<LogEventArgs> Written;

        /// <summary>
        /// Unlike BepInEx, where Log only raises the source's own LogEvent and registered listeners
        /// do the writing, this stub writes every line to the console and to the log file itself,
        /// then raises the static Written event that all sources share.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var entry = new LogEventArgs(data, level, this);
            string line = entry.ToString();
            lock (s_gate)
            {
                if ((level & (LogLevel.Fatal | LogLevel.Error | LogLevel.Warning)) != 0) Console.Error.WriteLine(line);
                else Console.WriteLine(line);
                Append(line);
            }
            Written?.Invoke(this, entry);
        }

        public void Log(LogLevel level, BepInExLogInterpolatedStringHandler logHandler)
        {
            if (logHandler.Enabled) Log(level, logHandler.ToString());
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void LogFatal(BepInExFatalLogInterpolatedStringHandler logHandler) => Log(LogLevel.Fatal, logHandler);

        public void LogError(BepInExErrorLogInterpolatedStringHandler logHandler) => Log(LogLevel.Error, logHandler);

        public void LogWarning(BepInExWarningLogInterpolatedStringHandler logHandler) => Log(LogLevel.Warning, logHandler);

        public void LogMessage(BepInExMessageLogInterpolatedStringHandler logHandler) => Log(LogLevel.Message, logHandler);

        public void LogInfo(BepInExInfoLogInterpolatedStringHandler logHandler) => Log(LogLevel.Info, logHandler);

        public void LogDebug(BepInExDebugLogInterpolatedStringHandler logHandler) => Log(LogLevel.Debug, logHandler);

        /// <summary>The loader starts LogOutput.log afresh in each run; every line is appended after that.</summary>
        internal static void StartLogFile(string path)
        {
            lock (s_gate)
            {
                s_logFile = path;
                if (path == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, string.Empty);
            }
        }

        private static void Append(string line)
        {
            string path = s_logFile ?? (Paths.BepInExRootPath != null ? Path.Combine(Paths.BepInExRootPath, "LogOutput.log") : null);
            if (path == null) return;
            try
            {
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException)
            {
                // A locked or vanished log file loses the line on disk; the console still has it.
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    using BepInEx.Logging;

    /// <summary>Builds an interpolated log message; the parts are only formatted when the line is written.</summary>
    [InterpolatedStringHandler]
    public class BepInExLogInterpolatedStringHandler
    {
        private readonly StringBuilder _text;

        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount, LogLevel logLevel, out bool isEnabled)
        {
            // BepInEx enables a handler only when its level is among the levels its listeners want
            // (Logger.ListenedLogLevels); here every level except None is enabled, so the message
            // text is always built.
            Enabled = logLevel != LogLevel.None;
            isEnabled = Enabled;
            _text = Enabled ? new StringBuilder(literalLength + formattedCount * 8) : null;
        }

        public bool Enabled { get; }

        public void AppendLiteral(string s) => _text?.Append(s);

        public void AppendFormatted<T>(T t) => _text?.Append(t);

        public void AppendFormatted<T>(T t, string format) => _text?.Append(t is IFormattable f ? f.ToString(format, null) : t?.ToString());

        public void AppendFormatted<T>(T t, int alignment) => AppendFormatted(t, alignment, null);

        public void AppendFormatted<T>(T t, int alignment, string format)
        {
            if (_text == null) return;
            string s = t is IFormattable f ? f.ToString(format, null) : t?.ToString() ?? string.Empty;
            _text.Append(alignment >= 0 ? s.PadLeft(alignment) : s.PadRight(-alignment));
        }

        public override string ToString() => _text?.ToString() ?? string.Empty;
    }

    [InterpolatedStringHandler]
    public class BepInExFatalLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExFatalLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
            : base(literalLength, formattedCount, LogLevel.Fatal, out isEnabled)
        {
        }
    }

    [InterpolatedStringHandler]
    public class BepInExErrorLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExErrorLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
            : base(literalLength, formattedCount, LogLevel.Error, out isEnabled)
        {
        }
    }

    [InterpolatedStringHandler]
    public class BepInExWarningLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
            : base(literalLength, formattedCount, LogLevel.Warning, out isEnabled)
        {
        }
    }

    [InterpolatedStringHandler]
    public class BepInExMessageLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExMessageLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
            : base(literalLength, formattedCount, LogLevel.Message, out isEnabled)
        {
        }
    }

    [InterpolatedStringHandler]
    public class BepInExInfoLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
            : base(literalLength, formattedCount, LogLevel.Info, out isEnabled)
        {
        }
    }

    [InterpolatedStringHandler]
    public class BepInExDebugLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExDebugLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled)
            : base(literalLength, formattedCount, LogLevel.Debug, out isEnabled)
        {
        }
    }
}
