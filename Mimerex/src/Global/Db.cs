using System;
using System.Data;
using System.Data.SqlClient;

namespace Mimerex.Global
{
    public static class Db
    {
        public static object DBNullToNull(this object o)
        {
            return o == DBNull.Value ? null : o;
        }

        public static object ObjectOrDBNull(object o)
        {
            return o ?? DBNull.Value;
        }

        public static void AddPersonIntoRegisteredUsers(int personId, SqlConnection con, SqlTransaction tran)
        {
            using (SqlCommand cmd = new SqlCommand("INSERT INTO tRegisteredUser (liPersonId, dRegistered) VALUES (@PersonId, GETUTCDATE())", con, tran))
            {
                cmd.Parameters.Add("@PersonId", SqlDbType.Int).Value = personId;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
