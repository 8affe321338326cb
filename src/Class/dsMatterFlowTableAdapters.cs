/*
 * Each adapter fills one typed table with one fixed SELECT through a SqlConnection it owns. That
 * connection is created without a connection string, so a caller must set
 * Connection.ConnectionString before calling Fill. The shared Fill adds only the parameters that
 * have values, and SqlDataAdapter opens and closes a closed connection by itself.
 */
using System.Data;
using System.Data.SqlClient;

namespace DatabaseSynchronizer.Class.dsMatterFlowTableAdapters
{
    /// <summary>
    /// Fills a typed table with one parameterized SELECT on the table of the same name.
    /// </summary>
    public abstract class MatterFlowTableAdapter
    {
        private readonly SqlConnection connection = new SqlConnection();

        public SqlConnection Connection
        {
            get { return connection; }
        }

        /// <summary>
        /// Returns the number of rows added. The tables have no primary key, so a second Fill
        /// appends copies rather than merging.
        /// </summary>
        protected int Fill(DataTable table, string query, int? xPeriod_, int? xMatter_)
        {
            using (SqlCommand command = new SqlCommand(query, connection))
            {
                // A null argument adds no parameter, which suits queries such as the tMatter one
                // that use none.
                if (xPeriod_.HasValue)
                    command.Parameters.AddWithValue("@xPeriod_", xPeriod_.Value);
                if (xMatter_.HasValue)
                    command.Parameters.AddWithValue("@xMatter_", xMatter_.Value);
                return new SqlDataAdapter(command).Fill(table);
            }
        }
    }

    public class tMatterFlowTableAdapter : MatterFlowTableAdapter
    {
        public int Fill(dsMatterFlow.tMatterFlowDataTable table, int xPeriod_, int xMatter_)
        {
            // The literal 0 comes back as an int and is converted to the decimal xRemUsed column
            // when stored.
            return Fill(table, "SELECT [Id], [xPeriod_], [xMatter_], [xType], [xDate], [xRegistrationDate], [xAmount], [xPrice], [xAveragePrice], "
                + "[xAmount] AS [xRem], 0 AS [xRemUsed] FROM [tMatterFlow] WHERE [xPeriod_] = @xPeriod_ AND [xMatter_] = @xMatter_", xPeriod_, xMatter_);
        }
    }

    public class tRetSellTableAdapter : MatterFlowTableAdapter
    {
        public int Fill(dsMatterFlow.tRetSellDataTable table, int xPeriod_, int xMatter_)
        {
            return Fill(table, "SELECT [xRetSellMatterFlow_], [xSellMatterFlow_], [xPeriod_], [xMatter_], [xRetAmount], [xSellFifoPrice] "
                + "FROM [tRetSell] WHERE [xPeriod_] = @xPeriod_ AND [xMatter_] = @xMatter_", xPeriod_, xMatter_);
        }
    }

    public class tMatterTableAdapter : MatterFlowTableAdapter
    {
        public int Fill(dsMatterFlow.tMatterDataTable table)
        {
            return Fill(table, "SELECT [Id], [xMatterKind_] FROM [tMatter]", null, null);
        }
    }
}
