// Stand-in for SQL Server for local runs and tests, not the real product: one client connection,
// TDS packet framing and the request/response loop (one IBatchSession per connection).
using System.Net.Sockets;

namespace SqlServerStandIn;

public sealed class TdsConnection
{
    private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
    private const byte StatusEom = 0x01, StatusIgnore = 0x02, StatusResetConnection = 0x08, StatusResetSkipTran = 0x10;

    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly Engine _engine;
    private readonly int _spid;
    private static readonly bool Trace = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE"));
    private int _packetSize = 4096; // until LOGIN7 negotiates another
    private IBatchSession _session;

    public TdsConnection(TcpClient client, Engine engine, int spid)
    {
        _client = client;
        _client.NoDelay = true;
        _stream = client.GetStream();
        _engine = engine;
        _spid = spid;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] payload))
            {
                // A pooled connection taken again: the first request carries the reset flag.
                if ((status & (StatusResetConnection | StatusResetSkipTran)) != 0 && _session != null)
                {
                    // Both reset flags replace the whole session, whereas SQL Server keeps the
                    // open transaction when the skip-transaction flag is set.
                    _session.Dispose();
                    _session = _engine.OpenSession();
                }
                switch (type)
                {
                    case PreLogin: Send(TdsResponse.PreLogin()); break;
                    case Login7: Login(payload); break;
                    case SqlBatch: Send(Encode(Execute(TdsRequest.SqlBatchText(payload), new List<SqlParam>()), (r, items) => r.BatchResult(items))); break;
                    case Rpc: Send(RpcReply(payload)); break;
                    // Requests are handled one at a time, so by the time an attention is read, the
                    // batch it was meant to cancel has already run and been answered. Only the
                    // acknowledgement is sent.
                    case Attention:
                    {
                        if (Trace) Console.Error.WriteLine($"[{_spid}] attention");
                        var r = new TdsResponse();
                        r.DoneToken(TdsResponse.Done, TdsResponse.DoneAttn, 0, 0);
                        Send(r.ToArray());
                        break;
                    }
                    // Other message types, transaction manager requests among them, get an error
                    // here, where SQL Server would act on them.
                    default:
                        Send(Encode(new List<BatchItem> { Error($"TDS message type 0x{type:X2} is not supported by the stand-in") }, (r, items) => r.BatchResult(items)));
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine($"connection {_spid}: {e}"); }
        finally
        {
            try { _session?.Dispose(); } catch (Exception e) { Console.Error.WriteLine($"connection {_spid}: {e.Message}"); }
            _client.Dispose();
        }
    }

    private void Login(byte[] payload)
    {
        var (requested, database) = TdsRequest.Login7(payload);
        int packetSize = requested == 0 ? 4096 : Math.Clamp(requested, 512, 32767);
        _session?.Dispose();
        _session = _engine.OpenSession();
        var r = new TdsResponse();
        r.Login(string.IsNullOrEmpty(database) ? "master" : database, packetSize, _packetSize);
        Send(r.ToArray());
        _packetSize = packetSize;
    }

    private byte[] RpcReply(byte[] payload)
    {
        List<TdsRpcCall> calls;
        try { calls = TdsRequest.Rpc(payload); }
        catch (Exception e)
        {
            return Encode(new List<BatchItem> { Error("cannot decode RPC: " + e.Message) }, (r, items) => r.RpcResult(items, false));
        }
        var reply = new MemoryStream();
        for (int i = 0; i < calls.Count; i++)
        {
            var call = calls[i];
            bool more = i < calls.Count - 1;
            List<BatchItem> items;
            // Only sp_executesql runs. Other procedures, including the prepare and execute system
            // procedures sent by id, get error 2812 here, though SQL Server provides them.
            if (!call.IsExecuteSql || call.Params.Count == 0 || call.Params[0].Value is not string sql)
                items = new List<BatchItem> { Error($"Could not find stored procedure '{call.ProcName ?? "#" + call.ProcId}'.", 2812) };
            else
                items = Execute(sql, call.Params.Skip(2).ToList()); // @stmt, @params declaration, then the values
            reply.Write(Encode(items, (r, list) => r.RpcResult(list, more)));
        }
        return reply.ToArray();
    }

    private List<BatchItem> Execute(string sql, IList<SqlParam> parameters)
    {
        _session ??= _engine.OpenSession();
        if (Trace)
            Console.Error.WriteLine($"[{_spid}] {sql}" + string.Concat(parameters.Select(p => $"\n[{_spid}]   {p.Name} {p.TypeName} = {(p.Value is DBNull ? "NULL" : p.Value)}")));
        try
        {
            return _session.Execute(sql, parameters) ?? new List<BatchItem>();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"connection {_spid}: engine failed: {e}");
            return new List<BatchItem> { Error(e.Message) };
        }
    }

    /// <summary>Writes a reply; if a value cannot be encoded, the reply becomes that error instead.</summary>
    private byte[] Encode(List<BatchItem> items, Action<TdsResponse, List<BatchItem>> write)
    {
        try
        {
            var r = new TdsResponse();
            write(r, items);
            return r.ToArray();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"connection {_spid}: cannot encode result: {e}");
            var r = new TdsResponse();
            write(r, new List<BatchItem> { Error("cannot send result: " + e.Message) });
            return r.ToArray();
        }
    }

    private static ErrorItem Error(string message, int number = 50000) => new() { Message = message, Number = number };

    /// <summary>Reads packets up to the one marked end-of-message; false when the client has closed.</summary>
    private bool ReadMessage(out byte type, out byte status, out byte[] payload)
    {
        var header = new byte[8];
        var body = new MemoryStream();
        type = 0; status = 0; payload = null;
        bool first = true;
        while (true)
        {
            int n = _stream.ReadAtLeast(header, 8, throwOnEndOfStream: false);
            if (n == 0 && first) return false;
            if (n < 8) throw new EndOfStreamException();
            int length = (header[2] << 8) | header[3];
            if (length < 8) throw new InvalidDataException("bad TDS packet length " + length);
            var data = new byte[length - 8];
            _stream.ReadExactly(data);
            body.Write(data);
            if (first) { type = header[0]; status = header[1]; first = false; }
            if ((header[1] & StatusEom) == 0) continue;
            if ((header[1] & StatusIgnore) != 0) { body.SetLength(0); first = true; continue; } // sender withdrew the message
            payload = body.ToArray();
            return true;
        }
    }

    /// <summary>Splits a reply into packets of the negotiated size, the last marked end-of-message.</summary>
    private void Send(byte[] body)
    {
        int max = _packetSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int n = Math.Min(max, body.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = Reply;
            packet[1] = offset + n >= body.Length ? StatusEom : (byte)0;
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
            packet[4] = (byte)(_spid >> 8); packet[5] = (byte)_spid;
            packet[6] = packetId++;
            Buffer.BlockCopy(body, offset, packet, 8, n);
            _stream.Write(packet);
            offset += n;
        } while (offset < body.Length);
    }
}
