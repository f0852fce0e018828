using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    /// <summary>The PC itself: maker, model, Windows and processor, as the registry gives them.
    /// What Windows does not report stays empty.</summary>
    internal sealed class MachineInfo
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Family { get; set; }
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public bool IsLaptop { get; set; }
        public bool HasBattery { get; set; }
        public string OsName { get; set; }
        public int OsBuild { get; set; }
        public string OsDisplayVersion { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuThreads { get; set; }
        public long TotalRamBytes { get; set; }

        /// <summary>Reads the firmware's system strings, the Windows version and the processor from
        /// the registry; no WMI, so it is quick and needs no service.</summary>
        public static MachineInfo Collect()
        {
            MachineInfo m = new MachineInfo();
            using (RegistryKey bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                m.Manufacturer = Read(bios, "SystemManufacturer");
                m.Model = Read(bios, "SystemProductName");
                m.Family = Read(bios, "SystemFamily");
                m.ProductCode = Read(bios, "SystemSKU");
                m.ProductVersion = Read(bios, "SystemVersion");
            }
            using (RegistryKey os = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                int build;
                if (int.TryParse(Read(os, "CurrentBuildNumber"), NumberStyles.Integer, CultureInfo.InvariantCulture, out build)) m.OsBuild = build;
                m.OsName = Read(os, "ProductName");
                // Windows 11 keeps "Windows 10" in ProductName; build 22000 is the first Windows 11.
                if (m.OsName != null && m.OsBuild >= 22000) m.OsName = m.OsName.Replace("Windows 10", "Windows 11");
                m.OsDisplayVersion = Read(os, "DisplayVersion") ?? Read(os, "ReleaseId");
            }
            using (RegistryKey cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                m.CpuName = Read(cpu, "ProcessorNameString");
            m.CpuThreads = Environment.ProcessorCount;
            try
            {
                BatteryChargeStatus battery = SystemInformation.PowerStatus.BatteryChargeStatus;
                m.HasBattery = (battery & (BatteryChargeStatus.NoSystemBattery | BatteryChargeStatus.Unknown)) == 0;
                m.IsLaptop = m.HasBattery;
            }
            catch (NotImplementedException) { } // Windows Forms outside Windows has no power status
            return m;
        }

        private static string Read(RegistryKey key, string name)
        {
            object v = key != null ? key.GetValue(name) : null;
            string s = v as string;
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        /// <summary>Maker or model names a hypervisor.</summary>
        public bool IsVirtualMachine
        {
            get
            {
                string text = (Manufacturer ?? "") + " " + (Model ?? "");
                foreach (string v in new[] { "VMware", "VirtualBox", "QEMU", "KVM", "Xen", "Virtual Machine", "Parallels" })
                    if (text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                return false;
            }
        }

        /// <summary>The maker as people write it: "LENOVO" is Lenovo, "Dell Inc." is Dell. Null
        /// when unknown.</summary>
        public string Brand
        {
            get
            {
                string s = Clean(Manufacturer);
                if (s == null) return null;
                foreach (string[] b in Brands)
                    if (s.StartsWith(b[0], StringComparison.OrdinalIgnoreCase)) return b[1];
                foreach (string suffix in new[] { " Inc.", " Inc", " Corporation", " Corp.", " Co., Ltd.", " Ltd.", " GmbH" })
                    if (s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - suffix.Length).TrimEnd(',', ' ');
                return s;
            }
        }

        static readonly string[][] Brands =
        {
            new[] { "LENOVO", "Lenovo" }, new[] { "Dell", "Dell" }, new[] { "HP", "HP" }, new[] { "Hewlett", "HP" },
            new[] { "ASUS", "ASUS" }, new[] { "Acer", "Acer" }, new[] { "Micro-Star", "MSI" }, new[] { "MSI", "MSI" },
            new[] { "Microsoft", "Microsoft" }, new[] { "Apple", "Apple" }, new[] { "SAMSUNG", "Samsung" },
            new[] { "TOSHIBA", "Toshiba" }, new[] { "Dynabook", "Dynabook" }, new[] { "FUJITSU", "Fujitsu" },
            new[] { "GIGABYTE", "Gigabyte" }, new[] { "HUAWEI", "Huawei" }, new[] { "Razer", "Razer" }, new[] { "MEDION", "Medion" }
        };

        /// <summary>The name a person knows the model by: a type code such as "20TD00GSUS" gives
        /// way to the family or version name ("ThinkPad E15 Gen 2"). Null when unknown or a
        /// firmware placeholder.</summary>
        public string FriendlyModel
        {
            get
            {
                string model = Clean(Model);
                if (model != null && !LooksLikeCode(model)) return model;
                foreach (string s in new[] { ProductVersion, Family })
                {
                    string named = Clean(s);
                    if (named != null && !LooksLikeCode(named)) return named;
                }
                return model;
            }
        }

        /// <summary>Brand and model, e.g. "Lenovo ThinkPad E15 Gen 2"; "This PC" when both are
        /// unknown.</summary>
        public string DisplayName
        {
            get
            {
                string brand = Brand, model = FriendlyModel;
                if (model == null) return brand ?? "This PC";
                if (brand == null || model.StartsWith(brand, StringComparison.OrdinalIgnoreCase)) return model;
                return brand + " " + model;
            }
        }

        /// <summary>No space but a digit: a part or type number rather than a name.</summary>
        private static bool LooksLikeCode(string s)
        {
            return s.IndexOf(' ') < 0 && s.IndexOfAny("0123456789".ToCharArray()) >= 0;
        }

        /// <summary>Trimmed text, or null for empty text and the placeholders firmware leaves
        /// in unset fields.</summary>
        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            if (s.IndexOf("O.E.M", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            foreach (string p in new[] { "System Product Name", "System Version", "System manufacturer", "Default string", "Not Applicable", "Not Specified", "None", "Undefined" })
                if (string.Equals(s, p, StringComparison.OrdinalIgnoreCase)) return null;
            return s;
        }
    }
}
