/*
 * Contract for running a file with an argument string, either blocking or asynchronously.
 */
namespace Utilities.Interfaces
{
  public interface ICommandLineRunner
  {
    int Run(string file, string args, int timeout = 0, bool throwOnStandardError = false);
    void RunAsync(string file, string args);
  }
}
