/*
 * Checks SetupLib's static server settings, its local-address checks, the empty-name guard on
 * CheckServerDatabase and its registry reads under HKLM. Server1 and Instance are captured when
 * each test's instance is built and written back in Dispose, so one test's server settings do not
 * carry over into the next.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DatabaseSynchronizer.Tests
{
    public class SetupLibTests : IDisposable
    {
        private readonly string server = SetupLib.Server1;
        private readonly string instance = SetupLib.Instance;

        public void Dispose()
        {
            SetupLib.Server1 = server;
            SetupLib.Instance = instance;
        }

        [Fact]
        public void DataSourceIsTheServerAloneWithoutAnInstance()
        {
            SetupLib.Server1 = "ledger-host";
            SetupLib.Instance = "";
            // With an empty Instance, DataSource is Server1 alone.
            Assert.Equal("ledger-host", SetupLib.DataSource);
            // The separator between server and instance is an entry of the string table.
            SetupLib.Instance = "SALES";
            // Only the two ends are checked, so the test holds whatever the separator between them
            // is.
            Assert.StartsWith("ledger-host", SetupLib.DataSource);
            Assert.EndsWith("SALES", SetupLib.DataSource);
        }

        [Fact]
        public void IsThisServerMatchesTheMachineNameOrALocalAddress()
        {
            SetupLib.Server1 = Environment.MachineName.ToLower();
            // The lowercase machine name and the loopback address both count as this server, while
            // a name that does not resolve does not.
            Assert.True(SetupLib.IsThisServer());
            SetupLib.Server1 = "127.0.0.1";
            Assert.True(SetupLib.IsThisServer());
            SetupLib.Server1 = "no-such-host.invalid";
            Assert.False(SetupLib.IsThisServer());
        }

        [Fact]
        public void IsLocalIpAddressTakesLoopbackAndRefusesAnUnknownName()
        {
            Assert.True(SetupLib.IsLocalIpAddress("127.0.0.1"));
            Assert.True(SetupLib.IsLocalIpAddress("localhost"));
            Assert.False(SetupLib.IsLocalIpAddress("no-such-host.invalid"));
        }

        [Fact]
        public void CheckServerDatabaseWithoutANameDoesNotConnect()
        {
            // An empty database name or an empty server returns false at once.
            Assert.False(SetupLib.CheckServerDatabase("", "127.0.0.1"));
            Assert.False(SetupLib.CheckServerDatabase("ledger", ""));
        }

        [Fact]
        public void InstalledSoftwaresAndRegistryValuesComeFromTheMachineHive()
        {
            const string products = @"SOFTWARE\DbSyncTests\Products";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(products))
            {
                key.CreateSubKey("Ledger").Close();
                key.CreateSubKey("Payroll").Close();
                key.SetValue("Location", "/srv/ledger");
            }
            try
            {
                // The subkey names are lowercased and sorted, so neither case nor enumeration
                // order affects the comparison.
                Assert.Equal(new[] { "ledger", "payroll" }, SetupLib.GetInstalledSoftwares(products).Select(name => name.ToLower()).OrderBy(name => name));
                Assert.Equal("/srv/ledger", SetupLib.GetRegistryValue(products, "Location"));
                // A value that is absent reads as null.
                Assert.Null(SetupLib.GetRegistryValue(products, "Missing"));
                // A key that is absent makes GetInstalledSoftwares throw NullReferenceException.
                Assert.Throws<NullReferenceException>(() => SetupLib.GetInstalledSoftwares(products + @"\Missing"));
            }
            finally
            {
                // Removes the whole test tree, including both product subkeys and the Location
                // value.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\DbSyncTests");
            }
        }
    }
}
