using System;
using System.Data.SqlClient;
using System.IO;
using Mimerex.Monitoring;
using Xunit;

namespace MonitoringTests
{
    /// <summary>
    /// A SQL Server stand-in with a fresh database, one per test class (IClassFixture). Its day-file folder is the one
    /// folder of the whole run, since PartitionedDataAdapter reads Mon.DetailedRecords.ServerFolderPath once per process.
    /// </summary>
    public class StandIn : IDisposable
    {
        public static readonly string DayFolder = Path.Combine(Path.GetTempPath(), "mimerex-days-" + Guid.NewGuid().ToString("N"));
        readonly string _dbPath = Path.Combine(Path.GetTempPath(), "mimerex-" + Guid.NewGuid().ToString("N") + ".s3db");
        public readonly SqlServerStandIn.Server Server;
        public readonly string ConnectionString;

        public StandIn() : this(0) { }

        protected StandIn(int port)
        {
            Directory.CreateDirectory(DayFolder);
            Server = new SqlServerStandIn.Server(port, _dbPath);
            Server.Start();
            ConnectionString = "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=Mimerex;User ID=sa;Password=x;";
            Exec("INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ('Mon.DetailedRecords.ServerFolderPath', @p0)", DayFolder);
        }

        public SqlConnection Open()
        {
            var con = new SqlConnection(ConnectionString);
            con.Open();
            return con;
        }

        /// <summary>Opens a connection and points the day-file adapters' Properties at it.</summary>
        public SqlConnection OpenDays()
        {
            var con = Open();
            Mimerex.Monitoring.DetailedRecords.Properties.Current.Connection = con;
            Mimerex.Monitoring.DetailedRecords.Properties.Current.Transaction = null;
            return con;
        }

        /// <summary>Adds a window of the computer and person to t.</summary>
        public static AgentDataProcess.ActiveWindowRow Window(AgentDataProcess.ActiveWindowDataTable t, int computer, int person, DateTime start, int minutes,
            int? fileId = null, int? pid = null, DateTime? processStart = null, string title = "w")
        {
            return (AgentDataProcess.ActiveWindowRow)t.Rows.Add(Guid.NewGuid(), start, start, start.AddMinutes(minutes), title, 0.0, 0.0, 0.0, 0.0, (object)fileId ?? DBNull.Value,
                person, computer, 0.0, false, null, (object)pid ?? DBNull.Value, (object)processStart ?? DBNull.Value);
        }

        /// <summary>Runs a statement with values bound to @p0, @p1, ...; returns the first value of the first row.</summary>
        public object Exec(string sql, params object[] values)
        {
            using (var con = Open())
            using (var cmd = new SqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Empties the shared day-file folder; tests that touch day files run in the "DayFiles" collection.</summary>
        public static void ClearDays()
        {
            foreach (var f in Directory.GetFiles(DayFolder))
                File.Delete(f);
        }

        public void Dispose()
        {
            Server.Dispose();
            SqlConnection.ClearPool(new SqlConnection(ConnectionString));
            try { File.Delete(_dbPath); } catch (IOException) { }
        }
    }

    [CollectionDefinition("DayFiles")]
    public class DayFilesCollection { }
}
