/*
 * Installer component that unpacks drivers.zip in the Drivers folder beside the assembly during
 * setup. It then finds the drivers the current board needs and installs, through
 * DriverInstallerApi, each one that is absent or has an older installed version. If any driver was
 * installed, it offers a restart. Drivers are read from a subfolder named for the OS architecture.
 * Rollback and Uninstall both pass the Drivers folder to DeleteRecursive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Common.Resources;

namespace Common.Installer
{
    [RunInstaller(true)]
    public partial class DriverInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Throws IOException when the folder is missing, so every path below, including the zip
        /// location, needs it to exist.
        /// </summary>
        private static DirectoryInfo DriverRootPath
        {
            get
            {
                var path = Assembly.GetExecutingAssembly().Location;
                path = Path.Combine(Path.GetDirectoryName(path), "Drivers");
                if (!Directory.Exists(path)) throw new IOException("driver root path does not exist: " + path);
                return new DirectoryInfo(path);
            }
        }

        public static DirectoryInfo DriverPath
        {
            get
            {
                // Appends the lower-cased OSArchitecture name, so on an X64 system the drivers
                // come from Drivers\x64.
                var path = Path.Combine(DriverRootPath.FullName, RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
                if (!Directory.Exists(path)) throw new IOException("driver path does not exist: " + path);
                return new DirectoryInfo(path);
            }
        }

        public DriverInstaller()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // Runs before any lookup, because GetDriverPath and the helper lookup read below this
            // folder. ExtractToDirectory throws if a file it would write already exists.
            ZipFile.ExtractToDirectory(Path.Combine(DriverRootPath.FullName, "drivers.zip"), DriverRootPath.FullName);
            // Becomes true once InstallDriver has been called for any driver, and only then is the
            // restart prompt shown.
            bool restart = false;
            foreach (var requiredDriver in GetRequiredDrivers())
            {
                if (CanSkipDriver(requiredDriver)) continue;
                InstallDriver(requiredDriver);
                restart = true;
            }

            if (!restart) return;
            if (MessageBox.Show("System needs to be restarted.\nRestart now?", "Restart", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) !=
                DialogResult.Yes) return;
            // Asks shutdown.exe to restart after ten seconds, with an empty error message. Exec
            // quotes each argument and throws if the process fails.
            DriverInstallerApi.Exec(new FileInfo("shutdown.exe"), "", "/r", "/t", "10");
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            DriverRootPath.DeleteRecursive();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            DriverRootPath.DeleteRecursive();
        }

        public static string GetDriverPath(string driverName)
        {
            var driverPath = Path.Combine(DriverPath.FullName, driverName + ".inf");
            if(!File.Exists(driverPath)) throw new IOException("driver does not exist: " + driverPath);
            return driverPath;
        }

        public bool CanSkipDriver(string driverName)
        {
            var driverInfo = DriverInfo.ParseInf(new FileInfo(GetDriverPath(driverName)));

            if (!GetAllDriversByName().TryGetValue(driverName.ToLowerInvariant(), out var installedDriver))
            {
                return false;
            }

            var skip = installedDriver.DriverVersion.CompareTo(driverInfo.DriverVersion) >= 0;
            if (skip)
            {
                this.LogMessage("Skipping Installation of {0} Driver (newer Version already installed {1} >= {2})", driverName,
                    installedDriver.DriverVersion, driverInfo.DriverVersion);
            }

            return skip;
        }

        public void InstallDriver(string driverName)
        {
            var inf = new FileInfo(GetDriverPath(driverName));
            var driverInfo = DriverInfo.ParseInf(inf);
            
            this.LogMessage("Installing {0} Driver", driverName);
            try
            {
                // The PnP flag comes from BoardInfo, and the other values come from the shipped
                // .inf.
                DriverInstallerApi.InstallDriver(inf, BoardInfo.IsPnP(driverName), driverInfo.ClassGuid, driverName, driverInfo.Manufacturer, driverInfo.Description);
            }
            catch (ProcessExecutionException e)
            {
                if (e.ExitCode == -3)//DIF_E_NOTHING_TO_DO
                {
                    this.LogMessage("{0}", e.Message);
                    this.LogMessage("Skipping {0} Driver", driverName);
                    return;
                }

                throw;
            }
            this.LogMessage("Installed {0} Driver successfully", driverName);
        }

        /// <summary>
        /// Keys are lower-cased catalog names, and .inf files without a CatalogFile entry are left
        /// out. A name seen again with identical data is kept once. If any copy differs, the name
        /// is dropped entirely, so foo found with versions 1.0 and 2.0 is absent and CanSkipDriver
        /// installs it.
        /// </summary>
        public static IDictionary<string, DriverInfo> GetAllDriversByName()
        {
            var dict = new Dictionary<string,DriverInfo>();
            var dups = new HashSet<string>();
            foreach (var driverInfo in DriverInfo.GetAllDrivers())
            {
                if (driverInfo.Name == null) continue;
                var driverName = driverInfo.Name.ToLowerInvariant();

                if (!dict.ContainsKey(driverName))
                {
                    dict.Add(driverName, driverInfo);
                }
                else if(!driverInfo.Equals(dict[driverName]))
                {
                    dups.Add(driverName);
                }
            }

            foreach (var dup in dups)
            {
                dict.Remove(dup);
            }
            return dict;
        }

        /// <summary>
        /// For an unknown board, asks the user, with No as the default. Yes returns an empty list,
        /// so nothing is installed and no restart is offered. No throws with the board name in the
        /// message.
        /// </summary>
        private IReadOnlyList<string> GetRequiredDrivers()
        {
            var retrievedBoard = BoardInfo.GetCurrent(out var realName);
            if (retrievedBoard != null) return retrievedBoard.RequiredDrivers;

            string message = "This board (" + realName + ") is unsupported.";
            if (MessageBox.Show(message + "\nDo you want to continue installation anyway?", "Unsupported Board",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2,
                    MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes)
            {
                return new List<string>();
            }

            throw new InvalidOperationException(message);
        }
    }
}
