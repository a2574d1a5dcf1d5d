using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Mimerex.Monitoring;
using Mimerex.Monitoring.DetailedRecords;
using Xunit;
using Stat = Mimerex.Monitoring.Statistics.Statistics;

namespace MonitoringTests
{
    /// <summary>Computer 1, persons 1 and 2, files 1..4 (products 10, 20, none, none).</summary>
    public class StatisticsStandIn : StandIn
    {
        public StatisticsStandIn()
        {
            // Runs once per test class. Identities starting at 1 give computer 1, persons 1 and 2,
            // and files 1 to 4.
            Exec("INSERT INTO tComputer (sComputer) VALUES ('pc1')");
            Exec("INSERT INTO tPerson (sPersonLogin, bPersonSystem, bHidden, bPersonShared, bPersonAccountDisabled) VALUES ('d\\p1', 0, 0, 0, 0)");
            Exec("INSERT INTO tPerson (sPersonLogin, bPersonSystem, bHidden, bPersonShared, bPersonAccountDisabled) VALUES ('d\\p2', 0, 0, 0, 0)");
            foreach (var product in new int?[] { 10, 20, null, null })
                Exec("INSERT INTO tblFile (txtName, txtExt, ProductId) VALUES ('f', 'exe', @p0)", product);
        }
    }

    [Collection("DayFiles")]
    public class StatisticsTests : IClassFixture<StatisticsStandIn>
    {
        readonly StatisticsStandIn _db;
        static readonly DateTime Day = new DateTime(2026, 3, 2);

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with empty statistics, day
        /// files and these properties. Computers, persons and files stay.
        /// </summary>
        public StatisticsTests(StatisticsStandIn db)
        {
            _db = db;
            StandIn.ClearDays();
            _db.Exec("DELETE FROM tPreComputedDay DELETE FROM tWorkTimeSnapshot DELETE FROM PrintJob DELETE FROM tUnassignedProcess " +
                "DELETE FROM tProperty WHERE sProperty IN ('Mon.UseWorkTimeSnapshot', 'MonitoringPrintDeleteIntervalDays', 'DeleteMonitoringDataInterval')");
        }

        static void Window(AgentDataProcess.ActiveWindowDataTable t, int person, DateTime start, int minutes, int? file, double cpu = 0, double idle = 0, bool priv = false, string url = null)
        {
            // pid is 100 + file, which is null when the file is null.
            var w = StandIn.Window(t, 1, person, start, minutes, file, 100 + file, title: "t");
            w.PrivateMode = priv;
            w.AverageCPUUsage = cpu;
            w.InactivitySeconds = idle;
            if (url != null) w.Url = url;
        }

        /// <summary>Windows of the Day and the next day in the day files, with a connection for the adapters.</summary>
        SqlConnection OpenWithWindows()
        {
            var con = _db.OpenDays();
            var t = new AgentDataProcess.ActiveWindowDataTable();
            Window(t, 1, Day.AddHours(9), 60, 1, 20, 600);          // product 10
            Window(t, 1, Day.AddHours(13), 30, 1, 50);              // product 10
            Window(t, 1, Day.AddHours(10), 30, 2, 10, 60);          // product 20
            Window(t, 1, Day.AddHours(11), 10, null, 0, 0, true, "http://www.example.com/a"); // private, no process
            Window(t, 1, Day.AddHours(12), 30, null);               // no process, not private: left out
            Window(t, 1, Day.AddHours(14), 30, 3);                  // file without product
            Window(t, 2, Day.AddHours(9), 30, 1);                   // person 2
            Window(t, 1, Day.AddDays(1).AddHours(8), 20, 1);        // next day
            new ActiveWindowDataAdapter(true).Update(t);
            return con;
        }

        void AddStat(DateTime day, int? product)
        {
            _db.Exec("INSERT INTO tPreComputedDay (dPreComputedDay, ProductId, liPreComputedDayComputerId, liPreComputedDayPersonId, iPrivateMode) VALUES (@p0, @p1, 1, 1, 0)", day, product);
        }

        /// <summary>tPreComputedDay as "MM-dd person product seconds inactive cpu private web" lines.</summary>
        string[] Stats()
        {
            using (var con = _db.Open())
            {
                var t = new DataTable();
                new SqlDataAdapter("SELECT * FROM tPreComputedDay ORDER BY dPreComputedDay, liPreComputedDayPersonId, ProductId, iPrivateMode", con).Fill(t);
                return t.AsEnumerable().Select(r => string.Join(" ", r.Field<DateTime>("dPreComputedDay").ToString("MM-dd"), r["liPreComputedDayPersonId"], r["ProductId"],
                    r["nPreComputedDaySecondsElapsed"], r["nPreComputedDayUserInactiveSeconds"], r["nPreComputedDayAverageCpuUsage"], r["iPrivateMode"], r["Web"])).ToArray();
            }
        }

        [Fact]
        public void RecomputeDay_DayRange_ReplacesStatsOfTheDays()
        {
            AddStat(Day, 10);
            AddStat(Day.AddDays(5), 10);
            using (var con = OpenWithWindows())
                new Stat(true).RecomputeDay(con, null, 1, null, Day.AddHours(15), Day.AddDays(1).AddHours(8), null);

            // Product 10 on the 2nd is 60+30 minutes = 5400 s. Its CPU is time-weighted: (20·60 +
            // 50·30) / 90 = 30.
            Assert.Equal(new[] {
                "03-02 1  1800 0 0 0 ", "03-02 1  600 0 0 1 example.com", "03-02 1 10 5400 600 30 0 ", "03-02 1 20 1800 60 10 0 ",
                "03-02 2 10 1800 0 0 0 ", "03-03 1 10 1200 0 0 0 ", "03-07 1 10    0 " }, Stats());
        }

        [Fact]
        public void RecomputeDay_WithWorkTimeSnapshot_CountsOnlyWorkPeriods()
        {
            _db.Exec("INSERT INTO tProperty (sProperty, bPropertyValue) VALUES ('Mon.UseWorkTimeSnapshot', 1)");
            _db.Exec("INSERT INTO tWorkTimeSnapshot (dStart, dStop, liPersonId) VALUES (@p0, @p1, 1)", Day.AddHours(9.5), Day.AddHours(10.25));
            _db.Exec("INSERT INTO tWorkTimeSnapshot (dStart, dStop) VALUES (@p0, @p1)", Day.AddDays(1).AddHours(7), Day.AddDays(1).AddHours(8.25));
            using (var con = OpenWithWindows())
                new Stat(true).RecomputeDay(con, null, null, null, Day, Day.AddDays(1), null);

            // Person 1's period 09:30-10:15 gives product 10 30 of its 60 minutes (1800 s,
            // inactive 600/2 = 300). Product 20 gets 15 minutes (900 s, 60/2 = 30). The next-day
            // period has no person and still applies: 08:00-08:15 is 900 s. Nothing else lies in a
            // period.
            Assert.Equal(new[] { "03-02 1 10 1800 300 20 0 ", "03-02 1 20 900 30 10 0 ", "03-03 1 10 900 0 0 0 " }, Stats());
        }

        [Fact]
        public void RecomputeDay_ProductFilter_RedoesOnlyThoseProductsAndRowsWithoutProduct()
        {
            using (var con = OpenWithWindows())
            {
                new Stat(true).RecomputeDay(con, null, 1, 1, Day, Day, null);
                // Marks every row, so untouched rows keep 1 after the second run.
                _db.Exec("UPDATE tPreComputedDay SET nPreComputedDaySecondsElapsed = 1");
                new Stat(true).RecomputeDay(con, null, 1, 1, Day, Day, new int?[] { 20 });
            }

            // Only product 20 and the rows without a product are redone. Product 10 keeps the
            // marked 1.
            Assert.Equal(new[] { "03-02 1  1800 0 0 0 ", "03-02 1  600 0 0 1 example.com", "03-02 1 10 1 600 30 0 ", "03-02 1 20 1800 60 10 0 " }, Stats());
        }

        [Fact]
        public void RecomputeDay_WindowAcrossMidnight_CountsOnlyItsPartOfTheDay()
        {
            using (var con = _db.OpenDays())
            {
                var t = new AgentDataProcess.ActiveWindowDataTable();
                Window(t, 1, Day.AddHours(23.5), 60, 1);
                new ActiveWindowDataAdapter(true).Update(t);
                // The window over midnight is stored in both day files.
                Assert.Equal(2, Directory.GetFiles(StandIn.DayFolder).Length);
                new Stat(true).RecomputeDay(con, null, 1, null, Day, Day, null);
            }

            // Only 23:30-24:00 counts for the 2nd, which is 1800 s.
            Assert.Equal(new[] { "03-02 1 10 1800 0 0 0 " }, Stats());
        }

        [Fact]
        public void RecomputeDay_WithoutDates_TakesTheDaysFromTheDayFiles()
        {
            AddStat(Day.AddDays(5), 10);
            using (var con = OpenWithWindows())
                new Stat(true).RecomputeDay(con, null, null, null, null, null, null);

            // The 7th has no day file, and its row is gone.
            Assert.Equal(new[] {
                "03-02 1  1800 0 0 0 ", "03-02 1  600 0 0 1 example.com", "03-02 1 10 5400 600 30 0 ", "03-02 1 20 1800 60 10 0 ",
                "03-02 2 10 1800 0 0 0 ", "03-03 1 10 1200 0 0 0 " }, Stats());
        }

        [Fact]
        public void UpdateUnUsedFiles_MarksFilesOfStoredProcesses()
        {
            // Files 1, 2, 3, 4 start as false, null, true, true.
            _db.Exec("UPDATE tblFile SET Monitoring = CASE WHEN intFileId = 1 THEN 0 WHEN intFileId = 2 THEN NULL ELSE 1 END");
            // File 3 is listed as an unassigned process.
            _db.Exec("INSERT INTO tUnassignedProcess (UniqueFileId) VALUES (3)");
            using (var con = _db.OpenDays())
            {
                var processes = new AgentDataProcess.ProcessDataTable();
                processes.Rows.Add(Day.AddHours(8), 101, 1, 1, 1);
                processes.Rows.Add(Day.AddHours(9), 102, 1, 2, 2);
                processes.Rows.Add(Day.AddDays(1).AddHours(9), 103, 1, 1, 1);
                new ProcessDataAdapter(true).Update(processes);
                new Stat(true).UpdateUnUsedFiles(con, null);
            }

            using (var con = _db.Open())
            using (var rdr = new SqlCommand("SELECT Monitoring FROM tblFile ORDER BY intFileId", con).ExecuteReader())
                Assert.Equal(new object[] { true, true, true, false }, Enumerable.Range(0, 4).Select(i => { rdr.Read(); return rdr[0]; }).ToArray());
        }

        [Fact]
        public void DeleteDataAllComputers_DropsDataPastTheStoredIntervalsOrTheDefaults()
        {
            // Ages are in days before today's UTC date.
            var today = DateTime.UtcNow.Date;
            foreach (var age in new[] { 400, 300, 100 })
                _db.Exec("INSERT INTO PrintJob (Name, Pages, Submitted, PrintedByPersonId, PrintedOnComputerId, PrinterId) VALUES ('p', 1, @p0, 1, 1, 1)", today.AddDays(-age));
            var windows = new AgentDataProcess.ActiveWindowDataTable();
            foreach (var age in new[] { 100, 60, 10 })
            {
                AddStat(today.AddDays(-age), null);
                Window(windows, 1, today.AddDays(-age).AddHours(9), 10, 1);
            }
            // Counts of print jobs, day files and statistic rows.
            Func<string> left = () => string.Join(",", _db.Exec("SELECT COUNT(*) FROM PrintJob"), Directory.GetFiles(StandIn.DayFolder).Length, _db.Exec("SELECT COUNT(*) FROM tPreComputedDay"));

            using (var con = _db.OpenDays())
            {
                new ActiveWindowDataAdapter(true).Update(windows);
                Maintenance.DeleteDataAllComputers(con, null, true);
                // The defaults drop the 400-day print job, and the 100-day day file and statistic
                // row. The 300-day job and the 60-day data stay.
                Assert.Equal("2,2,2", left());

                _db.Exec("INSERT INTO tProperty (sProperty, iPropertyValue) VALUES ('MonitoringPrintDeleteIntervalDays', 200)");
                _db.Exec("INSERT INTO tProperty (sProperty, iPropertyValue) VALUES ('DeleteMonitoringDataInterval', 30)");
                Maintenance.DeleteDataAllComputers(con, null, true);
                // Stored intervals of 200 and 30 days also drop the 300-day job and the 60-day
                // data.
                Assert.Equal("1,1,1", left());
                Assert.EndsWith(today.AddDays(-10).ToString("yyyy-MM-dd") + ".s3db", Directory.GetFiles(StandIn.DayFolder)[0]);

                // The cut-off day itself goes too.
                Maintenance.DeleteStatistics(con, null, today.AddDays(-11));
                // DeleteStatistics touches only statistic rows, never day files or print jobs.
                Assert.Equal("1,1,1", left());
                Maintenance.DeleteStatistics(con, null, today.AddDays(-10));
                Assert.Equal("1,1,0", left());
            }
        }
    }
}
