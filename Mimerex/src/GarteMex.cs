/*
 * Reads the version recorded in the first row of table tDb and compares it with CurrentGarteMex,
 * returning false with a message when they differ.
 */
using System;
using System.Data.SqlClient;

// Database Version assistant class.
namespace Mimerex {
    public class GarteMex {
        public const string CurrentGarteMex = "100a";

        public static bool CheckDbVersion(System.Data.SqlClient.SqlConnection con, out string errMsg)
        {
            string dbVersion="";

            using (SqlCommand cmd = new SqlCommand("SELECT * FROM tDb", con))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();

                    // A DBNull or non-int value gives null from the cast, so it becomes 0 and the
                    // check fails, reporting version 0.
                    int iDbVersion = reader["iDbVersion"] as int? ?? 0;

                    if (iDbVersion == 100)
                    {
                        dbVersion = reader["Version"].ToString();
                    }
                    else
                    {
                        // For example, an iDbVersion of 99 becomes "99", which can never equal
                        // "100a".
                        dbVersion = String.Format("{0}", iDbVersion);
                    }
                }
            }

            if (dbVersion != CurrentGarteMex)
            {
                errMsg = String.Format("Error: Database is version {0}, program requires version {1}",
                    dbVersion, CurrentGarteMex);

                return false;
            }
            else
            {
                errMsg = "";

                return true;
            }
        }
    }
}
