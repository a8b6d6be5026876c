/*
 * Contract for overlaying settings from a config file onto an object.
 */
namespace Utilities.Config
{
  public interface IConfigFileManager
  {
    void Update(object toObject, string file = null);
  }
}
