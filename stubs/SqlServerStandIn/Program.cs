// Stand-in for SQL Server for local runs and tests, not the real product: it speaks just enough
// TDS for Mono's System.Data.SqlClient and hands each batch to the SQLite-backed Engine.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: SqlServerStandIn <port> <database-file> [init.sql ...]");
            return 2;
        }

        Engine engine;
        try
        {
            engine = new Engine(args[1], args.Skip(2).ToList());
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("cannot open database: " + e);
            return 1;
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        // Port 0 picks a free port; the line shows the real one.
        Console.WriteLine($"listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        Console.Out.Flush();

        int spid = 50;
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            int id = Interlocked.Increment(ref spid);
            var connection = new TdsConnection(client, engine, id);
            new Thread(connection.Run) { IsBackground = true, Name = "tds-" + id }.Start();
        }
    }
}
