/*
 * Writes a start-up diagnostics block to the log. It starts with a header giving the time, user,
 * domain, machine, administrator role and Windows version, then lists the command-line arguments
 * numbered from one, then every public instance property of a settings object with its value. Log
 * runs these three steps in that order. Each step except the header catches and logs its own
 * errors, so a failure while listing arguments or settings does not stop the rest. Two more
 * helpers list the loaded assemblies and the files next to a given assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Utilities.Interfaces;
using Utilities.Logging;

namespace Utilities
{
    public class LogDebuggingInfo : ILogDebuggingInfo
    {
        private readonly ILogManager _logManager;

        public LogDebuggingInfo(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// The header step has no try, so an exception there, such as an unrecognised Windows
        /// version from ComputerInfo.WinVer, ends Log before the arguments and settings are
        /// written.
        /// </summary>
        [Log]
        public virtual void Log(IEnumerable<string> args, object configurationManager)
        {
            LogHeader();
            LogCommandLineArgs(args);
            LogConfigSettings(configurationManager);
        }

        [Log]
        protected virtual void LogHeader()
        {
            _logManager.WriteInfo("********************************************************************");
            _logManager.WriteInfo("********************************************************************");
            _logManager.WriteInfo("Log Header");
            // Labels are padded to ten characters so the values line up; for example, "User:" gets
            // five spaces, while "UAC+Admin:" is already ten characters.
            _logManager.WriteInfo($"{"Date:".PadRight(10, ' ')} {DateTime.Now.ToString(CultureInfo.InvariantCulture)}");
            _logManager.WriteInfo($"{"User:".PadRight(10, ' ')} {Environment.UserName}");
            _logManager.WriteInfo($"{"Domain:".PadRight(10, ' ')} {Environment.UserDomainName}");
            _logManager.WriteInfo($"{"Machine:".PadRight(10, ' ')} {Environment.MachineName}");
            var currentUser = WindowsIdentity.GetCurrent();
            // When no identity is returned, the administrator and operating system lines are
            // skipped.
            if (currentUser == null)
                return;
            // IsInRole checks the token of the current process, so under UAC an administrator who
            // is not elevated is logged as false.
            var isAdmin = new WindowsPrincipal(currentUser).IsInRole(WindowsBuiltInRole.Administrator);
            _logManager.WriteInfo($"{"UAC+Admin:".PadRight(10, ' ')} {isAdmin}");
            var operatingSystem = ComputerInfo.WinVer;
            _logManager.WriteInfo($"{"Os:".PadRight(10, ' ')} {operatingSystem}");
        }

        [Log]
        protected virtual void LogCommandLineArgs(IEnumerable<string> args)
        {
            try
            {
                if (args != null)
                {
                    _logManager.WriteInfo("Command Line Args:");
                    var i = 1;
                    // Enumerating a lazy sequence can throw here; the catch below logs the error,
                    // and the lines already written stay in the log.
                    foreach (var arg in args)
                    {
                        _logManager.WriteInfo("   arg #" + i++ + "|" + arg);
                    }
                }
            }
            catch (Exception ex)
            {
                _logManager.WriteError("Error logging LogCommandLineArgs.");
                _logManager.WriteError(ex);
            }
        }

        [Log]
        protected virtual void LogConfigSettings(object configurationManager)
        {
            try
            {
                _logManager.WriteInfo("Config Settings:");

                if (configurationManager == null)
                {
                    _logManager.WriteInfo("   configurationManager == null");
                    return;
                }

                // Public instance properties are listed, inherited ones included; fields are not.
                var properties = configurationManager.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (var propertyInfo in properties)
                {
                    object value;
                    try
                    {
                        // This inner try keeps one failing getter from hiding the rest, and the
                        // exception type and message are logged as its value. Indexed properties
                        // also end up here, because they cannot be read without an index.
                        value = propertyInfo.GetValue(configurationManager, null);
                    }
                    catch (Exception ex)
                    {
                        value = ex.GetType().Name + " " + ex.Message;
                    }
                    // A null value is written as nothing after the colon; other values use their
                    // ToString.
                    _logManager.WriteInfo("   " + propertyInfo.Name + ": " + value);
                }
            }
            catch (Exception ex)
            {
                _logManager.WriteError("Error logging LogConfigSettings.");
                _logManager.WriteError(ex);
            }
        }

        [Log]
        protected virtual void LogReferencedAssemblies()
        {
            try
            {
                _logManager.WriteDebug("Referenced Assemblies:");
                // Assemblies are sorted by simple name and written with their versions at debug
                // level.
                AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetName())
                    .OrderBy(x => x.Name)
                    .ToList()
                    .ForEach(assemblyName =>
                    {
                        _logManager.WriteDebug($"   Assembly: {assemblyName.Name}.  Version: {assemblyName.Version}");
                    });
            }
            catch (Exception ex)
            {
                _logManager.WriteError("Error logging LogReferencedAssemblies.");
                _logManager.WriteError(ex);
            }
        }

        /// <summary>
        /// Logs where the assembly returned by assemblyFunc was loaded from and up to 50 files in
        /// that directory. Failing to get the assembly or its location, or getting a null assembly,
        /// writes a marker line and returns; any other error is caught and logged with the given
        /// name.
        /// </summary>
        [Log]
        protected virtual void LogAssemblyXInfo(string name,
            Func<Assembly> assemblyFunc)
        {
            try
            {
                _logManager.WriteDebug(name + " Assembly Info:");

                Assembly assembly;
                try
                {
                    assembly = assemblyFunc();
                }
                catch (Exception)
                {
                    _logManager.WriteDebug("   Get Not Supported");
                    return;
                }

                if (assembly == null)
                {
                    _logManager.WriteDebug("   null");
                    return;
                }

                string location;
                try
                {
                    location = assembly.Location;
                }
                catch (Exception)
                {
                    _logManager.WriteDebug("   Location Not Supported");
                    return;
                }

                var directory = Path.GetDirectoryName(location);
                _logManager.WriteDebug("   Location: " + location);
                _logManager.WriteDebug("   Directory: " + directory);
                _logManager.WriteDebug("   Files: ");

                // GetDirectoryName returns null for a root path, and then the "Files:" label is
                // written with nothing under it.
                if (directory == null)
                    return;


                var filesInDirectory = Directory.GetFiles(directory);
                // Directory.GetFiles does not promise any order, so which 50 files are kept is not
                // defined.
                if (filesInDirectory.Length > 50)
                {
                    //Only taking the first 50
                    filesInDirectory = filesInDirectory.Take(50).ToArray();
                }
                foreach (var file in filesInDirectory)
                {
                    _logManager.WriteDebug("      " + file);
                }

                
            }
            catch (Exception ex)
            {
                _logManager.WriteError("Error logging LogAssemblyXInfo for " + name);
                _logManager.WriteError(ex);
            }
        }
    }
}
