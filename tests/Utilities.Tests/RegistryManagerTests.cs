/*
 * Exercises RegistryManager against a registry store private to the test run. The tests create,
 * read, list and delete keys and values, normalize and split key names, and mount a hive file.
 * Short and full hive prefixes are used interchangeably.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Utilities.Tests
{
    public class RegistryManagerTests
    {
        private const string ShortKey = @"HKLM\SOFTWARE\UtilitiesTests\";
        private const string LongKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\UtilitiesTests\";
        private readonly RegistryManager _registry = new RegistryManager();

        public RegistryManagerTests()
        {
            // The empty call forces TestEnvironment's static constructor to run, which points
            // MONO_REGISTRY_PATH at a fresh temporary folder.
            TestEnvironment.UseTestRegistry();
        }

        [Fact]
        public void SetValueThenGetValue_GivesEachKindAsText()
        {
            _registry.SetValue(ShortKey + "Values", "String", "text", RegistryValueKind.String);
            _registry.SetValue(ShortKey + "Values", "DWord", 42, RegistryValueKind.DWord);
            _registry.SetValue(ShortKey + "Values", "Binary", new byte[] { 0x0A, 0xFF }, RegistryValueKind.Binary);
            _registry.SetValue(ShortKey + "Values", "Multi", new[] { "a", "b" }, RegistryValueKind.MultiString);

            Assert.Equal("text", _registry.GetValue(LongKey + "Values", "String"));
            // GetValue returns every kind as text: a DWord as decimal digits, binary as uppercase
            // hex pairs, and a multi-string joined with CRLF.
            Assert.Equal("42", _registry.GetValue(LongKey + "Values", "DWord"));
            // The lowercase values still finds the key, so key lookup ignores case.
            Assert.Equal("0AFF", _registry.GetValue(LongKey + "values", "Binary"));
            Assert.Equal("a\r\nb", _registry.GetValue(ShortKey + "Values", "Multi"));
            Assert.Null(_registry.GetValue(ShortKey + "Values", "Missing"));
            Assert.Null(_registry.GetValue(ShortKey + "Missing", "String"));
        }

        [Fact]
        public void KeysAndValues_AreCreatedListedAndDeleted()
        {
            var key = ShortKey + "Tree";
            // Creating the child also makes Tree, which SetValue then writes to. The check below
            // with Child capitalized shows that HasKey ignores case.
            _registry.CreateSubKey(key + @"\child");
            _registry.SetValue(key, "Name", "value", RegistryValueKind.String);

            Assert.True(_registry.HasKey(LongKey + @"Tree\Child"));
            Assert.Equal(new[] { "child" }, _registry.GetSubKeys(key));
            Assert.Equal(new[] { "Name" }, _registry.GetValueNames(key));
            Assert.True(_registry.HasValue(key, "Name"));
            // The delete methods return whether anything was removed, so a second delete gives
            // false.
            Assert.True(_registry.DeleteValue(key, "Name"));
            Assert.False(_registry.DeleteValue(key, "Name"));
            Assert.False(_registry.HasValue(key, "Name"));
            Assert.True(_registry.DeleteSubKeyTree(key));

            Assert.False(_registry.DeleteSubKeyTree(key));
            Assert.False(_registry.HasKey(key));
            Assert.False(_registry.HasValue(key, "Name"));
            Assert.False(_registry.DeleteValue(key, "Name"));
            // On a missing key, the listing methods return null rather than an empty array.
            Assert.Null(_registry.GetSubKeys(key));
            Assert.Null(_registry.GetValueNames(key));
        }

        [Fact]
        public void KeyNames_AreNormalizedAndSplit()
        {
            // The split happens at the last backslash, and the key part keeps its prefix as given.
            _registry.SplitRegistryKeyValue(@"HKLM\Software\App\Version", out var key, out var value);

            Assert.Equal(@"HKEY_LOCAL_MACHINE\Software\X", _registry.NormalizeKeyName(@"hklm\Software\X"));
            Assert.Equal(@"HKEY_USERS\Default", _registry.NormalizeKeyName(@"HKEY_USERS\Default"));
            Assert.Equal((@"HKLM\Software\App", "Version"), (key, value));
            // Unknown hive prefixes throw, and so does a name that is only a hive with no subkey.
            Assert.Throws<ArgumentException>(() => _registry.NormalizeKeyName(@"HKXX\Software"));
            Assert.Throws<ArgumentException>(() => _registry.GetValue("HKLM", "Name"));
        }

        [Fact]
        public void LoadAndUnload_MountAnExistingHiveFile()
        {
            var hive = Path.GetTempFileName();

            Assert.Equal(@"HKU\OfflineUser", RegistryManager.Load(hive, @"HKU\OfflineUser"));
            Assert.Equal(0, RegistryManager.Unload(@"HKU\OfflineUser"));
            var ex = Assert.Throws<FileNotFoundException>(() => RegistryManager.Load(hive + ".missing", @"HKU\OfflineUser"));
            // A missing hive file becomes a FileNotFoundException carrying the system message for
            // Win32 error 2.
            Assert.Equal(new Win32Exception(2).Message, ex.Message);
        }
    }
}
