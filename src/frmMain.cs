/*
 * Runs a three-step setup wizard from one button handler, choosing its work by the selected tab of
 * wizardTabs. On the first tab it may start two Windows services, stores the server, instance and
 * login choices on SetupLib, checks the database connection when the database option is chosen,
 * and moves to the second tab. On the second tab it checks a guarantee date for the accounting
 * program kinds and turns each checked row of resultGrid into a ProgressTracker queued in
 * pendingJobs, each with its own progress bar, labels and cancel button. Then, for every folder
 * listed in installGrid, it stops programs, runs helper commands around a file copy from the
 * application's startup folder, and starts the result again. Only the first queued tracker is
 * started here. The pendingJobs count and the closeApproved flag decide whether the button later
 * closes the form or exits the application.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Drawing;
using System.ServiceProcess;
using System.Data;
using System.Diagnostics;
using System.Management;
using System.Globalization;
using Ionic.Zip;
using Ionic.Zlib;
using System.IO;
using Microsoft.VisualBasic;
using AfarinLib;
using Embedded;
namespace DatabaseSynchronizer
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Because the tab checks form one if/else-if chain, a single click performs at most one
        /// wizard step, and the branch is chosen from the tab index read before it is changed.
        /// </summary>
        private void NavigationButtonClick(object sender, EventArgs e)
        {
            // closeApproved is set further down only when the second step queued no job, so this
            // exit happens on the click after that. There is no return after the exit request, so
            // the branch for the current tab still runs in this call.
            if (closeApproved)
            {
                Application.Exit();
            }
            if (wizardTabs.SelectedIndex == 0)
            {
                if (databaseRadio.Checked)
                {
                    // Both service names come from the string table and are set before their
                    // Status is read, because the controllers query the service by this name.
                    dbServiceController.ServiceName = StringTable.GetString(629442);
                    agentServiceController.ServiceName = StringTable.GetString(629465);
                    // ServiceController.Status throws when no service of that name exists, and
                    // Start throws without rights. The empty catch lets the wizard go on in those
                    // cases, and the connection check below then decides.
                    try
                    {
                        // Start only sends the request and does not wait for the Running state, so
                        // a service may still be starting when CheckServerDatabase runs.
                        if (dbServiceController.Status != ServiceControllerStatus.Running)
                            dbServiceController.Start();
                        if (agentServiceController.Status != ServiceControllerStatus.Running)
                            agentServiceController.Start();
                    }
                    catch (Exception) { }
                }

                // The local host name is used as the server only with the database option; the
                // other option leaves Server1 empty.
                if (databaseRadio.Checked) SetupLib.Server1 = System.Net.Dns.GetHostName(); else SetupLib.Server1 = "";

                // The default-instance option stores an empty instance name, otherwise the combo
                // box text is used as typed.
                string _instance = defaultInstanceRadio.Checked ? "" : databaseComboBox.Text;
                // The comparison runs before the assignment, so the grid is cleared only when the
                // instance really changes; going back and forth with the same instance keeps the
                // rows and their selections.
                if (SetupLib.Instance != _instance)
                    if (resultGrid.DataSource != null)
                        (resultGrid.DataSource as DataTable).Clear();
                SetupLib.Instance = _instance;

                // The user name and password are stored even when integrated security is chosen;
                // the flag alone tells which pair applies.
                SetupLib.IntegritySecurity = useIntegratedRadio.Checked;
                SetupLib.Uid = userBox.Text;
                SetupLib.Pwd = passwordBox.Text;

                if (databaseRadio.Checked)
                {
                    // On a failed check the alert is shown and the return keeps the wizard on the
                    // first tab, so the second step is never reached with a bad connection. The
                    // other option skips this check.
                    if (!SetupLib.CheckServerDatabase(StringTable.GetString(629494), SetupLib.DataSource))
                    {
                        DialogResult dr = Msg.Alert(StringTable.GetString(629507));
                        return;
                    }
                    else { wizardTabs.SelectedIndex = 1; }
                }
                else
                {
                    wizardTabs.SelectedIndex = 1;
                }
            }
            else if (wizardTabs.SelectedIndex == 1)
            {
                if (databaseRadio.Checked)
                {
                    // The product data is read before the guarantee date, since GetGuaranteeDate
                    // uses Lib.CurrentProgramKey right after.
                    ReadAfarinLibProducts();
                    try
                    {
                        // Any exception from the online check or the web read is swallowed, so a
                        // machine without network access falls through to the date read below.
                        if (IsOnline(2000)) { string date = AfarinLib.CheckSerial.readGuaranteeDateFromWebpro(Lib.CurrentProgramKey); }
                    }
                    catch (Exception ee) { }
                    string guaranteeDate = GetGuaranteeDate(Lib.CurrentProgramKey);
                    // The block applies only to the three accounting program kinds, and an empty
                    // guarantee date skips it.
                    if (Lib.CurrentProgram == Lib.Programs.Accounting || Lib.CurrentProgram == Lib.Programs.AccountingGold || Lib.CurrentProgram == Lib.Programs.AccountingPro)
                        if (guaranteeDate != "" && SetupLib.DBUpdateDate.CompareTo(guaranteeDate) > 0)
                        {
                            // DoEvents lets pending paint messages run before the modal alert
                            // appears.
                            Application.DoEvents();
                            DialogResult dr = Msg.Alert(StringTable.GetString(629550));
                            // The sync button stays disabled and the return keeps the wizard on
                            // the second tab, so no job is queued and no folder is updated.
                            syncButton.Enabled = false;
                            return;
                        }
                }
                // EndEdit commits a cell that is still being edited, so a checkbox ticked just
                // before the click is counted by the loop below.
                bool b = resultGrid.EndEdit();

                // Back and sync are disabled for the rest of the run; only the branch for an empty
                // queue enables sync again.
                syncButton.Enabled = btnBack.Enabled = false;
                // A null select cell becomes an empty string, so an untouched row counts as
                // unchecked. Each checked row adds the table prefix plus the text of cell 1 to
                // SetupLib.DatabasesName.
                foreach (DataGridViewRow dr in resultGrid.Rows)
                    if ((dr.Cells[selectColumn.Index].Value ?? "").ToString() == StringTable.GetString(3815))
                        SetupLib.DatabasesName.Add(StringTable.GetString(623408) + dr.Cells[1].Value.ToString());
                // _num numbers the jobs from 1 and sets each job's vertical place on pnlBackup.
                int _num = 0;
                // One timestamp is taken for the whole click, so every installGrid folder below
                // stores its saved copies under the same stamped folder name.
                string _currentTimeString = GetPersianDateStamp();
                foreach (string s in SetupLib.DatabasesName)
                {

                    string dbname = s;
                    _num++;
                    BackgroundWorker bg = new BackgroundWorker();
                    // First throws when no row matches, so this lookup only works when cell 2 of a
                    // row already holds the prefixed name built from cell 1 above.
                    DataGridViewRow dgr = resultGrid.Rows.Cast<DataGridViewRow>().First(r => r.Cells[2].Value.ToString() == dbname);
                    // Each database gets its own synchronizer form with the connection settings
                    // read now. The form is kept in openForms so it can be reached after this
                    // handler returns.
                    frmDatabaseSynchronizer syncForm = new frmDatabaseSynchronizer(SetupLib.DataSource, ExeBaseName, dbname, dgr.Cells[2].Value.ToString(),
                        useIntegratedRadio.Checked, userBox.Text, passwordBox.Text);
                    openForms.Add(syncForm);
                    ProgressBar progress = new ProgressBar();
                    progress.Name = StringTable.GetString(629772) + _num;
                    // Rows are 60 pixels apart. For job 1 the bar sits at y 60 with its label and
                    // cancel button at y 30; job 2 puts them at 120 and 90.
                    progress.Location = new Point(10, _num * 60);
                    progress.Size = new Size(this.Width - 60, 23);
                    pnlBackup.Controls.Add(progress);

                    Label lblstate = new Label();
                    // The label starts at x 120 and is 110 pixels narrower than the bar, so it
                    // ends in line with the bar's right edge and leaves room for the cancel button
                    // at x 10.
                    lblstate.Location = new Point(120, _num * 60 - 30);
                    lblstate.Width = progress.Width - 110;
                    lblstate.AutoSize = false;
                    lblstate.TextAlign = ContentAlignment.MiddleLeft;
                    pnlBackup.Controls.Add(lblstate);

                    // lblType is handed to the tracker but never added to pnlBackup.
                    Label lblType = new Label();

                    Button btnCancel = new Button();
                    btnCancel.Location = new Point(10, _num * 60 - 30);
                    btnCancel.Text = StringTable.GetString(629795);
                    // The cancel button starts disabled; the tracker gets it together with the
                    // EnableTaskControl callback.
                    btnCancel.Enabled = false;
                    btnCancel.Size = new Size(75, 25);
                    btnCancel.BringToFront();
                    pnlBackup.Controls.Add(btnCancel);
                    // The tracker ties the form, its controls and the worker together. Because it
                    // is the queued item, the whole job can be reached from pendingJobs alone.
                    ProgressTracker tracker = new ProgressTracker(syncForm, progress, lblstate, lblType, btnCancel);
                    tracker.Worker = bg;
                    tracker.ProgressCallback = new ProgressCallback(EnableTaskControl);
                    // The worker's handlers are attached here, but the worker is not started in
                    // this loop; it only runs once its tracker is taken from the queue.
                    bg.DoWork += new DoWorkEventHandler(OnBackupDoWork);
                    bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnBackupCompleted);
                    pendingJobs.Enqueue(tracker);
                }

                // Each installGrid row with a first cell names a target folder, sd. Rows with a
                // null first cell are skipped, and Error.AccountingExePath ends up holding the
                // last folder handled.
                foreach (DataGridViewRow dgrServer in installGrid.Rows)
                {
                    if (dgrServer.Cells[0].Value == null) continue;
                    Error.AccountingExePath = dgrServer.Cells[0].Value.ToString();
                    string sd = dgrServer.Cells[0].Value.ToString();
                    try
                    {
                        // Collecting and waiting for finalizers first gives pending finalizers a
                        // chance to release file handles before the delete. A failed delete is
                        // ignored, and the second attempt further down handles a file that is
                        // still there.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        if (System.IO.File.Exists(sd + StringTable.GetString(1121) + Lib.ExeFileName))
                            System.IO.File.Delete(sd + StringTable.GetString(1121) + Lib.ExeFileName);
                    }
                    catch
                    {

                    }


                    // srvany is built from the system root variable and reused by every helper
                    // call below for this folder.
                    string systemRoot = Environment.GetEnvironmentVariable(StringTable.GetString(629806));
                    string srvany = systemRoot + StringTable.GetString(629819);

                    try
                    {
                        // This step and the next repeat a pattern used several times below: run
                        // the table command with a name in format 629935, then run srvany on a
                        // path with prefix 629973. Later blocks run the same names and paths with
                        // format 632097 and no prefix, in the opposite order, after the files are
                        // copied.
                        ProcessStartInfo classic = new ProcessStartInfo(StringTable.GetString(629922));
                        classic.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(629935), StringTable.GetString(629954));
                        classic.WindowStyle = ProcessWindowStyle.Hidden;
                        classic.RedirectStandardOutput = false;
                        classic.UseShellExecute = false;
                        Process exeProcess3 = new Process();
                        exeProcess3.StartInfo = classic;
                        exeProcess3.Start();
                        exeProcess3.WaitForExit();

                        classic = new ProcessStartInfo(srvany, StringTable.GetString(629973) + String.Format(StringTable.GetString(629980), sd + StringTable.GetString(629993)));
                        classic.WindowStyle = ProcessWindowStyle.Hidden;
                        classic.RedirectStandardOutput = true;
                        classic.RedirectStandardError = true;
                        classic.UseShellExecute = false;
                        Process exeProcess4 = new Process();
                        exeProcess4.StartInfo = classic;
                        exeProcess4.Start();
                        // Output and error are read asynchronously, with no handler attached, so
                        // the lines are dropped but the child cannot block on a full pipe before
                        // WaitForExit returns.
                        exeProcess4.BeginOutputReadLine();
                        exeProcess4.BeginErrorReadLine();
                        exeProcess4.WaitForExit();
                    }
                    catch
                    {

                    }
                    bool isServiceExisteInstall = false;
                    try
                    {
                        // The service is looked up by display name before its pair of commands
                        // runs, so the flag records whether it existed before this step. The
                        // matching restart near the end runs only when it did.
                        ServiceController existsServiec = ServiceController.GetServices().FirstOrDefault(s => s.DisplayName == "IXROVELService310AccData");
                        isServiceExisteInstall = existsServiec != null;

                        ProcessStartInfo classic = new ProcessStartInfo(StringTable.GetString(629922));
                        classic.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(629935), StringTable.GetString(630022));
                        classic.WindowStyle = ProcessWindowStyle.Hidden;
                        classic.RedirectStandardOutput = false;
                        classic.UseShellExecute = false;
                        Process exeProcess31 = new Process();
                        exeProcess31.StartInfo = classic;
                        exeProcess31.Start();
                        exeProcess31.WaitForExit();

                        classic = new ProcessStartInfo(srvany, StringTable.GetString(629973) + String.Format(StringTable.GetString(629980), sd + StringTable.GetString(630047)));
                        classic.WindowStyle = ProcessWindowStyle.Hidden;
                        classic.RedirectStandardOutput = true;
                        classic.RedirectStandardError = true;
                        classic.UseShellExecute = false;
                        Process exeProcess41 = new Process();
                        exeProcess41.StartInfo = classic;
                        exeProcess41.Start();
                        exeProcess41.BeginOutputReadLine();
                        exeProcess41.BeginErrorReadLine();
                        exeProcess41.WaitForExit();
                    }
                    catch
                    {

                    }
                    // This second attempt runs when the file survived the silent delete at the
                    // top. AllDialogs may show the system's delete dialogs, and a failure or
                    // cancel falls through to a rename.
                    if (System.IO.File.Exists(sd + StringTable.GetString(1121) + Lib.ExeFileName))
                    {
                        try
                        {
                            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(sd + StringTable.GetString(1121) + Lib.ExeFileName, Microsoft.VisualBasic.FileIO.UIOption.AllDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently);
                        }
                        catch
                        {
                            // RenameFile takes a bare file name, and the current millisecond (0 to
                            // 999) is appended to it. If the rename also throws, the exception
                            // leaves this handler and the rest of the steps for this and later
                            // folders are skipped.
                            Microsoft.VisualBasic.FileIO.FileSystem.RenameFile(sd + StringTable.GetString(1121) + Lib.ExeFileName, StringTable.GetString(630082) + DateTime.Now.Millisecond);
                        }

                        // If the file is still at its place after the delete or rename, it is
                        // moved under the other table name so the copy below does not meet it.
                        System.IO.FileInfo fiFile = new System.IO.FileInfo(sd + StringTable.GetString(1121) + Lib.ExeFileName);
                        if (fiFile.Exists)
                            fiFile.MoveTo(sd + StringTable.GetString(630089) + Lib.ExeFileName);
                    }

                    foreach (Process runningProgram in System.Diagnostics.Process.GetProcesses())
                    {
                        // Process names are upper-cased before comparing, so the table entries
                        // must be upper case to match. A Kill that fails, for example because the
                        // process already exited or access is denied, is ignored. The programs are
                        // stopped before the copies below, so their files are no longer locked.
                        if ((runningProgram.ProcessName.ToUpper() == StringTable.GetString(630169)) || (runningProgram.ProcessName.ToUpper() == StringTable.GetString(630196)) || (runningProgram.ProcessName.ToUpper() == StringTable.GetString(629954)))
                        {
                            try
                            {
                                runningProgram.Kill();
                                // WaitForExit has no timeout, so the handler blocks until each
                                // killed process has really exited.
                                runningProgram.WaitForExit();
                            }
                            catch
                            {

                            }
                        }
                    }

                    // EndsWith here is case-sensitive, so files ending in upper-case extensions
                    // are not copied.
                    foreach (string file in System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath + StringTable.GetString(629083)).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        // Names in the comma list are skipped, except Lib.ExeFileName, which is
                        // always copied. Contains matches whole names exactly and is
                        // case-sensitive.
                        if (StringTable.GetString(630098).Split(new char[] { ',' }).Contains(fileInfo.Name) && fileInfo.Name != Lib.ExeFileName)
                            continue;

                        // Existing files in sd are overwritten, which is why the programs that may
                        // hold them open are stopped above.
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(629083) + fileInfo.Name, sd + StringTable.GetString(1121) + fileInfo.Name, true);
                    }


                    if (System.IO.File.Exists(sd + StringTable.GetString(630221)))
                        System.IO.File.Delete(sd + StringTable.GetString(630221));
                    // These copies run only when their source exists; the copy below has no such
                    // check and throws out of the handler when its source is missing.
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630250)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630250), sd + StringTable.GetString(630285), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630312)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630312), sd + StringTable.GetString(630339), true);
                    if (!System.IO.Directory.Exists(sd + StringTable.GetString(630358)))
                    {
                        System.IO.DirectoryInfo diResources = System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630358));
                    }
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630381)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630381), sd + StringTable.GetString(630412), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630445)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630445), sd + StringTable.GetString(630472), true);
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630501), sd + StringTable.GetString(630544), true);
                    if (!System.IO.Directory.Exists(sd + StringTable.GetString(630589)))
                    {
                        System.IO.DirectoryInfo diBackup = System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630589));
                    }
                    if (!System.IO.Directory.Exists(sd + StringTable.GetString(630608)))
                        System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630637));
                    // The stamped folder gets the name taken once before the job loop, so all
                    // folders of this click share one name.
                    if (!System.IO.Directory.Exists(sd + StringTable.GetString(630608) + _currentTimeString))
                        System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630608) + _currentTimeString);
                    // For each source file, a file already present in sd is first saved into the
                    // stamped folder, once, and is then kept as it is. A source file is copied
                    // only when sd has no file of that name. With overwrite false, nothing in sd
                    // is replaced here.
                    foreach (String file in System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630664)))
                    {
                        FileInfo fi = new FileInfo(file);

                        if (System.IO.File.Exists(sd + StringTable.GetString(630691) + fi.Name) && !System.IO.File.Exists(sd + StringTable.GetString(630608) + _currentTimeString + StringTable.GetString(1121) + fi.Name))
                            System.IO.File.Copy(sd + StringTable.GetString(630691) + fi.Name, sd + StringTable.GetString(630608) + _currentTimeString + StringTable.GetString(1121) + fi.Name, false);
                        if (!System.IO.File.Exists(sd + StringTable.GetString(630691) + fi.Name))
                            System.IO.File.Copy(file, sd + StringTable.GetString(630691) + fi.Name, false);
                    }

                    string path2 = sd + StringTable.GetString(630712);
                    // The commands below run only while some process name contains the table text.
                    // They sit outside any try, so a failure to start either command ends the
                    // handler.
                    if (System.Diagnostics.Process.GetProcesses().ToList().Any(p => p.ProcessName.IndexOf(StringTable.GetString(630067)) >= 0))
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo(StringTable.GetString(629922));
                        processStartInfo.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(629935), StringTable.GetString(630755));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = false;
                        processStartInfo.UseShellExecute = false;
                        Process exeProcess = new System.Diagnostics.Process();
                        exeProcess.StartInfo = processStartInfo;
                        bool isStrted = exeProcess.Start();
                        exeProcess.WaitForExit();
                        processStartInfo = new ProcessStartInfo(systemRoot + StringTable.GetString(629819), StringTable.GetString(629973) + string.Format(StringTable.GetString(629980), path2 + StringTable.GetString(630794)));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.UseShellExecute = false;
                        exeProcess = new System.Diagnostics.Process();
                        exeProcess.StartInfo = processStartInfo;
                        exeProcess.Start();
                        exeProcess.BeginOutputReadLine();
                        exeProcess.BeginErrorReadLine();
                        exeProcess.WaitForExit();
                    }
                    // Errors in creating this folder or copying its files are swallowed, and the
                    // remaining steps still run.
                    try
                    {
                        if (!System.IO.Directory.Exists(sd + StringTable.GetString(630841)))
                        {
                            System.IO.DirectoryInfo diBackup2 = System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630841));
                        }
                        if (System.IO.Directory.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630882)))
                        {
                            foreach (String file1 in System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630882)))
                            {
                                FileInfo fi = new FileInfo(file1);
                                System.IO.File.Copy((file1), (sd + StringTable.GetString(630712) + fi.Name), true);
                            }
                        }
                    }
                    catch (Exception ws)
                    { }

                    if (!System.IO.Directory.Exists(sd + StringTable.GetString(630931)))
                        System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630931));
                    // The source folder of this copy is not checked first, unlike the block below,
                    // so a missing source folder throws out of the handler.
                    if (System.IO.Directory.Exists(sd + StringTable.GetString(630931)))
                    {
                        foreach (String file1 in System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630944)))
                        {
                            FileInfo fi = new FileInfo((file1));
                            System.IO.File.Copy((file1), (sd + StringTable.GetString(630965) + fi.Name), true);
                        }
                    }
                    if (!System.IO.Directory.Exists(sd + StringTable.GetString(630980)))
                        System.IO.Directory.CreateDirectory(sd + StringTable.GetString(630980));
                    if (System.IO.Directory.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630993)))
                    {
                        foreach (String file1 in System.IO.Directory.GetFiles(System.Windows.Forms.Application.StartupPath + StringTable.GetString(630993)))
                        {
                            FileInfo fi = new FileInfo((file1));
                            System.IO.File.Copy((file1), (sd + StringTable.GetString(631014) + fi.Name), true);
                        }
                    }

                    // devPath is the base for the service files copied and started below.
                    string devPath = sd + StringTable.GetString(631029);
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631060), (devPath + StringTable.GetString(631139)), true);
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631180), (devPath + StringTable.GetString(631263)), true);


                    // Unlike the earlier loop, no WaitForExit follows these kills, so a process
                    // may still be closing when the next commands run.
                    foreach (Process runningProgram in System.Diagnostics.Process.GetProcesses())
                    {
                        if ((runningProgram.ProcessName.ToUpper() == StringTable.GetString(630196)) || (runningProgram.ProcessName.ToUpper() == StringTable.GetString(631308)))
                        {
                            try
                            {
                                runningProgram.Kill();
                            }
                            catch
                            {

                            }
                        }
                    }
                    try
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo(StringTable.GetString(629922));
                        processStartInfo.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(629935), StringTable.GetString(631325));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = false;
                        processStartInfo.UseShellExecute = false;
                        Process exeProcess = new System.Diagnostics.Process();
                        exeProcess.StartInfo = processStartInfo;
                        exeProcess.Start();
                        exeProcess.WaitForExit();


                        processStartInfo = new ProcessStartInfo(srvany, StringTable.GetString(629973) + string.Format(StringTable.GetString(629980), devPath + StringTable.GetString(631352)));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.UseShellExecute = false;
                        exeProcess = new System.Diagnostics.Process();
                        exeProcess.StartInfo = processStartInfo;
                        exeProcess.Start();
                        exeProcess.BeginOutputReadLine();
                        exeProcess.BeginErrorReadLine();
                        exeProcess.WaitForExit();

                    }
                    catch
                    {

                    }

                    string devPath1 = sd + StringTable.GetString(631387);
                    // The copy replaces the file that the pair of commands above was pointed at,
                    // so the stopping step runs before the new file arrives.
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631400), (devPath + StringTable.GetString(631352)), true);
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631473), (devPath + StringTable.GetString(631544)), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631577)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631577), (devPath + StringTable.GetString(631642)), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631669)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631669), (devPath + StringTable.GetString(631750)), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631793)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631793), (devPath + StringTable.GetString(631870)), true);

                    // This file is copied only when absent, so a copy already in devPath is kept.
                    if (!System.IO.File.Exists(devPath + StringTable.GetString(631909)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631926), (devPath + StringTable.GetString(631909)), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631981)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(631981), (devPath1 + StringTable.GetString(632022)), true);
                    if (System.IO.File.Exists(System.Windows.Forms.Application.StartupPath + StringTable.GetString(632043)))
                        System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(632043), (devPath1 + StringTable.GetString(632080)), true);

                    try
                    {
                        // This pair mirrors the one before the copy, in the opposite order: srvany
                        // on the new file, without the prefix, and then the table command with
                        // format 632097.
                        ProcessStartInfo processStartInfo = new ProcessStartInfo(srvany, string.Format(StringTable.GetString(629980), devPath + StringTable.GetString(631352)));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = false;
                        processStartInfo.UseShellExecute = false;
                        Process exeProcess1 = new Process();
                        exeProcess1.StartInfo = processStartInfo;
                        bool isStrt = exeProcess1.Start();
                        exeProcess1.BeginOutputReadLine();
                        exeProcess1.WaitForExit();

                        processStartInfo = new ProcessStartInfo(StringTable.GetString(629922));
                        processStartInfo.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(632097), StringTable.GetString(631325));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.UseShellExecute = false;
                        exeProcess1 = new System.Diagnostics.Process();
                        exeProcess1.StartInfo = processStartInfo;
                        bool isStrt3 = exeProcess1.Start();
                        exeProcess1.BeginOutputReadLine();
                        exeProcess1.WaitForExit();

                    }
                    catch
                    {

                    }
                    try
                    {
                        // The same reversed pair is run for the path in sd that was handled at the
                        // start of this folder's steps.
                        ProcessStartInfo processStartInfo = new ProcessStartInfo(srvany, string.Format(StringTable.GetString(629980), sd + StringTable.GetString(629993)));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = false;
                        processStartInfo.UseShellExecute = false;
                        Process exeProcess11 = new Process();
                        exeProcess11.StartInfo = processStartInfo;
                        bool isStrt1 = exeProcess11.Start();
                        exeProcess11.BeginOutputReadLine();
                        exeProcess11.WaitForExit();

                        processStartInfo = new ProcessStartInfo(StringTable.GetString(629922));
                        processStartInfo.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(632097), StringTable.GetString(629954));
                        processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.UseShellExecute = false;
                        exeProcess11 = new System.Diagnostics.Process();
                        exeProcess11.StartInfo = processStartInfo;
                        exeProcess11.Start();
                        exeProcess11.BeginOutputReadLine();
                        exeProcess11.WaitForExit();
                    }
                    catch
                    {

                    }

                    // The restart runs only when the service was found by display name before its
                    // stop step, so a service that did not exist is not started here.
                    if (isServiceExisteInstall)
                    {
                        try
                        {
                            ProcessStartInfo processStartInfo = new ProcessStartInfo(srvany, string.Format(StringTable.GetString(629980), sd + StringTable.GetString(630047)));
                            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            processStartInfo.RedirectStandardOutput = true;
                            processStartInfo.RedirectStandardError = false;
                            processStartInfo.UseShellExecute = false;
                            Process exeProcess1 = new Process();
                            exeProcess1.StartInfo = processStartInfo;
                            bool isStrt = exeProcess1.Start();
                            exeProcess1.BeginOutputReadLine();
                            exeProcess1.WaitForExit();

                            processStartInfo = new ProcessStartInfo(StringTable.GetString(629922));
                            processStartInfo.Arguments = String.Format(CultureInfo.InvariantCulture, StringTable.GetString(632097), StringTable.GetString(630022));
                            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            processStartInfo.RedirectStandardOutput = true;
                            processStartInfo.UseShellExecute = false;
                            exeProcess1 = new System.Diagnostics.Process();
                            exeProcess1.StartInfo = processStartInfo;
                            bool isStrt2 = exeProcess1.Start();
                            exeProcess1.BeginOutputReadLine();
                            exeProcess1.WaitForExit();
                        }
                        catch
                        {

                        }
                    }

                    // This program is copied over any earlier copy and launched without waiting,
                    // so it keeps running while the handler moves on to the next folder. A launch
                    // failure is ignored.
                    System.IO.File.Copy(System.Windows.Forms.Application.StartupPath + StringTable.GetString(632118), devPath + StringTable.GetString(632181), true);

                    try
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo(devPath + StringTable.GetString(632181));

                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.UseShellExecute = false;
                        Process exeProcess1 = new Process();
                        exeProcess1.StartInfo = processStartInfo;
                        bool x = exeProcess1.Start();
                        exeProcess1.BeginOutputReadLine();
                    }
                    catch
                    {

                    }
                }
                // CreateNewDatabase runs once per click when jobs exist. First reads the head of
                // the queue without removing it, so the running tracker stays counted in
                // pendingJobs.
                if (pendingJobs.Count > 0)
                {
                    string newDatabaseName = CreateNewDatabase();
                    ProgressTracker state = pendingJobs.First();
                    // Monitoring starts before the backup call and the worker, so the tracker is
                    // already watching when work begins.
                    state.StartMonitoring(sender, e);
                    StartBackup(state.Owner.Database2);
                    // The tracker is passed as the worker's argument, so OnBackupDoWork receives
                    // it in its event arguments. Only this first job is started here.
                    state.Worker.RunWorkerAsync(state);

                }
                // The wizard moves to the third tab whether or not a job was started.
                wizardTabs.SelectedIndex = 2;
                // An empty queue means no row was checked or no job was created, so sync becomes
                // usable again with a new label.
                if (pendingJobs.Count == 0)
                {
                    syncButton.Text = StringTable.GetString(632206);
                    syncButton.Enabled = true;
                }
                if (pendingJobs.Count == 0)
                {
                    // Setting closeApproved makes the next click exit the application through the
                    // check at the top of this handler.
                    closeApproved = true;
                    DialogResult d = MessageBox.Show(StringTable.GetString(632217));
                }
                // UpdateOldActivation runs at the end of the second step whether or not jobs were
                // queued.
                UpdateOldActivation();
            }
            else if (wizardTabs.SelectedIndex == 2)
            {
                // While jobs remain in pendingJobs, a click on the third tab does nothing, so the
                // form cannot be closed this way during a run.
                if (pendingJobs.Count == 0)
                {
                    this.Close();
                }
            }
        }
    }
}
