/*
 * Checks that retrying ticked tables in the sync dialog clears their stored checksums in the
 * database, and that it leaves other tables alone. One StandInDatabase is shared across the class
 * through IClassFixture, and each dialog is wired to it through reflection.
 */
using System;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using Simego.SQLTools.MsSql;
using Xunit;
using static DatabaseSynchronizer.Tests.TestSupport;

namespace DatabaseSynchronizer.Tests
{
    public class SyncDialogTests : IClassFixture<StandInDatabase>
    {
        private readonly StandInDatabase database;

        public SyncDialogTests(StandInDatabase database)
        {
            this.database = database;
        }

        /// <summary>
        /// The dialog as a queued job makes it, comparing the stand-in database with itself. The
        /// databases are set as its Load handler would, without reading the server's list.
        /// </summary>
        private frmDatabaseSynchronizer Dialog()
        {
            frmDatabaseSynchronizer dialog = new frmDatabaseSynchronizer(StandInDatabase.Server, database.Name, database.Name, "1", false, "sa", StandInDatabase.Password);
            MsSqlServer server = new MsSqlServer(new MsSqlServerConnection { ServerName = StandInDatabase.Server });
            // MsSqlDatabase is built through its non-public constructor from the server and the
            // database name, and that single object is set as both source and target.
            object same = Activator.CreateInstance(typeof(MsSqlDatabase), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { server, database.Name }, null);
            SetField(dialog, "sourceDatabase", same);
            SetField(dialog, "targetDatabase", same);
            return dialog;
        }

        [Fact]
        public void RetryingAnAlteredTableClearsItsChecksum()
        {
            // Two tables get checksums A1 and B2, but only tGoods is added to the grid and ticked.
            StandInDatabase.Execute(database.Name, "CREATE TABLE sd_tablestobealtered ([Table] varchar(50), checksum varchar(50)); "
                + "INSERT INTO sd_tablestobealtered VALUES ('tGoods', 'A1'), ('tUnits', 'B2')");
            using (frmDatabaseSynchronizer dialog = Dialog())
            {
                DataGridView differences = Field<DataGridView>(dialog, "gridDifferences");
                Call(dialog, "AddGridRow", differences, "tGoods", "ALTER TABLE");
                differences[0, 0].Value = true;

                // Only the ticked tGoods row has its checksum emptied. tUnits keeps B2, and the
                // tick is cleared afterwards.
                Call(dialog, "RetryFailedTables");

                // ORDER BY [Table] puts tGoods in row 0 and tUnits in row 1.
                DataTable checksums = DataTier.GetTableData("SELECT [Table], checksum FROM sd_tablestobealtered ORDER BY [Table]", database.ConnectionString());
                Assert.Equal("", checksums.Rows[0]["checksum"]);
                Assert.Equal("B2", checksums.Rows[1]["checksum"]);
                Assert.Equal(false, differences[0, 0].Value);
            }
        }
    }
}
