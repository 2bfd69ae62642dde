// Stand-in for SQL Server for local runs and tests, not the real product: writes the response
// tokens (LOGINACK, ENVCHANGE, COLMETADATA, ROW, DONE*, ERROR, RETURNSTATUS) of one reply message.
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsResponse
{
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    // SqlClient leaves a DONE count out of RecordsAffected only when CurCmd is SELECT (0xC1).
    private const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdExecute = 0xE0;
    /// <summary>
    /// Every ERROR token names this fixed server, whereas SQL Server sends its own instance name.
    /// </summary>
    private const string ServerName = "SqlServerStandIn";

    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, ignore case/kana/width, sort id 52 (code page 1252).
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    // Reported server version 15.0.2000 (SQL Server 2019); TDS 7.4.
    private static readonly byte[] Version = { 15, 0, 0x07, 0xD0 };

    private readonly MemoryStream _ms = new();
    private readonly BinaryWriter _w;

    public TdsResponse() { _w = new BinaryWriter(_ms); }

    public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }

    /// <summary>PRELOGIN reply: VERSION, ENCRYPTION = NOT_SUP (2), INSTOPT = 0 (instance ok), MARS = 0.</summary>
    public static byte[] PreLogin()
    {
        // The reply is the same for every client and ignores the client's PRELOGIN options.
        // ENCRYPTION = NOT_SUP means no TLS handshake follows, whereas SQL Server answers with its
        // own encryption setting.
        var options = new (byte Token, byte[] Data)[]
        {
            (0, new byte[] { Version[0], Version[1], Version[2], Version[3], 0, 0 }),
            (1, new byte[] { 2 }),
            (2, new byte[] { 0 }),
            (4, new byte[] { 0 }),
        };
        var table = new List<byte>();
        var data = new List<byte>();
        int offset = options.Length * 5 + 1;
        foreach (var (token, bytes) in options)
        {
            int at = offset + data.Count;
            table.AddRange(new[] { token, (byte)(at >> 8), (byte)at, (byte)(bytes.Length >> 8), (byte)bytes.Length });
            data.AddRange(bytes);
        }
        table.Add(0xFF);
        table.AddRange(data);
        return table.ToArray();
    }

    /// <summary>The reply to LOGIN7: database, collation, language, LOGINACK, packet size, DONE.</summary>
    public void Login(string database, int packetSize, int oldPacketSize)
    {
        EnvChange(1, database, "master");
        _w.Write((byte)0xE3); _w.Write((ushort)(3 + Collation.Length)); _w.Write((byte)7);
        _w.Write((byte)Collation.Length); _w.Write(Collation); _w.Write((byte)0);
        EnvChange(2, "us_english", "");
        const string prog = "Microsoft SQL Server (stand-in)";
        // LOGINACK always claims TDS 7.4 and the fixed version, whatever the client requested,
        // whereas SQL Server answers with the TDS version it negotiates.
        _w.Write((byte)0xAD); _w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        _w.Write((byte)1); _w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(prog); _w.Write(Version);
        EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), oldPacketSize.ToString(CultureInfo.InvariantCulture));
        DoneToken(Done, 0, 0, 0);
    }

    public void DoneToken(byte token, ushort status, ushort curCmd, long count)
    {
        _w.Write(token); _w.Write(status); _w.Write(curCmd); _w.Write(count);
    }

    /// <summary>Results of a SQL batch: one DONE per item, MORE on all but the last.</summary>
    public void BatchResult(List<BatchItem> items)
    {
        if (items.Count == 0) DoneToken(Done, 0, 0, 0);
        for (int i = 0; i < items.Count; i++)
            Item(items[i], Done, i < items.Count - 1 ? DoneMore : (ushort)0);
    }

    /// <summary>Results of one RPC: DONEINPROC per item, RETURNSTATUS 0, DONEPROC (MORE when another RPC follows).</summary>
    public void RpcResult(List<BatchItem> items, bool moreRpcs)
    {
        foreach (var item in items) Item(item, DoneInProc, DoneMore);
        // RETURNSTATUS is always 0, whereas SQL Server sends the value the procedure returned.
        _w.Write((byte)0x79); _w.Write(0);
        DoneToken(DoneProc, moreRpcs ? DoneMore : (ushort)0, CmdExecute, 0);
    }

    private void Item(BatchItem item, byte doneToken, ushort more)
    {
        switch (item)
        {
            case ResultSetItem rs:
                ResultSet(rs);
                DoneToken(doneToken, (ushort)(more | DoneCount), CmdSelect, rs.Rows.Count);
                break;
            case RowCountItem rc:
                // Every row count carries CurCmd INSERT, whatever statement produced it, whereas
                // SQL Server sends the command code of each statement.
                DoneToken(doneToken, (ushort)(more | DoneCount), CmdInsert, rc.Count);
                break;
            case ErrorItem e:
                Error(e);
                DoneToken(doneToken, (ushort)(more | DoneError), 0, 0);
                break;
            default:
                throw new NotSupportedException("unknown batch item " + item?.GetType().Name);
        }
    }

    /// <summary>ERROR token; the client turns it into a SqlException (severity 11 and up) with this message.</summary>
    public void Error(ErrorItem e)
    {
        string msg = e.Message ?? "";
        if (msg.Length > 4000) msg = msg.Substring(0, 4000);
        _w.Write((byte)0xAA);
        _w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4));
        _w.Write(e.Number); _w.Write(e.State); _w.Write(e.Severity);
        _w.Write((ushort)msg.Length); _w.Write(Encoding.Unicode.GetBytes(msg));
        BVarChar(ServerName); BVarChar(""); // server, procedure
        // The line number is always 1 and the procedure name is empty, whereas SQL Server reports
        // the line and procedure that raised the error.
        _w.Write(1); // line number
    }

    private void EnvChange(byte type, string newValue, string oldValue)
    {
        _w.Write((byte)0xE3); _w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        _w.Write(type); BVarChar(newValue); BVarChar(oldValue);
    }

    private void BVarChar(string s)
    {
        if (s.Length > 255) s = s.Substring(0, 255);
        _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s));
    }

    // ---- result sets ----

    private enum Kind { Int, Bit, Decimal, Float, DateTime, DateTime2, Date, String, Binary, Guid }

    private sealed class Col
    {
        public string Name;
        public Kind Kind;
        public byte Length;      // INTN/FLTN byte length
        public int MaxBytes;     // NVARCHAR/VARBINARY; -1 = MAX (PLP)
        public byte Precision, Scale;
    }

    private void ResultSet(ResultSetItem rs)
    {
        if (rs.Columns.Count == 0) return;
        var cols = rs.Columns.Select((c, i) => Plan(c, rs.Rows, i)).ToList();

        _w.Write((byte)0x81); _w.Write((ushort)cols.Count);
        foreach (var c in cols)
        {
            _w.Write(0u);              // user type
            // Every column is declared nullable and updatable, whereas SQL Server sends each
            // column's real nullability and flags.
            _w.Write((ushort)0x0009);  // nullable, read/write
            switch (c.Kind)
            {
                case Kind.Int: _w.Write((byte)0x26); _w.Write(c.Length); break;
                case Kind.Bit: _w.Write((byte)0x68); _w.Write((byte)1); break;
                case Kind.Decimal: _w.Write((byte)0x6A); _w.Write(DecimalLength(c.Precision)); _w.Write(c.Precision); _w.Write(c.Scale); break;
                case Kind.Float: _w.Write((byte)0x6D); _w.Write(c.Length); break;
                case Kind.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
                case Kind.DateTime2: _w.Write((byte)0x2A); _w.Write((byte)7); break;
                case Kind.Date: _w.Write((byte)0x28); break;
                case Kind.Guid: _w.Write((byte)0x24); _w.Write((byte)16); break;
                case Kind.String: _w.Write((byte)0xE7); _w.Write((ushort)(c.MaxBytes < 0 ? 0xFFFF : c.MaxBytes)); _w.Write(Collation); break;
                case Kind.Binary: _w.Write((byte)0xA5); _w.Write((ushort)(c.MaxBytes < 0 ? 0xFFFF : c.MaxBytes)); break;
            }
            BVarChar(c.Name ?? "");
        }

        foreach (var row in rs.Rows)
        {
            _w.Write((byte)0xD1);
            for (int i = 0; i < cols.Count; i++)
                Value(cols[i], i < row.Length ? row[i] : null);
        }
    }

    /// <summary>Maps an engine column to a wire type, widening it where a value would not fit.</summary>
    private static Col Plan(SqlColumn column, List<object[]> rows, int index)
    {
        var c = new Col { Name = column.Name };
        string type = (column.TypeName ?? "").Split('(')[0].Trim().ToLowerInvariant();
        IEnumerable<object> values = rows.Select(r => index < r.Length ? r[index] : null).Where(v => v != null && v != DBNull.Value);
        // Wire types depend on the row values as well as the declared type: a column widens to MAX
        // or to a higher decimal precision when a value doesn't fit. SQL Server takes the types
        // from the query alone. Smalldatetime goes out as datetime, money as decimal(19,4), char
        // and varchar as nvarchar, and datetime2 always at scale 7.
        switch (type)
        {
            case "bigint": c.Kind = Kind.Int; c.Length = 8; break;
            case "int": c.Kind = Kind.Int; c.Length = 4; break;
            case "smallint": c.Kind = Kind.Int; c.Length = 2; break;
            case "tinyint": c.Kind = Kind.Int; c.Length = 1; break;
            case "bit": c.Kind = Kind.Bit; break;
            case "float": c.Kind = Kind.Float; c.Length = 8; break;
            case "real": c.Kind = Kind.Float; c.Length = 4; break;
            case "datetime": case "smalldatetime": c.Kind = Kind.DateTime; break;
            case "datetime2": c.Kind = Kind.DateTime2; break;
            case "date": c.Kind = Kind.Date; break;
            case "uniqueidentifier": c.Kind = Kind.Guid; break;
            case "decimal": case "numeric": case "money": case "smallmoney":
            {
                c.Kind = Kind.Decimal;
                bool money = type.EndsWith("money");
                int precision = money ? 19 : column.Precision == 0 ? 18 : Math.Min((int)column.Precision, 38);
                int scale = money ? 4 : Math.Min((int)column.Scale, precision);
                foreach (var v in values)
                {
                    var d = new SqlDecimal(ToDecimal(v));
                    precision = Math.Max(precision, d.Precision - d.Scale + scale);
                }
                if (precision > 38) { scale = Math.Max(0, scale - (precision - 38)); precision = 38; }
                c.Precision = (byte)precision; c.Scale = (byte)scale;
                break;
            }
            case "varbinary": case "binary": case "image": case "timestamp": case "rowversion":
            {
                c.Kind = Kind.Binary;
                int needed = values.Select(v => ToBytes(v).Length).DefaultIfEmpty(0).Max();
                int max = column.MaxLength;
                c.MaxBytes = max < 1 || max > 8000 || needed > max ? -1 : max;
                break;
            }
            default: // nvarchar, nchar, varchar, char, ntext, text, sysname and anything unknown
            {
                c.Kind = Kind.String;
                int needed = values.Select(v => ToText(v).Length).DefaultIfEmpty(0).Max();
                int max = column.MaxLength;
                c.MaxBytes = max < 1 || max > 4000 || needed > max ? -1 : max * 2;
                break;
            }
        }
        return c;
    }

    private static byte DecimalLength(int precision) => (byte)(precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17);

    private void Value(Col c, object v)
    {
        bool isNull = v == null || v == DBNull.Value;
        switch (c.Kind)
        {
            case Kind.Int:
                if (isNull) { _w.Write((byte)0); break; }
                _w.Write(c.Length);
                long n = v is bool b ? (b ? 1 : 0) : Convert.ToInt64(v, CultureInfo.InvariantCulture);
                switch (c.Length)
                {
                    case 1: _w.Write(checked((byte)n)); break;
                    case 2: _w.Write(checked((short)n)); break;
                    case 4: _w.Write(checked((int)n)); break;
                    default: _w.Write(n); break;
                }
                break;
            case Kind.Bit:
                if (isNull) { _w.Write((byte)0); break; }
                _w.Write((byte)1); _w.Write(ToBool(v) ? (byte)1 : (byte)0);
                break;
            case Kind.Float:
                if (isNull) { _w.Write((byte)0); break; }
                _w.Write(c.Length);
                double dbl = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (c.Length == 4) _w.Write((float)dbl); else _w.Write(dbl);
                break;
            case Kind.DateTime:
                if (isNull) { _w.Write((byte)0); break; }
                var sdt = new SqlDateTime(ToDateTime(v));
                _w.Write((byte)8); _w.Write(sdt.DayTicks); _w.Write(sdt.TimeTicks);
                break;
            case Kind.DateTime2: // scale 7: 5-byte time in 100 ns units, then 3-byte days since 0001-01-01
            case Kind.Date:
            {
                if (isNull) { _w.Write((byte)0); break; }
                DateTime dt = ToDateTime(v);
                long time = dt.TimeOfDay.Ticks, days = dt.Date.Ticks / TimeSpan.TicksPerDay;
                if (c.Kind == Kind.DateTime2) { _w.Write((byte)8); WriteUIntN(time, 5); }
                else _w.Write((byte)3);
                WriteUIntN(days, 3);
                break;
            }
            case Kind.Guid:
                if (isNull) { _w.Write((byte)0); break; }
                _w.Write((byte)16);
                _w.Write((v is Guid g ? g : v is byte[] gb ? new Guid(gb) : Guid.Parse(ToText(v))).ToByteArray());
                break;
            case Kind.Decimal:
            {
                if (isNull) { _w.Write((byte)0); break; }
                var d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(ToDecimal(v)), c.Precision, c.Scale);
                byte len = DecimalLength(c.Precision);
                _w.Write(len); _w.Write(d.IsPositive ? (byte)1 : (byte)0);
                int[] data = d.Data;
                for (int i = 0; i < (len - 1) / 4; i++) _w.Write(data[i]);
                break;
            }
            case Kind.String:
                VarBytes(c, isNull ? null : Encoding.Unicode.GetBytes(ToText(v)));
                break;
            case Kind.Binary:
                VarBytes(c, isNull ? null : ToBytes(v));
                break;
        }
    }

    private void WriteUIntN(long v, int bytes)
    {
        for (int i = 0; i < bytes; i++) _w.Write((byte)(v >> (8 * i)));
    }

    /// <summary>USHORTLEN value (0xFFFF = NULL) or, for MAX columns, PLP: total length, one chunk, zero terminator.</summary>
    private void VarBytes(Col c, byte[] data)
    {
        if (c.MaxBytes >= 0)
        {
            _w.Write(data == null ? (ushort)0xFFFF : (ushort)data.Length);
            if (data != null) _w.Write(data);
            return;
        }
        if (data == null) { _w.Write(ulong.MaxValue); return; }
        _w.Write((ulong)data.Length);
        if (data.Length > 0) { _w.Write(data.Length); _w.Write(data); }
        _w.Write(0);
    }

    // ---- value conversions (the engine may hand over SQLite's long/double/string) ----

    private static decimal ToDecimal(object v) => v is bool b ? (b ? 1 : 0) : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

    private static bool ToBool(object v) => v switch
    {
        bool b => b,
        string s => s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0,
    };

    private static DateTime ToDateTime(object v) => v switch
    {
        DateTime dt => dt,
        DateTimeOffset dto => dto.DateTime,
        string s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDateTime(v, CultureInfo.InvariantCulture),
    };

    private static string ToText(object v) => v switch
    {
        string s => s,
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture),
    };

    private static byte[] ToBytes(object v) => v switch
    {
        byte[] bytes => bytes,
        string s => Encoding.UTF8.GetBytes(s),
        Guid g => g.ToByteArray(),
        _ => throw new InvalidCastException($"cannot send {v.GetType().Name} as varbinary"),
    };
}
