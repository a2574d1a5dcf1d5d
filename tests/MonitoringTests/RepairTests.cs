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

    /// <summary>
    /// Shares the day folder with the other day-file tests, so these tests do not run alongside
    /// them.
    /// </summary>
    [Collection("DayFiles")]
    public class RepairTests : IClassFixture<RepairStandIn>
    {
        readonly RepairStandIn _db;
        static readonly DateTime Day = new DateTime(2026, 3, 5);

        public RepairTests(RepairStandIn db)
        {
            _db = db;
        }

        [Fact]
        public void Main_RelinksWindowsToTheNewestProcessWithThatPid()
        {
            StandIn.ClearDays();
            using (_db.OpenDays())
            {
                var processes = new AgentDataProcess.ProcessDataTable();
                foreach (var p in new[] { Tuple.Create(100, 7, 6), Tuple.Create(100, 8, 7), Tuple.Create(100, 10, 8), Tuple.Create(300, -1, 9) })
                    processes.Rows.Add(Day.AddHours(p.Item2), p.Item1, 1, 2, p.Item3);
                new ProcessDataAdapter(true).Update(processes);

                var windows = new AgentDataProcess.ActiveWindowDataTable();
                StandIn.Window(windows, 1, 2, Day.AddHours(9), 10, 99, 100, Day.AddHours(8));      // wrong link -> 7
                StandIn.Window(windows, 1, 2, Day.AddHours(11), 10, 5, null, null);                // no process: kept
                StandIn.Window(windows, 1, 2, Day.AddHours(12), 10, 7, 200, Day.AddHours(8.5));    // no such process -> cleared
                StandIn.Window(windows, 1, 2, Day.AddHours(13), 10, 8, 100, Day.AddHours(10));     // already right
                StandIn.Window(windows, 1, 2, Day.AddHours(0.5), 10, null, 300, Day.AddHours(-1)); // process of the day before -> 9
                new ActiveWindowDataAdapter(true).Update(windows);
            }
            // An unreadable file named like a day file gives the "1 errors" below.
            File.WriteAllText(Path.Combine(StandIn.DayFolder, "1_3_2026-03-05.s3db"), new string('x', 4096));

            var output = new StringWriter();
            var console = Console.Out;
            // Captures the progress text. The finally block restores the console even if Main
            // throws.
            Console.SetOut(output);
            try
            {
                // Main is private and static, so it is called through reflection with no
                // arguments.
                System.Reflection.Assembly.Load("RepairDetailedRecords").GetType("RepairDetailedRecords.Program")
                    .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }

            var table = new AgentDataProcess.ActiveWindowDataTable();
            using (_db.OpenDays())
            {
                new ActiveWindowDataAdapter(true).FillOne(table, Path.Combine(StandIn.DayFolder, "1_2_2026-03-05.s3db"));
            }
            var links = table.OrderBy(w => w.WindowLocalStart).Select(w => w["ProcessFileId"] as int?);
            // In start order: 00:30, 09:00, 11:00, 12:00, 13:00. Three links changed: 99→7,
            // 7→null, null→9.
            Assert.Equal(new int?[] { 9, 7, 5, null, 8 }, links);
            // Progress is rewritten in place with "\r", so the last line follows a carriage
            // return.
            Assert.EndsWith("\rDone: 100.00% (3 changes, 1 errors)", output.ToString());
        }
    }
}
