// Stand-in for SQL Server (not the real product): the contract between the TDS front end
// (Tds*.cs) and the T-SQL engine that runs batches on SQLite (Engine.cs).
namespace SqlServerStandIn;

/// <summary>A parameter of an RPC sp_executesql call. Name keeps its leading '@'; Value is DBNull.Value for NULL.</summary>
public sealed class SqlParam
{
    public string Name;
    public string TypeName;   // bigint, int, smallint, tinyint, bit, decimal, float, datetime, nvarchar, varbinary, ...
    public object Value;
}

/// <summary>A result column typed as SQL Server would type it.</summary>
public sealed class SqlColumn
{
    public string Name;
    public string TypeName;   // bigint, int, smallint, tinyint, bit, decimal, float, datetime, nvarchar, varbinary
    public int MaxLength = -1; // characters for nvarchar, bytes for varbinary; -1 = MAX
    public byte Precision = 18;
    public byte Scale;
}

public abstract class BatchItem { }

/// <summary>A result set; row values are long, int, short, byte, bool, decimal, double, DateTime, string, byte[] or DBNull.Value.</summary>
public sealed class ResultSetItem : BatchItem
{
    public List<SqlColumn> Columns = new();
    public List<object[]> Rows = new();
}

/// <summary>The rows a DML statement touched (sent as DONE with its count).</summary>
public sealed class RowCountItem : BatchItem
{
    public long Count;
}

/// <summary>An error the client sees as SqlException (ERROR token).</summary>
public sealed class ErrorItem : BatchItem
{
    public int Number = 50000;
    public byte Severity = 16;
    public byte State = 1;
    public string Message;
}

/// <summary>Runs one batch; each connection gets its own session (temp tables, open transaction).</summary>
public interface IBatchSession : IDisposable
{
    List<BatchItem> Execute(string sql, IList<SqlParam> parameters);
}
