/*
 * Reads and writes ActiveWindow rows spread over many SQLite data files, where each file carries a
 * day, a person and a computer. The fill and delete methods each build one SQL command. They pass
 * it to inherited helpers together with the files picked by person, computer and day, so the file
 * choice does the partitioning. Update and UpdateOne get their insert and update commands from
 * PrepareAdapter, work out the day range and the owners of the pending rows, and pass both on.
 * UpdateHandler and ActiveWindowComparer supply, through overrides, a per-owner-and-day row filter
 * and a duplicate rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;

namespace Mimerex.Monitoring.DetailedRecords
{
    public class ActiveWindowDataAdapter : PartitionedDataAdapter
    {
        /// <summary>
        /// Parameter names used both in the SQL text and by UpdateHandler, which looks the bound
        /// parameters up by these names, so the two always agree.
        /// </summary>
        public class SqlParameters
        {
            public static string Start = "@AWStart";
            public static string End = "@AWEnd";
            public static string Computer = "@AWComputer";
            public static string Person = "@AWPerson";
            public static string Id = "@AWId";
        }


        /// <summary>
        /// Column names of the ActiveWindow table; the queries and handlers below spell the same
        /// names as literals, so a rename has to be made in both places.
        /// </summary>
        public class ColumnNames
        {
            public const string Id = "Id";
            public const string WindowLocalStart = "WindowLocalStart";
            public const string UtcWindowStart = "UtcWindowStart";
            public const string WindowLocalEnd = "WindowLocalEnd";
            public const string Title = "Title";
            public const string AverageCPU = "AverageCPUUsage";
            public const string CPUOverload = "CPUOverloadSeconds";
            public const string AverageMem = "AverageMemoryUsage";
            public const string MemoryOverload = "MemoryOverloadSeconds";
            public const string ProcessFileId = "ProcessFileId";
            public const string Inactivity = "InactivitySeconds";
            public const string PrivateMode = "PrivateMode";
            public const string Url = "Url";
            public const string Person = "PersonId";
            public const string Computer = "ComputerId";
            public const string ProcessStart = "ProcessStart";
            public const string ProcessPID = "ProcessPID";
        }

        public ActiveWindowDataAdapter(bool isServer)
            : base(isServer)
        {
        }

        /// <summary>
        /// Lists every data file, with no person, computer or day filter.
        /// </summary>
        internal DataFile[] GetAllWindowFiles()
        {
            return GetAllFilesList();
        }

        internal int FillFromSpecificFile(DataTable table, DataFile file)
        {
            // With ClearBeforeFill off, the file's rows are added to whatever the table already
            // holds.
            if (this.ClearBeforeFill)
            {
                table.Clear();
            }
            // No WHERE clause: every row of the one file is read.
            SQLiteCommand command = new SQLiteCommand(@"
                SELECT *
                FROM ActiveWindow");
            return this.DownloadAndFill(file, table, command);
        }

        /// <summary>
        /// Fills with windows whose ProcessFileId is one of the given ids, searching every data
        /// file; limit is handed on unchanged, and the other fill methods pass -1.
        /// </summary>
        public int FillByFiles(DataTable table, int[] fileIds, int limit = -1)
        {
            if (table == null)
                return 0;

            if (this.ClearBeforeFill)
            {
                table.Clear();
            }
            // The table is cleared before this check, so an empty id list still empties it and
            // returns 0.
            if (fileIds.Length == 0)
                return 0;
            // The ids are ints, so they are written straight into the SQL text rather than bound
            // as parameters.
            string selectString = "select * from " + TableName() + " where ProcessFileId IN (";
            foreach (int fileId in fileIds)
            {
                selectString += fileId.ToString() + ",";
            }
            // Cuts off the trailing comma, e.g. ids 3 and 7 give "IN (3,7)". Rows with an empty
            // title are left out.
            selectString = selectString.Substring(0, selectString.Length - 1) + ") and not Title=''";
            SQLiteCommand command = new SQLiteCommand(selectString);
            return this.FillFromMultiple(table, command, this.GetAllFilesList(), limit);
        }

        /// <summary>
        /// Prida to DataSetu.ActiveWindow okna z databaz pro konkretni pocitace a osoby v danem casovem obdobi
        /// </summary>
        /// <param name="set">DataSet tabulky</param>
        /// <param name="persons">Osoby</param>
        /// <param name="computers">Pocitace</param>
        /// <param name="fromDay">Od</param>
        /// <param name="toDay">Do</param>
        public int FillByUserComputer(DataSet set, int[] persons, int[] computers, DateTime fromDay, DateTime toDay)
        {
            return FillByUserComputer(set.Tables["ActiveWindow"], persons, computers, fromDay, toDay);
        }
        public int FillByUserComputer(DataTable dataTable, int[] persons, int[] computers, DateTime fromDay, DateTime toDay)
        {
            if (this.ClearBeforeFill)
            {
                dataTable.Clear();
            }
            // Moving the end to the next midnight takes in the whole last day, e.g. fromDay 1 Mar
            // and toDay 3 Mar give the range 1 Mar 00:00 to 4 Mar 00:00.
            DateTime to = toDay.AddDays(1);
            // A window is kept when it starts before the end and ends after the start, so one from
            // 28 Feb 23:50 to 1 Mar 00:10 is included, while one ending exactly at 1 Mar 00:00 is
            // not.
            SQLiteCommand command = new SQLiteCommand(@"
                SELECT *
                FROM ActiveWindow
                WHERE
                    WindowLocalStart < " + SqlParameters.End + @" 
                    AND WindowLocalEnd > " + SqlParameters.Start
                );
            command.Parameters.Add(SqlParameters.End, DbType.DateTime).Value = to;
            command.Parameters.Add(SqlParameters.Start, DbType.DateTime).Value = fromDay;

            // The files are picked with the same fromDay and shifted end as the query.
            return FillFromMultiple(dataTable, command, GetFilesList(persons, computers, fromDay, to), -1);
        }

        /// <summary>
        /// Reads one file given by its path, using the same path as its remote path.
        /// </summary>
        public int FillOne(DataTable dataTable, string filePath)
        {
            DataFile f = new DataFile(filePath);
            f.RemotePath = filePath;
            return this.FillFromSpecificFile(dataTable, f);
        }
        /// <summary>
        /// Ulozi jen jeden den
        /// </summary>
        /// <param name="table">Poskytnuta tabulka, aktualizace podle parametru Id, ostatni parametry nemenne. Neni-li Id v tabulce, tak insert</param>
        /// <param name="filePath">Cesta k databazi, data se vytvareji a ulozi pro den, ktery je popsan timto souborem</param>
        public int UpdateOne(DataTable table, string filePath)
        {
            // Returns 0 only for an empty table; unlike Update, it does not check whether any row
            // is added or modified.
            if(table == null || table.Rows.Count == 0)
                return 0;

            DataFile f = new DataFile(filePath);
            GetRemotePath(f);
            // The range is the one day named by the file, and only that file's person and computer
            // are passed on.
            var count = UpdateMultiple(table, PrepareAdapter(), f.Day, f.Day.AddDays(1), new int[] { f.Person }, new int[] { f.Computer });
            // After AcceptChanges every row is Unchanged, so a later Update on the same table
            // returns 0 without writing.
            table.AcceptChanges();
            return count;
        }

        /// <summary>
        /// Returns 0 without touching any file when no row is added or modified, which also keeps
        /// UpdateMultiple's Min and Max off an empty sequence.
        /// </summary>
        public override int Update(DataTable table)
        {
            if (table == null || !table.AsEnumerable().Any(aw => aw.RowState == DataRowState.Added || aw.RowState == DataRowState.Modified))
                return 0;

            var count = UpdateMultiple(table, PrepareAdapter());
            table.AcceptChanges();
            return count;
        }

        /// <summary>
        /// Hands the whole deletion to the inherited DeleteMultiple.
        /// </summary>
        public override void Delete(DateTime toDay)
        {
            DeleteMultiple(toDay);
        }

        /// <summary>
        /// Deletes the windows that touch the range from..to, with both ends inclusive because of
        /// &lt;= and &gt;=.
        /// </summary>
        public int Delete(int personId, int computerId, DateTime from, DateTime to)
        {
            // The SQL has no person or computer condition; those are applied only by which files
            // are chosen.
            SQLiteCommand delCommnad = new SQLiteCommand(@"
            delete from ActiveWindow where
                WindowLocalStart <= @To
                AND WindowLocalEnd>= @From
            ");

            delCommnad.Parameters.Add("@To", DbType.DateTime).Value = to;
            delCommnad.Parameters.Add("@From", DbType.DateTime).Value = from;

            // Files are picked up to midnight after the date of to, e.g. to 3 Mar 14:00 gives 4
            // Mar 00:00, so the file for the last day is included.
            return ExecuteMultiple(delCommnad, GetFilesList(new int[]{ personId }, new int[] { computerId }, from, to.Date.AddDays(1)));
        }


        /// <summary>
        /// Prida okna, ktera nemaji data v DB, do datovych sad
        /// </summary>
        public int FillWindowsWithNoFile(DataTable table, int[] persons, int computer, DateTime from, DateTime to)
        {
            if (table == null)
                return 0;
            if (this.ClearBeforeFill)
            {
                table.Clear();
            }
            // Keeps only windows with no ProcessFileId whose process is still identified by a
            // nonzero PID and a start time.
            SQLiteCommand command = new SQLiteCommand(@"select * from " + TableName() + " where ProcessFileId IS NULL AND NOT (ProcessPID IS NULL OR ProcessPID = 0 OR ProcessStart IS NULL)");

            // Only the one computer's files are searched, for any of the given persons.
            return this.FillFromMultiple(table, command, GetFilesList(persons, new int[] { computer }, from, to), -1);
        }

        /// <summary>
        /// Opens only the file with the latest day; if that file has no windows, the result is
        /// DateTime.MinValue even when older files have some.
        /// </summary>
        public DateTime GetLastActiveWindowForPerson(int personId)
        {
            var files = GetFilesList(new int[] { personId }, null);
            DataFile maxDayFile = null;

            foreach (var f in files)
            {
                // The test is strict, so on equal days the first file listed is kept.
                if (maxDayFile == null || maxDayFile.Day < f.Day)
                {
                    maxDayFile = f;
                }
            }
            var cmd = new SQLiteCommand(@"
                select MAX(WindowLocalStart) from ActiveWindow");

            // No files at all also gives DateTime.MinValue.
            if (maxDayFile == null)
                return DateTime.MinValue;

            object scalar = DonwloadAndExecuteScalar(maxDayFile, cmd, false);
            // MAX over an empty table yields NULL, which arrives here as DBNull.
            if (scalar != DBNull.Value)
            {
                // The stored value is read as a number and turned into a DateTime by
                // SQLiteConvert, with no DateTimeKind attached.
                return SQLiteConvert.ToDateTime(Convert.ToDouble(scalar), DateTimeKind.Unspecified);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Works like GetLastActiveWindowForPerson, but picks the files by computer.
        /// </summary>
        public DateTime GetLastActiveWindowForComputer(int computerId)
        {
            var files = GetFilesList(null, new int[] { computerId });
            DataFile maxDayFile = null;

            foreach (var f in files)
            {
                if (maxDayFile == null || maxDayFile.Day < f.Day)
                {
                    maxDayFile = f;
                }
            }
            var cmd = new SQLiteCommand(@"
                select MAX(WindowLocalStart) from ActiveWindow");

            if (maxDayFile == null)
                return DateTime.MinValue;

            object scalar = DonwloadAndExecuteScalar(maxDayFile, cmd, false);
            if (scalar != DBNull.Value)
            {
                return SQLiteConvert.ToDateTime(Convert.ToDouble(scalar), DateTimeKind.Unspecified);
            }
            return DateTime.MinValue;
        }

        protected override DataTable CreateEmptyTable()
        {
            // The typed ActiveWindow table from AgentDataProcess serves as the empty table.
            return new AgentDataProcess.ActiveWindowDataTable();
        }

        /// <summary>
        /// Builds an adapter with only insert and update commands; each parameter is bound to a
        /// source column, so the adapter fills it from each row it writes.
        /// </summary>
        protected override SQLiteDataAdapter PrepareAdapter()
        {
            SQLiteCommand updateCommnad = new SQLiteCommand(@"
                UPDATE ActiveWindow SET
                    WindowLocalStart = " + SqlParameters.Start + @",
                    WindowLocalEnd = " + SqlParameters.End + @",
	                Title = @AWTitle,
	                AverageCPUUsage = @AWAverageCPU,
	                CPUOverloadSeconds = @AWCPUOverload,
	                AverageMemoryUsage = @AWAverageMem,
	                MemoryOverloadSeconds = @AWMemOverload,
	                ProcessFileId = @AWFile,
	                PersonId = " + SqlParameters.Person + @",
	                ComputerId = " + SqlParameters.Computer + @",
	                InactivitySeconds = @AWInactivity,
	                PrivateMode = @AWPrivateMode,
                    ProcessPID = @AWProcessPID,
                    ProcessStart = @AWProcessStart,
	                Url = @AWUrl,
                    UtcWindowStart = @AWUtcStart       
                WHERE
                    Id = " + SqlParameters.Id);

            updateCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Start, DbType.DateTime, 0, "WindowLocalStart", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.End, DbType.DateTime, 0, "WindowLocalEnd", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWUtcStart", DbType.DateTime, 0, "UtcWindowStart", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWTitle", DbType.String, 255, "Title", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWAverageCPU", DbType.Double, 0, "AverageCPUUsage", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWCPUOverload", DbType.Double, 0, "CPUOverloadSeconds", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWAverageMem", DbType.Double, 0, "AverageMemoryUsage", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWMemOverload", DbType.Double, 0, "MemoryOverloadSeconds", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWInactivity", DbType.Double, 0, "InactivitySeconds", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWPrivateMode", DbType.Boolean, 0, "PrivateMode", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWFile", DbType.Int32, 0, "ProcessFileId", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Person, DbType.Int32, 0, "PersonId", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Computer, DbType.Int32, 0, "ComputerId", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWUrl", DbType.String, 1024, "Url", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWProcessPID", DbType.Int32, 0, "ProcessPID", DataRowVersion.Current));
            updateCommnad.Parameters.Add(new SQLiteParameter("@AWProcessStart", DbType.DateTime, 0, "ProcessStart", DataRowVersion.Current));
            // Id is bound to the row's Original version, so the update still finds the stored row
            // if Id was changed in the table.
            updateCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Id, DbType.Guid, 0, "Id", DataRowVersion.Original));

            SQLiteCommand insertCommnad = new SQLiteCommand(@"
                INSERT INTO ActiveWindow(
                    WindowLocalStart, 
                    WindowLocalEnd, 
                    Title, 
                    AverageCPUUsage, 
                    CPUOverloadSeconds, 
                    AverageMemoryUsage, 
                    MemoryOverloadSeconds,
	                ProcessFileId,
	                PersonId,
	                ComputerId,
	                InactivitySeconds,
	                PrivateMode,
	                Url,
                    ProcessPID,
                    ProcessStart,
                    Id,
                    UtcWindowStart)
                VALUES (
                    " + SqlParameters.Start + @",
                    " + SqlParameters.End + @",
	                @AWTitle,
	                @AWAverageCPU,
	                @AWCPUOverload,
	                @AWAverageMem,
	                @AWMemOverload,
	                @AWFile,
	                " + SqlParameters.Person + @",
	                " + SqlParameters.Computer + @",
	                @AWInactivity,
	                @AWPrivateMode,
	                @AWUrl,
                    @AWProcessPID,
                    @AWProcessStart,
                    " + SqlParameters.Id + @",
                    @AWUtcStart)");

            // The insert has the same parameters as the update; only Id uses a different row
            // version.
            insertCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Start, DbType.DateTime, 0, "WindowLocalStart", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.End, DbType.DateTime, 0, "WindowLocalEnd", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWUtcStart", DbType.DateTime, 0, "UtcWindowStart", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWTitle", DbType.String, 255, "Title", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWAverageCPU", DbType.Double, 0, "AverageCPUUsage", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWCPUOverload", DbType.Double, 0, "CPUOverloadSeconds", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWAverageMem", DbType.Double, 0, "AverageMemoryUsage", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWMemOverload", DbType.Double, 0, "MemoryOverloadSeconds", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWInactivity", DbType.Double, 0, "InactivitySeconds", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWProcessPID", DbType.Int32, 0, "ProcessPID", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWProcessStart", DbType.DateTime, 0, "ProcessStart", DataRowVersion.Current));            
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWPrivateMode", DbType.Boolean, 0, "PrivateMode", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWFile", DbType.Int32, 0, "ProcessFileId", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Person, DbType.Int32, 0, "PersonId", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Computer, DbType.Int32, 0, "ComputerId", DataRowVersion.Current));
            insertCommnad.Parameters.Add(new SQLiteParameter("@AWUrl", DbType.String, 1024, "Url", DataRowVersion.Current));
            // The insert takes Id from the Current version, which UpdateHandler fills with a new
            // Guid when it is empty.
            insertCommnad.Parameters.Add(new SQLiteParameter(SqlParameters.Id, DbType.Guid, 0, "Id", DataRowVersion.Current));


            return new SQLiteDataAdapter()
            {
                InsertCommand = insertCommnad,
                UpdateCommand = updateCommnad
            };
        }

        /// <summary>
        /// The day range and the owners are taken from added and modified rows only; Update calls
        /// this only when there is one.
        /// </summary>
        int UpdateMultiple(DataTable table, SQLiteDataAdapter adapter)
        {
            // Example: an added row 1 Mar 09:00–10:00 for person 5 and a modified row 2 Mar
            // 08:00–08:30 for person 7 give from 1 Mar 09:00, to 2 Mar 08:30 and persons {5, 7}.
            var from = table.AsEnumerable().Where(aw => aw.RowState != DataRowState.Unchanged && aw.RowState != DataRowState.Deleted)
                .Select(aw => aw.Field<DateTime>("WindowLocalStart")).Min();
            var to = table.AsEnumerable().Where(aw => aw.RowState != DataRowState.Unchanged && aw.RowState != DataRowState.Deleted)
                .Select(aw => aw.Field<DateTime>("WindowLocalEnd")).Max();
            // Grouping leaves each person id only once; the computer ids below are gathered the
            // same way.
            var persons =
                (from aw in table.AsEnumerable()
                 where aw.RowState != DataRowState.Unchanged && aw.RowState != DataRowState.Deleted
                 group aw by aw.Field<int>("PersonId")).Select(personGroup => personGroup.Key).ToArray();
            var computers =
                (from aw in table.AsEnumerable()
                 where aw.RowState != DataRowState.Unchanged && aw.RowState != DataRowState.Deleted
                 group aw by aw.Field<int>("ComputerId")).Select(computerGroup => computerGroup.Key).ToArray();
            return UpdateMultiple(table, adapter, from, to, persons, computers);
        }

        /// <summary>
        /// Returns a RowUpdating handler for one computer, person and day; it lets a row through
        /// only when the row belongs to both and its window touches that day.
        /// </summary>
        protected override EventHandler<RowUpdatingEventArgs> UpdateHandler(int computer, int person, DateTime day)
        {
            return (object sender, RowUpdatingEventArgs e) =>
            {
                // Both day ends are inclusive: for day 5 Mar, a window 4 Mar 23:00–5 Mar 00:30
                // goes on, while one ending 4 Mar 23:59 is skipped.
                if ((int)e.Row["ComputerId"] != computer ||
                    (int)e.Row["PersonId"] != person ||
                    (DateTime)e.Row["WindowLocalStart"] > day.AddDays(1) ||
                    (DateTime)e.Row["WindowLocalEnd"] < day)
                {
                    e.Status = UpdateStatus.SkipCurrentRow;
                }
                else
                {
                    // A new row gets a fresh Guid before it is written, because the insert stores
                    // Id as given; its parameter is already bound from the row, so it gets the Guid too.
                    if (e.Row["Id"] == DBNull.Value)
                    {
                        e.Row["Id"] = Guid.NewGuid();
                        ((IDataParameter)e.Command.Parameters[SqlParameters.Id]).Value = e.Row["Id"];
                    }
                    // Only added or modified rows have their times passed through
                    // StripMilisecondsFractions; unchanged rows are left as read.
                    if (e.Row.RowState != DataRowState.Unchanged)
                    {
                        e.Row["WindowLocalStart"] = StripMilisecondsFractions((DateTime)e.Row["WindowLocalStart"]);
                        e.Row["WindowLocalEnd"] = StripMilisecondsFractions((DateTime)e.Row["WindowLocalEnd"]);
                        if (e.Row["ProcessStart"] != DBNull.Value)
                        {
                            e.Row["ProcessStart"] = StripMilisecondsFractions((DateTime)e.Row["ProcessStart"]);
                        }
                        // The parameters are already bound from the row, so they get the stripped times too.
                        ((IDataParameter)e.Command.Parameters[SqlParameters.Start]).Value = e.Row["WindowLocalStart"];
                        ((IDataParameter)e.Command.Parameters[SqlParameters.End]).Value = e.Row["WindowLocalEnd"];
                        ((IDataParameter)e.Command.Parameters["@AWProcessStart"]).Value = e.Row["ProcessStart"];
                    }
                    // Continue lets the adapter run its command with the values set above.
                    e.Status = UpdateStatus.Continue;
                }
            };
        }

        protected override IEqualityComparer<DataRow> DuplicateComparer()
        {
            return new ActiveWindowComparer();
        }

        /// <summary>
        /// Two rows match when they have the same computer, person, start time and file id.
        /// </summary>
        private class ActiveWindowComparer : IEqualityComparer<DataRow>
        {
            public bool Equals(DataRow x, DataRow y)
            {
                if (x == y)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                // A missing ProcessFileId counts as 0, so two rows with no file match each other
                // and also match a row whose file id is 0.
                var xf = x["ProcessFileId"] != DBNull.Value ? Convert.ToInt32(x["ProcessFileId"]) : 0;
                var yf = y["ProcessFileId"] != DBNull.Value ? Convert.ToInt32(y["ProcessFileId"]) : 0;

                // Start times go through StripMilisecondsFractions first, so rows whose starts
                // differ only in what it removes are equal.
                return ((int)x["ComputerId"] == (int)y["ComputerId"]) &&
                    ((int)x["PersonId"] == (int)y["PersonId"]) &&
                    (StripMilisecondsFractions((DateTime)x["WindowLocalStart"]) == 
                    StripMilisecondsFractions((DateTime)y["WindowLocalStart"])) &&
                    (xf == yf); 
            }

            /// <summary>
            /// Leaves out ProcessFileId; this is allowed, because rows equal under Equals still get
            /// the same hash, only more rows share a hash.
            /// </summary>
            public int GetHashCode(DataRow row)
            {
                if (row == null)
                {
                    return 0;
                }
                // Hashing the boxed ints gives the same value as hashing the ints themselves.
                var computerHash = row["ComputerId"].GetHashCode();
                var personHash = row["PersonId"].GetHashCode();
                var startHash = StripMilisecondsFractions((DateTime)row["WindowLocalStart"]).GetHashCode();

                return computerHash ^ personHash ^ startHash;
            }

        }

        protected override string TableName()
        {
            // FillByFiles and FillWindowsWithNoFile build their SQL with this name; the other
            // queries spell ActiveWindow directly.
            return "ActiveWindow";
        }
    }
}
