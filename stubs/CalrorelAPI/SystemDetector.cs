// Stand-in for the maker's library CalrorelAPI (SystemDetector): local replacement, not the real library.
using System.Runtime.InteropServices;

namespace CalrorelAPI
{
    public static class SystemDetector
    {
        // "<os>_<arch>" of this machine, e.g. "linux_x64", "linux_arm64", "windows_x64",
        // "osx_arm64". The asset packages are listed per platform under these names.
        public static string GetOperatingSystemAsset()
        {
            string os;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                os = "windows";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                os = "osx";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                os = "linux";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                os = "freebsd";
            }
            else
            {
                os = "unknown";
            }

            string arch = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.X86 => "x86",
                Architecture.Arm64 => "arm64",
                Architecture.Arm => "arm",
                Architecture other => other.ToString().ToLowerInvariant()
            };

            return os + "_" + arch;
        }
    }
}
