using System;
using System.Data;

namespace Mimerex.Monitoring
{
    /// <summary>
    /// Typed DataSet of the agent data written to the day files: the ActiveWindow and Process
    /// tables, with the columns of DataFile.CreateNewLocal.
    /// </summary>
    public partial class AgentDataProcess : DataSet
    {
        private ActiveWindowDataTable tableActiveWindow;
        private ProcessDataTable tableProcess;

        public AgentDataProcess()
        {
            DataSetName = "AgentDataProcess";
            tableActiveWindow = new ActiveWindowDataTable();
            Tables.Add(tableActiveWindow);
            tableProcess = new ProcessDataTable();
            Tables.Add(tableProcess);
        }

        public ActiveWindowDataTable ActiveWindow
        {
            get { return tableActiveWindow; }
        }

        public ProcessDataTable Process
        {
            get { return tableProcess; }
        }

        /// <summary>
        /// Reads a typed value; DBNull throws StrongTypingException, as in generated DataSets.
        /// </summary>
        internal static T Get<T>(DataRow row, string column)
        {
            try
            {
                return (T)row[column];
            }
            catch (InvalidCastException e)
            {
                throw new StrongTypingException(String.Format("The value for column '{0}' in table '{1}' is DBNull.", column, row.Table.TableName), e);
            }
        }

        public partial class ActiveWindowDataTable : TypedTableBase<ActiveWindowRow>
        {
            public ActiveWindowDataTable()
            {
                TableName = "ActiveWindow";
                Columns.Add("Id", typeof(Guid));
                Columns.Add("WindowLocalStart", typeof(DateTime));
                Columns.Add("UtcWindowStart", typeof(DateTime));
                Columns.Add("WindowLocalEnd", typeof(DateTime));
                Columns.Add("Title", typeof(string));
                Columns.Add("AverageCPUUsage", typeof(double)).DefaultValue = 0.0;
                Columns.Add("CPUOverloadSeconds", typeof(double)).DefaultValue = 0.0;
                Columns.Add("AverageMemoryUsage", typeof(double)).DefaultValue = 0.0;
                Columns.Add("MemoryOverloadSeconds", typeof(double)).DefaultValue = 0.0;
                Columns.Add("ProcessFileId", typeof(int));
                Columns.Add("PersonId", typeof(int));
                Columns.Add("ComputerId", typeof(int));
                Columns.Add("InactivitySeconds", typeof(double)).DefaultValue = 0.0;
                Columns.Add("PrivateMode", typeof(bool));
                Columns.Add("Url", typeof(string));
                Columns.Add("ProcessPID", typeof(int));
                Columns.Add("ProcessStart", typeof(DateTime));
            }

            public ActiveWindowRow this[int index]
            {
                get { return (ActiveWindowRow)Rows[index]; }
            }

            public ActiveWindowRow NewActiveWindowRow()
            {
                return (ActiveWindowRow)NewRow();
            }

            public void AddActiveWindowRow(ActiveWindowRow row)
            {
                Rows.Add(row);
            }

            public void RemoveActiveWindowRow(ActiveWindowRow row)
            {
                Rows.Remove(row);
            }

            protected override DataTable CreateInstance()
            {
                return new ActiveWindowDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ActiveWindowRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ActiveWindowRow);
            }
        }

        public partial class ActiveWindowRow : DataRow
        {
            internal ActiveWindowRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public Guid Id
            {
                get { return Get<Guid>(this, "Id"); }
                set { this["Id"] = value; }
            }

            public DateTime WindowLocalStart
            {
                get { return Get<DateTime>(this, "WindowLocalStart"); }
                set { this["WindowLocalStart"] = value; }
            }

            public DateTime UtcWindowStart
            {
                get { return Get<DateTime>(this, "UtcWindowStart"); }
                set { this["UtcWindowStart"] = value; }
            }

            public DateTime WindowLocalEnd
            {
                get { return Get<DateTime>(this, "WindowLocalEnd"); }
                set { this["WindowLocalEnd"] = value; }
            }

            public string Title
            {
                get { return Get<string>(this, "Title"); }
                set { this["Title"] = value; }
            }

            public double AverageCPUUsage
            {
                get { return Get<double>(this, "AverageCPUUsage"); }
                set { this["AverageCPUUsage"] = value; }
            }

            public double CPUOverloadSeconds
            {
                get { return Get<double>(this, "CPUOverloadSeconds"); }
                set { this["CPUOverloadSeconds"] = value; }
            }

            public double AverageMemoryUsage
            {
                get { return Get<double>(this, "AverageMemoryUsage"); }
                set { this["AverageMemoryUsage"] = value; }
            }

            public double MemoryOverloadSeconds
            {
                get { return Get<double>(this, "MemoryOverloadSeconds"); }
                set { this["MemoryOverloadSeconds"] = value; }
            }

            public int PersonId
            {
                get { return Get<int>(this, "PersonId"); }
                set { this["PersonId"] = value; }
            }

            public int ComputerId
            {
                get { return Get<int>(this, "ComputerId"); }
                set { this["ComputerId"] = value; }
            }

            public double InactivitySeconds
            {
                get { return Get<double>(this, "InactivitySeconds"); }
                set { this["InactivitySeconds"] = value; }
            }

            public bool PrivateMode
            {
                get { return Get<bool>(this, "PrivateMode"); }
                set { this["PrivateMode"] = value; }
            }

            public string Url
            {
                get { return Get<string>(this, "Url"); }
                set { this["Url"] = value; }
            }

            public int ProcessPID
            {
                get { return Get<int>(this, "ProcessPID"); }
                set { this["ProcessPID"] = value; }
            }

            public DateTime ProcessStart
            {
                get { return Get<DateTime>(this, "ProcessStart"); }
                set { this["ProcessStart"] = value; }
            }
        }

        public partial class ProcessDataTable : TypedTableBase<ProcessRow>
        {
            public ProcessDataTable()
            {
                TableName = "Process";
                Columns.Add("ProcessStart", typeof(DateTime));
                Columns.Add("Pid", typeof(int));
                Columns.Add("ComputerId", typeof(int));
                Columns.Add("PersonId", typeof(int));
                Columns.Add("FileId", typeof(int));
            }

            protected override DataTable CreateInstance()
            {
                return new ProcessDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ProcessRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(ProcessRow);
            }
        }

        public partial class ProcessRow : DataRow
        {
            internal ProcessRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public DateTime ProcessStart
            {
                get { return Get<DateTime>(this, "ProcessStart"); }
                set { this["ProcessStart"] = value; }
            }

            public int Pid
            {
                get { return Get<int>(this, "Pid"); }
                set { this["Pid"] = value; }
            }

            public int FileId
            {
                get { return Get<int>(this, "FileId"); }
                set { this["FileId"] = value; }
            }
        }
    }
}
