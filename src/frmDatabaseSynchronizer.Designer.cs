using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public partial class frmDatabaseSynchronizer
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.mainTabs = new TabControl();
            this.statusLabel = new Label();
            this.resultLabel = new Label();
            this.currentItemLabel = new Label();
            this.objectProgressBar = new ProgressBar();
            this.overallProgressBar = new ProgressBar();
            this.tablesWorker = new System.ComponentModel.BackgroundWorker();
            this.columnsWorker = new System.ComponentModel.BackgroundWorker();
            this.columnWorker = new System.ComponentModel.BackgroundWorker();
            // Grids that AddGridRow fills with a leading check box get three columns, the others two.
            this.gridSourceTables = CreateGrid("gridSourceTables", true);
            this.gridDifferences = CreateGrid("gridDifferences", true);
            this.gridTableList = CreateGrid("gridTableList", true);
            this.procedureGrid = CreateGrid("procedureGrid", true);
            this.columnGrid = CreateGrid("columnGrid", true);
            this.foreignKeysGrid = CreateGrid("foreignKeysGrid", true);
            this.indexGrid = CreateGrid("indexGrid", true);
            this.diffGrid = CreateGrid("diffGrid", true);
            this.leftRowsGrid = CreateGrid("leftRowsGrid", false);
            this.foreignKeyDetailGrid = CreateGrid("foreignKeyDetailGrid", false);
            this.columnsGrid = CreateGrid("columnsGrid", false);
            this.indexesGrid = CreateGrid("indexesGrid", false);
            this.resultGrid = CreateGrid("resultGrid", false);
            this.SuspendLayout();
            this.mainTabs.Location = new System.Drawing.Point(8, 96);
            this.mainTabs.Name = "mainTabs";
            this.mainTabs.Size = new System.Drawing.Size(768, 456);
            this.mainTabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.statusLabel.Location = new System.Drawing.Point(8, 8);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(376, 20);
            this.resultLabel.Location = new System.Drawing.Point(392, 8);
            this.resultLabel.Name = "resultLabel";
            this.resultLabel.Size = new System.Drawing.Size(384, 20);
            this.objectProgressBar.Location = new System.Drawing.Point(8, 32);
            this.objectProgressBar.Name = "objectProgressBar";
            this.objectProgressBar.Size = new System.Drawing.Size(768, 20);
            this.currentItemLabel.Location = new System.Drawing.Point(8, 56);
            this.currentItemLabel.Name = "currentItemLabel";
            this.currentItemLabel.Size = new System.Drawing.Size(376, 20);
            this.overallProgressBar.Location = new System.Drawing.Point(392, 56);
            this.overallProgressBar.Name = "overallProgressBar";
            this.overallProgressBar.Size = new System.Drawing.Size(384, 20);
            this.tablesWorker.WorkerSupportsCancellation = true;
            this.columnsWorker.WorkerSupportsCancellation = true;
            this.columnWorker.WorkerSupportsCancellation = true;
            this.ClientSize = new System.Drawing.Size(784, 560);
            this.Controls.Add(this.mainTabs);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.resultLabel);
            this.Controls.Add(this.objectProgressBar);
            this.Controls.Add(this.currentItemLabel);
            this.Controls.Add(this.overallProgressBar);
            this.Name = "frmDatabaseSynchronizer";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Database Synchronizer";
            this.Load += new System.EventHandler(this.ConnectAndLoadDatabases);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Makes a grid on a tab page of its own: an optional check box column, then name and status.
        /// </summary>
        private DataGridView CreateGrid(string name, bool selectable)
        {
            DataGridView grid = new DataGridView();
            grid.Name = name;
            grid.AllowUserToAddRows = false;
            grid.Dock = DockStyle.Fill;
            if (selectable)
                grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = name + "Select", HeaderText = "" });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name + "Name", HeaderText = "Name", Width = 300 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name + "Status", HeaderText = "Status", Width = 300 });
            TabPage page = new TabPage(name);
            page.Controls.Add(grid);
            this.mainTabs.TabPages.Add(page);
            return grid;
        }
    }
}
