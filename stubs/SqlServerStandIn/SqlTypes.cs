// Stand-in for SQL Server for local runs and tests, not the real product: SQL Server data types,
// value conversions between .NET, SQLite and SQL Server types, and the errors the engine raises.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>A SQL Server data type as declared or as inferred for an expression.</summary>
public sealed class SqlType
{
    public string Name;            // lower-case SQL Server name; "null" for an untyped NULL
    public int Length = -1;        // characters for strings, bytes for binary; -1 = MAX
    public byte Precision, Scale;  // decimal only

    public SqlType() { }
    public SqlType(string name, int length = -1, int precision = 0, int scale = 0)
    {
        Name = name; Length = length; Precision = (byte)precision; Scale = (byte)scale;
    }

    public static readonly SqlType Null = new("null"), Int = new("int"), BigInt = new("bigint"),
        SmallInt = new("smallint"), TinyInt = new("tinyint"), Bit = new("bit"), Float = new("float"),
        DateTime = new("datetime"), Guid = new("uniqueidentifier");
    public static SqlType NVarChar(int n) => new("nvarchar", n);
    public static SqlType Decimal(int p, int s) => new("decimal", -1, Math.Min(p, 38), Math.Min(s, 38));

    public bool IsNull => Name == "null";
    public bool IsString => Name is "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text";
    public bool IsUnicode => Name is "nvarchar" or "nchar" or "ntext";
    public bool IsInteger => Name is "bigint" or "int" or "smallint" or "tinyint";
    public bool IsDecimal => Name is "decimal" or "numeric" or "money" or "smallmoney";
    public bool IsFloat => Name is "float" or "real";
    public bool IsNumeric => IsInteger || IsDecimal || IsFloat || Name == "bit";
    public bool IsDateTime => Name is "datetime" or "datetime2" or "smalldatetime" or "date";
    public bool IsBinary => Name is "varbinary" or "binary" or "image";

    /// <summary>SQL Server data type precedence: the higher one wins in mixed expressions.</summary>
    public int Precedence => Name switch
    {
        "datetime2" => 30, "datetime" => 29, "smalldatetime" => 28, "date" => 27, "float" => 25, "real" => 24,
        "decimal" or "numeric" => 23, "money" => 22, "smallmoney" => 21, "bigint" => 20, "int" => 19,
        "smallint" => 18, "tinyint" => 17, "bit" => 16, "ntext" => 15, "text" => 14, "image" => 13,
        "uniqueidentifier" => 11, "nvarchar" => 10, "nchar" => 9, "varchar" => 8, "char" => 7,
        "varbinary" => 6, "binary" => 5, _ => 0
    };

    /// <summary>Digits before and after the point when the value takes part in decimal arithmetic.</summary>
    public (int P, int S) DecimalShape => Name switch
    {
        "bit" => (1, 0), "tinyint" => (3, 0), "smallint" => (5, 0), "int" => (10, 0), "bigint" => (19, 0),
        "money" => (19, 4), "smallmoney" => (10, 4), _ when IsDecimal => (Precision == 0 ? 18 : Precision, Scale),
        _ => (38, 10)
    };

    /// <summary>Storage class used for the SQLite column.</summary>
    public string Affinity => IsInteger || Name == "bit" ? "INTEGER" : IsDecimal || IsFloat ? "REAL" : IsBinary ? "BLOB" : "TEXT";

    /// <summary>Bytes as COL_LENGTH and sys.columns.max_length report them.</summary>
    public int ByteLength => Name switch
    {
        "nvarchar" or "nchar" => Length < 0 ? -1 : Length * 2,
        "varchar" or "char" or "varbinary" or "binary" => Length,
        "bigint" or "float" or "datetime" or "money" or "datetime2" => 8,
        "int" or "real" or "smalldatetime" or "smallmoney" => 4,
        "smallint" => 2, "tinyint" or "bit" => 1, "date" => 3, "uniqueidentifier" => 16,
        "ntext" or "text" or "image" => 16,
        _ when IsDecimal => Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17,
        _ => -1
    };

    public int SystemTypeId => Name switch
    {
        "bigint" => 127, "int" => 56, "smallint" => 52, "tinyint" => 48, "bit" => 104, "decimal" => 106,
        "numeric" => 108, "float" => 62, "real" => 59, "money" => 60, "smallmoney" => 122, "datetime" => 61,
        "smalldatetime" => 58, "date" => 40, "datetime2" => 42, "nvarchar" => 231, "varchar" => 167,
        "nchar" => 239, "char" => 175, "varbinary" => 165, "binary" => 173, "uniqueidentifier" => 36,
        "ntext" => 99, "text" => 35, "image" => 34, _ => 0
    };

    /// <summary>The result column as the TDS front end expects it (the contract's smaller set of names).</summary>
    public SqlColumn ToColumn(string name)
    {
        var c = new SqlColumn { Name = name ?? "" };
        switch (Name)
        {
            case "bigint": case "int": case "smallint": case "tinyint": case "bit": case "float": case "varbinary":
                c.TypeName = Name; c.MaxLength = Length; break;
            case "null": c.TypeName = "int"; break;
            // The client is told real is float, every date and time type is datetime, and
            // uniqueidentifier is nvarchar(36); SQL Server reports each under its own type name.
            case "real": c.TypeName = "float"; break;
            case "binary": case "image": c.TypeName = "varbinary"; c.MaxLength = Length; break;
            case "datetime": case "datetime2": case "smalldatetime": case "date": c.TypeName = "datetime"; break;
            case "decimal": case "numeric": case "money": case "smallmoney":
                var (p, s) = DecimalShape;
                c.TypeName = "decimal"; c.Precision = (byte)p; c.Scale = (byte)s; break;
            case "uniqueidentifier": c.TypeName = "nvarchar"; c.MaxLength = 36; break;
            default: c.TypeName = "nvarchar"; c.MaxLength = Length > 4000 ? -1 : Length; break;
        }
        return c;
    }

    public override string ToString() => Name + (IsString || IsBinary ? "(" + (Length < 0 ? "max" : Length.ToString()) + ")"
        : IsDecimal && Name is "decimal" or "numeric" ? $"({Precision},{Scale})" : "");

    /// <summary>Parses "nvarchar(50)", "decimal(5,2)", "int", "sysname" and the like.</summary>
    public static SqlType Parse(string text)
    {
        text = (text ?? "nvarchar").Trim().ToLowerInvariant();
        string name = text, args = null;
        int open = text.IndexOf('(');
        if (open > 0) { name = text[..open].Trim(); args = text[(open + 1)..].TrimEnd(')', ' '); }
        var parts = args?.Split(',').Select(a => a.Trim()).ToArray() ?? Array.Empty<string>();
        int Arg(int i, int dflt) => i < parts.Length ? (parts[i] == "max" ? -1 : int.Parse(parts[i], CultureInfo.InvariantCulture)) : dflt;
        return Make(name, parts.Length > 0 ? Arg(0, 0) : (int?)null, parts.Length > 1 ? Arg(1, 0) : (int?)null, -1);
    }

    /// <summary>The type of a ScriptDom type reference; lengthDefault is 1 in declarations and 30 in CAST.</summary>
    public static SqlType From(DataTypeReference dt, int lengthDefault = 1)
    {
        if (dt is SqlDataTypeReference s)
        {
            int? Arg(int i) => i < s.Parameters.Count ? (s.Parameters[i] is MaxLiteral ? -1 : int.Parse(s.Parameters[i].Value, CultureInfo.InvariantCulture)) : null;
            return Make(s.SqlDataTypeOption.ToString().ToLowerInvariant(), Arg(0), Arg(1), lengthDefault);
        }
        string name = dt.Name.BaseIdentifier.Value.ToLowerInvariant();
        return Make(name, null, null, lengthDefault);
    }

    private static SqlType Make(string name, int? a, int? b, int lengthDefault)
    {
        switch (name)
        {
            case "sysname": return NVarChar(128);
            case "nvarchar": case "varchar": case "nchar": case "char": case "varbinary": case "binary":
                return new SqlType(name, a ?? (lengthDefault < 0 ? -1 : lengthDefault));
            // xml is held as nvarchar, and time and datetimeoffset are held as datetime2, so the
            // offset and the time-only type are lost; SQL Server keeps each as its own type.
            case "ntext": case "text": case "image": case "xml": return new SqlType(name == "xml" ? "nvarchar" : name);
            case "decimal": case "numeric": return new SqlType(name, -1, a ?? 18, b ?? 0);
            case "float": return new SqlType(a is > 0 and <= 24 ? "real" : "float");
            case "datetimeoffset": case "time": return new SqlType("datetime2");
            case "rowversion": case "timestamp": return new SqlType("binary", 8);
            default: return new SqlType(name);
        }
    }

    /// <summary>The type a CASE, COALESCE or UNION gives its branches: highest precedence wins.</summary>
    public static SqlType Common(IEnumerable<SqlType> types)
    {
        var list = types.Where(t => !t.IsNull).ToList();
        if (list.Count == 0) return Null;
        var best = list.OrderByDescending(t => t.Precedence).First();
        if (best.IsString)
        {
            int len = list.Where(t => t.IsString).Any(t => t.Length < 0) ? -1 : list.Where(t => t.IsString).Max(t => t.Length);
            return new SqlType(list.Any(t => t.IsUnicode) ? "nvarchar" : "varchar", len);
        }
        if (best.IsDecimal)
        {
            var shapes = list.Where(t => t.IsNumeric && !t.IsFloat).Select(t => t.DecimalShape).ToList();
            int s = shapes.Max(x => x.S), ip = shapes.Max(x => x.P - x.S);
            return Decimal(Math.Min(38, ip + s), s);
        }
        return best;
    }
}

/// <summary>An error the client sees; statement-level ones let the batch go on (outside TRY).</summary>
public sealed class SqlErrorException : Exception
{
    public readonly int Number;
    public readonly byte Severity, State;
    public bool StatementLevel;   // constraint violations, RAISERROR: the next statement still runs
    public bool Raiserror;        // RAISERROR: XACT_ABORT does not roll back for it

    public SqlErrorException(int number, string message, byte severity = 16, byte state = 1) : base(message)
    {
        Number = number; Severity = severity; State = state;
    }

    public ErrorItem ToItem() => new() { Number = Number, Message = Message, Severity = Severity, State = State };

    // Errors thrown inside SQLite functions come back as text; this marker carries the number through.
    private const string Marker = "[[ss:";
    public string Encode() => $"{Marker}{Number}]]{Message}";
    public static SqlErrorException Decode(string text)
    {
        int i = text.IndexOf(Marker, StringComparison.Ordinal);
        if (i < 0) return null;
        int j = text.IndexOf("]]", i, StringComparison.Ordinal);
        string msg = text[(j + 2)..];
        if (msg.EndsWith("'.")) msg = msg[..^2];
        return new SqlErrorException(int.Parse(text[(i + Marker.Length)..j], CultureInfo.InvariantCulture), msg);
    }
}

/// <summary>Value conversions. SQLite holds long, double, string or byte[]; datetimes are local-time text.</summary>
public static class Values
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "yyyy/M/d", "yyyy/M/d H:mm:ss"
    };

    /// <summary>Stored datetime text: sorts and compares like the datetime itself.</summary>
    public static string Dt(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);

    public static object ToSqlite(object v) => v switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        DateTime d => Dt(d),
        decimal m => m == decimal.Truncate(m) && m >= long.MinValue && m <= long.MaxValue ? (long)m : (double)m,
        float f => (double)f,
        double or long or string or byte[] => v,
        Guid g => g.ToString().ToUpperInvariant(),
        TimeSpan t => t.ToString(),
        _ when v is IConvertible && v.GetType().IsPrimitive => Convert.ToInt64(v, Inv),
        _ => v.ToString()
    };

    /// <summary>
    /// Strings are tried against fixed invariant formats and then invariant parsing. SET DATEFORMAT
    /// and SET LANGUAGE, which SQL Server applies to ambiguous strings, play no part here.
    /// </summary>
    public static DateTime ParseDate(object v)
    {
        switch (v)
        {
            case DateTime d: return d;
            case long or int or double or decimal: return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, Inv));
            case string s:
                s = s.Trim();
                if (System.DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out var r)) return r;
                if (System.DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out r)) return r;
                throw new SqlErrorException(241, "Conversion failed when converting date and/or time from character string.");
        }
        throw new SqlErrorException(529, $"Explicit conversion from data type {v.GetType().Name} to datetime is not allowed.");
    }

    private static SqlErrorException ConvError(object v, string type) =>
        new(245, $"Conversion failed when converting the nvarchar value '{v}' to data type {type}.");

    public static long ToLong(object v, string type = "bigint") => v switch
    {
        long l => l,
        int or short or byte or sbyte or uint or ushort => Convert.ToInt64(v, Inv),
        bool b => b ? 1 : 0,
        double d => (long)Math.Truncate(d),
        float f => (long)Math.Truncate(f),
        decimal m => (long)decimal.Truncate(m),
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l : throw ConvError(s, type),
        _ => throw ConvError(v, type)
    };

    public static bool ToBool(object v) => v switch
    {
        bool b => b,
        string s => s.Trim().ToLowerInvariant() switch
        {
            "true" => true, "false" => false,
            var t when double.TryParse(t, NumberStyles.Float, Inv, out var d) => d != 0,
            _ => throw ConvError(s, "bit")
        },
        _ => Convert.ToDouble(v, Inv) != 0
    };

    public static decimal ToDecimal(object v) => v switch
    {
        decimal m => m,
        double d => (decimal)d,
        bool b => b ? 1 : 0,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m) ? m : throw ConvError(s, "numeric"),
        _ => Convert.ToDecimal(v, Inv)
    };

    /// <summary>
    /// A double becomes round-trip text of up to 17 digits, and a datetime becomes the stored ISO
    /// form; SQL Server's default conversion gives float at most six digits and datetime in a
    /// month-name style.
    /// </summary>
    public static string ToText(object v) => v switch
    {
        string s => s,
        DateTime d => Dt(d),
        bool b => b ? "1" : "0",
        double d => d.ToString("R", Inv),
        byte[] bytes => Encoding.Unicode.GetString(bytes),
        _ => Convert.ToString(v, Inv)
    };

    /// <summary>Converts a value to the .NET form of a SQL Server type (what a reader or a variable holds).</summary>
    public static object Coerce(object v, SqlType t)
    {
        if (v == null || v is DBNull || t.IsNull) return DBNull.Value;
        try
        {
            switch (t.Name)
            {
                case "bigint": return ToLong(v);
                case "int": return checked((int)ToLong(v, "int"));
                case "smallint": return checked((short)ToLong(v, "smallint"));
                case "tinyint": return checked((byte)ToLong(v, "tinyint"));
                case "bit": return ToBool(v);
                // A string that is not a number makes double.Parse throw FormatException, which
                // the catch below does not turn into a SqlErrorException; SQL Server raises a
                // conversion error instead.
                case "float": case "real": return v is string s0 ? double.Parse(s0, Inv) : Convert.ToDouble(v, Inv);
                case "date": return ParseDate(v).Date;
                // A datetime keeps the full DateTime precision here, while SQL Server rounds
                // datetime to .000, .003 or .007 seconds and smalldatetime to the minute.
                case "datetime": case "datetime2": case "smalldatetime": return ParseDate(v);
                case "varbinary": case "binary": case "image": return v is byte[] ? v : Encoding.Unicode.GetBytes(ToText(v));
            }
            if (t.IsDecimal)
            {
                // Rounded to the scale and carrying it (10 becomes 10.00 for decimal(8,2)), as SqlClient returns it.
                int scale = Math.Min(t.DecimalShape.S, (byte)28);
                // Only the scale is applied, so 12345.67 for decimal(5,2) comes back unchanged
                // where SQL Server raises 8115. The scale stops at 28, the most System.Decimal
                // carries, where SQL Server allows 38.
                return Math.Round(ToDecimal(v), scale, MidpointRounding.AwayFromZero) + new decimal(0, 0, 0, false, (byte)scale);
            }
            string s = ToText(v);
            return t.Length > 0 && s.Length > t.Length ? s[..t.Length] : s;
        }
        catch (OverflowException)
        {
            throw new SqlErrorException(8115, $"Arithmetic overflow error converting expression to data type {t.Name}.");
        }
    }

    /// <summary>
    /// dayofyear, dy and y map to day, so DATEPART(dayofyear, ...) gives 10 for February 10 where
    /// SQL Server gives 41. microsecond, nanosecond, iso_week and tzoffset are absent and raise
    /// 155.
    /// </summary>
    private static readonly Dictionary<string, string> DateParts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["year"] = "year", ["yy"] = "year", ["yyyy"] = "year", ["quarter"] = "quarter", ["qq"] = "quarter", ["q"] = "quarter",
        ["month"] = "month", ["mm"] = "month", ["m"] = "month", ["dayofyear"] = "day", ["dy"] = "day", ["y"] = "day",
        ["day"] = "day", ["dd"] = "day", ["d"] = "day", ["week"] = "week", ["wk"] = "week", ["ww"] = "week",
        ["weekday"] = "weekday", ["dw"] = "weekday", ["hour"] = "hour", ["hh"] = "hour", ["minute"] = "minute",
        ["mi"] = "minute", ["n"] = "minute", ["second"] = "second", ["ss"] = "second", ["s"] = "second",
        ["millisecond"] = "millisecond", ["ms"] = "millisecond"
    };

    public static string DatePart(string part) => DateParts.TryGetValue(part, out var p) ? p
        : throw new SqlErrorException(155, $"'{part}' is not a recognized datepart option.");

    public static DateTime DateAdd(string part, long n, DateTime d) => DatePart(part) switch
    {
        "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n),
        "day" or "weekday" => d.AddDays(n), "week" => d.AddDays(7 * n), "hour" => d.AddHours(n),
        "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), _ => d.AddMilliseconds(n)
    };

    /// <summary>DATEDIFF counts the boundaries crossed, as SQL Server does.</summary>
    public static long DateDiff(string part, DateTime a, DateTime b)
    {
        // The result is a long, whereas SQL Server's DATEDIFF returns int and raises an error past
        // that range, for example for milliseconds across more than about 24 days.
        long Ticks(DateTime x, long unit) => (long)Math.Floor(x.Ticks / (double)unit);
        return DatePart(part) switch
        {
            "year" => b.Year - a.Year,
            "quarter" => (b.Year * 4 + (b.Month - 1) / 3) - (a.Year * 4 + (a.Month - 1) / 3),
            "month" => (b.Year * 12 + b.Month) - (a.Year * 12 + a.Month),
            "day" or "weekday" => (b.Date - a.Date).Days,
            "week" => (long)Math.Floor((b.Date - new DateTime(1899, 12, 31)).Days / 7.0) - (long)Math.Floor((a.Date - new DateTime(1899, 12, 31)).Days / 7.0),
            "hour" => Ticks(b, TimeSpan.TicksPerHour) - Ticks(a, TimeSpan.TicksPerHour),
            "minute" => Ticks(b, TimeSpan.TicksPerMinute) - Ticks(a, TimeSpan.TicksPerMinute),
            "second" => Ticks(b, TimeSpan.TicksPerSecond) - Ticks(a, TimeSpan.TicksPerSecond),
            _ => Ticks(b, TimeSpan.TicksPerMillisecond) - Ticks(a, TimeSpan.TicksPerMillisecond)
        };
    }

    /// <summary>
    /// weekday counts Sunday as 1 and week starts weeks on Sunday, as SQL Server does under
    /// DATEFIRST 7; SET DATEFIRST has no effect here.
    /// </summary>
    public static long DatePartOf(string part, DateTime d) => DatePart(part) switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "day" => d.Day,
        "weekday" => (int)d.DayOfWeek + 1, "week" => DateDiff("week", new DateTime(d.Year, 1, 1), d) + 1,
        "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, _ => d.Millisecond
    };
}
