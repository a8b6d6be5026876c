/*
 * Shares a constant and a helper that force-restarts Windows through shutdown after 15 seconds.
 */
using Utilities.Interfaces;

namespace Utilities
{
    public static class Common
    {
        public const string BaseKeyName = @"Renvetor Labs";

        public static void Restart(ILogManager logger)
        {
            var commandLine = new CommandLineRunner(logger);
            // Any standard error text makes this throw.
            commandLine.Run("cmd", "/C shutdown -f -r -t 15", throwOnStandardError: true);
        }

    }
}
