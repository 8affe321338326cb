using Simego.SQLTools.Common;

namespace DatabaseSynchronizer
{
    /// <summary>
    /// Tells the newer layout of a target table by one of its columns.
    /// </summary>
    internal sealed class ColumnFilters
    {
        internal static readonly ColumnFilters Instance = new ColumnFilters();

        // The name of the column that marks the newer layout is not in the sources.
        private readonly string columnName = "";

        internal bool MatchesColumnName(SqlColumn column)
        {
            return column.Name == columnName;
        }
    }
}
