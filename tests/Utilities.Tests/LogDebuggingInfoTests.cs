/*
 * Checks what LogDebuggingInfo writes to the shared log. It resolves LogDebuggingInfo from a
 * kernel built by TestEnvironment and reads the file back through a LogReader made before each
 * test acts, so each test sees only its own lines. Windows version values go into the test
 * registry through ComputerInfoTests.SetWindowsValues before Log runs.
 */
using System;
using System.Linq;
using Ninject;
using Utilities.Interfaces;
using Xunit;

namespace Utilities.Tests
{
    public class LogDebuggingInfoTests
    {
        /// <summary>
        /// Log writes each property as its name and value, so these defaults produce the Command:
        /// echo and Count: 2 lines checked below.
        /// </summary>
        public class Settings
        {
            public string Command { get; set; } = "echo";
            public int Count { get; set; } = 2;
        }

        public class AssemblyInfo : LogDebuggingInfo
        {
            public AssemblyInfo(ILogManager logManager) : base(logManager)
            {
            }

            public void LogAssemblies()
            {
                LogReferencedAssemblies();
                LogAssemblyXInfo("Utilities", () => typeof(Common).Assembly);
                // The factory throws, so the helper's failure path runs: the last test expects a
                // header line and a Get Not Supported line rather than the exception escaping.
                LogAssemblyXInfo("Failing", () => throw new NotSupportedException());
            }
        }

        private readonly StandardKernel _kernel = TestEnvironment.CreateKernel();
        private readonly LogReader _log;

        public LogDebuggingInfoTests()
        {
            _kernel.Bind<ILogDebuggingInfo>().To<LogDebuggingInfo>();
            _log = new LogReader(_kernel.Get<ILogManager>());
        }

        [Fact]
        public void Log_WritesHeaderArgumentsAndSettings()
        {
            // The arguments are name/value pairs. The expected Os line is built from ProductName,
            // ReleaseId and CurrentBuild, giving Windows 10 Pro Version 2009 (OS Build 19045).
            ComputerInfoTests.SetWindowsValues("CurrentVersion", "6.3", "ProductName", "Windows 10 Pro", "CurrentMajorVersionNumber", 10, "InstallationType", "Client", "CurrentBuild", "19045", "ReleaseId", "2009");

            _kernel.Get<ILogDebuggingInfo>().Log(new[] { "/Command", "ls" }, new Settings());

            var lines = _log.Lines;
            Assert.Equal("Debug   Start LogDebuggingInfo.Log", lines.First());
            Assert.Contains("Info        Os:        64 bit Windows 10 Pro Version 2009 (OS Build 19045)", lines);
            Assert.Contains("Info           arg #1|/Command", lines);
            Assert.Contains("Info           arg #2|ls", lines);
            Assert.Contains("Info           Command: echo", lines);
            Assert.Contains("Info           Count: 2", lines);
            // StartsWith is used because the stop line carries more text after the method name.
            Assert.StartsWith("Debug   Stop LogDebuggingInfo.Log ", lines.Last());
        }

        [Fact]
        public void Log_StopsAtAnUnknownWindowsVersion()
        {
            // With no values set, the version is unknown, so Log throws after the UAC+Admin line
            // and before the Os and argument lines.
            ComputerInfoTests.SetWindowsValues();

            Assert.Throws<ArgumentException>(() => _kernel.Get<ILogDebuggingInfo>().Log(new[] { "/Command" }, new Settings()));

            var text = _log.Text;
            Assert.Contains("UAC+Admin:", text);
            Assert.DoesNotContain("Os:", text);
            Assert.DoesNotContain("arg #1", text);
        }

        [Fact]
        public void Helpers_ListAssembliesAndTheFilesBesideOne()
        {
            new AssemblyInfo(_kernel.Get<ILogManager>()).LogAssemblies();

            var lines = _log.Lines;
            Assert.Contains(lines, x => x.StartsWith("Debug      Assembly: Utilities.  Version: "));
            Assert.Contains(lines, x => x.StartsWith("Debug      Directory: ") && x.EndsWith("net48"));
            Assert.Contains(lines, x => x.StartsWith("Debug         ") && x.EndsWith("Utilities.dll"));
            Assert.Equal(new[] { "Debug   Failing Assembly Info:", "Debug      Get Not Supported" }, lines.Skip(lines.Length - 2));
        }
    }
}
