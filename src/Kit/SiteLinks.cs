using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class Fmt
    {
        /// <summary>"1 display", "2 displays", "0 skipped frames".</summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }
    }

    /// <summary>Addresses on lanmelio.com. Every link goes through /go/ so the site can send it
    /// to the right page.</summary>
    internal static class SiteLinks
    {
        public const string Site = "https://lanmelio.com";

        /// <summary>https://lanmelio.com/go/page, with the parameters as an escaped query
        /// string.</summary>
        public static string Go(string page, Dictionary<string, string> parameters)
        {
            StringBuilder b = new StringBuilder(Site + "/go/" + page);
            char sep = '?';
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> kv in parameters)
                {
                    b.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                    sep = '&';
                }
            }
            return b.ToString();
        }

        /// <summary>A new dictionary from key, value, key, value, …</summary>
        public static Dictionary<string, string> P(params string[] pairs)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) p[pairs[i]] = pairs[i + 1];
            return p;
        }

        /// <summary>15.6 as "15.6" and 27.0 as "27", whatever the user's locale.</summary>
        public static string Num(double x)
        {
            return x.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>The machine's brand, model and product code, where known; empty for null. A
        /// new dictionary each call, so callers may add to it.</summary>
        public static Dictionary<string, string> Machine(MachineInfo m)
        {
            Dictionary<string, string> p = new Dictionary<string, string>();
            if (m == null) return p;
            if (m.Brand != null) p["brand"] = m.Brand;
            if (m.FriendlyModel != null) p["model"] = m.FriendlyModel;
            if (!string.IsNullOrEmpty(m.ProductCode)) p["product"] = m.ProductCode.Trim();
            return p;
        }
    }

    internal static class Links
    {
        /// <summary>Opens the address in the default browser. When no browser starts, a message
        /// gives the address to copy.</summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                MessageBox.Show(owner, "No browser could be opened. Copy this address into your browser:\n\n" + url,
                    AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
