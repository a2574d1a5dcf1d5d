// Part of the SQL Server stand-in (see Program.cs): listens on 127.0.0.1 and serves each client connection on its own thread with its own Session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    public class Server : IDisposable
    {
        readonly TcpListener listener;
        readonly string dbPath;
        readonly List<TcpClient> clients = new List<TcpClient>();

        public Server(int port, string dbPath)
        {
            this.dbPath = dbPath;
            Database.EnsureCreated(dbPath, Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "Schema.sql"));
            // Binds to loopback only, unlike SQL Server, which listens on its configured network
            // addresses.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "SqlServer accept" }.Start();
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "SqlServer client" }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (var session = new Session(dbPath))
                    new TdsConnection(client.GetStream(), session).Run();
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                client.Close();
                lock (clients)
                    clients.Remove(client);
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                foreach (TcpClient client in clients.ToArray())
                    client.Close();
        }
    }
}
