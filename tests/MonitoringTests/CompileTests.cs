using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mimerex.Monitoring;
using Mimerex.Monitoring.DetailedRecords;
using Mimerex.Monitoring.Protocol;
using Mimerex.Monitoring.Protocol.Detection;
using Xunit;

namespace MonitoringTests
{
    /// <summary>EventReader compiles agent data files made with the protocol classes.</summary>
    [Collection("DayFiles")]
    public class CompileTests : IClassFixture<StandIn>, IDisposable
    {
        readonly StandIn _db;
        /// <summary>
        /// The connection the day files are read over; Compile points Properties.Current back at it
        /// after each compile.
        /// </summary>
        readonly System.Data.SqlClient.SqlConnection _con;
        /// <summary>
        /// When set, Compile runs the EventReader in a transaction it opens and commits afterwards.
        /// xUnit builds a new instance per test, so the flag stays within the test that sets it.
        /// </summary>
        bool _callersTransaction;
        // The first day of the month that Mon.Usage.CurrentMonthSince starts: everything counts in month column 0.
        static readonly DateTime Day = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);

        /// <summary>
        /// One fixture database serves every test of this class, so each test works on a fresh
        /// computer row and filters its asserts by it.
        /// </summary>
        public CompileTests(StandIn db)
        {
            _db = db;
            _con = db.Open();
        }

        public void Dispose()
        {
            _con.Dispose();
        }

        int NewComputer()
        {
            // The insert and SCOPE_IDENTITY share one batch, so the id returned is the row this
            // statement made.
            return Convert.ToInt32(_db.Exec("INSERT INTO tComputer (sComputer) VALUES ('pc') SELECT SCOPE_IDENTITY()"));
        }

        int Count(string sql, params object[] values)
        {
            // The argument is a table with an optional WHERE, in which callers write the values as
            // @p0, @p1, in order.
            return Convert.ToInt32(_db.Exec("SELECT COUNT(*) FROM " + sql, values));
        }

        /// <summary>
        /// Writes a data file as the agent does and compiles it as a caller does: header first, through MonProtocolReader,
        /// on a connection of its own (EventReader leaves its temp tables on it). Day files are then read over _con.
        /// </summary>
        void Compile(int computerId, bool usageOnly, MonProtocolObject header, params MonProtocolObject[] objects)
        {
            // The file is written and closed before it is opened for reading, so the reader sees
            // all of it.
            string path = Path.GetTempFileName();
            using (FileStream file = File.Create(path))
                foreach (var o in new[] { header }.Concat(objects))
                    o.Save(file);
            try
            {
                // The read stream deletes the temp file when it closes, also when the compile
                // throws. Without a caller's transaction, tran stays null, which using accepts.
                using (var con = _db.Open())
                using (var tran = _callersTransaction ? con.BeginTransaction() : null)
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose))
                {
                    // Properties.Current points at the compile's connection only for the compile;
                    // the finally turns it back to _con for the day-file reads.
                    Properties.Current.Connection = con;
                    // The header comes off the stream first, so the EventReader built on the same
                    // stream starts after it. A file that starts without a header is refused, as
                    // the last test shows.
                    MonProtocolObject read = MonProtocolReader.Read(stream);
                    if (usageOnly)
                        new EventReader(stream, computerId, true).CompileUsageOnly(con, tran, 300, 1800, read);
                    else
                        new EventReader(stream, computerId, false).Compile(con, tran, read);
                    // Commits only a transaction this helper opened; if the compile throws,
                    // disposing it uncommitted rolls it back.
                    tran?.Commit();
                }
            }
            finally
            {
                Properties.Current.Connection = _con;
                // Cleared whether the compile succeeded or threw, so no later statement over _con
                // runs in that transaction.
                Properties.Current.Transaction = null;
            }
        }

        static ProcessStartedAllInfo Editor(string user, int pid, DateTime start)
        {
            // 0x00020001 is stored as 131073 (2 × 65536 + 1), and 0x80000000 lands in the signed
            // column as -2147483648; the full compile test checks both.
            var vi = new FileVersionInfo { Empty = false, FileVersionMS = 0x00020001, FileVersionLS = 7, ProductVersionMS = 0x00020000, ProductVersionLS = 0x80000000 };
            // The quotes in the company name must reach tblFileStringInfo unchanged.
            vi.StringInfo = new List<StringFileInfo> { new StringFileInfo { CompanyName = "Acme \"Soft\"", ProductName = "Editor", FileVersion = "2.1.0.7", OriginalFilename = "editor.exe", Comments = "" } };
            vi.StringInfo[0].LangCodepage.wLanguage = 1033;
            vi.StringInfo[0].LangCodepage.wCodePage = 1200;
            // The path matches the seeded 'editor' image rule, which ties the file to product 1.
            return new ProcessStartedAllInfo { User = user, PathName = @"C:\Apps\Editor.exe", ProcessName = "Editor.exe", StartTime = start, ProcessId = pid, VersionInfo = vi };
        }

        static ActiveWindowWithURL Window(string user, double from, double to, int pid, double processStart, string url = null)
        {
            // Hours count from Day, and negative hours fall in the month before. Window(u, 9, 9.5,
            // p, 8) runs 9:00 to 9:30, is titled "t9" and names a process started at 8:00.
            return new ActiveWindowWithURL { User = user, Title = "t" + from, StartTime = Day.AddHours(from), EndTime = Day.AddHours(to), ProcessStartTime = Day.AddHours(processStart), ProcessId = pid, Url = url };
        }

        // A day with an editor (product 'Editor' by a custom rule) and a calculator (no product), two users,
        // the existing person 'corp\john' logging in as 'CORP.example.com\John' and the new one 'pc\anna'.
        MonProtocolObject[] DayData()
        {
            // anna's records carry TimeZoneOffset 2, so her 9:00 login is asserted as 7:00 UTC and
            // her 9:15 window as 7:15 UTC.
            return new MonProtocolObject[]
            {
                new UserLogin { Name = @"CORP.example.com\John", SessionStart = Day.AddHours(8), SessionStop = Day.AddHours(17) },
                new UserLoginWithTZone { Name = @"pc\anna", SessionStart = Day.AddHours(9), SessionStop = Day.AddHours(17), TimeZoneOffset = 2 },
                Editor(@"CORP.example.com\John", 100, Day.AddHours(8)),
                new ProcessStarted { User = @"pc\anna", PathName = @"C:\Tools\Calc.exe", ProcessName = "Calc.exe", ProductName = "Calc", CompanyName = "Tools", StartTime = Day.AddHours(9), ProcessId = 200 },
                new ProcessTerminated { ProcessId = 100, StartTime = Day.AddHours(8), ExitTime = Day.AddHours(9.75) },
                new ActiveWindow { User = @"CORP.example.com\John", Title = "doc", StartTime = Day.AddHours(8.25), EndTime = Day.AddHours(8.75), ProcessStartTime = Day.AddHours(8), ProcessId = 100 },
                Window(@"CORP.example.com\John", 9, 9.5, 100, 8, "https://www.example.com/a"),
                new ActiveWindowWithTZone { User = @"pc\anna", Title = "sum", StartTime = Day.AddHours(9.25), EndTime = Day.AddHours(9.75), ProcessStartTime = Day.AddHours(9), ProcessId = 200, TimeZoneOffset = 2 },
                new PrivateMode { User = @"CORP.example.com\John", Start = Day.AddHours(10), End = Day.AddHours(10.5) },
                new PrintJob { User = @"CORP.example.com\John", Name = "report.pdf", Printer = "HP1", PrinterModel = "LaserJet", PaperType = "A4", Pages = 3, Submitted = Day.AddHours(8.5), ColorPrint = PrintJob.ColorType.Color },
            };
        }

        int Setup()
        {
            // Empties the day folder. The 'DayFiles' collection keeps the tests that use it from
            // running in parallel.
            StandIn.ClearDays();
            // Seeds once per fixture database. The image rule and the asserts use product id 1, so
            // this assumes the first product in an empty tblProduct gets id 1.
            if (Count("tblProduct") == 0)
            {
                _db.Exec("INSERT INTO tblProduct (txtName, bolValid) VALUES ('Editor', 1)");
                _db.Exec("INSERT INTO tblFileImage (intOrder, bolValid, bolProductKey, lintProductId, txtName) VALUES (1, 1, 1, 1, 'editor')");
                // John already exists, so his login under the full domain name must find him
                // instead of adding a person.
                _db.Exec(@"INSERT INTO tPerson (sPersonLogin, sPerson, bPersonSystem, bHidden, bPersonShared, bPersonAccountDisabled) VALUES ('corp\john', 'John', 0, 0, 0, 0)");
            }
            // A new computer per test keeps its runtime and login counts apart from earlier tests
            // on the same database.
            return NewComputer();
        }

        [Fact]
        public void Compile_CarriesDataIntoDatabaseAndDayFiles()
        {
            int pc = Setup();
            Compile(pc, false, new FileHeader("9.1", 6), DayData());

            int john = Convert.ToInt32(_db.Exec(@"SELECT iPersonId FROM tPerson WHERE sPersonLogin = 'corp\john'"));
            int anna = Convert.ToInt32(_db.Exec(@"SELECT iPersonId FROM tPerson WHERE sPersonLogin = 'pc\anna'"));
            Assert.Equal(1, Count("tRegisteredUser WHERE liPersonId = @p0", anna));
            Assert.Equal(1, Count("tUserLogin WHERE liUserLoginComputerId = @p0 AND liUserLoginPersonId = @p1", pc, john));
            Assert.Equal(Day.AddHours(7), _db.Exec("SELECT SessionStartUtc FROM tUserLogin WHERE liUserLoginPersonId = @p0", anna));
            int editor = Convert.ToInt32(_db.Exec("SELECT MAX(intFileId) FROM tblFile WHERE txtName = 'Editor' AND ProductId = 1 AND Monitoring = 1"));
            int calc = Convert.ToInt32(_db.Exec("SELECT MAX(intFileId) FROM tblFile WHERE txtName = 'calc' AND ProductId IS NULL"));
            Assert.Equal(1, Count("tblFileVerInfo WHERE lintFileId = @p0 AND intFileVersionMS = 131073 AND intProductVersionLS = -2147483648", editor));
            Assert.Equal(1, Count("tblFileStringInfo WHERE lintFileId = @p0 AND intLanguage = 1033 AND txtCompanyName = 'Acme \"Soft\"'", editor));
            Assert.Equal(1, Count("tblFileStringInfo WHERE lintFileId = @p0 AND txtProductName = 'Calc'", calc));
            Assert.Equal(1, Count("PrintJob J JOIN Printer P ON P.id = J.PrinterId WHERE P.Name = 'HP1' AND J.PrintedByPersonId = @p0 AND J.PrintedOnComputerId = @p1 AND J.Color = 1", john, pc));

            var windows = new AgentDataProcess.ActiveWindowDataTable();
            new ActiveWindowDataAdapter(true).FillByUserComputer(windows, new[] { john, anna }, new[] { pc }, Day, Day);
            // The rows are doc, t9 and sum, plus one for John's private mode.
            Assert.Equal(4, windows.Rows.Count);
            Assert.All(windows.Where(w => w.PersonId == john && !w.PrivateMode), w => Assert.Equal(editor, w["ProcessFileId"]));
            Assert.Equal(calc, windows.Single(w => w.PersonId == anna)["ProcessFileId"]);
            Assert.Equal(Day.AddHours(7.25), windows.Single(w => w.PersonId == anna).UtcWindowStart);
            Assert.Equal("https://www.example.com/a", windows.Single(w => w.Title == "t9").Url);
            Assert.True(windows.Single(w => w.WindowLocalStart == Day.AddHours(10)).PrivateMode);
            var processes = new AgentDataProcess.ProcessDataTable();
            new ProcessDataAdapter(true).FillByComputerPersonDay(processes, pc, anna, Day);
            Assert.Equal(calc, processes.Single(p => p.Pid == 200).FileId);

            // Windows: 0.5 + 0.5 + 0.5 h and 0.5 h private; the editor runs from the first window (8:15) to its end (9:45).
            Assert.Equal(2.0, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
            Assert.Equal(1.5, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM ProductUsage WHERE ComputerId = @p0 AND ProductId = 1", pc)), 6);
            // The calculator runs from 9:00 to the last data (10:30), less the private half hour.
            Assert.Equal(1.0 / 24, Convert.ToDouble(_db.Exec("SELECT nDurationDays FROM tUnassignedProcess WHERE UniqueFileId = @p0", calc)), 6);
            Assert.Equal(1, Count("tPreComputedDay WHERE liPreComputedDayComputerId = @p0 AND liPreComputedDayPersonId = @p1 AND ProductId = 1 AND Web = 'example.com' AND dPreComputedDay = @p2", pc, john, Day));
            Assert.Equal("9.1", _db.Exec("SELECT sComputerMonitoringAgentVersion FROM tComputer WHERE iComputerId = @p0", pc));
        }

        [Fact]
        public void CompileUsageOnly_AddsUsageAndNothingElse()
        {
            int pc = Setup();
            int persons = Count("tPerson");
            Compile(pc, true, new FileHeaderEx { AgentVersion = "9.1", DataVersion = 10 }, DayData());

            // Usage-only gives the same runtime as the full compile: 2.0 h for the computer and
            // 1.5 h for the editor.
            Assert.Equal(2.0, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
            Assert.Equal(1.5, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM ProductUsage WHERE ComputerId = @p0 AND ProductId = 1", pc)), 6);
            Assert.Equal(1.0 / 24, Convert.ToDouble(_db.Exec("SELECT nDurationDays FROM tUnassignedProcess WHERE UniqueFileId = (SELECT MAX(intFileId) FROM tblFile WHERE txtName = 'calc')")), 6);
            Assert.Equal(persons, Count("tPerson"));
            Assert.Equal(0, Count("tUserLogin WHERE liUserLoginComputerId = @p0", pc));
            Assert.Equal(0, Count("PrintJob WHERE PrintedOnComputerId = @p0", pc));
            Assert.Equal(0, Count("tPreComputedDay WHERE liPreComputedDayComputerId = @p0", pc));
            // This holds only because Setup emptied the folder first.
            Assert.Empty(Directory.GetFiles(StandIn.DayFolder));
        }

        [Fact]
        public void Compile_SplitsRuntimeAtStartOfMonth()
        {
            // Both compiles: a window from 23:00 on the month before's last day to 2:00, and private mode from 23:45 to 1:00.
            foreach (bool usageOnly in new[] { false, true })
            {
                // Each pass takes a new computer, so the second pass's sums don't include the
                // first's.
                int pc = Setup();
                Compile(pc, usageOnly, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Editor(@"pc\anna", 300, Day.AddHours(-1)), Window(@"pc\anna", -1, 2, 300, -1),
                    new PrivateMode { User = @"CORP.example.com\John", Start = Day.AddHours(-0.25), End = Day.AddHours(1) });

                // Column 0 gets the part after midnight, 2 h of window plus 1 h of private mode.
                // Column 12 gets the 1 h + 0.25 h before it. The private mode is John's and the
                // window anna's, but both count for the computer.
                Assert.Equal(3.0, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
                Assert.Equal(1.25, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth12 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
            }
        }

        [Fact]
        public void Compile_RunsInTheCallersTransaction()
        {
            int pc = Setup();
            _callersTransaction = true;
            Compile(pc, false, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Editor(@"pc\anna", 300, Day.AddHours(11)), Window(@"pc\anna", 11, 11.5, 300, 11));
            // There is no process record this time, yet its half hour still counts: 0.5 + 0.5 =
            // 1.0 h. Usage-only writes no window, so Single holds below.
            Compile(pc, true, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Window(@"pc\anna", 12, 12.5, 300, 11));

            Assert.Equal(1.0, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
            var windows = new AgentDataProcess.ActiveWindowDataTable();
            new ActiveWindowDataAdapter(true).FillByUserComputer(windows, new[] { Convert.ToInt32(_db.Exec(@"SELECT iPersonId FROM tPerson WHERE sPersonLogin = 'pc\anna'")) }, new[] { pc }, Day, Day);
            Assert.Equal(_db.Exec("SELECT MAX(intFileId) FROM tblFile WHERE txtName = 'Editor'"), windows.Single()["ProcessFileId"]);
        }

        [Fact]
        public void Compile_PassesOverRecordsWithoutUser_AndUsageOverOpenWindows()
        {
            int pc = Setup();
            // Only anna's first window counts. The records with an empty user add no runtime,
            // login, print job or day file.
            Compile(pc, false, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Window(@"pc\anna", 11, 11.5, 300, 11), Window("", 12, 13, 301, 11),
                new PrivateMode { User = "", Start = Day.AddHours(13), End = Day.AddHours(14) },
                new UserLogin { Name = "", SessionStart = Day.AddHours(8), SessionStop = Day.AddHours(9) },
                new PrintJob { User = "", Name = "a", Printer = "HP1", PrinterModel = "LaserJet", Pages = 1, Submitted = Day.AddHours(8.5) });

            Assert.Equal(0.5, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
            Assert.Equal(0, Count("tUserLogin WHERE liUserLoginComputerId = @p0", pc) + Count("PrintJob WHERE PrintedOnComputerId = @p0", pc));
            // The one day file is anna's; the empty-user window makes none.
            Assert.Single(Directory.GetFiles(StandIn.DayFolder));

            // A window still open when the agent sent it adds no usage, whenever the current month column started.
            const string since = "UPDATE tProperty SET dPropertyValue = @p0 WHERE sProperty = 'Mon.Usage.CurrentMonthSince'";
            // The current column now starts at 1:00. The finally sets it back to Day, which the
            // other tests count from.
            _db.Exec(since, Day.AddHours(1));
            try
            {
                // The closed 14:00 to 14:30 window adds 0.5 h, making 1.0 h in all; the window
                // without EndTime adds nothing.
                Compile(pc, true, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Window(@"pc\anna", 14, 14.5, 300, 11),
                    new ActiveWindow { User = @"pc\anna", Title = "open", StartTime = Day.AddHours(15), ProcessStartTime = Day.AddHours(11), ProcessId = 300 });
            }
            finally
            {
                _db.Exec(since, Day);
            }
            Assert.Equal(1.0, Convert.ToDouble(_db.Exec("SELECT RuntimeHoursMonth0 FROM tComputer WHERE iComputerId = @p0", pc)), 6);
        }

        [Fact]
        public void Compile_ReusesAKnownFile()
        {
            int pc = Setup();
            Compile(pc, false, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Editor(@"pc\anna", 300, Day.AddHours(11)), Window(@"pc\anna", 11, 11.5, 300, 11));
            int files = Count("tblFile");
            int editor = Convert.ToInt32(_db.Exec("SELECT MAX(intFileId) FROM tblFile WHERE txtName = 'Editor'"));
            // Same path under a new process id: the file row and its version info must be reused,
            // not added.
            Compile(pc, false, new FileHeader10 { AgentVersion = "9.1", DataVersion = 10 }, Editor(@"pc\anna", 301, Day.AddHours(12)), Window(@"pc\anna", 12, 12.5, 301, 12));

            Assert.Equal(files, Count("tblFile"));
            Assert.Equal(1, Count("tblFileVerInfo WHERE lintFileId = @p0", editor));
            var processes = new AgentDataProcess.ProcessDataTable();
            new ProcessDataAdapter(true).FillByComputerPersonDay(processes, pc, Convert.ToInt32(_db.Exec(@"SELECT iPersonId FROM tPerson WHERE sPersonLogin = 'pc\anna'")), Day);
            Assert.Equal(new[] { editor, editor }, processes.Where(p => p.Pid >= 300).OrderBy(p => p.Pid).Select(p => p.FileId));
        }

        [Fact]
        public void Compile_FindsPersonByDomainRules()
        {
            int pc = Setup();
            int john = Convert.ToInt32(_db.Exec(@"SELECT iPersonId FROM tPerson WHERE sPersonLogin = 'corp\john'"));
            // Known only by SamAccountName 'eva', so the login 'other\eva' has to reach her by the
            // bare name.
            _db.Exec(@"INSERT INTO tPerson (sPersonLogin, SamAccountName, sPerson, bPersonSystem, bHidden, bPersonShared, bPersonAccountDisabled) VALUES ('eva@x', 'eva', 'Eva', 0, 0, 0, 0)");
            int persons = Count("tPerson");
            Compile(pc, false, new FileHeader("9.1", 1),
                new UserLogin { Name = @"Corp.Example.com\JOHN", SessionStart = Day.AddHours(8), SessionStop = Day.AddHours(9) },
                new UserLogin { Name = @"other\eva", SessionStart = Day.AddHours(8), SessionStop = Day.AddHours(9) });

            Assert.Equal(persons, Count("tPerson"));
            Assert.Equal(1, Count("tUserLogin WHERE liUserLoginComputerId = @p0 AND liUserLoginPersonId = @p1", pc, john));
            Assert.Equal(1, Count("tUserLogin U JOIN tPerson P ON P.iPersonId = U.liUserLoginPersonId WHERE liUserLoginComputerId = @p0 AND P.sPerson = 'Eva'", pc));
        }

        [Fact]
        public void Compile_RefusesUnsupportedVersionAndMissingHeader()
        {
            int pc = Setup();
            // Data version 7 is refused with a message formatted with that number.
            var e = Assert.Throws<InvalidDataException>(() => Compile(pc, false, new FileHeader10 { AgentVersion = "9.1", DataVersion = 7 }, new UserLogin { Name = "a", SessionStart = Day, SessionStop = Day }));
            Assert.Equal(String.Format(LibraryRules.Resources.GetString("ErrorInvalidDataVersion"), 7), e.Message);
            // The UserLogin takes the header's place, so the file starts without one.
            e = Assert.Throws<InvalidDataException>(() => Compile(pc, true, new UserLogin { Name = "a", SessionStart = Day, SessionStop = Day }));
            Assert.Equal(LibraryRules.Resources.GetString("ErrorFileHeaderMissing"), e.Message);
        }
    }
}
