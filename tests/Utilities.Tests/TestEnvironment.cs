using System;
using System.IO;
using Xunit;

// The tests share one log file and one registry store, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Utilities.Tests
{
    public static class TestEnvironment
    {
        // Mono reads MONO_REGISTRY_PATH once, at the first registry call of the process.
        static TestEnvironment()
        {
            var path = Path.Combine(Path.GetTempPath(), "utilities-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
        }

        public static void UseTestRegistry()
        {
        }
    }
}
