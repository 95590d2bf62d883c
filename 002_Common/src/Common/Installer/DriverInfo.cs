/*
 * Reads driver metadata from the .inf files in the Windows INF folder. GetAllDrivers parses each
 * file with ParseInf. ParseInf passes every line through TryParseInfKeyValuePair and keeps only
 * the keys it knows. The value equality defined here lets DriverInstaller tell identical copies of
 * a driver from conflicting ones.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.Installer
{
    public class DriverInfo
    {
        public string Name { get; set; }
        public Guid ClassGuid { get; set; }
        public string Description { get; set; }
        public string Manufacturer { get; set; }
        public DriverVersionInfo DriverVersion { get; set; }
        public string Signer { get; set; }
        
        /// <summary>
        /// Combines the fields with a multiplier of 31 and skips null fields. Equal objects have
        /// the same nulls and values, so they hash alike, as Equals requires.
        /// </summary>
        public override int GetHashCode()
        {
            int Hash(object[] arr)
            {
                var hashCode = 0;
                foreach (var o in arr)
                {
                    if(o == null) continue;
                    hashCode = hashCode * 31 + o.GetHashCode();
                }

                return hashCode;
            }

            return Hash(new object[] {Name, ClassGuid, Description, Manufacturer, DriverVersion, Signer});
        }

        /// <summary>
        /// Compares field by field. The static Equals calls treat two nulls as equal, and
        /// DriverVersion is compared by its four numbers.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(!(obj is DriverInfo other)) return false;
            return Equals(Name, other.Name) &&
                   ClassGuid.Equals(other.ClassGuid) &&
                   Equals(Description, other.Description) &&
                   Equals(Manufacturer, other.Manufacturer) &&
                   Equals(DriverVersion, other.DriverVersion) &&
                   Equals(Signer, other.Signer);
        }

        /// <summary>
        /// Looks only at files directly in the INF folder and matches the .inf extension in any
        /// case. An exception from ParseInf is not caught here, so it ends the whole listing.
        /// </summary>
        public static IList<DriverInfo> GetAllDrivers()
        {
            var driverInfos = new List<DriverInfo>();
            var winInfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            var di = new DirectoryInfo(winInfPath);
            foreach (var f in di.GetFiles())
            {
                if (!f.Name.ToLowerInvariant().EndsWith(".inf")) continue;
                driverInfos.Add(ParseInf(f));
            }
            return driverInfos;
        }

        /// <summary>
        /// Scans every line without tracking sections, so a key seen again later overwrites the
        /// earlier value, and keys match case-sensitively. Description prefers an exact DESCRIPTION
        /// key. Otherwise it falls back to the last key that starts with DESCRIPTION or ends in
        /// DeviceDesc.
        /// </summary>
        public static DriverInfo ParseInf(FileInfo infFile)
        {
            if (infFile == null) return null;
            var ret = new DriverInfo();
            var lines = File.ReadAllLines(infFile.FullName);
            string descOutsideSect = null;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (!TryParseInfKeyValuePair(line, out var kv)) continue;
                switch (kv.Key)
                {
                    case "CatalogFile":
                    {
                        // The driver's Name is the catalog file name without its extension, so
                        // foo.cat gives foo. Any other extension throws.
                        if (!kv.Value.ToLowerInvariant().EndsWith(".cat")) throw new ArgumentException("cat file expected, got " + kv.Value);
                        ret.Name = kv.Value.Substring(0, kv.Value.Length - 4);
                        break;
                    }
                    case "ClassGuid":
                    {
                        ret.ClassGuid = Guid.Parse(kv.Value);
                        break;
                    }
                    case "DESCRIPTION":
                    {
                        ret.Description = kv.Value;
                        break;
                    }
                    case "MFGNAME":
                    case "ManufacturerName":
                    {
                        ret.Manufacturer = kv.Value;
                        break;
                    }
                    case "DriverVer":
                    {
                        // The value holds a date, a comma and the version, so only the text after
                        // the last comma is parsed, for example 10.0.1.2. A value without a comma
                        // leaves DriverVersion null.
                        var verIndex = kv.Value.LastIndexOf(',');
                        if (verIndex >= 0)
                        {
                            ret.DriverVersion = DriverVersionInfo.Parse(kv.Value.Substring(verIndex + 1).Trim());
                        }

                        break;
                    }
                    default:
                    {
                        if (kv.Key.StartsWith("DESCRIPTION") || kv.Key.EndsWith("DeviceDesc"))
                        {
                            descOutsideSect = kv.Value;
                        }
                        break;
                    }
                }
            }

            ret.Description = ret.Description ?? descOutsideSect;
            return ret;
        }

        /// <summary>
        /// Accepts only lines that contain exactly one =. The value is cut at the first ;, trimmed
        /// and unquoted, so Key = "abc" ; note yields Key and abc. A bare pair of quotes or a lone
        /// quote yields an empty string.
        /// </summary>
        private static bool TryParseInfKeyValuePair(string line, out KeyValuePair<string, string> ret)
        {
            ret = default;
            var assignIndex = line.IndexOf("=", StringComparison.InvariantCulture);
            if (assignIndex < 0 || assignIndex != line.LastIndexOf("=", StringComparison.InvariantCulture)) return false;
            var str = line.Substring(assignIndex + 1);
            var commentIndex = str.IndexOf(";", StringComparison.InvariantCulture);
            if (commentIndex >= 0) str = str.Substring(0, commentIndex);
            str = str.Trim();
            //handle quoted values
            if (str.StartsWith("\"") && str.EndsWith("\""))
            {
                str = str.Length <= 2 ? "" : str.Substring(1, str.Length - 2);
            }

            ret = new KeyValuePair<string, string>(line.Substring(0,assignIndex).Trim(), str); 
            return true;
        }
    }
}
