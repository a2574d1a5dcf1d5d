using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Mimerex.Monitoring.Statistics
{
    /// <summary>
    /// Typed tables of the statistics: work time periods (tWorkTimeSnapshot) and the precomputed
    /// day statistics (tPreComputedDay).
    /// </summary>
    public partial class Stats : DataSet
    {
        public partial class tWorkTimeSnapshotDataTable : TypedTableBase<tWorkTimeSnapshotRow>
        {
            public tWorkTimeSnapshotDataTable()
            {
                TableName = "tWorkTimeSnapshot";
                Columns.Add("dStart", typeof(DateTime));
                Columns.Add("dStop", typeof(DateTime));
                Columns.Add("liPersonId", typeof(int));
            }

            public tWorkTimeSnapshotRow NewtWorkTimeSnapshotRow()
            {
                return (tWorkTimeSnapshotRow)NewRow();
            }

            public void AddtWorkTimeSnapshotRow(tWorkTimeSnapshotRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new tWorkTimeSnapshotDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new tWorkTimeSnapshotRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(tWorkTimeSnapshotRow);
            }
        }

        public partial class tWorkTimeSnapshotRow : DataRow
        {
            internal tWorkTimeSnapshotRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public DateTime dStart
            {
                get { return AgentDataProcess.Get<DateTime>(this, "dStart"); }
                set { this["dStart"] = value; }
            }

            public DateTime dStop
            {
                get { return AgentDataProcess.Get<DateTime>(this, "dStop"); }
                set { this["dStop"] = value; }
            }

            public int liPersonId
            {
                get { return AgentDataProcess.Get<int>(this, "liPersonId"); }
                set { this["liPersonId"] = value; }
            }

            public bool IsliPersonIdNull()
            {
                return IsNull("liPersonId");
            }
        }

        public partial class tPreComputedDayDataTable : TypedTableBase<tPreComputedDayRow>
        {
            public tPreComputedDayDataTable()
            {
                TableName = "tPreComputedDay";
                Columns.Add("dPreComputedDay", typeof(DateTime));
                Columns.Add("nPreComputedDaySecondsElapsed", typeof(double));
                Columns.Add("nPreComputedDayUserInactiveSeconds", typeof(double));
                Columns.Add("nPreComputedDayCpuOverloadSeconds", typeof(double));
                Columns.Add("nPreComputedDayMemoryOverloadSeconds", typeof(double));
                Columns.Add("nPreComputedDayAverageCpuUsage", typeof(double));
                Columns.Add("nPreComputedDayAverageMemoryUsage", typeof(double));
                Columns.Add("liPreComputedDayComputerId", typeof(int));
                Columns.Add("liPreComputedDayPersonId", typeof(int));
                Columns.Add("iPrivateMode", typeof(int));
                Columns.Add("Web", typeof(string));
                Columns.Add("ProductId", typeof(int));
            }

            public tPreComputedDayRow NewtPreComputedDayRow()
            {
                return (tPreComputedDayRow)NewRow();
            }

            public void AddtPreComputedDayRow(tPreComputedDayRow row)
            {
                Rows.Add(row);
            }

            protected override DataTable CreateInstance()
            {
                return new tPreComputedDayDataTable();
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new tPreComputedDayRow(builder);
            }

            protected override Type GetRowType()
            {
                return typeof(tPreComputedDayRow);
            }
        }

        public partial class tPreComputedDayRow : DataRow
        {
            internal tPreComputedDayRow(DataRowBuilder rb)
                : base(rb)
            {
            }

            public DateTime dPreComputedDay
            {
                get { return AgentDataProcess.Get<DateTime>(this, "dPreComputedDay"); }
                set { this["dPreComputedDay"] = value; }
            }

            public double nPreComputedDaySecondsElapsed
            {
                get { return AgentDataProcess.Get<double>(this, "nPreComputedDaySecondsElapsed"); }
                set { this["nPreComputedDaySecondsElapsed"] = value; }
            }

            public double nPreComputedDayUserInactiveSeconds
            {
                get { return AgentDataProcess.Get<double>(this, "nPreComputedDayUserInactiveSeconds"); }
                set { this["nPreComputedDayUserInactiveSeconds"] = value; }
            }

            public double nPreComputedDayCpuOverloadSeconds
            {
                get { return AgentDataProcess.Get<double>(this, "nPreComputedDayCpuOverloadSeconds"); }
                set { this["nPreComputedDayCpuOverloadSeconds"] = value; }
            }

            public double nPreComputedDayMemoryOverloadSeconds
            {
                get { return AgentDataProcess.Get<double>(this, "nPreComputedDayMemoryOverloadSeconds"); }
                set { this["nPreComputedDayMemoryOverloadSeconds"] = value; }
            }

            public double nPreComputedDayAverageCpuUsage
            {
                get { return AgentDataProcess.Get<double>(this, "nPreComputedDayAverageCpuUsage"); }
                set { this["nPreComputedDayAverageCpuUsage"] = value; }
            }

            public double nPreComputedDayAverageMemoryUsage
            {
                get { return AgentDataProcess.Get<double>(this, "nPreComputedDayAverageMemoryUsage"); }
                set { this["nPreComputedDayAverageMemoryUsage"] = value; }
            }

            public int liPreComputedDayComputerId
            {
                get { return AgentDataProcess.Get<int>(this, "liPreComputedDayComputerId"); }
                set { this["liPreComputedDayComputerId"] = value; }
            }

            public int liPreComputedDayPersonId
            {
                get { return AgentDataProcess.Get<int>(this, "liPreComputedDayPersonId"); }
                set { this["liPreComputedDayPersonId"] = value; }
            }

            public int iPrivateMode
            {
                get { return AgentDataProcess.Get<int>(this, "iPrivateMode"); }
                set { this["iPrivateMode"] = value; }
            }

            public string Web
            {
                get { return AgentDataProcess.Get<string>(this, "Web"); }
                set { this["Web"] = value; }
            }

            public int ProductId
            {
                get { return AgentDataProcess.Get<int>(this, "ProductId"); }
                set { this["ProductId"] = value; }
            }
        }
    }
}

namespace Mimerex.Monitoring.Statistics.StatsTableAdapters
{
    public class tblFileTableAdapter
    {
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }

        /// <summary>
        /// The product of the file, or null when the file is unknown or has no product.
        /// </summary>
        public int? FindProduct(int fileId)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT ProductId FROM tblFile WHERE intFileId = @FileId", Connection, Transaction))
            {
                cmd.Parameters.Add("@FileId", SqlDbType.Int).Value = fileId;
                return cmd.ExecuteScalar() as int?;
            }
        }
    }

    public class tWorkTimeSnapshotTableAdapter
    {
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }

        /// <summary>
        /// Fills the table with the work time periods that intersect [from, to].
        /// </summary>
        public int FillByDate(Stats.tWorkTimeSnapshotDataTable table, DateTime from, DateTime to)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT dStart, dStop, liPersonId FROM tWorkTimeSnapshot WHERE dStart <= @To AND dStop >= @From", Connection, Transaction))
            {
                cmd.Parameters.Add("@To", SqlDbType.DateTime).Value = to;
                cmd.Parameters.Add("@From", SqlDbType.DateTime).Value = from;
                table.Clear();
                return new SqlDataAdapter(cmd).Fill(table);
            }
        }
    }

    public class tPreComputedDayTableAdapter
    {
        public SqlConnection Connection { get; set; }
        public SqlTransaction Transaction { get; set; }

        /// <summary>
        /// Inserts the added rows, one parameter for each column of the table.
        /// </summary>
        public int Update(Stats.tPreComputedDayDataTable table)
        {
            string[] columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            SqlCommand insert = new SqlCommand("INSERT INTO tPreComputedDay (" + string.Join(", ", columns) + ") VALUES (@" + string.Join(", @", columns) + ")", Connection, Transaction);
            foreach (DataColumn c in table.Columns)
            {
                SqlDbType type = c.DataType == typeof(DateTime) ? SqlDbType.DateTime : c.DataType == typeof(double) ? SqlDbType.Float : c.DataType == typeof(string) ? SqlDbType.NVarChar : SqlDbType.Int;
                insert.Parameters.Add("@" + c.ColumnName, type, 0, c.ColumnName);
            }
            using (SqlDataAdapter adapter = new SqlDataAdapter() { InsertCommand = insert })
            {
                return adapter.Update(table);
            }
        }
    }
}
