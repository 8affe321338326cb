using System.Data;
using System.Linq;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// Matches rows of the grid's table against ReferenceRow on that table's key columns, or on
    /// every column when the table has no primary key.
    /// </summary>
    internal class DataRowFilter
    {
        public DataRow ReferenceRow { get; set; }

        public bool MatchesPrimaryKey(DataRow row)
        {
            if (row.RowState == DataRowState.Deleted)
                return false;
            DataColumn[] keys = row.Table.PrimaryKey.Length > 0 ? row.Table.PrimaryKey : row.Table.Columns.Cast<DataColumn>().ToArray();
            return keys.All(column => Equals(row[column.ColumnName], ReferenceRow[column.ColumnName]));
        }
    }
}
