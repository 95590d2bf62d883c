/*
 * Works out a program's install, configuration and log folders. An empty or null name uses the
 * current directory for all of them and creates nothing. Otherwise the folder holding this
 * assembly is the install directory, and whether its path starts with a Program Files folder
 * decides the layout. Installed copies keep configuration under the user's roaming application
 * data, seeded once from the install's Configuration folder, with Logs inside it. Other copies use
 * Configuration beside the assembly and a sibling Logs folder. The log folder is created on
 * construction.
 */
using System;
using System.IO;
using System.Linq;

namespace Common.Resources {
    public class Paths {
        private static readonly string[] ProgramDirs = {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        public string ProgramName { get; }
        public DirectoryInfo InstallDirectory { get; }
        public DirectoryInfo SMCSDirectory { get; }
        public bool IsInstalled { get; }

        public DirectoryInfo ConfigDirectory { get; }
        public DirectoryInfo LogDirectory { get; }

        public Paths(string programName) {
            ProgramName = programName ?? "";

            if (ProgramName.Length == 0) {
                InstallDirectory = new DirectoryInfo(".");
                SMCSDirectory = InstallDirectory;

                ConfigDirectory = InstallDirectory;
                LogDirectory = InstallDirectory;
                return;
            }

            var self = new FileInfo(typeof(Paths).Assembly.Location);
            InstallDirectory = CheckExists(self.Directory);
            SMCSDirectory = new DirectoryInfo(Path.Combine(InstallDirectory.FullName, "SMCS"));

            // Plain prefix test on the full path: "C:\Program Files\App\x.dll" counts as
            // installed.
            IsInstalled = ProgramDirs.Any(dir => Path.GetFullPath(self.FullName).StartsWith(dir));

            var configDir = new DirectoryInfo(Path.Combine(InstallDirectory.FullName, "Configuration"));

            var configPath = new DirectoryInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Peltebex",
                ProgramName));

            string configFolder;
            string logFolder;

            if (IsInstalled) {
                // Copying happens only while the user folder is missing, so later changes to the
                // install's Configuration folder never reach an existing user copy.
                if (!configPath.Exists && configDir.Exists) {
                    CopyRecursive(configDir, configPath);
                }

                configFolder = configPath.FullName;
                logFolder = Path.Combine(configFolder, "Logs");
            } else {
                configFolder = configDir.FullName;
                // ".." puts Logs beside Configuration, for example install\Logs, not inside it.
                logFolder = Path.Combine(configDir.FullName, "..", "Logs");
            }

            ConfigDirectory = new DirectoryInfo(configFolder);
            Directory.CreateDirectory(logFolder);
            LogDirectory = new DirectoryInfo(logFolder);
        }

        /// <summary>
        /// A null or missing entry throws; DirectoryInfo gives DirectoryNotFoundException, and
        /// other types give FileNotFoundException.
        /// </summary>
        public static T CheckExists<T>(T file) where T : FileSystemInfo {
            if (file != null && file.Exists) {
                return file;
            }

            if (typeof(T) == typeof(DirectoryInfo)) {
                throw new DirectoryNotFoundException(file?.FullName);
            }

            throw new FileNotFoundException(file?.FullName);
        }

        public static void CopyRecursive(DirectoryInfo src, DirectoryInfo dest, bool overwrite = false) {
            // Without overwrite an existing target throws. With overwrite, files are replaced, but
            // extra files already in the target stay.
            if (!overwrite && dest.Exists) {
                throw new IOException(dest + " already exists");
            }

            Directory.CreateDirectory(dest.FullName);

            foreach (var entry in src.GetFileSystemInfos()) {
                switch (entry) {
                    case FileInfo file:
                        File.Copy(file.FullName, Path.Combine(dest.FullName, file.Name), overwrite);
                        break;
                    case DirectoryInfo dir:
                        CopyRecursive(dir, new DirectoryInfo(Path.Combine(dest.FullName, dir.Name)), overwrite);
                        break;
                }
            }
        }
    }
}
