/*
 * Checks that Map fills a settings object from switch and value pairs, matching switch names in
 * any case and converting each value to its property's type, and that a value that does not
 * convert makes Map throw.
 */
using System;
using Xunit;

namespace Utilities.Tests
{
    public class CommandLineArgsManagerTests
    {
        public enum Mode { Fast, Slow }

        public class Settings
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public Mode Mode { get; set; }
            public bool Verbose { get; set; }
            public bool Force { get; set; }
        }

        [Fact]
        public void Map_SetsTypedPropertiesFromSwitchesInAnyCase()
        {
            var settings = new Settings();

            // /Verbose and /Force, with no value after them, set their bools to true; /Unknown
            // matches no property, and /Force after its value still counts.
            new CommandLineArgsManager().Map(new[] { "/name", "job", "/COUNT", "5", "/Mode", "Slow", "/Verbose", "/Unknown", "skipped", "/Force" }, settings);

            Assert.Equal(("job", 5, Mode.Slow, true, true), (settings.Name, settings.Count, settings.Mode, settings.Verbose, settings.Force));
        }

        [Fact]
        public void Map_ThrowsOnAValueThatDoesNotConvert()
        {
            var manager = new CommandLineArgsManager();

            Assert.Throws<FormatException>(() => manager.Map(new[] { "/Count", "five" }, new Settings()));
            // Enum values are matched by case, unlike switch names, so "slow" fails.
            Assert.Throws<ArgumentException>(() => manager.Map(new[] { "/Mode", "slow" }, new Settings()));
        }
    }
}
