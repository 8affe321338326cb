/*
 * Integration tests for DataTier's FIFO costing, query helpers, inventory call and database
 * creation, all run against a real SQL Server. StandInDatabase builds one uniquely named database
 * with the four goods movement tables and gives connection strings, batch execution and a view of
 * the log file's tail. DataTierTests receives that instance through xUnit, inserts rows with
 * AddMatter under its own matter number, then calls DataTier. Log checks record the log length
 * first and read only what was written after it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Xunit;

namespace DatabaseSynchronizer.Tests
{
    /// <summary>
    /// A database of its own on the SQL Server stand-in (tools/test.sh starts it), with the goods
    /// movement tables of Class.dsMatterFlow.
    /// </summary>
    public class StandInDatabase
    {
        /// <summary>
        /// Host and port are joined with a comma, SQL Server's host,port form; the port defaults to
        /// 1433 when SQLSERVER_PORT is unset.
        /// </summary>
        internal static readonly string Server = "127.0.0.1," + (Environment.GetEnvironmentVariable("SQLSERVER_PORT") ?? "1433");
        internal static readonly string Password = Environment.GetEnvironmentVariable("SQLSERVER_SA_PASSWORD") ?? "Standin_1";
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes; the first 12 keep names apart between
        /// fixture instances and runs.
        /// </summary>
        internal readonly string Name = "dbsync_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// IClassFixture makes xUnit build this once per test class, so every DataTierTests test
        /// shares these tables and keeps its rows apart by matter number.
        /// </summary>
        public StandInDatabase()
        {
            // Runs against master because the new database does not exist until this statement
            // completes.
            Execute("master", "CREATE DATABASE [" + Name + "]");
            Execute(Name, "CREATE TABLE [tMatter] ([Id] int, [xMatterKind_] int); "
                + "CREATE TABLE [tMatterFlow] ([Id] bigint, [xPeriod_] int, [xMatter_] int, [xType] int, [xDate] date, [xRegistrationDate] date, "
                + "[xAmount] decimal(18,4), [xPrice] bigint, [xAveragePrice] bigint); "
                + "CREATE TABLE [tRetSell] ([xRetSellMatterFlow_] bigint, [xSellMatterFlow_] bigint, [xPeriod_] int, [xMatter_] int, [xRetAmount] decimal(18,4), [xSellFifoPrice] bigint); "
                + "CREATE TABLE [tMatterFlowFifo] ([xMatterFlow_] bigint, [xRow] int, [xAmount] decimal(18,4), [xPrice] bigint)");
        }

        internal static string ConnectionString(string database)
        {
            // Signs in as sa with the configured password and a timeout of 15.
            return new Lib.ConnectionString { DataSource = Server, Database = database, UID = "sa", PWD = Password, TimeOut = 15 }.ConnectionStr;
        }

        internal string ConnectionString()
        {
            return ConnectionString(Name);
        }

        /// <summary>
        /// Opens a fresh connection for each call; semicolon-separated statements in sql run as one
        /// batch.
        /// </summary>
        internal static void Execute(string database, string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString(database)))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the log text after a length taken earlier by LogLength, or "" when no log file
        /// exists; Math.Min keeps Substring in range if the file has become shorter.
        /// </summary>
        internal static string LogSince(long length)
        {
            if (!File.Exists(Logger.FilePath))
                return "";
            string log = File.ReadAllText(Logger.FilePath);
            return log.Substring((int)Math.Min(length, log.Length));
        }

        internal static long LogLength()
        {
            return File.Exists(Logger.FilePath) ? new FileInfo(Logger.FilePath).Length : 0;
        }
    }

    public class DataTierTests : IClassFixture<StandInDatabase>
    {
        private readonly StandInDatabase database;

        public DataTierTests(StandInDatabase database)
        {
            this.database = database;
        }

        // Types 0 1 2 4 12 come in, types 5 7 8 9 13 go out.
        private void AddMatter(int matter, int kind, string flows, string returns = null)
        {
            // Tuples in flows and returns follow the column order of CREATE TABLE, and the
            // tRetSell insert is added only when returns is given.
            StandInDatabase.Execute(database.Name, "INSERT INTO [tMatter] VALUES (" + matter + ", " + kind + "); "
                + "INSERT INTO [tMatterFlow] VALUES " + flows
                + (returns == null ? "" : "; INSERT INTO [tRetSell] VALUES " + returns));
        }

        /// <summary>
        /// Recomputes FIFO slices for period 7 and this matter, then reads them back as
        /// "flow:row:amount@price". Flow Ids are matter*100+n, so the integer division 103 / 100 =
        /// 1 picks matter 1, and "0.##" prints 4.0000 as "4".
        /// </summary>
        private string[] Slices(int matter)
        {
            DataTier.CalcMatterFlowFifo(7, matter, database.ConnectionString());
            DataTable slices = DataTier.GetTableData("SELECT [xMatterFlow_], [xRow], [xAmount], [xPrice] FROM [tMatterFlowFifo] "
                + "WHERE [xMatterFlow_] / 100 = " + matter + " ORDER BY [xMatterFlow_], [xRow]", database.ConnectionString());
            return slices.Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1] + ":" + Convert.ToDecimal(r[2]).ToString("0.##") + "@" + r[3]).ToArray();
        }

        [Fact]
        public void FifoCostingSlicesASaleOverTheEarliestPurchases()
        {
            // Purchases of 4 at 100 and 8 at 120, then a sale of 10: FIFO takes all 4 from flow
            // 101 and 6 from flow 102.
            AddMatter(1, 1, "(101, 7, 1, 1, '2024-01-01', '2024-01-01', 4, 100, 100), "
                + "(102, 7, 1, 1, '2024-01-02', '2024-01-02', 8, 120, 120), "
                + "(103, 7, 1, 5, '2024-01-03', '2024-01-03', 10, 0, 110)");
            Assert.Equal(new[] { "103:1:4@100", "103:2:6@120" }, Slices(1));
        }

        [Fact]
        public void FifoCostingPricesWhatNoPurchaseCoversAtTheLastPurchasePrice()
        {
            // Purchases cover only 3 + 2 = 5 of the 8 sold, so the remaining 3 are priced at 70,
            // the last purchase price.
            AddMatter(2, 3, "(201, 7, 2,0, '2024-01-01', '2024-01-01', 3, 50, 50), "
                + "(202, 7, 2,0, '2024-01-02', '2024-01-02', 2, 70, 70), "
                + "(203, 7, 2, 5, '2024-01-03', '2024-01-03', 8, 0, 65)");
            Assert.Equal(new[] { "203:1:3@50", "203:2:2@70", "203:3:3@70" }, Slices(2));
        }

        [Fact]
        public void FifoCostingGivesAServiceSaleOneSliceAtItsOwnPrice()
        {
            // Matter kind 2 has no purchases, yet its sale of 5 gets one slice at its own price of
            // 40.
            AddMatter(3, 2, "(301, 7, 3, 5, '2024-01-01', '2024-01-01', 5, 40, 40)");
            Assert.Equal(new[] { "301:1:5@40" }, Slices(3));
        }

        [Fact]
        public void FifoCostingPricesAReturnedSaleAtThatSalesFifoPrice()
        {
            // Return 403 is linked to sale 402 in tRetSell. The sale costs 6 at 100 from purchase
            // 401, so the return is priced at 100 even though tRetSell's xSellFifoPrice is 0 here.
            AddMatter(4, 1, "(401, 7, 4,0, '2024-01-01', '2024-01-01', 10, 100, 100), "
                + "(402, 7, 4, 5, '2024-01-02', '2024-01-02', 6, 0, 90), "
                + "(403, 7, 4, 2, '2024-01-03', '2024-01-03', 2, 0, 0)",
                "(403, 402, 7, 4, 2, 0)");
            Assert.Equal(new[] { "402:1:6@100", "403:1:2@100" }, Slices(4));
        }

        [Fact]
        public void GetTableDataReturnsRowsAndLogsAFaultyStatement()
        {
            DataTable rows = DataTier.GetTableData("SELECT 1 AS [Id] UNION ALL SELECT 2", database.ConnectionString());
            // Every "--" goes before the statement runs, inside literals too.
            DataTable text = DataTier.GetTableData("SELECT 'a--b' AS [v]", database.ConnectionString());
            // The first query returns rows 1 and 2; the second shows that removing "--" turned
            // 'a--b' into "ab".
            Assert.Equal(new object[] { 1, 2 }, rows.Rows.Cast<DataRow>().Select(r => r[0]).ToArray());
            Assert.Equal("ab", text.Rows[0][0]);
            // A statement that is only "--" is empty after removal, and GetTableData returns null.
            Assert.Null(DataTier.GetTableData("--", database.ConnectionString()));

            long logged = StandInDatabase.LogLength();
            // A missing table yields an empty DataTable rather than an exception, and the log
            // gains an entry naming GetTableData.
            DataTable failed = DataTier.GetTableData("SELECT * FROM [tMissing]", database.ConnectionString());
            Assert.Empty(failed.Rows);
            Assert.Contains("GetTableData", StandInDatabase.LogSince(logged));
            // The variant without try/catch lets the same SqlException reach the caller.
            Assert.Throws<SqlException>(() => DataTier.GetTableDataWithoutTryCatch("SELECT * FROM [tMissing]", database.ConnectionString()));
        }

        [Fact]
        public void GetTablesDataReturnsEveryResultSetAndNothingOnAnError()
        {
            // Both result sets come back in order, and column names are kept per table.
            DataTableCollection tables = DataTier.GetTablesData("Select 1 AS [a]; Select 2 AS [b], 3 AS [c]", database.ConnectionString());
            Assert.Equal(2, tables.Count);
            Assert.Equal(3, tables[1].Rows[0]["c"]);
            // On an error the collection is empty rather than null.
            Assert.Empty(DataTier.GetTablesData("SELECT * FROM [tMissing]", database.ConnectionString()));
        }

        [Fact]
        public void CalcMatterInventoryLogsTheProcedureThePostgreSqlServerLacks()
        {
            long logged = StandInDatabase.LogLength();
            // The test database holds only the four tables, so this call fails and the failure is
            // logged through GetTableData.
            DataTier.CalcMatterInventory(7, database.ConnectionString());
            Assert.Contains("GetTableData", StandInDatabase.LogSince(logged));
        }

        [Fact]
        public void CreateNewDbGivesUpWhenTheServerCreatesNoDatabase()
        {
            string name = "dbsync_new_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // CreateNewDb must report false and leave no database of that name listed in
            // sys.databases.
            Assert.False(DataTier.CreateNewDb(name, "/tmp/template.bak", Path.GetTempPath(), StandInDatabase.ConnectionString("master"), "LATTOR"));
            DataTable databases = DataTier.GetTableData("SELECT [name] FROM sys.databases", StandInDatabase.ConnectionString("master"));
            Assert.DoesNotContain(name, databases.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        }
    }
}
