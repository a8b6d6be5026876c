/*
 * Wraps each intercepted call in log lines. Before the call, OnTryBeforeInvoke writes a Start
 * line, raises the log manager's Depth, starts the stopwatch and optionally lists the arguments.
 * After it, OnFinally stops the stopwatch, lowers Depth and writes a Stop line. Depending on
 * EatException, an exception is either logged and swallowed or recorded and rethrown. All output
 * except errors goes through WriteMessage at the configured Level, and the stopwatch and exception
 * flag are instance fields shared by every call this interceptor handles: each call restarts the
 * stopwatch, and OnFinally clears the flag once it has skipped the Stop line.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Ninject.Extensions.Interception;
using Utilities.Interfaces;

namespace Utilities.Logging
{
    public class LogInterceptor : ILogInterceptor, IInterceptor
    {
        readonly ILogManager _logManager;
        readonly Stopwatch _stopwatch = new Stopwatch();
        bool _nonEatenExceptionRaised;

        public LogInterceptor(ILogManager logManager)
        {
            _logManager = logManager;

            Timed = true;
            Args = false;
            EatException = false;
            EntryOnly = false;
            Level = MessageLevel.Debug;
        }

        public void Intercept(IInvocation invocation)
        {
            try
            {
                OnTryBeforeInvoke(invocation);

                invocation.Proceed();

                OnTryAfterInvoke(invocation);
            }
            catch (Exception ex)
            {
                // When eaten, the exception is written through WriteError whatever Level is set,
                // and the caller sees no exception. Otherwise the flag makes OnFinally skip the
                // Stop line before the exception propagates.
                if (EatException)
                    OnException(invocation, ex);
                else
                {
                    _nonEatenExceptionRaised = true;
                    throw;
                }
            }
            finally
            {
                OnFinally(invocation);
            }
        }

        public bool Timed { get; set; }
        public bool Args { get; set; }
        public bool EatException { get; set; }
        public bool EntryOnly { get; set; }
        public MessageLevel Level { get; set; }

        /// <summary>
        /// Formats with string.Format, then routes to the log method matching Level; any other
        /// Level throws.
        /// </summary>
        protected void WriteMessage(string message, params object[] args)
        {
            if (Level == MessageLevel.Debug)
            {
                _logManager.WriteDebug(string.Format(message, args));
            }
            else if (Level == MessageLevel.Info)
            {
                _logManager.WriteInfo(string.Format(message, args));
            }
            else if (Level == MessageLevel.Fatal)
            {
                _logManager.WriteFatal(string.Format(message, args));
            }
            else if (Level == MessageLevel.Error)
            {
                _logManager.WriteError(string.Format(message, args));
            }
            else if (Level == MessageLevel.Warning)
            {
                _logManager.WriteWarning(string.Format(message, args));
            }
            else
            {
                throw new Exception(@"unexpected log level = " + Level);
            }
        }

        protected void OnTryBeforeInvoke(IInvocation invocation)
        {
            if (EntryOnly)
            {
                WriteMessage(@"{0}.{1}...", invocation.Request.Target.GetType().Name,
                                 invocation.Request.Method.Name);
            }
            else
            {
                WriteMessage(@"Start {0}.{1}", invocation.Request.Target.GetType().Name,
                                 invocation.Request.Method.Name);
            }

            // Depth is raised after the Start line and lowered in OnFinally before the Stop line,
            // so both lines of a pair are written at the same Depth, while argument lines and
            // nested calls are written one level deeper.
            _logManager.Depth++;

            _stopwatch.Restart();

            if (Args)
            {
                LogArguments(invocation);
            }
        }

        protected void OnTryAfterInvoke(IInvocation invocation)
        {
            
        }

        protected void OnException(IInvocation invocation, Exception exception)
        {
            _logManager.WriteError($"Error {invocation.Request.Target.GetType().Name}.{invocation.Request.Method.Name}");
            _logManager.WriteError(exception);
        }

        protected void OnFinally(IInvocation invocation)
        {
            _stopwatch.Stop();
            _logManager.Depth--;

            // With EntryOnly only the "Type.Method..." entry line appears; with Timed the Stop
            // line ends with the stopwatch's Elapsed TimeSpan.
            if (EntryOnly || _nonEatenExceptionRaised)
            {
                _nonEatenExceptionRaised = false;
                return;
            }

            if (Timed)
            {
                WriteMessage(@"Stop {0}.{1} {2}", invocation.Request.Target.GetType().Name, invocation.Request.Method.Name, _stopwatch.Elapsed);
            }
            else
            {
                WriteMessage(@"Stop {0}.{1}", invocation.Request.Target.GetType().Name,
                             invocation.Request.Method.Name);
            }
        }

        private void LogArguments(IInvocation invocation)
        {
            var parameterNames = invocation.Request.Method.GetParameters().Select(parameterInfo => parameterInfo.Name).ToList();
            var parameterValues = invocation.Request.Arguments.Select(arg => arg == null ? @"<null>" : arg.ToString()).ToList();

            if (parameterValues.Count == 0)
                return;

            // Names are padded to the longest name plus three: for parameters file and key the
            // width is 7, giving "Arg file   : ..." and "Arg key    : ...". Only as many pairs as
            // the shorter list holds are written.
            var maxLength = parameterNames.Max(x => x.Length) + 3;

            var i = 0;
            var pairsCount = parameterNames.Count() < parameterValues.Count()
                ? parameterNames.Count()
                : parameterValues.Count();
            while (i < pairsCount)
            {
                var name = parameterNames[i];
                // A parameter whose name contains "password" in any case is logged as xxxxx
                // instead of its value; null arguments were already turned into <null>.
                var value = parameterValues[i] != null && name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? "xxxxx" : parameterValues[i];
                WriteMessage(@"Arg {0}: {1}", name.PadRight(maxLength), value);
                ++i;
            }
        }
    }
}
