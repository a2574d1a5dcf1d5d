using System;
using System.IO;
using System.Linq;
using Mimerex.Monitoring;
using Mimerex.Monitoring.DetailedRecords;
using Xunit;

namespace MonitoringTests
{
    public class RepairStandIn : StandIn
    {
        public RepairStandIn() : base(14330) { }
    }

    [Collection("DayFiles")]
    public class RepairTests : IClassFixture<RepairStandIn>
    {
        readonly RepairStandIn _db;
        static readonly DateTime Day = new DateTime(2026, 3, 5);

        public RepairTests(RepairStandIn db)
        {
            _db = db;
        }

        static void AddWindow(AgentDataProcess.ActiveWindowDataTable t, DateTime start, int? pid, DateTime? processStart, int? fileId)
        {
            var w = t.NewActiveWindowRow();
            w.Id = Guid.NewGuid();
            w.WindowLocalStart = start;
            w.UtcWindowStart = start;
            w.WindowLocalEnd = start.AddMinutes(10);
            w.Title = "w";
            w.ComputerId = 1;
            w.PersonId = 2;
            w.PrivateMode = false;
            if (pid.HasValue) w.ProcessPID = pid.Value;
            if (processStart.HasValue) w.ProcessStart = processStart.Value;
            if (fileId.HasValue) w["ProcessFileId"] = fileId.Value;
            t.AddActiveWindowRow(w);
        }

        [Fact]
        public void Main_RelinksWindowsToTheNewestProcessWithThatPid()
        {
            StandIn.ClearDays();
            using (var con = _db.Open())
            {
                Properties.Current.Connection = con;
                Properties.Current.Transaction = null;
                var processes = new AgentDataProcess.ProcessDataTable();
                foreach (var p in new[] { Tuple.Create(100, 7, 6), Tuple.Create(100, 8, 7), Tuple.Create(100, 10, 8), Tuple.Create(300, -1, 9) })
                    processes.Rows.Add(Day.AddHours(p.Item2), p.Item1, 1, 2, p.Item3);
                new ProcessDataAdapter(true).Update(processes);

                var windows = new AgentDataProcess.ActiveWindowDataTable();
                AddWindow(windows, Day.AddHours(9), 100, Day.AddHours(8), 99);      // wrong link -> 7
                AddWindow(windows, Day.AddHours(11), null, null, 5);                // no process: kept
                AddWindow(windows, Day.AddHours(12), 200, Day.AddHours(8.5), 7);    // no such process -> cleared
                AddWindow(windows, Day.AddHours(13), 100, Day.AddHours(10), 8);     // already right
                AddWindow(windows, Day.AddHours(0.5), 300, Day.AddHours(-1), null); // process of the day before -> 9
                new ActiveWindowDataAdapter(true).Update(windows);
            }
            File.WriteAllText(Path.Combine(StandIn.DayFolder, "1_3_2026-03-05.s3db"), new string('x', 4096));

            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                System.Reflection.Assembly.Load("RepairDetailedRecords").GetType("RepairDetailedRecords.Program")
                    .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }

            var table = new AgentDataProcess.ActiveWindowDataTable();
            using (var con = _db.Open())
            {
                Properties.Current.Connection = con;
                new ActiveWindowDataAdapter(true).FillOne(table, Path.Combine(StandIn.DayFolder, "1_2_2026-03-05.s3db"));
            }
            var links = table.OrderBy(w => w.WindowLocalStart).Select(w => w["ProcessFileId"] as int?);
            Assert.Equal(new int?[] { 9, 7, 5, null, 8 }, links);
            Assert.EndsWith("\rDone: 100.00% (3 changes, 1 errors)", output.ToString());
        }
    }
}
