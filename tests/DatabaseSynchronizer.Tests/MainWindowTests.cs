/*
 * Drives the main wizard window through its private controls and handlers, which TestSupport
 * reaches by name through reflection. xUnit builds a new test class instance for each test, so
 * every test gets its own shown window, and Dispose approves the close question before disposing
 * it. Tests click buttons with PerformClick and answer message boxes through a timer that counts
 * the boxes it clicked. They also seed or clean up HKLM values and temp folders around the code
 * under test, and they read the static SetupLib settings that the window writes back directly.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static DatabaseSynchronizer.Tests.TestSupport;

namespace DatabaseSynchronizer.Tests
{
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// The window is created and shown in the field initializer, so it exists before each test
        /// body runs.
        /// </summary>
        private readonly frmMain window = ShowMainWindow();

        public void Dispose()
        {
            // CloseQuietly sets closeApproved first, so disposing does not open the exit question
            // and stall the test.
            CloseQuietly(window);
        }

        private T Control<T>(string name)
        {
            // Reads a private field of the window by name; a wrong name or type makes the
            // reflection call throw and fails the test.
            return Field<T>(window, name);
        }

        private void ChooseOtherServer(string instance, string user, string password)
        {
            // Picks another server, a named instance and SQL login, which are the settings the
            // Next and Sync tests expect to be copied into SetupLib.
            Control<RadioButton>("databaseRadio2").Checked = true;
            Control<RadioButton>("namedInstanceRadio").Checked = true;
            Control<ComboBox>("databaseComboBox").Text = instance;
            Control<RadioButton>("sqlLoginRadio").Checked = true;
            Control<TextBox>("userBox").Text = user;
            Control<TextBox>("passwordBox").Text = password;
        }

        [Fact]
        public void StartsOnTheConnectionTabOfThreeTabs()
        {
            TabControl tabs = Control<TabControl>("wizardTabs");
            Assert.Equal(3, tabs.TabCount);
            Assert.Equal(0, tabs.SelectedIndex);
            // Back is off on the first tab.
            Assert.False(Control<Button>("btnBack").Enabled);
        }

        [Fact]
        public void LoginOptionSwitchesTheCredentialFields()
        {
            Control<RadioButton>("sqlLoginRadio").Checked = true;
            Assert.True(Control<TextBox>("userBox").Enabled && Control<TextBox>("passwordBox").Enabled);
            Control<RadioButton>("useIntegratedRadio").Checked = true;
            // Integrated login disables both credential boxes, while SQL login enables them.
            Assert.False(Control<TextBox>("userBox").Enabled || Control<TextBox>("passwordBox").Enabled);
        }

        [Fact]
        public void OtherServerOptionEnablesTheInstanceBoxAndKeepsTypedText()
        {
            ComboBox instance = Control<ComboBox>("databaseComboBox");
            instance.Text = "SALES";
            Control<RadioButton>("databaseRadio2").Checked = true;
            Assert.True(instance.Enabled);
            // Text typed while the box was disabled survives when the box is enabled.
            Assert.Equal("SALES", instance.Text);
            Control<RadioButton>("databaseRadio").Checked = true;
            Assert.False(instance.Enabled);
        }

        [Fact]
        public void AutomaticModeHidesTheServerSettings()
        {
            Control<RadioButton>("automaticRadio").Checked = true;
            Assert.False(Control<GroupBox>("serverGroup").Visible || Control<GroupBox>("locationGroup").Visible || Control<Button>("actionButton").Visible);
            Control<RadioButton>("manualRadio").Checked = true;
            Assert.True(Control<GroupBox>("serverGroup").Visible && Control<GroupBox>("locationGroup").Visible && Control<Button>("actionButton").Visible);
        }

        [Fact]
        public void NextWithOtherServerMovesToTheDatabasesTabWithTheFormSettings()
        {
            ChooseOtherServer("SALES", "sa", "secret");
            // Next copies the form's choices into the static SetupLib settings before it moves on.
            // The instance comes from the combo box, and Server1 comes out empty for this option.
            Control<Button>("btnNext").PerformClick();
            Assert.Equal(1, Control<TabControl>("wizardTabs").SelectedIndex);
            Assert.Equal("", SetupLib.Server1);
            Assert.Equal("SALES", SetupLib.Instance);
            Assert.False(SetupLib.IntegritySecurity);
            Assert.Equal("sa", SetupLib.Uid);
            Assert.Equal("secret", SetupLib.Pwd);

            Control<Button>("btnBack").PerformClick();
            Assert.Equal(0, Control<TabControl>("wizardTabs").SelectedIndex);
        }

        [Fact]
        public void NextWithThisComputerStaysWhenTheServerCheckFails()
        {
            // With the default server choice left in place, Next shows one message box, which is
            // answered OK, and the wizard stays on tab 0.
            Func<int> answered = AnswerMessageBoxes("OK");
            Control<Button>("btnNext").PerformClick();
            Assert.Equal(1, answered());
            Assert.Equal(0, Control<TabControl>("wizardTabs").SelectedIndex);
        }

        [Fact]
        public void InstallGridShowsTheRegisteredFolderWithItsProgramVersion()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dbsync-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string program = Path.Combine(folder, Lib.ExeFileName);
            // The xUnit assembly is copied in as the program file, so FileVersionInfo has a
            // FileVersion to compare against.
            File.Copy(typeof(FactAttribute).Assembly.Location, program);
            // The window reads the Location value under the Wow6432Node branch on a 64-bit OS and
            // directly under SOFTWARE otherwise, keyed by the name of the CurrentProgram value.
            string key = Lib.isCurrentOs64Bit() ? @"SOFTWARE\Wow6432Node\" + Lib.CurrentProgram : @"SOFTWARE\" + Lib.CurrentProgram;
            DataGridView grid = Control<DataGridView>("installGrid");
            using (SeedRegistry(key, "Location", folder))
            {
                Call(window, "RefreshInstallGrid");
                Assert.Equal(folder, grid.Rows[0].Cells[0].Value);
                Assert.Equal(FileVersionInfo.GetVersionInfo(program).FileVersion, grid.Rows[0].Cells[1].Value);

                // With the program file gone, the folder is still listed but the version cell is
                // null.
                File.Delete(program);
                Call(window, "RefreshInstallGrid");
                Assert.Equal(folder, grid.Rows[0].Cells[0].Value);
                Assert.Null(grid.Rows[0].Cells[1].Value);

                // With the folder itself gone, the first row's folder cell is null.
                Directory.Delete(folder);
                Call(window, "RefreshInstallGrid");
                Assert.Null(grid.Rows[0].Cells[0].Value);
            }
        }

        [Fact]
        public void RemovingAnInstallFolderAsksFirst()
        {
            DataGridView grid = Control<DataGridView>("installGrid");
            // Two rows are added directly, so the click handler has something to remove without
            // reading the registry.
            grid.Rows.Add("/srv/a", "1.0", null);
            grid.Rows.Add("/srv/b", "1.0", null);

            Func<int> answered = AnswerMessageBoxes("No");
            // A click in column 1 opens no box. Only the click in column 2 asks, so one box is
            // answered, and No keeps both rows.
            Call(window, "HandleInstallGridClick", grid, new DataGridViewCellEventArgs(1, 0));
            Call(window, "HandleInstallGridClick", grid, new DataGridViewCellEventArgs(2, 0));
            Assert.Equal(1, answered());
            Assert.Equal("/srv/a", grid.Rows[0].Cells[0].Value);

            answered = AnswerMessageBoxes("Yes");
            // Yes removes row 0, so /srv/b moves up to row 0.
            Call(window, "HandleInstallGridClick", grid, new DataGridViewCellEventArgs(2, 0));
            Assert.Equal(1, answered());
            Assert.Equal("/srv/b", grid.Rows[0].Cells[0].Value);
        }

        [Fact]
        public void SelectAllTicksOrClearsEveryDatabaseRow()
        {
            DataGridView grid = Control<DataGridView>("resultGrid");
            DataTable databases = new DataTable();
            databases.Columns.Add("name");
            databases.Rows.Add("ledger");
            databases.Rows.Add("archive");
            grid.DataSource = databases;
            // The check column's index is taken from the window's own column field rather than
            // assumed.
            int select = Control<DataGridViewColumn>("selectColumn").Index;

            CheckBox selectAll = Control<CheckBox>("configDoneCheck");
            // Checking configDoneCheck writes true into every row's check cell, and clearing it
            // writes false.
            selectAll.Checked = true;
            Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(true, row.Cells[select].Value));
            selectAll.Checked = false;
            Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(false, row.Cells[select].Value));
        }

        [Fact]
        public void OtherServerOptionEmptiesTheBoundDatabaseList()
        {
            DataTable databases = new DataTable();
            databases.Columns.Add("name");
            databases.Rows.Add("ledger");
            Control<DataGridView>("resultGrid").DataSource = databases;
            Control<RadioButton>("databaseRadio2").Checked = true;
            Call(window, "RefreshResultGrid", false);
            // Assert.Same shows the bound DataTable is emptied in place and not swapped for a new
            // source.
            Assert.Same(databases, Control<DataGridView>("resultGrid").DataSource);
            Assert.Empty(databases.Rows);
        }

        [Fact]
        public void TabChangeEnablesNextAndBackAsWritten()
        {
            Control<RadioButton>("databaseRadio2").Checked = true;
            TabControl tabs = Control<TabControl>("wizardTabs");
            // On tab 1 both buttons are on; on tab 0 Back goes off while Next stays on.
            tabs.SelectedIndex = 1;
            Assert.True(Control<Button>("btnNext").Enabled && Control<Button>("btnBack").Enabled);
            tabs.SelectedIndex = 0;
            Assert.True(Control<Button>("btnNext").Enabled);
            Assert.False(Control<Button>("btnBack").Enabled);
        }

        [Fact]
        public void ClosingAsksAndKeepsTheWindowOpenOnNo()
        {
            Func<int> answered = AnswerMessageBoxes("No");
            // The exit button asks before closing, and answering No leaves the window shown.
            Control<Button>("exitButton").PerformClick();
            Assert.Equal(1, answered());
            Assert.True(window.Visible);
        }

        [Fact]
        public void SyncWithNothingQueuedEndsOnTheProgressTabAndSavesTheSettings()
        {
            ChooseOtherServer("SALES", "sa", "secret");
            Control<Button>("btnNext").PerformClick();
            // Clearing the install grid leaves no folders queued for the sync run.
            Control<DataGridView>("installGrid").Rows.Clear();

            Func<int> answered = AnswerMessageBoxes("OK");
            try
            {
                // The sync run shows one box, which is answered OK, then ends on tab 2, approves
                // closing, re-enables Sync and disables Back.
                Control<Button>("syncButton").PerformClick();
                Assert.Equal(1, answered());
                Assert.Equal(2, Control<TabControl>("wizardTabs").SelectedIndex);
                Assert.True(Field<bool>(window, "closeApproved"));
                Assert.True(Control<Button>("syncButton").Enabled);
                Assert.False(Control<Button>("btnBack").Enabled);
                // The registry group and program group names are blank entries of the string
                // table, so the settings land in HKLM\Software itself.
                using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software"))
                {
                    Assert.Equal("SALES", software.GetValue("Instance"));
                    Assert.Equal("sa", software.GetValue("UserName"));
                    Assert.Equal("secret", software.GetValue("Password"));
                }
            }
            finally
            {
                // Removes each value the sync run may have written under HKLM\Software; passing
                // false to DeleteValue skips names that were never written.
                using (RegistryKey software = Registry.LocalMachine.OpenSubKey("Software", true))
                    foreach (string name in new[] { "UserName", "Password", "Instance", "ServerName", "MainDatabaseName", "ForceSetting", "DbSyncLoaderAutoRun", "CurrentProgramName", "DatabaseName" })
                        software.DeleteValue(name, false);
            }
        }

        [Fact]
        public void AutoUpdateIsOffWithoutTheSetupKey()
        {
            // No setup key is seeded here, so the property reads false.
            Assert.False(window.IsAutoUpdoate);
        }

        [Fact]
        public void BackupIsDeletedOnlyOnceItIsZipped()
        {
            string backup = Path.Combine(Path.GetTempPath(), "dbsync-" + Guid.NewGuid().ToString("N") + ".Bak");
            File.WriteAllText(backup, "backup");
            try
            {
                Control<CheckBox>("zipCheckBox").Checked = false;
                // The DoWork argument is the backup file path. With zipping off, the file is left
                // as it is.
                Call(window, "BackupWorkerDoWork", null, new DoWorkEventArgs(backup));
                Assert.True(File.Exists(backup));

                Control<CheckBox>("zipCheckBox").Checked = true;
                // With zipping on, the zip appears beside the file and the backup itself is
                // removed.
                Call(window, "BackupWorkerDoWork", null, new DoWorkEventArgs(backup));
                Assert.True(File.Exists(backup + ".zip"));
                Assert.False(File.Exists(backup));
            }
            finally
            {
                File.Delete(backup);
                File.Delete(backup + ".zip");
            }
        }

        [Fact]
        public void BackupWithoutAnInstallFolderMakesTheBackUpFolderOnTheDriveOfTheBackupDir()
        {
            StandInDatabase database = new StandInDatabase();
            // companyconfig holds a BackupDir under the temp folder, so the folder the test
            // expects sits on the root of the drive that holds the temp path.
            StandInDatabase.Execute(database.Name, "CREATE TABLE companyconfig (valuename varchar(50), valuedata varchar(200)); "
                + "INSERT INTO companyconfig VALUES ('BackupDir', '" + Path.Combine(Path.GetTempPath(), "ledger") + "')");
            string data = Directory.GetDirectoryRoot(Path.GetTempPath()) + "TeltevelData";
            // The folder's prior existence is remembered so that the finally block removes the
            // data folder only when this test created it.
            bool existed = Directory.Exists(data);
            string server = SetupLib.Server1, instance = SetupLib.Instance;
            // Points SetupLib at the StandInDatabase server with no instance and sets SQL login
            // with its password. The old server and instance values are restored below.
            SetupLib.Server1 = StandInDatabase.Server;
            SetupLib.Instance = "";
            Control<RadioButton>("sqlLoginRadio").Checked = true;
            Control<TextBox>("userBox").Text = "sa";
            Control<TextBox>("passwordBox").Text = StandInDatabase.Password;
            try
            {
                Call(window, "StartBackup", database.Name);
                // The BackUp folder already exists as soon as StartBackup returns, before the
                // worker finishes.
                Assert.True(Directory.Exists(Path.Combine(data, "BackUp")));
                // Lets the backup worker report its completion on this thread.
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
            }
            finally
            {
                SetupLib.Server1 = server;
                SetupLib.Instance = instance;
                if (!existed && Directory.Exists(data))
                    Directory.Delete(data, true);
            }
        }
    }
}
