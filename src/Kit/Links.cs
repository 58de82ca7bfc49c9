using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanmeLio.Kit
{
    internal static class Links
    {
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                var psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception)
            {
                MessageBox.Show(owner, "Could not open the page.\n\n" + url, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    internal static class SiteLinks
    {
        public const string Site = "https://lanmelio.com";

        /// <summary>P("a", "1", "b", "2"): the parameters in the order given.</summary>
        public static Dictionary<string, string> P(params string[] pairs)
        {
            var d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[pairs[i]] = pairs[i + 1];
            return d;
        }

        /// <summary>The site's address for one kind of page (a product search, a guide), with its parameters.</summary>
        public static string Go(string kind, Dictionary<string, string> parameters)
        {
            return Page("/go/" + Uri.EscapeDataString(kind), parameters);
        }

        /// <summary>A page of the site; the query ends with the app id so the site knows which program sent the visit.</summary>
        public static string Page(string path, Dictionary<string, string> parameters)
        {
            var q = (parameters ?? P()).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")).ToList();
            q.Add("app=" + Uri.EscapeDataString(AppInfo.AppId ?? ""));
            return Site + path + "?" + string.Join("&", q);
        }
    }

    /// <summary>This PC's maker and model, as the firmware names them.</summary>
    internal sealed class MachineInfo
    {
        public string Maker { get; private set; }
        public string Model { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsVirtualMachine { get; private set; }

        private static readonly string[] Hypervisors = { "VMware", "VirtualBox", "QEMU", "KVM", "Xen", "Parallels" };
        // Values boards ship with when the maker never filled them in.
        private static readonly string[] Placeholders = { "To be filled by O.E.M.", "System manufacturer", "System Product Name", "Default string" };

        public static MachineInfo Collect()
        {
            var m = new MachineInfo();
            // The registry, not WMI: Mono's System.Management throws, while its registry is emulated.
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
                    if (k != null)
                    {
                        m.Maker = Clean(k.GetValue("SystemManufacturer") as string);
                        m.Model = Clean(k.GetValue("SystemProductName") as string);
                    }
            }
            catch (Exception) { }

            string both = (m.Maker ?? "") + " " + (m.Model ?? "");
            m.IsVirtualMachine = Hypervisors.Any(h => both.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0)
                || (both.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0 && both.IndexOf("Virtual Machine", StringComparison.OrdinalIgnoreCase) >= 0);

            if (m.Model == null) m.DisplayName = m.Maker ?? "This PC";
            else if (m.Maker == null || m.Model.StartsWith(m.Maker, StringComparison.OrdinalIgnoreCase)) m.DisplayName = m.Model;
            else m.DisplayName = m.Maker + " " + m.Model;
            return m;
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            return Placeholders.Any(p => string.Equals(p, s, StringComparison.OrdinalIgnoreCase)) ? null : Fmt.Short(s, 60);
        }
    }

    internal static class Fmt
    {
        /// <summary>text cut to max characters, the last one an ellipsis.</summary>
        public static string Short(string text, int max)
        {
            if (text == null || text.Length <= max) return text;
            return text.Substring(0, max - 1).TrimEnd() + "…";
        }
    }
}
