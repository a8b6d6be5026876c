/*
 * Maps textual registry paths such as "HKLM\Software\App" or "HKEY_LOCAL_MACHINE\Software\App"
 * onto .NET RegistryKey calls, and offers reads, writes, deletes and existence checks on keys and
 * values. Every key method first resolves the base key with GetHive, then removes the prefix with
 * StripHive, then opens the remaining path below that base key. So every keyName must begin with
 * one of the ten recognised prefixes, trailing backslash included. Opened keys are closed in
 * finally blocks or using statements before each method returns. Loading and unloading offline
 * hives goes through advapi32 under HKEY_USERS, after the restore and backup privileges are
 * enabled once per process on the process token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Utilities.Interfaces;

namespace Utilities
{
    public class RegistryManager : IRegistryManager
    {
        /// <summary>
        /// Prefixes are compared against the upper-cased key name, so they stay upper case and each
        /// ends in a backslash; a bare "HKLM" with nothing after it matches none of them and is
        /// rejected.
        /// </summary>
        private const string HKeyClassesRoot = @"HKEY_CLASSES_ROOT\";
        private const string HKeyCurrentUser = @"HKEY_CURRENT_USER\";
        private const string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        private const string HKeyUsers = @"HKEY_USERS\";
        private const string HKeyCurrentConfig = @"HKEY_CURRENT_CONFIG\";

        private const string HKeyClassesRootShort = @"HKCR\";
        private const string HKeyCurrentUserShort = @"HKCU\";
        private const string HKeyLocalMachineShort = @"HKLM\";
        private const string HKeyUsersShort = @"HKU\";
        private const string HKeyCurrentConfigShort = @"HKCC\";

        public const Int32 TOKEN_ADJUST_PRIVILEGES = 32;
        public const Int32 TOKEN_QUERY = 0x00000008;
        public const Int32 SE_PRIVILEGE_ENABLED = 0x00000002;
        public const string SE_RESTORE_NAME = "SeRestorePrivilege";
        public const string SE_BACKUP_NAME = "SeBackupPrivilege";

        /// <summary>
        /// Static, so it is shared by all instances; once GetPrivileges has run, Load and Unload
        /// skip adjusting the process token for the rest of the process.
        /// </summary>
        private static bool _gotPrivileges;

        
        public const uint HKEY_USERS = (0x80000003);


        #region PInvoke

        /// <summary>
        /// Sequential layout with Pack = 1 places the count, the LUID and the attributes back to
        /// back, describing exactly one privilege per AdjustTokenPrivileges call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TOKEN_PRIVILEGES
        {
            public Int32 PrivilegeCount;
            public LUID Luid;
            public Int32 Attributes;
        }


        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct LUID
        {
            public Int32 LowPart;
            public Int32 HighPart;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", CharSet = CharSet.Auto)]
        public static extern Int32 OpenProcessToken(Int32 ProcessHandle, Int32 DesiredAccess, ref Int32 tokenhandle);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Auto)]
        public static extern Int32 GetCurrentProcess();

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue", CharSet = CharSet.Auto)]
        public static extern Int32 LookupPrivilegeValue(string lpsystemname, string lpname, [MarshalAs(UnmanagedType.Struct)] ref LUID lpLuid);

        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", CharSet = CharSet.Auto)]
        public static extern Int32 AdjustTokenPrivileges(Int32 tokenhandle, Int32 disableprivs, [MarshalAs(UnmanagedType.Struct)] ref TOKEN_PRIVILEGES Newstate, Int32 bufferlength, Int32 PreivousState, Int32 Returnlength);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegLoadKey(uint hKey, String lpSubKey, String lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegUnLoadKey(uint hKey, String lpSubKey);


        #endregion

        /// <summary>
        /// Splits at the last backslash: "HKLM\Software\App\Version" gives value "Version" and
        /// fullKey "HKLM\Software\App". A trailing backslash yields an empty value. Input with no
        /// backslash makes the Substring length -1, so it throws ArgumentOutOfRangeException.
        /// </summary>
        internal static void SplitKeyValue(string fullKeyAndValue, out string fullKey, out string value)
        {
            var parts = fullKeyAndValue.Split('\\');
            value = parts[parts.Length - 1];
            fullKey = fullKeyAndValue.Substring(0, fullKeyAndValue.Length - value.Length - 1);
        }

        /// <summary>
        /// Get registry hive/root.
        /// </summary>
        internal static RegistryKey GetHive(string keyName, bool use64BitRegistry = true)
        {
            // Defaults to the 64-bit view; only SetValue passes a caller's choice through, and
            // every other method here works in the 64-bit view.
            var registryView = use64BitRegistry ? RegistryView.Registry64 : RegistryView.Registry32;


            RegistryKey root;
            // Upper-casing makes the prefix test case-insensitive, e.g. "hkcu\Software" matches
            // the short current-user prefix; keyName itself is not changed.
            var upperKeyName = keyName.ToUpperInvariant();
            if (upperKeyName.StartsWith(HKeyClassesRoot) || upperKeyName.StartsWith(HKeyClassesRootShort))
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, registryView);
            }
            else if (upperKeyName.StartsWith(HKeyCurrentUser) || upperKeyName.StartsWith(HKeyCurrentUserShort))
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
            }
            else if (upperKeyName.StartsWith(HKeyLocalMachine) || upperKeyName.StartsWith(HKeyLocalMachineShort))
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            }
            else if (upperKeyName.StartsWith(HKeyUsers) || upperKeyName.StartsWith(HKeyUsersShort))
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.Users, registryView);
            }
            else if (upperKeyName.StartsWith(HKeyCurrentConfig) || upperKeyName.StartsWith(HKeyCurrentConfigShort))
            {
                root = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig, registryView);
            }
            else
            {
                throw new ArgumentException(@"Unexpected RegistryManager.GetHive keyName = " + keyName);
            }

            return root;
        }

        /// <summary>
        /// Removes exactly the length of the matched prefix from the original string and keeps the
        /// case of the rest: "hklm\Software\App" loses 5 characters and becomes "Software\App". An
        /// unknown prefix throws ArgumentException, the same rule GetHive applies.
        /// </summary>
        internal static string StripHive(string keyName)
        {
            string strippedPath;
            var upperKeyName = keyName.ToUpperInvariant();
            if (upperKeyName.StartsWith(HKeyClassesRoot))
            {
                strippedPath = keyName.Remove(0, HKeyClassesRoot.Length);
            }
            else if (upperKeyName.StartsWith(HKeyClassesRootShort))
            {
                strippedPath = keyName.Remove(0, HKeyClassesRootShort.Length);
            }
            else if (upperKeyName.StartsWith(HKeyCurrentUser))
            {
                strippedPath = keyName.Remove(0, HKeyCurrentUser.Length);
            }
            else if (upperKeyName.StartsWith(HKeyCurrentUserShort))
            {
                strippedPath = keyName.Remove(0, HKeyCurrentUserShort.Length);
            }
            else if (upperKeyName.StartsWith(HKeyLocalMachine))
            {
                strippedPath = keyName.Remove(0, HKeyLocalMachine.Length);
            }
            else if (upperKeyName.StartsWith(HKeyLocalMachineShort))
            {
                strippedPath = keyName.Remove(0, HKeyLocalMachineShort.Length);
            }
            else if (upperKeyName.StartsWith(HKeyUsers))
            {
                strippedPath = keyName.Remove(0, HKeyUsers.Length);
            }
            else if (upperKeyName.StartsWith(HKeyUsersShort))
            {
                strippedPath = keyName.Remove(0, HKeyUsersShort.Length);
            }
            else if (upperKeyName.StartsWith(HKeyCurrentConfig))
            {
                strippedPath = keyName.Remove(0, HKeyCurrentConfig.Length);
            }
            else if (upperKeyName.StartsWith(HKeyCurrentConfigShort))
            {
                strippedPath = keyName.Remove(0, HKeyCurrentConfigShort.Length);
            }
            else
            {
                throw new ArgumentException(@"Unexpected RegistryManager.StripHive keyName = " + keyName);
            }

            return strippedPath;
        }
        
        /// <summary>
        /// Rewrites any accepted prefix to its long form and keeps the remainder as typed, e.g.
        /// "hklm\Software\X" becomes "HKEY_LOCAL_MACHINE\Software\X". Short and long spellings of a
        /// key therefore give the same string when the rest is spelled alike.
        /// </summary>
        public string NormalizeKeyName(string keyName)
        {
            string hive;
            var upperKeyName = keyName.ToUpperInvariant();
            if (upperKeyName.StartsWith(HKeyClassesRoot) || upperKeyName.StartsWith(HKeyClassesRootShort))
            {
                hive = HKeyClassesRoot;
            }
            else if (upperKeyName.StartsWith(HKeyCurrentUser) || upperKeyName.StartsWith(HKeyCurrentUserShort))
            {
                hive = HKeyCurrentUser;
            }
            else if (upperKeyName.StartsWith(HKeyLocalMachine) || upperKeyName.StartsWith(HKeyLocalMachineShort))
            {
                hive = HKeyLocalMachine;
            }
            else if (upperKeyName.StartsWith(HKeyUsers) || upperKeyName.StartsWith(HKeyUsersShort))
            {
                hive = HKeyUsers;
            }
            else if (upperKeyName.StartsWith(HKeyCurrentConfig) || upperKeyName.StartsWith(HKeyCurrentConfigShort))
            {
                hive = HKeyCurrentConfig;
            }
            else
            {
                throw new ArgumentException(@"Unexpected RegistryManager.NormalizeKey keyName = " + keyName);
            }

            var keyValue = StripHive(keyName);
            return hive + keyValue;
        }

        /// <summary>
        /// Returns null when the path does not exist. The base key is disposed here, but the
        /// returned subkey stays open and the caller must close it, as the public methods below do
        /// in their finally blocks.
        /// </summary>
        private RegistryKey OpenSubKey(string keyName, bool writable = false)
        {
            RegistryKey result;

            using (var rootKey = GetHive(keyName))
            {
                result = rootKey.OpenSubKey(StripHive(keyName), writable);
            }

            return result;
        }

        /// <summary>
        /// Does Registry key Value exist?
        /// </summary>
        public bool HasValue(string keyName, string valueName)
        {
            RegistryKey key = null;
            try
            {
                key = OpenSubKey(keyName);
                // A missing key and a missing value both give false; a value that exists gives
                // true whatever its data kind.
                return key != null && key.GetValue(valueName) != null;
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
        }

        /// <summary>
        /// Get Registry key root-hiveKeyValue-value.
        /// </summary>
        public string GetValue(string keyName, string valueName)
        {
            object value;
            RegistryKey key = null;

            try
            {
                key = OpenSubKey(keyName);
                // The null-conditional leaves value null when the key is missing, so a missing key
                // and a missing value both end in a null return.
                value = key?.GetValue(valueName, null);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }


            if (value == null)
                return null;

            // Binary data becomes upper-case hex with no separators, e.g. bytes 0x0A, 0xFF give
            // "0AFF". Multi-string data is joined with CRLF. Numbers and plain strings fall
            // through to ToString.
            if (value is byte[])
                return BytesToHex((byte[]) value);

            if (value is string[])
                return string.Join("\r\n", (string[]) value);

            return value.ToString();
        }

        /// <summary>
        /// Get root-hiveKeyValue-value names array.
        /// For showing candidate values for SetValue.
        /// </summary>
        public string[] GetValueNames(string keyName)
        {
            RegistryKey key = null;
            try
            {
                key = OpenSubKey(keyName);
                // Null rather than an empty array means the key itself is absent.
                return key != null ? key.GetValueNames() : null;
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
        }

        /// <summary>
        /// Get root-hiveKeyValue key-sub-key-name array.
        /// For verifying sub key created or deleted.
        /// For showing candidate values for hiveKeyValue in SetValue.
        /// </summary>
        public string[] GetSubKeys(string keyName)
        {
            RegistryKey key = null;

            try
            {
                key = OpenSubKey(keyName);
                // As with GetValueNames, null means the key is absent, while an empty array means
                // the key exists and has no subkeys.
                return key != null ? key.GetSubKeyNames() : null;
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
        }

        /// <summary>
        /// Set Registry root-hiveKeyValue-value string.
        /// </summary>
        public void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind, bool use64BitRegistry = true)
        {
            using (var rootKey = GetHive(keyName, use64BitRegistry))
            {
                // CreateSubKey opens the key if it exists and otherwise creates every missing
                // level of the path, so an absent key does not stop the write. The value is stored
                // with the caller's kind, and RegistryKey.SetValue throws if the value does not
                // fit that kind. The key is disposed after the write.
                using (var key = rootKey.CreateSubKey(StripHive(keyName), RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key != null)
                        key.SetValue(valueName, value, valueKind);
                }
            }
        }

        /// <summary>
        /// Delete Registry root-hiveKeyValue-value-name.
        /// </summary>
        public bool DeleteValue(string keyName, string valueName)
        {
            RegistryKey key = null;
            
            try
            {
                key = OpenSubKey(keyName, true);
                // The name is checked case-insensitively first, because DeleteValue with
                // throwOnMissingValue set would throw for an absent name; a missing key or missing
                // value returns false instead.
                if (key != null && key.GetValueNames().Any(x => x.Equals(valueName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    key.DeleteValue(valueName, true);
                    return true;
                }
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            return false;
        }

        /// <summary>
        /// Has Registry root-hiveKeyValue-key-sub?
        /// </summary>
        public bool HasKey(string keyName)
        {
            using (var rootKey = GetHive(keyName))
            {
                // Existence is tested by a read-only open that is disposed at once; null from
                // OpenSubKey means absent.
                using (var key = rootKey.OpenSubKey(StripHive(keyName)))
                {
                    return key != null;
                }
            }
        }

        /// <summary>
        /// Create Registry root-hiveKeyValue-key-Sub.
        /// </summary>
        public void CreateSubKey(string keyName)
        {
            using (var rootKey = GetHive(keyName))
            {
                // The created or already existing key is disposed at once; calling this on a key
                // that already exists is not an error.
                using (rootKey.CreateSubKey(StripHive(keyName)))
                {
                }
            }
        }

        /// <summary>
        /// Delete Registry root-hiveKeyValue-key-sub-tree.
        /// If true, delete hiveKeyValue-key-sub-tree.
        /// If false, hiveKeyValue-key-sub doesn't exist.
        /// </summary>
        public bool DeleteSubKeyTree(string keyName)
        {
            using (var rootKey = GetHive(keyName))
            {
                // The read-only open only tests for existence, so an absent key returns false
                // instead of letting DeleteSubKeyTree throw; the deletion itself goes through the
                // base key with the same stripped path.
                using (var subKey = rootKey.OpenSubKey(StripHive(keyName)))
                {
                    if (subKey == null)
                        return false;

                    rootKey.DeleteSubKeyTree(StripHive(keyName));
                    return true;
                }
            }
        }

        /// <summary>
        /// Gives callers holding IRegistryManager access to SplitKeyValue, with the same splitting
        /// rule and the same exception for input without a backslash.
        /// </summary>
        public void SplitRegistryKeyValue(string path, out string key, out string value)
        {
            SplitKeyValue(path, out key, out value);
        }

        /// <summary>
        /// Convert bytes to hex string.
        /// </summary>
        /// <param name="bytes">array of bytes to turn into string</param>
        /// <param name="dashes">keep the dashes between the bytes</param>
        public static string BytesToHex(byte[] bytes, bool dashes = false)
        {
            // BitConverter.ToString yields dash-separated upper-case pairs such as "0A-FF"; an
            // empty array gives an empty string.
            var result = BitConverter.ToString(bytes);
            return dashes ? result : result.Replace("-", String.Empty);
        }

        /// <summary>
        /// Looks up the LUIDs of the restore and backup privileges and packs each into its own
        /// one-entry TOKEN_PRIVILEGES. It then opens the current process token with adjust and
        /// query access and enables both privileges with two AdjustTokenPrivileges calls. The
        /// static flag is set last, so later calls in the process skip this step.
        /// </summary>
        static void GetPrivileges()
        {
            Int32 tokenhandle = 0;
            TOKEN_PRIVILEGES tpRestore = new TOKEN_PRIVILEGES();
            TOKEN_PRIVILEGES tpBackup = new TOKEN_PRIVILEGES();
            LUID luidRestore = new LUID();
            LUID luidBackup = new LUID();

            LookupPrivilegeValue(null, SE_RESTORE_NAME, ref luidRestore);
            tpRestore.PrivilegeCount = 1;
            tpRestore.Attributes = SE_PRIVILEGE_ENABLED;
            tpRestore.Luid = luidRestore;

            LookupPrivilegeValue(null, SE_BACKUP_NAME, ref luidBackup);
            tpBackup.PrivilegeCount = 1;
            tpBackup.Attributes = SE_PRIVILEGE_ENABLED;
            tpBackup.Luid = luidBackup;

            OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref tokenhandle);

            AdjustTokenPrivileges(tokenhandle, 0, ref tpRestore, 1024, 0, 0);
            AdjustTokenPrivileges(tokenhandle, 0, ref tpBackup, 1024, 0, 0);

            _gotPrivileges = true;
        }

        /// <summary>
        /// load key into hive
        /// hive must be USERS
        /// </summary>
        public static string Load(string file, string key)
        {
            // The hive prefix of key is only checked by StripHive and then dropped. The file is
            // always mounted under HKEY_USERS, with the remaining path as the mount name, e.g.
            // "HKU\DefaultUser" mounts at HKEY_USERS\DefaultUser.
            if (!_gotPrivileges) GetPrivileges();

            var ret = RegLoadKey(HKEY_USERS, StripHive(key), file);
            // Any nonzero Win32 status is turned into its system message and thrown as
            // FileNotFoundException, whatever the actual error; the generic text is used only when
            // that message comes back blank.
            if (ret != 0)
            {
                var message = new Win32Exception(ret).Message;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    throw new FileNotFoundException(message);
                }

                throw new FileNotFoundException(@"Registry Load failed.");
            }

            // The input string is returned unchanged, so the caller can pass it to the key methods
            // above or to Unload.
            return key;
        }

        /// <summary>
        /// unload key from hive
        /// hive must be USERS
        /// 
        ///     HKU:\DefaultUser
        /// 
        /// </summary>
        public static int Unload(string key)
        {
            if (!_gotPrivileges) GetPrivileges();

            // Unlike Load, this does not throw: it returns the raw Win32 status, zero on success,
            // for the caller to check.
            return RegUnLoadKey(HKEY_USERS, StripHive(key));
        }
        
    }
}
