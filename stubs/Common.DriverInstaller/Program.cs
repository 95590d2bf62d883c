// Stand-in for the maker's driver installer that travels in drivers.zip and installs a driver package into
// Windows: it takes DriverInstallerApi.InstallDriver's arguments and copies the INF into the system INF folder.
using System;
using System.IO;

namespace DriverStore {
    public static class Program {
        // args: isPnP, INF path, class GUID, driver name, manufacturer, description
        public static int Main(string[] args) {
            var inf = new FileInfo(args[1]);
            if (!inf.Exists) {
                Console.Error.WriteLine("driver package not found: " + inf.FullName);
                return 1;
            }

            var infDir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF"));
            inf.CopyTo(Path.Combine(infDir.FullName, inf.Name), true);
            Console.WriteLine("installed {0} driver ({1}, {2}, PnP: {3}, class {4}) from {5}", args[3], args[4], args[5], args[0], args[2], inf.FullName);
            return 0;
        }
    }
}
