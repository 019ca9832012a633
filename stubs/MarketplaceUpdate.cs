// Stand-in for the phone's registry and firmware version (MarketplaceUpdate.ServiceUpdaterUtils). The registry is the
// folder registry/ in the current directory: a key a folder (each '\' of its path a folder), a value a file holding it.
// The OS version is read from OS_VERSION (such as 10.0; unset: unknown), the AK from AK (0 when unset).
using System;
using System.IO;

namespace MarketplaceUpdate
{
    public sealed class OSVersionInfo
    {
        public int Major { get; set; }
        public int Minor { get; set; }
        public int AK { get; set; }
    }

    public static class ServiceUpdaterUtils
    {
        // Null where the key or the value is absent
        public static string GetRegistryString(string path, string value)
        {
            string file = Path.Combine("registry", Path.Combine(path.Split('\\', StringSplitOptions.RemoveEmptyEntries)), value);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        public static OSVersionInfo GetOSVersionInformation()
        {
            string os = Environment.GetEnvironmentVariable("OS_VERSION");
            if (os == null)
            {
                return null;
            }
            // An OS_VERSION without a minor part, such as 10, throws.
            var version = new Version(os);
            return new OSVersionInfo { Major = version.Major, Minor = version.Minor, AK = int.Parse(Environment.GetEnvironmentVariable("AK") ?? "0") };
        }
    }
}
