/*
 * Writes Windows version values into the test registry and checks how ComputerInfo names the
 * system and formats its version string from them. Each case deletes and recreates the whole key
 * first, so values from an earlier case never reach the next one.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Utilities.Tests
{
    public class ComputerInfoTests
    {
        private const string Key = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Replaces the Windows version values with the given name and value pairs: text is written
        /// as a string, a number as a DWORD.
        /// </summary>
        internal static void SetWindowsValues(params object[] namesAndValues)
        {
            // Called first so the delete and the writes below go to the test registry.
            TestEnvironment.UseTestRegistry();
            var registry = new RegistryManager();
            registry.DeleteSubKeyTree(Key);
            registry.CreateSubKey(Key);
            // Walks the array in steps of two, name then value, so it must hold an even count.
            for (var i = 0; i < namesAndValues.Length; i += 2)
                registry.SetValue(Key, (string)namesAndValues[i], namesAndValues[i + 1], namesAndValues[i + 1] is int ? RegistryValueKind.DWord : RegistryValueKind.String);
        }

        [Theory]
        [InlineData("6.1", "Windows 7 Professional", "Client", "7601", ComputerInfo.OsVersionType.Win7)]
        [InlineData("6.3", "Windows Server 2012 R2 Standard", "Server", "9600", ComputerInfo.OsVersionType.Win2012R2)]
        [InlineData("6.3", "Windows 10 Pro", "Client", "19045", ComputerInfo.OsVersionType.Win10)]
        [InlineData("6.3", "Windows Server 2016 Standard", "Server", "14393", ComputerInfo.OsVersionType.Win2016)]
        [InlineData("6.3", "Windows Server 2019 Standard", "Server", "17763", ComputerInfo.OsVersionType.Win2019)]
        public void OsVersion_NamesTheSystem(string version, string productName, string installationType, string build, ComputerInfo.OsVersionType expected)
        {
            // CurrentVersion 6.3 and major version 10 serve several systems, so the product name,
            // installation type and build pick among them; for example "Server" with build 17763
            // gives Win2019.
            SetWindowsValues("CurrentVersion", version, "ProductName", productName, "CurrentMajorVersionNumber", 10, "InstallationType", installationType, "CurrentBuild", build);

            Assert.Equal(expected, ComputerInfo.OsVersion);
        }

        [Fact]
        public void OsVersion_ThrowsOnValuesThatMatchNothing()
        {
            // Version 5.1 matches no OsVersionType case, so OsVersion throws ArgumentException.
            SetWindowsValues("CurrentVersion", "5.1", "ProductName", "Windows XP Professional");

            Assert.Throws<ArgumentException>(() => ComputerInfo.OsVersion);
        }

        [Fact]
        public void WinVer_FormatsOlderAndNewerSystems()
        {
            SetWindowsValues("CurrentVersion", "6.1", "ProductName", "Windows 7 Professional", "CurrentBuild", "7601", "CSDVersion", "Service Pack 1");
            var older = ComputerInfo.WinVer;
            SetWindowsValues("CurrentVersion", "6.3", "ProductName", "Windows 10 Pro", "CurrentMajorVersionNumber", 10, "CurrentMinorVersionNumber", 0, "InstallationType", "Client", "CurrentBuild", "19045", "ReleaseId", "2009", "UBR", 3803);
            var newer = ComputerInfo.WinVer;
            SetWindowsValues("CurrentVersion", "6.3", "ProductName", "Windows Server 2016 Standard", "CurrentMajorVersionNumber", 10, "CurrentMinorVersionNumber", 0, "InstallationType", "Server", "CurrentBuild", "14393");
            var withoutReleaseId = ComputerInfo.WinVer;

            // Older systems show CurrentVersion and CSDVersion; newer ones show ReleaseId and
            // build.UBR, so 19045 and 3803 give 19045.3803; without ReleaseId the major and minor
            // numbers make "10.0".
            Assert.Equal("64 bit Windows 7 Professional Version 6.1 (Build 7601: Service Pack 1)", older);
            Assert.Equal("64 bit Windows 10 Pro Version 2009 (OS Build 19045.3803)", newer);
            Assert.Equal("64 bit Windows Server 2016 Standard Version 10.0 (Build 14393)", withoutReleaseId);
        }
    }
}
