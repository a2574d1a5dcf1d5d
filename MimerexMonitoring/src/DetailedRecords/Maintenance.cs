/*
 * Retention cleanup that works out cutoff dates from stored properties or the defaults below. It
 * deletes old print jobs and precomputed day statistics in the caller's SQL Server transaction,
 * and it removes detailed-record files through ActiveWindowDataAdapter.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Mimerex.Monitoring.DetailedRecords
{
    public class Maintenance
    {
        /// <summary>
        /// Days kept when the DeleteMonitoringDataInterval property gives no cutoff.
        /// </summary>
        public const int DefaultMonitoringDataIntervalDays = 90;
        public const int DefaultPrintIntervalDays = 365;
        public static void DeleteStatistics(SqlConnection con, SqlTransaction tran, DateTime to)
        {
            // Removes rows up to and including the cutoff, inside the caller's transaction.
            const string deleteCmd = @"delete from dbo.tPreComputedDay
	                where dPreComputedDay <= @DateTo ";
            using (var com = new SqlCommand(deleteCmd, con, tran))
            {
                com.Parameters.Add("@DateTo", SqlDbType.DateTime).Value = to;
                com.ExecuteNonQuery();
            }
        }

        public static void DeleteDataAllComputers(SqlConnection con, SqlTransaction tran, bool isServer)
        {
            const string cmdTxt =
                        @"
                declare @DeletePrintTo datetime
                select @DeletePrintTo = [dbo].[fDate](DATEADD(d,-isnull(CONVERT(int,(SELECT dbo.GetProperty('MonitoringPrintDeleteIntervalDays'))), @DefaultPrint),GETUTCDATE()))
                SELECT @DeleteTo = [dbo].[fDate](DATEADD(d,-CONVERT(int,(SELECT dbo.GetProperty('DeleteMonitoringDataInterval'))),GETUTCDATE()))
                
                DELETE FROM dbo.PrintJob
	            WHERE Submitted <= @DeletePrintTo

            ";

            SqlParameter deleteToPar = new SqlParameter("@DeleteTo", SqlDbType.DateTime);
            // The batch assigns @DeleteTo without selecting it. As an output parameter, its value
            // is available after ExecuteNonQuery.
            deleteToPar.Direction = ParameterDirection.Output;
            using (SqlCommand com = new SqlCommand(cmdTxt, con, tran))
            {
                com.Parameters.Add("@DefaultPrint", SqlDbType.Int).Value = DefaultPrintIntervalDays;
                com.Parameters.Add(deleteToPar);
                com.ExecuteNonQuery();
            }

            // A missing property makes the DATEADD NULL, which arrives as DBNull. The fallback
            // then uses local time, 90 days before now.
            DateTime deleteTo = deleteToPar.Value == DBNull.Value ? DateTime.Now.AddDays(-DefaultMonitoringDataIntervalDays) : (DateTime)deleteToPar.Value;

            // Built from isServer alone, so it is given neither the connection nor the
            // transaction.
            ActiveWindowDataAdapter wda = new ActiveWindowDataAdapter(isServer);
            wda.Delete(deleteTo);

            DeleteStatistics(con, tran, deleteTo);
        }

    }
}
