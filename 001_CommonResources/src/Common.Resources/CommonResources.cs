using System.Drawing;
using System.Runtime.InteropServices;

namespace Common.Resources {
    public class CommonResources : AbstractResources<CommonResources> {
        public const string CompanyName = "Peltebex";
        public const string CompanyNameLong = "Peltebex";
        public const string Year = "2023";
        public const string Copyright = "Copyright (c) Peltebex " + Year;
        
        public const string VersionRaw = "5.8";

        /// <summary>
        /// For example, a 64-bit process gives "5.8 (x64)".
        /// </summary>
        public static string GetVersion() => VersionRaw + " (" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() + ")";

        public static Image GetCompanyLogo() => Get<Image>("company_logo");
    }
}
