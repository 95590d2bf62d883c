/*
 * Formats log text and writes it to the installer's InstallContext.
 */
using System.Configuration.Install;

namespace Common.Installer
{
    static class InstallerExtensions
    {
        public static void LogMessage(this System.Configuration.Install.Installer installer, string fmt, params object[] args)
        {
            installer.Context.LogMessage(fmt, args);
        }

        public static void LogMessage(this InstallContext installContext, string fmt, params object[] args)
        {
            // Resolves to InstallContext's own single-string LogMessage, because instance methods
            // take priority over extensions. Literal braces in fmt must be doubled.
            installContext.LogMessage(string.Format(fmt, args));
        }
    }
}
