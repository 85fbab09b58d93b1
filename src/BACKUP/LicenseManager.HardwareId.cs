using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace BACKUP
{
    public static partial class LicenseManager
    {
        /// <summary>
        /// The machine's fingerprint, as XXXX-XXXX-XXXX-XXXX: a hash of the processor, board, BIOS
        /// and system disk serials read through WMI. Where WMI gives nothing (Mono on Linux), the
        /// system's machine id stands in, so the value stays the same across runs.
        /// </summary>
        public static string GetHardwareId()
        {
            var sb = new StringBuilder();
            sb.Append(Wmi("Win32_Processor", "ProcessorId"));
            sb.Append(Wmi("Win32_BaseBoard", "SerialNumber"));
            sb.Append(Wmi("Win32_BIOS", "SerialNumber"));
            sb.Append(Wmi("Win32_DiskDrive", "SerialNumber"));
            if (sb.Length == 0)
            {
                try { if (File.Exists("/etc/machine-id")) sb.Append(File.ReadAllText("/etc/machine-id").Trim()); } catch { }
                if (sb.Length == 0) sb.Append(Environment.MachineName);
            }

            using (SHA256 sha = SHA256.Create())
            {
                string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "");
                return $"{hex.Substring(0, 4)}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}";
            }
        }

        private static string Wmi(string wmiClass, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                    foreach (ManagementBaseObject o in searcher.Get())
                    {
                        string v = o[property]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
            }
            catch { }
            return "";
        }
    }
}
