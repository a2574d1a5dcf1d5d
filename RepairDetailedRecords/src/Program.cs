using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Data;

using Mimerex.Monitoring;
using Mimerex.Global;
using Mimerex.Monitoring.DetailedRecords;
using static Mimerex.Monitoring.AgentDataProcess;
using System.Configuration;
using System.Data.SqlClient;

namespace RepairDetailedRecords
{
    class Program
    {
        public static TraceSwitch GeneralTraceLevelSwitch = new TraceSwitch("GeneralTraceLevel", "Entire application");
        public static Log GeneralEventLog = new Log("MimerexMonitoring", ".", "RepairDetailedRecords");

        static void Main(string[] args)
        {
            Log.General = GeneralEventLog;
            GeneralEventLog.Level = GeneralTraceLevelSwitch.Level;
            try
            {
                // Event source setup failures are ignored, so the tool still runs without the
                // event log listener.
                if (!EventLog.SourceExists("RepairDetailedRecords"))
                {
                    // create a new event log and set the retention (Overwriting Events As Needed).:
                    EventLog.CreateEventSource("RepairDetailedRecords", "MimerexMonitoring");
                    GeneralEventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                }
                // register to the Diagnostics framework
                Trace.Listeners.Add(new EventLogTraceListener(GeneralEventLog));
            }
            catch
            { }

            Log.LogInfo("Repairing DetailedRecords started.");

            int changesNumber = 0;
            int fileNumber = 0;
            int errors = 0;

            using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["Db"].ConnectionString))
            {
                try
                {
                    conn.Open();
                    Mimerex.Monitoring.DetailedRecords.Properties.Current.Connection = conn;

                    ActiveWindowDataAdapter adapter = new ActiveWindowDataAdapter(true);

                    DirectoryInfo info = new DirectoryInfo(Mimerex.Monitoring.DetailedRecords.Properties.Current.ServerFolderPath);
                    FileInfo[] files = info.GetFiles("*.s3db", SearchOption.TopDirectoryOnly);

                    // Kept as double so the percentage below is not cut to zero by integer
                    // division, e.g. 3 of 8 files gives 37.50%.
                    double numberOfFiles = files.Length;

                    int fileChangesNumber;
                    foreach (FileInfo file in files)
                    {
                        Log.LogVerbose("Repairing file: " + file.Name + ".", Log.EventId.RepairFile);
                        // Reset per file so a failed file reports no repair and adds nothing to
                        // the change total.
                        fileChangesNumber = 0;
                        try
                        {
                            ActiveWindowDataTable table = new ActiveWindowDataTable();
                            // An empty file is only logged; the update still runs and simply
                            // writes nothing.
                            if (adapter.FillOne(table, file.FullName) == 0)
                            {
                                Log.LogVerbose("File " + file.Name + " does not contain any Active Windows.", Log.EventId.RepairFile);
                            }

                            // Rows are relinked in memory first; UpdateOne then writes them back
                            // and returns the number of changed rows.
                            UpdateFileInAW(table);
                            fileChangesNumber = adapter.UpdateOne(table, file.FullName);
                            changesNumber += fileChangesNumber;
                        }
                        catch (Exception ex)
                        {
                            errors++;
                            Log.LogError(String.Format("Error in file " + file.Name + ": {0}", StringLib.ExplodeException(ex)));
                        }
                        if (fileChangesNumber > 0)
                        {
                            Log.LogVerbose("File " + file.Name + " was repaired. " + fileChangesNumber + " changes.", Log.EventId.FileRepaired);
                        }
                        fileNumber++;
                        // The leading carriage return rewrites the same console line, so progress
                        // stays on one line.
                        Console.Write(String.Format("\rDone: {0:0.00}% ({1} changes, {2} errors)", (fileNumber / numberOfFiles) * 100.0, changesNumber, errors));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError(String.Format("Error: {0}", StringLib.ExplodeException(ex)));
                    return;
                }
            }
            Log.LogInfo("Repairing DetailedRecords ended. " + changesNumber + " changes. " + errors + " errors.");
       }

        /// <summary>
        /// Sets ProcessFileId on every active window that has a process start and PID, working per
        /// computer, person and day.
        /// </summary>
        private static void UpdateFileInAW(DataTable table)
        {
            ProcessDataAdapter adapter = new ProcessDataAdapter(true);

            // Rows without ProcessStart or ProcessPID are skipped and keep their current
            // ProcessFileId.
            var group = table.AsEnumerable()
                    .Where(aw => Db.DBNullToNull(aw["ProcessStart"]) != null && Db.DBNullToNull(aw["ProcessPID"]) != null)
                    .Select(aw => new { ProcessStart = aw.Field<DateTime>("ProcessStart"), ProcessPID = aw.Field<int>("ProcessPID"), PersonId = aw.Field<int>("PersonId"), ComputerId = aw.Field<int>("ComputerId"), Row = aw }) // getting the rows on the local variable so it can be modified
                    .GroupBy(aw => new { ComputerId = aw.ComputerId, PersonId = aw.PersonId, Date = aw.ProcessStart.Date }) // group by ComputerId, PersonId and date of ProcessStart
                    .Select(g => new { ProcessDay = g.Key.Date, ComputerId = g.Key.ComputerId, PersonId = g.Key.PersonId, Rows = g.Select(s => s.Row) }); // getting the rows for one computer, person, date for other manipulations

            ProcessDataTable process = new ProcessDataTable();

            foreach (var aws in group)
            {
                // The same ProcessDataTable is refilled for each group, so the lookup below only
                // sees processes for this computer, person and day, depending on how
                // FillByComputerPersonDay treats existing rows.
                adapter.FillByComputerPersonDay(process, aws.ComputerId, aws.PersonId, aws.ProcessDay);

                foreach (DataRow row in aws.Rows)
                {
                    // Takes the newest process with this PID that started no later than the
                    // window; PIDs are reused, so the start time picks the right instance.
                    int idFile = process.Where(procRow => procRow.Pid == row.Field<int>("ProcessPID") && procRow.ProcessStart <= row.Field<DateTime>("WindowLocalStart")) // Where using pid and date of process start
                        .OrderByDescending(d => d.ProcessStart) // taking the newest
                        .Select(procPIDeq => procPIDeq.FileId)
                        .FirstOrDefault();

                    // No match yields FileId 0 from FirstOrDefault; the link is then cleared to
                    // DBNull instead of keeping a stale one.
                    if (idFile != 0)
                    {
                        row["ProcessFileId"] = idFile;
                    }
                    else
                    {
                        row["ProcessFileId"] = DBNull.Value;
                    }
                }
            }
        }
    }
}
