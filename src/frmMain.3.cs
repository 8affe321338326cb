/*
 * Drives the setup and synchronization form: it finds the program's install folder in the
 * registry, lists install folders and the main executable's version, and builds SQL Server
 * connections from the form's authentication fields and SetupLib.DataSource. A database grid is
 * filled from sys.databases, with each name and customer name looked up inside that database, and
 * rows are merged into the grid's existing table across refreshes. The service button starts two
 * Windows services and stores the credentials in SetupLib before checking the target database.
 * Calls from worker threads reach the controls through Invoke, and Ctrl key combinations change
 * the opacity of other synchronizer forms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Embedded;
using Ionic.Zip;
using Microsoft.Win32;

namespace DatabaseSynchronizer
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Reads the Location value under HKLM SOFTWARE\&lt;CurrentProgram&gt;, using the
        /// Wow6432Node branch on a 64-bit OS, and returns an empty string when either the key or
        /// the value is absent.
        /// </summary>
        private string GetInstallPath()
        {
            RegistryKey registryKey;
            if ( Lib.isCurrentOs64Bit() )
                registryKey = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Wow6432Node\" + Lib.CurrentProgram );
            else
                registryKey = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\" + Lib.CurrentProgram );
            // OpenSubKey gives null for a missing key, so this return must come before the using
            // block touches the key.
            if ( registryKey == null )
                return "";
            using ( registryKey )
            {
                if ( registryKey.GetValue( "Location" ) == null )
                    return "";
                return registryKey.GetValue( "Location" ).ToString();
            }
        }


        /// <summary>
        /// Rebuilds the grid with at most one row for the registry path: the path with the
        /// executable's file version if Lib.ExeFileName is in that folder, otherwise the path with
        /// a blank version; a nonexistent or empty path leaves the grid empty.
        /// </summary>
        private void RefreshInstallGrid ()
        {
            installGrid.Rows.Clear();
            var clientPath = GetInstallPath();
            if ( Directory.Exists( clientPath ) )
            {
                foreach ( var file in Directory.GetFiles( clientPath ) )
                {
                    var fileInfo = new FileInfo( file );
                    // Exact, case-sensitive name comparison; any other file in the folder is
                    // skipped.
                    if ( fileInfo.Name != Lib.ExeFileName ) continue;
                    var fileVersion = FileVersionInfo.GetVersionInfo( fileInfo.FullName ).FileVersion;
                    object[] row1 = {clientPath, fileVersion, null};
                    var index1 = installGrid.Rows.Add( row1 );
                    // Returning here skips the blank-version row added after the loop.
                    return;
                }
                object[] row = {clientPath, null, null};
                var index = installGrid.Rows.Add( row );
            }
        }

        /// <summary>
        /// Copies the files of this level, then recurses into each subfolder; returns false if this
        /// level throws or any recursive call returned false, and returns true with nothing copied
        /// when the source does not exist.
        /// </summary>
        private static bool CopyDirectory ( string sourceDirName, string destDirName, bool overWriteFiles )
        {
            var copyResult = true;
            try
            {
                // Paths are joined by plain concatenation below, so both need a trailing
                // backslash; "C:\a" becomes "C:\a\" and a file x.txt lands at "C:\a\x.txt".
                sourceDirName = sourceDirName.EndsWith( @"\" ) ? sourceDirName : sourceDirName + @"\";
                destDirName = destDirName.EndsWith( @"\" ) ? destDirName : destDirName + @"\";
                if ( Directory.Exists( sourceDirName ) )
                {
                    if ( !Directory.Exists( destDirName ) )
                    {
                        var dirInfo = Directory.CreateDirectory( destDirName );
                    }
                    foreach ( var file in Directory.GetFiles( sourceDirName ) )
                    {
                        var sFileInfo = new FileInfo( file );
                        var file1 = sFileInfo.CopyTo( destDirName + sFileInfo.Name, overWriteFiles );
                    }

                    foreach ( var folder in Directory.GetDirectories( sourceDirName ) )
                    {
                        var sDirInfo = new DirectoryInfo( folder );
                        if ( !CopyDirectory( folder, destDirName + sDirInfo.Name, overWriteFiles ) ) copyResult = false;
                    }
                }
            }
            catch ( Exception )
            {
                // An exception stops work at this level only; files already copied stay in place.
                copyResult = false;
            }
            return copyResult;
        }

        private void HandleFormClosing ( object sender, CancelEventArgs e )
        {

        }

        private void HandleFormLoad ( object sender, EventArgs e )
        {

        }

        private void HandleFormActivated ( object sender, EventArgs e )
        {

        }

        /// <summary>
        /// Returns a new, unopened connection to the named database using the form's current
        /// authentication choice; the caller owns it and must open and dispose it.
        /// </summary>
        private SqlConnection CreateConnection ( string dbname )
        {
            var constr = new Lib.ConnectionString
            {
                Integrity = useIntegratedRadio.Checked,
                UID = userBox.Text,
                PWD = passwordBox.Text,
                DataSource = SetupLib.DataSource,
                TimeOut = 5000,
                Database = dbname
            };
            return new SqlConnection( constr.ConnectionStr );
        }

        /// <summary>
        /// Each read builds a new connection object to the catalog from the string table, so two
        /// reads never share one instance.
        /// </summary>
        private SqlConnection CurrentConnection
        {
            get
            {
                var conString = new Lib.ConnectionString
                {
                    Integrity = useIntegratedRadio.Checked,
                    UID = userBox.Text,
                    PWD = passwordBox.Text,
                    DataSource = SetupLib.DataSource,
                    TimeOut = 5000,
                    Database = StringTable.GetString( 629494 )
                };
                return new SqlConnection( conString.ConnectionStr );
            }
        }

        /// <summary>
        /// With the database option off, the grid's table is emptied and nothing is queried;
        /// otherwise every database except model and tempdb is read, its Name may be replaced by a
        /// display name from its own ERPConStr table and CustName filled from CustInfo, and lookup
        /// failures for one database are ignored.
        /// </summary>
        private void RefreshResultGrid ( bool addall )
        {
            if ( !databaseRadio.Checked )
            {
                if ( resultGrid.DataSource != null ) ( (DataTable)resultGrid.DataSource ).Clear();
                return;
            }
            const string sql = "SELECT * FROM sys.databases where name <> 'model' and name <> 'tempdb'";
            var adapter = new SqlDataAdapter( sql, CurrentConnection );
            var dt = new DataTable();
            var count = adapter.Fill( dt );
            foreach ( DataRow row in dt.Rows )
            {
                try
                {
                    // Single quotes are doubled so a name such as O'Neil stays inside the SQL
                    // literal.
                    var dtConn = DataTier.GetTableData( "Select * from ERPConStr where ConKey = '" + row[ "Name" ].ToString().Replace( "'", "''" ) + "'", SetupLib.ConnectionStr( "Initial Catalog=" + row[ "Name" ] ) );
                    if ( dtConn.Rows.Count > 0 )
                        row[ "Name" ] = dtConn.Rows[ 0 ][ "Name"].ToString();
                } catch {}
                var dtCust = new DataTable();
                try
                {
                    var CustInfo = "Select * from CustInfo";
                    // A database renamed from ERPConStr above is still queried under its catalog
                    // name.
                    dtCust = DataTier.GetTableData( CustInfo, SetupLib.ConnectionStr( "Initial Catalog=" + row[ "Name", DataRowVersion.Original ] ) );
                    if ( dtCust.Rows.Count > 0 )
                        row[ "CustName" ] = dtCust.Rows[ 0 ][ "CustName" ].ToString();
                } catch{}
            }
            // Clone copies only the schema and serves when the grid has no table yet; otherwise
            // the grid's own table is reused, so rows from earlier refreshes remain.
            var dtTmp = dt.Clone();
            if ( resultGrid.DataSource != null )
                dtTmp = (DataTable) resultGrid.DataSource;
            foreach ( DataRow row in dt.Rows )
            {
                // The filter built around this row decides whether dtTmp already holds a matching
                // row, which keeps the same database from being added twice.
                var filter = new DataRowFilter { ReferenceRow = row };
                try
                {
                    var queryExPro = StringTable.GetString( 636356 );
                    // Reading the Original version keeps the real catalog name even after the Name
                    // column was overwritten with a display name.
                    var dtPro = DataTier.GetTableData( queryExPro, SetupLib.ConnectionStr( "Initial Catalog=" + row[ "Name", DataRowVersion.Original ].ToString() ) );
                    if ( dtPro.Rows.Count > 0 )
                    {
                        // Both sides are upper-cased, so with DataLogicName "abc" a schema_id of
                        // "abcp" matches "ABCP"; a match, or addall, adds the row if absent, and a
                        // non-match deletes an existing matching row from the table.
                        if ( dtPro.Rows[0]["schema_id"].ToString().ToUpper() == Lib.DataLogicName.ToUpper() + "P" || addall )
                        {
                            if (!dtTmp.Rows.Cast<DataRow>().Any(filter.MatchesPrimaryKey))
                                dtTmp.Rows.Add(row.ItemArray);
                        }
                        else if(dtPro.Rows[0]["schema_id"].ToString().ToUpper() != Lib.DataLogicName.ToUpper() + "P")
                            if (dtTmp.Rows.Cast<DataRow>().Any(filter.MatchesPrimaryKey))
                                dtTmp.Rows.Cast<DataRow>().First(filter.MatchesPrimaryKey).Delete();
                    }
                } catch
                {
                }
            }
            // Assigning the possibly same table again makes the grid show the rows added or
            // deleted above.
            resultGrid.DataSource = dtTmp;
        }

        /// <summary>
        /// User name and password are editable only when integrated security is not chosen.
        /// </summary>
        private void UpdateCredentialFields ( object sender, EventArgs e )
        {
            userBox.Enabled = passwordBox.Enabled = !useIntegratedRadio.Checked;
        }

        /// <summary>
        /// Same rule as UpdateCredentialFields, attached to another control's event.
        /// </summary>
        private void UpdateAuthFields ( object sender, EventArgs e )
        {
            userBox.Enabled = passwordBox.Enabled = !useIntegratedRadio.Checked;
        }

        /// <summary>
        /// Service names are set before Status is read, and any exception from reading status or
        /// starting is ignored, so the settings below are saved even if neither service starts.
        /// </summary>
        private void StartServicesAndSave ( object sender, EventArgs e )
        {
            dbServiceController.ServiceName = @"DBSyncService";
            agentServiceController.ServiceName = @"WinSyncService";
            try
            {
                if ( dbServiceController.Status != ServiceControllerStatus.Running ) dbServiceController.Start();
                if ( agentServiceController.Status != ServiceControllerStatus.Running ) agentServiceController.Start();
            } catch ( Exception )
            {
                // ignored
            }
            // The default instance is stored as an empty string; a named instance comes from the
            // combo box text.
            var instance = defaultInstanceRadio.Checked ? "" : databaseComboBox.Text ;
            SetupLib.Instance = instance;
            SetupLib.IntegritySecurity = useIntegratedRadio.Checked;
            SetupLib.Uid = userBox.Text;
            SetupLib.Pwd = passwordBox.Text;
            // The result of the database check selects between the alert message and the
            // information message.
            if ( !SetupLib.CheckServerDatabase( StringTable.GetString( 629494 ), SetupLib.DataSource ) )
                Msg.Alert( StringTable.GetString( 629507 ) );
            else
                Msg.Info( StringTable.GetString( 636435 ) );
        }

        /// <summary>
        /// Passes the backup and database folders under the startup folder to CreateNewDb and
        /// returns ExeBaseName whatever CreateNewDb reports.
        /// </summary>
        private string CreateNewDatabase ()
        {
            var backupPath = Application.StartupPath + @"\backup\";
            var attaches = DataTier.CreateNewDb( ExeBaseName, backupPath, Application.StartupPath + @"\database\", CurrentConnection.ConnectionString, @"" );
            return ExeBaseName;
        }

        /// <summary>
        /// Returns an empty string if MsDatabase.MDF is absent; otherwise runs a first script built
        /// from string-table fragments, then a second one using the MDF path, and returns
        /// objectname on success and also when sqlServer is null.
        /// </summary>
        private string RunDatabaseScripts ( string objectname, string folder )
        {
            var file = new FileInfo( Application.StartupPath + @"\database\MsDatabase.MDF" );
            if ( !file.Exists ) return "";
            var filename = file.FullName;
            // Trailing single quotes are trimmed from folder before a backslash and objectname are
            // appended, so folder "D:\data'" with objectname "X" yields "D:\data\X".
            var sql = StringTable.GetString( 636481 ) + objectname + StringTable.GetString( 636709 ) + objectname +
                      StringTable.GetString( 636772 ) + objectname + StringTable.GetString( 636914 ) + objectname +
                      StringTable.GetString( 2814 ) + Lib.DataLogicName + StringTable.GetString( 2897 ) + folder.TrimEnd( '\'' ) + @"\" + objectname +
                      StringTable.GetString( 2970 ) + Lib.DataLogicName + StringTable.GetString( 3100 ) + folder.TrimEnd( '\'' ) + @"\" + objectname +
                      StringTable.GetString( 637074 );
            // Without sqlServer nothing runs, and the else branch below tells the user.
            if ( sqlServer != null )
            {
                // An exception from this first script is not caught here and reaches the caller.
                var count = DataTier.GetTableData( sql, sqlServer.Connection.GetConnectionString() );
                try
                {
                    sql = StringTable.GetString( 633914 ) + objectname + StringTable.GetString( 1412 ) + objectname +
                          StringTable.GetString( 1674 ) + filename + StringTable.GetString( 637143 ) + objectname +
                          StringTable.GetString( 1947 ) + objectname + StringTable.GetString( 2034 );
                    // If this second script throws, the catch shows an error, runs a removal
                    // script for objectname and returns an empty string.
                    count = DataTier.GetTableData( sql, sqlServer.Connection.GetConnectionString() );
                }
                catch (Exception)
                {
                    MessageBox.Show(@"新增客戶 : 建立資料庫卻發現資料庫已存在,重新刪除資料庫", @"建立資料庫檔案異常", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    sql = StringTable.GetString( 2532 ) + objectname + StringTable.GetString( 2619 ) + objectname;
                    // An exception from this cleanup script escapes the catch block to the caller.
                    count = DataTier.GetTableData( sql, sqlServer.Connection.GetConnectionString() );
                    return "";
                }
            }
            else
            {
                MessageBox.Show(StringTable.GetString( 637209 ), @"找不到資料庫!", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Resets the cursor, since no script ran in this case.
                Cursor = Cursors.Arrow;
            }
            return objectname;
        }

        /// <summary>
        /// From a worker thread the method re-enters itself through a ProgressBarAction delegate
        /// with Invoke, which waits until the UI thread has set the value; a value outside the
        /// bar's Minimum to Maximum range throws there.
        /// </summary>
        private void SetProgressValue ( ProgressBar progressBar, int value )
        {
            if ( progressBar.InvokeRequired )
            {
                var reqvalue = new ProgressBarAction( SetProgressValue );
                Invoke( reqvalue, progressBar, value );
            } else
            {
                progressBar.Value = value;
            }
        }

        private void HandleIncludeAllChanged ( object sender, EventArgs e )
        {
            // Checking the box makes the refresh add every database whose schema query returns a
            // row, not only matching ones.
            RefreshResultGrid( includeAllCheck.Checked );
        }

        /// <summary>
        /// Adds a row for the chosen folder whether or not the executable is there; without it the
        /// version column holds an error text, and the same folder can be added more than once.
        /// </summary>
        private void BrowseInstallFolder ( object sender, EventArgs e )
        {
            var fbd = new FolderBrowserDialog();
            if ( fbd.ShowDialog() == DialogResult.Cancel ) return;
            var pathname = fbd.SelectedPath;
            if ( !Directory.Exists( pathname ) ) return;
            if ( File.Exists( pathname + @"\" + Lib.ExeFileName ) )
            {
                var fileInfo = new FileInfo( pathname + @"\" + Lib.ExeFileName );
                var fileVersion = FileVersionInfo.GetVersionInfo( fileInfo.FullName ).FileVersion;
                object[] rowValue = {pathname, fileVersion, null};
                installGrid.Rows.Add( rowValue );
            } else
            {
                object[] rowValue = {pathname, @"(程式不在路徑中,請重新選擇)", null};
                installGrid.Rows.Add( rowValue );
            }
            installGrid.EndEdit();
        }

        private void HandleInstallGridClick ( object sender, DataGridViewCellEventArgs e )
        {
            // Column 2 acts as the remove column; clicks elsewhere do nothing.
            if ( e.ColumnIndex != 2 )
            {
                return;
            }
            // Header clicks report RowIndex -1 and are ignored.
            if ( e.RowIndex < 0 )
            {
                return;
            }
            // Rows with no path, such as the grid's blank new row, cannot be removed.
            if ( installGrid.Rows[ e.RowIndex ].Cells[ 0 ].Value == null )
            {
                return;
            }
            if ( Msg.Ask( @"確定要從列表中移除此專案嗎?" ) == DialogResult.Yes ) 
                installGrid.Rows.Remove( installGrid.Rows[ e.RowIndex ] );
        }

        /// <summary>
        /// Detaches ExeBaseName and sets closeApproved before storing the completion callback, then
        /// calls it synchronously on the current thread.
        /// </summary>
        private void StartSynchronization ()
        {
            Detach( ExeBaseName );
            closeApproved = true;
            completionCallback = new CompletionCallback( OnSynchronizationComplete );
            completionCallback.Invoke();
        }

        private void OnSynchronizationComplete ()
        {
            // Off the UI thread the stored callback, which points back to this method, is invoked
            // on the UI thread; it must be set first, as StartSynchronization does.
            if ( InvokeRequired )
            {
                Invoke( completionCallback );
            }
            else
            {
                MessageBox.Show( @"資料庫備份還原完成..." );
                syncButton.Enabled = true;
                syncButton.Text = @"完成";
            }
        }

        /// <summary>
        /// From another thread the tracker is handed to its own ProgressCallback through Invoke;
        /// only on the UI thread is the action button enabled directly.
        /// </summary>
        private void EnableTaskControl ( ProgressTracker tracker )
        {
            if ( InvokeRequired )
            {
                var objects = new object[]{tracker};
                var result = Invoke( tracker.ProgressCallback, objects);
            } else
            {
                tracker.ActionButton.Enabled = true;
            }
        }

        protected override bool ProcessCmdKey ( ref Message msg, Keys keyData )
        {
            // ReSharper disable once InconsistentNaming
            var WParam = msg.WParam.ToInt32();
            // ModifierKeys must equal Control alone; with Shift or Alt also held none of these
            // branches match.
            if ( ModifierKeys == Keys.Control &&
                 WParam == 75 )
            {
                // Only the first pending job's owner is made opaque at 100; nothing happens when
                // no job is pending.
                if ( pendingJobs.Count > 0 ) pendingJobs.First().Owner.SetfrmOpacity.Invoke( pendingJobs.First().Owner, 100 );

            }
            if ( ModifierKeys == Keys.Control && 72 == WParam )
            {
                // Every form in openForms is set to opacity 0.
                foreach ( var frmDatabaseSynchronizer in openForms )
                {
                    frmDatabaseSynchronizer.SetfrmOpacity.Invoke( frmDatabaseSynchronizer, 0 );
                }
            }
            if ( ModifierKeys == Keys.Control &&
                 9 == WParam )
            {
                // Returning true marks this combination handled, so it never reaches the base
                // processing.
                return true;
            }
            return base.ProcessCmdKey( ref msg, keyData );
        }

        private void HandleSelectAllChanged ( object sender, EventArgs e )
        {
            // Copies the configDoneCheck state into the select column of every grid row.
            foreach ( DataGridViewRow row in resultGrid.Rows )
            {
                row.Cells[ selectColumn.Index ].Value = configDoneCheck.Checked;
            }
            // EndEdit commits the cell being edited, so the displayed checkbox agrees with the
            // values just set.
            resultGrid.EndEdit();
        }

    }
}
