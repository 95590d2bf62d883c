/*
 * Maps the mainboard model that WMI reports to the driver names that board needs. GetCurrent
 * compares the Win32_BaseBoard Product string against the name prefixes in AllBoards.
 * DriverInstaller then installs the RequiredDrivers of the matching entry, and asks IsPnP for the
 * flag it passes with each driver.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Management;

namespace Common.Installer
{
    public class BoardInfo
    {
        public string Name { get; }
        public IReadOnlyList<string> RequiredDrivers { get; }

        /// <summary>
        /// DriverInstaller also looks up each of these names as an .inf file of the same name, so
        /// they must match the shipped file names.
        /// </summary>
        private const string AGabi = "GabiAcpi";
        private const string Charos = "SysMonCharos";
        private const string Gabi = "FscGabi";
        private const string HWAcc = "FTSHwAcc";
        private const string ICH = "SmbICH";

        /// <summary>
        /// Every board also needs HWAcc, so the table leaves it out. Sorting makes RequiredDrivers,
        /// and so the install order, independent of argument order. For example, D3445-S is given
        /// only ICH and ends up with two entries.
        /// </summary>
        private BoardInfo(string name, params string[] requiredDrivers)
        {
            Name = name;
            List<string> drivers = requiredDrivers.ToList();
            drivers.Add(HWAcc);
            drivers.Sort();
            RequiredDrivers = drivers;
        }

        /// <summary>
        /// Only AGabi and ICH give true, compared ignoring case. HWAcc and every other name give
        /// false.
        /// </summary>
        public static bool IsPnP(string driverName)
        {
            string[] pnpDrivers = { AGabi, ICH };
            foreach (string pnp in pnpDrivers)
            {
                if (driverName.Equals(pnp, StringComparison.InvariantCultureIgnoreCase)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null when no board matches, so the caller can report the model. In that case
        /// realName holds the last Product read, or &lt;unknown&gt; if WMI returned no objects. The
        /// test is a prefix match, so a product string that starts with D3441-S maps to that entry.
        /// </summary>
        public static BoardInfo GetCurrent(out string realName)
        {
            realName = "<unknown>";
            foreach (ManagementBaseObject mgmtObj in new ManagementObjectSearcher(new SelectQuery("Win32_BaseBoard")).Get())
            {
                realName = (string) mgmtObj["Product"] ?? "<unknown>";
                foreach (BoardInfo knownBoard in AllBoards)
                {
                    if (realName.StartsWith(knownBoard.Name)) return knownBoard;
                }
            }

            return null;
        }

        /// <summary>
        /// ToDictionary throws on a repeated name when the type initializes, so each board name
        /// must be unique. Ordering by name fixes the order in which GetCurrent tries the prefixes.
        /// </summary>
        public static IReadOnlyList<BoardInfo> AllBoards = new[]
        {
            new BoardInfo("D3402-B", ICH, Gabi, AGabi),
            new BoardInfo("D3417-B", ICH, Gabi, AGabi),
            new BoardInfo("D3433-S", ICH, Gabi, AGabi),
            new BoardInfo("D3434-S", ICH, Gabi, AGabi),
            new BoardInfo("D3441-S", ICH, Gabi, AGabi),
            new BoardInfo("D3445-S", ICH),
            new BoardInfo("D3446-S", ICH, Gabi, AGabi),
            new BoardInfo("D3474-B", ICH, Gabi, AGabi),
            new BoardInfo("D3543-S", Charos, ICH, Gabi, AGabi),
            new BoardInfo("D3544-S", Charos, ICH, Gabi, AGabi),
            new BoardInfo("D3544-H", Charos, ICH, Gabi, AGabi),
            new BoardInfo("D3598-B", ICH, Gabi, AGabi),
            new BoardInfo("D3598-G", ICH, Gabi, AGabi),
            new BoardInfo("D3633-S", ICH, Gabi, AGabi),
            new BoardInfo("D3634-S", ICH, Gabi, AGabi),
            new BoardInfo("D3641-S", ICH, Gabi, AGabi),
            new BoardInfo("D3642-B", ICH, Gabi, AGabi),
            new BoardInfo("D3644-B", ICH, Gabi, AGabi),
            new BoardInfo("D3646-S", ICH, Gabi, AGabi),
            new BoardInfo("D3654-B", ICH),
            new BoardInfo("D3664-B", ICH),
            new BoardInfo("D3674-B", ICH, Gabi, AGabi),
            new BoardInfo("D3713-R", Charos, Gabi, AGabi),
            new BoardInfo("D3713-V", Charos, Gabi, AGabi),
            new BoardInfo("D3714-R", Charos, Gabi, AGabi),
            new BoardInfo("D3714-V", Charos, Gabi, AGabi),
            new BoardInfo("D3723-R", Charos, Gabi, AGabi),
            new BoardInfo("D3724-R", Charos, Gabi, AGabi),
            new BoardInfo("K3831-H", ICH, Gabi, AGabi),
            new BoardInfo("K3832-Q", ICH, Gabi, AGabi),
            new BoardInfo("K3833-Q", ICH, Gabi, AGabi),
            new BoardInfo("K3841-Q", ICH, Gabi, AGabi),
            new BoardInfo("K3842-Q", ICH, Gabi, AGabi),
            new BoardInfo("K3843-Q", ICH, Gabi, AGabi),
            new BoardInfo("K3851-R", ICH, Gabi, AGabi),
            new BoardInfo("K3852-W", ICH, Gabi, AGabi),
            new BoardInfo("K3921-N", ICH, Gabi, AGabi),
            new BoardInfo("K3921-H", ICH, Gabi, AGabi),
            new BoardInfo("K3931-N", ICH, Gabi, AGabi),
            new BoardInfo("K3932-N", ICH, Gabi, AGabi),
        }.ToDictionary(e => e.Name).Values.OrderBy(e => e.Name).ToList();
    }
}
