namespace DatabaseSynchronizer
{
    /// <summary>
    /// Statement starts and the status texts the sync grids compare rows by.
    /// </summary>
    internal static class MessageStrings
    {
        internal const string DropTable = "DROP TABLE ";
        internal const string CreateTable = "CREATE TABLE";
        internal const string AlterTable = "ALTER TABLE";
        // The query that lists the damaged tables is not in the sources.
        internal const string GetCorruptedDbTables = "";
    }
}
