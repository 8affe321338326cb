/*
 * Runs SQL text against SQL Server through static helpers, computes FIFO cost slices for goods
 * movements, and creates a database from a backup file. The query helpers turn a command and a
 * connection string into a DataTable or a set of tables, and the other methods build their T-SQL
 * through them, quoting names with SqlIdentifier and text with SqlLiteral. CalcMatterFlowFifo
 * loads movement, return and goods rows through typed table adapters, matches each consuming
 * movement to the earliest remaining sources, collects FifoAllocation slices and bulk-copies them
 * into dbo.tMatterFlowFifo. CreateNewDb deletes old data and log files, creates an empty database,
 * then restores the backup over it with its files moved into the data folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using AfarinLib;
using Embedded;

namespace DatabaseSynchronizer
{
    public class DataTier
    {
        public static DataTable ShortcutTable;
        /// <summary>
        /// دستور نوشته شده را اجرا می کند
        /// </summary>
        public static DataTable GetTableData(string Command, string Connection)
        {
            // Every "--" is removed from the text, including inside literals. Only text that is
            // empty after this returns null. On a query error, the table is returned as filled so
            // far after Error.Handle. Commands have no time limit, as a restore can run for long.
            Command = Command.Replace("--", "");
            if (Command == "")
                return null;
            SqlDataAdapter da = new SqlDataAdapter(Command, Connection);
            DataTable dt = new DataTable();
            da.SelectCommand.CommandTimeout = 0;
            try
            {
                da.Fill(dt);
            }
            catch (Exception exr)
            {
                // Execution goes on to return dt whenever Error.Handle returns, so a failed query
                // and a query with no rows look the same to the caller.
                Error.Handle("GetTableData", exr);
            }
            return dt;
        }

        /// <summary>
        /// Same stripping of "--" and the same null on empty text as GetTableData, but with a
        /// 30-second timeout, and any SQL or connection error reaches the caller.
        /// </summary>
        public static DataTable GetTableDataWithoutTryCatch(string Command, string Connection)
        {
            Command = Command.Replace("--", "");
            if (Command == "")
                return null;
            SqlDataAdapter da = new SqlDataAdapter(Command, Connection);
            DataTable dt = new DataTable();
            da.SelectCommand.CommandTimeout = 30;
            // The row count from Fill is discarded; callers use the table's rows.
            var _ = da.Fill(dt);
            return dt;
        }

        public static DataTableCollection GetTablesData(string Command, string Connection)
        {
            // Every "--" is removed before running. Errors are swallowed,
            // giving whatever tables were filled.
            Command = Command.Replace("--", "");
            if (Command == "")
                return null;
            SqlDataAdapter da = new SqlDataAdapter(Command, Connection);
            DataSet ds = new DataSet();
            da.SelectCommand.CommandTimeout = 30;
            try
            {
                // Fill adds one DataTable to the DataSet for each result set in the batch, in
                // order.
                da.Fill(ds);
            }
            catch
            {
            }
            return ds.Tables;
        }

        public static void CalcMatterFlow(int xPeriod_, string Connection)
        {
        }

        /// <summary>
        /// موجودی کالا ها 
        /// </summary>
        /// <param name="xPeriod_"></param>
        /// <param name="Connection"></param>
        public static void CalcMatterInventory(int xPeriod_, string Connection)
        {
            // xPeriod_ is an int, so only digits are concatenated into the statement.
            var cmd = "Execute spRepMatterInventory " + xPeriod_ + ", null, null, null";
            var dt = GetTableData(cmd, Connection);
        }
        /// <summary>
        /// روند کالاها 
        /// </summary>
        /// <param name="xPeriod_"></param>
        /// <param name="Connection"></param>
        public static void CalcMatterFlowFifo(int xPeriod_, int xMatter_, string Connection)
        {
            // Each typed adapter has its connection string replaced before Fill, so every query
            // runs against the database given in Connection.
            Class.dsMatterFlowTableAdapters.tMatterFlowTableAdapter MatterFlowTa = new Class.dsMatterFlowTableAdapters.tMatterFlowTableAdapter();
            MatterFlowTa.Connection.ConnectionString = Connection;
            Class.dsMatterFlow.tMatterFlowDataTable MatterFlowTable = new Class.dsMatterFlow.tMatterFlowDataTable();
            int MatterFlowRows = MatterFlowTa.Fill(MatterFlowTable, xPeriod_, xMatter_);
            List<Class.dsMatterFlow.tMatterFlowRow> MatterFlowList = MatterFlowTable.ToList();
            // Movements whose xType is in this list act as sources with a remaining quantity
            // (xRem). The next line selects the consuming movements.
            var StartingMatterFlowList = MatterFlowList.Where(p => "0 1 2 4 12".Split(' ').Contains(p.xType.ToString())).ToList();//شمول اسناد برگشت بعد از خرید
            var EndingMatterFlowList = MatterFlowList.Where(p => "5 7 8 9 13".Split(' ').Contains(p.xType.ToString())).ToList();//شمول اسناد برگشت بعد از فروش

            Class.dsMatterFlow.tRetSellDataTable RetSellTable = new Class.dsMatterFlow.tRetSellDataTable();
            Class.dsMatterFlowTableAdapters.tRetSellTableAdapter RetSell = new Class.dsMatterFlowTableAdapters.tRetSellTableAdapter();
            RetSell.Connection.ConnectionString = Connection;
            int RetSellRows = RetSell.Fill(RetSellTable, xPeriod_, xMatter_);
            List<Class.dsMatterFlow.tRetSellRow> RetSellList = RetSellTable.ToList();
            Class.dsMatterFlow.tMatterDataTable MatterTable = new Class.dsMatterFlow.tMatterDataTable();
            Class.dsMatterFlowTableAdapters.tMatterTableAdapter Matter = new Class.dsMatterFlowTableAdapters.tMatterTableAdapter();
            Matter.Connection.ConnectionString = Connection;
            int MatterRows = Matter.Fill(MatterTable);
            // Goods of kind 1 or 3 get FIFO matching against sources, and kinds 2 and 4 are priced
            // directly. Goods of any other kind get no slices.
            var Stock = MatterTable.Where(p => p.xMatterKind_ == 1 || p.xMatterKind_ == 3).Select(p => p.Id).ToList();
            var Service = MatterTable.Where(p => p.xMatterKind_ == 2 || p.xMatterKind_ == 4).Select(p => p.Id).ToList();

            var MatterFlowUsedMatter = MatterFlowList.Select(p => p.xMatter_).Distinct();
            // Pairs each used matter with the Stock list and keeps those it contains, giving the
            // matters that both moved and are stock goods, in first-appearance order.
            var StockUsedMatter = MatterFlowUsedMatter.Select(p => new { dr = p, ml = Stock }).Where(p => p.ml.Contains(p.dr)).Select(p => p.dr);
            var ServiceUsedMatter = MatterFlowUsedMatter.Select(p => new { dr = p, ml = Service }).Where(p => p.ml.Contains(p.dr)).Select(p => p.dr);

            Class.dsMatterFlow.tMatterFlowFifoDataTable MatterFlowFifoTable = new Class.dsMatterFlow.tMatterFlowFifoDataTable();
            List<FifoAllocation> MatterFlowFifoList = new List<FifoAllocation>();

            // Each consuming movement of a service good becomes one slice at sequence 1 with its
            // own amount and price, with no source matching.
            foreach (int Matter_ in ServiceUsedMatter)
            {
                var Utilizing = EndingMatterFlowList.Where(p => p.xMatter_ == Matter_).ToList();
                foreach (Class.dsMatterFlow.tMatterFlowRow item in Utilizing)
                {
                    MatterFlowFifoList.Add(new FifoAllocation(item.Id, 1, item.xAmount, item.xPrice, Matter_));
                }
            }
            foreach (int Matter_ in StockUsedMatter)
            {
                // Sources and consumers are ordered by xDate, then xRegistrationDate, so the
                // earliest remaining source is used first.
                var Utilizing = StartingMatterFlowList.Where(p => p.xMatter_ == Matter_).OrderBy(p => p.xDate).ThenBy(p => p.xRegistrationDate).ToList();
                var EndingList = EndingMatterFlowList.Where(p => p.xMatter_ == Matter_).OrderBy(p => p.xDate).ThenBy(p => p.xRegistrationDate).ToList();
                var RetSellListTemp = RetSellList.Where(p => p.xMatter_ == Matter_).ToList();
                foreach (Class.dsMatterFlow.tRetSellRow item in RetSellListTemp)
                {
                    // The source row created by a return takes the cost of the sale it reverses.
                    // First throws if no source row has that Id, and as this step comes before the
                    // try, the exception leaves the method.
                    Utilizing.First(p => p.Id == item.xRetSellMatterFlow_).xPrice = item.xSellFifoPrice;
                }
                int FirstSlice = MatterFlowFifoList.Count;
                try
                {
                    foreach (Class.dsMatterFlow.tRetSellRow item in RetSellListTemp)
                    {
                        // A return whose sale is not among this period's consumers never gets its
                        // price from the loop below, so it gets a slice at its stored
                        // xSellFifoPrice here.
                        if (!EndingList.Any(p => p.Id == item.xSellMatterFlow_))
                            MatterFlowFifoList.Add(new FifoAllocation(item.xRetSellMatterFlow_, 1, item.xRetAmount, item.xSellFifoPrice, item.xMatter_));
                    }
                    foreach (Class.dsMatterFlow.tMatterFlowRow item in EndingList)
                    {
                        long Prc = 0;
                        int i = 1;
                        // Example: a sale of 10 with xRemUsed 0, source A with xRem 4 at price 100
                        // and source B with xRem 20 at 120 gives slice 1 of 4 at 100 (A's xRem
                        // drops to 0) and slice 2 of 6 at 120 (B's xRem drops to 14). xRemUsed
                        // then reaches 10 and the loop stops.
                        while (item.xRemUsed != item.xAmount && Utilizing.Any(p => p.xRem > 0))
                        {
                            Class.dsMatterFlow.tMatterFlowRow TargetRow = Utilizing.First(p => p.xRem > 0);
                            Prc = TargetRow.xPrice;
                            decimal AllAmount = TargetRow.xRem;
                            decimal Amount = AllAmount > item.xAmount - item.xRemUsed ? item.xAmount - item.xRemUsed : AllAmount;
                            item.xRemUsed += Amount;
                            TargetRow.xRem = AllAmount - Amount;
                            MatterFlowFifoList.Add(new FifoAllocation(item.Id, i, Amount, Prc, Matter_));
                            // Returns of this sale and the source rows they created take the
                            // current slice price. After a sale split over several slices, they
                            // keep the last slice's price, which later consumers of the returned
                            // stock then use.
                            foreach (Class.dsMatterFlow.tRetSellRow rsi in RetSellListTemp.Where(p => p.xSellMatterFlow_ == item.Id))
                            {
                                rsi.xSellFifoPrice = Prc;
                                rsi.EndEdit();
                                foreach (Class.dsMatterFlow.tMatterFlowRow item2 in Utilizing.Where(p => p.Id == rsi.xRetSellMatterFlow_))//بروزسازی فروش بعد از برگشت
                                {
                                    item2.xPrice = Prc;
                                    item2.EndEdit();
                                }
                            }
                            i++;
                        }
                        // When all sources run out, the unmatched rest becomes one more slice,
                        // priced from the last source in date order with a positive price, or from
                        // the movement's xAveragePrice if none has one.
                        if (item.xAmount - item.xRemUsed > 0)
                        {
                            if (Utilizing.Any(p => p.xPrice > 0))
                                MatterFlowFifoList.Add(new FifoAllocation(item.Id, i, item.xAmount - item.xRemUsed, Utilizing.Last(p => p.xPrice > 0).xPrice, Matter_));
                            else
                                MatterFlowFifoList.Add(new FifoAllocation(item.Id, i, item.xAmount - item.xRemUsed, item.xAveragePrice, Matter_));
                        }
                    }
                    // Returns that still have no slice get one at xSellFifoPrice, which the sale
                    // loop may have updated.
                    foreach (Class.dsMatterFlow.tRetSellRow item in RetSellListTemp)
                    {
                        if (!MatterFlowFifoList.Any(p => p.MatterFlowId == item.xRetSellMatterFlow_))
                            MatterFlowFifoList.Add(new FifoAllocation(item.xRetSellMatterFlow_, 1, item.xRetAmount, item.xSellFifoPrice, item.xMatter_));
                    }
                }
                catch
                {
                    // A matter that fails midway keeps none of its slices.
                    MatterFlowFifoList.RemoveRange(FirstSlice, MatterFlowFifoList.Count - FirstSlice);
                    continue;
                }
            }
            // A row the typed table rejects is skipped, and the remaining rows are still added.
            foreach (FifoAllocation item in MatterFlowFifoList.Distinct())
            {
                try
                {
                    Class.dsMatterFlow.tMatterFlowFifoRow MatterFlowFifoRow = MatterFlowFifoTable.AddtMatterFlowFifoRow(item.MatterFlowId, item.Sequence, item.Amount, item.Price);
                }
                catch { continue; }
            }
            using (SqlConnection con = new SqlConnection(Connection))
            {
                con.Open();
                // With no column mappings set, SqlBulkCopy matches the DataTable's columns to
                // dbo.tMatterFlowFifo by position. A failed write shows an alert and is not
                // rethrown.
                using (SqlBulkCopy bc = new SqlBulkCopy(con))
                {
                    bc.DestinationTableName = "dbo.tMatterFlowFifo";
                    try
                    {
                        bc.WriteToServer(MatterFlowFifoTable);
                    }
                    catch (Exception)
                    {
                        Msg.Alert("مشکل در محاسبه روند کالا");
                    }
                }
            }
        }
        /// <summary>
        /// Returns true once the restore step finishes without an exception. It returns false when
        /// the database could not be created, when no backup entry matches bakPath, or when the
        /// restore step throws.
        /// </summary>
        public static bool CreateNewDb(string dbName, string bakPath, string dataFolder, string ConnectionStr, string DataLogicName)
        {
            //delete old files
            var cmd = "select count(*) [FoundRows] " +
                   "from sys.databases " +
                   "where name = '" + SqlLiteral(dbName) + "' " +
                   "select 'dir "+ SqlLiteral(dbName + "\\"+ dbName + "*.*") + "' cmd";
            DataTable dt = GetTableData(cmd, ConnectionStr);
            // TrimEnd drops trailing single quotes from the folder, for example "C:\Data'" with
            // dbName "Sales" gives "C:\Data\Sales.mdf". The same path form is used by GetOrder and
            // the restore.
            if (System.IO.File.Exists(dataFolder.TrimEnd('\'') + "\\" + dbName + ".mdf")) System.IO.File.Delete(dataFolder.TrimEnd('\'') + "\\" + dbName + ".mdf");
            if (System.IO.File.Exists(dataFolder.TrimEnd('\'') + "\\" + dbName + "_log.ldf")) System.IO.File.Delete(dataFolder.TrimEnd('\'') + "\\" + dbName + "_log.ldf");

            // The result table dt is replaced by the CREATE DATABASE result. An error in that
            // batch leaves an empty table, so zero rows is taken as failure, and one retry is made
            // before returning false.
            GetOrder(dbName, dataFolder, ConnectionStr, DataLogicName, ref cmd, ref dt);
            if (dt.Rows.Count == 0)
            {
                GetOrder(dbName, dataFolder, ConnectionStr, DataLogicName, ref cmd, ref dt);
                if (dt.Rows.Count == 0)
                {
                    return false;
                }
            }
            //BackUp 
            cmd = " select Physical_Device_Name, file_type [Type], logical_name [name] from msdb.dbo.BackupMediaFamily " +
                          "inner join msdb.dbo.BackupSet on msdb.dbo.BackupSet.media_set_id = msdb.dbo.BackupMediaFamily.media_set_id " +
                          "inner join msdb.dbo.BackupFile on msdb.dbo.BackupFile.backup_set_id = msdb.dbo.BackupSet.backup_set_id " +
                          "where Physical_Device_Name like '%" + SqlLiteral(bakPath) + "%' " +
                          "order by msdb.dbo.BackupSet.backup_set_id desc";
            // One row per file of the backup entries whose device path contains bakPath, the
            // newest entry (by backup_set_id) first, so the first D and L rows name its files.
            dt = GetTableData(cmd, ConnectionStr);
            // Without a matching entry in msdb's backup history, the logical file names needed for
            // MOVE are unknown, so no restore is attempted.
            if (dt.Rows.Count == 0) return false;
            string olddataFile = "";
            string oldlogFile = "";
            try
            {
                // A backup entry without a data (D) or log (L) file leaves that logical name
                // empty.
                olddataFile = dt.Select("Type = 'D'")[0]["name"].ToString();
            }
            catch { }
            try
            {
                oldlogFile = dt.Select("Type = 'L'")[0]["name"].ToString();
            }
            catch { }
            try
            {
                // The restore runs on master over the database just created. REPLACE lets it
                // overwrite that database, and the MOVE clauses place the backup's data and log
                // files at the paths deleted earlier, then both files are shrunk.
                cmd = "USE master; " +
                    "ALTER DATABASE " + SqlIdentifier(dbName) + " SET RECOVERY SIMPLE WITH NO_WAIT; " +
                    "RESTORE DATABASE " + SqlIdentifier(dbName) + " " +
                    "FROM DISK = '" + SqlLiteral(bakPath) + "' " +
                    "WITH " +
                    "    MOVE '" + SqlLiteral(olddataFile) + "' TO '" + SqlLiteral(dataFolder.TrimEnd('\'') + "\\" + dbName + ".mdf") + "', " +
                    "    MOVE '" + SqlLiteral(oldlogFile) + "' TO '" + SqlLiteral(dataFolder.TrimEnd('\'') + "\\" + dbName + "_log.ldf") + "', " +
                    "    REPLACE; " +
                    "USE " + SqlIdentifier(dbName) + "; " +
                    "DBCC SHRINKFILE(2); " +
                    "DBCC SHRINKFILE(" + SqlIdentifier(dbName + "_Log") + ") " +
                    "USE master;";
                var dtx = GetTableData(cmd, ConnectionStr);
                // sp_MoveObject is called with each old logical name and DataLogicName, unless the
                // data file's logical name already equals DataLogicName followed by "UserDBOwner".
                if (olddataFile != DataLogicName + "UserDBOwner")
                {
                    cmd = "use " + SqlIdentifier(dbName) + " " +
                          "exec sp_MoveObject '" + SqlLiteral(olddataFile) + "', '" + SqlLiteral(DataLogicName) + "'; " +
                          "use " + SqlIdentifier(dbName) + " " +
                          "exec sp_MoveObject '" + SqlLiteral(oldlogFile) + "', '" + SqlLiteral(DataLogicName) + "';";
                    var dt1 = GetTableData(cmd, ConnectionStr);
                }
            }
            catch (Exception)
            {
                Logger.Log("خطا در بازیابی پایگاه داده");
                // SINGLE_USER WITH ROLLBACK IMMEDIATE ends other connections to the database so
                // that DROP DATABASE can run.
                cmd = "USE master ALTER DATABASE " + SqlIdentifier(dbName) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE DROP DATABASE " + SqlIdentifier(dbName);
                var dt3 = GetTableData(cmd, ConnectionStr);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sets cmd to a batch that creates dbName with logical file names DataLogicName and
        /// DataLogicName_Log, then lists every database on the server. dt receives that list, which
        /// comes back empty when the batch errors.
        /// </summary>
        private static void GetOrder(string dbName, string dataFolder, string ConnectionStr, string DataLogicName, ref string cmd, ref DataTable dt)
        {
            cmd = "    CREATE DATABASE " + SqlIdentifier(dbName) + " " +
                 "    ON PRIMARY (NAME=" + SqlIdentifier(DataLogicName) + ", " +
                 "       FILENAME='" + SqlLiteral(dataFolder.TrimEnd('\'') + "\\" + dbName + ".mdf") + "') " +
                 "    LOG ON (NAME=" + SqlIdentifier(DataLogicName + "_Log") + ", " +
                 "       FILENAME='" + SqlLiteral(dataFolder.TrimEnd('\'') + "\\" + dbName + "_log.ldf") + "') ; " +
                 "select name from master.sys.databases";
            dt = GetTableData(cmd, ConnectionStr);
        }
        /// <summary>
        /// Doubles single quotes for use inside a quoted T-SQL string, so "O'Brien" becomes
        /// "O''Brien". Null stays null, which concatenation turns into empty text.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Wraps the value in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]",
        /// and null becomes "[]".
        /// </summary>
        private static string SqlIdentifier(string value)
        {
            return "[" + (value ?? "").Replace("]", "]]") + "]";
        }
        /// <summary>
        /// One costed slice of a movement. Sequence numbers the slices of the same MatterFlowId
        /// from 1, in the order its sources were consumed.
        /// </summary>
        private class FifoAllocation
        {
            public long MatterFlowId;
            public int Sequence;
            public decimal Amount;
            public long Price;
            public int MatterId;
            public FifoAllocation(long matterFlowId, int sequence, decimal amount, long price, int matterId)
            {
                this.MatterFlowId = matterFlowId;
                this.Sequence = sequence;
                this.Amount = amount;
                this.Price = price;
                this.MatterId = matterId;
            }
        }
    }
}
