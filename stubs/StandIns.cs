// Starts this project's STAND-INS for its outside servers, all on 127.0.0.1: the clinical SQL Server
// (port 1433, SqlServerStandIn.cs) and the forms API's prod (8443) and dev (8444) servers
// (FormsApiStandIn.cs). Run from the repository's root: mono stubs/bin/Debug/net48/StandIns.exe
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace StandIns
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : "stubs";
            string images = Path.Combine(folder, "forms-api", "images");
            X509Certificate2 certificate = new X509Certificate2(Path.Combine(folder, "tls", "localhost.pfx"), "");

            Directory.CreateDirectory(Path.Combine(folder, "sqlserver-data"));
            Listen(1433, new SqlServerStandIn(Path.Combine(folder, "sqlserver-data"), Path.Combine(folder, "clinical-schema.sql")).Serve);
            Listen(8443, new FormsApiStandIn("localhost:8443", "YOUR_PROD_CLIENT_KEY", "YOUR_PROD_CLIENT_SECRET", Path.Combine(folder, "forms-api", "prod"), images, certificate).Serve);
            Listen(8444, new FormsApiStandIn("localhost:8444", "YOUR_DEV_CLIENT_KEY", "YOUR_DEV_CLIENT_SECRET", Path.Combine(folder, "forms-api", "dev"), images, certificate).Serve);
            Console.WriteLine("stand-ins listening on 127.0.0.1: SQL Server 1433, forms API prod 8443 and dev 8444");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Accepts connections on 127.0.0.1:port, each served on a thread of its own.
        /// </summary>
        static void Listen(int port, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }
}
