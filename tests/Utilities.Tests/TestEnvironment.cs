using System;
using System.IO;
using Ninject;
using Utilities.Interception;
using Utilities.Interfaces;
using Utilities.Logging;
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

        /// <summary>
        /// A kernel with [Log] interception and one LogManager, as a program composes them, that
        /// writes every level.
        /// </summary>
        public static StandardKernel CreateKernel()
        {
            var kernel = new StandardKernel(new DynamicProxyV2Module());
            kernel.Bind<ILogManager>().To<LogManager>().InSingletonScope();
            kernel.Get<ILogManager>().SetLogLevel("Debug");
            return kernel;
        }
    }
}
