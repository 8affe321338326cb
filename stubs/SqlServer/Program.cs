// Stand-in for SQL Server: a TDS listener on 127.0.0.1 that hands each statement to a local PostgreSQL
// (through Npgsql) and answers with PostgreSQL's own rows, row counts and errors. It speaks only the TDS
// subset that System.Data.SqlClient uses: PRELOGIN (no encryption), LOGIN7 with a SQL login, SQL batches,
// RPC sp_executesql, the SqlBulkCopy bulk load and attention. Apart from SqlBulkCopy's metadata query, the only
// rewriting of statements is [name] -> "name". Each catalog is a PostgreSQL database with the schemas dbo (first on
// the search path) and sys (catalog views from sys.sql, created on first connection). Settings: SQLSERVER_PORT
// (1433), SQLSERVER_PG_HOST (127.0.0.1), SQLSERVER_PG_PORT (55432), SQLSERVER_TRACE=1 prints each statement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

static class Program
{
    public static readonly string PgHost = Env("SQLSERVER_PG_HOST", "127.0.0.1");
    public static readonly int PgPort = int.Parse(Env("SQLSERVER_PG_PORT", "55432"));
    public static readonly bool Trace = Env("SQLSERVER_TRACE", "") == "1";
    public static readonly string SysSql = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sys.sql"));

    static string Env(string name, string fallback)
    {
        string value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    static void Main()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int port = int.Parse(Env("SQLSERVER_PORT", "1433"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port}; PostgreSQL at {PgHost}:{PgPort}");
        for (int spid = 51; ; spid++)
        {
            var client = listener.AcceptTcpClient();
            int id = spid;
            new Thread(() => new Session(client, id).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>One TDS connection and the PostgreSQL connection behind it.</summary>
sealed class Session
{
    readonly TcpClient client;
    readonly Stream net;
    readonly int spid;
    int packetSize = 4096;
    NpgsqlConnection pg;
    string bulkTable;   // target of the last "insert bulk", filled by the next bulk load message

    public Session(TcpClient client, int spid)
    {
        this.client = client;
        this.spid = spid;
        net = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (Receive(out byte type) is byte[] msg)
            {
                switch (type)
                {
                    case 0x12: Send(Prelogin()); break;
                    case 0x10: if (!Login(msg)) return; break;
                    case 0x01: Batch(msg); break;
                    case 0x03: Rpc(msg); break;
                    case 0x07: BulkLoad(msg); break;
                    // SQL Server stops the running request on an attention. Here each message is
                    // answered in full before the next one is read, so the attention arrives after
                    // the earlier answer and cancels nothing.
                    case 0x06: Send(new Tokens().Done(0xFD, 0x20, 0, 0)); break;   // attention: DONE_ATTN
                    // Other message types get this error. One of them is the transaction manager
                    // request (type 14) that SqlConnection.BeginTransaction sends, so transactions
                    // opened that way fail here, while SQL Server accepts them.
                    default: Send(new Tokens().Error($"TDS message type {type} is not supported by the SQL Server stand-in").Done(0xFD, 0x02, 0, 0)); break;
                }
                if (pg != null && pg.State != System.Data.ConnectionState.Open)
                    break;   // PostgreSQL went away: drop the client too, so that its pool forgets this connection
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    // ---- packets ----

    byte[] Receive(out byte type)
    {
        var header = new byte[8];
        var body = new MemoryStream();
        type = 0;
        while (true)
        {
            int n = net.ReadAtLeast(header, 8, throwOnEndOfStream: false);
            if (n < 8)
                return null;
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(data);
            body.Write(data);
            if ((header[1] & 0x01) != 0)   // end of message
                return body.ToArray();
        }
    }

    void Send(Tokens tokens)
    {
        byte[] data = tokens.ToArray();
        int chunk = packetSize - 8, offset = 0, id = 1;
        do
        {
            int n = Math.Min(chunk, data.Length - offset);
            bool last = offset + n == data.Length;
            var packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[4] = (byte)(spid >> 8);
            packet[5] = (byte)spid;
            packet[6] = (byte)id++;
            Array.Copy(data, offset, packet, 8, n);
            net.Write(packet);
            offset += n;
        } while (offset < data.Length);
        net.Flush();
    }

    // ---- login ----

    static Tokens Prelogin()
    {
        // VERSION 16.0, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0, THREADID empty, MARS off.
        var t = new Tokens();
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            t.U8(i).U8(offset >> 8).U8(offset).U8(0).U8(options[i].Length);
            offset += options[i].Length;
        }
        t.U8(0xFF);
        foreach (byte[] o in options)
            t.Bytes(o);
        return t;
    }

    bool Login(byte[] m)
    {
        int Word(int at) => BitConverter.ToUInt16(m, at);
        string Text(int at) => Encoding.Unicode.GetString(m, Word(at), Word(at + 2) * 2);
        int requestedSize = BitConverter.ToInt32(m, 8);
        bool integrated = (m[25] & 0x80) != 0;
        string user = Text(40), database = Text(68);
        byte[] pw = new byte[Word(46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int b = m[Word(44) + i] ^ 0xA5;
            pw[i] = (byte)((b << 4) | (b >> 4));
        }
        string password = Encoding.Unicode.GetString(pw);
        if (database == "")
            database = "master";

        string failure = null;
        int number = 18456;
        if (integrated || user == "")
            failure = "Login failed. Windows (integrated) authentication is not available on the SQL Server stand-in; use a SQL login.";
        else
        {
            // SQL Server's names are case-insensitive: a catalog not found as given is tried in lower case
            Exception error = null;
            foreach (string db in new[] { database, database.ToLowerInvariant() }.Distinct())
            {
                try
                {
                    pg = OpenPg(user, password, db);
                    (database, error) = (db, null);
                    break;
                }
                catch (Exception e) when (e is NpgsqlException)
                {
                    error ??= e;
                    if (e is not PostgresException { SqlState: "3D000" })
                        break;
                }
            }
            if (error is PostgresException { SqlState: "3D000" })
                (number, failure) = (4060, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            else if (error != null)
                failure = $"Login failed for user '{user}'. ({error.Message})";
        }
        if (failure != null)
        {
            Send(new Tokens().Error(failure, number, number == 4060 ? 11 : 14).Done(0xFD, 0x02, 0, 0));
            return false;
        }
        EnsureCatalog();

        int size = Math.Clamp(requestedSize, 512, 32767);
        var t = new Tokens();
        t.EnvChange(1, w => w.BVarChar(database).BVarChar("master"));
        t.EnvChange(7, w => w.U8(5).Bytes(Tokens.Collation).U8(0));
        t.EnvChange(4, w => w.BVarChar(size.ToString()).BVarChar("4096"));
        t.Token(0xAD, w => w.U8(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BVarChar("Microsoft SQL Server").Bytes(new byte[] { 16, 0, 0, 0 }));
        t.Done(0xFD, 0, 0, 0);
        Send(t);
        packetSize = size;
        return true;
    }

    static NpgsqlConnection OpenPg(string user, string password, string database)
    {
        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = Program.PgHost, Port = Program.PgPort, Username = user, Password = password, Database = database,
            SearchPath = "dbo,public", Pooling = false, CommandTimeout = 0, ApplicationName = "sqlserver-standin",
        };
        var connection = new NpgsqlConnection(csb.ConnectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Gives a database the dbo and sys schemas (sys.sql) the first time it is used.</summary>
    void EnsureCatalog()
    {
        try
        {
            using var tx = pg.BeginTransaction();
            using var cmd = new NpgsqlCommand("SELECT pg_advisory_xact_lock(1433)", pg, tx);
            cmd.ExecuteNonQuery();
            cmd.CommandText = "SELECT to_regnamespace('sys') IS NULL";
            if (cmd.ExecuteScalar() is true)
            {
                cmd.CommandText = "CREATE SCHEMA IF NOT EXISTS dbo;\n" + Program.SysSql;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (PostgresException e)
        {
            Console.Error.WriteLine($"could not create the dbo/sys schemas in {pg.Database}: {e.MessageText}");
        }
    }

    // ---- SQL batches and RPC ----

    static void SkipAllHeaders(Reader r)
    {
        r.Pos += BitConverter.ToInt32(r.Data, 0);
    }

    void Batch(byte[] msg)
    {
        var r = new Reader(msg);
        SkipAllHeaders(r);
        string sql = Encoding.Unicode.GetString(msg, r.Pos, msg.Length - r.Pos);
        if (Program.Trace)
            Console.WriteLine($"[{spid}] batch: {sql}");
        var t = new Tokens();
        const string bulkMeta = "select @@trancount; SET FMTONLY ON select * from ";
        if (sql.StartsWith(bulkMeta, StringComparison.OrdinalIgnoreCase))
            BulkMetadata(t, sql.Substring(bulkMeta.Length));
        else if (sql.StartsWith("insert bulk ", StringComparison.OrdinalIgnoreCase))
        {
            // Parsing stops at the first space or parenthesis, so the column list and WITH options
            // that SqlBulkCopy adds after the table name are dropped. The rows later get the
            // defaults, checks and triggers of a plain PostgreSQL INSERT.
            bulkTable = QuoteMultipart(sql.Substring(12));
            t.Done(0xFD, 0, 0, 0);
        }
        else
            Execute(t, sql, null, false, true);
        Send(t);
    }

    void Rpc(byte[] msg)
    {
        var r = new Reader(msg);
        SkipAllHeaders(r);
        var t = new Tokens();
        try
        {
            while (r.Pos < msg.Length)
                RpcRequest(r, t);
        }
        catch (Exception e) when (e is not IOException)
        {
            t.Error(e.Message).Done(0xFE, 0x02, 0, 0);
        }
        Send(t);
    }

    void RpcRequest(Reader r, Tokens t)
    {
        byte[] msg = r.Data;
        int nameLength = r.U16();
        string proc = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.U16();   // option flags
        var values = new List<(string Name, Col Type, object Value)>();
        while (r.Pos < msg.Length && msg[r.Pos] < 0x80)   // 0x80/0xFE/0xFF separate batched requests
        {
            string name = r.Chars(r.U8());
            r.U8();   // status flags (output parameters are not supported)
            var col = Col.ReadTypeInfo(r);
            values.Add((name, col, col.ReadValue(r)));
        }
        if (r.Pos < msg.Length)
            r.Pos++;
        bool last = r.Pos >= msg.Length;
        if (proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) && values.Count > 0 && values[0].Value is string stmt)
        {
            // The second value, the parameter declaration list, is skipped. Each parameter
            // therefore keeps the type its TDS value was sent with, whereas SQL Server converts it
            // to the type declared in that list.
            var parameters = values.Skip(2).Select(v => new NpgsqlParameter(v.Name.TrimStart('@'), v.Type.PgType)
            {
                Value = v.Value ?? DBNull.Value,
            });
            if (Program.Trace)
                Console.WriteLine($"[{spid}] rpc: {stmt} -- {string.Join(", ", values.Skip(2).Select(v => $"{v.Name}={Shorten(v.Value)}"))}");
            Execute(t, stmt, parameters.ToList(), true, last);
        }
        else
            t.Error($"Procedure {proc} is not supported by the SQL Server stand-in (only sp_executesql)").Done(0xFE, last ? 0x02 : 0x03, 0, 0);
    }

    static string Shorten(object value)
    {
        string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "NULL";
        return text.Length > 80 ? text.Substring(0, 80) + "..." : text;
    }

    /// <summary>Runs statement text on PostgreSQL; writes its result sets, row counts and errors as tokens.</summary>
    void Execute(Tokens t, string sql, List<NpgsqlParameter> parameters, bool rpc, bool last,
        HashSet<string> identity = null)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD, final = rpc ? (byte)0xFE : (byte)0xFD;
        int more = last ? 0 : 1;
        try
        {
            // Other T-SQL reaches PostgreSQL as written, so syntax PostgreSQL lacks, such as
            // SELECT TOP n, ends in PostgreSQL's error where SQL Server would run it.
            using var cmd = new NpgsqlCommand(Translate(sql), pg);
            if (parameters != null)
                cmd.Parameters.AddRange(parameters.ToArray());
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var schema = reader.GetColumnSchema();
                // Each result set is read to its end and the whole reply is built before Send. The
                // client sees no row until every statement has finished, unlike SQL Server, which
                // streams rows.
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                var cols = schema.Select((s, i) => Col.FromPg(s, rows, i, identity)).ToList();
                t.ColMetadata(cols);
                foreach (object[] row in rows)
                    t.Row(cols, row);
                t.Done(done, 0x11, 0xC1, rows.Count);
            } while (reader.NextResult());
#pragma warning disable CS0618   // Statements: the per-statement row counts of a multi-statement command
            // All DML row counts come after all result sets. In a batch such as INSERT then
            // SELECT, the client gets the SELECT's rows before the INSERT's count, the reverse of
            // SQL Server's order.
            foreach (var st in reader.Statements)
            {
                int curCmd = st.StatementType switch
                {
                    StatementType.Insert or StatementType.CreateTableAs => 0xC3,
                    StatementType.Delete => 0xC4,
                    StatementType.Update or StatementType.Merge => 0xC5,
                    _ => 0,
                };
                if (curCmd != 0)
                    t.Done(done, 0x11, curCmd, (long)st.RecordsAffected);
            }
#pragma warning restore CS0618
            t.Done(final, more, 0, 0);
        }
        catch (Exception e) when (e is not IOException)
        {
            t.Error(e is PostgresException pe ? pe.MessageText : e.Message).Done(final, 0x02 | more, 0, 0);
        }
    }

    /// <summary>SqlBulkCopy's first batch: "select @@trancount; SET FMTONLY ON select * from T SET FMTONLY OFF
    /// exec ..sp_tablecollations_100 N'[schema].[T]'". Answered from PostgreSQL as three result sets.</summary>
    void BulkMetadata(Tokens t, string rest)
    {
        string table = QuoteMultipart(rest);
        string literal = "'" + table.Replace("'", "''") + "'";
        var identity = new HashSet<string>();
        try
        {
            using var cmd = new NpgsqlCommand($"SELECT name FROM sys.identity_columns WHERE object_id = {literal}::regclass::int", pg);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                identity.Add(reader.GetString(0));
        }
        catch (PostgresException)
        {
            // a missing table is reported by the statements below
        }
        // @@trancount is always answered 0 and every collation column is NULL, where SQL Server
        // reports the open transaction count and each column's collation.
        string sql = "SELECT 0 AS trancount;\n" +
            $"SELECT * FROM {table} WHERE false;\n" +
            "SELECT attnum::int AS colid, attname::varchar(128) AS name, NULL::bytea AS tds_collation_100, NULL::varchar(128) AS collation_name " +
            $"FROM pg_attribute WHERE attrelid = {literal}::regclass AND attnum > 0 AND NOT attisdropped ORDER BY attnum";
        Execute(t, sql, null, false, true, identity);
    }

    /// <summary>Bulk load message: COLMETADATA, ROW tokens, DONE. Inserted with one parameterized INSERT per row.</summary>
    void BulkLoad(byte[] msg)
    {
        var t = new Tokens();
        try
        {
            var r = new Reader(msg);
            if (r.U8() != 0x81 || bulkTable == null)
                throw new NotSupportedException("bulk load without COLMETADATA or without a preceding insert bulk");
            var cols = new List<Col>();
            for (int n = r.U16(); cols.Count < n;)
            {
                r.Pos += 6;   // user type, flags
                var col = Col.ReadTypeInfo(r);
                if (col.Type is 0x22 or 0x23 or 0x63)
                    r.Chars(r.U16());   // table name of text/ntext/image
                col.Name = r.Chars(r.U8());
                cols.Add(col);
            }
            string sql = $"INSERT INTO {bulkTable} ({string.Join(", ", cols.Select(c => Quote(c.Name)))}) " +
                $"VALUES ({string.Join(", ", cols.Select((c, i) => "$" + (i + 1)))})";
            if (Program.Trace)
                Console.WriteLine($"[{spid}] bulk load: {sql}");
            using var batch = new NpgsqlBatch(pg);
            while (r.U8() == 0xD1)
            {
                var command = new NpgsqlBatchCommand(sql);
                foreach (Col c in cols)
                    command.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = c.PgType, Value = c.ReadValue(r) ?? DBNull.Value });
                batch.BatchCommands.Add(command);
            }
            int count = batch.BatchCommands.Count == 0 ? 0 : batch.ExecuteNonQuery();
            t.Done(0xFD, 0x10, 0xC3, count);
        }
        catch (Exception e) when (e is not IOException)
        {
            t.Error(e is PostgresException pe ? pe.MessageText : e.Message).Done(0xFD, 0x02, 0, 0);
        }
        Send(t);
    }

    // ---- the only statement rewriting: [name] -> "name" ----

    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Replaces T-SQL [bracketed] names by "quoted" ones, leaving string literals, quoted names and comments alone.</summary>
    public static string Translate(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            int end;
            if (c == '\'' || c == '"')
                end = ClosingQuote(sql, i, c);
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                end = sql.IndexOf('\n', i) is int nl && nl >= 0 ? nl : sql.Length - 1;
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) is int ce && ce >= 0 ? ce + 1 : sql.Length - 1;
            else if (c == '[')
            {
                end = ClosingQuote(sql, i, ']');
                sb.Append(Quote(sql.Substring(i + 1, Math.Max(0, end - i - 1)).Replace("]]", "]")));
                i = end;
                continue;
            }
            else
            {
                sb.Append(c);
                continue;
            }
            end = Math.Min(end, sql.Length - 1);
            sb.Append(sql, i, end - i + 1);
            i = end;
        }
        return sb.ToString();
    }

    /// <summary>Index of the quote closing the one at start (a doubled quote is an escaped one).</summary>
    static int ClosingQuote(string sql, int start, char quote)
    {
        for (int j = start + 1; j < sql.Length; j++)
        {
            if (sql[j] != quote)
                continue;
            if (j + 1 < sql.Length && sql[j + 1] == quote)
                j++;
            else
                return j;
        }
        return sql.Length;
    }

    /// <summary>A T-SQL multipart name (dbo.T, [dbo].[T], "dbo"."T") as a PostgreSQL name keeping each part's case.</summary>
    static string QuoteMultipart(string text)
    {
        var parts = new List<string>();
        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
            i++;
        while (i < text.Length)
        {
            if (text[i] == '[' || text[i] == '"')
            {
                int close = ClosingQuote(text, i, text[i] == '[' ? ']' : '"');
                string doubled = text[i] == '[' ? "]]" : "\"\"";
                parts.Add(text.Substring(i + 1, Math.Max(0, close - i - 1)).Replace(doubled, doubled.Substring(1)));
                i = close + 1;
            }
            else
            {
                int start = i;
                while (i < text.Length && text[i] != '.' && text[i] != '(' && !char.IsWhiteSpace(text[i]))
                    i++;
                parts.Add(text.Substring(start, i - start));
            }
            if (i < text.Length && text[i] == '.')
                i++;
            else
                break;
        }
        // a catalog part (db.schema.table) names the current database: PostgreSQL can only reach that one
        return string.Join(".", parts.Skip(Math.Max(0, parts.Count - 2)).Where(p => p != "").Select(Quote));
    }
}

/// <summary>A column or parameter type as TDS describes it (TYPE_INFO), with the mapping to and from PostgreSQL.</summary>
sealed class Col
{
    public string Name = "";
    public byte Type;
    public int Length;   // byte length; 0xFFFF for (max) types sent as PLP
    public byte Precision, Scale;
    public bool Identity;

    static readonly DateTime Epoch1900 = new DateTime(1900, 1, 1);
    static readonly Encoding Ansi = Encoding.GetEncoding(1252);

    bool IsShortLength => Type is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF;
    bool IsLong => Type is 0x22 or 0x23 or 0x63;   // image, text, ntext: SqlClient sends statements over 4000 characters as ntext

    /// <summary>Result column type for a PostgreSQL column; unconstrained numeric takes the largest scale found in the rows.</summary>
    public static Col FromPg(Npgsql.Schema.NpgsqlDbColumn s, List<object[]> rows, int i, HashSet<string> identity)
    {
        var c = new Col { Name = s.ColumnName ?? "", Identity = identity != null && identity.Contains(s.ColumnName) };
        Type type = s.DataType;
        // Results use fewer TDS types than SQL Server. Date and every timestamp come back as
        // datetime in 1/300-second steps, oid as bigint and bytea as varbinary(max). Time,
        // interval, json and any other type come back as nvarchar text, with unsized strings as
        // nvarchar(max).
        if (type == typeof(short) || type == typeof(int) || type == typeof(long) || type == typeof(uint))
            (c.Type, c.Length) = ((byte)0x26, type == typeof(short) ? 2 : type == typeof(int) ? 4 : 8);
        else if (type == typeof(bool))
            (c.Type, c.Length) = ((byte)0x68, 1);
        else if (type == typeof(float) || type == typeof(double))
            (c.Type, c.Length) = ((byte)0x6D, type == typeof(float) ? 4 : 8);
        else if (type == typeof(decimal))
        {
            (c.Type, c.Length) = ((byte)0x6C, 17);
            if (s.NumericPrecision is int p && p > 0)
                (c.Precision, c.Scale) = ((byte)Math.Min(p, 38), (byte)Math.Min(s.NumericScale ?? 0, 38));
            else
            {
                // Unlike SQL Server's fixed column types, numeric without a declared precision
                // becomes decimal(38, s), with s the largest scale in this result. For example,
                // 1.5 and 2.125 give decimal(38,3), and s is 10 when there are no rows.
                int scale = rows.Select(r => r[i] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
                (c.Precision, c.Scale) = (38, (byte)(rows.Count == 0 ? 10 : scale));
            }
        }
        else if (type == typeof(DateTime) || type == typeof(DateOnly))
            (c.Type, c.Length) = ((byte)0x6F, 8);
        else if (type == typeof(Guid))
            (c.Type, c.Length) = ((byte)0x24, 16);
        else if (type == typeof(byte[]))
            (c.Type, c.Length) = ((byte)0xA5, 0xFFFF);
        else
            (c.Type, c.Length) = ((byte)0xE7, type == typeof(string) && s.ColumnSize is int n && n > 0 && n <= 4000 ? n * 2 : 0xFFFF);
        return c;
    }

    public static Col ReadTypeInfo(Reader r)
    {
        var c = new Col { Type = r.U8() };
        switch (c.Type)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: c.Length = r.U8(); break;
            case 0x6A: case 0x6C: c.Length = r.U8(); c.Precision = r.U8(); c.Scale = r.U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: c.Scale = r.U8(); break;
            case 0xA5: case 0xAD: c.Length = r.U16(); break;
            // The five collation bytes are skipped, so ReadValue always decodes varchar and text
            // values as code page 1252, whatever collation the client sent.
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: c.Length = r.U16(); r.Pos += 5; break;
            case 0x22: c.Length = r.I32(); break;
            case 0x23: case 0x63: c.Length = r.I32(); r.Pos += 5; break;
            default: throw new NotSupportedException($"TDS type 0x{c.Type:X2} is not supported by the SQL Server stand-in");
        }
        return c;
    }

    /// <summary>PostgreSQL type of a value of this TDS type.</summary>
    public NpgsqlDbType PgType => Type switch
    {
        0x26 => Length <= 2 ? NpgsqlDbType.Smallint : Length == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Bigint,
        0x68 => NpgsqlDbType.Boolean,
        0x6D => Length == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double,
        0x6E or 0x6A or 0x6C => NpgsqlDbType.Numeric,
        0x6F or 0x2A => NpgsqlDbType.Timestamp,
        0x2B => NpgsqlDbType.TimestampTz,
        0x28 => NpgsqlDbType.Date,
        0x29 => NpgsqlDbType.Time,
        0x24 => NpgsqlDbType.Uuid,
        0x22 or 0xA5 or 0xAD => NpgsqlDbType.Bytea,
        _ => NpgsqlDbType.Text,
    };

    /// <summary>Reads one value of this type (RPC parameter or bulk row); null for NULL.</summary>
    public object ReadValue(Reader r)
    {
        byte[] b;
        if (IsShortLength && Length == 0xFFFF)
            b = r.Plp();
        else
        {
            int n = IsShortLength ? r.U16() : IsLong ? r.I32() : r.U8();
            b = n == (IsShortLength ? 0xFFFF : IsLong ? -1 : 0) ? null : r.Bytes(n);
        }
        if (b == null)
            return null;
        switch (Type)
        {
            case 0x26:
                return b.Length switch { 1 => (short)b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
            case 0x68:
                return b[0] != 0;
            case 0x6D:
                return b.Length == 4 ? BitConverter.ToSingle(b) : (object)BitConverter.ToDouble(b);
            case 0x6E:
                long money = b.Length == 4 ? BitConverter.ToInt32(b) : (long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b, 4);
                return money / 10000m;
            case 0x6A: case 0x6C:
                var magnitude = new BigInteger(b.AsSpan(1), isUnsigned: true);
                var bytes = magnitude.ToByteArray(isUnsigned: true);
                if (bytes.Length > 12)
                    throw new OverflowException("decimal value out of range");
                Array.Resize(ref bytes, 12);
                return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), b[0] == 0, Scale);
            case 0x6F:
                if (b.Length == 4)
                    return Epoch1900.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return Epoch1900.AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * 1e7 / 300));
            case 0x28:
                return Date(b, 0);
            case 0x29:
                return Time(b, b.Length);
            case 0x2A:
                return Date(b, b.Length - 3) + Time(b, b.Length - 3);
            case 0x2B:
                // The trailing two-byte offset is not read. TDS carries the UTC date and time, so
                // the value keeps the instant but loses the offset that SQL Server would store.
                return DateTime.SpecifyKind(Date(b, b.Length - 5) + Time(b, b.Length - 5), DateTimeKind.Utc);
            case 0x24:
                return new Guid(b);
            case 0xE7: case 0xEF: case 0x63:
                return Encoding.Unicode.GetString(b);
            case 0xA7: case 0xAF: case 0x23:
                return Ansi.GetString(b);
            default:
                return b;
        }
    }

    static DateTime Date(byte[] b, int at) => DateTime.MinValue.AddDays(b[at] | b[at + 1] << 8 | b[at + 2] << 16);

    TimeSpan Time(byte[] b, int length)
    {
        long units = 0;
        for (int i = length - 1; i >= 0; i--)
            units = units << 8 | b[i];
        for (int s = Scale; s < 7; s++)
            units *= 10;
        return TimeSpan.FromTicks(units);
    }

    /// <summary>Writes the TYPE_INFO of a result column.</summary>
    public void WriteTypeInfo(Tokens t)
    {
        t.U8(Type);
        if (Type == 0xE7)
            t.U16(Length).Bytes(Tokens.Collation);
        else if (Type == 0xA5)
            t.U16(Length);
        else if (Type == 0x6C)
            t.U8(Length).U8(Precision).U8(Scale);
        else
            t.U8(Length);
    }

    /// <summary>Writes one result value of this column.</summary>
    public void WriteValue(Tokens t, object v)
    {
        bool plp = Length == 0xFFFF;
        if (v == null || v is DBNull)
        {
            if (Type is 0xE7 or 0xA5)
                _ = plp ? t.U64(ulong.MaxValue) : t.U16(0xFFFF);
            else
                t.U8(0);
            return;
        }
        switch (Type)
        {
            case 0x26:
                long n = Convert.ToInt64(v);
                t.U8(Length).Bytes(BitConverter.GetBytes(n).AsSpan(0, Length).ToArray());
                break;
            case 0x68:
                t.U8(1).U8((bool)v ? 1 : 0);
                break;
            case 0x6D:
                t.U8(Length).Bytes(Length == 4 ? BitConverter.GetBytes((float)v) : BitConverter.GetBytes(Convert.ToDouble(v)));
                break;
            case 0x6C:
                WriteDecimal(t, (decimal)v);
                break;
            case 0x6F:
                var dt = v is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : (DateTime)v;
                int days = (dt.Date - Epoch1900).Days;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400)
                    (days, ticks) = (days + 1, ticks - 300L * 86400);
                t.U8(8).I32(days).I32((int)ticks);
                break;
            case 0x24:
                t.U8(16).Bytes(((Guid)v).ToByteArray());
                break;
            default:
                string text = v is TimeOnly time ? time.ToString("HH:mm:ss.FFFFFFF") : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(text);
                if (!plp)
                    t.U16(data.Length).Bytes(data);
                else
                {
                    t.U64((ulong)data.Length);
                    if (data.Length > 0)
                        t.I32(data.Length).Bytes(data);
                    t.I32(0);
                }
                break;
        }
    }

    void WriteDecimal(Tokens t, decimal d)
    {
        int[] bits = decimal.GetBits(d);
        int scale = (bits[3] >> 16) & 0xFF;
        var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        if (Scale > scale)
            magnitude *= BigInteger.Pow(10, Scale - scale);
        else if (Scale < scale)
        {
            var divisor = BigInteger.Pow(10, scale - Scale);
            magnitude = (magnitude + divisor / 2) / divisor;
        }
        byte[] bytes = magnitude.ToByteArray(isUnsigned: true);
        if (bytes.Length > 16)
            throw new OverflowException($"value {d} does not fit decimal({Precision},{Scale})");
        Array.Resize(ref bytes, 16);
        t.U8(17).U8(d < 0 ? 0 : 1).Bytes(bytes);
    }
}

/// <summary>Reads little-endian TDS data.</summary>
sealed class Reader
{
    public readonly byte[] Data;
    public int Pos;

    public Reader(byte[] data) => Data = data;

    public byte[] Bytes(int n)
    {
        if (n < 0 || Pos + n > Data.Length)
            throw new NotSupportedException("truncated TDS message");
        var b = Data.AsSpan(Pos, n).ToArray();
        Pos += n;
        return b;
    }

    public byte U8() => Bytes(1)[0];
    public int U16() => BitConverter.ToUInt16(Bytes(2));
    public int I32() => BitConverter.ToInt32(Bytes(4));
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

    /// <summary>Partially length-prefixed data: total length, chunks, a zero terminator; null for PLP NULL.</summary>
    public byte[] Plp()
    {
        if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue)
            return null;
        var data = new MemoryStream();
        for (int n = I32(); n != 0; n = I32())
            data.Write(Bytes(n));
        return data.ToArray();
    }
}

/// <summary>Builds a TDS token stream.</summary>
sealed class Tokens
{
    // SQL_Latin1_General_CP1_CI_AS
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream ms = new MemoryStream();

    public byte[] ToArray() => ms.ToArray();
    public Tokens U8(int v) { ms.WriteByte((byte)v); return this; }
    public Tokens U16(int v) => U8(v).U8(v >> 8);
    public Tokens I32(int v) => U16(v).U16(v >> 16);
    public Tokens U64(ulong v) => I32((int)v).I32((int)(v >> 32));
    public Tokens Bytes(byte[] b) { ms.Write(b); return this; }
    public Tokens BVarChar(string s) => U8(s.Length).Bytes(Encoding.Unicode.GetBytes(s));

    /// <summary>A token with a 16-bit length before its body.</summary>
    public Tokens Token(byte type, Action<Tokens> body)
    {
        var inner = new Tokens();
        body(inner);
        byte[] b = inner.ToArray();
        return U8(type).U16(b.Length).Bytes(b);
    }

    public Tokens EnvChange(byte type, Action<Tokens> values) => Token(0xE3, t => values(t.U8(type)));

    public Tokens Done(byte token, int status, int curCmd, long count) => U8(token).U16(status).U16(curCmd).U64((ulong)count);

    public Tokens Error(string message, int number = 50000, int severity = 16)
    {
        if (message.Length > 4000)
            message = message.Substring(0, 4000);
        return Token(0xAA, t => t.I32(number).U8(1).U8(severity).U16(message.Length).Bytes(Encoding.Unicode.GetBytes(message))
            .BVarChar("SQLSTANDIN").BVarChar("").I32(1));
    }

    public void ColMetadata(List<Col> cols)
    {
        U8(0x81).U16(cols.Count);
        foreach (Col c in cols)
        {
            I32(0).U16(0x0009 | (c.Identity ? 0x0010 : 0));   // nullable, updatable unknown
            c.WriteTypeInfo(this);
            string name = c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name;
            BVarChar(name);
        }
    }

    public void Row(List<Col> cols, object[] values)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++)
            cols[i].WriteValue(this, values[i]);
    }
}
