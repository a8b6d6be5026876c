/*
 * Contract for reading, creating and deleting registry keys and values by key name. Only SetValue
 * takes a flag choosing the 64-bit registry view, and that flag is on by default.
 */
using Microsoft.Win32;

namespace Utilities.Interfaces
{
  public interface IRegistryManager
  {
    bool HasValue(string keyName, string valueName);
    string GetValue(string keyName, string valueName);
    string[] GetValueNames(string keyName);
    string[] GetSubKeys(string keyName);
    void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind, bool use64BitRegistry = true);
    bool DeleteValue(string keyName, string valueName);
    void CreateSubKey(string keyName);
    bool DeleteSubKeyTree(string keyName);
    bool HasKey(string keyName);
    void SplitRegistryKeyValue(string path, out string key, out string value);
    string NormalizeKeyName(string keyName);
  }
}
