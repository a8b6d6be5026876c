/*
 * Composes the library as a calling program does: a Ninject kernel with [Log] interception,
 * settings filled from the config file and then from the command line, the start-up diagnostics
 * in the log, and one program run with its output printed. For example:
 *   Example.exe /Command echo /Arguments "hello world"
 */
using System;
using System.IO;
using Ninject;
using Utilities;
using Utilities.Config;
using Utilities.Interception;
using Utilities.Interfaces;
using Utilities.Logging;

namespace Example
{
    public class Settings
    {
        public string LogLevel { get; set; }
        public string LogPath { get; set; }
        public string Command { get; set; } = "echo";
        public string Arguments { get; set; } = "";
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var kernel = new StandardKernel(new DynamicProxyV2Module());
            kernel.Bind<ILogManager>().To<LogManager>().InSingletonScope();
            kernel.Bind<ILogInterceptor>().To<LogInterceptor>();
            kernel.Bind<ILogDebuggingInfo>().To<LogDebuggingInfo>();
            kernel.Bind<ICommandLineArgsManager>().To<CommandLineArgsManager>();
            kernel.Bind<ICommandLineRunner>().To<CommandLineRunner>();
            kernel.Bind<IConfigFileManager>().To<ConfigFileManager>();

            var settings = new Settings();
            kernel.Get<IConfigFileManager>().Update(settings);
            kernel.Get<ICommandLineArgsManager>().Map(args, settings);
            kernel.Get<ILogDebuggingInfo>().Log(args, settings);

            var runner = (CommandLineRunner)kernel.Get<ICommandLineRunner>();
            Console.Write(runner.RunDebug(settings.Command, settings.Arguments));
            Console.WriteLine("Log: " + Path.Combine(kernel.Get<ILogManager>().LogDirectory, "Utilities.log"));
        }
    }
}
