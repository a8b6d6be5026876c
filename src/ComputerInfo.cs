/*
 * Reads Windows version values from the CurrentVersion registry key and turns them into an enum
 * and a display string. OsVersion compares the CurrentVersion string with keywords in the product
 * name, and for newer systems that also report 6.3, with the major version, installation type and
 * build. WinVer calls OsVersion to choose which group of values to format. Each evaluation creates
 * a new RegistryManager and repeats every lookup, so nothing is cached between calls.
 */
using System;
using System.Linq;

namespace Utilities
{
    public class ComputerInfo
    {
        internal const string RegistryKeyName = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        internal const string CurrentVersionRegistryValueName = "CurrentVersion";
        internal const string ProductNameRegistryValueName = "ProductName";
        internal const string CurrentMajorVersionNumberRegistryValueName = "CurrentMajorVersionNumber";
        internal const string InstallationTypeRegistryValueName = "InstallationType";

        public enum OsVersionType
        {
            Win2000,
            WinXp,
            Win2003,
            Vista,
            Win2008,
            Win2008R2,
            Win7,
            Win8,
            Win8p1,
            Win2012,
            Win2012R2, 
            Win10,
            Win2016,
            Win2019
        }

        /// <summary>
        /// The checks run in order and the first match wins, so for 6.1 a product name containing
        /// "7" becomes Win7 before the Embedded and 2008 tests are reached; any combination that
        /// matches nothing throws ArgumentException.
        /// </summary>
        public static OsVersionType OsVersion
        {
            get
            {
                var registryManager = new RegistryManager();

                // A missing value becomes the text "NULL", so Contains and == never run on null
                // and simply fail to match.
                var currentVersion = registryManager.GetValue(RegistryKeyName, CurrentVersionRegistryValueName) ?? "NULL";
                var productName = registryManager.GetValue(RegistryKeyName, ProductNameRegistryValueName) ?? "NULL";
                var currentMajorVersion = registryManager.GetValue(RegistryKeyName, CurrentMajorVersionNumberRegistryValueName) ?? "NULL";                
                var installationType = registryManager.GetValue(RegistryKeyName, InstallationTypeRegistryValueName) ?? "NULL";
                var currentBuildStr = registryManager.GetValue(RegistryKeyName, "CurrentBuild") ?? "0";

                // A missing or non-numeric build leaves 0, which falls into the server branch for
                // builds below 17763.
                int.TryParse(currentBuildStr, out int currentBuildNumber);

                if (currentVersion == "6.0" && productName.Contains("Vista"))
                    return OsVersionType.Vista;
                if (currentVersion == "6.0" && productName.Contains("2008"))
                    return OsVersionType.Win2008;
                if (currentVersion == "6.1" && productName.Contains("7"))
                    return OsVersionType.Win7;
                if (currentVersion == "6.1" && productName.Contains("Embedded"))
                    return OsVersionType.Win7;
                if (currentVersion == "6.1" && productName.Contains("2008"))
                    return OsVersionType.Win2008R2;
                if (currentVersion == "6.2" && productName.Contains("8"))
                    return OsVersionType.Win8;
                if (currentVersion == "6.2" && productName.Contains("Embedded"))
                    return OsVersionType.Win8;
                if (currentVersion == "6.2" && productName.Contains("2012"))
                    return OsVersionType.Win2012;
                if (currentVersion == "6.3" && productName.Contains("8"))
                    return OsVersionType.Win8p1;
                if (currentVersion == "6.3" && productName.Contains("Embedded"))
                    return OsVersionType.Win8p1;
                if (currentVersion == "6.3" && productName.Contains("2012"))
                    return OsVersionType.Win2012R2;
                // These checks come after the 8, Embedded and 2012 keyword tests for 6.3, so they
                // only apply when the product name contains none of those.
                if (currentVersion == "6.3" && currentMajorVersion == "10" && installationType == "Client")
                    return OsVersionType.Win10;
                // For example, a Server installation with build 14393 gives Win2016, and one with
                // build 17763 or higher gives Win2019.
                if (currentVersion == "6.3" && currentMajorVersion == "10" && installationType == "Server" && currentBuildNumber < 17763)
                    return OsVersionType.Win2016;
                if (currentVersion == "6.3" && currentMajorVersion == "10" && installationType == "Server" && currentBuildNumber >= 17763)
                    return OsVersionType.Win2019;
                
                throw new ArgumentException($"Unexpected current version '{currentVersion}', product name '{productName}', os caption {currentMajorVersion}, current major version '{currentMajorVersion}'.");
            }
        }

        /// <summary>
        /// Builds text such as "64 bit &lt;product name&gt; Version 6.1 (Build 7601:
        /// &lt;CSDVersion&gt;)" for older systems, or "... Version &lt;ReleaseId&gt; (OS Build
        /// 17763.&lt;UBR&gt;)" for the three newest types. It evaluates OsVersion, so it throws the
        /// same ArgumentException on an unrecognised system even when ProductName is present.
        /// </summary>
        public static string WinVer
        {
            get
            {
                var os64Bit = Environment.Is64BitOperatingSystem;
                var registryManager = new RegistryManager();
                // OsVersion is evaluated here only when ProductName is missing.
                var operatingSystemName = registryManager.GetValue(RegistryKeyName, ProductNameRegistryValueName) ?? OsVersion.ToString();
                var currentBuildNumber = registryManager.GetValue(RegistryKeyName, "CurrentBuild");

                // Each comparison evaluates OsVersion again and repeats its five lookups, so this
                // line alone can cause fifteen.
                if (OsVersion != OsVersionType.Win10 && OsVersion != OsVersionType.Win2016 && OsVersion != OsVersionType.Win2019)
                {
                    var currentVersion = registryManager.GetValue(RegistryKeyName, CurrentVersionRegistryValueName);
                    var servicePack = registryManager.GetValue(RegistryKeyName, "CSDVersion");

                    return $"{(os64Bit ? "64 bit" : "32 bit")} {operatingSystemName} Version {currentVersion} (Build {currentBuildNumber}{(string.IsNullOrEmpty(servicePack) ? "" : ": " + servicePack)})";
                }

                var currentMajorVersionNumber = registryManager.GetValue(RegistryKeyName, CurrentMajorVersionNumberRegistryValueName);
                var currentMinorVersionNumber = registryManager.GetValue(RegistryKeyName, "CurrentMinorVersionNumber");
                var ReleaseId = registryManager.GetValue(RegistryKeyName, "ReleaseId");
                var UBR = registryManager.GetValue(RegistryKeyName, "UBR");

                // Without a ReleaseId the version falls back to major.minor, for example "10.0",
                // and the UBR is not shown.
                if (string.IsNullOrEmpty(ReleaseId))
                {
                    var majorMinorVersion = currentMajorVersionNumber + "." + currentMinorVersionNumber;
                    return $"{(os64Bit ? "64 bit" : "32 bit")} {operatingSystemName} Version {majorMinorVersion} (Build {currentBuildNumber})";

                }
                return $"{(os64Bit ? "64 bit" : "32 bit")} {operatingSystemName} Version {ReleaseId} (OS Build {currentBuildNumber}{(string.IsNullOrEmpty(UBR) ? "" : "." + UBR)})";
            }
        }
    }
}
