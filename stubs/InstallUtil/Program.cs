// Stand-in for the installer host (InstallUtil.exe or the MSI on Windows): loads the assembly named by the
// last argument and runs each public RunInstaller(true) type with an InstallContext made from the options before it:
// Install and Commit, or Rollback when Install throws; with /u, Uninstall.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil {
    public static class Program {
        public static int Main(string[] args) {
            var uninstall = args.Contains("/u");
            foreach (var type in Assembly.LoadFrom(args.Last()).GetExportedTypes()) {
                if (!(type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller ?? false)) {
                    continue;
                }

                var installer = (Installer) Activator.CreateInstance(type);
                // the framework's InstallContext drops an option's leading "/" or "-", Mono's does not
                installer.Context = new InstallContext(null, args.Take(args.Length - 1).Select(arg => arg.TrimStart('/', '-')).ToArray());
                var state = new Hashtable();
                // Uninstall gets a fresh, empty state here; InstallUtil.exe reloads the state
                // Install saved.
                if (uninstall) {
                    installer.Uninstall(state);
                    continue;
                }

                try {
                    installer.Install(state);
                    installer.Commit(state);
                }
                catch (Exception e) {
                    Console.WriteLine(e.Message);
                    installer.Rollback(state);
                    return 1;
                }
            }

            return 0;
        }
    }
}
