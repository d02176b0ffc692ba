// Stand-in for Microsoft SQL Server, which cannot be had on this machine. It answers only what
// elbeRen sends through System.Data.SqlClient, in the server's own protocol (TDS 7.4, without
// encryption): the log-on, SQL batches, "use [db]" from ChangeDatabase and RPC sp_executesql.
// The statements themselves run unchanged in SQLite (Microsoft.Data.Sqlite), one in-memory
// database per SQL Server database, built from seed.sql (Catalog.cs); the stand-in handles only
// what SQLite has no form for: the log-on, "use", the parameter list of sp_executesql and the
// column types of the result. Failures go back as TDS errors, as a real server's would.
//
// Usage: dotnet SqlServer.dll PORT [SEED.sql]   (listens on 127.0.0.1:PORT; server "127.0.0.1,PORT")
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: SqlServer PORT [SEED.sql]");
            return 2;
        }
        var catalog = Catalog.Load(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "seed.sql"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() =>
            {
                using (client)
                {
                    try { new Session(client.GetStream(), catalog).Run(); }
                    catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
        }
    }
}

/// <summary>An error that goes back to the client as a TDS ERROR token.</summary>
sealed class ServerError(int number, int severity, string message) : Exception(message)
{
    public readonly int Number = number, Severity = severity;
}

/// <summary>One client connection: reads TDS messages and answers them.</summary>
sealed class Session(Stream stream, Catalog catalog)
{
    // Message types and tokens of the protocol (MS-TDS).
    const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, Login7 = 16, PreLogin = 18;
    const byte ColMetadata = 0x81, Row = 0xD1, Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF,
        ReturnStatus = 0x79, Error = 0xAA, Info = 0xAB, LoginAck = 0xAD, EnvChange = 0xE3;
    const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;
    const byte NVarChar = 0xE7, IntN = 0x26, BitN = 0x68, FloatN = 0x6D;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    Database db, loginDb;
    int packetSize = 4096;
    byte packetId;

    public void Run()
    {
        while (true)
        {
            var (type, m, reset) = ReadMessage();
            var w = new TokenWriter();
            // A pooled connection, used again, asks for a reset: back to the log-on's database.
            if (reset && loginDb != null)
            {
                db = loginDb;
                w.Token(EnvChange, t => t.Write(new byte[] { 18, 0, 0 }));
            }
            switch (type)
            {
                case PreLogin:
                    // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS (off), terminator.
                    Send(PreLoginReply());
                    continue;
                case Login7:
                    if (!LogOn(m, w))
                    {
                        Send(w.ToArray());
                        return;
                    }
                    break;
                case SqlBatch:
                    Batch(Encoding.Unicode.GetString(m, HeadersLength(m), m.Length - HeadersLength(m)), w);
                    break;
                case Rpc:
                    ExecuteSql(m, w);
                    break;
                case Attention:
                    w.Done(Done, DoneAttn, 0);
                    break;
                default:
                    w.Message(Error, 40000, 16, $"The stand-in does not answer TDS messages of type {type}.");
                    w.Done(Done, DoneError, 0);
                    break;
            }
            Send(w.ToArray());
        }
    }

    static byte[] PreLoginReply()
    {
        byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var b = new List<byte>();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            b.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        b.Add(0xFF);
        foreach (var o in options)
            b.AddRange(o);
        return b.ToArray();
    }

    bool LogOn(byte[] m, TokenWriter w)
    {
        string Text(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
        string user = Text(40), database = Text(68);
        // The password is sent with each byte's nibbles swapped and XORed with 0xA5.
        byte[] secret = m.AsSpan(BitConverter.ToUInt16(m, 44), BitConverter.ToUInt16(m, 46) * 2).ToArray();
        for (int i = 0; i < secret.Length; i++)
        {
            int b = secret[i] ^ 0xA5;
            secret[i] = (byte)((b << 4 | b >> 4) & 0xFF);
        }
        if (!catalog.Logins.TryGetValue(user, out string password) || password != Encoding.Unicode.GetString(secret))
        {
            w.Message(Error, 18456, 14, $"Login failed for user '{user}'.");
            w.Done(Done, DoneError, 0);
            return false;
        }
        if (database.Length == 0)
            database = "master";
        if (!catalog.Databases.TryGetValue(database, out db))
        {
            w.Message(Error, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            w.Done(Done, DoneError, 0);
            return false;
        }
        loginDb = db;
        int requested = BitConverter.ToInt32(m, 8);
        w.EnvChange(1, db.Name, "master");
        w.EnvChangeBytes(7, Collation);
        w.EnvChange(2, "us_english", "");
        w.Token(LoginAck, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
            t.BVarChar("Microsoft SQL Server");
            t.Write(new byte[] { 14, 0, 0, 0 });
        });
        w.EnvChange(4, (requested > 0 ? requested : packetSize).ToString(CultureInfo.InvariantCulture), packetSize.ToString(CultureInfo.InvariantCulture));
        packetSize = requested > 0 ? requested : packetSize;
        w.Done(Done, 0, 0);
        return true;
    }

    void Batch(string sql, TokenWriter w)
    {
        // ChangeDatabase sends "use [name]": SQLite has no such statement.
        Match use = Regex.Match(sql, @"^\s*use\s+(?:\[((?:[^\]]|\]\])+)\]|(\w+))\s*;?\s*$", RegexOptions.IgnoreCase);
        if (use.Success)
        {
            string name = use.Groups[1].Success ? use.Groups[1].Value.Replace("]]", "]") : use.Groups[2].Value;
            if (catalog.Databases.TryGetValue(name, out Database target))
            {
                w.EnvChange(1, target.Name, db.Name);
                w.Message(Info, 5701, 0, $"Changed database context to '{target.Name}'.");
                db = target;
                w.Done(Done, 0, 0);
            }
            else
            {
                w.Message(Error, 911, 16, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
                w.Done(Done, DoneError, 0);
            }
            return;
        }
        bool ok = Execute(sql, new List<(string, object)>(), w, Done);
        w.Done(Done, ok ? (ushort)0 : DoneError, 0);
    }

    /// <summary>RPC sp_executesql: @stmt, @params, then the values of the declared parameters.</summary>
    void ExecuteSql(byte[] m, TokenWriter w)
    {
        var r = new TdsReader(m, HeadersLength(m));
        ushort nameLength = r.UInt16();
        string proc = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "?") : r.Chars(nameLength);
        r.UInt16(); // option flags
        var values = new List<(string Name, object Value)>();
        bool ok;
        try
        {
            while (!r.End)
                values.Add((r.Chars(r.Byte()), r.ParameterValue()));
        }
        catch (ServerError e)
        {
            w.Message(Error, e.Number, e.Severity, e.Message);
            w.Done(DoneProc, DoneError, 0);
            return;
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count < 1)
        {
            w.Message(Error, 2812, 16, $"Could not find stored procedure '{proc}'.");
            ok = false;
        }
        else
        {
            // Values without a name take the names that @params declares, in order.
            var declared = values.Count > 1 ? Regex.Matches(values[1].Value as string ?? "", @"@\w+").Select(x => x.Value).ToList() : new List<string>();
            var bound = values.Skip(2).Select((v, i) => (v.Name.Length > 0 ? v.Name : declared.ElementAtOrDefault(i) ?? "@" + i, v.Value)).ToList();
            ok = Execute(values[0].Value as string ?? "", bound, w, DoneInProc);
            w.Token(ReturnStatus, t => t.Write(ok ? 0 : 1));
        }
        w.Done(DoneProc, ok ? (ushort)0 : DoneError, 0);
    }

    /// <summary>Runs a statement in SQLite and writes its result sets; false after an error.</summary>
    bool Execute(string sql, List<(string Name, object Value)> parameters, TokenWriter w, byte doneToken)
    {
        try
        {
            // SQLite takes an empty IN list, SQL Server refuses it.
            if (Regex.IsMatch(sql, @"\bIN\s*\(\s*\)", RegexOptions.IgnoreCase))
                throw new ServerError(102, 15, "Incorrect syntax near ')'.");
            lock (db.Lock)
            {
                using var cmd = db.Connection.CreateCommand();
                cmd.CommandText = sql;
                foreach (var (name, value) in parameters)
                    cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
                using var reader = cmd.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    WriteResult(sql, reader, rows, w);
                    w.Done(doneToken, DoneMore | DoneCount, rows.Count);
                } while (reader.NextResult());
            }
            return true;
        }
        catch (ServerError e)
        {
            w.Message(Error, e.Number, e.Severity, e.Message);
        }
        catch (SqliteException e)
        {
            w.Message(Error, 50000, 16, e.Message);
        }
        return false;
    }

    /// <summary>
    /// Column types: SQLite keeps no types of its own, so they come from the declared column type
    /// (the catalog tables use SQL Server's), a "CAST(... AS bit) AS name" in the statement, or
    /// else from the values.
    /// </summary>
    static void WriteResult(string sql, SqliteDataReader reader, List<object[]> rows, TokenWriter w)
    {
        var bits = Regex.Matches(sql, @"CAST\s*\([^()]*\s+AS\s+bit\s*\)\s+(?:AS\s+)?['""\[]?(\w+)", RegexOptions.IgnoreCase)
            .Select(x => x.Groups[1].Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var types = new byte[reader.FieldCount];
        var sizes = new byte[reader.FieldCount];
        for (int i = 0; i < types.Length; i++)
        {
            string declared = "";
            try { declared = reader.GetDataTypeName(i).ToLowerInvariant(); } catch (InvalidOperationException) { }
            var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
            (types[i], sizes[i]) = bits.Contains(reader.GetName(i)) || declared == "bit" ? (BitN, (byte)1)
                : declared == "tinyint" ? (IntN, (byte)1)
                : declared == "smallint" ? (IntN, (byte)2)
                : declared == "int" ? (IntN, (byte)4)
                : declared == "float" || (values.Count > 0 && values.All(v => v is double)) ? (FloatN, (byte)8)
                : values.Count > 0 && values.All(v => v is long) ? (IntN, values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? (byte)4 : (byte)8)
                : (NVarChar, (byte)0);
        }
        w.Token(ColMetadata, t =>
        {
            t.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                t.Write(0u);                 // user type
                t.Write((ushort)1);          // flags: nullable
                t.Write(types[i]);
                if (types[i] == NVarChar)
                {
                    t.Write((ushort)8000);
                    t.Write(Collation);
                }
                else
                    t.Write(sizes[i]);
                t.BVarChar(reader.GetName(i));
            }
        });
        foreach (var row in rows)
            w.Token(Row, t =>
            {
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    if (types[i] == NVarChar)
                    {
                        byte[] text = v is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        t.Write(text == null ? (ushort)0xFFFF : (ushort)Math.Min(text.Length, 8000));
                        if (text != null)
                            t.Write(text, 0, Math.Min(text.Length, 8000));
                    }
                    else if (v is DBNull)
                        t.Write((byte)0);
                    else
                    {
                        t.Write(sizes[i]);
                        if (types[i] == FloatN)
                            t.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture));
                        else
                        {
                            long n = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                            if (types[i] == BitN)
                                n = n != 0 ? 1 : 0;
                            t.Write(BitConverter.GetBytes(n), 0, sizes[i]);
                        }
                    }
                }
            });
    }

    /// <summary>The length of the ALL_HEADERS that begin a batch or an RPC message.</summary>
    static int HeadersLength(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

    /// <summary>A message, of one or more packets; Reset when its status asks for a connection reset.</summary>
    (byte Type, byte[] Data, bool Reset) ReadMessage()
    {
        var data = new MemoryStream();
        byte type, status;
        bool reset = false;
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            type = header[0];
            status = header[1];
            reset |= (status & 0x18) != 0;
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(body);
            data.Write(body);
        } while ((status & 1) == 0);
        return (type, data.ToArray(), reset);
    }

    void Send(byte[] payload)
    {
        int chunk = packetSize - 8, offset = 0;
        do
        {
            int n = Math.Min(chunk, payload.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = (byte)(offset + n == payload.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = ++packetId;
            Array.Copy(payload, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < payload.Length);
        stream.Flush();
    }
}

/// <summary>Writes TDS tokens (little-endian) into one reply.</summary>
sealed class TokenWriter : BinaryWriter
{
    public TokenWriter() : base(new MemoryStream(), Encoding.Unicode) { }

    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

    public void BVarChar(string s)
    {
        Write((byte)s.Length);
        Write(Encoding.Unicode.GetBytes(s));
    }

    /// <summary>A token; all but COLMETADATA, ROW and RETURNSTATUS have a two-byte length before their body.</summary>
    public void Token(byte token, Action<TokenWriter> body)
    {
        var t = new TokenWriter();
        body(t);
        byte[] b = t.ToArray();
        Write(token);
        if (token != 0x81 && token != 0xD1 && token != 0x79)
            Write((ushort)b.Length);
        Write(b);
    }

    public void EnvChange(byte type, string newValue, string oldValue) =>
        Token(0xE3, t => { t.Write(type); t.BVarChar(newValue); t.BVarChar(oldValue); });

    public void EnvChangeBytes(byte type, byte[] newValue) =>
        Token(0xE3, t => { t.Write(type); t.Write((byte)newValue.Length); t.Write(newValue); t.Write((byte)0); });

    /// <summary>An ERROR or INFO token.</summary>
    public void Message(byte token, int number, int severity, string text) => Token(token, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write((byte)severity);
        t.Write((ushort)text.Length);
        t.Write(Encoding.Unicode.GetBytes(text));
        t.BVarChar(Environment.MachineName);
        t.BVarChar("");
        t.Write(1);
    });

    public void Done(byte token, ushort status, long rowCount)
    {
        Write(token);
        Write(status);
        Write((ushort)0xC1); // current command: SELECT
        Write(rowCount);
    }
}

/// <summary>Reads the parameters of an RPC message.</summary>
sealed class TdsReader(byte[] m, int position)
{
    int pos = position;
    public bool End => pos >= m.Length;
    public byte Byte() => m[pos++];
    public ushort UInt16() { pos += 2; return BitConverter.ToUInt16(m, pos - 2); }
    public string Chars(int n) { pos += 2 * n; return Encoding.Unicode.GetString(m, pos - 2 * n, 2 * n); }

    /// <summary>Status flags, TYPE_INFO and value of one parameter: NVARCHAR (also max) or INTN.</summary>
    public object ParameterValue()
    {
        Byte(); // status flags
        byte type = Byte();
        if (type == 0xE7)
        {
            ushort max = UInt16();
            pos += 5; // collation
            if (max != 0xFFFF)
            {
                ushort n = UInt16();
                return n == 0xFFFF ? null : Chars(n / 2);
            }
            // PLP: total length, then chunks each with its length, ending with a zero length.
            ulong total = BitConverter.ToUInt64(m, pos);
            pos += 8;
            if (total == ulong.MaxValue)
                return null;
            var s = new StringBuilder();
            for (int n; (n = BitConverter.ToInt32(m, pos)) != 0;)
            {
                pos += 4;
                s.Append(Chars(n / 2));
            }
            pos += 4;
            return s.ToString();
        }
        if (type == 0x26)
        {
            Byte(); // max length
            int n = Byte();
            pos += n;
            return n switch { 0 => null, 1 => m[pos - 1], 2 => BitConverter.ToInt16(m, pos - 2), 4 => BitConverter.ToInt32(m, pos - 4), _ => BitConverter.ToInt64(m, pos - 8) };
        }
        throw new ServerError(8016, 16, $"The stand-in takes only nvarchar and int parameters (type 0x{type:X2}).");
    }
}
