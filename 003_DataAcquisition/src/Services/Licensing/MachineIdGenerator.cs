/*
 * Builds a short identifier for the current computer. It concatenates seven hardware and
 * operating-system values, hashes them with SHA-256, and formats the first 16 hex characters as
 * four dash-separated groups. Each reader queries WMI, the network adapters or the registry,
 * swallows any exception and returns its own fixed placeholder when nothing usable is found, so an
 * unreadable source changes the hash input instead of stopping generation. The first result is
 * kept in a static field and returned on every later call.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace DataAcquisition.Services.Licensing
{
    /// <summary>
    /// MachineIdGenerator - 하드웨어 정보 기반 머신 ID 생성
    /// 주의: WMI(System.Management)는 Windows 전용입니다.
    /// </summary>
    public static class MachineIdGenerator
    {
        /// <summary>
        /// Stays null until the first Generate call completes; after that it holds either the
        /// hardware-derived ID or the fallback ID for the life of the process.
        /// </summary>
        private static string _cachedMachineId;

        /// <summary>
        /// The order of the seven appends is part of the hash input, so reordering, adding or
        /// removing a source gives every machine a new ID. Values are joined without separators, so
        /// "AB"+"C" and "A"+"BC" hash identically.
        /// </summary>
        public static string Generate()
        {
            if (!string.IsNullOrEmpty(_cachedMachineId))
                return _cachedMachineId;

            try
            {
                // ✅ 여러 하드웨어 정보를 조합하여 더 고유한 ID 생성
                var sb = new StringBuilder();

                // 1. CPU ID (주 식별자)
                sb.Append(GetCpuId());

                // 2. Motherboard Serial (보조 식별자)
                sb.Append(GetMotherboardId());

                // 3. BIOS Serial (추가 보안)
                sb.Append(GetBiosSerial());

                // 4. MAC 주소 (네트워크 인터페이스)
                sb.Append(GetMacAddress());

                // 5. Disk Serial (저장 영역)
                sb.Append(GetDiskSerialNumber());

                // 6. Windows Product ID (OS 설치 식별자)
                sb.Append(GetWindowsProductId());

                // 7. Machine GUID from Registry (시스템 고유 식별자)
                sb.Append(GetMachineGuid());

                // ✅ SHA256 해시로 더 강력한 보안
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] input = Encoding.UTF8.GetBytes(sb.ToString());
                    // BitConverter gives uppercase pairs such as "3F-A2-07-…"; removing the dashes
                    // and keeping 16 characters uses the first 8 hash bytes, so "3FA207C1…"
                    // becomes "3FA2-07C1-…".
                    byte[] hash = sha256.ComputeHash(input);

                    // 첫 16자만 사용 (8바이트 hex)
                    string fullId = BitConverter.ToString(hash)
                        .Replace("-", "")
                        .Substring(0, 16);

                    // 4-4-4-4 형태로 포맷 (XXXX-XXXX-XXXX-XXXX)
                    _cachedMachineId = $"{fullId.Substring(0, 4)}-{fullId.Substring(4, 4)}-{fullId.Substring(8, 4)}-{fullId.Substring(12, 4)}";

                    // Returning inside the using block still disposes the SHA256 instance before
                    // the caller gets the value.
                    return _cachedMachineId;
                }
            }
            catch (Exception)
            {
                // 실패 시 폴백: 컴퓨터 이름 기반 ID 생성
                _cachedMachineId = GenerateFallbackId();
                // The fallback is cached too, so later calls never retry the hardware readers in
                // this process.
                return _cachedMachineId;
            }
        }

        private static string GetCpuId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    // Only the first processor instance with a non-null ProcessorId is used, so on
                    // machines with several processors the later ones do not affect the ID.
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var id = mo["ProcessorId"];
                        if (id != null)
                            return id.ToString();
                    }
                }
            }
            catch { }
            return "CPU-DEFAULT-ID";
        }

        private static string GetMotherboardId()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var id = mo["SerialNumber"];
                        if (id != null)
                        {
                            // Trimming happens before the placeholder comparisons, so a padded "
                            // None " is still rejected. A rejected value moves on to the next
                            // instance, and if every instance is rejected the method returns
                            // "MB-DEFAULT-ID".
                            string serialNumber = id.ToString().Trim();
                            // "To be filled by O.E.M." or empty values are common
                            if (!string.IsNullOrEmpty(serialNumber) &&
                                !serialNumber.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) &&
                                !serialNumber.Equals("Default string", StringComparison.OrdinalIgnoreCase) &&
                                !serialNumber.Equals("None", StringComparison.OrdinalIgnoreCase))
                                return serialNumber;
                        }
                    }
                }
            }
            catch { }
            return "MB-DEFAULT-ID";
        }

        private static string GetBiosSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        var id = mo["SerialNumber"];
                        if (id != null)
                        {
                            string serialNumber = id.ToString().Trim();
                            // Only the O.E.M. placeholder and empty values are filtered here, so a
                            // BIOS reporting "Default string" or "None" contributes that text
                            // as-is.
                            if (!string.IsNullOrEmpty(serialNumber) &&
                                !serialNumber.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase))
                                return serialNumber;
                        }
                    }
                }
            }
            catch { }
            return "BIOS-DEFAULT-ID";
        }

        private static string GetMacAddress()
        {
            try
            {
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                // Adapters are taken in enumeration order and only those currently Up qualify, so
                // bringing an adapter up or down can change which MAC is chosen and therefore the
                // final ID.
                foreach (var nic in networkInterfaces)
                {
                    // 활성화된 Ethernet 또는 Wi-Fi 어댑터만
                    if ((nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                         nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) &&
                        nic.OperationalStatus == OperationalStatus.Up)
                    {
                        string mac = nic.GetPhysicalAddress().ToString();
                        // PhysicalAddress.ToString yields 12 hex digits without separators, so the
                        // all-zero address is compared in that form.
                        if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                            return mac;
                    }
                }

                // Ethernet/Wi-Fi가 없으면 루프백/터널이 아닌 아무 어댑터나
                foreach (var nic in networkInterfaces)
                {
                    // This second pass ignores operational status and adapter type apart from
                    // loopback and tunnel, so a disconnected adapter can supply the MAC here.
                    if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    {
                        string mac = nic.GetPhysicalAddress().ToString();
                        if (!string.IsNullOrEmpty(mac) && mac != "000000000000")
                            return mac;
                    }
                }
            }
            catch { }
            return "MAC-DEFAULT-ID";
        }

        /// <summary>
        /// 폴백 ID - 컴퓨터 이름과 사용자명 기반
        /// </summary>
        private static string GenerateFallbackId()
        {
            try
            {
                string machineName = Environment.MachineName;
                string userName = Environment.UserName;
                // For a machine named HOST and user USER the hash input is "HOST|USER|FALLBACK",
                // so the fallback ID differs per Windows user on the same computer.
                string combined = $"{machineName}|{userName}|FALLBACK";

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] input = Encoding.UTF8.GetBytes(combined);
                    byte[] hash = sha256.ComputeHash(input);
                    string fullId = BitConverter.ToString(hash)
                        .Replace("-", "")
                        .Substring(0, 16);

                    // Uses the same 16-character, 4-4-4-4 layout as the hardware path, so callers
                    // see one format whichever path produced the ID.
                    return $"{fullId.Substring(0, 4)}-{fullId.Substring(4, 4)}-{fullId.Substring(8, 4)}-{fullId.Substring(12, 4)}";
                }
            }
            catch
            {
                // Keeps the four-groups-of-four shape even when hashing itself fails.
                return "ERRO-RGEN-ERAT-TING";
            }
        }

        /// <summary>
        /// Disk Serial Number - 첫 번째 디스크(Index 0)의 시리얼 번호
        /// </summary>
        private static string GetDiskSerialNumber()
        {
            try
            {
                // The WHERE clause limits the query to the disk whose Index is 0, so other drives
                // never contribute.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // A missing SerialNumber property becomes null through the
                        // null-conditional chain and is skipped exactly like an empty string.
                        var id = mo["SerialNumber"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(id))
                            return id;
                    }
                }
            }
            catch { }

            return "DISK-DEFAULT";
        }

        /// <summary>
        /// Windows Product ID - OS 설치 시 생성되는 고유 ID
        /// </summary>
        private static string GetWindowsProductId()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    // If the subkey cannot be opened, key is null and the chain yields null, which
                    // falls through to "WIN-DEFAULT".
                    var prodId = key?.GetValue("ProductId")?.ToString();
                    if (!string.IsNullOrEmpty(prodId))
                        return prodId;
                }
            }
            catch { }

            return "WIN-DEFAULT";
        }

        /// <summary>
        /// Machine GUID - Windows 설치 시 생성되는 머신 고유 식별자
        /// </summary>
        private static string GetMachineGuid()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography"))
                {
                    // Same pattern as the product ID: a missing key or value yields null and the
                    // placeholder "GUID-DEFAULT" is used.
                    var machineGuid = key?.GetValue("MachineGuid")?.ToString();
                    if (!string.IsNullOrEmpty(machineGuid))
                        return machineGuid;
                }
            }
            catch { }

            return "GUID-DEFAULT";
        }
    }
}
