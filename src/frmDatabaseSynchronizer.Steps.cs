/*
 * Delegate types and the upgrade step methods used by the synchronizer form. The step methods take
 * no action here and return at once. The delegates give a void method, or one that sets a progress
 * value, a type that can be stored or passed on.
 */
namespace DatabaseSynchronizer
{
    public partial class frmDatabaseSynchronizer
    {
        /// <summary>
        /// Takes no arguments and returns nothing, so any parameterless void method of the form
        /// fits it.
        /// </summary>
        delegate void CloseCallback();
        delegate void CompleteAction();
        /// <summary>
        /// Pairs a target progress bar with an int value. The value must be within the bar's
        /// Minimum and Maximum, or setting it throws ArgumentOutOfRangeException.
        /// </summary>
        delegate void ProgressUpdater(System.Windows.Forms.ProgressBar bar, int value);

        // The upgrade steps below are named by their callers; their scripts are not in the sources.
        private void AlterColumnsToNewType() { }
        private void LoadTableEntries() { }
        private void LoadAllSchemaTables() { }
        private void PlaceholderStubA() { }
        private void PlaceholderStubB() { }
        private void ProcessDataRows() { }
        private void RefreshTableSnapshot(string tableName, string code) { }
        private void PrepareVersionStep() { }
        private void LoadSourceTable() { }
        private void LoadLookupTable() { }
        private void LoadAccountingTable() { }
        private void LoadGoldTable() { }
        private void LoadAccountingEntryTable() { }
        private void LoadIndexTable() { }
        private void LoadSettingsTable() { }
        private void LoadReportTable() { }
        private void LoadDatabaseTable() { }
        private void LoadAccountingTables() { }
        private void LoadProTable() { }
        private void LoadJournalTables() { }
        private void LoadVendorTable() { }
        private void SetAccountingEnQuery() { }
        private void LoadAccountingDetailTable() { }
        private void LoadAccountingProTables() { }
        private void LoadLedgerTables() { }
        private void RunDatabaseScript() { }
        private void LoadAccountingProReport() { }
        private void LoadBalanceTable() { }
        private void LoadGoldTables() { }
        private void LoadTransactionTable() { }
        private void RunTransactionScript() { }
        private void VerifyDatabaseObjects() { }
        private void LoadSchemaListing() { }
    }
}
