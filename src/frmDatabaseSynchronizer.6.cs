/*
 * Runs a fixed sequence of SQL steps against one server to bring a database up to the current
 * schema, driven by a form. ConnectAndLoadDatabases connects, picks the source and target
 * databases, runs version-gated preparation, fills sourceTables and targetTables by table name,
 * then calls btnSynchronize. RunAllSteps ticks every row in several grids, runs the loaders in
 * order (some gated on CurrentVersion or Lib.CurrentProgram), raises progress2, and closes the
 * form. Most queries are StringTable entries joined with database names and sent through
 * DataTier.GetTableData on Connectionstr2. UI work from other threads is re-entered on the UI
 * thread through the closeHandler, refreshGridsHandler and SetfrmOpacity delegates.
 */
namespace DatabaseSynchronizer
{
    using Embedded;
    using Ionic.Zip;
    using Microsoft.VisualBasic;
    using Simego.SQLTools.Common;
    using Simego.SQLTools.MsSql;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Drawing;
    using System.Management;
    using System.Windows.Forms;

    public partial class frmDatabaseSynchronizer : Form
    {
        /// <summary>
        /// Puts sourceDatabase.Name into the query in four places, so ConnectAndLoadDatabases must
        /// have set sourceDatabase first; the returned table is kept only in a local.
        /// </summary>
        private void LoadDatabasePairData()
        {
            string qry = StringTable.GetString(18596) + sourceDatabase.Name + StringTable.GetString(18890) + sourceDatabase.Name + StringTable.GetString(19876) + sourceDatabase.Name + StringTable.GetString(20646);

            DataTable db = DataTier.GetTableData(qry, Connectionstr2);
        }


        /// <summary>
        /// Runs one fixed query that names no database; there is no try block here, so a failure
        /// rises into RunAllSteps.
        /// </summary>
        private void LoadCatalogData()
        {
            string qry = StringTable.GetString(20850);
            DataTable dtTotalDataBaseSize = DataTier.GetTableData(qry, Connectionstr2);
        }

        /// <summary>
        /// Every row gets the same colour, because the single query either succeeds or fails as a
        /// whole. Success paints every gridTableList row light green and sets its column 0 cell to
        /// false. Any exception paints every row red and leaves column 0 as it was.
        /// </summary>
        private void ColorRowsByResult()
        {
            string Connection;
            try
            {
                // Despite its name, Connection holds SQL text, not a connection string: a prefix
                // entry followed by a body that names the source database four times.
                Connection = StringTable.GetString(21890);
                Connection = Connection + StringTable.GetString(5761) + sourceDatabase.Name + StringTable.GetString(22028) + sourceDatabase.Name + StringTable.GetString(22322) + sourceDatabase.Name + StringTable.GetString(22387) + sourceDatabase.Name + StringTable.GetString(22426);
                // The result is not kept; only whether the call throws decides the colouring
                // below.
                DataTier.GetTableData(Connection, Connectionstr2);

                for (int i = 0; i < gridTableList.Rows.Count; i++)
                {
                    gridTableList.Rows[i].DefaultCellStyle.BackColor = Color.LightGreen;
                    gridTableList[0, i].Value = false;
                }
            }
            catch (System.Exception ex)
            {
                for (int i = 0; i < gridTableList.Rows.Count; i++)
                {
                    gridTableList.Rows[i].DefaultCellStyle.BackColor = Color.Red;
                }
            }
        }
        /// <summary>
        /// Uses DatabaseName rather than sourceDatabase.Name, and swallows any exception so
        /// RunAllSteps goes on to the next step.
        /// </summary>
        private void LoadDatabaseInfo()
        {
            try
            {
                string Connection = StringTable.GetString(22523) + DatabaseName + StringTable.GetString(23131);
                DataTable dt = DataTier.GetTableData(Connection, Connectionstr2);
            }
            catch (System.Exception e)
            {
            }
        }
        /// <summary>
        /// Inserts DatabaseName three times; failures are swallowed, as in LoadDatabaseInfo.
        /// </summary>
        private void LoadDatabaseSettings()
        {
            try
            {
                string Connection = StringTable.GetString(23449) + DatabaseName + StringTable.GetString(23965) + DatabaseName + StringTable.GetString(24555) + DatabaseName + StringTable.GetString(25107);
                DataTable dt = DataTier.GetTableData(Connection, Connectionstr2);
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Does nothing once Finished is set. The source and target servers share one connection,
        /// so DatabaseName and Database2 are read from the same server.
        /// </summary>
        private void ConnectAndLoadDatabases(object sender, EventArgs e)
        {
            if (Finished == true)
                return;

            // RunAllSteps later calls refreshGridsHandler.Invoke, so this method must run before
            // RunAllSteps. ClearGrids also uses the delegate to re-enter itself on the UI thread.
            refreshGridsHandler = new CompleteAction(ClearGrids);

            MsSqlServerConnection MsSrvConn = new MsSqlServerConnection();
            MsSrvConn.ServerName = serverName;

            // The server object is built on MsSrvConn before TestConnection is called, and
            // targetServer below reuses the same object.
            sourceServer = new MsSqlServer(MsSrvConn);
            MsSrvConn.TestConnection();
            targetServer = sourceServer;

            // Both databases are looked up by name on that one server and cast to MsSqlDatabase:
            // DatabaseName is the source and Database2 the target.
            sourceDatabase = (MsSqlDatabase)sourceServer.Databases[DatabaseName];
            targetDatabase = (MsSqlDatabase)targetServer.Databases[Database2];

            string qry = "";

            // The AccountingGoldEN and AccountingEN builds get one table entry as the opening
            // query; every other program gets the other.
            if (Lib.CurrentProgram == Lib.Programs.AccountingGoldEN || Lib.CurrentProgram == Lib.Programs.AccountingEN)
                qry = StringTable.GetString(25866);
            else
                qry = StringTable.GetString(25771);
            // This call has no internal handler, so the empty catch is what lets startup continue
            // if the opening query fails.
            try
            {
                DataTier.GetTableDataWithoutTryCatch(qry, Connectionstr2);
            }
            catch { }

            // CurrentVersion is compared as a string, so ordering is textual: for example "10.0"
            // sorts before "9.0".
            if (CurrentVersion.CompareTo(StringTable.GetString(25961)) < 0)
                PrepareVersionStep();

            // Reads targetDatabase.Files, so it must follow the targetDatabase assignment above.
            CheckDataFiles();

            if (CurrentVersion.CompareTo(StringTable.GetString(25976)) < 0)
                LoadSourceTable();

            LoadLookupTable();

            // The maps are filled only after the preparation steps above have run, keyed by table
            // name.
            foreach (MsSqlTable t in sourceDatabase.UserTables)
                sourceTables.Add(t.Name, t);

            foreach (MsSqlTable t in targetDatabase.UserTables)
                targetTables.Add(t.Name, t);

            btnSynchronize();
        }

        /// <summary>
        /// On a worker thread, calls itself again on the UI thread through closeHandler; Invoke
        /// waits until that call has finished. On the UI thread, Finished is set before Close, so
        /// OnClosing passes to the base handler and later calls to ConnectAndLoadDatabases return
        /// at once.
        /// </summary>
        private void CloseWhenFinished()
        {
            if (InvokeRequired)
                this.Invoke(closeHandler);
            else
            {
                Finished = true;

                Close();
            }

        }

        /// <summary>
        /// b reaches the caller through ref and is set once the difference rows are ticked. The
        /// rest runs top to bottom with no early exit, so each step sees the database as the steps
        /// before it left it.
        /// </summary>
        private void RunAllSteps(ref bool b)
        {
            // Ticks column 0 of every difference row, so the later steps treat all of them as
            // selected.
            for (int i = 0; i < gridDifferences.RowCount; i++)
            {
                gridDifferences[0, i].Value = true;
            }

            b = true;
            // The legacy table and combined-data steps run only when CurrentVersion sorts
            // textually below the table entry.
            if (CurrentVersion.CompareTo(StringTable.GetString(6123)) < 0)
            {
                LoadLegacyTables();

                LoadCombinedData();
            }

            LoadAccountingTable();
            LoadOptionalData();
            LoadGoldTable();
            LoadAccountingEntryTable();
            LoadIndexTable();

            while (columnsWorker.IsBusy) ;

            for (int i = 0; i < foreignKeysGrid.RowCount; i++)
            {
                foreignKeysGrid[0, i].Value = true;
            }

            // EndEdit commits the ticked cells before ApplySelectedChanges reads them; its return
            // value is not used.
            bool check4 = foreignKeysGrid.EndEdit();

            ApplySelectedChanges();

            LoadSettingsTable();
            RetryFailedTables();
            while (columnWorker.IsBusy) ;

            for (int i = 0; i < columnGrid.RowCount; i++)
            {
                columnGrid[0, i].Value = true;
            }
            bool check5 = columnGrid.EndEdit();

            ExecuteSelectedRows();

            for (int i = 0; i < indexGrid.RowCount; i++)
            {
                indexGrid[0, i].Value = true;
            }
            bool check2a = indexGrid.EndEdit();
            CopyColumnData();


            // progress2 is raised in steps of 2 (once by 1) between phases.
            progress2 += 2;
            GenerateSyncScript();
            progress2 += 2;

            // Uses the delegate set in ConnectAndLoadDatabases, which runs ClearGrids on the UI
            // thread.
            refreshGridsHandler.Invoke();

            // The click handler is called directly, with null for both the sender and the event
            // arguments.
            SynchronizeDatabases(null, null);


            LoadCatalogData();
            LoadDatabaseStatus();
            // The result of this query is not kept, and a failure is ignored.
            try
            {
                string qry = StringTable.GetString(25991) + DatabaseName + StringTable.GetString(26569) + DatabaseName + StringTable.GetString(27965);
                DataTable MyAccountingInformation_IntendedNumber = DataTier.GetTableData(qry, Connectionstr2);
            }
            catch { }

            ProbeDatabase();

            progress2 += 2;
            for (int i = 0; i < diffGrid.RowCount; i++)
            {
                diffGrid[0, i].Value = true;
            }
            diffGrid.EndEdit();

            progress2 += 2;
            LoadLegacyObjects();

            LoadDatabaseObjects();
            ExecuteDatabaseSetup();
            RunDatabaseCommand();

            progress2 += 2;
            ColorRowsByResult();

            progress2 += 2;
            LoadDatabaseInfo();

            progress2 += 2;
            LoadDatabaseSettings();

            progress2 += 2;
            ProcessTableRows();

            LoadReportTable();

            LoadDatabaseTable();

            LoadAccountingTables();

            LoadProTable();

            // The journal and vendor loaders run only for the AccountingPro build.
            if (Lib.CurrentProgram == Lib.Programs.AccountingPro)
                LoadJournalTables();

            if (Lib.CurrentProgram == Lib.Programs.AccountingPro)
                LoadVendorTable();

            // Accounting and AccountingEN set the EN query first, then load the detail table.
            if (Lib.CurrentProgram == Lib.Programs.Accounting || Lib.CurrentProgram == Lib.Programs.AccountingEN)
            {
                SetAccountingEnQuery();

                LoadAccountingDetailTable();
            }

            // User information loads only for Accounting and AccountingGold.
            if (Lib.CurrentProgram == Lib.Programs.Accounting || Lib.CurrentProgram == Lib.Programs.AccountingGold)
            {
                LoadUserInfo();
            }

            LoadVersionSpecificData();

            LoadAccountingProTables();


            if (Lib.CurrentProgram == Lib.Programs.AccountingPro)
                LoadLedgerTables();
            RunDatabaseScript();

            LoadAccountingProReport();

            progress2++;

            // The stub runs only when CurrentVersion sorts strictly between the two table entries;
            // a version equal to either bound skips it.
            if (CurrentVersion.CompareTo(StringTable.GetString(28171)) == 1
                && CurrentVersion.CompareTo(StringTable.GetString(28186)) == -1)
                PlaceholderStubA();

            // A failure to write the version row is ignored, so the steps below still run.
            try
            {
                UpdateDatabaseVersion();
            }
            catch { }

            LoadServerInfo();
            LoadBalanceTable();
            LoadGoldTables();
            LoadTransactionTable();
            RunTransactionScript();

            progress2 += 2;
            // closeHandler is created just before use; CloseWhenFinished moves the close onto the
            // UI thread when needed.
            closeHandler = new CloseCallback(CloseWhenFinished);
            closeHandler.Invoke();
        }

        private void LoadUserInfo()
        {
            // Inserts sourceDatabase.Name once between two table entries.
            string Connection = StringTable.GetString(28201) + sourceDatabase.Name + StringTable.GetString(28645);
            DataTable dt = DataTier.GetTableData(Connection, Connectionstr2);
        }

        private void UpdateDatabaseVersion()
        {
            // SetupLib.DBVersion and SetupLib.DBUpdateDate each appear twice. When
            // SchemaChecksPassed is false, the second occurrence of each is replaced by the same
            // fixed table entry.
            string qry = StringTable.GetString(28939) + SetupLib.DBVersion + StringTable.GetString(29639)
                + (SchemaChecksPassed ? SetupLib.DBVersion : StringTable.GetString(29885))
                + StringTable.GetString(29900) + SetupLib.DBUpdateDate + StringTable.GetString(29639)
                + (SchemaChecksPassed ? SetupLib.DBUpdateDate : StringTable.GetString(29885))
                + StringTable.GetString(30514);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);
        }

        private void LoadDatabaseStatus()
        {
            // Names the source database once; it is not wrapped in try, so a failure rises into
            // RunAllSteps.
            string qry = StringTable.GetString(30816) + sourceDatabase.Name + StringTable.GetString(31542);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);
        }

        private void LoadVersionSpecificData()
        {
            // The first query runs when CurrentVersion starts with a given prefix or sorts at or
            // below a bound. The second runs at or below another bound, so a version can trigger
            // both, one, or neither.
            if (CurrentVersion.StartsWith(StringTable.GetString(32788)) || CurrentVersion.CompareTo(StringTable.GetString(32795)) <= 0)
            {
                string qry = StringTable.GetString(32820);
                DataTable dt = DataTier.GetTableData(qry, Connectionstr2);
            }

            if (CurrentVersion.CompareTo(StringTable.GetString(33204)) <= 0)
            {
                string qry2 = StringTable.GetString(33233);
                DataTable dt2 = DataTier.GetTableData(qry2, Connectionstr2);
            }
        }

        private void LoadSchemaInfo()
        {
            // Two fixed queries run in order; only the second result is held in a local.
            string qry = StringTable.GetString(33911);
            DataTier.GetTableData(qry, Connectionstr2);

            qry = StringTable.GetString(37371);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);

        }

        private void LoadConditionalData()
        {
            string qry = StringTable.GetString(38981);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);

            // The second query runs only when the first returned at least one row and that row's
            // first cell, as text, equals the table entry. An empty result skips it.
            if (dt.Rows.Count > 0 && dt.Rows[0][0].ToString() == StringTable.GetString(3815))
            {
                qry = StringTable.GetString(41829);
                DataTable dt2 = DataTier.GetTableData(qry, Connectionstr2);
            }
        }

        private void LoadDatabaseObjects()
        {
            // Names the source database once, with no try block.
            string qry = StringTable.GetString(42025) + sourceDatabase.Name + StringTable.GetString(42513);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);
        }

        private void LoadLegacyObjects()
        {
            // Returns at once when CurrentVersion sorts at or above the bound, so only older
            // versions run this query.
            if (CurrentVersion.CompareTo(StringTable.GetString(42761)) >= 0)
                return;

            string qry = StringTable.GetString(42776) + sourceDatabase.Name + StringTable.GetString(43534) + sourceDatabase.Name + StringTable.GetString(44488);
            DataTier.GetTableData(qry, Connectionstr2);
        }

        private void LoadServerInfo()
        {
            // The first query names no database; the second inserts DatabaseName.
            string qry = StringTable.GetString(44790);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);

            qry = StringTable.GetString(44922) + DatabaseName + StringTable.GetString(45412);
            DataTable dt2 = DataTier.GetTableData(qry, Connectionstr2);
        }


        /// <summary>
        /// While the run is unfinished, closing zeroes the opacity and skips the base handler; the
        /// close itself is not cancelled.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Finished decides the path: CloseWhenFinished sets it before calling Close.
            if (Finished == false)
            {
                Opacity = 0;
            }
            else
                base.OnClosing(e);
        }
        /// <summary>
        /// The value passes through an object array into the SetfrmOpacity delegate, and frm.Invoke
        /// waits until the UI thread has applied it.
        /// </summary>
        private void SetFormOpacity(frmDatabaseSynchronizer frm, int val)
        {
            if (frm.InvokeRequired)
            {
                // It's on a different thread, so use Invoke.
                object[] arg = { frm, val };
                object ret = frm.Invoke(SetfrmOpacity, arg);
            }
            else
            {
                // It's on the same thread, no need for Invoke 
                frm.Opacity = val;
            }
        }


        /// <summary>
        /// Empties procedureGrid and leftRowsGrid; when called from a worker, it re-enters itself
        /// on the UI thread through refreshGridsHandler.
        /// </summary>
        private void ClearGrids()
        {
            if (this.InvokeRequired)
                this.Invoke(refreshGridsHandler);
            else
            {
                procedureGrid.Rows.Clear();
                leftRowsGrid.Rows.Clear();
            }
        }

        /// <summary>
        /// Each worker counts itself done, and the one that brings completedWorkerCount level with
        /// activeSyncCount closes the form; the count is taken atomically, so workers finishing
        /// together close it once.
        /// </summary>
        private void CalculateMatterFlowWork(object sender, DoWorkEventArgs e)
        {
            // e.Argument must read as an integer. If int.Parse throws, this worker never
            // increments completedWorkerCount.
            string arg = e.Argument.ToString();
            DataTier.CalcMatterFlow(int.Parse(arg), Connectionstr2);
            int completed = System.Threading.Interlocked.Increment(ref completedWorkerCount);

            // activeSyncCount is read after the increment, so the worker whose count matches it is
            // the one that triggers the close.
            if (activeSyncCount == completed)
            {
                closeHandler = new CloseCallback(CloseWhenFinished);
                closeHandler.Invoke();
            }
        }

        private void CheckDataFiles()
        {
            string qry;
            // When the first file's trimmed logical name already equals Lib.DataLogicName plus the
            // suffix entry, nothing is run.
            if (targetDatabase.Files[0].Name.Trim() == Lib.DataLogicName + StringTable.GetString(2115))
            {
                return;
            }

            // Renames in Database2 both Files[0] and Files[1], each based on Lib.DataLogicName,
            // with the two names joined into a single statement.
            qry = StringTable.GetString(2126) + Database2 + StringTable.GetString(2195) + targetDatabase.Files[0].Name + StringTable.GetString(2294) + Lib.DataLogicName + StringTable.GetString(2323) +
                Database2 + StringTable.GetString(2195) + targetDatabase.Files[1].Name + StringTable.GetString(2294) + Lib.DataLogicName + StringTable.GetString(2420);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);

        }

        private void ProcessTableRows()
        {
            DataTable dt;
            try
            {
                // Lists items for DatabaseName. Each row then drives one query built from the
                // value in a named column, and a summary query follows.
                dt = DataTier.GetTableData(StringTable.GetString(45712) + DatabaseName + StringTable.GetString(45870), Connectionstr2);

                foreach (DataRow dr in dt.Rows)
                {
                    string qry = StringTable.GetString(46096) + DatabaseName + StringTable.GetString(56852) + dr[StringTable.GetString(56967)];

                    DataTable dt2 = DataTier.GetTableData(qry, Connectionstr2);
                }
                string qry2 = StringTable.GetString(56980) + DatabaseName + StringTable.GetString(74292);

                DataTable dt3 = DataTier.GetTableData(qry2, Connectionstr2);
            }
            catch (System.Exception ex2)
            {

            }

            string qry3 = StringTable.GetString(76820);
            DataTable dt4 = DataTier.GetTableData(qry3, Connectionstr2);
        }

        private void LoadLegacyTables()
        {
            // Called only from RunAllSteps, inside the branch for older versions.
            string qry = StringTable.GetString(77620) + DatabaseName + StringTable.GetString(78406);
            DataTable dt = DataTier.GetTableData(qry, Connectionstr2);
        }

        private void LoadOptionalData()
        {
            // Any exception from this fixed query is swallowed.
            try
            {
                string qry = StringTable.GetString(78630);
                DataTable dt = DataTier.GetTableData(qry, Connectionstr2);
            }
            catch (System.Exception e)
            {
            }
        }

        /// <summary>
        /// Runs VerifyDatabaseObjects before LoadSchemaListing, and is reached only through the
        /// older-version branch of RunAllSteps.
        /// </summary>
        private void LoadCombinedData()
        {
            VerifyDatabaseObjects();
            LoadSchemaListing();
        }
    }
}
