/*
 * Contract for logging argument strings together with an untyped configuration object.
 */
using System.Collections.Generic;

namespace Utilities.Interfaces
{
  public interface ILogDebuggingInfo
  {
    void Log(IEnumerable<string> args, object configurationManager);
  }
}
