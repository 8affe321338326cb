/*
 * Part of frmMain. ProgressTracker ties a frmDatabaseSynchronizer to a progress bar, two labels
 * and a button. Its one-second Windows Forms timer copies the owner's ProgressValue and database
 * name onto them while StartMonitoring has it running, and OnWorkerCompleted sets the bar to 100
 * and stops the timer. BackupWorkerDoWork runs as a BackgroundWorker handler: it zips a backup
 * file when the checkbox asks for it, then removes the original.
 */
using Embedded;
using Ionic.Zip;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DatabaseSynchronizer
{
    public partial class frmMain : System.Windows.Forms.Form
    {
        private delegate void ProgressCallback(frmMain.ProgressTracker b);
        private delegate void CompletionCallback();
        private delegate void CheckBoxAction(CheckBox chk);
        private delegate void ProgressBarAction(ProgressBar PG, int Value);
        private class ProgressTracker
        {
            public Label StatusLabel;
            public Label PercentLabel;
            public frmDatabaseSynchronizer Owner;
            public ProgressBar ProgressControl;
            public frmMain.ProgressCallback ProgressCallback;
            public Button ActionButton;
            /// <summary>
            /// Counts ticks since construction and is never reset, so restarting monitoring
            /// continues the count.
            /// </summary>
            private int tickCount = 0;

            /// <summary>
            /// A Windows Forms timer raises Tick on the UI thread, so OnTimerTick can set control
            /// properties directly.
            /// </summary>
            private Timer refreshTimer;


            public BackgroundWorker Worker
            {
                get;
                set;
            }

            /// <summary>
            /// Each tracker adds its own Click handler to the button, so two trackers sharing one
            /// button both react to a click. PercentLabel is moved onto StatusLabel's position.
            /// </summary>
            public ProgressTracker(frmDatabaseSynchronizer frmDatabaseSynchronizer, ProgressBar PG, Label Label1, Label lblValue, Button Button1)
            {
                this.Owner = frmDatabaseSynchronizer;
                this.ProgressControl = PG;
                this.refreshTimer = new Timer();
                this.refreshTimer.Interval = 1000;
                this.PercentLabel = lblValue;
                this.refreshTimer.Tick += new EventHandler(this.OnTimerTick);
                this.StatusLabel = Label1;
                this.PercentLabel.AutoSize = true;
                this.PercentLabel.Location = this.StatusLabel.Location;
                this.PercentLabel.Left = this.StatusLabel.Left;
                this.ActionButton = Button1;
                this.ActionButton.Click += new EventHandler(this.OnActionButtonClick);
            }

            private void OnActionButtonClick(object sender, EventArgs e)
            {
                bool finished = this.Owner.Finished;
                if (finished)
                {
                    // Form.Opacity clamps values above 1.0, so 100.0 means fully opaque.
                    this.Owner.Opacity = 100.0;
                    DialogResult dialogResult = this.Owner.ShowDialog();
                }
                else
                {
                    this.Owner.SetfrmOpacity(this.Owner, 100);
                }
            }
            private void OnTimerTick(object sender, EventArgs e)
            {
                ProgressBar progressBar = this.ProgressControl;
                int pValue;
                // ProgressBar.Value throws outside Minimum..Maximum, so values above 100 are
                // capped. For example, 130 sets the bar to 100 while PercentLabel still shows 130.
                // Negative values are not capped.
                if (this.Owner.ProgressValue > 100)
                {
                    pValue = 100;
                }
                else
                {
                    pValue = this.Owner.ProgressValue;
                }
                progressBar.Value = pValue;
                Label statusLabel = this.StatusLabel;
                string[] parts = new string[5];
                parts[0] = StringTable.GetString(648481);
                parts[1] = this.Owner.Database2;
                parts[2] = StringTable.GetString(648534);
                // Incremented before formatting, so the first tick shows 1. At 1000 ms per tick
                // this roughly counts seconds.
                this.tickCount = this.tickCount + 1;
                parts[3] = Conversions.ToString(this.tickCount);
                parts[4] = StringTable.GetString(648579);
                statusLabel.Text = string.Concat(parts);
                this.PercentLabel.Text = Conversions.ToString(this.Owner.ProgressValue);
            }

            public void StartMonitoring(object sender, EventArgs e)
            {
                this.refreshTimer.Start();
            }

            /// <summary>
            /// The sender must be a frmMain. Otherwise the as-cast yields null and the call throws
            /// before the timer is stopped.
            /// </summary>
            public void OnWorkerCompleted(object sender, EventArgs e)
            {
                (sender as frmMain).SetProgressValue(this.ProgressControl, 100);
                this.refreshTimer.Stop();
            }
        }
        private CheckBox zipCheckBox;
        private void BackupWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // e.Argument carries the backup file path. A null argument throws here.
            string text = e.Argument.ToString();
            // Reads the checkbox from the worker thread. Zipping happens only when the box is
            // checked and the file exists.
            bool flag = this.zipCheckBox.Checked && File.Exists(text);
            if (flag)
            {
                Lib.ZipFile(text, true);
            }
            // The original is deleted only when it was zipped in this run and the companion file
            // with the suffixed name exists, so a failed or skipped zip leaves the backup in place.
            bool flag2 = flag && File.Exists(text + StringTable.GetString(628140));
            if (flag2)
            {
                File.Delete(text);
            }
        }
    }
}
