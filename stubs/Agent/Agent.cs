// Stand-in for the Mimerex monitoring agent, which is another program and not part of this project.
// It listens on port 7230 of the loopback address and serves one connection after another: it answers SendData
// with a Data header in the asked mode and the bytes of the data file it was given (gzip when compressed),
// or with length 0 when it has none, then takes DataCommit and CloseConnection and closes.
// Usage: Agent.exe [data file] [port]
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Mimerex.Monitoring.Protocol;

namespace AgentStandIn
{
    public class Agent : IDisposable
    {
        readonly string _dataFilePath;
        readonly TcpListener _listener;

        /// <param name="dataFilePath">the data file to send, null for none</param>
        public Agent(string dataFilePath, int port = 7230)
        {
            _dataFilePath = dataFilePath;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; //stopped
                }
                using (client)
                {
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                }
            }
        }

        void Serve(NetworkStream stream)
        {
            MonProtocolObject mpo;
            while ((mpo = MonProtocolReader.Read(stream)) != null && !(mpo is CloseConnection))
            {
                SendData sendData = mpo as SendData;
                if (sendData == null)
                    continue; //DataCommit: nothing to keep

                byte[] data = _dataFilePath == null ? new byte[0] : File.ReadAllBytes(_dataFilePath);
                if (data.Length > 0 && sendData.Mode == SendData.DataMode.Compressed)
                    data = Gzip(data);
                new Data(sendData.Mode, data.Length).Save(stream);
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        static byte[] Gzip(byte[] data)
        {
            using (MemoryStream compressed = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress, true))
                    gzip.Write(data, 0, data.Length);
                return compressed.ToArray();
            }
        }

        static void Main(string[] args)
        {
            Agent agent = new Agent(args.Length > 0 ? args[0] : null, args.Length > 1 ? int.Parse(args[1]) : 7230);
            agent.Start();
            Console.WriteLine("Agent stand-in listening on 127.0.0.1:{0}, data file: {1}", args.Length > 1 ? args[1] : "7230", args.Length > 0 ? args[0] : "none");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
