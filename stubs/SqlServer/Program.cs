// Stand-in for SQL Server: TDS over loopback, statements run by SQLite.
// Usage: SqlServer [port]   (else $SQLSERVER_STANDIN_PORT, else 1433; 0 picks a free port)
// Prints "listening on 127.0.0.1:<port>" once listening. The database lives in memory for the
// life of the process, created from Schema.sql beside the program; each client connection is
// served on its own thread.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT");
            int port = string.IsNullOrEmpty(portText) ? 1433 : int.Parse(portText);

            Engine engine;
            try
            {
                engine = new Engine(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot create the database from Schema.sql: " + ex.Message);
                return 1;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.Out.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var thread = new Thread(() =>
                {
                    try
                    {
                        using (client)
                            new TdsSession(client.GetStream(), engine).Run();
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                    {
                        // the client went away
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("session ended: " + ex);
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
