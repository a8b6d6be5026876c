/*
 * Defines the logging surface: a current level that can be set from a string, a check for whether
 * a level is enabled, and Write methods for five severities. Each Write method takes an exception,
 * a format string with arguments, or both. Error, Info and Debug also accept a bare object.
 */
using System;
using System.Diagnostics;

namespace Utilities.Interfaces
{
  public interface ILogManager
  {
    bool IsEnabled(LogLevel logLevel);
    void LogMessage(LogLevel logLevel, string message);
    void LogException(LogLevel logLevel, string message, Exception exception);

    string LogLevelAsString { get; }
    string LogDirectory { get; }
    int Depth { get; set; }

    LogLevel LogLevel { get; }
    void SetLogLevel(string logLevelString);

    void WriteFatal(Exception exception);
    void WriteFatal(string message, params object[] args);
    void WriteFatal(Exception exception, string message, params object[] args);

    void WriteError(Exception exception);
    void WriteError(string message, params object[] args);
    void WriteError(Exception exception, string message, params object[] args);
    void WriteError(object obj);
    
    void WriteWarning(Exception exception);
    void WriteWarning(string message, params object[] args);
    void WriteWarning(Exception exception, string message, params object[] args);
    
    void WriteInfo(Exception exception);
    void WriteInfo(string message, params object[] args);
    void WriteInfo(Exception exception, string message, params object[] args);
    void WriteInfo(object obj);
    
    void WriteDebug(Exception exception);
    void WriteDebug(string message, params object[] args);
    void WriteDebug(Exception exception, string message, params object[] args);
    void WriteDebug(object obj);
  }

  /// <summary>
  /// Each level is a distinct power of two, so levels can be combined into a mask; for example,
  /// Error | Warning is 6.
  /// </summary>
  [Flags]
  public enum LogLevel
  {
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Info = 8,
    Debug = 16
  }
}
