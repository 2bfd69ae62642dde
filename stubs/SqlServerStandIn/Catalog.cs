// Stand-in for SQL Server for local runs and tests, not the real product: the declared schema
// (tables with their SQL Server types, keys, procedures), kept in the SQLite file, and the sys.*
// catalogue views rebuilt from it.
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class ColumnInfo
{
    public string Name;
    public SqlType Type;
    public bool Nullable = true, Identity, CaseSensitive;
    public long Seed = 1;
    public string Default;      // SQLite expression text
}

/// <summary>A primary key, unique constraint or index.</summary>
public sealed class KeyInfo
{
    public string Name;
    public bool Unique;
    public List<string> Columns = new();
    public List<bool> Descending = new();
    public string Where;        // filtered index, SQLite text
}

public sealed class ForeignKeyInfo
{
    public string Name, RefTable, OnDelete = "NO ACTION", OnUpdate = "NO ACTION";
    public List<string> Columns = new(), RefColumns = new();
}

public sealed class CheckInfo
{
    public string Name, Sql, Column;
}

public sealed class TableInfo
{
    public string Name, Store;  // Store: the SQLite table when it differs from Name (sys views)
    public int ObjectId;
    public bool IsTemp;
    public List<ColumnInfo> Columns = new();
    public KeyInfo PrimaryKey;
    public List<KeyInfo> Uniques = new(), Indexes = new();
    public List<ForeignKeyInfo> ForeignKeys = new();
    public List<CheckInfo> Checks = new();

    public string StoreName => Store ?? Name;
    public ColumnInfo Column(string name) => Columns.Find(c => Eq(c.Name, name));
    public ColumnInfo IdentityColumn => Columns.Find(c => c.Identity);
    public TableInfo Clone() => JsonSerializer.Deserialize<TableInfo>(JsonSerializer.Serialize(this, Engine.Json), Engine.Json);
    public string QualifiedName => IsTemp ? Name : "dbo." + Name;

    internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string Cols(IEnumerable<string> cols) => string.Join(", ", cols.Select(c => $"[{c}]"));

    /// <summary>The SQLite CREATE TABLE. An IDENTITY column becomes the rowid (INTEGER PRIMARY KEY AUTOINCREMENT).</summary>
    public string CreateSql(string store)
    {
        var id = IdentityColumn;
        bool rowidKey = id != null && (PrimaryKey == null || PrimaryKey.Columns.Count == 1 && Eq(PrimaryKey.Columns[0], id.Name));
        // SQL Server accepts an IDENTITY column that is not the primary key; this stub refuses
        // such a table.
        if (id != null && !rowidKey)
            throw new SqlErrorException(50000, $"Stand-in limitation: the IDENTITY column of '{Name}' must be its primary key.");
        var parts = new List<string>();
        foreach (var c in Columns)
        {
            var s = new StringBuilder($"[{c.Name}] ");
            if (c == id) { parts.Add(s + "INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL"); continue; }
            s.Append(c.Type.Affinity);
            if (!c.Nullable) s.Append(" NOT NULL");
            if ((c.Type.IsString && !c.CaseSensitive) || c.Type.Name == "uniqueidentifier") s.Append(" COLLATE NOCASE");
            if (c.Default != null) s.Append($" DEFAULT ({c.Default})");
            // SQL Server refuses over-long strings and out-of-range numbers; these checks carry that over.
            if ((c.Type.IsString || c.Type.IsBinary) && c.Type.Length > 0)
                s.Append($" CONSTRAINT [__len__{c.Name}] CHECK (length([{c.Name}]) <= {c.Type.Length})");
            string range = c.Type.Name switch
            {
                "tinyint" => "BETWEEN 0 AND 255", "smallint" => "BETWEEN -32768 AND 32767",
                "int" => "BETWEEN -2147483648 AND 2147483647", _ => null
            };
            if (range != null) s.Append($" CONSTRAINT [__range__{c.Name}] CHECK ([{c.Name}] {range})");
            else if (c.Type.IsDecimal && c.Type.DecimalShape.P - c.Type.DecimalShape.S < 38)
                s.Append($" CONSTRAINT [__range__{c.Name}] CHECK (abs([{c.Name}]) < 1e{c.Type.DecimalShape.P - c.Type.DecimalShape.S})");
            parts.Add(s.ToString());
        }
        if (PrimaryKey != null && !rowidKey) parts.Add($"CONSTRAINT [{PrimaryKey.Name}] PRIMARY KEY ({Cols(PrimaryKey.Columns)})");
        foreach (var u in Uniques) parts.Add($"CONSTRAINT [{u.Name}] UNIQUE ({Cols(u.Columns)})");
        foreach (var f in ForeignKeys)
            parts.Add($"CONSTRAINT [{f.Name}] FOREIGN KEY ({Cols(f.Columns)}) REFERENCES [{f.RefTable}] ({Cols(f.RefColumns)}) ON DELETE {f.OnDelete} ON UPDATE {f.OnUpdate}");
        foreach (var k in Checks) parts.Add($"CONSTRAINT [{k.Name}] CHECK ({k.Sql})");
        return $"CREATE {(IsTemp ? "TEMP " : "")}TABLE [{store}] (\n  {string.Join(",\n  ", parts)}\n)";
    }

    public string IndexSql(KeyInfo ix) =>
        $"CREATE {(ix.Unique ? "UNIQUE " : "")}INDEX [{StoreName}__{ix.Name}] ON [{StoreName}] (" +
        string.Join(", ", ix.Columns.Select((c, i) => $"[{c}]" + (ix.Descending.Count > i && ix.Descending[i] ? " DESC" : ""))) + ")" +
        (ix.Where != null ? " WHERE " + ix.Where : "");

    /// <summary>The constraint or index a SQLite "UNIQUE constraint failed: T.a, T.b" names.</summary>
    public (string Kind, string Name) FindUnique(IEnumerable<string> cols)
    {
        var set = cols.Select(c => c.ToLowerInvariant()).OrderBy(c => c).ToList();
        bool Same(KeyInfo k) => k.Columns.Select(c => c.ToLowerInvariant()).OrderBy(c => c).SequenceEqual(set);
        if (PrimaryKey != null && Same(PrimaryKey)) return ("PRIMARY KEY", PrimaryKey.Name);
        if (PrimaryKey == null && IdentityColumn != null && set.Count == 1 && Eq(set[0], IdentityColumn.Name)) return ("PRIMARY KEY", "PK__" + Name);
        var u = Uniques.Find(Same);
        if (u != null) return ("UNIQUE KEY", u.Name);
        return ("INDEX", Indexes.Find(Same)?.Name ?? "?");
    }
}

public sealed class ProcInfo
{
    public string Name, Text;
    public int ObjectId;
    [System.Text.Json.Serialization.JsonIgnore] public Microsoft.SqlServer.TransactSql.ScriptDom.ProcedureStatementBody Body;
}

public sealed partial class Engine
{
    internal static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    internal readonly Dictionary<string, TableInfo> Tables = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, ProcInfo> Procs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>sys.* views: SQLite tables "__sys_name", rebuilt from the catalogue when read after DDL.</summary>
    internal static readonly Dictionary<string, TableInfo> SysViews = new(StringComparer.OrdinalIgnoreCase);
    private const string ObjectCols = "name sysname, object_id int, principal_id int, schema_id int, parent_object_id int, type nchar(2), type_desc nvarchar(60), create_date datetime, modify_date datetime, is_ms_shipped bit";

    static Engine()
    {
        void View(string name, string spec) => SysViews[name] = new TableInfo
        {
            Name = name, Store = "__sys_" + name,
            Columns = spec.Split(", ").Select(p => p.Split(' ', 2)).Select(p => new ColumnInfo { Name = p[0], Type = SqlType.Parse(p[1]) }).ToList()
        };
        View("schemas", "name sysname, schema_id int, principal_id int");
        View("objects", ObjectCols);
        View("tables", ObjectCols);
        View("columns", "object_id int, name sysname, column_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, is_nullable bit, is_identity bit, is_computed bit");
        View("foreign_keys", ObjectCols + ", referenced_object_id int, key_index_id int, is_disabled bit, is_not_trusted bit, delete_referential_action tinyint, update_referential_action tinyint");
        View("foreign_key_columns", "constraint_object_id int, constraint_column_id int, parent_object_id int, parent_column_id int, referenced_object_id int, referenced_column_id int");
    }

    private static void Run(SqliteConnection c, string sql, params object[] args)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, Values.ToSqlite(args[i]));
        cmd.ExecuteNonQuery();
    }

    private static void CreateCatalogTables(SqliteConnection c)
    {
        Run(c, "CREATE TABLE [__ss_objects] (name TEXT PRIMARY KEY COLLATE NOCASE, type TEXT NOT NULL, object_id INTEGER NOT NULL, def TEXT NOT NULL)");
        foreach (var v in SysViews.Values) Run(c, v.CreateSql(v.StoreName));
    }

    internal bool SysStale = true;   // sys.* tables need a rebuild before they are read

    internal void LoadCatalog(SqliteConnection c)
    {
        SysStale = true;
        Tables.Clear();
        Procs.Clear();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT type, def FROM [__ss_objects]";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (r.GetString(0) == "U") { var t = JsonSerializer.Deserialize<TableInfo>(r.GetString(1), Json); Tables[t.Name] = t; }
            else { var p = JsonSerializer.Deserialize<ProcInfo>(r.GetString(1), Json); Procs[p.Name] = p; }
        }
    }

    internal int NextObjectId() => Tables.Values.Select(t => t.ObjectId).Concat(Procs.Values.Select(p => p.ObjectId)).DefaultIfEmpty(1000).Max() + 1;

    internal void SaveTable(SqliteConnection c, TableInfo t)
    {
        Tables[t.Name] = t;
        Run(c, "INSERT OR REPLACE INTO [__ss_objects] (name, type, object_id, def) VALUES ($0, 'U', $1, $2)", t.Name, t.ObjectId, JsonSerializer.Serialize(t, Json));
    }

    internal void SaveProc(SqliteConnection c, ProcInfo p)
    {
        Procs[p.Name] = p;
        Run(c, "INSERT OR REPLACE INTO [__ss_objects] (name, type, object_id, def) VALUES ($0, 'P', $1, $2)", p.Name, p.ObjectId, JsonSerializer.Serialize(p, Json));
    }

    internal void DropObject(SqliteConnection c, string name)
    {
        Tables.Remove(name);
        Procs.Remove(name);
        Run(c, "DELETE FROM [__ss_objects] WHERE name = $0", name);
    }

    /// <summary>Rebuilds the sys.* tables from the catalogue.</summary>
    internal void RefreshSys(SqliteConnection c)
    {
        foreach (var v in SysViews.Values) Run(c, $"DELETE FROM [{v.StoreName}]");
        // Every rebuild stamps all objects with the current time, unlike SQL Server, which keeps
        // each object's own create and modify dates.
        var now = DateTime.Now;
        // Only dbo and sys are listed, whereas SQL Server's sys.schemas also holds guest,
        // INFORMATION_SCHEMA and the db_ role schemas.
        Run(c, "INSERT INTO [__sys_schemas] VALUES ('dbo', 1, 1), ('sys', 4, 4)");
        void Obj(string name, int id, int parent, string type, string desc, params string[] views)
        {
            foreach (var v in views.Append("objects"))
                Run(c, $"INSERT INTO [__sys_{v}] (name, object_id, principal_id, schema_id, parent_object_id, type, type_desc, create_date, modify_date, is_ms_shipped) VALUES ($0, $1, NULL, 1, $2, $3, $4, $5, $5, 0)",
                    name, id, parent, type, desc, now);
        }
        foreach (var p in Procs.Values) Obj(p.Name, p.ObjectId, 0, "P", "SQL_STORED_PROCEDURE");
        foreach (var t in Tables.Values)
        {
            Obj(t.Name, t.ObjectId, 0, "U", "USER_TABLE", "tables");
            for (int i = 0; i < t.Columns.Count; i++)
            {
                var col = t.Columns[i];
                // Precision is 0 for every non-decimal column here, whereas SQL Server also
                // reports it for other types, such as 10 for int.
                Run(c, "INSERT INTO [__sys_columns] VALUES ($0, $1, $2, $3, $3, $4, $5, $6, $7, $8, 0)", t.ObjectId, col.Name, i + 1,
                    col.Type.SystemTypeId, col.Type.ByteLength, col.Type.IsDecimal ? col.Type.DecimalShape.P : 0, col.Type.DecimalShape.S * (col.Type.IsDecimal ? 1 : 0), col.Nullable, col.Identity);
            }
            int ColumnId(TableInfo table, string name) => table.Columns.FindIndex(x => TableInfo.Eq(x.Name, name)) + 1;
            int seq = 1;
            // An IDENTITY column with no declared key is reported as a primary key named PK__ plus
            // the table name. In SQL Server such a column has no key constraint.
            var pkey = t.PrimaryKey ?? (t.IdentityColumn != null ? new KeyInfo { Name = "PK__" + t.Name } : null);
            if (pkey != null) Obj(pkey.Name, t.ObjectId * 100 + seq++, t.ObjectId, "PK", "PRIMARY_KEY_CONSTRAINT");
            foreach (var u in t.Uniques) Obj(u.Name, t.ObjectId * 100 + seq++, t.ObjectId, "UQ", "UNIQUE_CONSTRAINT");
            foreach (var f in t.ForeignKeys)
            {
                int fkId = t.ObjectId * 100 + seq++;
                Tables.TryGetValue(f.RefTable, out var rt);
                int rid = rt?.ObjectId ?? 0;
                Obj(f.Name, fkId, t.ObjectId, "F", "FOREIGN_KEY_CONSTRAINT");
                int Action(string a) => a switch { "CASCADE" => 1, "SET NULL" => 2, "SET DEFAULT" => 3, _ => 0 };
                Run(c, "INSERT INTO [__sys_foreign_keys] VALUES ($0, $1, NULL, 1, $2, 'F', 'FOREIGN_KEY_CONSTRAINT', $3, $3, 0, $4, 1, 0, 0, $5, $6)",
                    f.Name, fkId, t.ObjectId, now, rid, Action(f.OnDelete), Action(f.OnUpdate));
                for (int i = 0; i < f.Columns.Count; i++)
                    Run(c, "INSERT INTO [__sys_foreign_key_columns] VALUES ($0, $1, $2, $3, $4, $5)", fkId, i + 1, t.ObjectId, ColumnId(t, f.Columns[i]),
                        rid, rt == null ? 0 : ColumnId(rt, f.RefColumns[i]));
            }
        }
    }
}
