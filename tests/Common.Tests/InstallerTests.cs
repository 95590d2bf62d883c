using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Common.Installer;
using Common.Resources;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// Each test runs in a new current folder, which stands for the Windows folder (INF/) under Mono.
    /// </summary>
    public sealed class InstallerTests : IDisposable
    {
        /// <summary>
        /// Lowercased OS architecture name, for example Architecture.X64 gives "x64"; it names the
        /// per-architecture folder inside drivers.zip and under Drivers.
        /// </summary>
        private static readonly string Arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        private static readonly string Bin = Path.GetDirectoryName(typeof(DriverInstaller).Assembly.Location);
        /// <summary>
        /// Lies beside the binaries rather than in the per-test folder, so one test's leftovers
        /// would reach the next unless Dispose deletes it.
        /// </summary>
        private static readonly string Drivers = Path.Combine(Bin, "Drivers");
        /// <summary>
        /// The four INFs that the D3402 test puts both into the package and into the INF folder, so
        /// that every one of them counts as already installed.
        /// </summary>
        private static readonly string[] D3402Drivers = {"FscGabi", "FTSHwAcc", "GabiAcpi", "SmbICH"};

        private readonly string oldCurrent = Directory.GetCurrentDirectory();
        private readonly TextWriter oldOut = Console.Out;
        private readonly DirectoryInfo current = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        /// <summary>
        /// Created in the constructor after the current folder is set, so every test starts with an
        /// INF folder that exists and is empty.
        /// </summary>
        private readonly DirectoryInfo inf;

        public InstallerTests()
        {
            Directory.SetCurrentDirectory(current.FullName);
            inf = current.CreateSubdirectory("INF");
        }

        public void Dispose()
        {
            // Leaves the temporary folder before it is deleted, because the process would
            // otherwise still have it as its working directory.
            Directory.SetCurrentDirectory(oldCurrent);
            Console.SetOut(oldOut);
            current.DeleteRecursive();
            new DirectoryInfo(Drivers).DeleteRecursive();
            Environment.SetEnvironmentVariable("DMI_ID_DIR", null);
        }

        /// <summary>
        /// For example "SmbICH" gives Bin/StandInDrivers/SmbICH.inf.
        /// </summary>
        private static string StandInInf(string driverName) => Path.Combine(Bin, "StandInDrivers", driverName + ".inf");

        private FileInfo WriteInf(string fileName, string text)
        {
            // Written into the INF folder, where DriverInfo.GetAllDrivers and GetAllDriversByName
            // look for installed drivers.
            var file = new FileInfo(Path.Combine(inf.FullName, fileName));
            File.WriteAllText(file.FullName, text);
            return file;
        }

        private static DriverInstaller CreateInstaller(StringWriter log)
        {
            // Set before the installer is built, and LogToConsole=true makes its log go to the
            // console, so everything it logs ends up in the given StringWriter.
            Console.SetOut(log);
            return new DriverInstaller {Context = new InstallContext(null, new[] {"LogToConsole=true"})};
        }

        [Fact]
        public void InstallUnpacksTheDriversAndSkipsThoseInstalledAndUninstallRemovesThem()
        {
            // The archive must hold a folder named after the architecture, and the installer
            // unpacks the drivers from that folder.
            var package = current.CreateSubdirectory("package").CreateSubdirectory(Arch);
            foreach (var driver in D3402Drivers)
            {
                File.Copy(StandInInf(driver), Path.Combine(package.FullName, driver + ".inf"));
                File.Copy(StandInInf(driver), Path.Combine(inf.FullName, driver + ".inf"));
            }
            Directory.CreateDirectory(Drivers);
            // CreateFromDirectory leaves out the base folder by default, so the entries begin with
            // the architecture folder, for example x64/SmbICH.inf.
            ZipFile.CreateFromDirectory(package.Parent.FullName, Path.Combine(Drivers, "drivers.zip"));
            File.WriteAllText(Path.Combine(current.FullName, "board_name"), "D3402-B\n");
            Environment.SetEnvironmentVariable("DMI_ID_DIR", current.FullName);
            var log = new StringWriter();
            var installer = CreateInstaller(log);

            installer.Install(new Hashtable());

            // Install has to unpack the archive even though it skips every driver, so the SmbICH
            // path exists.
            Assert.True(File.Exists(DriverInstaller.GetDriverPath("SmbICH")));
            foreach (var driver in D3402Drivers)
            {
                Assert.Contains("Skipping Installation of " + driver + " Driver", log.ToString());
            }

            installer.Uninstall(new Hashtable());
            // Uninstall has to remove the whole unpacked Drivers folder.
            Assert.False(Directory.Exists(Drivers));
        }

        [Fact]
        public void InstallDriverInstallsTheDriverIntoTheSystemInfFolder()
        {
            // Install is never called here, so the test lays out by hand what unpacking would
            // leave: the INF and the driver installer executable in Drivers/<arch>.
            var driverPath = Directory.CreateDirectory(Path.Combine(Drivers, Arch)).FullName;
            File.Copy(StandInInf("SmbICH"), Path.Combine(driverPath, "SmbICH.inf"));
            File.Copy(Path.Combine(Bin, "Common.DriverInstaller.exe"), Path.Combine(driverPath, "Common.DriverInstaller.exe"));
            var log = new StringWriter();

            // The INF folder is still empty, so the driver cannot be skipped yet.
            Assert.False(CreateInstaller(log).CanSkipDriver("SmbICH"));
            CreateInstaller(log).InstallDriver("SmbICH");

            Assert.Contains("Installed SmbICH Driver successfully", log.ToString());
            // The single installed driver is keyed by its lowercased name, so lookups by name
            // ignore case.
            Assert.Equal("smbich", DriverInstaller.GetAllDriversByName().Single().Key);
            Assert.True(CreateInstaller(log).CanSkipDriver("SmbICH"));
        }

        [Fact]
        public void ParseInfReadsTheDriverDescription()
        {
            // The name comes from CatalogFile without its extension (Sample.cat gives Sample), the
            // trailing "; System" comment is dropped from ClassGuid, only the version after the
            // date in DriverVer is kept, and the quotes around string values are removed.
            var driver = DriverInfo.ParseInf(WriteInf("sample.inf", string.Join("\n",
                "[Version]",
                "ClassGuid={4d36e97d-e325-11ce-bfc1-08002be10318} ; System",
                "DriverVer=01/15/2023, 1.2.3.4",
                "CatalogFile=Sample.cat",
                "[Strings]",
                "ManufacturerName=\"Peltebex\"",
                "Sample.DeviceDesc=\"Sample device\"")));

            Assert.Equal("Sample", driver.Name);
            Assert.Equal(Guid.Parse("4d36e97d-e325-11ce-bfc1-08002be10318"), driver.ClassGuid);
            Assert.Equal("Peltebex", driver.Manufacturer);
            Assert.Equal("Sample device", driver.Description);
            Assert.Equal(DriverVersionInfo.Parse("1.2.3.4"), driver.DriverVersion);

            // A DESCRIPTION entry wins over an earlier *.DeviceDesc entry, and an INF without
            // [Version] or [Strings] headers still parses.
            Assert.Equal("Main", DriverInfo.ParseInf(WriteInf("desc.inf",
                "Other.DeviceDesc=\"Other\"\nDESCRIPTION=\"Main\"\nMFGNAME=\"Maker\"")).Description);
            // A file whose only entry is a CatalogFile naming a .sys file is expected to be
            // rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => DriverInfo.ParseInf(WriteInf("bad.inf", "CatalogFile=Sample.sys")));
        }

        [Fact]
        public void GetAllDriversByNameDropsANameThatStandsTwiceWithOtherContent()
        {
            // oem1 and oem2 are identical, so "same" is kept once; oem3 and oem4 share the name
            // "twice" but differ in version, so that name is dropped.
            WriteInf("oem1.inf", "CatalogFile=Same.cat\nDriverVer=01/01/2023,1.0");
            WriteInf("oem2.inf", "CatalogFile=Same.cat\nDriverVer=01/01/2023,1.0");
            WriteInf("oem3.inf", "CatalogFile=Twice.cat\nDriverVer=01/01/2023,1.0");
            WriteInf("oem4.inf", "CatalogFile=Twice.cat\nDriverVer=01/01/2023,2.0");
            // The .txt file is ignored, which is why GetAllDrivers finds 4 drivers and not 5.
            WriteInf("readme.txt", "CatalogFile=Text.cat");

            Assert.Equal(4, DriverInfo.GetAllDrivers().Count);
            Assert.Equal(new[] {"same"}, DriverInstaller.GetAllDriversByName().Keys);
        }

        [Fact]
        public void DriverVersionsParseAndCompareByAllFourParts()
        {
            // Missing parts are padded with zeros, so "1.2" prints as 1.2.0.0.
            Assert.Equal("1.2.0.0", DriverVersionInfo.Parse("1.2").ToString());
            Assert.False(DriverVersionInfo.TryParse("1.x", out var bad));
            Assert.Null(bad);
            // Each "newer" version below is greater in exactly one part, from the first to the
            // fourth, so all four parts must be compared in order.
            Assert.True(DriverVersionInfo.TryParse("1.2.3.4", out var version));

            foreach (var newer in new[] {"2.0.0.0", "1.3.0.0", "1.2.4.0", "1.2.3.5"})
            {
                Assert.True(DriverVersionInfo.Parse(newer).CompareTo(version) > 0);
                Assert.True(version.CompareTo(DriverVersionInfo.Parse(newer)) < 0);
            }
            Assert.Equal(version, DriverVersionInfo.Parse("1.2.3.4"));
            Assert.NotEqual(version, DriverVersionInfo.Parse("1.2.3"));
        }

        [Fact]
        public void BoardsNeedTheHardwareAccessDriverAndOnlyAcpiAndSmbusArePnP()
        {
            // The name check ignores case: "gabiacpi" matches the GabiAcpi driver.
            Assert.True(BoardInfo.IsPnP("gabiacpi"));
            Assert.True(BoardInfo.IsPnP("SmbICH"));
            Assert.False(BoardInfo.IsPnP("FscGabi"));

            Assert.All(BoardInfo.AllBoards, board =>
            {
                Assert.Contains("FTSHwAcc", board.RequiredDrivers);
                // The required drivers must be listed in sorted order; for example "FTSHwAcc"
                // sorts before "SmbICH".
                Assert.Equal(board.RequiredDrivers.OrderBy(d => d), board.RequiredDrivers);
            });
            Assert.Equal(new[] {"FTSHwAcc", "SmbICH"}, BoardInfo.AllBoards.Single(b => b.Name == "D3445-S").RequiredDrivers);
        }

        [Fact]
        public async Task ExecThrowsWhenTheProcessFailsOrWritesErrors()
        {
            // Run through /bin/sh so the test can choose the exit code and what goes to each
            // stream.
            var sh = new FileInfo("/bin/sh");
            // Exits with 0 and writes nothing to stderr, so it must not throw; the quoted argument
            // checks that quotes survive being passed on.
            DriverInstallerApi.Exec(sh, "sh failed", "-c", "echo \"quoted\" out");

            var e = Assert.Throws<ProcessExecutionException>(() =>
                DriverInstallerApi.Exec(sh, "sh failed", "-c", "echo out; echo err >&2; exit 3"));
            Assert.Equal(3, e.ExitCode);
            Assert.Equal("out", e.Stdout);
            Assert.Equal("err", e.Stderr);
            // The output and errors are trimmed of their final newline, and the message lists only
            // the sections that have content.
            Assert.Equal("sh failed:\nexit code: 3\noutput:\nout\nerrors:\nerr", e.Message);

            e = Assert.Throws<ProcessExecutionException>(() => DriverInstallerApi.Exec(sh, "sh failed", "-c", "echo err >&2"));
            // Exit code 0 with empty output still throws because of what went to stderr, and the
            // message leaves out the exit code and output sections.
            Assert.Equal("sh failed:\nerrors:\nerr", e.Message);

            // more output than a pipe holds, on both streams
            var full = Task.Run(() => Assert.Throws<ProcessExecutionException>(() => DriverInstallerApi.Exec(sh, "sh failed",
                "-c", "head -c 100000 /dev/zero | tr '\\0' o; head -c 100000 /dev/zero | tr '\\0' e >&2")));
            // Fails the test if Exec has not returned within 30 seconds, so a deadlock shows up as
            // a failure rather than a hung test run.
            Assert.Same(full, await Task.WhenAny(full, Task.Delay(TimeSpan.FromSeconds(30))));
            e = await full;
            Assert.Equal(new string('o', 100000), e.Stdout);
            Assert.Equal(new string('e', 100000), e.Stderr);
        }
    }
}
