/*
 * Holds static, process-wide SQL Server connection settings and builds connection strings from
 * them. It also checks that a database answers a query, reads values under HKEY_LOCAL_MACHINE, and
 * decides whether the configured server is this machine. A P/Invoke call reports the processor
 * architecture. Server1, Instance, Uid, Pwd and IntegritySecurity are shared by DataSource,
 * ConnectionStr and CheckServerDatabase. IsThisServer can rewrite Server1, so calling it changes
 * every connection string built afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Embedded;
using Microsoft.Win32;

namespace DatabaseSynchronizer
{
    public class SetupLib
    {
        public static string RegistryGroup = StringTable.GetString(639919);
        public static string ProgramGroup = StringTable.GetString(628158);
        public static ArrayList DatabasesName = new ArrayList();

        public static string DatabaseName = StringTable.GetString(628158);
        public static string Server1 = StringTable.GetString(639736);
        /// <summary>
        /// An empty Instance makes DataSource use Server1 alone.
        /// </summary>
        public static string Instance = "";
        public static string Uid = StringTable.GetString(639952);
        public static string Pwd = StringTable.GetString(639957);
        /// <summary>
        /// Chooses between the integrated-security and the Uid/Pwd form of each connection string
        /// built here.
        /// </summary>
        public static bool IntegritySecurity = false;
        public static string DBVersion = StringTable.GetString(3815);
        public static string DBUpdateDate = StringTable.GetString(3815);

        [DllImport("kernel32.dll")]
        public static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);
        [DllImport("kernel32.dll")]
        public static extern void GetNativeSystemInfo(ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// There are three cases. With no Instance the result is Server1, even if Server1 is empty.
        /// With an Instance but no Server1 it is a fixed table string. Otherwise it is Server1, a
        /// separator string and Instance.
        /// </summary>
        public static string DataSource
        {
            get
            {
                if (SetupLib.Instance == "")
                {
                    return SetupLib.Server1;
                }
                else if (SetupLib.Server1 == "")
                {
                    return StringTable.GetString(639528);
                }
                else
                {
                    return SetupLib.Server1 + StringTable.GetString(1121) + SetupLib.Instance;
                }
            }
        }

        /// <summary>
        /// Concatenates table fragments around DataSource and Database. Uid and Pwd are inserted
        /// only when IntegritySecurity is false.
        /// </summary>
        public static string ConnectionStr(string Database)
        {
            if (SetupLib.IntegritySecurity)
                return StringTable.GetString(639543) + DataSource + StringTable.GetString(639568) + Database + StringTable.GetString(639603);
            else
                return StringTable.GetString(639543) + DataSource + StringTable.GetString(639568) + Database + StringTable.GetString(639654) + Uid + StringTable.GetString(639721) + Pwd + StringTable.GetString(12184);
        }

        /// <summary>
        /// گرفتن لیست برنامه های نصب شده در سیستم
        /// </summary>
        public static List<string> GetInstalledSoftwares(string Subkey)
        {
            // OpenSubKey opens the key read-only and returns null for a missing key, in which case
            // GetSubKeyNames throws. Only the immediate subkey names are returned.
            using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Subkey))
            {
                List<string> ProductList = new List<string>(rk.GetSubKeyNames());
                return ProductList;
            }
        }

        /// <summary>
        /// دریافت مقدار بایگاه ویندوز
        /// </summary>
        public static object GetRegistryValue(string Subkey, string Key)
        {
            // A missing subkey throws here. A missing value name makes GetValue return null.
            using (RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Subkey))
                return rk.GetValue(Key);
        }

        /// <summary>
        /// بررسی اینکه آیا سرور جاری خود سیستم است
        /// </summary>
        public static bool IsThisServer()
        {
            try
            {
                // Matches the machine name case-insensitively, or one of two fixed table strings.
                // Any exception, such as a null Server1, makes the method return false.
                if (Server1.ToUpper() == System.Environment.MachineName.ToUpper() || Server1 == StringTable.GetString(10729) || Server1.ToUpper() == StringTable.GetString(639736))
                    return true;
                else if (IsLocalIpAddress(Server1))
                {
                    // Rewrites the shared Server1 to the same fixed string it defaults to, so
                    // later DataSource and ConnectionStr results use that string instead of the IP
                    // or host name.
                    Server1 = StringTable.GetString(639736);
                    return true;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (IPAddress hostIP in hostIPs)
                {
                    if (IPAddress.IsLoopback(hostIP)) return true;
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP)) return true;
                    }
                }
            }
            catch { }
            return false;
        }



        /// <summary>
        /// بررسی وجود دیتابیس در سرور
        /// </summary>
        public static bool CheckServerDatabase(string Database, string DataSource)
        {
            // Empty arguments return false without connecting. A null argument is not caught by
            // this test.
            if (DataSource == "" || Database == "") return false;

            SqlConnection cn = null;
            // Built from fragments that differ from ConnectionStr's. The parameter DataSource
            // hides the DataSource property here.
            if (SetupLib.IntegritySecurity)
                cn = new SqlConnection(StringTable.GetString(639751) + DataSource + StringTable.GetString(639766) + Database + StringTable.GetString(639787));
            else
                cn = new SqlConnection(StringTable.GetString(639751) + DataSource + StringTable.GetString(639840) + Database + StringTable.GetString(639654) + SetupLib.Uid + StringTable.GetString(639721) + SetupLib.Pwd + StringTable.GetString(639861));

            // Fill opens and closes the connection itself. Any exception, whether from an
            // unreachable server, a failed login, a missing database or a failed query, gives
            // false, so true only means the query ran.
            SqlDataAdapter da = new SqlDataAdapter(StringTable.GetString(639886), cn);

            try
            {
                DataTable dt = new DataTable();
                da.Fill(dt);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// تشخیص سیستم عامل استفاده شده
        /// </summary>
        public static eOperatingSystem DeterminateOperatingSystem()
        {
            // GetNativeSystemInfo reports the machine's architecture, also to a 32-bit process on
            // 64-bit Windows, which GetSystemInfo would tell x86.
            eOperatingSystem os = eOperatingSystem.Unknown;
            SYSTEM_INFO s;
            s = new SYSTEM_INFO();
            GetNativeSystemInfo(ref s);
            // 0, 6 and 9 are the Windows PROCESSOR_ARCHITECTURE values for Intel, IA64 and AMD64.
            // Any other value, such as an ARM architecture, gives Unknown.
            switch (s.ProcessorInfo.ProcessorArchitecture)
            {
                case 0:
                    os = eOperatingSystem.x86;
                    break;
                case 6:
                    os = eOperatingSystem.Itanium;
                    break;
                case 9:
                    os = eOperatingSystem.X64;
                    break;
                default:
                    os = eOperatingSystem.Unknown;
                    break;
            }
            return os;
        }

        /// <summary>
        /// Mirrors the Win32 union: OemId and ProcessorArchitecture share offset 0, so
        /// ProcessorArchitecture reads the low 16 bits of OemId.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct _PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            internal uint OemId;
            [FieldOffset(0)]
            internal ushort ProcessorArchitecture;
            [FieldOffset(2)]
            internal ushort Reserved;
        }
        /// <summary>
        /// Sequential layout follows the native field order. The IntPtr fields make the struct's
        /// size depend on process bitness.
        /// </summary>
        public struct SYSTEM_INFO
        {
            internal SetupLib._PROCESSOR_INFO_UNION ProcessorInfo;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort dwProcessorLevel;
            public ushort dwProcessorRevision;
        }
        /// <summary>
        /// X64 is member 0, so default(eOperatingSystem) is X64, not Unknown.
        /// </summary>
        public enum eOperatingSystem
        {
            X64,
            x86,
            Itanium,
            Unknown
        }
    }
}
