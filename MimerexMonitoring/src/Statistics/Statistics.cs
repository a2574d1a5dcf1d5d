/*
 * Rebuilds the per-day statistics rows in tPreComputedDay from active-window records, inside one
 * SQL transaction. The public RecomputeDay deletes the old rows that match the filters, then
 * recomputes each day. It gets the active windows either by querying them day by day or by walking
 * ActiveWindowFiles. The core private RecomputeDay trims those windows to work-time periods, keeps
 * only known computers, persons and wanted products, groups them by computer, person, product,
 * private mode and host, sums the figures and inserts one row per group. UpdateUnUsedFiles resets
 * the Monitoring flag on tblFile. GetSafeHost reduces a URL to the host that is stored in the Web
 * column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Mimerex.Monitoring.Statistics;
using Mimerex.Monitoring.Statistics.StatsTableAdapters;
using Mimerex.Monitoring.DetailedRecords;
using static Mimerex.Monitoring.AgentDataProcess;

namespace Mimerex.Monitoring.Statistics
{
    /// <summary>
    /// Server-side class that computes statistics from raw tables
    /// </summary>
    /// When using detailed data records, statistics are periodically recomputed using raw data and stored
    /// in a tailored format.
    public class Statistics
    {
        /// <summary>
        /// Passed unchanged to each ActiveWindowDataAdapter this class creates.
        /// </summary>
        private bool _isServer;

        public Statistics(bool isServer)
        {
            _isServer = isServer;
        }

        /// <summary>
        /// Recompute statistics for the day range and the selected users and computers,
        /// based on the detailed records.
        /// </summary>
        /// <remarks>
        /// It recomputes the statistics for the days. All old statistics are removed before.
        /// </remarks>
        /// <param name='computerId'>
        /// The computer for which to recompute the records ( NULL -> all )
        /// </param>
        /// <param name='personId'>
        /// The user for which to recompute the records ( NULL -> all )
        /// </param>
        public void RecomputeDay(SqlConnection con, SqlTransaction tran, int? computerId, int? personId, DateTime? from, DateTime? to, int?[] products, DateTime? endTimeout = null)
        {
            // With no connection the call silently does nothing: no rows are deleted or
            // recomputed.
            if (con == null)
                return;

            // When the caller supplies tran, this method never commits or rolls it back; it only
            // ends a transaction it began itself.
            var transaction = tran ?? con.BeginTransaction();

            // The connection and transaction are stored on DetailedRecords.Properties.Current
            // before any query runs, and they are not reset afterwards, so they remain set after
            // this method returns.
            DetailedRecords.Properties.Current.Connection = con;
            DetailedRecords.Properties.Current.Transaction = transaction;

            try
            {
                // Read once here and passed to every per-day recompute, so the setting stays the
                // same for the whole range.
                var useWorkTime = CheckWorkTimeEnabled(con, transaction);

                // delete old stats, if they exist
                DeleteOldStats(con, transaction, from, to, computerId, personId, products);

                // Null entries are dropped. A filter of only nulls gives an empty array, not null,
                // so the core filter then keeps only windows with no product. This matches the
                // "ProductId IS NULL" rows that DeleteOldStats removes for that filter.
                int[] productIds = null;
                if (products != null && products.Length != 0)
                    productIds = products.Where(prod => prod != null).Select(prod => prod.Value).ToArray();

                // Days are walked from the date of from through the date of to, inclusive. For
                // example, from the 3rd at 15:00 to the 5th at 08:00 gives the 3rd, 4th and 5th,
                // because the loop stops before the 6th at 00:00.
                if (from.HasValue && to.HasValue)
                {
                    // recompute for each day
                    for (var day = from.Value.Date; day < to.Value.Date.AddDays(1); day = day.AddDays(1))
                        RecomputeDay(con, transaction, computerId, personId, day, useWorkTime, productIds);
                }
                else
                {
                    // With an open bound, the person and computer filters are handed to
                    // ActiveWindowFiles, and each item it yields supplies its own day and window
                    // table.
                    var activeWindowsFiles = new ActiveWindowFiles(from, to, personId, computerId);

                    foreach (ActiveWindowFiles.DataTableDescr file in activeWindowsFiles)
                    {
                        RecomputeDay(con, transaction, file.Day, useWorkTime, file.Table, productIds);
                    }
                }

                // Committed only when this method owns the transaction; otherwise the caller
                // decides.
                if (tran == null)
                    transaction.Commit();
            }
            catch (Exception)
            {
                // The rollback also discards the deletions made by DeleteOldStats, so old rows are
                // never lost without their replacements.
                if (tran == null)
                    transaction.Rollback();
                // Rethrown unchanged so the caller sees the original exception after the rollback.
                throw;
            }
        }

        /// <summary>
        /// Clears the Monitoring flag on every file not listed in tUnassignedProcess, then sets it
        /// to 1 for each file id found in the process data. The order matters: a file that was just
        /// cleared ends at 1 if a process uses it.
        /// </summary>
        public void UpdateUnUsedFiles(SqlConnection con, SqlTransaction tran)
        {
            if (con == null)
                return;

            var pda = new ProcessDataAdapter(true);
            var procDT = new ProcessDataTable();
            pda.FillAllFileIds(procDT);
            // Select and Distinct are deferred, so the distinct ids are produced only when the
            // loop below enumerates them.
            var fileIdOfProcess = procDT.Select(procRow => procRow.FileId).Distinct();

            // Files referenced by tUnassignedProcess are not touched by this statement and keep
            // their current flag.
            using (var clearCommand = new SqlCommand("UPDATE tblFile SET Monitoring = 0 WHERE intFileId NOT IN (SELECT UniqueFileId FROM tUnassignedProcess)", con, tran))
            {
                clearCommand.ExecuteNonQuery();
            }

            foreach (var fileId in fileIdOfProcess)
            {
                // One UPDATE is issued per distinct file id, so the number of round trips grows
                // with the number of files.
                using (var setCommand = new SqlCommand("UPDATE tblFile SET Monitoring = 1 WHERE intFileId = @fileId", con, tran))
                {
                    setCommand.Parameters.Add("@fileId", SqlDbType.Int).Value = fileId;
                    setCommand.ExecuteNonQuery();
                }
            }
        }

        private void RecomputeDay(SqlConnection con, SqlTransaction tran, int computer, DateTime day)
        {
            // The work-time setting is read again on each call to this overload, and all persons
            // are included.
            var useWorkTime = CheckWorkTimeEnabled(con, tran);
            RecomputeDay(con, tran, computer, null, day, useWorkTime);
        }

        /// <summary>
        /// Loads the active windows of a single day, passing a one-element id array for each given
        /// person or computer and null otherwise, then hands the table to the core overload.
        /// </summary>
        private void RecomputeDay(SqlConnection con, SqlTransaction tran, int? computer, int? person, DateTime day, bool useWorkTime, int[] productIds = null)
        {
            var activeWindowAdapter = new ActiveWindowDataAdapter(_isServer);
            DataTable activeWTable = new AgentDataProcess.ActiveWindowDataTable();
            activeWindowAdapter.FillByUserComputer(activeWTable,
                person.HasValue ? new int[] { person.Value } : null,
                computer.HasValue ? new int[] { computer.Value } : null,
                day, day);
            RecomputeDay(con, tran, day, useWorkTime, activeWTable, productIds);
        }

        // Recompute the precomputed day statistics (tPreComputedDay) from the active windows
        // of the day, split by the work time periods (tWorkTimeSnapshot)
        private void RecomputeDay(SqlConnection con, SqlTransaction transaction, DateTime day, bool useWorkTime, DataTable activeWTable, int[] productIds)
        {
            // Exclusive end of the day, used as the upper clamp when trimming work periods.
            var toDate = day.AddDays(1);
            var workTimeSnapshot = new Stats.tWorkTimeSnapshotDataTable();
            var fileAdapter = new tblFileTableAdapter();

            fileAdapter.Connection = con;
            fileAdapter.Transaction = transaction;

            var workTimeAdapter = new tWorkTimeSnapshotTableAdapter();
            workTimeAdapter.Connection = con;
            workTimeAdapter.Transaction = transaction;

            // With work time disabled, a single period spanning the whole day is used instead. Its
            // liPersonId is left unset, which the person test in the query treats as matching any
            // person, so every window of the day counts.
            if (useWorkTime)
                workTimeAdapter.FillByDate(workTimeSnapshot, day, day.AddDays(1));
            else
                FillWithFakeWorkTime(workTimeSnapshot, day, day.AddDays(1));

            //1. Get all computers
            var computerIds = new List<int>();
            // The reader must be closed before cmd is reused for the person query, because the
            // connection cannot serve a second reader while one is open.
            var cmd = new SqlCommand("select iComputerId from tComputer", con, transaction);
            var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                computerIds.Add((int)rdr["iComputerId"]);
            rdr.Close();

            //2. Get all active users
            List<int> personIds = activeWTable.AsEnumerable().Select(aw => aw.Field<int>("PersonId")).Distinct().ToList();
            // The ids are ints, so the joined text holds only digits and commas. An empty table
            // gives an empty string; the person query is then skipped, personIdsList stays empty,
            // and the known-person filter drops every window, so no row is written.
            var personIdsStr = string.Join(",", personIds.ToArray());
            var personIdsList = new List<int>();
            // Persons that appear in the windows but no longer exist in tPerson end up missing
            // from personIdsList, and their windows are excluded.
            if (!string.IsNullOrEmpty(personIdsStr))
            {
                cmd.CommandText = String.Format("select iPersonId from tPerson where iPersonId in ({0})", personIdsStr);
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                    personIdsList.Add((int)rdr["iPersonId"]);
                rdr.Close();
            }

            //3. Compute preStats results
            var preStats = workTimeSnapshot
                .AsEnumerable()

                    // Select all worktime periods that intersect the day
                    .Where(wts => wts.dStart <= toDate && wts.dStop >= day)

                    // Trim the worktime period to the day
                    .Select(wts => new
                    {
                        // The maximum of the day start and the wts start time
                        dStart = wts.dStart < day ? day : wts.dStart,

                        // The minimum of the day end and the wts end time
                        dStop = wts.dStop > toDate ? toDate : wts.dStop,

                        // The person of the wts
                        PersonId = wts.IsliPersonIdNull() ? (int?)null : wts.liPersonId
                    })

                    // Expand to the active windows that intersect the worktime period,
                    // belong to its person (if any) and have a process or are private
                    .SelectMany(wt => activeWTable
                        .AsEnumerable()
                            .Where(aw => aw.Field<DateTime>("UtcWindowStart") <= wt.dStop && ActiveWindowUtcEnd(aw) >= wt.dStart &&
                                (wt.PersonId == null || aw.Field<int>("PersonId") == wt.PersonId) &&
                                (aw.Field<bool>("PrivateMode") || aw.Field<int?>("ProcessPID") != null))

                            // The active window trimmed left and right by the work period
                            .Select(aw => new
                            {
                                Elapsed = (ActiveWindowUtcEnd(aw) - aw.Field<DateTime>("UtcWindowStart")).TotalSeconds,
                                ElapsedTrimmed = ((ActiveWindowUtcEnd(aw) > wt.dStop ? wt.dStop : ActiveWindowUtcEnd(aw)) -
                                    (aw.Field<DateTime>("UtcWindowStart") < wt.dStart ? wt.dStart : aw.Field<DateTime>("UtcWindowStart"))).TotalSeconds,
                                Ratio = (ActiveWindowUtcEnd(aw) - aw.Field<DateTime>("UtcWindowStart")).TotalSeconds == 0 ? 0 :
                                    ((ActiveWindowUtcEnd(aw) > wt.dStop ? wt.dStop : ActiveWindowUtcEnd(aw)) -
                                    (aw.Field<DateTime>("UtcWindowStart") < wt.dStart ? wt.dStart : aw.Field<DateTime>("UtcWindowStart"))).TotalSeconds /
                                    (ActiveWindowUtcEnd(aw) - aw.Field<DateTime>("UtcWindowStart")).TotalSeconds,
                                ProductId = GetProduct(aw, fileAdapter),
                                Window = new
                                {
                                    WindowLocalStart = aw.Field<DateTime>("WindowLocalStart"),
                                    WindowLocalEnd = aw.Field<DateTime>("WindowLocalEnd"),
                                    Title = aw.Field<string>("Title"),
                                    AverageCPUUsage = aw.Field<double>("AverageCPUUsage"),
                                    CPUOverloadSeconds = aw.Field<double>("CPUOverloadSeconds"),
                                    AverageMemoryUsage = aw.Field<double>("AverageMemoryUsage"),
                                    MemoryOverloadSeconds = aw.Field<double>("MemoryOverloadSeconds"),
                                    FileId = MaybeFileId(aw),
                                    InactivitySeconds = aw.Field<double>("InactivitySeconds"),
                                    PrivateMode = aw.Field<bool>("PrivateMode"),
                                    Url = GetSafeHost(aw.Field<string>("Url")),
                                    PersonId = aw.Field<int>("PersonId"),
                                    ComputerId = aw.Field<int>("ComputerId"),
                                    ProcessPID = aw.Field<int?>("ProcessPID")
                                }
                            }))

                    // Select matching product ids or all product ids if None are given
                    // and only known computers and users
                    .Where(trimmed => (productIds == null || trimmed.ProductId == null ||
                        productIds.Contains((int)trimmed.ProductId)) &&
                        computerIds.Contains(trimmed.Window.ComputerId) && personIdsList.Contains(trimmed.Window.PersonId))

                    // Group the results
                    .GroupBy(trimmed => new { // group by these keys:
                        trimmed.Window.ComputerId,
                        trimmed.Window.PersonId,
                        trimmed.ProductId,
                        trimmed.Window.PrivateMode,
                        trimmed.Window.Url })

                    // Do the sums on each group of by each variable
                    .Select(statsGroup => new
                    {
                        dPreComputedDay = day,
                        nPreComputedDaySecondsElapsed = Math.Round(statsGroup.Sum((a) => a.ElapsedTrimmed), 10),
                        nPreComputedDayUserInactiveSeconds = Math.Round(statsGroup.Sum((a) => a.Ratio * a.Window.InactivitySeconds), 10),
                        nPreComputedDayCpuOverloadSeconds = Math.Round(statsGroup.Sum((a) => a.Ratio * a.Window.CPUOverloadSeconds), 10),
                        nPreComputedDayMemoryOverloadSeconds = Math.Round(statsGroup.Sum((a) => a.Ratio * a.Window.MemoryOverloadSeconds), 10),
                        nPreComputedDayAverageCpuUsage = statsGroup.Sum(a => a.ElapsedTrimmed) == 0 ? 0 : statsGroup.Sum((a) => a.Window.AverageCPUUsage * a.ElapsedTrimmed) / statsGroup.Sum((a) => a.ElapsedTrimmed),
                        nPreComputedDayAverageMemoryUsage = statsGroup.Sum(a => a.ElapsedTrimmed) == 0 ? 0 : statsGroup.Sum((a) => a.Window.AverageMemoryUsage * a.ElapsedTrimmed) / statsGroup.Sum((a) => a.ElapsedTrimmed),
                        ProductId = statsGroup.Key.ProductId,
                        liPreComputedDayComputerId = statsGroup.Key.ComputerId,
                        liPreComputedDayPersonId = statsGroup.Key.PersonId,
                        iPrivateMode = statsGroup.Key.PrivateMode,
                        Web = statsGroup.Key.Url
                    });

            // The query above is deferred, so it runs here, including one product lookup per
            // matching window and period. For example, a window from 08:50 to 09:10 UTC (1200 s)
            // against a period starting at 09:00 gives ElapsedTrimmed 600 and Ratio 0.5. Its 300
            // inactivity seconds then add 150. Average CPU and memory use are weighted by
            // ElapsedTrimmed. A window that overlaps two periods contributes to both. Inclusive
            // bounds let a window that only touches a period count with 0 seconds.
            var dtPreStats = new Stats.tPreComputedDayDataTable();
            foreach (var rstat in preStats)
            {
                var row = dtPreStats.NewtPreComputedDayRow();
                row.dPreComputedDay = rstat.dPreComputedDay;
                row.nPreComputedDaySecondsElapsed = rstat.nPreComputedDaySecondsElapsed;
                row.nPreComputedDayUserInactiveSeconds = rstat.nPreComputedDayUserInactiveSeconds;
                row.nPreComputedDayCpuOverloadSeconds = rstat.nPreComputedDayCpuOverloadSeconds;
                row.nPreComputedDayMemoryOverloadSeconds = rstat.nPreComputedDayMemoryOverloadSeconds;
                row.nPreComputedDayAverageCpuUsage = rstat.nPreComputedDayAverageCpuUsage;
                row.nPreComputedDayAverageMemoryUsage = rstat.nPreComputedDayAverageMemoryUsage;
                row.liPreComputedDayComputerId = rstat.liPreComputedDayComputerId;
                row.liPreComputedDayPersonId = rstat.liPreComputedDayPersonId;
                // The private-mode flag is stored as the integer 1 or 0.
                row.iPrivateMode = rstat.iPrivateMode ? 1 : 0;
                row.Web = rstat.Web;
                // ProductId stays null on rows whose process file has no product or whose window
                // has no process file.
                if (rstat.ProductId != null)
                    row.ProductId = (int)rstat.ProductId;
                dtPreStats.AddtPreComputedDayRow(row);
            }

            var preStatsAdapter = new tPreComputedDayTableAdapter();
            preStatsAdapter.Connection = con;
            preStatsAdapter.Transaction = transaction;
            // Every row in dtPreStats is newly added, so Update inserts them all; the matching old
            // rows were already deleted by DeleteOldStats.
            preStatsAdapter.Update(dtPreStats);
        }

        /// <summary>
        /// Retrieve safe host from url
        /// </summary>
        /// <param name="url">note: might be mhtml:http://..</param>
        /// <returns>string or null if url is empty, unsafe or null</returns>
        public static string GetSafeHost(string url)
        {
            string hostToStore = null; // default return value
            if (string.IsNullOrEmpty(url))
                return null;

            // Chrome URLs come like this (sometimes) : mhtml:http://..
            if (url.StartsWith("mhtml:"))
                url = url.Substring(6);


            try
            {
                // The Uri constructor throws for relative or malformed text, and the catch below
                // turns that into null.
                var uri = new Uri(url);
                var host = uri.Host;
                hostToStore = host;

                if (string.IsNullOrEmpty(host))
                    return null;

                // Any scheme other than http, https or ftp (for example "file") yields null.
                if (uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "ftp")
                    return null;

                if (host.StartsWith("www."))
                    hostToStore = host.Substring(4);
                else if (!uri.IsDefaultPort)
                {
                    host += ":" + uri.Port;
                    hostToStore = host;
                }

                // Truncated to at most 100 characters.
                if (hostToStore.Length > 100)
                    hostToStore = hostToStore.Substring(0, 100);

                return hostToStore;
            }
            catch
            {
                return null;
            }
        }

        /// <returns>True, if the Mon.UseWorkTimeSnapshot property enables to use WorkTimeSnapshot in computing stats</returns>
        private static bool CheckWorkTimeEnabled(SqlConnection con, SqlTransaction transaction)
        {
            var enabled = false;
            // When no row matches, ExecuteScalar returns null and the int unboxing throws. The
            // empty catch turns this, and any query failure, into false.
            using (var cmd = new SqlCommand("select 1 from tProperty where sProperty='Mon.UseWorkTimeSnapshot' and isnull(bPropertyValue,0)=1", con, transaction))
            {
                try
                {
                    enabled = (int)cmd.ExecuteScalar() == 1;
                }
                catch { }
            }
            return enabled;
        }
        
        /// <summary>
        /// Shifts the local end time by the UTC offset measured at the window start. For example,
        /// local start 10:00, UTC start 08:00 and local end 10:30 give 08:30 UTC. The same offset
        /// is applied to both ends of the window.
        /// </summary>
        private static DateTime ActiveWindowUtcEnd(DataRow row)
        {
            var winStart = row.Field<DateTime>("WindowLocalStart");
            var utcStart = row.Field<DateTime>("UtcWindowStart");
            var winEnd = row.Field<DateTime>("WindowLocalEnd");
            return winEnd.Add(utcStart - winStart);
        }

        /// <returns>Product id corresponding to the fileId on given row</returns>
        private static int? GetProduct(DataRow row, tblFileTableAdapter fileAdapter)
        {
            // A window with no process file has no product and skips the table lookup.
            if (row == null || row["ProcessFileId"] == DBNull.Value)
                return null;

            // Issues one FindProduct call through fileAdapter, on the caller's connection and
            // transaction.
            return fileAdapter.FindProduct((int)row["ProcessFileId"]);
        }

        private static int? MaybeFileId(DataRow row)
        {
            // DBNull in ProcessFileId becomes null; otherwise the value is unboxed as an int.
            return row["ProcessFileId"] == DBNull.Value ? (int?)null : (int)row["ProcessFileId"];
        }

        /// <summary>
        /// Fill given object with shifts whole open range
        /// </summary>
        /// <param name="table">Object to fill</param>
        /// <param name="from">range of days must be specify</param>
        /// <param name="to">range of days must be specify</param>
        private static void FillWithFakeWorkTime(Stats.tWorkTimeSnapshotDataTable table, DateTime from, DateTime to)
        {
            // Cleared first, so the table holds exactly this one period afterwards.
            table.Clear();
            var row = table.NewtWorkTimeSnapshotRow();
            row.dStart = from;
            row.dStop = to;
            table.AddtWorkTimeSnapshotRow(row);
        }

        /// <summary>
        /// Delete old records condition(empty condition mean all records)
        /// </summary>
        /// <param name="products">if null all products</param>
        /// <param name="computerId">if null all computers</param>
        /// <param name="personId">if null all people</param>
        private void DeleteOldStats(SqlConnection con, SqlTransaction tran, DateTime? from, DateTime? to, int? computerId, int? personId, int?[] products)
        {
            // With no condition at all, this statement runs as is and deletes every row of
            // tPreComputedDay.
            string sCmd = "delete from tPreComputedDay";
            bool bNoCondition = true;

            // The " where " prefix is added to the command only when at least one condition or
            // product clause has been appended.
            StringBuilder sb = new StringBuilder(" where ");

            DateTime? fromLocal = null;
            DateTime? toLocal = null;

            if (from != null)
            {
                // The lower bound is the start of from's date, inclusive.
                fromLocal = from.Value.Date;
                sb.Append("(dPreComputedDay >= @from) "); bNoCondition = false;
            }

            if (to != null)
            {
                // The upper bound is exclusive: a to of the 5th at 08:00 becomes "< the 6th at
                // 00:00", so the whole 5th is deleted, as the recompute loop covers it.
                toLocal = to.Value.Date.AddDays(1);
                sb.AppendFormat("{0} (dPreComputedDay < @to) ", bNoCondition ? "" : "AND"); bNoCondition = false;
            }

            if (computerId != null)
            {
                // Each condition is prefixed with AND only when an earlier condition exists.
                sb.AppendFormat("{0} (liPreComputedDayComputerId = @computer) ", bNoCondition ? "" : "AND"); bNoCondition = false;
            }

            if (personId != null)
            {
                sb.AppendFormat("{0} (liPreComputedDayPersonId = @person) ", bNoCondition ? "" : "AND"); bNoCondition = false;
            }

            var bNullProducts = true;
            // Product ids are written into the SQL text as int literals, while the other filters
            // use parameters.
            if (products != null && products.Count() > 0)
            {
                var bNullPresent = false;
                sb.AppendFormat("{0} (", bNoCondition ? "" : "AND");
                foreach (var prod in products)
                {
                    if (prod != null)
                    {
                        // Ids are ints written as literals. For {3, 7} or {3, null, 7} the clause becomes
                        // "(ProductId IN (3 ,7 ) OR ProductId IS NULL )"; for {null} alone it is
                        // "( ProductId IS NULL )".
                        sb.AppendFormat("{1}{0} ", ((int)prod).ToString(), bNullProducts ? "ProductId IN (" : ",");
                        bNullProducts = false;
                    }
                    else
                        bNullPresent = true;
                }

                if (!bNullProducts)
                {
                    sb.Append(")");
                    // Rows without a product are recomputed with any product filter, so they go too.
                    sb.Append(" OR ProductId IS NULL ");
                }
                else if (bNullPresent)
                    sb.Append(" ProductId IS NULL ");
                sb.Append(") ");

                // Setting this flag to false forces the product clause to be appended even when no
                // other condition was added.
                bNullProducts = false;
            }

            using (var command = new SqlCommand(sCmd, con, tran))
            {
                // The condition text and parameters are attached only when a where clause was
                // built.
                if (!bNoCondition || !bNullProducts)
                {
                    command.CommandText = command.CommandText + sb.ToString();

                    // All four parameters are always added, with DBNull for missing values.
                    // Parameters that the where text does not reference have no effect on the
                    // statement.
                    command.Parameters.Add("@from", SqlDbType.DateTime).Value = (fromLocal != null) ? (object)fromLocal.Value : DBNull.Value;
                    command.Parameters.Add("@to", SqlDbType.DateTime).Value = (toLocal != null) ? (object)toLocal.Value : DBNull.Value;
                    command.Parameters.Add("@computer", SqlDbType.Int).Value = (computerId != null) ? (object)computerId.Value : DBNull.Value;
                    command.Parameters.Add("@person", SqlDbType.Int).Value = (personId != null) ? (object)personId.Value : DBNull.Value;
                }

                // Allows up to 300 seconds, since a delete over a wide range can touch many rows.
                command.CommandTimeout = 300;
                command.ExecuteNonQuery();
            }
        }
    }
}
