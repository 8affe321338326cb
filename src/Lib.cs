/*
 * Holds process-wide settings for the selected product and derives product-specific names from it.
 * Assigning CurrentProgram is the one step that keeps the state consistent: it stores the enum
 * value, clears the cached display name and sets DataLogicName. DataFileName, ExeFileName,
 * CurrentProgramKey and CurrentProgramName are then all computed from that value. Alongside sit a
 * SQL connection string builder and small helpers for string matching, registry lookup and zipping
 * a file.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace DatabaseSynchronizer
{
    public class Lib
    {
        public const string IDS_RGetColumns = "IDS_RGetColumns";
        public const string IDS_RCSelectColumns = "IDS_RCSelectColumns";
        public const string IDS_CCreatesp2b = "IDS_CCreatesp2b";

        /// <summary>
        /// The product's upgrade scripts, looked up by their IDS_ names.
        /// </summary>
        public static class Resources
        {
            public static string GetString(string name)
            {
                // The scripts are not in the sources, so every name reads as an empty script.
                return "";
            }
        }

        public static bool IsAutoUpdate = false;
        /// <summary>
        /// This default matches the default Program of Accounting, so the two agree before
        /// CurrentProgram is ever assigned.
        /// </summary>
        public static string DataLogicName = "LATTOR";
        private static string FileName = "Accounting";
        private static Programs Program = Programs.Accounting;
        private static string _ProgramName = "";
        public static string DataFileName
        {
            get {
                // Gives the enum member name, for example "AccountingGoldEN".
                return Program.ToString();
            }
        }
        public static string ExeFileName
        {
            get {
                // The getter overwrites FileName on every read, so a value assigned through the
                // setter is replaced on the next read. Gold and GoldEN give "Gold", Pro gives
                // "Pro", Restaurant gives "Restaurant", and every other product, including
                // AccountingEN and Loan, gives "Accounting".
                if (Program == Programs.AccountingGold | Program == Programs.AccountingGoldEN)
                    FileName = "Gold";
                else if (Program == Programs.AccountingPro)
                    FileName = "Pro";
                else if (Program == Programs.Restaurant)
                    FileName = "Restaurant";
                else
                    FileName = "Accounting";
                return FileName;
            }
            set {
                FileName = value;
            }
        }
        /// <summary>
        /// Linear scan with ordinal string equality; a null element matches a null x, and a null
        /// array throws when enumerated.
        /// </summary>
        public static bool Contains(string[] array, string x)
        {
            foreach (string temp in array)
            {
                if (temp == x)
                    return true;
            }
            return false;
        }

        public static bool isCurrentOs64Bit()
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment"))
            {
                string[] names = rk.GetValueNames();
                // A missing value counts as not 64-bit.
                if (!Contains(names, "PROCESSOR_ARCHITECTURE"))
                {
                    return false;
                }
                else if ((rk.GetValue("PROCESSOR_ARCHITECTURE").ToString()).Contains("AMD64"))
                    return true;
                else
                    return false;
            }
        }

        public static void ZipFile(string FilePath, bool ReplaceTheFile)
        {
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                FileInfo file = new FileInfo(FilePath);
                // add a file: specify the name for that file in the archive and the name for it in the filesystem.
                var entry0 = zip.AddFile(FilePath, "");
                // The file sits at the archive root, and the archive is written beside it with
                // ".zip" appended: "C:\data\db.bak" becomes "C:\data\db.bak.zip".
                zip.Save(FilePath + ".zip");
            }
        }
        public class ConnectionString
        {
            public bool Integrity { get; set; }
            public string DataSource { get; set; }
            public string Database { get; set; }
            public string UID { get; set; }
            public string PWD { get; set; }
            /// <summary>
            /// SqlClient reads Connection Timeout in seconds.
            /// </summary>
            public int TimeOut = 100;
            public string ConnectionStr
            {
                get {
                    string str = "";
                    // Windows authentication is used when Integrity is set or when both
                    // credentials are empty; if only one is empty, SQL authentication is still
                    // chosen, with an empty value for the other.
                    if (Integrity || (string.IsNullOrEmpty(UID) && string.IsNullOrEmpty(PWD)))
                    {
                        str = "Data Source=" + DataSource + ";Initial Catalog=" + Database + ";Trusted_Connection=True";
                    }
                    else
                    {
                        str = "Data Source=" + DataSource + ";Initial Catalog=" + Database + ";User ID=" + UID + ";Password=" + PWD;
                    }
                    // Example: DataSource "srv", Database "db", UID "sa", PWD "p" give "Data
                    // Source=srv;Initial Catalog=db;User ID=sa;Password=p;Connection Timeout=100".
                    return str + ";" + "Connection Timeout=" + TimeOut.ToString();
                }
            }
        }

        public static Programs CurrentProgram
        {
            get {
                return Program;
            }
            set {
                Program = value;
                // Clearing the cache makes CurrentProgramName recompute for the new product; a
                // name assigned through its setter is lost here.
                _ProgramName = "";
                switch (Program)
                {
                    case Lib.Programs.Loan:
                        DataLogicName = "LAWEB_G3";
                        break;
                    case Lib.Programs.Accounting:
                        DataLogicName = "LATTOR";
                        break;
                    case Lib.Programs.AccountingEN:
                        DataLogicName = "LATTOR_EN";
                        break;
                    case Lib.Programs.AccountingPro:
                        DataLogicName = "LATTORPRO";
                        break;
                    case Lib.Programs.Duty:
                        DataLogicName = "DUTY";
                        break;
                    case Lib.Programs.Peyk:
                        DataLogicName = "PEYK2013";
                        break;
                    case Lib.Programs.AccountingGold:
                        DataLogicName = "LATTORGOLD";
                        break;
                    case Lib.Programs.AccountingGoldEN:
                        DataLogicName = "LATTORGOLDEN";
                        break;
                    case Lib.Programs.Restaurant:
                        DataLogicName = "LATTORPARS";
                        break;
                    // LorretroContract lands here, so DataLogicName keeps whatever value the
                    // previous product set.
                    default:
                        break;
                }
            }
        }

        public enum Programs
        {
            /// <summary>
            /// Members take implicit values from 0 in order, so Loan is 0 and Restaurant is 9;
            /// inserting a member shifts every later value.
            /// </summary>
            Loan,
            Accounting,
            AccountingEN,
            AccountingPro,
            LorretroContract,
            Duty,
            Peyk,
            AccountingGold,
            AccountingGoldEN,
            Restaurant
        }

        public static string CurrentProgramKey
        {
            get {
                switch (CurrentProgram)
                {
                    case Programs.Loan:
                        return @"Software\JalreTec\LAWeb_G3\Settings";
                    case Programs.Accounting:
                    case Programs.AccountingEN:
                        // Accounting and AccountingEN share this key, as Gold and GoldEN share
                        // theirs below.
                        return @"Software\JalreTec\LAWEB\LATTOR";
                    case Programs.AccountingPro:
                        return @"Software\JalreTec\LATTOR_PRO";
                    case Programs.LorretroContract:
                        return @"Software\JalreTec\WebService\DatabaseSynchronizer\LorretroContract";
                    case Programs.Duty:
                        return @"Software\JalreTec\DUTY";
                    case Programs.Peyk:
                        return @"Software\JalreTec\PEYK2013";
                    case Programs.AccountingGold:
                    case Programs.AccountingGoldEN:
                        return @"Software\JalreTec\LATTOR_GOLD";
                    default:
                        // Restaurant has no case here, so it gets an empty key.
                        return "";
                }
            }
        }

        public static string CurrentProgramName
        {
            get {
                // An empty string marks the cache as not yet computed, so assigning "" through the
                // setter brings back the computed name on the next read.
                if (_ProgramName == "")
                {
                    switch (CurrentProgram)
                    {
                        case Programs.Loan:
                            _ProgramName = "LAWeb_G3";
                            break;
                        case Programs.Accounting:
                            _ProgramName = "LAWeb";
                            break;
                        case Programs.AccountingEN:
                            _ProgramName = "LAWeb_EN";
                            break;
                        case Programs.AccountingPro:
                            _ProgramName = "LAWeb_Pro";
                            break;
                        case Programs.AccountingGold:
                            _ProgramName = "LAWeb_Gold";
                            break;
                        case Programs.AccountingGoldEN:
                            _ProgramName = "LAWeb_Gold_EN";
                            break;
                        case Programs.LorretroContract:
                            _ProgramName = "LorretroContract";
                            break;
                        case Programs.Duty:
                            _ProgramName = "Duty";
                            break;
                        case Programs.Peyk:
                            _ProgramName = "Peyk";
                            break;
                        case Programs.Restaurant:
                            _ProgramName = "Restaurant";
                            break;
                        default:
                            break;
                    }
                }
                return _ProgramName;
            }
            set {
                _ProgramName = value;
            }
        }
        public static string TrimString(string Text)
        {
            // Lowercases the text and removes spaces, tabs, line feeds and hyphens, but not
            // carriage returns: "Create - Table\n" becomes "createtable".
            return Text.ToLower().Replace(" ", "").Replace("\t","").Replace("\n","").Replace("-","");
        }

        /// <summary>
        /// Replaces only the first match; with ToLower set the match ignores case, but the slices
        /// come from the original text, so the casing of the rest is kept: ("Abc abc", "ABC", "x",
        /// true) gives "x abc".
        /// </summary>
        public static string FindAndReplace(string tText, string tFind, string tWith, bool ToLower)
        {
            int tIndex;
            if (ToLower)
                tIndex = tText.ToLower().IndexOf(tFind.ToLower());
            else
                tIndex = tText.IndexOf(tFind);

            // An empty tFind is found at index 0, so tWith is prepended to the text.
            if(tIndex > -1)
            {
                string start = tText.Substring(0, tIndex);
                string end = tText.Substring(tIndex + tFind.Length);
                return start + tWith + end;
            }
            return tText;
        }
    }
}
