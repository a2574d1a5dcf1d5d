using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Mimerex.Monitoring;
using Mimerex.Monitoring.DetailedRecords;
using Xunit;
using static MonitoringTests.StandIn;

namespace MonitoringTests
{
    /// <summary>
    /// Tests sharing the "DayFiles" collection run one after another, since each one clears and
    /// fills the same day folder.
    /// </summary>
    [Collection("DayFiles")]
    public class DetailedRecordsTests : IClassFixture<StandIn>
    {
        readonly StandIn _db;
        static readonly DateTime Day = new DateTime(2026, 4, 7);

        public DetailedRecordsTests(StandIn db)
        {
            _db = db;
        }

        /// <summary>
        /// Empties the day folder first, so each test starts with no day files.
        /// </summary>
        SqlConnection Open()
        {
            StandIn.ClearDays();
            return _db.OpenDays();
        }

        static string DayFile(int computer, int person, DateTime day)
        {
            return Path.Combine(StandIn.DayFolder, new DataFile(computer, person, day).Name);
        }

        static AgentDataProcess.ActiveWindowDataTable Windows(Action<AgentDataProcess.ActiveWindowDataTable> add)
        {
            var t = new AgentDataProcess.ActiveWindowDataTable();
            add(t);
            return t;
        }

        [Fact]
        public void Update_WritesEachWindowOnceIntoTheGzipFilesOfItsDays_AndFillByUserComputerReadsThem()
        {
            using (Open())
            {
                Assert.Equal(StandIn.DayFolder, Properties.Current.ServerFolderPath);
                var adapter = new ActiveWindowDataAdapter(true);
                // The window at 23:30 lasting 60 minutes ends at 00:30 the next day, so it belongs
                // to two days.
                Action<AgentDataProcess.ActiveWindowDataTable> add = t =>
                {
                    Window(t, 1, 2, Day.AddHours(9), 10);
                    Window(t, 1, 2, Day.AddHours(23.5), 60, title: "over midnight");
                    Window(t, 1, 3, Day.AddHours(10), 5);
                };
                // The table holds each window twice, yet each is written once. The count is 3
                // windows plus the second day's copy of the window over midnight, which makes 4.
                Assert.Equal(4, adapter.Update(Windows(t => { add(t); add(t); })));
                // All these windows are already stored, so nothing is written.
                Assert.Equal(0, adapter.Update(Windows(add)));

                var files = Directory.GetFiles(StandIn.DayFolder).OrderBy(f => f).ToArray();
                // The window over midnight gives person 2 a file for the next day too.
                Assert.Equal(new[] { DayFile(1, 2, Day), DayFile(1, 2, Day.AddDays(1)), DayFile(1, 3, Day) }, files);
                // Every day file starts with the gzip header bytes 0x1f 0x8b.
                Assert.All(files, f => Assert.Equal(new byte[] { 0x1f, 0x8b }, File.ReadAllBytes(f).Take(2)));

                var read = new AgentDataProcess.ActiveWindowDataTable();
                // The arrays are persons {2, 3} and computers {1}. Person 2 has two rows on the
                // day and person 3 has one, which makes 3.
                Assert.Equal(3, adapter.FillByUserComputer(read, new[] { 2, 3 }, new[] { 1 }, Day, Day));
                // The table is refilled rather than added to: it now holds only the next day's
                // row.
                Assert.Equal(1, adapter.FillByUserComputer(read, new[] { 2, 3 }, new[] { 1 }, Day.AddDays(1), Day.AddDays(1)));
                Assert.Equal("over midnight", read.Single().Title);
                // The copy in the next day's file keeps its full end at 00:30, not the midnight
                // cut.
                Assert.Equal(Day.AddHours(24.5), read.Single().WindowLocalEnd);
                // Days without files read nothing and still leave the table empty.
                Assert.Equal(0, adapter.FillByUserComputer(read, new[] { 2 }, new[] { 1 }, Day.AddDays(5), Day.AddDays(6)));
                Assert.Empty(read);

                // Rows as read are unchanged, so nothing is written; a deleted row is left out, the others are written.
                Assert.Equal(1, adapter.FillByUserComputer(read, new[] { 2 }, new[] { 1 }, Day.AddDays(1), Day.AddDays(1)));
                Assert.Equal(0, adapter.Update(read));
                read.Single().Delete();
                Window(read, 1, 2, Day.AddHours(12), 10);
                Assert.Equal(1, adapter.Update(read));
            }
        }

        [Fact]
        public void Update_GivesAWindowWithoutIdAFreshOne()
        {
            using (Open())
            {
                var adapter = new ActiveWindowDataAdapter(true);
                // The Id is cleared to DBNull before the write.
                Assert.Equal(1, adapter.Update(Windows(t => Window(t, 1, 2, Day.AddHours(9), 10)["Id"] = DBNull.Value)));

                var read = new AgentDataProcess.ActiveWindowDataTable();
                Assert.Equal(1, adapter.FillOne(read, DayFile(1, 2, Day)));
                Assert.NotEqual(Guid.Empty, read.Single().Id);
            }
        }

        [Fact]
        public void WindowsWithoutFile_AreFoundAndLinkedThroughFillOneAndUpdateOne()
        {
            using (Open())
            {
                var adapter = new ActiveWindowDataAdapter(true);
                adapter.Update(Windows(t =>
                {
                    // Window arguments are computer, person, start, minutes, file, pid, process
                    // start. Only the 08:00 window has a pid and process start but no file.
                    Window(t, 1, 2, Day.AddHours(8), 10, pid: 100, processStart: Day.AddHours(7));
                    Window(t, 1, 2, Day.AddHours(9), 10, 7, 100, Day.AddHours(7));
                    // A zero pid is not looked for, even with a process start.
                    Window(t, 1, 2, Day.AddHours(10), 10, pid: 0, processStart: Day.AddHours(7));
                    // A pid without a process start is not looked for either.
                    Window(t, 1, 2, Day.AddHours(11), 10, pid: 100);
                    // This window has file 7 but an empty title, and FillByFiles never returns it
                    // below.
                    Window(t, 1, 2, Day.AddHours(12), 10, 7, title: "");
                }));
                var found = new AgentDataProcess.ActiveWindowDataTable();
                // Only the 08:00 window is found: persons {2}, computer 1, over Day..Day+1.
                Assert.Equal(1, adapter.FillWindowsWithNoFile(found, new[] { 2 }, 1, Day, Day.AddDays(1)));
                Assert.Equal(Day.AddHours(8), found.Single().WindowLocalStart);
                Assert.Equal(1, adapter.FillByFiles(found, new[] { 7, 8 }));
                Assert.Equal(Day.AddHours(9), found.Single().WindowLocalStart);
                // An empty file list finds nothing.
                Assert.Equal(0, adapter.FillByFiles(found, new int[0]));

                var one = new AgentDataProcess.ActiveWindowDataTable();
                Assert.Equal(5, adapter.FillOne(one, DayFile(1, 2, Day)));
                // Gives the 08:00 window file 8, so it no longer counts as a window without a
                // file.
                one.Single(w => w.WindowLocalStart == Day.AddHours(8))["ProcessFileId"] = 8;
                // A row of person 3 given to UpdateOne for person 2's file is not written
                // anywhere: the count is 1 and no person 3 file appears.
                Window(one, 1, 3, Day.AddHours(8), 10);
                Assert.Equal(1, adapter.UpdateOne(one, DayFile(1, 2, Day)));

                Assert.Equal(0, adapter.FillWindowsWithNoFile(found, new[] { 2 }, 1, Day, Day.AddDays(1)));
                // Now the 08:00 window (file 8) and the 09:00 window (file 7) match.
                Assert.Equal(2, adapter.FillByFiles(found, new[] { 7, 8 }));
                Assert.Equal(5, adapter.FillOne(one, DayFile(1, 2, Day)));
                Assert.False(File.Exists(DayFile(1, 3, Day)));
            }
        }

        [Fact]
        public void LastWindow_FileFilters_AndDelete()
        {
            using (Open())
            {
                var adapter = new ActiveWindowDataAdapter(true);
                adapter.Update(Windows(t =>
                {
                    Window(t, 1, 2, Day.AddHours(9), 10);
                    // 34 and 38 hours are 10:00 and 14:00 on the next day.
                    Window(t, 1, 2, Day.AddHours(34), 10);
                    Window(t, 1, 2, Day.AddHours(38), 10);
                    Window(t, 4, 3, Day.AddHours(9), 10);
                }));
                Assert.Equal(Day.AddHours(38), adapter.GetLastActiveWindowForPerson(2));
                Assert.Equal(Day.AddHours(9), adapter.GetLastActiveWindowForComputer(4));
                // A person with no windows gives DateTime.MinValue.
                Assert.Equal(DateTime.MinValue, adapter.GetLastActiveWindowForPerson(9));

                // Each file becomes "computer_person_dayOfMonth:rowCount".
                Func<ActiveWindowFiles, string[]> list = files => files.Cast<ActiveWindowFiles.DataTableDescr>()
                    .Select(f => f.Computer + "_" + f.Person + "_" + f.Day.Day + ":" + f.Table.Rows.Count).OrderBy(s => s).ToArray();
                // The arguments are first day, last day, person, computer; null leaves that part
                // open.
                Assert.Equal(new[] { "1_2_8:2" }, list(new ActiveWindowFiles(Day.AddDays(1), null, 2, 1)));
                Assert.Equal(new[] { "1_2_7:1", "4_3_7:1" }, list(new ActiveWindowFiles(null, Day, null, null)));
                Assert.Equal(new[] { "4_3_7:1" }, list(new ActiveWindowFiles(Day, Day.AddDays(1), null, 4)));

                // Both ends inclusive: the window starting at 14:00 goes, the one of 10:00-10:10 stays.
                Assert.Equal(1, adapter.Delete(2, 1, Day.AddHours(34.5), Day.AddHours(38)));
                // With 14:00 removed, the 10:00 window on the next day is the latest.
                Assert.Equal(Day.AddHours(34), adapter.GetLastActiveWindowForPerson(2));
                // A file that is not a day file is passed over.
                string other = Path.Combine(StandIn.DayFolder, "other.s3db");
                File.WriteAllText(other, "");
                // This removes the day files of this day and earlier: both files of the 7th go,
                // the 8th stays.
                adapter.Delete(Day);
                Assert.Equal(new[] { DayFile(1, 2, Day.AddDays(1)), other }, Directory.GetFiles(StandIn.DayFolder).OrderBy(f => f));
            }
        }

        [Fact]
        public void ProcessUpdate_StoresEachProcessOnceInItsDayFile()
        {
            using (Open())
            {
                var adapter = new ProcessDataAdapter(true);
                var processes = new AgentDataProcess.ProcessDataTable();
                // Process columns are start, pid, computer, person, file id.
                processes.Rows.Add(Day.AddHours(7), 100, 1, 2, 7);
                processes.Rows.Add(Day.AddHours(24.5), 101, 1, 2, 8);
                processes.Rows.Add(Day.AddHours(7), 100, 1, 2, 7);
                // The third row repeats the first and is stored once.
                Assert.Equal(2, adapter.Update(processes));
                var again = new AgentDataProcess.ProcessDataTable();
                again.Rows.Add(Day.AddHours(7), 100, 1, 2, 7);
                Assert.Equal(0, adapter.Update(again));

                var read = new AgentDataProcess.ProcessDataTable();
                // Only the date part picks the file; 15:00 reads the whole day.
                Assert.Equal(1, adapter.FillByComputerPersonDay(read, 1, 2, Day.AddHours(15)));
                Assert.Equal(new object[] { Day.AddHours(7), 100, 1, 2, 7 }, read.Single().ItemArray);
                // The process starting at 00:30 is in the next day's file.
                Assert.Equal(1, adapter.FillByComputerPersonDay(read, 1, 2, Day.AddDays(1)));
                Assert.Equal(8, read.Single().FileId);
                Assert.Equal(0, adapter.FillByComputerPersonDay(read, 1, 3, Day));
            }
        }
    }
}
