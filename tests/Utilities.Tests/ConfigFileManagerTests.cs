/*
 * Checks that ConfigFileManager saves, loads, copies into an object and deletes a given config
 * file, and that without the config file beside the assembly the log settings are null and
 * LogManager falls back to Info in the assembly's folder.
 */
using System.IO;
using Utilities.Config;
using Utilities.Interfaces;
using Utilities.Logging;
using Xunit;

namespace Utilities.Tests
{
    public class ConfigFileManagerTests
    {
        public class Target
        {
            /// <summary>
            /// Update still fills this from LogPath, so property names match in any case.
            /// </summary>
            public string logpath { get; set; }
            /// <summary>
            /// A blank LegacyMode in the file leaves this value as it was.
            /// </summary>
            public string LegacyMode { get; set; } = "kept";
        }

        [Fact]
        public void SaveLoadUpdateAndDelete_GoThroughTheGivenFile()
        {
            var file = Path.GetTempFileName();
            var manager = new ConfigFileManager();
            var target = new Target();

            manager.Save(new ConfigFile { LogLevel = "Debug", LogPath = "logs", LegacyMode = " " }, file);
            var loaded = manager.Load(file);
            manager.Update(target, file);
            manager.Delete(file);

            Assert.Equal(("Debug", "logs"), (loaded.LogLevel, loaded.LogPath));
            Assert.Equal(("logs", "kept"), (target.logpath, target.LegacyMode));
            Assert.False(File.Exists(file));
            // Loading a file that no longer exists gives null rather than an exception.
            Assert.Null(manager.Load(file));
        }

        [Fact]
        public void WithoutTheConfigFile_TheLogSettingsAreEmpty()
        {
            var directory = Path.GetDirectoryName(typeof(ConfigFileManager).Assembly.Location);
            var file = Path.Combine(directory, "CompactVHD.Common.config");
            // Moves the real file aside and back in finally, so later tests still find it.
            File.Move(file, file + ".away");
            try
            {
                var manager = new ConfigFileManager();
                var logManager = new LogManager();

                Assert.Null(manager.GetLogLevel());
                Assert.Null(manager.GetLogPath());
                Assert.Equal((LogLevel.Info, directory), (logManager.LogLevel, logManager.LogDirectory));
            }
            finally
            {
                File.Move(file + ".away", file);
            }
        }
    }
}
