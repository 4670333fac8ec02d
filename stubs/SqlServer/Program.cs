// Stand-in for SQL Server on this machine: listens on a loopback port, speaks the TDS that the plug-in's
// System.Data.SqlClient uses and hands every statement to PostgreSQL after rewriting the SQL Server dialect
// that Entity Framework 6 sends for the plug-in's model. The login's user, password and database are the
// PostgreSQL ones.
//   dotnet SqlServer.dll --port 14330 --postgres "Host=127.0.0.1;Port=5432"
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        int port = 14330;
        string postgres = "Host=127.0.0.1;Port=5432";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--postgres": postgres = args[i + 1]; break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, PostgreSQL at {postgres}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await new TdsSession(client.GetStream(), postgres).RunAsync();
                    }
                    catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException)
                    {
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Session ended: " + e);
                    }
                }
            });
        }
    }
}
