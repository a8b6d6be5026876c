/*
 * Runs real sh, sleep and yes programs through CommandLineRunner with a Debug-level LogManager,
 * and checks what each way of running returns, logs and throws. RunDebug returns the output or the
 * error text, Run returns the exit code and can throw on standard error, RunAsync returns at once,
 * and RunProcessAsyncWithProgress reports lines and stops on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Logging;
using Xunit;

namespace Utilities.Tests
{
    public class CommandLineRunnerTests
    {
        private readonly LogManager _logManager = new LogManager();
        private readonly CommandLineRunner _runner;

        public CommandLineRunnerTests()
        {
            // Debug, so the runner's debug lines are written as well.
            _logManager.SetLogLevel("Debug");
            _runner = new CommandLineRunner(_logManager);
        }

        /// <summary>
        /// Progress sink that collects each reported line; Add is locked so reports arriving on
        /// more than one thread do not corrupt the list.
        /// </summary>
        private class Lines : List<string>, IProgress<string>
        {
            public void Report(string value)
            {
                lock (this)
                    Add(value);
            }
        }

        [Fact]
        public void RunDebug_ReturnsStandardOutputOrStandardError()
        {
            var log = new LogReader(_logManager);

            // The braces come back and are logged as written, since a message without arguments is
            // not used as a format string.
            Assert.Equal("out {x}\n", _runner.RunDebug("sh", "-c \"echo 'out {x}'\""));
            // When anything is written to standard error, that text is returned instead of the
            // output.
            Assert.Equal("err\n", _runner.RunDebug("sh", "-c \"echo out; echo err >&2\""));
            // A program that cannot start gives back an exception message rather than throwing.
            Assert.StartsWith("Exception executing CommandLineRunner.", _runner.RunDebug("/no/such/program", ""));
            Assert.Contains("Info    CommandLineRunner StandardOutput: out {x}", log.Text);
            // Fails if the run does not end within 10 seconds, as it would if 100000 bytes on a
            // full standard error pipe stalled the program.
            Assert.True(Task.Run(() => _runner.RunDebug("sh", "-c \"yes | head -c 100000 >&2; echo out\"")).Wait(10000));
        }

        [Fact]
        public void Run_ReturnsTheExitCodeAndThrowsOnStandardError()
        {
            Assert.Equal(3, _runner.Run("sh", "-c \"exit 3\""));
            // Standard error alone neither changes the exit code nor throws; only
            // throwOnStandardError turns it into an Exception whose message is the error text.
            Assert.Equal(0, _runner.Run("sh", "-c \"echo err >&2\""));
            var ex = Assert.Throws<Exception>(() => _runner.Run("sh", "-c \"echo err >&2\"", throwOnStandardError: true));
            Assert.Equal("err\n", ex.Message);
            Assert.True(Task.Run(() => _runner.Run("sh", "-c \"yes | head -c 100000 >&2; echo out\"")).Wait(10000));
        }

        [Fact]
        public void Run_LogsTheTimeoutWhenItRunsOut()
        {
            var log = new LogReader(_logManager);

            // The program closes its output and error at once and sleeps 2 seconds, so only the
            // 100 ms timeout ends the wait, logged as 0.1 seconds.
            _runner.Run("sh", "-c \"exec >&- 2>&-; sleep 2\"", 100);

            Assert.Contains("Warning Process 'sh' has timed out after 0.1 seconds.", log.Text);
        }

        [Fact]
        public void RunAsync_ReturnsBeforeTheProgramEndsAndLetsItWrite()
        {
            var stopwatch = Stopwatch.StartNew();
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

            // Neither call waits: sleep 3 alone would pass the 2 second check.
            _runner.RunAsync("sleep", "3");
            _runner.RunAsync("sh", $"-c \"yes | head -n 100000 && yes | head -n 100000 >&2 && touch '{file}'\"");

            Assert.True(stopwatch.ElapsedMilliseconds < 2000);
            // Polls up to 100 times at 100 ms for the file the second program touches after both
            // large writes.
            for (var i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(file));
            File.Delete(file);
        }

        [Fact]
        public async Task RunProcessAsyncWithProgress_ReportsLinesAndCompletesWithTheProcess()
        {
            var lines = new Lines();

            var process = await _runner.RunProcessAsyncWithProgress("sh", "-c \"echo one; echo two\"", progress: lines);
            process.WaitForExit();

            Assert.Equal(0, process.ExitCode);
            // A null is reported after the last line.
            Assert.Equal(new[] { "one", "two", null }, lines);
        }

        [Fact]
        public async Task RunProcessAsyncWithProgress_CancellingKillsTheProgram()
        {
            var cancellation = new CancellationTokenSource();
            var stopwatch = Stopwatch.StartNew();

            var task = _runner.RunProcessAsyncWithProgress("sleep", "30", cancellation.Token);
            // Cancelling right after the start must end the task with an exited process, well
            // before sleep's 30 seconds.
            cancellation.Cancel();

            Assert.True((await task).HasExited);
            Assert.True(stopwatch.ElapsedMilliseconds < 10000);
        }
    }
}
