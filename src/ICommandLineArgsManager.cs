/*
 * Contract for copying command-line arguments onto properties of an object.
 */
namespace Utilities
{
  public interface ICommandLineArgsManager
  {
    void Map(string[] args, object toObject);
  }
}
