/*
 * Reads, writes and deletes an XML settings file, and copies its non-blank string values onto
 * same-named properties of any object. Every file operation resolves its path through GetFile,
 * which falls back to a fixed file name beside the running assembly when no path is given. A
 * missing file makes Load return null, so Update does nothing and the log getters return null.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Utilities.Interfaces;

namespace Utilities.Config
{
  public class ConfigFileManager : IConfigFileManager
  {
    /// <summary>
    /// This name is used only when the caller passes no path, and it is resolved next to the
    /// assembly location.
    /// </summary>
    private const string FileName = "CompactVHD.Common.config";
    private readonly ILogManager _logManager;

    public ConfigFileManager(ILogManager logManager = null)
    {
      _logManager = logManager;
    }

    public void Update(object toObject, string file = null)
    {
      ConfigFile lFromConfig = Load(file);

      if (lFromConfig == null)
        return;

      Map(lFromConfig, toObject);
    }

    public string GetLogLevel()
    {
      return Load()?.LogLevel;
    }

    public string GetLogPath()
    {
      return Load()?.LogPath;
    }

    public ConfigFile Load(string file = null)
    {
      string lFile = GetFile(file);

      if (!File.Exists(lFile))
        return null;

      string lData = File.ReadAllText(lFile);
      return FromString(lData);
    }

    public void Save(ConfigFile config, string file = null)
    {
      string lData = ToString(config);
      File.WriteAllText(GetFile(file), lData);
    }

    public void Delete(string file = null)
    {
      string lFile = GetFile(file);

      if (!File.Exists(lFile))
        return;

      File.Delete(lFile);
    }

    public ConfigFile FromString(string data)
    {
      return Deserialize(data);
    }

    public string ToString(ConfigFile config)
    {
      return Serialize(config);
    }

    public string Serialize(ConfigFile obj)
    {
      XmlSerializer lSerializer = new XmlSerializer(typeof(ConfigFile));
      XmlSerializerNamespaces lNamespaces = new XmlSerializerNamespaces();
      // Mapping the empty prefix to the empty namespace keeps the default xsi and xsd declarations
      // off the root element.
      lNamespaces.Add(string.Empty, string.Empty);

      // The writer reports UTF-8, so the XML declaration says utf-8 instead of StringWriter's
      // default utf-16.
      using (Utf8StringWriter lWriter = new Utf8StringWriter())
      {
        lSerializer.Serialize(lWriter, obj, lNamespaces);
        return lWriter.ToString();
      }
    }

    public static ConfigFile Deserialize(string data)
    {
      using (MemoryStream lStream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
      {
        XmlSerializer lSerializer = new XmlSerializer(typeof(ConfigFile));
        // Because DTDs are refused and no resolver is set, the reader does not fetch external
        // entities from the file.
        XmlReaderSettings lSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

        using (XmlReader lReader = XmlReader.Create(lStream, lSettings))
          return (ConfigFile)lSerializer.Deserialize(lReader);
      }
    }

    public void Map(ConfigFile fromConfig, object toObject)
    {
      if (_logManager != null)
        _logManager.WriteDebug($"ConfigFileManager.Map begin");

      PropertyInfo[] lFromConfigPropertyInfos = fromConfig.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
      PropertyInfo[] lToObjectPropertyInfos = toObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

      foreach (PropertyInfo lFromConfigPropertyInfo in lFromConfigPropertyInfos)
      {
        // Only string properties are copied, and SetValue always receives a string, so a matched
        // target property must accept a string.
        if (lFromConfigPropertyInfo.PropertyType != typeof(string))
          continue;

        object lFromConfigValue = lFromConfigPropertyInfo.GetValue(fromConfig);

        if (lFromConfigValue == null)
          continue;

        string lStringValue = Convert.ToString(lFromConfigValue);

        // Blank or whitespace-only values are skipped, so they never overwrite a value already on
        // the target.
        if (string.IsNullOrWhiteSpace(lStringValue))
          continue;

        // Names match case-insensitively, so LogLevel would fill a target property named loglevel;
        // the first match wins.
        PropertyInfo lToProperty = lToObjectPropertyInfos.FirstOrDefault(x => x.Name.Equals(lFromConfigPropertyInfo.Name, StringComparison.OrdinalIgnoreCase));

        if (lToProperty == null)
          continue;

        object lOldValue = lToProperty.GetValue(toObject);

        if (_logManager != null)
          _logManager.WriteDebug($"ConfigFileManager.Map old {lOldValue} new {lStringValue}");

        lToProperty.SetValue(toObject, lStringValue);
      }

      if (_logManager != null)
        _logManager.WriteDebug($"ConfigFileManager.Map end");
    }

    private string GetFile(string file = null)
    {
      string lFile = file;

      if (string.IsNullOrEmpty(lFile))
      {
        // If the executing assembly reports no location, for example when it was loaded from
        // bytes, the entry assembly's location is used instead.
        string lAssemblyLocation = Assembly.GetExecutingAssembly()?.Location;

        if (string.IsNullOrEmpty(lAssemblyLocation))
          lAssemblyLocation = Assembly.GetEntryAssembly()?.Location;

        lFile = Path.Combine(Path.GetDirectoryName(lAssemblyLocation), FileName);
      }

      return lFile;
    }

    /// <summary>
    /// Overriding Encoding changes only the encoding declared in the serialized XML text, not how
    /// the string is stored.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
      public override Encoding Encoding
      {
        get
        {
          return Encoding.UTF8;
        }
      }
    }
  }
}
