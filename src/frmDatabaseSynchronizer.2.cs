/*
 * Brings a second database's set of tables in line with a first one and records each outcome in
 * grids. RunSynchronization drives the steps in order. It lists source tables missing from
 * targetTables, creates them on Connectionstr2 and drops target tables that sourceDatabase lacks.
 * It then lists SD_TablesToBeAltered entries that are missing or whose create output differs, and
 * hands off to ProcessDataRows and LoadTableList. The grids carry state between steps: column 0 is
 * a checkbox that selects a row, column 1 holds the table name, and row colours record success or
 * failure.
 */
using System;
using System.Windows.Forms;
using System.IO.Compression;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Drawing;
using System.Management;
using System.ServiceProcess;
using Embedded;
using Simego.SQLTools.MsSql;

namespace DatabaseSynchronizer
{
    public partial class frmDatabaseSynchronizer : Form
    {
        /// <summary>
        /// Rows are checked between steps because the later methods act only on checked rows, so
        /// the order of calls here matters.
        /// </summary>
        private void RunSynchronization(object sender, DoWorkEventArgs e)
        {

            // Check if a table exist in new database and not exist in old one create that table
            foreach (string table in sourceTables.Keys)
            {
                // Only names absent from targetTables are queued, each with the create action
                // label.
                if (!targetTables.ContainsKey(table))
                {
                    AddGridRow(gridSourceTables, table, MessageStrings.CreateTable);

                }
            }
            #region UnActive
            // Every queued row is checked, so CreateSelectedTables acts on all of them; it casts
            // column 0 to bool and skips unchecked rows.
            for (int i = 0; i < gridSourceTables.RowCount; i++)
            {
                gridSourceTables[0, i].Value = true;
            }
            #endregion
            // create table if exist in new database and not in old database
            CreateSelectedTables();

            // Remove tables from old database they are not exists in new database
            while (targetTables.Keys.Any(e1 => !sourceDatabase.UserTables.ContainsKey(e1)))
            {
                // The key is looked up again on each pass and removed below, so targetTables is
                // never changed while it is being enumerated.
                var tableName = targetTables.Keys.First(e1 => !sourceDatabase.UserTables.ContainsKey(e1));
                // The drop statement is the message prefix followed directly by the table name,
                // run on the second connection.
                DataTier.GetTableData(MessageStrings.DropTable + tableName, Connectionstr2);
                targetTables.Remove(tableName);
            }

            CompareTableData();

            #region UnActive
            // Every difference row is checked so that the steps after it process all of them.
            for (int i = 0; i < gridDifferences.RowCount; i++)
            {
                gridDifferences[0, i].Value = true;
            }
            #endregion

            ProcessDataRows();
            LoadTableList();

        }



        // Creates the script for new tables

        private void CreateSelectedTables()
        {
            // With nothing queued, the progress base still moves on by 10.
            if (gridSourceTables.RowCount == 0)
            {
                progressBase += 10;
                return;
            }
            int count = 0;
            for (int i = 0; i < gridSourceTables.RowCount; i++)
            {
                if ((bool)gridSourceTables[0, i].Value == false)
                    continue;


                try
                {
                    // Scales the row index into the range 0 to 9; with 4 rows, row 3 gives 30 / 4
                    // = 7 by integer division.
                    progressBase = (i * 10) / gridSourceTables.RowCount;
                    string txt = gridSourceTables[1, i].Value.ToString().Trim();
                    string script = sourceDatabase.UserTables[txt].ScriptCreate();
                    // Line breaks become spaces, so the script is sent as one line.
                    script = script.Replace('\n', ' ');
                    script = script.Replace('\r', ' ');

                    // Only this exact column definition loses its NOT NULL clause; any other
                    // wording is left as it is.
                    script = script.Replace("[EINGOLD] FLOAT DEFAULT ((0)) NOT NULL", "[EINGOLD] FLOAT DEFAULT ((0))");


                    DataTier.GetTableData(script, Connectionstr2);

                    // The entry is taken from targetDatabase after the script has run; if the name
                    // is already in targetTables, Add throws and the row turns red.
                    targetTables.Add(txt, targetDatabase.UserTables[txt] as MsSqlTable);
                    gridSourceTables.Rows[i].DefaultCellStyle.BackColor = Color.LightGreen;
                }
                catch (Exception ex)
                {

                    // The exception is swallowed, so the loop goes on to the next table.
                    gridSourceTables.Rows[i].DefaultCellStyle.BackColor = Color.Red;
                }
            }
            // Runs after all rows have been handled, even when some of them failed.
            GenerateSyncScripts();


        }

        // Lists tables that are missing or differ in the old database
        private void CompareTableData()
        {

            // The list from the first connection is the reference, and each table in it is checked
            // against the second connection's list.
            var td1 = DataTier.GetTableData("select * from SD_TablesToBeAltered", Connectionstr1);

            var td2 = DataTier.GetTableData("select * from SD_TablesToBeAltered", Connectionstr2);

            for (int i = 0; i < td1.Select().Length; i++)
            {
                string Tablename = td1.Select()[i]["Table"].ToString();
                // A table listed only on the first side is queued for creation and skips the
                // schema comparison.
                if (td2.Select("[Table]='" + Tablename + "'").Length == 0)
                {
                    AddGridRow(gridDifferences, Tablename, MessageStrings.CreateTable);
                    continue;
                }
                else
                {
                    DataTable td3 = DataTier.GetTableData("show create table " + Tablename, Connectionstr1);
                    DataTable td4 = DataTier.GetTableData("show create table " + Tablename, Connectionstr2);
                    string st1 = "", st2 = "";
                    // Each row of the create output is trimmed before joining, so whitespace at
                    // the ends of a row does not count as a difference.
                    for (int j = 0; j < td3.Rows.Count; j++) st1 += td3.Rows[j][0].ToString().Trim();
                    for (int j = 0; j < td4.Rows.Count; j++) st2 += td4.Rows[j][0].ToString().Trim();
                    if (st1 != st2)
                    {
                        AddGridRow(gridDifferences, Tablename, MessageStrings.AlterTable);
                    }
                }
            }
        }

        //perform table alteration process
        private void RetryFailedTables()
        {

            if (gridDifferences.RowCount == 0) return;

            int count = 0;
            ArrayList d = new ArrayList();
            d.AddRange(gridDifferences.Rows);
            // Each pass retries only the rows that failed in the pass before. The count grows only
            // for passes with a failure, so after 10 such passes the remaining rows stay red and
            // checked.
            while (d.Count > 0 && count < 10)
            {

                ArrayList nd = new ArrayList();
                for (int i = 0; i < d.Count; i++)
                {
                    var row = (DataGridViewRow)d[i];
                    // Unchecked rows are skipped and are not carried into the next pass.
                    if ((bool)gridDifferences[0, row.Index].Value == false)
                        continue;
                    try
                    {
                        string txt = gridDifferences[1, row.Index].Value.ToString();

                        // change table checksum

                        DataTable td = DataTier.GetTableData("show create table " + txt, Connectionstr1);
                        string st = "";
                        // Unlike CompareTableData, the rows are joined untrimmed, and the result
                        // runs as a statement on the second connection.
                        for (int j = 0; j < td.Rows.Count; j++) st += td.Rows[j][0].ToString();
                        if (gridDifferences[2, row.Index].Value.ToString() == MessageStrings.AlterTable)
                        {
                            // For an alter row, the table's checksum on the target is blanked
                            // before the statement runs.
                            DataTable qq = DataTier.GetTableData("update sd_Tablestobealtered set Checksum ='' where [Table]='" + txt + "'", Connectionstr2);
                        }

                        // This variant lets a failure reach the catch below, which is what drives
                        // the retry.
                        DataTable dt = DataTier.GetTableDataWithoutTryCatch(st, Connectionstr2);

                        row.DefaultCellStyle.BackColor = Color.LightGreen;
                        gridDifferences[0, row.Index].Value = false;
                    }
                    catch (Exception exp)
                    {

                        // A create row that fails with a duplicate column error is treated as
                        // done.
                        if (exp.Message.Contains("Duplicate column") && gridDifferences[2, row.Index].Value.ToString() == MessageStrings.CreateTable)
                        {
                            row.DefaultCellStyle.BackColor = Color.LightGreen;
                            gridDifferences[0, row.Index].Value = false;
                            continue;
                        }


                        // The row stays checked so that the next pass tries it again.
                        row.Cells[0].Value = true;

                        nd.Add(row);
                        row.DefaultCellStyle.BackColor = Color.Red;

                    }
                }
                if (nd.Count > 0)
                    count++;
                d = nd;

            }

        }

        private void LoadTableList()
        {
            // The query joins a string-table entry, the source database name and a message string
            // with no separators.
            string dbName = StringTable.GetString(5761) + sourceDatabase.Name + MessageStrings.GetCorruptedDbTables;

            DataTable corruptedTablesDB = DataTier.GetTableData(dbName, Connectionstr2);

            // Each result row adds one entry with the create label, read from the column named by
            // GridViewColumns.TableAlreadyCorruptedDB.
            for (int i = 0; i < corruptedTablesDB.Rows.Count; i++)
                AddGridRow(gridTableList, corruptedTablesDB.Rows[i][GridViewColumns.TableAlreadyCorruptedDB].ToString(), MessageStrings.CreateTable);

        }

    }


}
