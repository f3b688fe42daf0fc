using System.Management;

namespace TelteRex.Licensing
{
    /// <summary>
    /// The hardware identifiers behind GetMachineId, read through WMI. Where WMI is not available
    /// (any system other than Windows) the query throws and GetMachineId falls back to the machine
    /// name.
    /// </summary>
    public static partial class HardwareFingerprint
    {
        private static string GetCpuId() => ReadFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");

        private static string GetMotherboardId() => ReadFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");

        private static string GetDiskId() => ReadFirst("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber");

        /// <summary>
        /// The first instance's value, trimmed; empty when there is no instance or no value.
        /// </summary>
        private static string ReadFirst(string query, string property)
        {
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                    return item[property]?.ToString()?.Trim() ?? string.Empty;
            }
            return string.Empty;
        }
    }
}
