/*
 * Four-part driver version parsed from dotted text and ordered part by part, with Equals and
 * GetHashCode consistent with that order.
 */
using System;

namespace Common.Installer
{
    public class DriverVersionInfo : IComparable<DriverVersionInfo>
    {
        public ushort Major { get; set; }
        public ushort Minor { get; set; }
        public ushort Release { get; set; }
        public ushort Build { get; set; }

        public static bool TryParse(string str, out DriverVersionInfo version)
        {
            try
            {
                version = Parse(str);
                return true;
            }
            catch (Exception)
            {
                version = null;
                return false;
            }
        }

        public static DriverVersionInfo Parse(string str)
        {
            if (str == null) return null;
            var spl = str.Split('.');

            ushort Get(int i)
            {
                if(i < spl.Length) return ushort.Parse(spl[i]);
                return 0;
            }

            return new DriverVersionInfo {Major = Get(0), Minor = Get(1), Release = Get(2), Build = Get(3)};
        }

        public int CompareTo(DriverVersionInfo v)
        {
            var cmp = Major.CompareTo(v.Major);
            if (cmp != 0) return cmp;
            cmp = Minor.CompareTo(v.Minor);
            if (cmp != 0) return cmp;
            cmp = Release.CompareTo(v.Release);
            if (cmp != 0) return cmp;
            return Build.CompareTo(v.Build);
        }

        public override int GetHashCode()
        {
            return (((Major * 31) + Minor) * 31 + Release) * 31 + Build;
        }

        public override bool Equals(object obj)
        {
            return obj is DriverVersionInfo other && CompareTo(other) == 0;
        }

        public override string ToString()
        {
            return $"{Major}.{Minor}.{Release}.{Build}";
        }
    }
}
