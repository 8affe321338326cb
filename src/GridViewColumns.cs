namespace DatabaseSynchronizer
{
    /// <summary>
    /// Columns of the result tables the sync grids are filled from.
    /// </summary>
    internal static class GridViewColumns
    {
        /// <summary>
        /// The damaged-table listing gives the table name in its first column.
        /// </summary>
        internal const int TableAlreadyCorruptedDB = 0;
    }
}
