// Replacement for Simego SQL Tools (namespace Simego.SQLTools.MsSql), covering only the
// members this project calls. Written from the project's call sites, not from the original.
// The schema is read through System.Data.SqlClient from sys.databases, sys.tables,
// sys.objects, sys.identity_columns, sys.database_files and INFORMATION_SCHEMA.COLUMNS,
// lazily on first access, and T-SQL is scripted from what was read.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using Simego.SQLTools.Common;

namespace Simego.SQLTools.MsSql
{
    /// <summary>Where the server is; Windows integrated security, master database.</summary>
    public class MsSqlServerConnection
    {
        public string ServerName { get; set; }

        public string GetConnectionString()
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = ServerName ?? "",
                InitialCatalog = "master",
                IntegratedSecurity = true
            };
            return b.ConnectionString;
        }

        /// <summary>Opens a connection to the server; throws when that fails.</summary>
        public void TestConnection()
        {
            using (var cn = new SqlConnection(GetConnectionString()))
                cn.Open();
        }
    }

    public class MsSqlServer
    {
        public MsSqlServer(MsSqlServerConnection connection)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Databases = new SqlCollection<MsSqlDatabase>(() =>
                Catalog.Query(Connection.GetConnectionString(),
                        "SELECT name, database_id FROM sys.databases ORDER BY database_id")
                    .Select(r => Catalog.Str(r[0]))
                    .Where(n => n.Length > 0)
                    .Select(n => new KeyValuePair<string, MsSqlDatabase>(n, new MsSqlDatabase(this, n)))
                    .ToList());
        }

        public MsSqlServerConnection Connection { get; }

        /// <summary>Databases by name; a missing name gives null.</summary>
        public SqlCollection<MsSqlDatabase> Databases { get; }
    }

    /// <summary>A database file as listed in sys.database_files.</summary>
    public class MsSqlDatabaseFile
    {
        internal MsSqlDatabaseFile(string name) { Name = name; }
        public string Name { get; }
        public override string ToString() { return Name; }
    }

    public class MsSqlDatabase
    {
        private IList<SqlObject> objects;
        private IList<MsSqlDatabaseFile> files;

        internal MsSqlDatabase(MsSqlServer server, string name)
        {
            Server = server;
            Name = name;
            UserTables = new SqlCollection<SqlTable>(LoadTables);
        }

        internal MsSqlServer Server { get; }

        public string Name { get; }

        /// <summary>User tables by name; a missing name gives null.</summary>
        public SqlCollection<SqlTable> UserTables { get; }

        /// <summary>User tables and views from sys.objects.</summary>
        public IEnumerable<SqlObject> Objects
        {
            get
            {
                if (objects == null)
                {
                    var list = new List<SqlObject>();
                    foreach (var r in Catalog.Query(ConnectionString,
                        "SELECT name, type, is_ms_shipped FROM sys.objects ORDER BY name"))
                    {
                        if (Catalog.Bool(r[2])) continue;
                        var type = Catalog.Str(r[1]).ToUpperInvariant();
                        if (type == "U") list.Add(new SqlObject(Catalog.Str(r[0]), SqlObject.SqlObjectType.USER_TABLE));
                        else if (type == "V") list.Add(new SqlObject(Catalog.Str(r[0]), SqlObject.SqlObjectType.VIEW));
                    }
                    objects = list.AsReadOnly();
                }
                return objects;
            }
        }

        /// <summary>Logical files: data files first, then the log, each in file_id order.</summary>
        public IList<MsSqlDatabaseFile> Files
        {
            get
            {
                if (files == null)
                    files = Catalog.Query(ConnectionString,
                            "SELECT file_id, name, type FROM sys.database_files")
                        .OrderBy(r => Catalog.Int(r[2]) ?? 0).ThenBy(r => Catalog.Int(r[0]) ?? 0)
                        .Select(r => new MsSqlDatabaseFile(Catalog.Str(r[1])))
                        .ToList().AsReadOnly();
                return files;
            }
        }

        internal string ConnectionString
        {
            get
            {
                var b = new SqlConnectionStringBuilder(Server.Connection.GetConnectionString());
                b.InitialCatalog = Name;
                return b.ConnectionString;
            }
        }

        private IEnumerable<KeyValuePair<string, SqlTable>> LoadTables()
        {
            var result = new List<KeyValuePair<string, SqlTable>>();
            foreach (var r in Catalog.Query(ConnectionString,
                "SELECT object_id, name, is_ms_shipped FROM sys.tables ORDER BY name"))
            {
                if (Catalog.Bool(r[2])) continue;
                var name = Catalog.Str(r[1]);
                result.Add(new KeyValuePair<string, SqlTable>(name,
                    new MsSqlTable(this, Catalog.Int(r[0]) ?? 0, name)));
            }
            return result;
        }

        public override string ToString() { return Name; }
    }

    public class MsSqlTable : SqlTable
    {
        private readonly MsSqlDatabase database;
        private readonly int objectId;

        internal MsSqlTable(MsSqlDatabase database, int objectId, string name) : base(name)
        {
            this.database = database;
            this.objectId = objectId;
            Columns = new SqlCollection<SqlColumn>(LoadColumns);
        }

        /// <summary>Columns by name, in ordinal order; a missing name gives null.</summary>
        public SqlCollection<SqlColumn> Columns { get; }

        public override string ScriptCreate()
        {
            var sb = new StringBuilder();
            sb.Append("CREATE TABLE [dbo].[").Append(Name).Append("] (\r\n");
            var first = true;
            foreach (MsSqlColumn c in Columns)
            {
                if (!first) sb.Append(",\r\n");
                first = false;
                sb.Append("    ").Append(c.ScriptDefinition());
            }
            sb.Append("\r\n)");
            return sb.ToString();
        }

        private IEnumerable<KeyValuePair<string, SqlColumn>> LoadColumns()
        {
            var identities = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Catalog.Query(database.ConnectionString,
                "SELECT name, seed_value, increment_value FROM sys.identity_columns WHERE object_id = @id",
                new SqlParameter("@id", SqlDbType.Int) { Value = objectId }))
                identities[Catalog.Str(r[0])] = r;

            var result = new List<KeyValuePair<string, SqlColumn>>();
            foreach (var r in Catalog.Query(database.ConnectionString,
                "SELECT COLUMN_NAME, ORDINAL_POSITION, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, " +
                "NUMERIC_SCALE, IS_NULLABLE, COLUMN_DEFAULT FROM INFORMATION_SCHEMA.COLUMNS " +
                "WHERE TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
                new SqlParameter("@table", SqlDbType.NVarChar, 128) { Value = Name }))
            {
                var c = new MsSqlColumn(Catalog.Str(r[0]), Catalog.Str(r[2]), Catalog.Int(r[3]), Catalog.Int(r[4]),
                    Catalog.Int(r[5]), string.Equals(Catalog.Str(r[6]), "YES", StringComparison.OrdinalIgnoreCase),
                    r[7] == null || r[7] is DBNull ? null : Convert.ToString(r[7], CultureInfo.InvariantCulture));
                object[] id;
                if (identities.TryGetValue(c.Name, out id))
                {
                    c.Identity = true;
                    c.Seed = Catalog.Long(id[1]) ?? 1;
                    c.Increment = Catalog.Long(id[2]) ?? 1;
                }
                result.Add(new KeyValuePair<string, SqlColumn>(c.Name, c));
            }
            return result;
        }
    }

    public class MsSqlColumn : SqlColumn
    {
        private static readonly HashSet<string> SizedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "char", "varchar", "nchar", "nvarchar", "binary", "varbinary" };

        private readonly string dataType;
        private readonly int? maxLength, precision, scale;
        private readonly string defaultText;

        internal MsSqlColumn(string name, string dataType, int? maxLength, int? precision, int? scale,
            bool nullable, string defaultText) : base(name)
        {
            this.dataType = dataType;
            this.maxLength = maxLength;
            this.precision = precision;
            this.scale = scale;
            this.defaultText = defaultText;
            Nullable = nullable;
        }

        public bool Nullable { get; set; }

        /// <summary>"ALTER COLUMN [name] TYPE NULL|NOT NULL", from the current Nullable.</summary>
        public string ScriptAlter()
        {
            return "ALTER COLUMN [" + Name + "] " + TypeText() + (Nullable ? " NULL" : " NOT NULL");
        }

        internal string ScriptDefinition()
        {
            var sb = new StringBuilder();
            sb.Append('[').Append(Name).Append("] ").Append(TypeText());
            if (Identity)
                sb.Append(" IDENTITY(").Append(Seed.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(Increment.ToString(CultureInfo.InvariantCulture)).Append(')');
            if (!string.IsNullOrEmpty(defaultText))
                sb.Append(" DEFAULT ").Append(defaultText);
            sb.Append(Nullable ? " NULL" : " NOT NULL");
            return sb.ToString();
        }

        private string TypeText()
        {
            var type = dataType.ToUpperInvariant();
            if (SizedTypes.Contains(dataType) && maxLength.HasValue)
                return type + "(" + (maxLength.Value < 0 ? "MAX" : maxLength.Value.ToString(CultureInfo.InvariantCulture)) + ")";
            if ((type == "DECIMAL" || type == "NUMERIC") && precision.HasValue)
                return type + "(" + precision.Value.ToString(CultureInfo.InvariantCulture) + "," +
                       (scale ?? 0).ToString(CultureInfo.InvariantCulture) + ")";
            return type;
        }
    }

    /// <summary>Runs catalog queries; rows come back as value arrays read by ordinal.</summary>
    internal static class Catalog
    {
        internal static List<object[]> Query(string connectionString, string sql, params SqlParameter[] parameters)
        {
            var rows = new List<object[]>();
            using (var cn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cmd.Parameters.AddRange(parameters);
                cn.Open();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
            }
            return rows;
        }

        internal static string Str(object v)
        {
            return v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
        }

        internal static long? Long(object v)
        {
            if (v == null || v is DBNull) return null;
            return Convert.ToInt64(Convert.ToDecimal(v, CultureInfo.InvariantCulture));
        }

        internal static int? Int(object v)
        {
            var l = Long(v);
            return l.HasValue ? (int?)l.Value : null;
        }

        internal static bool Bool(object v)
        {
            if (v == null || v is DBNull) return false;
            if (v is bool) return (bool)v;
            var s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
            return s == "1" || s == "true" || s == "t" || s == "y" || s == "yes";
        }
    }
}
