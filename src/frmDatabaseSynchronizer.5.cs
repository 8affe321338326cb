/*
 * Compares user tables read through Connectionstr1 with the database behind Connectionstr2 and
 * runs generated T-SQL against Connectionstr2. Most query texts come from StringTable by number
 * and are joined with table, column or database names. GenerateSyncScript gathers statements per
 * table into five string buffers and only runs them after all tables are scanned.
 * ExecuteSelectedRows runs per-table scripts for rows checked in columnGrid and retries failed
 * rows over later passes. The remaining methods each send one or a few statements to
 * Connectionstr2, and several of them catch and discard every exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Embedded;
using Ionic.Zip;
using Microsoft.VisualBasic;
using Simego.SQLTools.Common;
using Simego.SQLTools.MsSql;
using FileAttributes = System.IO.FileAttributes;
namespace DatabaseSynchronizer
{
    public partial class frmDatabaseSynchronizer : Form
    {
        /// <summary>
        /// Builds five buffers (adds, add_relations, alters, del_relation, dels) while looping over
        /// tables, then splits each buffer on ";" and runs the pieces in that fixed order, so every
        /// created-table statement is sent before any piece from the later buffers.
        /// </summary>
        private void GenerateSyncScript()
        {
            // Lists user tables excluding shipped objects, sorted by name; the same query opens
            // ProcessDependencies and CopyColumnData.
            DataTable adapter = (DataTier.GetTableData("SELECT t.name AS TableName FROM sys.tables AS t WHERE (t.is_ms_shipped = 0) AND (OBJECTPROPERTY(t.[object_id], 'IsMSShipped') = 0) ORDER BY t.name;",Connectionstr1));
            int nrows = adapter.Rows.Count;
            string adds = "";
            string add_relations = "";
            string del_relation = "";
            string alters = "";
            string dels = "";
            for (int i = 0; i < nrows; i++)
            {
                String tname = adapter.Rows[i]["TableName"].ToString();
                if (tname == "dtproperties") continue;
                // Each row of this per-table result supplies one "column_name"; an empty result
                // adds no CREATE TABLE for the table.
                var tab_content = DataTier.GetTableData(StringTable.GetString(10125) + tname, Connectionstr1);
                if (tab_content.Rows.Count > 0)
                {
                    // Single quotes in the name are doubled so the name stays inside the string
                    // literal of the existence check.
                    adds += "\n\r IF (NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME='" + tname.Replace("'", "''") + "' ))";
                    adds += "\n\r CREATE TABLE [dbo]." + tname + "(";
                    for (int lk = 0; lk < tab_content.Rows.Count; lk++)
                    {
                        // Side effect during building: a column that is known in targetTables and
                        // nullable is set non-nullable on the shared MsSqlColumn object, and its
                        // ALTER is run on Connectionstr2 at once, before any buffered statement.
                        if (targetTables.Keys.Contains(tname) && targetTables[tname] != null)
                        {
                            var col_1 = targetTables[tname].Columns[tab_content.Rows[lk]["column_name"].ToString()] as MsSqlColumn;
                            if (col_1 != null && col_1.Nullable)
                            {
                                col_1.Nullable = false;
                                var sql_obj_name = "ALTER table " + tname + " " + col_1.ScriptAlter();
                                DataTable rows_affected = DataTier.GetTableData(sql_obj_name, Connectionstr2);
                            }
                        }
                        // A comma follows every column but the last; for columns a, b, c this
                        // yields "[a] ,", "[b] ,", "[c] " and then ");".
                        adds += "\n [" + tab_content.Rows[lk]["column_name"].ToString() + "] " + (lk < tab_content.Rows.Count- 1 ? "," : "");                       
                    }
                    adds += "); ";
                    adds += StringTable.GetString(11125);
                }

                // Only the second result set is read, and only when the batch returns at least
                // two.
                DataTableCollection dtbchecks = DataTier.GetTablesData(StringTable.GetString(10233) + tname, Connectionstr1);

                if (dtbchecks.Count >= 2)
                {
                    DataTable tb_2 = dtbchecks[1];
                    string crea_cons = "", extra_cons = "", cons112 = "", del_cons = "", cons11_ignore="";
                    for (int v = 0; v < tb_2.Rows.Count; v++)
                    {
                        // A matching row starts a pair: row v holds the name and definition, row
                        // v+1 holds the text reused from its ")(" onward, and the v++ at the end
                        // skips row v+1. If ")(" is absent, IndexOf gives -1 and Substring throws;
                        // a match on the last row makes Rows[v + 1] throw.
                        if (tb_2.Rows[v][StringTable.GetString(10280)].ToString() == StringTable.GetString(10311))
                        {
                            // The first match opens "ALTER TABLE [dbo].[name" and later matches
                            // add commas, so all such entries of one table share a single ALTER
                            // TABLE statement.
                            if (crea_cons.Length > 0) crea_cons += ",";
                            else crea_cons += "ALTER TABLE [dbo].[" + tname + StringTable.GetString(11281);
                            
                            DataRow row = tb_2.Rows[v + 1];
                            string psudeo = row[StringTable.GetString(11322)].ToString();
                            psudeo = StringTable.GetString(11353) + psudeo.Substring(psudeo.IndexOf(")("));
                            crea_cons += StringTable.GetString(11385) + tb_2.Rows[v]["name"].ToString() + StringTable.GetString(11456) + tb_2.Rows[v][StringTable.GetString(11322)].ToString() + StringTable.GetString(11583) + psudeo;
                            
                            // Two separate flag columns are tested against the same value, so a
                            // row with both set gets NOT FOR REPLICATION appended twice.
                            if (tb_2.Rows[v][StringTable.GetString(11634)].ToString() == StringTable.GetString(11661))
                                crea_cons += "  NOT FOR REPLICATION";
                            if (tb_2.Rows[v][StringTable.GetString(11715)].ToString() == StringTable.GetString(11661))
                                crea_cons += " NOT FOR REPLICATION ";
                            // Each row flagged "True" adds its own statement to extra_cons, which
                            // is sent right after crea_cons.
                            if (tb_2.Rows[v]["doNotCheckAlters"].ToString() == "True")
                                extra_cons += StringTable.GetString(11827) + tname + StringTable.GetString(11868) + tb_2.Rows[v]["name"].ToString() + StringTable.GetString(11913);
                            v++;
                        }
                        else if (tb_2.Rows[v][StringTable.GetString(10280)].ToString().Contains("CREATE FUNCTION"))
                        {
                            if (cons112.Length > 0) cons112 += ",";
                            else cons112 += "ALTER TABLE [dbo].[" + tname + StringTable.GetString(11918);

                            cons112 += StringTable.GetString(11385) + tb_2.Rows[v]["name"].ToString() + StringTable.GetString(11931) + tb_2.Rows[v][StringTable.GetString(11322)].ToString() + StringTable.GetString(11952) + tb_2.Rows[v][StringTable.GetString(10280)].ToString().Replace("CREATE FUNCTION [dbo].", "") + "] ";
                        }
                        else if (tb_2.Rows[v][StringTable.GetString(10280)].ToString().Contains("DROP FUNCTION"))
                        {
                            if (del_cons.Length > 0) del_cons += ",";
                            else del_cons += "ALTER TABLE [dbo].[" + tname + StringTable.GetString(11918);
                            del_cons += StringTable.GetString(11385) + tb_2.Rows[v]["name"].ToString() + StringTable.GetString(11913) + tb_2.Rows[v][StringTable.GetString(10280)].ToString().Replace("DROP FUNCTION [dbo].","(NOT") +")"+tb_2.Rows[v][StringTable.GetString(11322)].ToString() + StringTable.GetString(12109);
                            cons11_ignore +=string.Concat(tb_2.Rows[v]["name"] ,StringTable.GetString(12184));
                            del_cons += StringTable.GetString(12187);
                        }
                    }
                    // Each buffer gets the separator text even when its part is empty, so empty
                    // pieces can reach the loops at the end.
                    add_relations += StringTable.GetString(12202) + crea_cons + StringTable.GetString(12202) + extra_cons;
                    alters += StringTable.GetString(12202) + cons112;
                    del_relation += StringTable.GetString(12202) + del_cons;
                    DataTable ss_2111 = DataTier.GetTableData(StringTable.GetString(10557) + tname, Connectionstr1);
                    if (ss_2111.Rows.Count > 0)
                    {
                        for(int v = 0; v < ss_2111.Rows.Count; v ++ )
                        {
                            // Contains is a substring test, so a name that is part of any recorded
                            // name is skipped as well.
                            if (cons11_ignore.Contains(ss_2111.Rows[v][StringTable.GetString(10594)].ToString())) continue;
                            // The two branches differ only in their leading text; a value
                            // containing "IGNORE" adds the entry as is, any other gets "--", which
                            // turns the rest of that line into a T-SQL comment.
                            if (ss_2111.Rows[v][StringTable.GetString(12239)].ToString().Contains(StringTable.GetString(12274)))
                                dels += StringTable.GetString(12287) + (ss_2111.Rows[v][StringTable.GetString(12239)].ToString().Contains("IGNORE") ? "" : "--") + "  " + ss_2111.Rows[v][StringTable.GetString(10594)].ToString() + StringTable.GetString(12377) + tname + "(" + ss_2111.Rows[v][StringTable.GetString(12386)].ToString() + StringTable.GetString(12407);
                            else
                                dels += StringTable.GetString(12490) + (ss_2111.Rows[v][StringTable.GetString(12239)].ToString().Contains("IGNORE") ? "" : "--") + "  " + ss_2111.Rows[v][StringTable.GetString(10594)].ToString() + StringTable.GetString(12377) + tname + "(" + ss_2111.Rows[v][StringTable.GetString(12386)].ToString() + StringTable.GetString(12407);
                        }
                        dels += StringTable.GetString(11125);
                    }
                }
               }

            // Every piece goes to Connectionstr2 as its own batch, including empty ones; only the
            // dels loop below checks for blank pieces.
            foreach (string k in adds.Split(new string[] { ";" }, StringSplitOptions.None))
            {
                DataTableCollection ddr = DataTier.GetTablesData(k, Connectionstr2);
            }
            foreach (string i in add_relations.Split(new string[] { ";" }, StringSplitOptions.None))
            {
                DataTier.GetTablesData(i, Connectionstr2);
            }
            foreach (string i in alters.Split(new string[] { ";" }, StringSplitOptions.None))
            {
                DataTableCollection ddr = DataTier.GetTablesData(i, Connectionstr2);
            }
            foreach (string i in del_relation.Split(new string[] { ";" }, StringSplitOptions.None))
            {
                DataTier.GetTablesData(i, Connectionstr2);
            }
            foreach (string i in dels.Split(new string[] { ";" }, StringSplitOptions.None))
            {
                if (i.Trim() != "")
                {
                    var ddr = DataTier.GetTablesData(i, Connectionstr2);
                }
            }

        }
        /// <summary>
        /// For each table on Connectionstr2 that also appears in a listing queried anew on each
        /// pass, runs one statement per column; the statement is built from the column name alone.
        /// </summary>
        private void ProcessDependencies()
        {
            DataTable adapter = (DataTier.GetTableData("SELECT t.name AS TableName FROM sys.tables AS t WHERE (t.is_ms_shipped = 0) AND (OBJECTPROPERTY(t.[object_id], 'IsMSShipped') = 0) ORDER BY t.name;",Connectionstr2));
            int nrows = adapter.Rows.Count;
            for (int i = 0; i < nrows; i++)
            {
                String tname = adapter.Rows[i]["TableName"].ToString();
                if (tname == "dtproperties") continue;
                DataTable tab_content = DataTier.GetTableData(StringTable.GetString(12518) + tname, Connectionstr2);
              

                // Quotes are doubled because DataTable.Select filters take single-quoted literals;
                // a zero-length match skips the table.
                if (DataTier.GetTableData(StringTable.GetString(5455), Connectionstr2).Select("TABLE_NAME = '"+tname.Replace("'", "''")+"'").Length!=0)
                {
                    DataTable columns = DataTier.GetTableData(StringTable.GetString(12518) + tname , Connectionstr2);

                    for (int ty = 0; ty < tab_content.Rows.Count; ty++)
                    {

                        string colname = tab_content.Rows[ty][StringTable.GetString(12586)].ToString();
                        string alter_col = StringTable.GetString(12611) + colname;
                       DataTable ddr = DataTier.GetTableData(alter_col, Connectionstr2);
                    }
                }
            }

        }
        /// <summary>
        /// For each column of each table on Connectionstr1, a query builds script text: the first
        /// field of every result row is joined in order and that text is run on Connectionstr2.
        /// </summary>
        private void CopyColumnData()
        {
                    DataTable adapter = (DataTier.GetTableData("SELECT t.name AS TableName FROM sys.tables AS t WHERE (t.is_ms_shipped = 0) AND (OBJECTPROPERTY(t.[object_id], 'IsMSShipped') = 0) ORDER BY t.name;",Connectionstr1));
                    int nrows = adapter.Rows.Count;
                    for (int i = 0; i < nrows; i++)
                    {
                        String tname = adapter.Rows[i]["TableName"].ToString();
                        if (tname == "dtproperties") continue;
                        DataTable columns = DataTier.GetTableData(StringTable.GetString(12518) + tname , Connectionstr1);

                        for (int ty = 0; ty < columns.Rows.Count; ty++)
                        {

                            string colname = columns.Rows[ty][StringTable.GetString(12586)].ToString();
                            string it_exists = "";
                            DataTable cols = DataTier.GetTableData(StringTable.GetString(12638) + colname, Connectionstr1);
                             
                            for (int rt = 0; rt < cols.Rows.Count; rt++)
                            {
                                   it_exists += cols.Rows[rt][0].ToString();
                            }
                            DataTable data_aff = DataTier.GetTableData(it_exists, Connectionstr2);
                        }
                    }
                }


        /// <summary>
        /// Only check["ColumnName"] is read. The column list comes from sourceDatabase, e.g.
        /// columns Id and Name give "Id,Name", and that list is used in the three statements sent
        /// to Connectionstr2. The cast throws InvalidCastException if the table is not an
        /// MsSqlTable.
        /// </summary>
        private void ScriptIdentityColumn(string tname, DataRow check)
        {
            string colname = check["ColumnName"].ToString();
            string details = "";
            MsSqlTable table = (MsSqlTable)sourceDatabase.UserTables[tname];
            foreach (SqlColumn mc in table.Columns)
            {
                details += mc.Name + ",";
            }
            details = details.TrimEnd(',');        
            SqlColumn col_n = (SqlColumn)((sourceDatabase.UserTables[tname]) as MsSqlTable).Columns[colname];
            string v = "select top 1 " + details + StringTable.GetString(12688) + tname + StringTable.GetString(12735) + tname;
            DataTable retr = DataTier.GetTableData(v, Connectionstr2);
            // The identity suffix is added only when the column is an identity, and the second
            // suffix only when its Increment is above zero.
            v = "UPDATE " + tname + StringTable.GetString(12807) + tname + StringTable.GetString(12868) + colname + StringTable.GetString(12895) + tname + "." + colname + StringTable.GetString(13000) + (col_n.Identity ? StringTable.GetString(13011) + (col_n.Increment > 0 ? StringTable.GetString(13028) : "") : "");
            DataTable data_aff0 = DataTier.GetTableData(v, Connectionstr2);
            // With Increment above zero the insert is wrapped as "SET IDENTITY_INSERT [dbo].T ON;
            // insert into T(Id,Name) select top 1 Id,Name FROM [dbo].T; SET IDENTITY_INSERT
            // [dbo].T" plus string-table text; otherwise the wrappers become single spaces.
            v = (col_n.Increment > 0 ? "SET IDENTITY_INSERT [dbo]." + tname + " ON" : " ") + "; insert into " + tname + "(" + details + ") select top 1 " + details + " FROM [dbo]." + tname + (col_n.Increment > 0 ? "; SET IDENTITY_INSERT [dbo]." + tname + StringTable.GetString(13186) : " ") + StringTable.GetString(13199) + tname;
            DataTable data_aff = DataTier.GetTableData(v, Connectionstr2);
        }

        private void ExecuteSelectedRows()
        {
            // progress2 rises by 10 on every call, even when the grid has no rows.
            progress2 =   progress2 +10;
            if (columnGrid.RowCount==0)
                return;
            int attempt = 0;
            ArrayList observe = new ArrayList();
            observe.AddRange(columnGrid.Rows);
            ArrayList iterate;
           // Each pass works only on the rows that failed in the previous pass; attempt grows only
           // after a pass with failures, so the loop ends once a pass succeeds fully or after ten
           // failing passes. Example: A fails and B succeeds, so pass two retries A alone.
           for( ; observe.Count > 0 && attempt < 10; observe = iterate) {
                iterate = new  ArrayList();
                for (int i = 0 ; i< observe.Count ; i++ ){
                    var row = (DataGridViewRow)observe[i];
                    // Rows whose checkbox is false are not carried into the next pass. The cast
                    // sits outside the try, so a null or non-bool cell throws out of the method.
                    if ((bool) (columnGrid[0,row.Index].Value))
                    {    
                        try
                        {
                             string tb = columnGrid[1, row.Index].Value.ToString();
                            // The first field of every result row is joined into one script for
                            // the table; the name is escaped because it closes a quoted literal.
                            DataTable tab_content = DataTier.GetTableData(StringTable.GetString(9932) + tb.Replace("'", "''") + "'", Connectionstr1);
                            string last = "";
                            for (int cont = 0; cont < tab_content.Rows.Count; cont++) last += tab_content.Rows[cont][0].ToString();
                            // For rows marked "DROP TABLE" the table is dropped on Connectionstr2
                            // before its script runs.
                            if (columnGrid[2, row.Index].Value.ToString() == "DROP TABLE")
                            {
                                String se = "DROP TABLE " + tb;
                                DataTier.GetTableData(se, Connectionstr2);                                
                            }
                            // An exception from this call or from any earlier line in the try
                            // turns the row red and queues it for the next pass.
                            DataTable execute = DataTier.GetTableDataWithoutTryCatch(last,Connectionstr2);
                            // Success marks the row green and unchecks it, so later calls skip it.
                            row.DefaultCellStyle.BackColor = Color.LightGreen;                 
                            columnGrid[0, row.Index].Value = false;
                        }
                        catch (Exception ex)
                        {
                            iterate.Add(row);
                            row.DefaultCellStyle.BackColor = Color.Red;
                        }
                    }
              
               }
                if(iterate.Count > 0)
                    attempt ++;
                
            }          
        }

        private void ProbeDatabase()
        {
            try
            {
                string pending = "";
                // The query wraps DatabaseName in string-table text and runs on Connectionstr2;
                // any exception is discarded.
                DataTable probe = DataTier.GetTableData(StringTable.GetString(13261) + DatabaseName + StringTable.GetString(14091), Connectionstr2);
                DataTable result = DataTier.GetTableData(pending, Connectionstr2);
            }
            catch
            {
            }
        }

        private void ExecuteDatabaseSetup()
        {
            try
            {
                // DatabaseName is placed at three points between four string-table parts and sent
                // as one batch; any failure is discarded, so the caller gets no signal.
                string setup = StringTable.GetString(14291) + DatabaseName + StringTable.GetString(15085) + DatabaseName + StringTable.GetString(16201) + DatabaseName + StringTable.GetString(17253);
                DataTier.GetTableData(setup, Connectionstr2);
            }
            catch (Exception)
            {
                
            }
        }

        private void RunDatabaseCommand()
        {
            try
            {
                // A single statement with DatabaseName between two string-table parts; exceptions
                // are caught and ignored, as in the two methods above.
                DataTable result = DataTier.GetTableData(StringTable.GetString(17813) + DatabaseName + StringTable.GetString(18519), Connectionstr2);
            }
            catch (Exception)
            {
            }
        }
    }
}
