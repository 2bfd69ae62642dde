// Stand-in for SQL Server for local runs and tests, not the real product: decodes the client
// messages it understands (LOGIN7, SQL batch, RPC sp_executesql with typed parameters).
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Reads little-endian TDS fields from one message payload.</summary>
public sealed class TdsReader
{
    private readonly byte[] _buf;
    public int Pos;

    public TdsReader(byte[] buf, int pos) { _buf = buf; Pos = pos; }

    public bool AtEnd => Pos >= _buf.Length;
    public byte Peek() => _buf[Pos];
    public byte Byte() => _buf[Pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_buf.AsSpan(Pos)); Pos += 2; return v; }
    public short Short() => (short)UShort();
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(_buf.AsSpan(Pos)); Pos += 4; return v; }
    public uint UInt() => (uint)Int();
    public long Long() { var v = BinaryPrimitives.ReadInt64LittleEndian(_buf.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = _buf.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Unicode(int chars) { var s = Encoding.Unicode.GetString(_buf, Pos, chars * 2); Pos += chars * 2; return s; }
    public string BVarChar() => Unicode(Byte());

    /// <summary>Little-endian unsigned integer of 1 to 8 bytes (TIME, DATE parts).</summary>
    public ulong UIntN(int n)
    {
        ulong v = 0;
        for (int i = 0; i < n; i++) v |= (ulong)_buf[Pos + i] << (8 * i);
        Pos += n;
        return v;
    }
}

/// <summary>One RPC of an RPC message: procedure id (10 = sp_executesql) or name, and its parameters in order.</summary>
public sealed class TdsRpcCall
{
    public int ProcId;
    public string ProcName;
    public List<SqlParam> Params = new();

    public bool IsExecuteSql =>
        ProcId == 10 || (ProcName != null && ProcName.Split('.').Last().Trim('[', ']').Equals("sp_executesql", StringComparison.OrdinalIgnoreCase));
}

public static class TdsRequest
{
    /// <summary>Start of the data after ALL_HEADERS (SQL batch and RPC messages, TDS 7.2+).</summary>
    public static int SkipAllHeaders(byte[] p)
    {
        if (p.Length >= 4)
        {
            int total = BinaryPrimitives.ReadInt32LittleEndian(p);
            if (total >= 4 && total <= p.Length) return total;
        }
        return 0;
    }

    public static string SqlBatchText(byte[] p)
    {
        int start = SkipAllHeaders(p);
        return Encoding.Unicode.GetString(p, start, (p.Length - start) & ~1);
    }

    /// <summary>The requested packet size and database of a LOGIN7 message (user and password are ignored).</summary>
    public static (int PacketSize, string Database) Login7(byte[] p)
    {
        var r = new TdsReader(p, 8);
        int packetSize = r.Int();
        r.Pos = 68;
        int ib = r.UShort(), cch = r.UShort();
        string db = cch > 0 && ib + cch * 2 <= p.Length ? Encoding.Unicode.GetString(p, ib, cch * 2) : "";
        return (packetSize, db);
    }

    public static List<TdsRpcCall> Rpc(byte[] p)
    {
        var r = new TdsReader(p, SkipAllHeaders(p));
        var calls = new List<TdsRpcCall>();
        while (!r.AtEnd)
        {
            var call = new TdsRpcCall();
            ushort nameLength = r.UShort();
            if (nameLength == 0xFFFF) call.ProcId = r.UShort();
            else call.ProcName = r.Unicode(nameLength);
            r.UShort(); // option flags (recompile, no metadata): nothing to do here
            while (!r.AtEnd)
            {
                if (r.Peek() == 0xFF) { r.Pos++; break; } // batch flag: another RPC follows
                string name = r.BVarChar();
                r.Byte(); // status flags (by-reference/output, default value): output values are not sent back
                var param = ReadTypedValue(r);
                param.Name = name;
                call.Params.Add(param);
            }
            calls.Add(call);
        }
        return calls;
    }

    /// <summary>Reads TYPE_INFO and the value that follows it; Value is DBNull.Value for a typed NULL.</summary>
    public static SqlParam ReadTypedValue(TdsReader r)
    {
        byte type = r.Byte();
        var prm = new SqlParam { Value = DBNull.Value };
        switch (type)
        {
            case 0x26: // INTN
            {
                byte max = r.Byte();
                prm.TypeName = max switch { 1 => "tinyint", 2 => "smallint", 4 => "int", _ => "bigint" };
                byte len = r.Byte();
                if (len != 0)
                    prm.Value = len switch { 1 => (object)r.Byte(), 2 => r.Short(), 4 => r.Int(), _ => r.Long() };
                break;
            }
            case 0x68: // BITN
                r.Byte();
                prm.TypeName = "bit";
                if (r.Byte() != 0) prm.Value = r.Byte() != 0;
                break;
            case 0x6D: // FLTN
            {
                byte max = r.Byte();
                prm.TypeName = max == 4 ? "real" : "float";
                byte len = r.Byte();
                if (len == 4) prm.Value = (double)BitConverter.Int32BitsToSingle(r.Int());
                else if (len == 8) prm.Value = BitConverter.Int64BitsToDouble(r.Long());
                break;
            }
            case 0x6F: // DATETIMN
            {
                byte max = r.Byte();
                prm.TypeName = max == 4 ? "smalldatetime" : "datetime";
                byte len = r.Byte();
                if (len == 4) { int days = r.UShort(); int minutes = r.UShort(); prm.Value = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
                else if (len == 8) { int days = r.Int(); int ticks = r.Int(); prm.Value = new SqlDateTime(days, ticks).Value; }
                break;
            }
            case 0x6E: // MONEYN
            {
                byte max = r.Byte();
                prm.TypeName = max == 4 ? "smallmoney" : "money";
                byte len = r.Byte();
                if (len == 4) prm.Value = r.Int() / 10000m;
                else if (len == 8) { long hi = r.Int(); long lo = r.UInt(); prm.Value = ((hi << 32) | lo) / 10000m; }
                break;
            }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                r.Byte();
                byte precision = r.Byte(), scale = r.Byte();
                prm.TypeName = "decimal";
                byte len = r.Byte();
                if (len != 0)
                {
                    bool positive = r.Byte() == 1;
                    var bits = new int[4];
                    for (int i = 0; i < (len - 1) / 4; i++) bits[i] = r.Int();
                    // SqlDecimal.Value throws OverflowException for values beyond System.Decimal's
                    // range, so such decimal(38) parameters fail to decode here, though SQL Server
                    // accepts them.
                    prm.Value = new SqlDecimal(precision, scale, positive, bits).Value;
                }
                break;
            }
            case 0x24: // GUIDN
                r.Byte();
                prm.TypeName = "uniqueidentifier";
                if (r.Byte() == 16) prm.Value = new Guid(r.Bytes(16));
                break;
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // BIGVARCHAR
            case 0xAF: // BIGCHAR
            {
                bool unicode = type == 0xE7 || type == 0xEF;
                prm.TypeName = type switch { 0xE7 => "nvarchar", 0xEF => "nchar", 0xA7 => "varchar", _ => "char" };
                ushort max = r.UShort();
                // The collation is skipped, and varchar and text data are read as Latin-1 whatever
                // code page the collation names; SQL Server decodes by that code page.
                r.Bytes(5); // collation
                byte[] data = max == 0xFFFF ? ReadPlp(r) : ReadUShortLengthBytes(r);
                if (data != null) prm.Value = unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                break;
            }
            case 0xA5: // BIGVARBINARY
            case 0xAD: // BIGBINARY
            {
                prm.TypeName = type == 0xA5 ? "varbinary" : "binary";
                ushort max = r.UShort();
                byte[] data = max == 0xFFFF ? ReadPlp(r) : ReadUShortLengthBytes(r);
                if (data != null) prm.Value = data;
                break;
            }
            case 0x63: // NTEXT (long statements and declarations come this way)
            case 0x23: // TEXT
            case 0x22: // IMAGE
            {
                prm.TypeName = type switch { 0x63 => "ntext", 0x23 => "text", _ => "image" };
                r.Int();
                if (type != 0x22) r.Bytes(5); // collation
                int len = r.Int();
                if (len >= 0)
                {
                    byte[] data = r.Bytes(len);
                    prm.Value = type switch { 0x63 => Encoding.Unicode.GetString(data), 0x23 => Encoding.Latin1.GetString(data), _ => (object)data };
                }
                break;
            }
            case 0x28: // DATE
                prm.TypeName = "date";
                if (r.Byte() == 3) prm.Value = DateTime.MinValue.AddDays(r.UIntN(3));
                break;
            case 0x29: // TIME
            case 0x2A: // DATETIME2
            case 0x2B: // DATETIMEOFFSET
            {
                byte scale = r.Byte();
                prm.TypeName = type switch { 0x29 => "time", 0x2A => "datetime2", _ => "datetimeoffset" };
                byte len = r.Byte();
                if (len == 0) break;
                int timeLength = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                long ticks = (long)r.UIntN(timeLength);
                for (int i = scale; i < 7; i++) ticks *= 10;
                var time = TimeSpan.FromTicks(ticks);
                if (type == 0x29) { prm.Value = time; break; }
                DateTime dateTime = DateTime.MinValue.AddDays(r.UIntN(3)).Add(time);
                if (type == 0x2A) { prm.Value = dateTime; break; }
                var offset = TimeSpan.FromMinutes(r.Short());
                prm.Value = new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified) + offset, offset);
                break;
            }
            // xml, sql_variant, table-valued and other parameter types that SQL Server accepts end
            // up here.
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2} is not supported by the stand-in");
        }
        return prm;
    }

    private static byte[] ReadUShortLengthBytes(TdsReader r)
    {
        ushort len = r.UShort();
        return len == 0xFFFF ? null : r.Bytes(len);
    }

    /// <summary>PLP value: total length (all ones = NULL), then chunks, each with its length, until a zero length.</summary>
    private static byte[] ReadPlp(TdsReader r)
    {
        if ((ulong)r.Long() == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (uint chunk = r.UInt(); chunk != 0; chunk = r.UInt())
            data.Write(r.Bytes((int)chunk));
        return data.ToArray();
    }
}
