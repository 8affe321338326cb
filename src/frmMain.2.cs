/*
 * Backs up, restores, verifies and detaches SQL Server databases for the setup wizard, and reads
 * and writes its settings under HKEY_LOCAL_MACHINE. Setup jobs run one at a time from the
 * pendingJobs queue: finishing one job dequeues it, then backs up the next job's database and
 * starts that job's worker, whose work shows the job's configuration dialog. When completedSetups
 * reaches the number of configured databases, synchronization starts. The wizard's tab handler
 * saves settings to the registry on the last step, and closing the form without approval detaches
 * the database named by ExeBaseName.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using StringResources = Embedded;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Ionic.Zip;
using System.IO;
using Microsoft;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace DatabaseSynchronizer
{
    public partial class frmMain : Form
    {
        //**************************************Functions*************************************
        void StartBackup(string dbname)
        {
            // If GetInstallPath returns an empty string, the backup folder is derived from the
            // BackupDir row in CompanyConfig; otherwise that path is used as is.
            string BuPath = GetInstallPath();
            string CuDate = GetPersianDateStamp();
            if (BuPath == "")
            {
                SqlConnection Conn1 = CreateConnection(dbname);
                DataTable dt1 = DataTier.GetTableData("select ValueData from CompanyConfig where ValueName='BackupDir'", Conn1.ConnectionString);
                if (dt1.Rows.Count > 0)
                {
                    // Only the drive root of the configured BackupDir is kept, so a BackUp folder
                    // is created under a fixed subfolder of that drive.
                    string df1 = Directory.GetDirectoryRoot(dt1.Rows[0]["ValueData"].ToString());
                    if (!Directory.Exists(df1 + @"TeltevelData\BackUp"))
                    {
                        DirectoryInfo di1 = Directory.CreateDirectory(df1 + @"TeltevelData\BackUp");
                    }
                    if (Directory.Exists(df1 + @"TeltevelData"))
                        BuPath = df1 + @"TeltevelData\BackUp";
                }
            }
            // If no folder could be found or created, no backup is taken and nothing is reported.
            if (Directory.Exists(BuPath))
            {
                // The file name is the database name, the Persian date stamp and the current time
                // as HHmmss, e.g. 09:05:07 gives "<db>-<stamp>-090507.Bak".
                string BFile = dbname + "-" + CuDate + "-" +
                      DateTime.Now.Hour.ToString("00") + DateTime.Now.Minute.ToString("00") + DateTime.Now.Second.ToString("00") + ".Bak";
                // The name is bracket-quoted with any ']' doubled, so "a]b" becomes "[a]]b]";
                // single quotes in the path are doubled for the same reason inside the T-SQL
                // string literal.
                string SafeName = "[" + (dbname ?? "").Replace("]", "]]") + "]";
                // The backup command runs synchronously here; the background worker only starts
                // after it returns, with the full backup file path as its argument.
                DataTable dtbu = DataTier.GetTableData("Backup Database " + SafeName + " To Disk='" + (BuPath + "\\" + BFile).Replace("'", "''")
                    + StringResources.StringTable.GetString(632515), CreateConnection(dbname).ConnectionString);

                BackgroundWorker bg = new BackgroundWorker();
                bg.DoWork += new DoWorkEventHandler(BackupWorkerDoWork);

                bg.RunWorkerAsync(BuPath + "\\" + BFile);
            }
        }

        /// <summary>
        /// Each Persian calendar part is formatted with at least two digits, so month 3 and day 9
        /// become "03" and "09", appended after the year.
        /// </summary>
        static string GetPersianDateStamp()
        {
            DateTime now = DateTime.Now;
            PersianCalendar calendar = new PersianCalendar();
            return calendar.GetYear(now).ToString("00") + calendar.GetMonth(now).ToString("00") + calendar.GetDayOfMonth(now).ToString("00");
        }

        /// <summary>
        /// The head of pendingJobs is the job that just finished, so it is removed first; the next
        /// job is only peeked with First(), so it stays at the head until its own completion
        /// dequeues it.
        /// </summary>
        private void OnBackupCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ProgressTracker db = pendingJobs.Dequeue();

            // If there are remaining items in the queue, take 
            // the first one and perform that asynchronous processing
            if (pendingJobs.Count > 0)
            {
                ProgressTracker dbleft = pendingJobs.First();
                dbleft.StartMonitoring(sender, e);
                // The next job's database is backed up before its worker is started with the job
                // itself as the argument.
                StartBackup(dbleft.Owner.Database2);
                dbleft.Worker.RunWorkerAsync(dbleft);
            }
        }

        private void OnBackupDoWork(object sender, DoWorkEventArgs e)
        {
            RunSetupJob((ProgressTracker)e.Argument);
        }

        /// <summary>
        /// Runs on the worker thread: shows the job's dialog, reports completion, increments the
        /// shared counter and invokes the job's progress callback.
        /// </summary>
        private void RunSetupJob(ProgressTracker dbf)
        {
            //Show Congiguration Dailog
            DialogResult result;


            result = dbf.Owner.ShowDialog();
            dbf.OnWorkerCompleted(this, null);

            completedSetups++;
            dbf.ProgressCallback.Invoke(dbf);
            // Synchronization starts only when the count of finished setups equals the number of
            // configured database names, so it fires once, after the last job.
            if (completedSetups == SetupLib.DatabasesName.Count)//End Of Installation
                StartSynchronization();
        }

        /// <summary>
        /// Builds a query from string-table fragments around the location, name and connection
        /// string, and runs it on CurrentConnection.
        /// </summary>
        void VerifyConnection(string Location, string Name, string ConnectionString)
        {
            string BackUpQ = StringResources.StringTable.GetString(632622) + Location + StringResources.StringTable.GetString(632874) + Location
                + StringResources.StringTable.GetString(633038) + Location + StringResources.StringTable.GetString(633410) + Name
                + StringResources.StringTable.GetString(633447) + ConnectionString + StringResources.StringTable.GetString(633484) + Location
                + StringResources.StringTable.GetString(633577);
            SqlDataAdapter Adp = new SqlDataAdapter(BackUpQ, CurrentConnection);

            try
            {
                // The filled table is discarded; filling only executes the query, and any
                // exception means the database was not registered, which the alert reports with
                // the given name and connection string.
                Adp.Fill(new DataTable());
            }
            catch
            {
                Msg.Alert("بينگاه داده " + Name + " بدرستي ثبت نشده ، لطفاً " + ConnectionString + " را در تنظيمات جديد اجرا فرماييد");

            }
        }
        /// <summary>
        /// The database name is inserted twice between string-table fragments; any failure while
        /// running the query is swallowed, so callers never see an error.
        /// </summary>
        public void Detach(string DBName)
        {
            string AttachQ = StringResources.StringTable.GetString(633914) + DBName + StringResources.StringTable.GetString(633945) + DBName + StringResources.StringTable.GetString(634229);
            SqlDataAdapter Adp = new SqlDataAdapter(AttachQ, CurrentConnection);

            try
            {
                Adp.Fill(new DataTable());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs three string-table queries against ConnectionStr: a preparatory one, one that must
        /// return rows, and one that uses the backup path.
        /// </summary>
        public static Boolean CreateNewDb(string dbName, string bakPath, string dataFolder, String ConnectionStr, string DataLogicName)
        {
            string Query = StringResources.StringTable.GetString(634308) + dbName + StringResources.StringTable.GetString(837) + dbName
                + StringResources.StringTable.GetString(634520) + dbName + StringResources.StringTable.GetString(634680) + dbName
                + StringResources.StringTable.GetString(634755);
            DataTable dt = DataTier.GetTableData(Query, ConnectionStr);
            // Any existing data and log files named after the database are deleted from the data
            // folder, with trailing single quotes trimmed from the folder first, e.g. "D:\Data'"
            // and "Acc" give "D:\Data\Acc.mdf" and "D:\Data\Acc_log.ldf".
            if (File.Exists(dataFolder.TrimEnd('\'') + @"\" + dbName + ".mdf")) File.Delete(dataFolder.TrimEnd('\'') + @"\" + dbName + ".mdf");
            if (File.Exists(dataFolder.TrimEnd('\'') + @"\" + dbName + @"_log.ldf")) File.Delete(dataFolder.TrimEnd('\'') + @"\" + dbName + @"_log.ldf");
            Query = StringResources.StringTable.GetString(634804) + dbName + StringResources.StringTable.GetString(2814) + DataLogicName
                + StringResources.StringTable.GetString(2897) + dataFolder.TrimEnd('\'') + @"\" + dbName + StringResources.StringTable.GetString(2970)
                + DataLogicName + StringResources.StringTable.GetString(3100) + dataFolder.TrimEnd('\'') + @"\" + dbName
                + StringResources.StringTable.GetString(3171);
            dt = DataTier.GetTableData(Query, ConnectionStr);
            // An empty result from the second query ends the method with false before the backup
            // path is used.
            if (dt.Rows.Count == 0) return false;
            try
            {
                Query = StringResources.StringTable.GetString(1321) + dbName + StringResources.StringTable.GetString(1412) + dbName
                    + StringResources.StringTable.GetString(1674) + bakPath + StringResources.StringTable.GetString(634913) + DataLogicName
                    + StringResources.StringTable.GetString(635000) + dataFolder.TrimEnd('\'') + @"\" + dbName + StringResources.StringTable.GetString(635023)
                    + DataLogicName + StringResources.StringTable.GetString(635086) + dataFolder.TrimEnd('\'') + @"\" + dbName
                    + StringResources.StringTable.GetString(1874) + dbName + StringResources.StringTable.GetString(1947) + dbName
                    + StringResources.StringTable.GetString(2034);
                DataTable dtt = DataTier.GetTableData(Query, ConnectionStr);
            }
            catch (Exception ex)
            {
                // On failure the user is asked to retry later, a follow-up query naming the
                // database twice is run, and false is returned.
                DialogResult dr = Msg.Alert("در حال حاضر ديتابيس آماده تغيير ساختار مي باشد ، پس از چند دقيقه امتحان فرماييد");
                Query = StringResources.StringTable.GetString(2532) + dbName + StringResources.StringTable.GetString(2619) + dbName;
                DataTier.GetTableData(Query, ConnectionStr);
                return false;
            }
            return true;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Until closeApproved is set, the user must confirm; answering No cancels the close,
            // any other answer detaches the database named by ExeBaseName and lets the form close.
            if (!closeApproved)
            {
                DialogResult r = Msg.Ask("در صورت بستن برنامه ، نسخه های اتصال به پايگاه داده از برنامه حذف خواهند شد ، آيا ادامه ميدهيد؟");
                if (r == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else
                    Detach(ExeBaseName);
            }
        }
        private string ExeBaseName
        {
            get
            {
                FileInfo fi = new FileInfo(Application.StartupPath + @"\AfarinConnLoader.exe");
                // FileInfo.Name holds only the file name, from which the extension, dashes and
                // string-table fragments are stripped and "Restore" is prefixed to form the
                // database name.
                string output = "Restore" + fi.Name.Replace(".Bak", "").Replace("-", "").Replace(StringResources.StringTable.GetString(623408), "").Replace(StringResources.StringTable.GetString(10729), "")
                    .Replace("\\", "").Replace(StringResources.StringTable.GetString(629103), "").Trim();
                return output;
            }
        }
        private void OnExitClick(object sender, EventArgs e)
        {
            Close();
        }

        private void OnBackClick(object sender, EventArgs e)
        {
            wizardTabs.SelectedIndex--;
        }

        private void OnTabChanged(object sender, EventArgs e)
        {
            // Next is disabled on the last tab; Back is disabled on both the first and last tab,
            // so the final step cannot be left.
            btnNext.Enabled = wizardTabs.SelectedIndex != wizardTabs.TabCount - 1;
            btnBack.Enabled = (wizardTabs.SelectedIndex != 0) && (wizardTabs.SelectedIndex != wizardTabs.TabCount - 1);
            // Entering the second tab reloads both grids, marks configuration as done and re-runs
            // the select-all handler so selections match the refreshed rows.
            if (wizardTabs.SelectedIndex == 1)
            {
                RefreshResultGrid(includeAllCheck.Checked);
                RefreshInstallGrid();
                configDoneCheck.Checked = true;
                this.HandleSelectAllChanged(sender, e);

            }
            else if (wizardTabs.SelectedIndex == 2)
            {
                SaveSettingsToRegistry();
            }
        }



        /// <summary>
        /// Opens HKLM\Software for writing and creates the group and program subkeys when missing,
        /// reopening each after creation to get a writable key.
        /// </summary>
        private void SaveSettingsToRegistry()
        {
            try
            {
                RegistryKey TeltevelGp;
                TeltevelGp = (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software", true));
                RegistryKey SetGp = TeltevelGp.OpenSubKey(DatabaseSynchronizer.SetupLib.RegistryGroup, true);
                if (SetGp == null)
                {
                    RegistryKey SGp = TeltevelGp.CreateSubKey(SetupLib.RegistryGroup);
                    SetGp = TeltevelGp.OpenSubKey(SetupLib.RegistryGroup, true);
                }
                RegistryKey SoGp = SetGp.OpenSubKey(SetupLib.ProgramGroup, true);
                if (SoGp == null)
                {
                    RegistryKey SGp = SetGp.CreateSubKey(SetupLib.ProgramGroup);
                    SoGp = SetGp.OpenSubKey(SetupLib.ProgramGroup, true);
                }
                SoGp.SetValue("UserName", userBox.Text);
                SoGp.SetValue("Password", passwordBox.Text);
                SoGp.SetValue("Instance", SetupLib.Instance);
                SoGp.SetValue("ServerName", SetupLib.Server1);
                SoGp.SetValue("MainDatabaseName", SetupLib.DatabaseName);
                // ForceSetting is stored as the text of the integrated-authentication radio's
                // checked state.
                SoGp.SetValue("ForceSetting", useIntegratedRadio.Checked.ToString());

                RegistryKey TeltevelDB;
                // A further subkey named after the main database holds per-database values.
                TeltevelDB = SoGp.OpenSubKey(SetupLib.DatabaseName, true);
                if (TeltevelDB == null)
                {
                    SoGp.CreateSubKey(SetupLib.DatabaseName);
                    TeltevelDB = SoGp.OpenSubKey(SetupLib.DatabaseName, true);
                }
                TeltevelDB.SetValue("DbSyncLoaderAutoRun", savedPassword);
                TeltevelDB.SetValue("CurrentProgramName", Lib.CurrentProgramName);

                TeltevelDB.SetValue("DatabaseName", SetupLib.DatabaseName);
            }
            catch (Exception E)
            {
            }
        }
        string GetInstalledPath()
        {
            try
            {
                // On a 64-bit OS the WOW6432Node path is read; any missing key or value throws and
                // yields an empty string.
                if (Lib.isCurrentOs64Bit())
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram).GetValue("UserName").ToString();
                else
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram).GetValue("UserName").ToString();
            }
            catch (Exception E)
            {
                return "";
            }

        }
        /// <summary>
        /// A missing key or value throws and returns true, while a stored value that TryParse
        /// rejects leaves b false, so the two failures give opposite results.
        /// </summary>
        bool ReadBoolSetting()
        {
            try
            {
                bool b = true;
                if (Lib.isCurrentOs64Bit())
                    bool.TryParse(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram).GetValue("ForceSetting").ToString(), out b);
                else
                    bool.TryParse(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram).GetValue("ForceSetting").ToString(), out b);
                return b;
            }
            catch (Exception E)
            {
                return true;
            }
        }
        string ReadUpdatePath()
        {
            try
            {
                if (Lib.isCurrentOs64Bit())
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram).GetValue("Password").ToString();
                else
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram).GetValue("Password").ToString();
            }
            catch (Exception E)
            {
                return "";
            }
        }
        public bool IsAutoUpdoate
        {
            get
            {
                bool boolean = false;
                // If the key or value is absent, a string-table default is parsed instead; text
                // that does not parse gives false.
                Boolean.TryParse(((Lib.isCurrentOs64Bit() ? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram)?.GetValue("IsAutoUpdate") : Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram)?.GetValue("IsAutoUpdate")) ?? StringResources.StringTable.GetString(635608)).ToString(), out boolean);
                return boolean;
            }
            set
            {
                // The bool is passed to SetValue as an object, which stores its string form, so
                // the getter's TryParse can read it back.
                if (Lib.isCurrentOs64Bit())
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram, true).SetValue("IsAutoUpdate", value);
                else
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram, true).SetValue("IsAutoUpdate", value);

            }
        }
        string GetEmptyString()
        {
            try
            {
                return "";
            }
            catch (Exception E)
            {
                return "";
            }
        }
        /// <summary>
        /// Parses the Instance value strictly with bool.Parse; a missing key or value, or text that
        /// is not a bool, falls back to true.
        /// </summary>
        bool ReadFlagSetting()
        {
            try
            {
                if (Lib.isCurrentOs64Bit())
                    return bool.Parse(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram).GetValue("Instance").ToString());
                else
                    return bool.Parse(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram).GetValue("Instance").ToString());
            }
            catch (Exception E)
            {
                return true;
            }
        }
        /// <summary>
        /// Returns the stored MainDatabaseName, or an empty string if the key or value is missing.
        /// </summary>
        string ReadDatabaseSetting()
        {
            try
            {
                if (Lib.isCurrentOs64Bit())
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram).GetValue("MainDatabaseName").ToString();
                else
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram).GetValue("MainDatabaseName").ToString();
            }
            catch (Exception E)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the stored ServerName, or an empty string if the key or value is missing.
        /// </summary>
        string ReadServerSetting()
        {
            try
            {
                if (Lib.isCurrentOs64Bit())
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Teltevel\Setup" + Lib.CurrentProgram).GetValue("ServerName").ToString();
                else
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Teltevel\Setup" + Lib.CurrentProgram).GetValue("ServerName").ToString();
            }
            catch (Exception E)
            {
                return "";
            }
        }
    }
}
