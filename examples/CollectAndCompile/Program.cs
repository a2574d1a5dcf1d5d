// Example of the Monitoring library: checks the database version, collects the data of every computer of tComputer
// from its agent (port 7230) into a folder, then compiles each received file into the database.
// Usage: CollectAndCompile.exe <output folder>
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Threading;

using Mimerex;
using Mimerex.Monitoring;
using Mimerex.Monitoring.Protocol;

namespace CollectAndCompile
{
    class Program
    {
        static int Main(string[] args)
        {
            string folder = args[0];
            Directory.CreateDirectory(folder);
            string connectionString = ConfigurationManager.ConnectionStrings["Db"].ConnectionString;

            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                string error;
                if (!GarteMex.CheckDbVersion(con, out error))
                {
                    Console.WriteLine(error);
                    return 1;
                }

                List<int> computerIds = new List<int>();
                using (SqlCommand cmd = new SqlCommand("SELECT iComputerId FROM tComputer WHERE dComputerRemoved IS NULL", con))
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        computerIds.Add(reader.GetInt32(0));

                BackgroundWorkerPool pool = new BackgroundWorkerPool();
                foreach (int computerId in computerIds)
                    pool.Workers.Add(new CompileComputerBackgroundWorker(computerId, connectionString, folder));

                using (CountdownEvent completed = new CountdownEvent(computerIds.Count))
                {
                    pool.Completed += (sender, e) =>
                    {
                        CompileComputerBackgroundWorker worker = (CompileComputerBackgroundWorker)e.BackgroundWorker;
                        Console.WriteLine("Computer {0}: {1}", worker.ComputerName,
                            e.Error != null ? e.Error.Message : worker.Connected ? "agent answered" : "did not answer");
                        completed.Signal();
                    };
                    pool.Run();
                    completed.Wait();
                }

                foreach (string file in Directory.GetFiles(folder, "*.dat"))
                {
                    int computerId = int.Parse(Path.GetFileName(file).Split('_')[0]);
                    //EventReader leaves its temp tables on the connection
                    using (SqlConnection fileCon = new SqlConnection(connectionString))
                    using (FileStream stream = File.OpenRead(file))
                    {
                        fileCon.Open();
                        MonProtocolObject header = MonProtocolReader.Read(stream);
                        new EventReader(stream, computerId, false).Compile(fileCon, header);
                    }
                    Console.WriteLine("Compiled {0}", Path.GetFileName(file));
                }
            }
            return 0;
        }
    }
}
