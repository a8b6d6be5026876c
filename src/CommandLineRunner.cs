/*
 * Starts external programs with no window and, in the blocking methods, captures their output,
 * waits for them to exit, and logs the command, output, exit code and elapsed milliseconds through
 * the injected log manager. RunDebug logs at info level and returns errors as text. Run logs at
 * debug level, returns the exit code and rethrows errors. RunAsync only starts the process.
 * RunProcessAsyncWithProgress returns a task that completes when the process exits and can pass
 * output lines to a progress callback.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Utilities.Interfaces;

namespace Utilities
{
    public class CommandLineRunner : ICommandLineRunner
    {
        private readonly ILogManager _logManager;

        public CommandLineRunner(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// An exception is logged and returned as a message string instead of being thrown, so to
        /// the caller it looks like program output.
        /// </summary>
        public string RunDebug(string file, string args)
        {
            var className = GetType().Name;
            try
            {
                var sp = new Stopwatch();
                sp.Start();

                _logManager.WriteInfo($"{className} Start");
                _logManager.WriteInfo($"{className} COMMAND: {file} {args}");

                var process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        FileName = file,
                        Arguments = args
                    }
                };
                process.Start();

                // Both streams are read to their end before waiting, so the output is complete
                // when the exit code is read. Standard error is read in the background meanwhile,
                // so a program that fills one pipe while it holds the other open does not block.
                var stdErrTask = process.StandardError.ReadToEndAsync();
                var stdOut = process.StandardOutput.ReadToEnd();
                var stdErrOut = stdErrTask.Result;

                process.WaitForExit();
                var exitCode = process.ExitCode;

                _logManager.WriteInfo($"{className} StandardOutput: {stdOut}");
                _logManager.WriteInfo($"{className} StandardError: {stdErrOut}");
                _logManager.WriteInfo($"{className} ExitCode: {exitCode}");

                sp.Stop();
                _logManager.WriteInfo($"{className} Duration: {sp.ElapsedMilliseconds}");
                _logManager.WriteInfo($"{className} Finish");

                // Standard error wins whenever it has any non-whitespace text, even if the program
                // also wrote standard output.
                return string.IsNullOrWhiteSpace(stdErrOut) ? stdOut : stdErrOut;
            }
            catch (Exception ex)
            {
                _logManager.WriteError(ex, className + " Error");
                return $"Exception executing {className}.  Error: {ex}";
            }
        }

        /// <summary>
        /// A timeout of zero or less means no limit; a positive timeout in milliseconds only bounds
        /// the wait that follows the stream reads, and a program still running then is left running
        /// and -1 is returned. With throwOnStandardError, any non-whitespace standard error text is
        /// thrown as an Exception, even when the exit code is zero.
        /// </summary>
        public int Run(string file, string args, int timeout = 0, bool throwOnStandardError = false)
        {
            var className = GetType().Name;
            string stdErrOut;
            int exitCode;
            try
            {
                var sp = new Stopwatch();
                sp.Start();

                _logManager.WriteDebug($"{className} Start");
                _logManager.WriteDebug($"{className} COMMAND: {file} {args}");

                var process = new Process();
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = file;
                process.StartInfo.Arguments = args;
                process.Start();

                // As in RunDebug, standard error is read in the background while standard output
                // is read here.
                var stdErrTask = process.StandardError.ReadToEndAsync();
                var stdOut = process.StandardOutput.ReadToEnd();
                stdErrOut = stdErrTask.Result;

                if (timeout > 0)
                {
                    process.WaitForExit(timeout);
                }
                else
                {
                    process.WaitForExit();
                }

                if (process.HasExited)
                {
                    _logManager.WriteDebug($"Process '{file}' has exited with exitcode {process.ExitCode}");
                }
                else
                {
                    // The timeout is logged in seconds; for example, 30000 milliseconds is written
                    // as 30.
                    _logManager.WriteWarning($"Process '{file}' has timed out after {TimeSpan.FromMilliseconds(timeout).TotalSeconds} seconds.");
                }
                exitCode = process.HasExited ? process.ExitCode : -1;

                _logManager.WriteDebug($"{className} StandardOutput: {stdOut}");
                _logManager.WriteDebug($"{className} StandardError: {stdErrOut}");
                _logManager.WriteDebug($"{className} ExitCode: {exitCode}");

                sp.Stop();
                _logManager.WriteDebug($"{className} Duration: {sp.ElapsedMilliseconds}");
                _logManager.WriteDebug($"{className} Finish");
            }
            catch (Exception ex)
            {
                _logManager.WriteError(ex, className + " Error");
                throw;
            }

            // This check is outside the try, so the catch above does not log this exception.
            if (throwOnStandardError && !string.IsNullOrWhiteSpace(stdErrOut))
                throw new Exception(stdErrOut);

            return exitCode;
        }

        /// <summary>
        /// Returns as soon as the process has started, without waiting for it; the redirected
        /// streams are read and dropped in the background, so a full pipe never stops the program.
        /// Only failures to start are logged and rethrown.
        /// </summary>
        public void RunAsync(string file, string args)
        {
            var className = GetType().Name;
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        FileName = file,
                        Arguments = args
                    }
                };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                _logManager.WriteError(ex, className + " Error");
                throw;
            }

        }

        /// <summary>
        /// The task completes with the Process object when Exited fires, which needs
        /// EnableRaisingEvents. If the token is already cancelled, this throws before the process
        /// starts. A later cancellation kills a running process, and that raises Exited, so the
        /// task completes normally rather than as cancelled.
        /// </summary>
        public Task<Process> RunProcessAsyncWithProgress(string fileName, string args, CancellationToken cancellationToken = new CancellationToken(), IProgress<string> progress = null)
        {
            var taskCS = new TaskCompletionSource<Process>();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName)
                {
                    UseShellExecute = false,
                    Arguments = args,
                    RedirectStandardOutput = progress != null,
                    CreateNoWindow = true,
                },
                EnableRaisingEvents = true
            };

            // The handlers are attached before Start, so an early exit or early output is not
            // missed.
            process.Exited += (sender, localEventArgs) =>
            {
                taskCS.SetResult(process);
            };

            if (progress != null)
            {
                process.OutputDataReceived += (sender, localEventArgs) =>
                {
                    // When the output stream closes, the event fires once more with null Data, and
                    // that null is reported as well.
                    progress.Report(localEventArgs.Data);
                };
            }

            if (cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            process.Start();

            if (progress != null)
            {
                // This call has to follow Start; it begins the asynchronous line reads that raise
                // OutputDataReceived.
                process.BeginOutputReadLine();
            }

            // If the token is cancelled after the check above, the callback runs at once on
            // registration and kills the process that has just started. The registration is
            // released when the task completes, so a long-lived token does not keep the process.
            var registration = cancellationToken.Register(() =>
            {
                if (!process.HasExited)
                    process.Kill();
            });
            taskCS.Task.ContinueWith(task => registration.Dispose());

            return taskCS.Task;
        }
    }
}
