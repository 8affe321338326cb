/*
 * Sets up a fixed product list in the shared static frmMain.Products and keeps activation data
 * under one writable HKLM registry subkey. ReadAfarinLibProducts must run before
 * UpdateOldActivation, because the migration only moves values whose names match a product Key.
 * UpdateOldActivation hands each match to SaveRegistryValue, and GetGuaranteeDate later reads and
 * decrypts values from the same per-product subkeys. The file also checks for a SQL Server
 * named-instance service, runs a short HTTP connectivity check, and handles a few form events.
 */
using Embedded;
using AfarinLib;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public partial class frmMain : Form
    {
        public static void ReadAfarinLibProducts()
        {
            // Entries are appended in this order on every call, so calling it twice duplicates the
            // list.
            frmMain.Products.Add(new ProductInfo(1, StringTable.GetString(637375), 1, StringTable.GetString(637398), StringTable.GetString(637451), StringTable.GetString(628337), false));
            frmMain.Products.Add(new ProductInfo(2, StringTable.GetString(637456), 2, StringTable.GetString(637479), StringTable.GetString(637540), StringTable.GetString(628337), false));
            frmMain.Products.Add(new ProductInfo(3, StringTable.GetString(637545), 3, StringTable.GetString(637568), StringTable.GetString(637625), StringTable.GetString(628337), false));
            frmMain.Products.Add(new ProductInfo(4, StringTable.GetString(637630), 4, StringTable.GetString(637653), StringTable.GetString(637708), StringTable.GetString(628337), false));
            // The next four entries pass the same int and string arguments as the first four,
            // except the fifth argument, and pass true as the last argument.
            frmMain.Products.Add(new ProductInfo(5, StringTable.GetString(637375), 1, StringTable.GetString(637398), StringTable.GetString(637713), StringTable.GetString(628337), true));
            frmMain.Products.Add(new ProductInfo(6, StringTable.GetString(637456), 2, StringTable.GetString(637479), StringTable.GetString(637718), StringTable.GetString(628337), true));
            frmMain.Products.Add(new ProductInfo(7, StringTable.GetString(637545), 3, StringTable.GetString(637568), StringTable.GetString(637723), StringTable.GetString(628337), true));
            frmMain.Products.Add(new ProductInfo(8, StringTable.GetString(637630), 4, StringTable.GetString(637653), StringTable.GetString(637728), StringTable.GetString(628337), true));
            frmMain.Products.Add(new ProductInfo(6, StringTable.GetString(637733), 3, StringTable.GetString(637750), StringTable.GetString(628352), StringTable.GetString(628352), true));
            frmMain.Products.Add(new ProductInfo(6, StringTable.GetString(628231), 1, StringTable.GetString(637835), StringTable.GetString(628352), StringTable.GetString(628352), true));
            // This entry and the next differ only in the first argument and the final bool.
            frmMain.Products.Add(new ProductInfo(7, StringTable.GetString(628149), 1, StringTable.GetString(637880), StringTable.GetString(637949), StringTable.GetString(628332), false));
            frmMain.Products.Add(new ProductInfo(13, StringTable.GetString(628149), 1, StringTable.GetString(637880), StringTable.GetString(637949), StringTable.GetString(628332), true));
            frmMain.Products.Add(new ProductInfo(15, StringTable.GetString(628240), 1, StringTable.GetString(628659), StringTable.GetString(628357), StringTable.GetString(628357), false));
        }

        public static void UpdateOldActivation()
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringTable.GetString(637954), true);
            bool flag = registryKey.OpenSubKey(StringTable.GetString(637971)) == null;
            if (flag)
            {
                // The key returned by CreateSubKey is discarded, and the next line reopens it
                // writable.
                registryKey.CreateSubKey(StringTable.GetString(637971));
            }
            registryKey = registryKey.OpenSubKey(StringTable.GetString(637971), true);
            // The value names are a snapshot taken before the loop, so deleting values inside the
            // loop does not disturb iteration.
            string[] valueNames = registryKey.GetValueNames();
            int i = 0;
            while (i < valueNames.Length)
            {
                string valueName = valueNames[i];
                bool flag2 = frmMain.Products.Any((ProductInfo x) => x.Key == valueName);
                if (flag2)
                {
                    // The matched product's Key equals valueName, so the subkey name and the value
                    // name passed on are the same string.
                    string guid = frmMain.Products.First((ProductInfo x) => x.Key == valueName).Key;
                    string code = registryKey.GetValue(valueName, "").ToString();
                    // For example, a value named K holding D, where K is a product Key, becomes
                    // value K inside subkey K with the removed substring stripped from D.
                    frmMain.SaveRegistryValue(code, valueName, guid);
                }
                // After any copy, every value except the one whose upper-cased name equals this
                // string is removed from the parent key.
                bool flag3 = valueName.ToUpper() != StringTable.GetString(638004);
                if (flag3)
                {
                    registryKey.DeleteValue(valueName);
                }
                i++;
            }
        }

        /// <summary>
        /// Clears the product subkey before writing, so it ends up holding only keyName.
        /// </summary>
        internal static void SaveRegistryValue(string code, string keyName, string xProductKey)
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringTable.GetString(637954), true);
            bool flag = registryKey.OpenSubKey(StringTable.GetString(637971)) == null;
            if (flag)
            {
                registryKey.CreateSubKey(StringTable.GetString(637971));
            }
            registryKey = registryKey.OpenSubKey(StringTable.GetString(637971), true);
            RegistryKey registryKey2 = registryKey.OpenSubKey(xProductKey, true);
            bool flag2 = registryKey2 == null;
            if (flag2)
            {
                registryKey.CreateSubKey(xProductKey);
                registryKey2 = registryKey.OpenSubKey(xProductKey, true);
            }
            else
            {
                // Existing values are removed so that earlier codes under other names do not
                // remain next to the new one.
                foreach (string name in registryKey2.GetValueNames())
                {
                    registryKey2.DeleteValue(name);
                }
            }
            try
            {
                // A null code or a failed write throws here and is swallowed, which leaves the
                // subkey empty.
                registryKey2.SetValue(keyName, code.Replace(StringTable.GetString(6120), ""));
            }
            catch
            {
            }
        }

        private void DatabaseRadioCheckedChanged(object sender, EventArgs e)
        {
            // The combo box is usable only when the second radio button is selected.
            this.databaseComboBox.Enabled = this.databaseRadio2.Checked;
            // A default name is filled in only when nothing is data-bound and the box is empty, so
            // neither typed text nor a bound list is overwritten.
            bool flag = this.databaseRadio2.Checked && this.databaseComboBox.DataSource == null && this.databaseComboBox.Text == "";
            if (flag)
            {
                this.databaseComboBox.Text = StringTable.GetString(629169);
            }
        }

        private void HandleUnusedClick(object sender, EventArgs e)
        {
        }

        private void RefreshGroupVisibility(object sender, EventArgs e)
        {
            // The chained assignment sets all three controls to the same value, so they are hidden
            // together when automatic mode is checked.
            this.serverGroup.Visible = (this.locationGroup.Visible = (this.actionButton.Visible = !this.automaticRadio.Checked));
        }

        private static bool IsServiceInstalled(string sqlSelectedInstanceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            // SQL Server names the service for a named instance "MSSQL$" plus the instance name.
            // The comparison is exact and case-sensitive.
            ServiceController item = services.FirstOrDefault((ServiceController n) => n.ServiceName == ("MSSQL$" + sqlSelectedInstanceName));
            return item != null;
        }

        /// <summary>
        /// Returns the decrypted stored value, or an empty string if the value is absent or any
        /// step throws, including decryption.
        /// </summary>
        public static string GetGuaranteeDate(string xProductKey)
        {
            string result;
            try
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringTable.GetString(637954), true);
                bool flag = registryKey.OpenSubKey(StringTable.GetString(637971)) == null;
                if (flag)
                {
                    registryKey.CreateSubKey(StringTable.GetString(637971));
                }
                registryKey = registryKey.OpenSubKey(StringTable.GetString(637971), true);
                RegistryKey registryKey2 = registryKey.OpenSubKey(xProductKey, true);
                bool flag2 = registryKey2 == null;
                if (flag2)
                {
                    // Reading a product that has no subkey creates an empty one as a side effect,
                    // and the next line reopens it read-only.
                    registryKey.CreateSubKey(xProductKey);
                    registryKey2 = registryKey.OpenSubKey(xProductKey);
                }
                object value = registryKey2.GetValue(StringTable.GetString(638009));
                bool flag3 = value == null;
                if (flag3)
                {
                    result = "";
                }
                else
                {
                    string originalValue = value.ToString();
                    result = Activation.Decrypt(originalValue);
                }
            }
            catch
            {
                result = "";
            }
            return result;
        }

        public static bool IsOnline(int timeoutMs = 2000)
        {
            try
            {
                // Timeout bounds the wait for GetResponse, and ReadWriteTimeout bounds stream
                // reads. Both use the same limit, which is 2000 ms by default.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(StringTable.GetString(638014));
                httpWebRequest.Timeout = timeoutMs;
                httpWebRequest.ReadWriteTimeout = timeoutMs;
                httpWebRequest.Method = StringTable.GetString(638057);
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // Error statuses make GetResponse throw a WebException, which falls through to
                    // false. Only 200 returns true, so other success codes also give false.
                    return httpWebResponse.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
            }
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // This follows the designer pattern: managed components are released only on an
            // explicit Dispose, not during finalization.
            bool flag = disposing && this.components != null;
            if (flag)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
