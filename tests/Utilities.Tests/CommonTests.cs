/*
 * Checks that Common.Restart sends a shutdown command through cmd and logs the command, its output
 * and its exit code at Debug.
 */
using System;
using System.IO;
using Utilities.Logging;
using Xunit;

namespace Utilities.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Restart_RunsTheShutdownCommandThroughCmd()
        {
            // Five levels up from the test output folder; put first on PATH, its cmd is the one
            // run, and the assertions expect it to print its arguments back and exit with 0.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var logManager = new LogManager();
            logManager.SetLogLevel("Debug");
            var log = new LogReader(logManager);

            Common.Restart(logManager);

            var lines = log.Lines;
            Assert.Contains("Debug   CommandLineRunner COMMAND: cmd /C shutdown -f -r -t 15", lines);
            Assert.Contains("Debug   CommandLineRunner StandardOutput: /C shutdown -f -r -t 15", lines);
            Assert.Contains("Debug   CommandLineRunner ExitCode: 0", lines);
        }
    }
}
