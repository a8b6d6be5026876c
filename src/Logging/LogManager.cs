/*
 * Appends log lines to Utilities.log in LogDirectory. The level and the folder come from the config
 * file beside Utilities.dll; a relative LogPath is taken from that folder too, and without the file
 * the level is Info and the folder is that one. Each line holds the time, the level and an indent
 * of Depth steps before the message, and only the levels up to and including the one set are
 * written.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Utilities.Config;
using Utilities.Interfaces;

namespace Utilities.Logging
{
    public class LogManager : ILogManager
    {
        private const string FileName = "Utilities.log";

        /// <summary>
        /// Static, so lines from several threads and several managers never mix in the file.
        /// </summary>
        private static readonly object Locker = new object();

        public LogManager()
        {
            var configFileManager = new ConfigFileManager();
            SetLogLevel(configFileManager.GetLogLevel());
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            LogDirectory = Path.Combine(directory, configFileManager.GetLogPath() ?? string.Empty);
        }

        public string LogLevelAsString => LogLevel.ToString();
        public string LogDirectory { get; }
        public int Depth { get; set; }
        public LogLevel LogLevel { get; private set; } = LogLevel.Info;

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel <= LogLevel;
        }

        /// <summary>
        /// Only a level's name counts, in any case; numbers and other text leave the level as it was.
        /// </summary>
        public void SetLogLevel(string logLevelString)
        {
            var name = Enum.GetNames(typeof(LogLevel)).FirstOrDefault(x => x.Equals(logLevelString, StringComparison.OrdinalIgnoreCase));
            if (name != null)
                LogLevel = (LogLevel)Enum.Parse(typeof(LogLevel), name);
        }

        public void LogMessage(LogLevel logLevel, string message)
        {
            if (!IsEnabled(logLevel))
                return;

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {logLevel,-7} {new string(' ', Depth * 2)}{message}{Environment.NewLine}";
            lock (Locker)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, FileName), line);
            }
        }

        public void LogException(LogLevel logLevel, string message, Exception exception)
        {
            LogMessage(logLevel, string.IsNullOrEmpty(message) ? exception.ToString() : message + " " + exception);
        }

        /// <summary>
        /// Messages without arguments are written as they are, since they may hold braces, such as
        /// a program's output.
        /// </summary>
        private static string Format(string message, object[] args)
        {
            return args == null || args.Length == 0 ? message : string.Format(message, args);
        }

        public void WriteFatal(Exception exception) => LogException(LogLevel.Fatal, null, exception);
        public void WriteFatal(string message, params object[] args) => LogMessage(LogLevel.Fatal, Format(message, args));
        public void WriteFatal(Exception exception, string message, params object[] args) => LogException(LogLevel.Fatal, Format(message, args), exception);

        public void WriteError(Exception exception) => LogException(LogLevel.Error, null, exception);
        public void WriteError(string message, params object[] args) => LogMessage(LogLevel.Error, Format(message, args));
        public void WriteError(Exception exception, string message, params object[] args) => LogException(LogLevel.Error, Format(message, args), exception);
        public void WriteError(object obj) => LogMessage(LogLevel.Error, obj?.ToString());

        public void WriteWarning(Exception exception) => LogException(LogLevel.Warning, null, exception);
        public void WriteWarning(string message, params object[] args) => LogMessage(LogLevel.Warning, Format(message, args));
        public void WriteWarning(Exception exception, string message, params object[] args) => LogException(LogLevel.Warning, Format(message, args), exception);

        public void WriteInfo(Exception exception) => LogException(LogLevel.Info, null, exception);
        public void WriteInfo(string message, params object[] args) => LogMessage(LogLevel.Info, Format(message, args));
        public void WriteInfo(Exception exception, string message, params object[] args) => LogException(LogLevel.Info, Format(message, args), exception);
        public void WriteInfo(object obj) => LogMessage(LogLevel.Info, obj?.ToString());

        public void WriteDebug(Exception exception) => LogException(LogLevel.Debug, null, exception);
        public void WriteDebug(string message, params object[] args) => LogMessage(LogLevel.Debug, Format(message, args));
        public void WriteDebug(Exception exception, string message, params object[] args) => LogException(LogLevel.Debug, Format(message, args), exception);
        public void WriteDebug(object obj) => LogMessage(LogLevel.Debug, obj?.ToString());
    }
}
