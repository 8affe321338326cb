/*
 * Typed DataSet tables for goods movements, returned sales, matters and FIFO price rows. A shared
 * generic base builds each table's columns from name and type pairs, and it creates rows through a
 * factory so that the table yields its own row class. The row classes read columns by name with
 * direct casts. Only xPrice, xRem, xRemUsed and xSellFifoPrice have setters, so those are the
 * values callers can change in place. Rows in the FIFO table are added through
 * AddtMatterFlowFifoRow, in its fixed column order.
 */
using System;
using System.Data;

namespace DatabaseSynchronizer.Class
{
    /// <summary>
    /// Typed tables of goods movements for the FIFO costing; each column has the name and type of
    /// the database column of the same name.
    /// </summary>
    public class dsMatterFlow : DataSet
    {
        /// <summary>
        /// Generic base for every table here; TRow is the row class the table creates and reports.
        /// </summary>
        public abstract class MatterFlowTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Factory that calls the row class's internal constructor, which the base class cannot
            /// reach through a generic new().
            /// </summary>
            private readonly Func<DataRowBuilder, TRow> createRow;

            /// <summary>
            /// The columns array is read in pairs: a string name, then a Type. For example, ("Id",
            /// typeof(long), "xRow", typeof(int)) adds two columns. An odd count throws
            /// IndexOutOfRangeException, and a misplaced value throws InvalidCastException.
            /// </summary>
            protected MatterFlowTable(string tableName, Func<DataRowBuilder, TRow> createRow, params object[] columns)
            {
                this.createRow = createRow;
                TableName = tableName;
                for (int i = 0; i < columns.Length; i += 2)
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
            }

            /// <summary>
            /// DataTable.NewRow and adapter fills call this method, so every row in the table is a
            /// TRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return createRow(builder);
            }

            /// <summary>
            /// Tells DataTable which row class this table holds, so it matches the rows the factory
            /// builds.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        public class tMatterFlowDataTable : MatterFlowTable<tMatterFlowRow>
        {
            /// <summary>
            /// The column order here fixes the ItemArray order. The adapter matches its SELECT
            /// columns to these by name.
            /// </summary>
            public tMatterFlowDataTable() : base("tMatterFlow", b => new tMatterFlowRow(b),
                "Id", typeof(long), "xPeriod_", typeof(int), "xMatter_", typeof(int), "xType", typeof(int),
                "xDate", typeof(DateTime), "xRegistrationDate", typeof(DateTime), "xAmount", typeof(decimal),
                "xPrice", typeof(long), "xAveragePrice", typeof(long), "xRem", typeof(decimal), "xRemUsed", typeof(decimal))
            {
            }
        }

        public class tMatterFlowRow : DataRow
        {
            internal tMatterFlowRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// The getters cast directly, so a DBNull value in a column throws
            /// InvalidCastException.
            /// </summary>
            public long Id { get { return (long)this["Id"]; } }
            public int xMatter_ { get { return (int)this["xMatter_"]; } }
            public int xType { get { return (int)this["xType"]; } }
            public DateTime xDate { get { return (DateTime)this["xDate"]; } }
            public DateTime xRegistrationDate { get { return (DateTime)this["xRegistrationDate"]; } }
            public decimal xAmount { get { return (decimal)this["xAmount"]; } }
            /// <summary>
            /// Writable so a computed price can be stored back on the movement row.
            /// </summary>
            public long xPrice { get { return (long)this["xPrice"]; } set { this["xPrice"] = value; } }
            public long xAveragePrice { get { return (long)this["xAveragePrice"]; } }
            /// <summary>What is left of an incoming movement; the adapter starts it at xAmount.</summary>
            public decimal xRem { get { return (decimal)this["xRem"]; } set { this["xRem"] = value; } }
            /// <summary>How much of an outgoing movement is priced so far; the adapter starts it at 0.</summary>
            public decimal xRemUsed { get { return (decimal)this["xRemUsed"]; } set { this["xRemUsed"] = value; } }
        }

        public class tRetSellDataTable : MatterFlowTable<tRetSellRow>
        {
            public tRetSellDataTable() : base("tRetSell", b => new tRetSellRow(b),
                "xRetSellMatterFlow_", typeof(long), "xSellMatterFlow_", typeof(long), "xPeriod_", typeof(int),
                "xMatter_", typeof(int), "xRetAmount", typeof(decimal), "xSellFifoPrice", typeof(long))
            {
            }
        }

        public class tRetSellRow : DataRow
        {
            internal tRetSellRow(DataRowBuilder builder) : base(builder) { }
            public long xRetSellMatterFlow_ { get { return (long)this["xRetSellMatterFlow_"]; } }
            public long xSellMatterFlow_ { get { return (long)this["xSellMatterFlow_"]; } }
            public int xMatter_ { get { return (int)this["xMatter_"]; } }
            public decimal xRetAmount { get { return (decimal)this["xRetAmount"]; } }
            /// <summary>
            /// Writable so the price taken from the original sale can be stored on the return row.
            /// </summary>
            public long xSellFifoPrice { get { return (long)this["xSellFifoPrice"]; } set { this["xSellFifoPrice"] = value; } }
        }

        public class tMatterDataTable : MatterFlowTable<tMatterRow>
        {
            public tMatterDataTable() : base("tMatter", b => new tMatterRow(b), "Id", typeof(int), "xMatterKind_", typeof(int))
            {
            }
        }

        public class tMatterRow : DataRow
        {
            internal tMatterRow(DataRowBuilder builder) : base(builder) { }
            public int Id { get { return (int)this["Id"]; } }
            public int xMatterKind_ { get { return (int)this["xMatterKind_"]; } }
        }

        public class tMatterFlowFifoDataTable : MatterFlowTable<tMatterFlowFifoRow>
        {
            public tMatterFlowFifoDataTable() : base("tMatterFlowFifo", b => new tMatterFlowFifoRow(b),
                "xMatterFlow_", typeof(long), "xRow", typeof(int), "xAmount", typeof(decimal), "xPrice", typeof(long))
            {
            }

            /// <summary>
            /// Builds the row through NewRow, so the cast to the typed row always succeeds.
            /// Rows.Add leaves the row in the Added state.
            /// </summary>
            public tMatterFlowFifoRow AddtMatterFlowFifoRow(long xMatterFlow_, int xRow, decimal xAmount, long xPrice)
            {
                tMatterFlowFifoRow row = (tMatterFlowFifoRow)NewRow();
                // The values must follow the column order xMatterFlow_, xRow, xAmount, xPrice.
                // Each is converted to its column's type.
                row.ItemArray = new object[] { xMatterFlow_, xRow, xAmount, xPrice };
                Rows.Add(row);
                return row;
            }
        }

        public class tMatterFlowFifoRow : DataRow
        {
            /// <summary>
            /// Has no accessors; its values are set through ItemArray and read by column name.
            /// </summary>
            internal tMatterFlowFifoRow(DataRowBuilder builder) : base(builder) { }
        }
    }
}
