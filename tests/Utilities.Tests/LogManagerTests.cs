/*
 * Drives LogManager directly and reads its new lines back with LogReader. The tests cover the
 * level taken from configuration, level changes by name, indenting by Depth and messages that
 * contain braces.
 */
using System;
using Utilities.Logging;
using Xunit;

namespace Utilities.Tests
{
    public class LogManagerTests
    {
        [Fact]
        public void WritesTheEnabledLevelsFromTheConfigFile()
        {
            var logManager = new LogManager();
            var log = new LogReader(logManager);

            logManager.WriteDebug("hidden");
            logManager.WriteInfo("shown {0}", 1);
            logManager.WriteError(new InvalidOperationException("broken"), "failed");

            Assert.Equal("Info", logManager.LogLevelAsString);
            Assert.Equal(new[] { "Info    shown 1", "Error   failed System.InvalidOperationException: broken" }, log.Lines);
        }

        [Fact]
        public void SetLogLevelDepthAndBraces()
        {
            var logManager = new LogManager();
            var log = new LogReader(logManager);

            // Level names match regardless of case, and at Warning the Info line is dropped.
            logManager.SetLogLevel("warning");
            logManager.WriteInfo("hidden");
            logManager.SetLogLevel("Verbose");
            logManager.SetLogLevel("2");
            logManager.Depth = 2;
            // With no format arguments, the braces are written as they are, and Depth 2 shows as
            // four spaces after the level column.
            logManager.WriteWarning("{not a format}");
            logManager.Depth = 0;
            // The cast selects the object overload, which writes the text with nothing appended.
            logManager.WriteError((object)"last");

            Assert.Equal(new[] { "Warning     {not a format}", "Error   last" }, log.Lines);
        }
    }
}
