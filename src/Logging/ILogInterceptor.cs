/*
 * Ninject interceptor contract with logging switches and a level. MessageLevel repeats LogLevel's
 * values, for example Info is 8 in both, but it lacks the Flags attribute.
 */
using System.Diagnostics;
using Ninject.Extensions.Interception;

namespace Utilities.Logging
{
  public enum MessageLevel
  {
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Info = 8,
    Debug = 16
  }

  public interface ILogInterceptor : IInterceptor
  {
    bool Timed { get; set; }
    bool Args { get; set; }
    bool EatException { get; set; }
    bool EntryOnly { get; set; }

    MessageLevel Level { get; set; }
  }
}
