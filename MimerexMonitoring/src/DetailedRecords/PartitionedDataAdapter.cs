/*
 * Base for adapters that keep detailed records as one compressed SQLite file per computer, person
 * and day in a server or portal folder. Each operation first selects files by matching their names
 * against computer, person and day filters. For each file it downloads a temp copy through
 * DataFile, opens it with Julian-day dates, and runs a fill, scalar, command or adapter update. It
 * then writes the copy back with DeleteLocal when the operation changed or may have changed it, or
 * drops it with CleanupLocal. Derived classes supply the table name, the update handler and the
 * duplicate comparer used for each file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mimerex.Global;
using Mimerex.Monitoring.Resources;

namespace Mimerex.Monitoring.DetailedRecords
{
    public abstract class PartitionedDataAdapter
    {
        /// <summary>
        /// Chooses ServerFolderPath or Properties.Current.PortalFolderPath in GetAllFiles and
        /// GetRemotePath.
        /// </summary>
        public bool IsServer;
        /// <summary>
        /// Static, so the value the first instance reads is reused by all later instances.
        /// </summary>
        private static string _serverFolderPath;

        public PartitionedDataAdapter(bool isServer)
        {
            IsServer = isServer;
        }

        protected string ServerFolderPath
        {
            get
            {
                if (_serverFolderPath == null)
                    _serverFolderPath = Properties.Current.ServerFolderPath;
                return _serverFolderPath;
            }
        }


        public bool ClearBeforeFill = true;
        /// <summary>
        /// Each file gets its own copy of every row but deleted ones, which the adapters have no
        /// command for, so the same rows are offered to every matching file; the duplicate filter
        /// and update handler decide what each file keeps.
        /// </summary>
        protected int UpdateMultiple(DataTable table, SQLiteDataAdapter adapter, DateTime startDate, DateTime endDate, int[] persons, int[] computers)
        {
            int rows = 0;
            // When both filters are set, the list holds a file for every computer, person and day,
            // even if none exists yet. DownloadAndUpdate then creates the missing ones.
            DataFile[] filesList = GetFilesList(persons, computers, startDate, endDate);
            foreach (DataFile file in filesList)
            {
                // Clone copies only the schema. ImportRow keeps each row's state and original
                // values, so Added and Modified rows stay pending in the copy and the caller's
                // table is not changed by the update.
                DataTable copy = table.Clone();
                foreach (DataRow row in table.Rows)
                    if (row.RowState != DataRowState.Deleted)
                        copy.ImportRow(row);
                rows += DownloadAndUpdate(file, copy, adapter);
            }
            return rows;
        }
        /// <summary>
        /// Returns the number of rows the adapter wrote to this one file, or 0 for a null file.
        /// </summary>
        protected int DownloadAndUpdate(DataFile file, DataTable table, SQLiteDataAdapter adapter)
        {
            if (file == null)
                return 0;
            int rows = 0;

            try
            {
                try
                {
                    // Passing true creates a missing file with an empty schema so new rows can be
                    // inserted. An IOException returns 0, and the finally still cleans up.
                    file.DownloadLocal(true);
                }
                catch (IOException)
                {
                    return 0;
                }

                SQLiteConnectionStringBuilder cb = new SQLiteConnectionStringBuilder();
                cb.DataSource = file.LocalPath;
                cb.FailIfMissing = true;
                cb.DateTimeFormat = SQLiteDateFormats.JulianDay;
                using (SQLiteConnection con = new SQLiteConnection(cb.ConnectionString))
                {
                    con.Open();
                    // The adapter's insert and update commands are bound to this file only for
                    // this call and unbound afterwards, so one adapter can serve one file after
                    // another.
                    adapter.InsertCommand.Connection = con;
                    adapter.UpdateCommand.Connection = con;

                    EventHandler<RowUpdatingEventArgs> updateHandler =
                        UpdateHandler(file.Computer, file.Person, file.Day);

                    DataTable existingRows = new DataTable();
                    using (SQLiteCommand command = new SQLiteCommand("select * from " + TableName(), con))
                    {
                        IDataReader reader = command.ExecuteReader();
                        existingRows.Load(reader, LoadOption.OverwriteChanges);
                        reader.Close();
                    }

                    // Except also drops repeats within table, because it yields each element once
                    // under the comparer. For example, three incoming rows, one equal to a stored
                    // row and two equal to each other, leave one row.
                    DataRow[] filteredDuplicates = table.AsEnumerable().Except(existingRows.AsEnumerable(), DuplicateComparer()).ToArray();

                    // The handler receives this file's computer, person and day and is detached
                    // right after, so the next file gets its own handler.
                    adapter.RowUpdating += updateHandler;
                    rows += adapter.Update(filteredDuplicates);
                    adapter.RowUpdating -= updateHandler;

                    adapter.InsertCommand.Connection = null;
                    adapter.UpdateCommand.Connection = null;
                    con.Close();
                }
            }
            finally
            {
                // Only files that received rows are recompressed. Otherwise the temp copy, even a
                // newly created one, is thrown away and no remote file appears.
                if (rows > 0)
                    file.DeleteLocal();
                else
                    file.CleanupLocal();
            }

            return rows;
        }

        public abstract int Update(DataTable table);

        protected int FillFromMultiple(DataTable dataTable, SQLiteCommand selectCommand, DataFile[] files, int limit = -1)
        {
            int rowsAffected = 0;
            foreach (DataFile file in files)
            {
                rowsAffected += DownloadAndFill(file, dataTable, selectCommand);
                // The check runs after a whole file is loaded, so the total can pass the limit.
                // With a limit of 100 and files of 60 and 70 rows, it returns 130 and skips later
                // files. A limit of 0 or below means no limit.
                if (limit > 0 && rowsAffected >= limit)//too much in memory, not posible to order by and limit
                    break;
            }
            return rowsAffected;
        }

        protected object DonwloadAndExecuteScalar(DataFile file, SQLiteCommand selectCommand, bool expectChange)
        {
            SQLiteConnectionStringBuilder cb = new SQLiteConnectionStringBuilder();
            object result = null;
            try
            {
                try
                {
                    // Passing false means a missing or unreadable file returns null without
                    // creating anything.
                    file.DownloadLocal(false);
                }
                catch (IOException)
                {
                    return null;
                }
                catch (DataFileDoesntExistException)
                {
                    return null;
                }

                cb.DataSource = file.LocalPath;
                cb.FailIfMissing = true;
                cb.DateTimeFormat = SQLiteDateFormats.JulianDay;
                using (SQLiteConnection con = new SQLiteConnection(cb.ConnectionString))
                {
                    con.Open();
                    selectCommand.Connection = con;
                    result = selectCommand.ExecuteScalar();
                    selectCommand.Connection = null;
                }
            }
            finally
            {
                // expectChange decides whether the copy is recompressed, and DeleteLocal still
                // skips the write when the write times match.
                if (expectChange)
                    file.DeleteLocal();
                else
                    file.CleanupLocal();
            }


            return result;
        }

        protected int DownloadAndFill(DataFile file, DataTable dataTable, SQLiteCommand selectCommand)
        {
            SQLiteConnectionStringBuilder cb = new SQLiteConnectionStringBuilder();
            int rows = 0;
            try
            {
                try
                {
                    file.DownloadLocal(false);
                }
                catch (IOException)
                {
                    return 0;
                }
                catch (DataFileDoesntExistException)
                {
                    return 0;
                }

                cb.DataSource = file.LocalPath;
                cb.FailIfMissing = true;
                cb.DateTimeFormat = SQLiteDateFormats.JulianDay;
                using (SQLiteConnection con = new SQLiteConnection(cb.ConnectionString))
                {
                    con.Open();
                    selectCommand.Connection = con;
                    SQLiteDataAdapter fillAdapter = new SQLiteDataAdapter(selectCommand);
                    // Fill adds to the rows already in dataTable, so calling this for each file
                    // gathers all files into one table.
                    rows = fillAdapter.Fill(dataTable);
                    selectCommand.Connection = null;
                }
            }
            finally
            {
                // Reads never write back.
                file.CleanupLocal();
            }
            return rows;
        }

        protected DataFile[] GetFilesList(int[] persons, int[] computers)
        {
            List<DataFile> fileList = new List<DataFile>();
            string[] files = GetAllFiles();
            // Builds, for example, "^(3|5)_[0-9]*_" for computers 3 and 5 with no persons. A null
            // or empty filter matches any number.
            string rxstr = "^";
            if (computers == null || computers.Length == 0)
                rxstr += "[0-9]*";
            else
            {
                rxstr += "(";
                foreach (int c in computers)
                    rxstr += c + "|";
                rxstr = rxstr.Substring(0, rxstr.Length - 1) + ")";
            }
            rxstr += "_";
            if (persons == null || persons.Length == 0)
                rxstr += "[0-9]*";
            else
            {
                rxstr += "(";
                foreach (int c in persons)
                    rxstr += c + "|";
                rxstr = rxstr.Substring(0, rxstr.Length - 1) + ")";
            }
            rxstr += "_";
            // Any day part without a dot is accepted, so this overload selects by computer and
            // person only.
            Regex rx = new Regex(rxstr + "[^\\.]*" + Regex.Escape(".s3db") + "$");
            fileList.AddRange(from file in files where rx.Match(file).Success select new DataFile(file));
            foreach (DataFile file in fileList)
                GetRemotePath(file);
            return fileList.ToArray();
        }

        protected DataFile[] GetFilesList(int[] persons, int[] computers, DateTime utcFrom, DateTime utcTo)
        {
            List<DataFile> fileList = new List<DataFile>();
            // With both filters set, names are generated directly, including days that have no
            // file. Otherwise only files present in the folder are matched, one day at a time.
            if (computers != null && computers.Length != 0 && persons != null && persons.Length != 0)
                fileList.AddRange(GetFilesListWithPersonComputer(persons, computers, utcFrom, utcTo));
            else
            {
                string[] files = GetAllFiles();
                string rxstr = "^";
                if (computers == null || computers.Length == 0)
                    rxstr += "[0-9]*";
                else
                {
                    rxstr += "(";
                    foreach (int c in computers)
                        rxstr += c + "|";
                    rxstr = rxstr.Substring(0, rxstr.Length - 1) + ")";
                }
                rxstr += "_";
                if (persons == null || persons.Length == 0)
                    rxstr += "[0-9]*";
                else
                {
                    rxstr += "(";
                    foreach (int c in persons)
                        rxstr += c + "|";
                    rxstr = rxstr.Substring(0, rxstr.Length - 1) + ")";
                }
                rxstr += "_";
                // Every calendar day from utcFrom through utcTo is included, but a midnight utcTo
                // leaves out its own day, as in GetFilesListWithPersonComputer.
                for (DateTime d = utcFrom; d.Date <= utcTo.Date && d.Date != utcTo; d = d.AddDays(1))
                {
                    // Builds one regex per day. For example, utcFrom at 10:00 on day D and utcTo
                    // at 00:00 on D+2 give patterns for D and D+1.
                    Regex rx = new Regex(rxstr + d.Date.ToString("yyyy-MM-dd") + Regex.Escape(".s3db") + "$");
                    fileList.AddRange(from file in files where rx.Match(file).Success select new DataFile(file));
                }
            }
            foreach (DataFile file in fileList)
                GetRemotePath(file);
            return fileList.ToArray();
        }

        /// <summary>
        /// Files whose names do not match the pattern or the filters are left out.
        /// </summary>
        protected DataFile[] GetFilesList(int[] persons, int[] computers, DateTime utcTo)
        {
            List<DataFile> fileList = new List<DataFile>();
            string[] files = GetAllFiles();
            string rxstr = "^";
            if (computers == null || computers.Length == 0)
                rxstr += "[0-9]*";
            else
            {
                rxstr += "(";
                foreach (int c in computers)
                    rxstr += c + "|";
                rxstr = rxstr.Substring(0, rxstr.Length - 1) + ")";
            }
            rxstr += "_";
            if (persons == null || persons.Length == 0)
                rxstr += "[0-9]*";
            else
            {
                rxstr += "(";
                foreach (int c in persons)
                    rxstr += c + "|";
                rxstr = rxstr.Substring(0, rxstr.Length - 1) + ")";
            }
            // Anchored at both ends, so other .s3db names in the folder are skipped rather than
            // parsed.
            rxstr += "_([0-9]{4}-[0-9]{2}-[0-9]{2})\\.s3db$";
            Regex rx = new Regex(rxstr);
            foreach (string file in files)
            {
                Match m = rx.Match(file);
                if (!m.Success)
                    continue;
                DateTime day = DateTime.ParseExact(m.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                DataFile dataFile = new DataFile(file);
                // Day is midnight, so a file dated on utcTo's own day is kept whatever time utcTo
                // carries.
                if (day <= utcTo)
                    fileList.Add(dataFile);
                this.GetRemotePath(dataFile);
            }
            return fileList.ToArray();
        }

        protected DataFile[] GetAllFilesList()
        {
            List<DataFile> fileList = new List<DataFile>();
            string[] files = GetAllFiles();
            // Every .s3db name in the folder is parsed, so one that does not follow the
            // computer_person_day layout makes the DataFile constructor throw.
            foreach (string file in files)
            {
                DataFile dataFile = new DataFile(file);
                GetRemotePath(dataFile);
                fileList.Add(dataFile);
            }
            return fileList.ToArray();
        }

        private DataFile[] GetFilesListWithPersonComputer(int[] persons, int[] computers, DateTime utcFrom, DateTime utcTo)
        {
            List<DataFile> files = new List<DataFile>();
            foreach (int com in computers)
            {
                foreach (int per in persons)
                {
                    // Yields computers × persons × days entries, so 2 computers, 3 persons and 2
                    // days give 12, none checked for existence.
                    for (DateTime d = utcFrom; d.Date <= utcTo.Date; d = d.AddDays(1))
                    {
                        // Compares with utcTo including its time, so a midnight utcTo leaves out
                        // its own day.
                        if (d.Date == utcTo)
                            break;
                        files.Add(new DataFile(com, per, d.Date));
                    }
                }
            }
            return files.ToArray();
        }

        protected string[] GetAllFiles()
        {
            if (Properties.Current.IsInAzure)
                return GetAllFilesAzure();

            List<string> files = new List<string>();
            // Returns only names, not paths. GetRemotePath rebuilds the full path from the same
            // folder choice.
            DirectoryInfo di = new DirectoryInfo(this.IsServer ? ServerFolderPath : Properties.Current.PortalFolderPath);
            foreach (FileInfo file in di.GetFiles("*.s3db", SearchOption.TopDirectoryOnly))
                files.Add(file.Name);
            return files.ToArray();
        }

        protected string[] GetAllFilesAzure()
        {
            throw new AzureNotSupportedException();
        }

        /// <summary>
        /// Must run before any download, because DataFile.DownloadLocal reads RemotePath.
        /// </summary>
        protected void GetRemotePath(DataFile file)
        {
            if (file == null)
                return;
            if (!Properties.Current.IsInAzure)
                file.RemotePath = Path.Combine(this.IsServer ? ServerFolderPath : Properties.Current.PortalFolderPath, file.Name);
            else
            {
                throw new AzureNotSupportedException();
            }
        }

        protected void DeleteMultiple(DateTime toDay)
        {
            // With no filters and only an end day, every file dated on or before toDay's day is
            // deleted.
            DataFile[] filesList = GetFilesList(null, null, toDay);
            foreach (DataFile file in filesList)
            {
                try
                {
                    file.DeleteRemote();
                }
                catch (IOException ioe)
                {
                    // A file that cannot be deleted is logged and skipped, while other exceptions
                    // end the loop.
                    Log.LogWarning(string.Format(Localization.CannotDelete, file.Name, ioe.Message), Log.EventId.DetailedData);
                }
            }
        }

        public abstract void Delete(DateTime toDay);

        protected int ExecuteMultiple(SQLiteCommand command, DataFile[] files)
        {
            int rows = 0;
            foreach (DataFile file in files)
                rows += DownloadAndExecute(command, file);
            return rows;
        }

        private int DownloadAndExecute(SQLiteCommand command, DataFile file)
        {
            SQLiteConnectionStringBuilder cb = new SQLiteConnectionStringBuilder();
            int rows = 0;
            try
            {
                try
                {
                    // A missing file is skipped and returns 0 rather than being created.
                    file.DownloadLocal(false);
                }
                catch (IOException)
                {
                    return 0;
                }
                catch (DataFileDoesntExistException)
                {
                    return 0;
                }

                cb.DataSource = file.LocalPath;
                cb.FailIfMissing = true;
                cb.DateTimeFormat = SQLiteDateFormats.JulianDay;
                using (SQLiteConnection con = new SQLiteConnection(cb.ConnectionString))
                {
                    con.Open();
                    command.Connection = con;
                    rows = command.ExecuteNonQuery();
                    command.Connection = null;
                }
            }
            finally
            {
                // The copy is written back only when rows were affected. A statement that reports
                // 0, such as one matching nothing, leaves the remote file as it was.
                if (rows != 0)
                    file.DeleteLocal();
                else
                    file.CleanupLocal();
            }
            return rows;
        }

        protected abstract SQLiteDataAdapter PrepareAdapter();
        /// <summary>
        /// Called once per file in DownloadAndUpdate with that file's computer, person and day.
        /// </summary>
        protected abstract EventHandler<RowUpdatingEventArgs> UpdateHandler(int computer, int person, DateTime day);
        /// <summary>
        /// Used by Except, which hashes rows, so rows that compare equal must also give equal hash
        /// codes.
        /// </summary>
        protected abstract IEqualityComparer<DataRow> DuplicateComparer();
        /// <summary>
        /// Concatenated into a select statement as it is.
        /// </summary>
        protected abstract string TableName();

        protected abstract DataTable CreateEmptyTable();

        static internal DateTime StripMilisecondsFractions(DateTime d)
        {
            // 100000 ticks are 10 ms, so 0.1234567 s (1234567 ticks) becomes 0.12 s. Kind is kept.
            return new DateTime(d.Ticks - d.Ticks % 100000, d.Kind);
        }

        static internal DateTime StripMiliseconds(DateTime d)
        {
            // Truncates to whole seconds, so 12:00:05.9 becomes 12:00:05, keeping Kind.
            return new DateTime(d.Ticks - d.Ticks % TimeSpan.TicksPerSecond, d.Kind);
        }

        internal static double ConvertToJulian(DateTime Date)
        {
            // Gives the same Julian-day number form as the JulianDay DateTimeFormat set on every
            // connection here.
            return SQLiteConvert.ToJulianDay(Date);
        }
    }
}
