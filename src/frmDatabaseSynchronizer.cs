/*
 * Windows Forms window that compares and synchronizes two databases on one SQL Server, with a
 * single set of credentials for both. Source and target connection strings are built on demand
 * from the stored server, credentials and the two MsSqlDatabase objects, so those objects must be
 * set before any query runs. Worker threads report into grids, labels and progress bars through
 * helpers that re-enter themselves on the UI thread with Invoke. btnSynchronize clears every
 * result grid and then calls a fixed chain of load, compare and sync steps. Within that chain,
 * ValidateTableColumns picks a load path from one target table's columns and calls a conditional
 * version-table update.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Data.SqlClient;
using System.ServiceProcess.Design;
using System.Linq;
using Simego.SQLTools.Common;
using Simego.SQLTools.MsSql;
using static DatabaseSynchronizer.Lib;
using Ionic.Zip;


namespace DatabaseSynchronizer
{
    public partial class frmDatabaseSynchronizer : System.Windows.Forms.Form
    {
        #region Variables
        /// <summary>
        /// Untyped list that btnSynchronize fills with every MsSqlTable from targetTables; entries
        /// come back as object and need a cast when read.
        /// </summary>
        private System.Collections.ArrayList selectedTables = new System.Collections.ArrayList();
        private MsSqlServer sourceServer;
        private MsSqlServer targetServer;
        private MsSqlDatabase sourceDatabase;
        private MsSqlDatabase targetDatabase;
        /// <summary>
        /// Source and target tables keyed by name; btnSynchronize reads only the values of the
        /// target map.
        /// </summary>
        private Dictionary<string, MsSqlTable> sourceTables = new Dictionary<string, MsSqlTable>();
        private Dictionary<string, MsSqlTable> targetTables = new Dictionary<string, MsSqlTable>();
        private string serverName;
        public string DatabaseName;
        public string Database2;
        public bool Flag1 = false;
        public bool Flag2 = false;
        private bool useIntegrity;
        private string userId;
        private string password;
        private DataTable sourceData;
        private DataTable targetData;
        private CloseCallback closeHandler;
        /// <summary>
        /// Delegate type for setting a form's opacity; SetfrmOpacity holds the instance bound in
        /// the parameterized constructor.
        /// </summary>
        public delegate void Opacitydelgate(frmDatabaseSynchronizer form, int opacity);
        public Opacitydelgate SetfrmOpacity;
        private CompleteAction refreshGridsHandler;
        delegate void AddGridRowHandler(DataGridView grid, string name, string status);
        delegate void LabelTextHandler(System.Windows.Forms.Label label, string text);
        /// <summary>
        /// Fixed starting offset of ProgressValue, so the reported total is 10 even before progress
        /// or progress2 change.
        /// </summary>
        private int progressBase = 10;
        private float progress = 0f;

        private int progress2 = 0;
        private string CurrentVersion = "";
        public bool Finished = false;
        /// <summary>
        /// Static, so these two counters are shared by every instance of this form rather than kept
        /// per window.
        /// </summary>
        private static int activeSyncCount;
        private static int completedWorkerCount;
        private bool SchemaChecksPassed = true;
        #endregion

        #region Controls
        private System.Windows.Forms.SplitContainer mainSplitter;
        private System.Windows.Forms.TabControl mainTabs;
        private System.Windows.Forms.TabPage tabTables;
        private System.Windows.Forms.TabPage tabViews;
        private System.Windows.Forms.SplitContainer tablesSplitter;
        private System.Windows.Forms.DataGridView leftRowsGrid;
        private System.Windows.Forms.TabPage tabColumns;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.SplitContainer columnsSplitter;
        private System.Windows.Forms.DataGridView columnsGrid;
        private System.ComponentModel.BackgroundWorker tablesWorker;
        private System.ComponentModel.BackgroundWorker columnsWorker;
        private System.Windows.Forms.DataGridViewTextBoxColumn tableNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn tableStatusColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnStatusColumn;
        private System.ComponentModel.BackgroundWorker columnWorker;
        private System.Windows.Forms.TabPage tabIndexes;
        private System.Windows.Forms.SplitContainer indexesSplitter;
        private System.Windows.Forms.DataGridView indexesGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn indexNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn indexStatusColumn;
        private System.Windows.Forms.ContextMenuStrip gridContextMenu;
        private System.Windows.Forms.ToolStripMenuItem selectAllItem;
        private System.Windows.Forms.ToolStripSeparator menuSeparator;
        private System.Windows.Forms.ToolStripMenuItem deselectAllItem;
        private System.Windows.Forms.ToolStripMenuItem exportItem;
        private System.Windows.Forms.ContextMenuStrip rowContextMenu;
        private System.Windows.Forms.ToolStripMenuItem rowSelectAllItem;
        private System.Windows.Forms.ToolStripSeparator rowSeparator;
        private System.Windows.Forms.ToolStripMenuItem rowDeselectItem;
        private System.Windows.Forms.ToolStripMenuItem rowExportItem;
        private System.Windows.Forms.TabPage tabForeignKeys;
        private System.Windows.Forms.SplitContainer foreignKeysSplitter;
        private System.Windows.Forms.DataGridView foreignKeysGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn foreignKeySelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn foreignKeyNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn foreignKeyTableColumn;
        private System.Windows.Forms.DataGridView foreignKeyDetailGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn foreignKeyDetailNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn foreignKeyDetailTypeColumn;
        private System.Data.SqlClient.SqlCommand selectTablesCommand;
        private System.Data.SqlClient.SqlCommand selectColumnsCommand;
        private System.Data.SqlClient.SqlCommand selectIndexesCommand;
        private System.Data.SqlClient.SqlCommand selectForeignKeysCommand;
        private System.Data.SqlClient.SqlDataAdapter dataAdapter;
        private System.Windows.Forms.Label currentItemLabel;
        private System.Windows.Forms.ProgressBar overallProgressBar;
        private System.Windows.Forms.DataGridView gridSourceTables;
        private System.Windows.Forms.DataGridViewCheckBoxColumn viewSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn viewNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn viewStatusColumn;
        private System.Windows.Forms.DataGridView procedureGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn procedureSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn procedureNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn procedureStatusColumn;
        private System.Windows.Forms.DataGridView columnGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn triggerSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn triggerNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn triggerStatusColumn;
        private System.Windows.Forms.Panel buttonPanel;
        private System.Windows.Forms.Button synchronizeButton;
        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.Label sourceLabel;
        private System.Windows.Forms.Label targetLabel;
        private System.Windows.Forms.Label differencesLabel;
        private System.Windows.Forms.Label summaryLabel;
        private System.Windows.Forms.ProgressBar syncProgressBar;
        private System.Windows.Forms.Label elapsedLabel;
        private System.Windows.Forms.SplitContainer gridSplitter;
        private System.Windows.Forms.DataGridView tableDiffGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn tableDiffSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn tableDiffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn tableDiffStatusColumn;
        private System.Windows.Forms.DataGridView columnDiffGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnDiffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn columnDiffStatusColumn;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.ProgressBar rowsProgressBar;
        private System.Windows.Forms.Label rowsLabel;
        private System.Windows.Forms.SplitContainer dataSplitter;
        private System.Windows.Forms.DataGridView dataGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn dataSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataStatusColumn;
        private System.Windows.Forms.DataGridView dataDiffGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataDiffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataDiffStatusColumn;
        private System.Windows.Forms.TabPage tabData;
        private System.Windows.Forms.SplitContainer dataTabSplitter;
        private System.Windows.Forms.DataGridView indexGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn storedProcsSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn storedProcsNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn storedProcsStatusColumn;
        private System.Windows.Forms.DataGridView triggersDiffGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn triggersDiffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn triggersDiffStatusColumn;
        private System.Windows.Forms.Panel diffPanel;
        private System.Windows.Forms.DataGridView diffGrid;
        private System.Windows.Forms.DataGridViewCheckBoxColumn diffSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn diffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn diffStatusColumn;
        private System.Windows.Forms.TabPage tabScripts;
        private System.Windows.Forms.SplitContainer scriptsSplitter;
        private System.Windows.Forms.Panel scriptsPanel;
        private System.Windows.Forms.DataGridView gridTableList;
        private System.Windows.Forms.DataGridViewCheckBoxColumn scriptsSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn scriptsNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn scriptsStatusColumn;
        private System.Windows.Forms.DataGridView scriptsDiffGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn scriptsDiffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn scriptsDiffStatusColumn;
        private System.Windows.Forms.TabPage tabIndexesDiff;
        private System.Windows.Forms.SplitContainer indexesDiffSplitter;
        private System.Windows.Forms.DataGridView gridDifferences;
        private System.Windows.Forms.DataGridViewCheckBoxColumn indexesDiffSelectColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn indexesDiffNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn indexesDiffStatusColumn;
        private System.Windows.Forms.DataGridView indexesDiffDetailGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn indexesDiffDetailNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn indexesDiffDetailStatusColumn;
        private System.Windows.Forms.Panel indexesPanel;
        private System.ComponentModel.BackgroundWorker indexesWorker;
        private System.Windows.Forms.Button refreshButton;
        private System.Windows.Forms.Label resultLabel;
        private System.Windows.Forms.ProgressBar objectProgressBar;
        private System.Windows.Forms.Panel resultPanel;
        private System.Windows.Forms.DataGridView resultGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn resultNameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn resultStatusColumn;
        private System.Windows.Forms.ComboBox targetCombo;
        private System.Windows.Forms.Label sourceNameLabel;
        private System.Windows.Forms.Label targetNameLabel;
        private System.Windows.Forms.Label serverLabel;
        private System.Windows.Forms.Label databaseLabel;
        #endregion
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Only builds the controls; server name, credentials, database names and version stay at
        /// their default values.
        /// </summary>
        public frmDatabaseSynchronizer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stores one server name and one credential set, and both connection strings reuse them.
        /// The names in dbName1 and dbName2 go to public fields, but the connection strings take
        /// their database from sourceDatabase and targetDatabase instead. OldVer is kept in
        /// CurrentVersion, and SetfrmOpacity is bound to SetFormOpacity.
        /// </summary>
        public frmDatabaseSynchronizer(string server, string dbName1, string dbName2, string OldVer,
    bool integrity, string uid, string pwd)
        {
            InitializeComponent();
            this.serverName = server;
            this.DatabaseName = dbName1;
            this.Database2 = dbName2;
            this.Database2 = dbName2;
            this.useIntegrity = integrity;
            this.userId = uid;
            this.password = pwd;
            this.CurrentVersion = OldVer;

            SetfrmOpacity = new Opacitydelgate(SetFormOpacity);
        }

        ///<summary>
        ///Returns the Connection Srtring 
        ///</summary>
        public string Connectionstr1
        {
            // Builds a new string on every read. sourceDatabase must already be assigned, since
            // its Name is dereferenced. Only the Database value differs from Connectionstr2.
            get
            {
                ConnectionString objcon = new ConnectionString();
                objcon.Integrity = useIntegrity;
                objcon.UID = userId;
                objcon.PWD = password;
                objcon.DataSource = serverName;
                objcon.TimeOut = 100;
                objcon.Database = sourceDatabase.Name;
                return objcon.ConnectionStr;
            }
        }
        ///<summary>
        ///Returns the Connection Srtring 
        ///</summary>
        public string Connectionstr2
        {
            // Used for every target-side query, including both queries in UpdateVersionTable;
            // targetDatabase must be assigned first.
            get
            {
                ConnectionString objcon = new ConnectionString();
                objcon.Integrity = useIntegrity;
                objcon.UID = userId;
                objcon.PWD = password;
                objcon.DataSource = serverName;
                objcon.TimeOut = 100;
                objcon.Database = targetDatabase.Name;
                return objcon.ConnectionStr;
            }
        }
        ///<summary>
        ///Returns the the total work done
        ///</summary>
        public int ProgressValue
        {
            get
            {
                // The int cast truncates toward zero. With progress 12.7 and progress2 5, the sum
                // is 10 + 12.7 + 5 = 27.7 and the result is 27.
                return (int)(progressBase + progress + progress2);
            }
        }


        #region Display Results in Datagridview
        /// <summary> 
        /// Fills the Datagridview with different values
        /// </summary>
        void AddGridRow(DataGridView dvwfull, string menu_descrip, string pmp)
        {
            // When called from a worker thread, the method re-enters itself on the UI thread
            // through Invoke. The worker waits until the row is added, and on the UI thread the
            // else branch runs.
            if (dvwfull.InvokeRequired)
            {
                AddGridRowHandler Deledsp = new AddGridRowHandler(AddGridRow);
                this.Invoke(Deledsp, new object[] { dvwfull, menu_descrip, pmp });
            }
            else
            {
                // Grids are matched by Name. The listed grids start with a checkbox column, so
                // they get an unticked box plus name and status. Every other grid gets only name
                // and status. The cells passed must match the grid's column count.
                if ((dvwfull.Name == columnGrid.Name) || (dvwfull.Name == foreignKeysGrid.Name)
                   || (dvwfull.Name == procedureGrid.Name) || (dvwfull.Name == gridSourceTables.Name)
                   || (dvwfull.Name == indexGrid.Name) || (dvwfull.Name == diffGrid.Name)
                   || (dvwfull.Name == gridTableList.Name) || (dvwfull.Name == gridDifferences.Name))
                {
                    dvwfull.Rows.Add(false, menu_descrip, pmp);
                }
                else
                    dvwfull.Rows.Add(menu_descrip, pmp);
            }
        }

        #endregion

        #region Display Label
        /// <summary>
        /// Sets the text of a label
        /// </summary>
        void SetLabelText(System.Windows.Forms.Label dspnas, string menu_descrip)
        {
            // Same marshalling as AddGridRow: off the UI thread the call is repeated through
            // Invoke, and the caller waits until the text is set.
            if (dspnas.InvokeRequired)
            {
                LabelTextHandler Deledsp = new LabelTextHandler(SetLabelText);
                this.Invoke(Deledsp, new object[] { dspnas, menu_descrip });
            }
            else
                dspnas.Text = menu_descrip;
        }

        #endregion

        #region Display Progrees bar
        /// <summary>
        /// Displays the progressbar
        /// </summary>
        void SetProgressValue(System.Windows.Forms.ProgressBar ErrType, int i)
        {
            // Marshals the same way as SetLabelText. Setting Value throws
            // ArgumentOutOfRangeException when i lies outside the bar's Minimum to Maximum range.
            if (ErrType.InvokeRequired)
            {
                ProgressUpdater pmp = new ProgressUpdater(SetProgressValue);
                this.Invoke(pmp, new object[] { ErrType, i });
            }
            else ErrType.Value = i;
        }

        #endregion

        #region Synchronize

        /// <summary>
        /// Clears all the grids and synchrnize all the databases
        /// </summary>
        public void btnSynchronize()
        {
            ///<summary>
            ///Clears all the Grids
            ///</summary>

            procedureGrid.Rows.Clear();
            // These controls are touched directly, not through the Invoke helpers, so this method
            // has to run on the thread that created the form.
            leftRowsGrid.Rows.Clear();
            gridSourceTables.Rows.Clear();
            resultGrid.Rows.Clear();
            columnGrid.Rows.Clear();
            columnsGrid.Rows.Clear();
            diffGrid.Rows.Clear();
            indexesGrid.Rows.Clear();
            foreignKeysGrid.Rows.Clear();
            foreignKeyDetailGrid.Rows.Clear();
            gridTableList.Rows.Clear();
            indexGrid.Rows.Clear();
            gridDifferences.Rows.Clear();

            // Both labels are blanked by one chained assignment, and the object bar is reset
            // before any step can report.
            statusLabel.Text = resultLabel.Text = "";
            objectProgressBar.Value = 0;
            // Steps run synchronously in this order, each one finishing before the next starts.
            // The event-style handlers are called with a null sender and null arguments, so they
            // must not depend on either.
            WarmUpTargetData();
            AlterColumnsToNewType();
            RunSynchronization(null, null);
            GenerateSyncScripts();
            ProcessDependencies();
            ValidateTableColumns();

            #region Collect the target tables
            // Every target table is appended to selectedTables just before SynchronizeDatabases
            // runs; entries already in the list are kept.
            foreach (MsSqlTable q in targetTables.Values)
            {
                selectedTables.Add(q);
            }

            #endregion

            SynchronizeDatabases(null, null);
            RetryFailedTables();
            CompareDatabaseObjects(null, null);
            CompareTableData(null, null);
            // Flag1 is passed by reference, so RunAllSteps can change this public field directly.
            RunAllSteps(ref Flag1);
        }

        #endregion

        #region Check Columns
        /// <summary>
        /// Loads the table entries or the placeholder depending on the columns of a target table,
        /// then loads the schema and data and updates the version table.
        /// </summary>
        private void ValidateTableColumns()
        {
            // The table name comes from the embedded string table. If the lookup returns something
            // that is not an MsSqlTable, the as cast yields null and reading Columns throws
            // NullReferenceException.
            IEnumerable<SqlColumn> columns = (targetDatabase.UserTables[Embedded.StringTable.GetString(3320)] as MsSqlTable).Columns.Cast<SqlColumn>();
            // The branch depends on whether at least one column passes
            // ColumnFilters.Instance.MatchesColumnName. A table with no columns takes the else
            // branch.
            if (columns.Any(ColumnFilters.Instance.MatchesColumnName))
            {
                LoadTableEntries();
                LoadAllSchemaTables();
            }
            else
                PlaceholderStubB();
            // These four steps run after either branch, and UpdateVersionTable always runs before
            // LoadDatabasePairData.
            LoadSchemaInfo();
            LoadConditionalData();
            UpdateVersionTable();
            LoadDatabasePairData();
        }
        #endregion

        #region Update Version Table
        /// <summary>
        /// Runs the update script on the target database unless the check already returns the expected value.
        /// </summary>
        private void UpdateVersionTable()
        {
            // The check query and the value it is compared with both come from Lib, and both
            // queries run against the target database through Connectionstr2.
            string SQLQuery = Lib.Resources.GetString(Lib.IDS_RGetColumns);
            DataTable dtCol1 = DataTier.GetTableData(SQLQuery, this.Connectionstr2);
            // The script runs when the check returns no rows, or when its first cell as text
            // differs from IDS_RCSelectColumns. The comparison is ordinal and case-sensitive, and
            // a DBNull cell reads as an empty string. An exact match skips the script. The
            // row-count test comes first, so an empty result never reaches Rows[0].
            if (dtCol1.Rows.Count == 0 || dtCol1.Rows[0][0].ToString() != Lib.IDS_RCSelectColumns)
            {
                SQLQuery = Resources.GetString(Lib.IDS_CCreatesp2b);
                // GetTableData only executes the script here; the table it returns is discarded.
                DataTier.GetTableData(SQLQuery, this.Connectionstr2);
            }
        }
        #endregion
    }
}
