using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Mimerex;
using Xunit;

namespace MonitoringTests
{
    public class DbVersionTests : IClassFixture<StandIn>
    {
        readonly StandIn _db;

        public DbVersionTests(StandIn db)
        {
            _db = db;
        }

        [Fact]
        public void CheckDbVersion_AcceptsOnlyTheSchemasVersion()
        {
            string msg;
            using (var con = _db.Open())
            {
                Assert.True(GarteMex.CheckDbVersion(con, out msg));
                Assert.Equal("", msg);
                // Version is compared with its case: '100A' fails against '100a'.
                _db.Exec("UPDATE tDb SET Version = '100A'");
                Assert.False(GarteMex.CheckDbVersion(con, out msg));
                Assert.Equal("Error: Database is version 100A, program requires version 100a", msg);
                // Version matches again, but iDbVersion 99 still fails and is the value the
                // message names.
                _db.Exec("UPDATE tDb SET iDbVersion = 99, Version = '100a'");
                Assert.False(GarteMex.CheckDbVersion(con, out msg));
                Assert.Equal("Error: Database is version 99, program requires version 100a", msg);
            }
        }
    }

    /// <summary>The T-SQL shapes the project sends, run through Mono's SqlClient on the stand-in.</summary>
    public class TranslationTests : IClassFixture<StandIn>
    {
        readonly StandIn _db;

        public TranslationTests(StandIn db)
        {
            _db = db;
        }

        static SqlCommand Command(SqlConnection con, string sql, params object[] values)
        {
            var cmd = new SqlCommand(sql, con);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>The first column of every row.</summary>
        static object[] Column(SqlConnection con, string sql, params object[] values)
        {
            var t = new DataTable();
            new SqlDataAdapter(Command(con, sql, values)).Fill(t);
            // A NULL in the first column comes back as DBNull.Value.
            return t.AsEnumerable().Select(r => r[0]).ToArray();
        }

        static int InsertPerson(SqlConnection con, string login, DateTime? removed)
        {
            // EventReader's insert of a new person.
            var cmd = Command(con, @"
                INSERT INTO tPerson (sPersonLogin, sPerson, dPersonCreated, dPersonRemoved, bPersonSystem, bHidden, bPersonShared, bPersonAccountDisabled)
                VALUES (@p0, @p0, GETUTCDATE(), @p1, 0, 0, 0, 0)

                SET @id = SCOPE_IDENTITY()
                ", login, removed);
            // Declared Int so the value set by SET @id = SCOPE_IDENTITY() comes back as an int.
            var id = cmd.Parameters.Add("@id", SqlDbType.Int);
            id.Direction = ParameterDirection.Output;
            cmd.ExecuteNonQuery();
            return (int)id.Value;
        }

        [Fact]
        public void OutputParameter_GetsScopeIdentity_AndTop1FollowsOrderBy()
        {
            using (var con = _db.Open())
            {
                int removed = InsertPerson(con, @"CORP\ann", DateTime.UtcNow);
                int live = InsertPerson(con, "ann", null);
                int newest = InsertPerson(con, @"other.example.com\ann", null);
                // Nothing else inserts on this connection between them, so the ids follow one
                // another.
                Assert.Equal(new[] { removed + 1, removed + 2 }, new[] { live, newest });
                Assert.Equal("ann", Command(con, "SELECT sPersonLogin FROM tPerson WHERE iPersonId = @p0", live).ExecuteScalar());

                // EventReader.FindPerson's query: live before removed, then by rule, then the newest id.
                const string find = @"
                select TOP 1 U.* FROM
                (
                    SELECT iPersonId, 1 as [Priority], CASE WHEN dPersonRemoved IS NULL THEN 1 ELSE 2 END RemPriority
                    FROM tPerson WHERE LOWER(@p0) IN (LOWER(sPersonLogin), LOWER(SamAccountName))
                    UNION
                    SELECT iPersonId, 2 as [Priority], CASE WHEN dPersonRemoved IS NULL THEN 1 ELSE 2 END RemPriority
                    FROM tPerson WHERE LOWER(dbo.fLastLevelDomain(@p0)) IN (LOWER(dbo.fLastLevelDomain(sPersonLogin)), LOWER(dbo.fLastLevelDomain(SamAccountName)))
                    UNION
                    SELECT iPersonId, 3 as [Priority],CASE WHEN dPersonRemoved IS NULL THEN 1 ELSE 2 END RemPriority
                    FROM tPerson WHERE LOWER(dbo.fStripDomain(@p0)) IN (LOWER(dbo.fStripDomain(sPersonLogin)), LOWER(dbo.fStripDomain(SamAccountName)))
                ) U
                order by U.RemPriority, U.[Priority], iPersonId desc";
                // RemPriority sorts first, so the removed 'CORP\ann' loses to the live persons
                // even though it matches by the first rule.
                Assert.Equal(new object[] { newest }, Column(con, find, @"corp\ANN"));
                // 'Ann' matches 'ann' by the first rule, which outranks the higher id of newest.
                Assert.Equal(new object[] { live }, Column(con, find, "Ann"));
            }
        }

        [Fact]
        public void IfExistsElse_InsertsThenUpdates_AndPlusAddsNumbers()
        {
            using (var con = _db.Open())
            {
                // EventReader's product usage statement.
                const string usage = @"
                                    IF EXISTS (SELECT * FROM ProductUsage WHERE ComputerId=@p0 AND ProductId=@p1)
                                        UPDATE ProductUsage SET RuntimeHoursMonth3 = ISNULL(RuntimeHoursMonth3,0) + @p2 WHERE ComputerId=@p0 AND ProductId=@p1
                                    ELSE
                                        INSERT INTO ProductUsage (ComputerId, ProductId, RuntimeHoursMonth3) VALUES (@p0, @p1, @p2)";
                // The first call finds no row and inserts 1.5; the second adds 2.25 to it, giving
                // 3.75.
                Command(con, usage, 4, 5, 1.5).ExecuteNonQuery();
                Command(con, usage, 4, 5, 2.25).ExecuteNonQuery();
                Assert.Equal(3.75, Command(con, "SELECT RuntimeHoursMonth3 FROM ProductUsage WHERE ComputerId = 4").ExecuteScalar());

                // EventReader.UpdateUnassignedProcess: ELSE IF inserts only for a file without product.
                const string unassigned = @"
                                    IF EXISTS (SELECT * FROM tUnassignedProcess WHERE UniqueFileId=@p0)
                                        UPDATE tUnassignedProcess SET LastWeekDurationDays = LastWeekDurationDays + @p1, 
                                                                        nDurationDays = nDurationDays + @p1 WHERE UniqueFileId=@p0
                                    ELSE IF EXISTS (SELECT * FROM tblFile WHERE intFileId = @p0 AND ProductId IS NULL)
                                        INSERT INTO tUnassignedProcess (UniqueFileId, nDurationDays, LastWeekDurationDays) VALUES (@p0, @p1, @p1)";
                var fileId = Convert.ToInt32(Command(con, "INSERT INTO tblFile (txtName) VALUES ('u') SELECT SCOPE_IDENTITY()").ExecuteScalar());
                // No file has this id, so neither branch runs and no row appears.
                Command(con, unassigned, fileId + 1000, 0.5).ExecuteNonQuery();
                // Inserts 0.5 for the file without product; the next call adds 0.25, giving 0.75.
                Command(con, unassigned, fileId, 0.5).ExecuteNonQuery();
                Command(con, unassigned, fileId, 0.25).ExecuteNonQuery();
                Assert.Equal(0.75, Command(con, "SELECT nDurationDays FROM tUnassignedProcess WHERE UniqueFileId = @p0", fileId).ExecuteScalar());
                Assert.Equal(0, Command(con, "SELECT COUNT(*) FROM tUnassignedProcess WHERE UniqueFileId = @p0", fileId + 1000).ExecuteScalar());
            }
        }

        [Fact]
        public void Plus_ConcatenatesStrings()
        {
            using (var con = _db.Open())
            {
                // SwLib.GetProductName: digits stay text, a NULL name makes the whole name NULL.
                const string name = @"SELECT (txtName + 
	            CASE WHEN txtVersion IS NULL THEN '' ELSE ' ' + txtVersion END
	            + 
                CASE WHEN txtEdition IS NULL THEN '' ELSE ' ' + txtEdition END
	            ) AS Name FROM tblProduct where intProductId=@p0";
                Func<string, string, string, object> product = (n, v, e) => Command(con, name, Convert.ToInt32(Command(con,
                    "INSERT INTO tblProduct (txtName, txtVersion, txtEdition, bolValid) VALUES (@p0, @p1, @p2, 1) SELECT SCOPE_IDENTITY()", n, v, e).ExecuteScalar())).ExecuteScalar();
                // '7', '2' and '10' are nvarchar, so + joins them instead of summing.
                Assert.Equal("7 2 10", product("7", "2", "10"));
                Assert.Equal("Foo 2", product("Foo", "2", null));
                Assert.Equal(DBNull.Value, product(null, "2", "Pro"));
            }
        }

        [Fact]
        public void RolledBackTransaction_LeavesNoRows()
        {
            using (var con = _db.Open())
            {
                // Rollback runs first. If the commit came first, its row would stay and the
                // rollback pass would count 1.
                foreach (var commit in new[] { false, true })
                    using (var tran = con.BeginTransaction())
                    {
                        new SqlCommand("INSERT INTO tComputer (sComputer) VALUES ('tx')", con, tran).ExecuteNonQuery();
                        // While the transaction is open, a command on this connection has to carry
                        // it; SqlClient refuses one without it.
                        Assert.Equal(1, new SqlCommand("SELECT COUNT(*) FROM tComputer WHERE sComputer = 'tx'", con, tran).ExecuteScalar());
                        if (commit)
                            tran.Commit();
                        else
                            tran.Rollback();
                        // Asked outside any transaction, after it has ended.
                        Assert.Equal(commit ? 1 : 0, Command(con, "SELECT COUNT(*) FROM tComputer WHERE sComputer = 'tx'").ExecuteScalar());
                    }
            }
        }

        [Fact]
        public void UpdateFrom_TheAliasedTargetIsTheRowUpdated()
        {
            using (var con = _db.Open())
            {
                Command(con, @"CREATE TABLE #tblFile(
	                    [intFileId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	                    [txtName] [nvarchar](255) NULL,
                        [intDbId] [int] NULL
                    )").ExecuteNonQuery();
                // Rows a, b and c get ids 1, 2 and 3; c already has intDbId 99.
                Command(con, "INSERT INTO #tblFile (txtName) VALUES ('a') INSERT INTO #tblFile (txtName) VALUES ('b') INSERT INTO #tblFile (txtName, intDbId) VALUES ('c', 99)").ExecuteNonQuery();
                var a = Convert.ToInt32(Command(con, "INSERT INTO tblFile (txtName, iInsertSourceRecordAuxId) VALUES ('a', 1) SELECT SCOPE_IDENTITY()").ExecuteScalar());
                // These tblFile rows point back to temp ids 1 and 3 through
                // iInsertSourceRecordAuxId; b has no counterpart.
                Command(con, "INSERT INTO tblFile (txtName, iInsertSourceRecordAuxId) VALUES ('c', 3)").ExecuteNonQuery();

                // EventReader's link of the session's files to their new database rows.
                Command(con, @"UPDATE #tblFile SET intDbId=F.intFileId FROM #tblFile TF INNER JOIN tblFile F ON F.iInsertSourceRecordAuxId=TF.intFileId WHERE TF.intDbId IS NULL").ExecuteNonQuery();
                // a takes its new id, b stays NULL, and c keeps 99 because the WHERE skips rows
                // already linked.
                Assert.Equal(new object[] { a, DBNull.Value, 99 }, Column(con, "SELECT intDbId FROM #tblFile ORDER BY intFileId"));
            }
        }

        [Fact]
        public void TempTable_GoneWhenPooledConnectionIsReused()
        {
            // Its own pool, so the reopened connection is the one just closed, unless another class's fixture has
            // cleared all pools meanwhile: then try again.
            string cs = _db.ConnectionString + "Application Name=reset;";
            for (int attempt = 0; ; attempt++)
            {
                Guid physical;
                using (var con = new SqlConnection(cs))
                {
                    con.Open();
                    // ClientConnectionId tells whether the reopened connection is the same
                    // physical one.
                    physical = con.ClientConnectionId;
                    Command(con, "CREATE TABLE #tUserLogin (liUserLoginPersonId int NULL)").ExecuteNonQuery();
                    Assert.Equal(0, Command(con, "SELECT COUNT(*) FROM #tUserLogin").ExecuteScalar());
                }
                using (var con = new SqlConnection(cs))
                {
                    con.Open();
                    // Up to five retries; after that the assert below fails.
                    if (con.ClientConnectionId != physical && attempt < 5)
                        continue;
                    Assert.Equal(physical, con.ClientConnectionId);
                    // The pool resets a reused connection, which drops its temp tables.
                    Assert.Throws<SqlException>(() => Command(con, "SELECT COUNT(*) FROM #tUserLogin").ExecuteScalar());
                    return;
                }
            }
        }

        [Fact]
        public void SqlError_RaisesSqlException_AndTheConnectionGoesOn()
        {
            using (var con = _db.Open())
            {
                // The second insert repeats the first one's key, so the batch fails on the server.
                var e = Assert.Throws<SqlException>(() => Command(con, "INSERT INTO tUnassignedProcess (UniqueFileId) VALUES (-7) INSERT INTO tUnassignedProcess (UniqueFileId) VALUES (-7)").ExecuteNonQuery());
                Assert.NotEqual(0, e.Number);
                Assert.Throws<SqlException>(() => Command(con, "SELECT * FROM tNoSuchTable").ExecuteScalar());
                // The same connection still answers after both errors.
                Assert.Equal(100, Command(con, "SELECT iDbVersion FROM tDb").ExecuteScalar());
            }
        }
    }
}
