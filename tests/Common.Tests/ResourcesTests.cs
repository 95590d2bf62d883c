/*
 * Checks the helpers in Common.Resources, each test on its own data: encryption and hashing, XML
 * path creation, array slicing, file deletion, the program folders that Paths derives, and typed
 * reading and writing through ConfigFile. Most tests build their input in memory or under a folder
 * in the temp directory named by a new Guid. The Paths test also writes a Configuration folder
 * beside the test assembly and points XDG_CONFIG_HOME, which the runtime uses for the application
 * data folder on Linux, at a temporary folder, undoing both in a finally block.
 */
using System;
using System.IO;
using System.Xml;
using Common.Resources;
using Xunit;

namespace Common.Tests {
    public class ResourcesTests {
        [Fact]
        public void CompanyLogoIsThePlaceholderImage() {
            // The placeholder logo is expected to be 64 pixels wide.
            Assert.Equal(64, CommonResources.GetCompanyLogo().Width);
        }

        [Fact]
        public void CryptoUtilGivesTheDataBackOnlyWithItsKey() {
            var data = CryptoUtil.GetBytes("monitor data");
            // The key here is a string; SecureRandom below gives a byte key, so both kinds of key
            // are tested with the same round trip.
            var encrypted = CryptoUtil.Encrypt(data, "secret");
            Assert.Equal(data, CryptoUtil.Decrypt(encrypted, "secret"));
            // With the wrong key, decryption may either fail its padding check and throw
            // CryptographicException or give other bytes, so either outcome passes.
            try {
                Assert.NotEqual(data, CryptoUtil.Decrypt(encrypted, "wrong"));
            }
            catch (System.Security.Cryptography.CryptographicException) { }

            var key = CryptoUtil.SecureRandom(16);
            Assert.Equal(data, CryptoUtil.Decrypt(CryptoUtil.Encrypt(data, key), key));
            // Hide and Unhide take no key and must round-trip the data.
            Assert.Equal(data, CryptoUtil.Unhide(CryptoUtil.Hide(data)));
            // The expected digest is written as lowercase hex, so the dashes from BitConverter are
            // removed and the result is lowercased before comparing.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                BitConverter.ToString(CryptoUtil.Hash("abc")).Replace("-", "").ToLowerInvariant());
        }

        [Fact]
        public void DeleteRecursiveRemovesAFolderTreeAndAFile() {
            var root = new DirectoryInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Directory.CreateDirectory(Path.Combine(root.FullName, "a", "b"));
            File.WriteAllText(Path.Combine(root.FullName, "a", "b", "c.txt"), "c");
            var file = new FileInfo(Path.Combine(root.FullName, "d.txt"));
            File.WriteAllText(file.FullName, "d");

            // The same extension has to delete a single file as well as a folder.
            file.DeleteRecursive();
            Assert.False(File.Exists(file.FullName));
            ((FileSystemInfo) root).DeleteRecursive();
            Assert.False(Directory.Exists(root.FullName));
        }

        [Fact]
        public void SelectOrAddElementFindsOrCreatesThePath() {
            var doc = new XmlDocument();
            doc.LoadXml("<Config><Server><Port>1</Port></Server></Config>");

            // A leading "/" is optional, and an element that already exists is returned as it is.
            Assert.Equal("1", doc.SelectOrAddElement("/Config/Server/Port").InnerText);
            // The missing Host element is created as the last child of Server, as the OuterXml
            // check below shows.
            doc.SelectOrAddElement("Config/Server/Host").InnerText = "localhost";
            Assert.Equal("<Config><Server><Port>1</Port><Host>localhost</Host></Server></Config>", doc.OuterXml);
            // A namespace prefix and a predicate cannot be turned into a plain element, so both
            // are rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => doc.SelectOrAddElement("Config/a:b"));
            Assert.Throws<ArgumentException>(() => doc.SelectOrAddElement("Config/Server[1]"));
        }

        [Fact]
        public void CopyRangeCopiesFromInclusiveToExclusive() {
            // Index 1 is included and 3 is not, so {1, 2, 3, 4} gives the elements at 1 and 2,
            // which are {2, 3}.
            Assert.Equal(new[] {2, 3}, new[] {1, 2, 3, 4}.CopyRange(1, 3));
        }

        [Fact]
        public void PathsOfNoProgramAreTheCurrentFolder() {
            // Without a program name, all four folders are the relative path ".".
            var paths = new Paths(null);
            Assert.All(new[] {paths.InstallDirectory, paths.SMCSDirectory, paths.ConfigDirectory, paths.LogDirectory},
                dir => Assert.Equal(".", dir.ToString()));
        }

        [Fact]
        public void PathsOfAnInstalledProgramCopyItsConfigurationToApplicationData() {
            var appData = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var oldAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var install = Path.GetDirectoryName(typeof(Paths).Assembly.Location);
            // Stands for the default configuration of an installed program, which Paths is
            // expected to copy into the configuration folder.
            var configuration = Directory.CreateDirectory(Path.Combine(install, "Configuration"));
            File.WriteAllText(Path.Combine(configuration.FullName, "settings.xml"), "<Settings />");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try {
                var paths = new Paths("Monitor");

                // The configuration folder is the application data folder, then a maker folder,
                // then the program name.
                var config = Path.Combine(appData, "Peltebex", "Monitor");
                Assert.Equal(install, paths.InstallDirectory.FullName);
                Assert.Equal(Path.Combine(install, "SMCS"), paths.SMCSDirectory.FullName);
                Assert.True(paths.IsInstalled);
                Assert.Equal(config, paths.ConfigDirectory.FullName);
                Assert.True(File.Exists(Path.Combine(config, "settings.xml")));
                Assert.Equal(Path.Combine(config, "Logs"), paths.LogDirectory.FullName);
                // The Logs folder must exist once Paths has been built.
                Assert.True(paths.LogDirectory.Exists);
            }
            finally {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldAppData);
                // Removes the Configuration folder again, since it was written beside the binaries
                // and would otherwise stay there.
                configuration.DeleteRecursive();
                new DirectoryInfo(appData).DeleteRecursive();
            }
        }

        [Fact]
        public void ConfigFileReadsTypedEntriesAndAReadOnlyFileRefusesWrites() {
            var id = Guid.NewGuid();
            var config = ConfigFile.Parse("<Config><Port>8080</Port><Debug>true</Debug><Id>" + id +
                                          "</Id><Key>AQID</Key><Name>monitor</Name></Config>");

            // Each entry is converted to the type asked for: int, bool, Guid, byte[] and string.
            Assert.Equal(8080, config.GetEntry<int>("Config/Port").Value);
            Assert.True(config.GetEntry<bool>("Config/Debug").Value);
            Assert.Equal(id, config.GetEntry<Guid>("Config/Id").Value);
            // The test expects the text AQID to give the bytes 1, 2, 3.
            Assert.Equal(new byte[] {1, 2, 3}, config.GetEntry<byte[]>("Config/Key").Value);
            Assert.Equal("monitor", config.GetEntry<string>("Config/Name").Value);
            // A ConfigFile made by Parse has no file behind it, so any write throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => config.GetEntry<int>("Config/Port").Value = 1);

            var missing = config.GetEntry<int>("Config/Missing");
            // A missing entry reads as the type's default value, here 0, and writing it throws as
            // well.
            Assert.Equal(0, missing.Value);
            Assert.Throws<InvalidOperationException>(() => missing.Value = 1);
            // The lambda calls only GetEntry, so an unparsable value must throw FormatException as
            // soon as the entry is fetched, not when Value is read.
            Assert.Throws<FormatException>(() => ConfigFile.Parse("<Config><Port>x</Port></Config>").GetEntry<int>("Config/Port"));
        }

        [Fact]
        public void ConfigFileOfANewFileGivesDefaultsAndSavesWhatIsSet() {
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
            var id = Guid.NewGuid();
            try {
                var config = ConfigFile.Load(file);
                // For a file that does not exist, a string entry reads as the empty string, not
                // null.
                Assert.Equal("", config.GetEntry<string>("Config/Name").Value);
                Assert.Equal(0, config.GetEntry<int>("Config/Port").Value);
                Assert.False(config.GetEntry<bool>("Config/Debug").Value);
                Assert.Equal(Guid.Empty, config.GetEntry<Guid>("Config/Id").Value);

                // No save is called anywhere: each set of Value is expected to write the file,
                // which the reload below checks.
                config.GetEntry<string>("Config/Name").Value = "monitor";
                config.GetEntry<int>("Config/Port").Value = 8080;
                config.GetEntry<bool>("Config/Debug").Value = true;
                config.GetEntry<Guid>("Config/Id").Value = id;

                // A new FileInfo is used so that no cached state of the first one is reused and
                // the values really come from the file.
                var reloaded = ConfigFile.Load(new FileInfo(file.FullName));
                Assert.Equal("monitor", reloaded.GetEntry<string>("Config/Name").Value);
                Assert.Equal(8080, reloaded.GetEntry<int>("Config/Port").Value);
                Assert.True(reloaded.GetEntry<bool>("Config/Debug").Value);
                Assert.Equal(id, reloaded.GetEntry<Guid>("Config/Id").Value);
            }
            finally {
                // DeleteRecursive is also used on a single file here.
                file.DeleteRecursive();
            }
        }
    }
}
