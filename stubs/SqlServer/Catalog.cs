// Part of the SQL Server stand-in (see Program.cs): its databases, each one an in-memory SQLite
// database holding the catalog that SQL Server keeps, filled from the seed script.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>One SQL Server database: a SQLite connection, used by one session at a time.</summary>
sealed class Database
{
    public readonly string Name;
    public readonly SqliteConnection Connection;
    public readonly object Lock = new object();

    public Database(string name)
    {
        Name = name;
        Connection = new SqliteConnection("Data Source=:memory:");
        Connection.Open();
        // SQL Server's compatibility views, as tables; names compare without case as under the
        // server's default collation. information_schema is an attached database of its own.
        Execute(@"CREATE TABLE sysdatabases (dbid smallint, name sysname COLLATE NOCASE);
CREATE TABLE sysobjects (id int, name sysname COLLATE NOCASE, xtype nchar(2), type nchar(2));
CREATE TABLE syscolumns (id int, name sysname COLLATE NOCASE, colid smallint, colorder smallint, xtype tinyint,
  length smallint, xprec tinyint, xscale tinyint, isnullable int, isoutparam int);
CREATE TABLE systypes (name sysname COLLATE NOCASE, xtype tinyint, length smallint, xprec tinyint, xscale tinyint);
ATTACH DATABASE ':memory:' AS information_schema;
CREATE TABLE information_schema.routines (specific_catalog nvarchar(128), specific_schema nvarchar(128),
  specific_name nvarchar(128) COLLATE NOCASE, routine_catalog nvarchar(128), routine_schema nvarchar(128),
  routine_name nvarchar(128) COLLATE NOCASE, routine_type nvarchar(20));");
        // systypes as on SQL Server: sysname shares xtype 231 with nvarchar, so elbeRen's join on
        // xtype gives each nvarchar parameter a second row typed 'sysname', which elbeRen's own
        // "type <> 'sysname'" filters (FillTree, CreateConfigFile) leave out.
        foreach (var t in SqlType.All)
            Execute("INSERT INTO systypes VALUES (@n, @x, @l, @p, @s)", ("@n", t.Name), ("@x", t.XType), ("@l", t.MaxLength), ("@p", t.MaxPrecision), ("@s", t.MaxScale));
        Execute("INSERT INTO systypes VALUES ('sysname', 231, 256, 0, 0)");
    }

    public void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in parameters)
            cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }
}

/// <summary>A type that a procedure parameter may have, with SQL Server's numbers for it.</summary>
sealed record SqlType(string Name, int XType, int MaxLength, int MaxPrecision, int MaxScale)
{
    public static readonly SqlType[] All =
    {
        new("bit", 104, 1, 1, 0), new("int", 56, 4, 10, 0), new("float", 62, 8, 53, 0),
        new("decimal", 106, 17, 38, 38), new("nchar", 239, 8000, 0, 0), new("nvarchar", 231, 8000, 0, 0),
    };

    /// <summary>syscolumns' length, xprec and xscale of a parameter declared with this type.</summary>
    public (int Length, int Precision, int Scale) Column(int? size, int? scale)
    {
        switch (Name)
        {
            case "nchar":
            case "nvarchar":
                return (2 * (size ?? 1), 0, 0);
            case "decimal":
                int p = size ?? 18;
                return (p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17, p, scale ?? 0);
            default:
                return (MaxLength, MaxPrecision, MaxScale);
        }
    }
}

/// <summary>The server's logins and databases, read from the seed script.</summary>
sealed class Catalog
{
    public readonly Dictionary<string, string> Logins = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Database> Databases = new(StringComparer.OrdinalIgnoreCase);
    int nextId = 1977058079;

    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    public static Catalog Load(string seedFile)
    {
        var catalog = new Catalog();
        catalog.Databases["master"] = new Database("master");
        var current = catalog.Databases["master"];
        string script = Regex.Replace(File.ReadAllText(seedFile), "--[^\n]*", "");
        foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", Opt | RegexOptions.Multiline))
        {
            // CREATE PROCEDURE takes its whole batch, as on SQL Server; other statements end at ';'.
            Match m = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)(?<![@\w])AS\b", Opt);
            if (m.Success)
            {
                catalog.AddProcedure(current, m.Groups[1].Value, m.Groups[2].Value);
                continue;
            }
            foreach (string statement in batch.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                if ((m = Regex.Match(statement, @"^CREATE\s+LOGIN\s+\[?(\w+)\]?\s+WITH\s+PASSWORD\s*=\s*'((?:[^']|'')*)'$", Opt)).Success)
                    catalog.Logins[m.Groups[1].Value] = m.Groups[2].Value.Replace("''", "'");
                else if ((m = Regex.Match(statement, @"^CREATE\s+DATABASE\s+\[?(\w+)\]?$", Opt)).Success)
                    catalog.Databases[m.Groups[1].Value] = new Database(m.Groups[1].Value);
                else if ((m = Regex.Match(statement, @"^USE\s+\[?(\w+)\]?$", Opt)).Success)
                    current = catalog.Databases[m.Groups[1].Value];
                else
                    throw new FormatException("seed: statement not understood by the stand-in: " + statement);
            }
        }
        // sysdatabases lists every database, and is seen from each of them as on SQL Server.
        int dbid = 1;
        foreach (var name in catalog.Databases.Keys.ToList())
        {
            foreach (var db in catalog.Databases.Values)
                db.Execute("INSERT INTO sysdatabases VALUES (@id, @name)", ("@id", dbid), ("@name", name));
            dbid = dbid == 1 ? 5 : dbid + 1; // 2 to 4 are tempdb, model and msdb on SQL Server
        }
        return catalog;
    }

    void AddProcedure(Database db, string name, string parameterList)
    {
        int id = nextId++;
        db.Execute("INSERT INTO sysobjects VALUES (@id, @name, 'P ', 'P ')", ("@id", id), ("@name", name));
        db.Execute("INSERT INTO information_schema.routines VALUES (@db, 'dbo', @name, @db, 'dbo', @name, 'PROCEDURE')", ("@db", db.Name), ("@name", name));
        string list = parameterList.Trim();
        if (list.StartsWith('(') && list.EndsWith(')'))
            list = list[1..^1];
        short order = 0;
        // Parameters are split at commas outside parentheses and quotes.
        foreach (string p in Regex.Matches(list, @"(?:\([^)]*\)|'(?:[^']|'')*'|[^,])+").Select(x => x.Value.Trim()).Where(x => x.Length > 0))
        {
            Match m = Regex.Match(p, @"^(@\w+)\s+(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?\s*(?:=\s*(?:N?'(?:[^']|'')*'|[^\s]+))?\s*(OUT|OUTPUT)?$", Opt);
            SqlType type = m.Success ? SqlType.All.FirstOrDefault(t => t.Name.Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) : null;
            if (type == null)
                throw new FormatException($"seed: parameter of {name} not understood by the stand-in: {p}");
            var (length, precision, scale) = type.Column(
                m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : null, m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : null);
            order++;
            db.Execute("INSERT INTO syscolumns VALUES (@id, @name, @order, @order, @xtype, @length, @prec, @scale, 1, @out)",
                ("@id", id), ("@name", m.Groups[1].Value), ("@order", order), ("@xtype", type.XType), ("@length", length),
                ("@prec", precision), ("@scale", scale), ("@out", m.Groups[5].Success ? 1 : 0));
        }
    }
}
