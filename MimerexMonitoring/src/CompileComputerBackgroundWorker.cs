using System;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.IO.Compression;
using System.Data.SqlClient;

using Mimerex.Monitoring.Protocol;
using Mimerex.Global;

namespace Mimerex.Monitoring
{
    //for WorkerCompleted event
    public class BackgroundWorkerNotCompleted
    {
        public BackgroundWorkerNotCompleted()
        {
        }
    }

    public class BackgroundWorkerError
    {
        Exception _ex;

        public Exception Error
        {
            get { return _ex; }
            set { _ex = value; }
        }
        public BackgroundWorkerError(Exception ex)
        {
            _ex = ex;
        }
    }

    /// <summary>
    /// This class collects agent data on given computer through network
    /// </summary>
    public class CompileComputerBackgroundWorker : BackgroundWorker
    {
        int _computerId = 0;
        string _computerName = "";
        string _connectionString = "";
        bool _connected = false;
        int _timeout = 5 * 60;

        public bool Connected
        {
            get { return _connected; }
        }

        public int ComputerId
        {
            get { return _computerId; }
            set
            {
                if (_computerId != value)
                {
                    //get computer name from db
                    string computerName;
                    using (SqlConnection sqlConnection =
                        new SqlConnection(_connectionString))
                    {
                        using (SqlCommand ct =
                            new SqlCommand("SELECT sComputer FROM tComputer WHERE iComputerId = @ComputerId", sqlConnection))
                        {
                            sqlConnection.Open();
                            ct.Parameters.Add("@ComputerId", System.Data.SqlDbType.Int).Value = value;
                            computerName = ct.ExecuteScalar().ToString();
                        }
                    }

                    _computerId = value;
                    _computerName = computerName;
                }
            }
        }

        public string ComputerName
        {
            get { return _computerName; }
        }

        public bool IsValid
        {
            get { return _computerId > 0; }
        }

        string _dataPath;
        public string DataPath
        {
            get { return _dataPath; }
        }

        public CompileComputerBackgroundWorker(int computerId, string connectionString, string path)
            : this(computerId, connectionString, path, 5 * 60)
        {
        }

        public CompileComputerBackgroundWorker(int computerId, string connectionString, string path, int timeout)
        {
            if (computerId <= 0)
                throw new ArgumentOutOfRangeException("computerId");
            if (connectionString == null)
                throw new ArgumentNullException("connectionString");
            if (path == null)
                throw new ArgumentNullException("path");
            if (timeout <= 0)
                throw new ArgumentOutOfRangeException("timeout");

            _timeout = timeout;
            _connectionString = connectionString;
            _dataPath = path;
            ComputerId = computerId;

            WorkerSupportsCancellation = true;
            WorkerReportsProgress = true;
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            e.Result = new BackgroundWorkerNotCompleted();
            base.OnDoWork(e);

            using (SqlConnection sqlConnection =
                new SqlConnection(_connectionString))
            {
                sqlConnection.Open();

                SqlCommand transitionTryCommand = new SqlCommand("UPDATE tComputer\r\n" +
                                                                 "                            SET dComputerMonitoringAgentLastDataTransitionTry = GETUTCDATE()\r\n" +
                                                                 "                            WHERE iComputerId = @ParamComputerId", sqlConnection);
                transitionTryCommand.Parameters.Add("@ParamComputerId", System.Data.SqlDbType.Int).Value = _computerId;
                transitionTryCommand.ExecuteNonQuery();

                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        try
                        {
                            client.Connect(_computerName, 7230);
                        }
                        catch (SocketException)
                        {
                            //host is offline
                            return;
                        }
                        _connected = true;

                        client.ReceiveTimeout = _timeout * 1000;  //timeout in seconds
                        client.SendTimeout = _timeout * 1000;

                        NetworkStream stream = client.GetStream();

                        SendData sendData = new SendData(SendData.DataMode.Compressed);
                        sendData.Save(stream);
                        stream.Flush();

                        bool connectionClosed = false;
                        while (!connectionClosed)
                        {
                            MonProtocolObject mpo = MonProtocolReader.Read(stream);
                            if (mpo == null)
                            {
                                string s = string.Format(Resources.Localization.AgentClosedConnection, _computerName);
                                Log.LogVerbose(s);
                                break;
                            }

                            switch (mpo.GetProtocolObjectType())
                            {
                                case ProtocolObjectType.Data:
                                    Data data = mpo as Data;

                                    if (data.Length == 0)
                                    {
                                        string s = string.Format(Resources.Localization.NoData, _computerName);
                                        Log.LogVerbose(s);

                                        CloseConnection cc = new CloseConnection();
                                        cc.Save(stream);
                                        stream.Flush();

                                        //wait for agent close tcp
                                        do
                                        {
                                        } while (stream.ReadByte() != -1);

                                        //ok
                                        e.Result = null;
                                        return;
                                    }

                                    string path = DataPath;
                                    Directory.CreateDirectory(path);

                                    FileHeader fh = null;

                                    using (FileStream uncompressed = Paths.CreateUniqueFileStream(path, string.Format("{0}_{1}_", _computerId, _computerName), ".dat"))
                                    using (SqlCommand ct = new SqlCommand("UPDATE tComputer \r\n" +
                                                                          "SET \r\n" +
                                                                          "dComputerMonitoringAgentLastDataTransition = GETUTCDATE(), \r\n" +
                                                                          "dComputerMonitoringAgentLastDataTransitionTry = NULL\r\n" +
                                                                          "WHERE iComputerId = @ParamComputerId", sqlConnection))
                                    {
                                        ct.Parameters.Add("@ParamComputerId", System.Data.SqlDbType.Int).Value = _computerId;

                                        int bytesReaden = 0;
                                        long totalBytesReaden = 0;
                                        int bufferSize = 10 * 1024;
                                        byte[] buffer = new byte[bufferSize];

                                        switch (data.Mode)
                                        {
                                            case SendData.DataMode.NotCompressed:
                                                Log.LogVerbose(string.Format(Resources.Localization.AgentSendUncompressedData, _computerName, data.Length));

                                                do
                                                {
                                                    int read = (int)(data.Length - totalBytesReaden < bufferSize ? data.Length - totalBytesReaden : bufferSize);
                                                    bytesReaden = stream.Read(buffer, 0, read);
                                                    if (bytesReaden <= 0)
                                                        throw new EndOfStreamException();
                                                    totalBytesReaden += bytesReaden;
                                                    uncompressed.Write(buffer, 0, bytesReaden);
                                                } while (totalBytesReaden < data.Length);

                                                break;
                                            case SendData.DataMode.Compressed:
                                                Log.LogVerbose(string.Format(Resources.Localization.AgentSendCompressedData, _computerName, data.Length));

                                                using (MemoryStream compressed = new MemoryStream())
                                                {
                                                    do
                                                    {
                                                        int read = (int)(data.Length - totalBytesReaden < bufferSize ? data.Length - totalBytesReaden : bufferSize);
                                                        bytesReaden = stream.Read(buffer, 0, read);
                                                        if (bytesReaden <= 0)
                                                            throw new EndOfStreamException();
                                                        totalBytesReaden += bytesReaden;
                                                        compressed.Write(buffer, 0, bytesReaden);
                                                    } while (totalBytesReaden < data.Length);

                                                    compressed.Position = 0;

                                                    using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress, true))
                                                    {
                                                        do
                                                        {
                                                            bytesReaden = gzip.Read(buffer, 0, bufferSize);
                                                            uncompressed.Write(buffer, 0, bytesReaden);
                                                        } while (bytesReaden > 0);
                                                    }
                                                }

                                                break;
                                        }

                                        ct.ExecuteNonQuery();   //the transfer is recorded once all data arrived
                                        uncompressed.Seek(0, SeekOrigin.Begin);
                                        fh = MonProtocolReader.Read(uncompressed) as FileHeader;
                                    }

                                    DataCommit dc = new DataCommit();
                                    dc.Save(stream);

                                    CloseConnection close = new CloseConnection();
                                    close.Save(stream);
                                    stream.Flush();

                                    //wait for agent close tcp
                                    do
                                    {
                                    } while (stream.ReadByte() != -1);

                                    //ok
                                    e.Result = null;

                                    if (fh != null)
                                    {
                                        using (SqlCommand ct = new SqlCommand("UPDATE tComputer\r\n" +
                                                                              "SET sComputerMonitoringAgentVersion = @ParamAgentVersion,\r\n" +
                                                                              "dComputerMonitoringAgentVersionLastDetected = GETUTCDATE()\r\n" +
                                                                              "WHERE iComputerId = @ParamComputerId AND dComputerRemoved IS NULL", sqlConnection))
                                        {
                                            ct.Parameters.Add("@ParamAgentVersion", System.Data.SqlDbType.NVarChar, 255).Value = fh.AgentVersion;
                                            ct.Parameters.Add("@ParamComputerId", System.Data.SqlDbType.Int).Value = _computerId;
                                            ct.ExecuteNonQuery();
                                        }
                                    }
                                    return;
                                case ProtocolObjectType.Unset:
                                case ProtocolObjectType.CloseConnection:
                                    connectionClosed = mpo.GetProtocolObjectType() == ProtocolObjectType.CloseConnection;
                                    break;
                                default:
                                    {
                                        string s = string.Format(Resources.Localization.InvalidProtocolObject, _computerName);
                                        Log.LogError(s, Log.EventId.General);

                                        CloseConnection cc = new CloseConnection();
                                        cc.Save(stream);
                                        stream.Flush();
                                        return;
                                    }
                            }
                        }
                    }
                }
                catch (SocketException ex)
                {
                    Log.LogError(StringLib.ExplodeException(new Exception(string.Format(Resources.Localization.ErrorWhileCompilingDataComputer, _computerName), ex)), Log.EventId.General);
                    return;
                }
            }

            e.Result = null;
        }

        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            base.OnRunWorkerCompleted(e);
        }
    }
}
