/*
 * Checks the static helpers of Lib: building connection strings, choosing the current program,
 * trimming strings, replacing the first match, zipping a file in place and reading the processor
 * architecture from the registry. The program test changes static state and puts it back in a
 * finally block. The 64-bit test seeds HKLM through SeedRegistry, and each using block restores
 * the earlier value.
 */
using System;
using System.IO;
using Xunit;
using static DatabaseSynchronizer.Tests.TestSupport;

namespace DatabaseSynchronizer.Tests
{
    public class LibTests
    {
        [Fact]
        public void ConnectionStringUsesWindowsLoginWhenAskedOrWithoutCredentials()
        {
            Lib.ConnectionString settings = new Lib.ConnectionString { DataSource = "srv", Database = "ledger", UID = "sa", PWD = "pw", TimeOut = 30 };
            Assert.Equal("Data Source=srv;Initial Catalog=ledger;User ID=sa;Password=pw;Connection Timeout=30", settings.ConnectionStr);
            // An empty password still gives the SQL login form, with Password= left blank.
            settings.PWD = "";
            Assert.Equal("Data Source=srv;Initial Catalog=ledger;User ID=sa;Password=;Connection Timeout=30", settings.ConnectionStr);
            // Only an empty UID switches to Trusted_Connection=True, and both credential fields
            // drop out.
            settings.UID = "";
            Assert.Equal("Data Source=srv;Initial Catalog=ledger;Trusted_Connection=True;Connection Timeout=30", settings.ConnectionStr);
            settings.UID = "sa";
            // Setting Integrity to true also gives the Windows login form, even though a UID is
            // present.
            settings.Integrity = true;
            Assert.Equal("Data Source=srv;Initial Catalog=ledger;Trusted_Connection=True;Connection Timeout=30", settings.ConnectionStr);
        }

        [Fact]
        public void CurrentProgramSetsItsDataNameKeyAndFileNames()
        {
            // CurrentProgram and the names it sets are static, so the finally block resets them
            // for the tests that follow.
            try
            {
                Lib.CurrentProgram = Lib.Programs.AccountingGoldEN;
                Assert.Equal("LATTORGOLDEN", Lib.DataLogicName);
                Assert.Equal(@"Software\JalreTec\LATTOR_GOLD", Lib.CurrentProgramKey);
                Assert.Equal("Gold", Lib.ExeFileName);
                Assert.Equal("AccountingGoldEN", Lib.DataFileName);

                // A program without a data name of its own keeps the previous one.
                Lib.CurrentProgram = Lib.Programs.LorretroContract;
                Assert.Equal("LATTORGOLDEN", Lib.DataLogicName);
                Assert.Equal("Accounting", Lib.ExeFileName);

                // Restaurant has no registry key of its own, so CurrentProgramKey is empty.
                Lib.CurrentProgram = Lib.Programs.Restaurant;
                Assert.Equal("", Lib.CurrentProgramKey);
                Assert.Equal("Restaurant", Lib.ExeFileName);

                // The program name is worked out once for each program chosen.
                Lib.CurrentProgram = Lib.Programs.Peyk;
                Assert.Equal("Peyk", Lib.CurrentProgramName);
                Lib.CurrentProgram = Lib.Programs.Duty;
                Assert.Equal("Duty", Lib.CurrentProgramName);
            }
            finally
            {
                Lib.CurrentProgram = Lib.Programs.Accounting;
                // CurrentProgramName is cleared so that later tests do not see the Duty name.
                Lib.CurrentProgramName = "";
            }
        }

        [Fact]
        public void TrimStringFoldsCaseAndDropsSpacingAndDashes()
        {
            // Trace: the input is lowercased, then the leading space, the tab, the newline, the
            // inner spaces and the dash are removed, which gives createtablet(aint).
            Assert.Equal("createtablet(aint)", Lib.TrimString(" CREATE TABLE\tT (\n a-int)"));
        }

        [Fact]
        public void FindAndReplaceReplacesTheFirstMatchOnly()
        {
            // Only the first b of a-b-b is replaced. With true, case is ignored, so Hello matches
            // and HELLO is left alone. With false, Hello does not match and the input comes back
            // unchanged.
            Assert.Equal("a-x-b", Lib.FindAndReplace("a-b-b", "b", "x", false));
            Assert.Equal("bye HELLO", Lib.FindAndReplace("Hello HELLO", "hello", "bye", true));
            Assert.Equal("Hello", Lib.FindAndReplace("Hello", "hello", "bye", false));
        }

        [Fact]
        public void ZipFileWritesAnArchiveBesideTheFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dbsync-zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string backup = Path.Combine(folder, "ledger.Bak");
            File.WriteAllText(backup, "backup body");
            try
            {
                // The archive lands at the file path plus .zip, with one entry named by the file
                // name alone. With true as the second argument, the original file stays.
                Lib.ZipFile(backup, true);
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(backup + ".zip"))
                using (StreamReader entry = new StreamReader(zip["ledger.Bak"].OpenReader()))
                    Assert.Equal("backup body", entry.ReadToEnd());
                Assert.True(File.Exists(backup));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void IsCurrentOs64BitReadsTheProcessorArchitecture()
        {
            // AMD64 reads as 64-bit. Both x86 and an absent value read as not 64-bit.
            using (SeedRegistry(EnvironmentKey, "PROCESSOR_ARCHITECTURE", "AMD64"))
                Assert.True(Lib.isCurrentOs64Bit());
            using (SeedRegistry(EnvironmentKey, "PROCESSOR_ARCHITECTURE", "x86"))
                Assert.False(Lib.isCurrentOs64Bit());
            using (SeedRegistry(EnvironmentKey, "PROCESSOR_ARCHITECTURE", null))
                Assert.False(Lib.isCurrentOs64Bit());
        }
    }
}
