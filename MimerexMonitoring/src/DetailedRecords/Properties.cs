using System;
using System.Data;
using System.Data.SqlClient;

namespace Mimerex.Monitoring.DetailedRecords
{
    /// <summary>
    /// Settings of the detailed records, read from the database's stored properties (tProperty)
    /// over Connection and Transaction, which callers set first.
    /// </summary>
    public class Properties
    {
        public static Properties Current = new Properties();

        public SqlConnection Connection;
        public SqlTransaction Transaction;

        public string ServerFolderPath
        {
            get { return ReadProperty("sPropertyValue", "Mon.DetailedRecords.ServerFolderPath") as string; }
        }

        public string PortalFolderPath
        {
            get { return ReadProperty("sPropertyValue", "Mon.DetailedRecords.PortalFolderPath") as string; }
        }

        /// <summary>
        /// A missing or NULL property means false.
        /// </summary>
        public bool IsInAzure
        {
            get { return ReadProperty("bPropertyValue", "Mon.DetailedRecords.IsInAzure") as bool? ?? false; }
        }

        private object ReadProperty(string valueColumn, string name)
        {
            using (SqlCommand cmd = new SqlCommand("SELECT " + valueColumn + " FROM tProperty WHERE sProperty = @Name", Connection, Transaction))
            {
                cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 255).Value = name;
                return cmd.ExecuteScalar();
            }
        }
    }
}
