// Stand-in for the OSVersionExt library, which no package registry here serves.
// On Windows it reads the running version; on any other system it reports the Windows version
// named by the IXLELIA_WINDOWS_VERSION environment variable (Windows10 when it is not set).
using System;

namespace OSVersionExt
{
    public enum OperatingSystem { Unknown, Windows7, Windows8, Windows81, Windows10, Windows11 }

    public static class OSVersionExtension
    {
        public static class OSVersion
        {
            public static OperatingSystem GetOperatingSystem()
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    OperatingSystem named;
                    return Enum.TryParse(Environment.GetEnvironmentVariable("IXLELIA_WINDOWS_VERSION"), true, out named) ? named : OperatingSystem.Windows10;
                }
                Version version = Environment.OSVersion.Version;
                if (version.Major >= 10) return version.Build >= 22000 ? OperatingSystem.Windows11 : OperatingSystem.Windows10;
                if (version.Major == 6 && version.Minor == 3) return OperatingSystem.Windows81;
                if (version.Major == 6 && version.Minor == 2) return OperatingSystem.Windows8;
                return version.Major == 6 && version.Minor == 1 ? OperatingSystem.Windows7 : OperatingSystem.Unknown;
            }
        }
    }
}
