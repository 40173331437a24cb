// Stand-in for SQL Server (TDS over SQLite), used by the tests and the example; not a real database server.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixrovik.SqlServer
{
    /// <summary>
    /// Loads the schema, prints the bound port (a free one for port 0), then serves each loopback
    /// client on its own background thread.
    /// </summary>
    public static class Program
    {
        // dotnet Ixrovik.SqlServer.dll <port> <schema.sql> [database-file]
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: Ixrovik.SqlServer <port> <schema.sql> [database-file]");
                return 2;
            }

            Database database;
            try
            {
                database = new Database(args.Length > 2 ? args[2] : null);
                database.RunSchema(File.ReadAllText(args[1]));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("schema failed: " + e.Message);
                return 1;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.Out.WriteLine("port=" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();

            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                var thread = new Thread(() => new TdsSession(client, database).Run()) { IsBackground = true };
                thread.Start();
            }
        }
    }
}
