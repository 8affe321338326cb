/*
 * Compares a source and a target SQL Server database and pushes selected differences to the
 * target, with every query going through DataTier on Connectionstr1 (source) or Connectionstr2
 * (target). CompareDatabaseObjects and CompareTableData take DoWorkEventArgs and report through
 * SetLabelText, SetProgressValue and AddGridRow, filling columnGrid, foreignKeysGrid and
 * foreignKeyDetailGrid. CompareTableData leaves rows in foreignKeysGrid whose checkbox (column 0),
 * name (column 1) and status text (column 2) ApplySelectedChanges later reads to fetch scripts
 * from the source and run them on the target. The progress2 field is raised by
 * CompareDatabaseObjects and ApplySelectedChanges.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Simego.SQLTools.Common;
using Simego.SQLTools.MsSql;
using AfarinLib;
using System.ComponentModel;
using Embedded;

namespace DatabaseSynchronizer
{
    public partial class frmDatabaseSynchronizer : Form
    {
        #region

        private void CompareDatabaseObjects(object sender, DoWorkEventArgs e)
        {
            // Status text reads "Getting list of tables ...".
            SetLabelText(statusLabel, "در حال دریافت لیست جداول ...");
            System.Collections.ArrayList tb = new System.Collections.ArrayList();
            foreach (SqlObject item in sourceDatabase.Objects)
            {
                if (item.Type == SqlObject.SqlObjectType.USER_TABLE)
                {
                    tb.Add(item);
                }
            }
            System.Collections.ArrayList tb2 = new System.Collections.ArrayList();
            foreach (SqlObject item in targetDatabase.Objects)
            {
                if (item.Type == SqlObject.SqlObjectType.USER_TABLE)
                {
                    tb2.Add(item);
                }
            }
            // i is a float so i / tb.Count is not integer division; with 4 tables the object bar
            // goes 12, 25, 37, 50, and progress2 gets 2, 5, 7, 10.
            float i = 0;
            foreach (SqlObject item in tb)
            {
                i++;
                progress2 = (int)(i * 10 / tb.Count);
                SetLabelText(statusLabel, item.Name);                
                SetProgressValue(objectProgressBar, (int)(i / tb.Count * 50));
                bool b = false;
                // Linear, case-sensitive name match against every target table; only source tables
                // are listed, so tables that exist only in the target never appear in columnGrid.
                foreach (SqlObject item2 in tb2)
                {
                    if (item.Name == item2.Name)
                    {
                        b = true;
                        break;
                    }
                }
                // Status is "Select for synchronization" when missing from the target, otherwise
                // "Exists in both databases".
                if (!b)
                    AddGridRow(columnGrid, item.Name, "برای همگام سازی انتخاب کنید");
                else
                    AddGridRow(columnGrid, item.Name, "وجود در هر دو دیتابیس");
            }
            SetLabelText(statusLabel, "آماده");
        }
        private void CompareTableData(object sender, DoWorkEventArgs e)
        {
            #region

            string Query = "select * from dbo.PROGET";
            sourceData = new DataTable();
            targetData = new DataTable();
            // Unlike the target read below, a failure here is not caught and ends the handler.
            sourceData = DataTier.GetTableData(Query, Connectionstr1);

            try
            {
                // If the target read fails it is treated as empty, so every source WebPanel value
                // is then reported as missing.
                targetData = DataTier.GetTableData(Query, Connectionstr2);
            }
            catch
            {
                targetData =new DataTable();
            }
            

            ArrayList names = new ArrayList();
            #endregion
            #region
            foreach (DataRow row1 in sourceData.Rows)
            {
                // The row-count test comes first because a new empty DataTable has no WebPanel
                // column, and Select on an unknown column throws.
                if (targetData.Rows.Count == 0 || targetData.Select("WebPanel='" + row1["WebPanel"].ToString() + "'").Length == 0)
                {
                    // Compares only with the last row's name column, so consecutive source rows
                    // with the same WebPanel add one grid row, while non-adjacent repeats are
                    // added again.
                    if (foreignKeysGrid.RowCount == 0 || row1["WebPanel"].ToString() != foreignKeysGrid[1, foreignKeysGrid.RowCount - 1].Value.ToString())
                    {
                        AddGridRow(foreignKeysGrid, row1["WebPanel"].ToString(), "برای همگام سازی انتخاب کنید");
                    }
                }
                else
                {
                    // names gets one entry per matching source row, so a WebPanel with three rows
                    // is checked three times below.
                    names.Add(row1["WebPanel"].ToString());
                }
            }

            #endregion
            #region

            // WebPanel values present only in the target go to foreignKeyDetailGrid, with no
            // duplicate check.
            foreach (DataRow row2 in targetData.Rows)
            {
                if (sourceData.Select("WebPanel='" + row2["WebPanel"].ToString() + "'").Length == 0)
                {
                    AddGridRow(foreignKeyDetailGrid, row2["WebPanel"].ToString(), "برای همگام سازی انتخاب کنید");
                }
            }

            #endregion
            #region

            int step = 0;
            foreach (string row in names)
            {
                // Cancellation is checked only in this last phase; returning here leaves
                // "Cancelled" on the label instead of "Ready".
                if (columnsWorker.CancellationPending)
                {
                    SetLabelText(currentItemLabel, "کنسل شد");
                    return;
                }
                SetLabelText(currentItemLabel, row);
                // Multiplication comes before the integer division: with 4 names the bar goes 25,
                // 50, 75, 100.
                SetProgressValue(overallProgressBar, (++step) * 100 / names.Count);
                string Value1 = "";
                string Value2 = "";
                // ProGID values are joined in the order Select returns them, so the same values in
                // a different order compare as different.
                foreach (DataRow r in sourceData.Select("WebPanel='" + row + "'"))
                {
                    Value1 += r["ProGID"].ToString();
                }
                foreach (DataRow r in targetData.Select("WebPanel='" + row + "'"))
                {
                    Value2 += r["ProGID"].ToString();
                }
                if (Lib.TrimString(Value1) != Lib.TrimString(Value2))
                {
                    if (foreignKeysGrid.RowCount == 0 || row != foreignKeysGrid[1, foreignKeysGrid.RowCount - 1].Value.ToString())
                    {
                        // ACCESSCOUNTER is skipped regardless of case here.
                        if (row.ToUpper() == "ACCESSCOUNTER")
                            continue;
                        // The "Exists in both databases" status written here makes
                        // ApplySelectedChanges run its extra target query before applying the
                        // script.
                        AddGridRow(foreignKeysGrid, row, "وجود در هر دو دیتابیس");
                        AddGridRow(foreignKeyDetailGrid, row, "وجود در هر دو دیتابیس");
                    }
                }
            }
            #endregion
            SetLabelText(currentItemLabel, "آماده");
        }
        #endregion

        #region
        private void WarmUpTargetData()
        {
            // Returns each base table of the target as a bracketed [schema].[table] name; the
            // result is kept only in a local.
            string Query = "SELECT '[' + TABLE_SCHEMA + '].[' + TABLE_NAME + ']' AS TableName FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";
            DataTable Tables2 = DataTier.GetTableData(Query, Connectionstr2);
        }
        #endregion

        #region
        private void ApplySelectedChanges()
        {
            if (foreignKeysGrid.RowCount == 0)
                return;
            ArrayList failedQueries = new ArrayList();
            for (int row = 0; row < foreignKeysGrid.RowCount; row++)
            {
                // The checkbox cell is unboxed directly, outside the try, so it must hold a bool.
                if (!(bool)foreignKeysGrid[0, row].Value)
                    continue;
                string name = foreignKeysGrid[1, row].Value.ToString().Trim();
                string Query = "";
                string script = "";
                // Exact, case-sensitive match on the trimmed name, unlike the ToUpper test in
                // CompareTableData.
                if (name == "ACCESSCOUNTER")
                    continue;
                try
                {
                    // The script text for this name is read from the source as rows whose first
                    // column is concatenated in row order.
                    Query = StringTable.GetString(9932) + name + "'";
                    DataTable scriptRows = DataTier.GetTableData(Query, Connectionstr1);
                    for (int i = 0; i < scriptRows.Rows.Count; i++)
                    {
                        script += scriptRows.Rows[i][0].ToString();
                    }
                    if (foreignKeysGrid[2, row].Value.ToString() == "وجود در هر دو دیتابیس")
                    {
                        DataTable cleared = DataTier.GetTableData(StringTable.GetString(9969) + name, Connectionstr2);
                    }
                    // This call lets exceptions through, so a failing script lands in the catch,
                    // turns the row red and is queued for retry.
                    DataTable applied = DataTier.GetTableDataWithoutTryCatch(script, Connectionstr2);
                    foreignKeysGrid.Rows[row].DefaultCellStyle.BackColor = Color.LightGreen;
                }
                catch (Exception)
                {
                    foreignKeysGrid.Rows[row].DefaultCellStyle.BackColor = Color.Red;
                    failedQueries.Add(script);
                }
                // Integer steps: with 5 rows progress2 rises by 0, 2, 4, 6, 8, on top of whatever
                // CompareDatabaseObjects left in it.
                progress2 += row * 10 / foreignKeysGrid.RowCount;
            }

            // Up to 10 passes over the failed scripts; each success removes its entry and keeps
            // index unchanged, so the next item that slides into place is tried at once.
            int attempt = 0;
            while (failedQueries.Count > 0 && attempt < 10)
            {
                int index = 0;
                while (index < failedQueries.Count)
                {
                    try
                    {
                        DataTable retried = DataTier.GetTableDataWithoutTryCatch(failedQueries[index].ToString(), Connectionstr2);
                        failedQueries.Remove(failedQueries[index]);
                        continue;
                    }
                    catch
                    {
                    }
                    // Only a failing script advances the index; its grid row stays red even if a
                    // later pass succeeds, and the extra query at 181 is not repeated.
                    index++;
                }
                attempt++;
            }
        }
        #endregion

        #region
        private void GenerateSyncScripts()
        {
            // Every query text and column name in this method comes from StringTable entries and
            // runs against the target.
            DataTable tables = DataTier.GetTableData(StringTable.GetString(9998), Connectionstr2);
            int tableCount = tables.Rows.Count;
            string matchScript = "";
            string tableScript = "";
            string firstContainsScript = "";
            string secondContainsScript = "";
            string prefixScript = "";

            for (int index = 0; index < tableCount; index++)
            {
                string tableName = tables.Rows[index][StringTable.GetString(10079)].ToString();
                if (tableName == StringTable.GetString(10100))
                    continue;

                // The fragment is appended before the result-set check below, so a table still
                // adds to tableScript even when it is skipped there.
                DataTable tableInfo = DataTier.GetTableData(StringTable.GetString(10125) + tableName, Connectionstr2);
                if (tableInfo.Rows.Count > 0)
                    tableScript = tableScript + StringTable.GetString(10154) + tableName + StringTable.GetString(10183) + tableInfo.Rows[0][StringTable.GetString(10218)].ToString();

                DataTableCollection helpTables = DataTier.GetTablesData(StringTable.GetString(10233) + tableName, Connectionstr2);
                // At least two result sets are needed; the second one supplies the per-column rows
                // read below.
                if (helpTables.Count < 2)
                    continue;

                DataTable columns = helpTables[1];
                for (int i = 0; i < columns.Rows.Count; i++)
                {
                    string columnValue = columns.Rows[i][StringTable.GetString(10280)].ToString();
                    string columnName = columns.Rows[i][StringTable.GetString(10443)].ToString();
                    // One column can be added to more than one of the three scripts, since the
                    // equality and the two Contains tests are independent.
                    if (columnValue == StringTable.GetString(10311))
                        matchScript = matchScript + StringTable.GetString(10334) + tableName + StringTable.GetString(10183) + columnName;
                    if (columnValue.Contains(StringTable.GetString(10474)))
                        firstContainsScript = firstContainsScript + StringTable.GetString(10334) + tableName + StringTable.GetString(10183) + columnName;
                    if (columnValue.Contains(StringTable.GetString(10509)))
                        secondContainsScript = secondContainsScript + StringTable.GetString(10334) + tableName + StringTable.GetString(10183) + columnName;
                }
            }

            // Each script accumulates fragments from all tables and is sent as one batch after the
            // loop; the results of the first and fourth are not kept.
            DataTier.GetTablesData(matchScript, Connectionstr2);
            DataTableCollection tableResults = DataTier.GetTablesData(tableScript, Connectionstr2);
            DataTableCollection firstResults = DataTier.GetTablesData(firstContainsScript, Connectionstr2);
            DataTier.GetTablesData(secondContainsScript, Connectionstr2);

            // A second pass over the same table list skips the same named entry plus any name with
            // the StartsWith prefix.
            for (int index = 0; index < tableCount; index++)
            {
                string tableName = tables.Rows[index][StringTable.GetString(10079)].ToString();
                if (tableName == StringTable.GetString(10100))
                    continue;
                if (tableName.StartsWith(StringTable.GetString(10554)))
                    continue;

                DataTable items = DataTier.GetTableData(StringTable.GetString(10557) + tableName, Connectionstr2);
                for (int i = 0; i < items.Rows.Count; i++)
                {
                    string itemName = items.Rows[i][StringTable.GetString(10594)].ToString();
                    if (itemName.StartsWith(StringTable.GetString(10615)))
                        prefixScript = prefixScript + StringTable.GetString(10622) + tableName + StringTable.GetString(10729) + itemName;
                }
            }

            // Runs the accumulated prefixScript as a single batch on the target.
            DataTableCollection prefixResults = DataTier.GetTablesData(prefixScript, Connectionstr2);
        }
        #endregion

    }
}
