/*
 * String settings serialized to XML and copied by property name onto other objects.
 */
using System.Xml.Serialization;

namespace Utilities.Config
{
  public class ConfigFile
  {
    public string LogLevel { get; set; }
    public string LogPath { get; set; }
    public string LegacyMode { get; set; }
    public string S3ReadWriteTimeoutMs { get; set; }
    public string S3TimeoutMs { get; set; }
  }
}
