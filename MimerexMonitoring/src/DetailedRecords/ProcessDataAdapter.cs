using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;

namespace Mimerex.Monitoring.DetailedRecords
{
    /// <summary>
    /// Adapter for the Process table of the day files; a process row is stored in the file of its
    /// computer, person and ProcessStart day.
    /// </summary>
    public class ProcessDataAdapter : PartitionedDataAdapter
    {
        public ProcessDataAdapter(bool isServer)
            : base(isServer)
        {
        }

        /// <summary>
        /// Writes the added and modified rows into the files of their computers, persons and days.
        /// </summary>
        public override int Update(DataTable table)
        {
            if (table == null)
                return 0;
            var changed = table.AsEnumerable().Where(p => p.RowState != DataRowState.Unchanged && p.RowState != DataRowState.Deleted && p["ProcessStart"] != DBNull.Value).ToArray();
            if (changed.Length == 0)
                return 0;

            var from = changed.Min(p => p.Field<DateTime>("ProcessStart"));
            // The end is the midnight after the last day, which GetFilesList leaves out.
            var to = changed.Max(p => p.Field<DateTime>("ProcessStart")).Date.AddDays(1);
            var persons = changed.Select(p => p.Field<int>("PersonId")).Distinct().ToArray();
            var computers = changed.Select(p => p.Field<int>("ComputerId")).Distinct().ToArray();
            var count = UpdateMultiple(table, PrepareAdapter(), from, to, persons, computers);
            table.AcceptChanges();
            return count;
        }

        /// <summary>
        /// Reads every process of the one file of this computer, person and day.
        /// </summary>
        public int FillByComputerPersonDay(DataTable table, int computer, int person, DateTime day)
        {
            if (this.ClearBeforeFill)
            {
                table.Clear();
            }
            SQLiteCommand command = new SQLiteCommand("select * from " + TableName());
            return FillFromMultiple(table, command, GetFilesList(new int[] { person }, new int[] { computer }, day.Date, day.Date.AddDays(1)));
        }

        /// <summary>
        /// Reads the distinct FileId of every file; the other columns stay empty.
        /// </summary>
        public int FillAllFileIds(DataTable table)
        {
            if (this.ClearBeforeFill)
            {
                table.Clear();
            }
            SQLiteCommand command = new SQLiteCommand("select distinct FileId from " + TableName());
            return FillFromMultiple(table, command, GetAllFilesList());
        }

        public override void Delete(DateTime toDay)
        {
            DeleteMultiple(toDay);
        }

        protected override DataTable CreateEmptyTable()
        {
            return new AgentDataProcess.ProcessDataTable();
        }

        /// <summary>
        /// Update finds a row by its original computer, person, PID and start and changes its
        /// FileId.
        /// </summary>
        protected override SQLiteDataAdapter PrepareAdapter()
        {
            SQLiteCommand insertCommand = new SQLiteCommand(@"
                INSERT INTO Process(ProcessStart, FileId, Pid, PersonId, ComputerId)
                VALUES (@PStart, @PFile, @PPid, @PPerson, @PComputer)");
            insertCommand.Parameters.Add(new SQLiteParameter("@PStart", DbType.DateTime, 0, "ProcessStart", DataRowVersion.Current));
            insertCommand.Parameters.Add(new SQLiteParameter("@PFile", DbType.Int32, 0, "FileId", DataRowVersion.Current));
            insertCommand.Parameters.Add(new SQLiteParameter("@PPid", DbType.Int32, 0, "Pid", DataRowVersion.Current));
            insertCommand.Parameters.Add(new SQLiteParameter("@PPerson", DbType.Int32, 0, "PersonId", DataRowVersion.Current));
            insertCommand.Parameters.Add(new SQLiteParameter("@PComputer", DbType.Int32, 0, "ComputerId", DataRowVersion.Current));

            SQLiteCommand updateCommand = new SQLiteCommand(@"
                UPDATE Process SET FileId = @PFile
                WHERE ProcessStart = @PStart AND Pid = @PPid AND PersonId = @PPerson AND ComputerId = @PComputer");
            updateCommand.Parameters.Add(new SQLiteParameter("@PFile", DbType.Int32, 0, "FileId", DataRowVersion.Current));
            updateCommand.Parameters.Add(new SQLiteParameter("@PStart", DbType.DateTime, 0, "ProcessStart", DataRowVersion.Original));
            updateCommand.Parameters.Add(new SQLiteParameter("@PPid", DbType.Int32, 0, "Pid", DataRowVersion.Original));
            updateCommand.Parameters.Add(new SQLiteParameter("@PPerson", DbType.Int32, 0, "PersonId", DataRowVersion.Original));
            updateCommand.Parameters.Add(new SQLiteParameter("@PComputer", DbType.Int32, 0, "ComputerId", DataRowVersion.Original));

            return new SQLiteDataAdapter()
            {
                InsertCommand = insertCommand,
                UpdateCommand = updateCommand
            };
        }

        /// <summary>
        /// Skips every row that is not of this computer, person and ProcessStart day.
        /// </summary>
        protected override EventHandler<RowUpdatingEventArgs> UpdateHandler(int computer, int person, DateTime day)
        {
            return (object sender, RowUpdatingEventArgs e) =>
            {
                if ((int)e.Row["ComputerId"] != computer ||
                    (int)e.Row["PersonId"] != person ||
                    e.Row["ProcessStart"] == DBNull.Value ||
                    ((DateTime)e.Row["ProcessStart"]).Date != day.Date)
                {
                    e.Status = UpdateStatus.SkipCurrentRow;
                }
                else
                {
                    if (e.Row.RowState != DataRowState.Unchanged)
                    {
                        e.Row["ProcessStart"] = StripMilisecondsFractions((DateTime)e.Row["ProcessStart"]);
                        // The insert's parameters are already bound from the row (an update finds the row by its original start).
                        if (e.StatementType == StatementType.Insert)
                            ((IDataParameter)e.Command.Parameters["@PStart"]).Value = e.Row["ProcessStart"];
                    }
                    e.Status = UpdateStatus.Continue;
                }
            };
        }

        protected override IEqualityComparer<DataRow> DuplicateComparer()
        {
            return new ProcessComparer();
        }

        /// <summary>
        /// Two rows are the same process when computer, person, PID, start (without fractions) and
        /// file id agree. A null PID or file id counts as 0.
        /// </summary>
        private class ProcessComparer : IEqualityComparer<DataRow>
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
                return ((int)x["ComputerId"] == (int)y["ComputerId"]) &&
                    ((int)x["PersonId"] == (int)y["PersonId"]) &&
                    (IntOrZero(x["Pid"]) == IntOrZero(y["Pid"])) &&
                    (Start(x) == Start(y)) &&
                    (IntOrZero(x["FileId"]) == IntOrZero(y["FileId"]));
            }

            public int GetHashCode(DataRow row)
            {
                if (row == null)
                {
                    return 0;
                }
                return row["ComputerId"].GetHashCode() ^ row["PersonId"].GetHashCode() ^ Start(row).GetHashCode();
            }

            private static int IntOrZero(object value)
            {
                return value != DBNull.Value ? Convert.ToInt32(value) : 0;
            }

            private static DateTime? Start(DataRow row)
            {
                return row["ProcessStart"] != DBNull.Value ? StripMilisecondsFractions((DateTime)row["ProcessStart"]) : (DateTime?)null;
            }
        }

        protected override string TableName()
        {
            return "Process";
        }
    }
}
