using System.Collections.Generic;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public partial class frmMain
    {
        private System.ComponentModel.IContainer components = null;
        private bool closeApproved = false;
        private List<frmDatabaseSynchronizer> openForms = new List<frmDatabaseSynchronizer>();
        private Queue<ProgressTracker> pendingJobs = new Queue<ProgressTracker>();
        private int completedSetups = 0;
        private CompletionCallback completionCallback;
        public static List<ProductInfo> Products = new List<ProductInfo>();
        private string savedPassword = "";
        private Simego.SQLTools.MsSql.MsSqlServer sqlServer;

        private TabControl wizardTabs;
        private TabPage tabConnection;
        private TabPage tabDatabases;
        private TabPage tabProgress;
        private GroupBox modeGroup;
        private RadioButton automaticRadio;
        private RadioButton manualRadio;
        private GroupBox locationGroup;
        private RadioButton databaseRadio;
        private RadioButton databaseRadio2;
        private ComboBox databaseComboBox;
        private GroupBox serverGroup;
        private RadioButton defaultInstanceRadio;
        private RadioButton namedInstanceRadio;
        private GroupBox authGroup;
        private RadioButton useIntegratedRadio;
        private RadioButton sqlLoginRadio;
        private TextBox userBox;
        private TextBox passwordBox;
        private Button actionButton;
        private DataGridView resultGrid;
        private DataGridViewCheckBoxColumn selectColumn;
        private CheckBox includeAllCheck;
        private CheckBox configDoneCheck;
        private DataGridView installGrid;
        private DataGridViewTextBoxColumn folderColumn;
        private DataGridViewTextBoxColumn versionColumn;
        private DataGridViewButtonColumn removeColumn;
        private Button browseButton;
        private Panel pnlBackup;
        private Button btnBack;
        private Button btnNext;
        private Button syncButton;
        private Button exitButton;
        private System.ServiceProcess.ServiceController dbServiceController;
        private System.ServiceProcess.ServiceController agentServiceController;

        public frmMain()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.wizardTabs = new TabControl();
            this.tabConnection = new TabPage();
            this.tabDatabases = new TabPage();
            this.tabProgress = new TabPage();
            this.modeGroup = new GroupBox();
            this.automaticRadio = new RadioButton();
            this.manualRadio = new RadioButton();
            this.locationGroup = new GroupBox();
            this.databaseRadio = new RadioButton();
            this.databaseRadio2 = new RadioButton();
            this.databaseComboBox = new ComboBox();
            this.serverGroup = new GroupBox();
            this.defaultInstanceRadio = new RadioButton();
            this.namedInstanceRadio = new RadioButton();
            this.authGroup = new GroupBox();
            this.useIntegratedRadio = new RadioButton();
            this.sqlLoginRadio = new RadioButton();
            this.userBox = new TextBox();
            this.passwordBox = new TextBox();
            this.actionButton = new Button();
            this.resultGrid = new DataGridView();
            this.selectColumn = new DataGridViewCheckBoxColumn();
            this.includeAllCheck = new CheckBox();
            this.configDoneCheck = new CheckBox();
            this.zipCheckBox = new CheckBox();
            this.installGrid = new DataGridView();
            this.folderColumn = new DataGridViewTextBoxColumn();
            this.versionColumn = new DataGridViewTextBoxColumn();
            this.removeColumn = new DataGridViewButtonColumn();
            this.browseButton = new Button();
            this.pnlBackup = new Panel();
            this.btnBack = new Button();
            this.btnNext = new Button();
            this.syncButton = new Button();
            this.exitButton = new Button();
            this.dbServiceController = new System.ServiceProcess.ServiceController();
            this.agentServiceController = new System.ServiceProcess.ServiceController();
            this.SuspendLayout();
            //
            // wizardTabs
            //
            this.wizardTabs.Controls.Add(this.tabConnection);
            this.wizardTabs.Controls.Add(this.tabDatabases);
            this.wizardTabs.Controls.Add(this.tabProgress);
            this.wizardTabs.Location = new System.Drawing.Point(8, 8);
            this.wizardTabs.Name = "wizardTabs";
            this.wizardTabs.Size = new System.Drawing.Size(624, 420);
            this.wizardTabs.SelectedIndexChanged += new System.EventHandler(this.OnTabChanged);
            //
            // tabConnection
            //
            this.tabConnection.Controls.Add(this.modeGroup);
            this.tabConnection.Controls.Add(this.locationGroup);
            this.tabConnection.Controls.Add(this.serverGroup);
            this.tabConnection.Controls.Add(this.authGroup);
            this.tabConnection.Controls.Add(this.actionButton);
            this.tabConnection.Name = "tabConnection";
            this.tabConnection.Text = "Connection";
            this.modeGroup.Controls.Add(this.automaticRadio);
            this.modeGroup.Controls.Add(this.manualRadio);
            this.modeGroup.Location = new System.Drawing.Point(8, 8);
            this.modeGroup.Size = new System.Drawing.Size(600, 50);
            this.modeGroup.Text = "Mode";
            this.automaticRadio.Location = new System.Drawing.Point(12, 20);
            this.automaticRadio.Name = "automaticRadio";
            this.automaticRadio.Text = "Automatic";
            this.automaticRadio.CheckedChanged += new System.EventHandler(this.RefreshGroupVisibility);
            this.manualRadio.Checked = true;
            this.manualRadio.Location = new System.Drawing.Point(200, 20);
            this.manualRadio.Name = "manualRadio";
            this.manualRadio.Text = "Manual";
            this.locationGroup.Controls.Add(this.databaseRadio);
            this.locationGroup.Controls.Add(this.databaseRadio2);
            this.locationGroup.Controls.Add(this.databaseComboBox);
            this.locationGroup.Location = new System.Drawing.Point(8, 64);
            this.locationGroup.Size = new System.Drawing.Size(600, 80);
            this.locationGroup.Text = "Server";
            this.databaseRadio.Checked = true;
            this.databaseRadio.Location = new System.Drawing.Point(12, 20);
            this.databaseRadio.Name = "databaseRadio";
            this.databaseRadio.Size = new System.Drawing.Size(180, 24);
            this.databaseRadio.Text = "This computer";
            this.databaseRadio2.Location = new System.Drawing.Point(12, 46);
            this.databaseRadio2.Name = "databaseRadio2";
            this.databaseRadio2.Size = new System.Drawing.Size(180, 24);
            this.databaseRadio2.Text = "Other server";
            this.databaseRadio2.CheckedChanged += new System.EventHandler(this.DatabaseRadioCheckedChanged);
            this.databaseComboBox.Enabled = false;
            this.databaseComboBox.Location = new System.Drawing.Point(200, 46);
            this.databaseComboBox.Name = "databaseComboBox";
            this.databaseComboBox.Size = new System.Drawing.Size(250, 24);
            this.serverGroup.Controls.Add(this.defaultInstanceRadio);
            this.serverGroup.Controls.Add(this.namedInstanceRadio);
            this.serverGroup.Location = new System.Drawing.Point(8, 150);
            this.serverGroup.Size = new System.Drawing.Size(600, 50);
            this.serverGroup.Text = "Instance";
            this.defaultInstanceRadio.Checked = true;
            this.defaultInstanceRadio.Location = new System.Drawing.Point(12, 20);
            this.defaultInstanceRadio.Name = "defaultInstanceRadio";
            this.defaultInstanceRadio.Size = new System.Drawing.Size(180, 24);
            this.defaultInstanceRadio.Text = "Default instance";
            this.namedInstanceRadio.Location = new System.Drawing.Point(200, 20);
            this.namedInstanceRadio.Name = "namedInstanceRadio";
            this.namedInstanceRadio.Size = new System.Drawing.Size(180, 24);
            this.namedInstanceRadio.Text = "Named instance";
            this.authGroup.Controls.Add(this.useIntegratedRadio);
            this.authGroup.Controls.Add(this.sqlLoginRadio);
            this.authGroup.Controls.Add(this.userBox);
            this.authGroup.Controls.Add(this.passwordBox);
            this.authGroup.Location = new System.Drawing.Point(8, 206);
            this.authGroup.Size = new System.Drawing.Size(600, 110);
            this.authGroup.Text = "Login";
            this.useIntegratedRadio.Checked = true;
            this.useIntegratedRadio.Location = new System.Drawing.Point(12, 20);
            this.useIntegratedRadio.Name = "useIntegratedRadio";
            this.useIntegratedRadio.Size = new System.Drawing.Size(180, 24);
            this.useIntegratedRadio.Text = "Windows login";
            this.useIntegratedRadio.CheckedChanged += new System.EventHandler(this.UpdateCredentialFields);
            this.sqlLoginRadio.Location = new System.Drawing.Point(200, 20);
            this.sqlLoginRadio.Name = "sqlLoginRadio";
            this.sqlLoginRadio.Size = new System.Drawing.Size(180, 24);
            this.sqlLoginRadio.Text = "SQL login";
            this.sqlLoginRadio.CheckedChanged += new System.EventHandler(this.UpdateAuthFields);
            this.userBox.Enabled = false;
            this.userBox.Location = new System.Drawing.Point(12, 50);
            this.userBox.Name = "userBox";
            this.userBox.Size = new System.Drawing.Size(250, 24);
            this.passwordBox.Enabled = false;
            this.passwordBox.Location = new System.Drawing.Point(12, 78);
            this.passwordBox.Name = "passwordBox";
            this.passwordBox.PasswordChar = '*';
            this.passwordBox.Size = new System.Drawing.Size(250, 24);
            this.actionButton.Location = new System.Drawing.Point(8, 324);
            this.actionButton.Name = "actionButton";
            this.actionButton.Size = new System.Drawing.Size(150, 28);
            this.actionButton.Text = "Test connection";
            this.actionButton.Click += new System.EventHandler(this.StartServicesAndSave);
            //
            // tabDatabases
            //
            this.tabDatabases.Controls.Add(this.resultGrid);
            this.tabDatabases.Controls.Add(this.includeAllCheck);
            this.tabDatabases.Controls.Add(this.configDoneCheck);
            this.tabDatabases.Controls.Add(this.zipCheckBox);
            this.tabDatabases.Controls.Add(this.installGrid);
            this.tabDatabases.Controls.Add(this.browseButton);
            this.tabDatabases.Name = "tabDatabases";
            this.tabDatabases.Text = "Databases";
            this.resultGrid.AllowUserToAddRows = false;
            this.resultGrid.Columns.Add(this.selectColumn);
            this.resultGrid.Location = new System.Drawing.Point(8, 8);
            this.resultGrid.Name = "resultGrid";
            this.resultGrid.Size = new System.Drawing.Size(600, 170);
            this.selectColumn.Name = "selectColumn";
            this.selectColumn.HeaderText = "";
            this.includeAllCheck.Location = new System.Drawing.Point(8, 184);
            this.includeAllCheck.Name = "includeAllCheck";
            this.includeAllCheck.Size = new System.Drawing.Size(180, 24);
            this.includeAllCheck.Text = "All databases";
            this.includeAllCheck.CheckedChanged += new System.EventHandler(this.HandleIncludeAllChanged);
            this.configDoneCheck.Location = new System.Drawing.Point(200, 184);
            this.configDoneCheck.Name = "configDoneCheck";
            this.configDoneCheck.Size = new System.Drawing.Size(180, 24);
            this.configDoneCheck.Text = "Select all";
            this.configDoneCheck.CheckedChanged += new System.EventHandler(this.HandleSelectAllChanged);
            this.zipCheckBox.Location = new System.Drawing.Point(400, 184);
            this.zipCheckBox.Name = "zipCheckBox";
            this.zipCheckBox.Size = new System.Drawing.Size(180, 24);
            this.zipCheckBox.Text = "Zip backups";
            this.installGrid.Columns.AddRange(new DataGridViewColumn[] { this.folderColumn, this.versionColumn, this.removeColumn });
            this.installGrid.Location = new System.Drawing.Point(8, 214);
            this.installGrid.Name = "installGrid";
            this.installGrid.Size = new System.Drawing.Size(600, 130);
            this.installGrid.CellContentClick += new DataGridViewCellEventHandler(this.HandleInstallGridClick);
            this.folderColumn.HeaderText = "Folder";
            this.folderColumn.Name = "folderColumn";
            this.folderColumn.Width = 340;
            this.versionColumn.HeaderText = "Version";
            this.versionColumn.Name = "versionColumn";
            this.removeColumn.HeaderText = "";
            this.removeColumn.Name = "removeColumn";
            this.removeColumn.Text = "Remove";
            this.removeColumn.UseColumnTextForButtonValue = true;
            this.browseButton.Location = new System.Drawing.Point(8, 350);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(150, 28);
            this.browseButton.Text = "Add folder...";
            this.browseButton.Click += new System.EventHandler(this.BrowseInstallFolder);
            //
            // tabProgress
            //
            this.tabProgress.Controls.Add(this.pnlBackup);
            this.tabProgress.Name = "tabProgress";
            this.tabProgress.Text = "Progress";
            this.pnlBackup.AutoScroll = true;
            this.pnlBackup.Dock = DockStyle.Fill;
            this.pnlBackup.Name = "pnlBackup";
            this.pnlBackup.Click += new System.EventHandler(this.HandleUnusedClick);
            //
            // buttons
            //
            this.btnBack.Enabled = false;
            this.btnBack.Location = new System.Drawing.Point(236, 436);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(90, 28);
            this.btnBack.Text = "< Back";
            this.btnBack.Click += new System.EventHandler(this.OnBackClick);
            this.btnNext.Location = new System.Drawing.Point(332, 436);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(90, 28);
            this.btnNext.Text = "Next >";
            this.btnNext.Click += new System.EventHandler(this.NavigationButtonClick);
            this.syncButton.Location = new System.Drawing.Point(438, 436);
            this.syncButton.Name = "syncButton";
            this.syncButton.Size = new System.Drawing.Size(90, 28);
            this.syncButton.Text = "Synchronize";
            this.syncButton.Click += new System.EventHandler(this.NavigationButtonClick);
            this.exitButton.Location = new System.Drawing.Point(540, 436);
            this.exitButton.Name = "exitButton";
            this.exitButton.Size = new System.Drawing.Size(90, 28);
            this.exitButton.Text = "Exit";
            this.exitButton.Click += new System.EventHandler(this.OnExitClick);
            //
            // frmMain
            //
            this.ClientSize = new System.Drawing.Size(640, 472);
            this.Controls.Add(this.wizardTabs);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.syncButton);
            this.Controls.Add(this.exitButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Database Synchronizer";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.HandleFormClosing);
            this.FormClosing += new FormClosingEventHandler(this.OnFormClosing);
            this.Load += new System.EventHandler(this.HandleFormLoad);
            this.Activated += new System.EventHandler(this.HandleFormActivated);
            this.ResumeLayout(false);
        }
    }
}
