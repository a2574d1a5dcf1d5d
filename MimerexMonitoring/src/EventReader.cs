using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Data;
using Mimerex.Global;
using Mimerex.Monitoring.Resources;
using Mimerex.Monitoring.DetailedRecords;

namespace Mimerex.Monitoring
{
    public class EventReader
    {
		private Stream _stream;
        private int _computerId;
        private bool _usageOnly;
        private Mimerex.Monitoring.Protocol.FileHeader _fileHeader;
        private AgentDataProcess _dataSet;
        private DateTime _start = DateTime.MaxValue;
        private DateTime _end = DateTime.MinValue;
        private DateTime _lastData = DateTime.MinValue;
		private object _compileLock = new object(); // monitor
        private Dictionary<string, int> _users = new Dictionary<string, int>();
        private List<Tuple<DateTime, DateTime>> _pmIntervals;
        private SqlTransaction _tran; // the caller's transaction, for the commands before Compile begins its own
        private const int MaxUrlLength = 1024;

        public EventReader(Stream dataStream, int computerId, bool usage)
        {
            _stream = dataStream;
            _computerId = computerId;
            _usageOnly = usage;
        }

        private int InsertUser(SqlConnection con, SqlTransaction transaction, string user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            int? id = null;
            int index = user.IndexOf('\\');

            using (SqlCommand sqlCommand = new SqlCommand(@"
                select TOP 1 U.* FROM
                (
                    SELECT 
                        iPersonId, 1 as [Priority], CASE WHEN dPersonRemoved IS NULL THEN 1 ELSE 2 END RemPriority
                    FROM 
                        tPerson 
                    WHERE LOWER(@ParamPersonLogin) IN (LOWER(sPersonLogin), LOWER(SamAccountName))

                    UNION
                    SELECT 
                        iPersonId, 2 as [Priority], CASE WHEN dPersonRemoved IS NULL THEN 1 ELSE 2 END RemPriority
                    FROM 
                        tPerson 
                    WHERE LOWER(dbo.fLastLevelDomain(@ParamPersonLogin)) IN (LOWER(dbo.fLastLevelDomain(sPersonLogin)), LOWER(dbo.fLastLevelDomain(SamAccountName)))

                    UNION
                    SELECT 
                        iPersonId, 3 as [Priority],CASE WHEN dPersonRemoved IS NULL THEN 1 ELSE 2 END RemPriority
                    FROM 
                        tPerson 
                    WHERE LOWER(dbo.fStripDomain(@ParamPersonLogin)) IN (LOWER(dbo.fStripDomain(sPersonLogin)), LOWER(dbo.fStripDomain(SamAccountName)))

                ) U
                order by U.RemPriority, U.[Priority], iPersonId desc
", con, transaction))
            {
               
                SqlParameter parUser = sqlCommand.Parameters.Add("@ParamPersonLogin", SqlDbType.NVarChar, 255);
                parUser.Value = user;

                id = sqlCommand.ExecuteScalar() as int?;

                if (!id.HasValue && index != -1)
                {
                    parUser.Value = user.Substring(index + 1);
                    id = sqlCommand.ExecuteScalar() as int?;
                }
            }

            if (!id.HasValue)
            {
                using (SqlCommand sqlCommand = new SqlCommand(@"
                    INSERT INTO tPerson (
                        sPersonLogin,
                        sPerson,
                        dPersonCreated,
                        bPersonSystem,
                        bHidden,
                        bPersonShared,
                        bPersonAccountDisabled
                    )
                    VALUES (
                        @ParamPersonLogin,
                        @ParamPersonLogin,
                        GETUTCDATE(),
                        0,
                        0,
                        0,
                        0
                    )

                    SET @id = SCOPE_IDENTITY()
                    ", con, transaction))
                {
                    SqlParameter parId = sqlCommand.Parameters.Add("@id", SqlDbType.Int);
                    parId.Direction = ParameterDirection.Output;

                    sqlCommand.Parameters.Add("@ParamPersonLogin", SqlDbType.NVarChar, 255).Value = user;

                    sqlCommand.ExecuteNonQuery();

                    id = (int)parId.Value;
                }

                Db.AddPersonIntoRegisteredUsers(id.Value, con, transaction);
            }
            if (!id.HasValue)
                throw new Exception(String.Format("Can not get valid Id for '{0}'.", user));

            return id.Value;
        }

        private int CheckUser(string user)
        {
            if (user == null || user.Length == 0)
                return -1;

            if (!_users.ContainsKey(user))
                _users.Add(user, _users.Count + 1);
            
            return _users[user];
        }

        private void UpdateUsers(SqlConnection con)
        {
            Dictionary<int, int> tempToReal = new Dictionary<int, int>();
            foreach (var user in _users)
            {
                int newId = InsertUser(con, _tran, user.Key);
                tempToReal[user.Value] = newId;

                List<string> updates = new List<string> {
                    @"UPDATE #tProcess SET liProcessPersonId = @PersonId, bUserUpdated=1 WHERE liProcessPersonId = @TempPersonId AND bUserUpdated IS NULL",
                    @"UPDATE #tUserLogin SET liUserLoginPersonId = @PersonId, bUserUpdated=1 WHERE liUserLoginPersonId = @TempPersonId AND bUserUpdated IS NULL",
                    @"UPDATE #PrintJob SET PrintedByPersonId= @PersonId, UserUpdated=1 WHERE PrintedByPersonId = @TempPersonId AND UserUpdated IS NULL"
                };
                foreach (string update in updates)
                    using (SqlCommand updateCom = new SqlCommand(update, con, _tran))
                    {
                        updateCom.Parameters.Add("@PersonId", SqlDbType.Int).Value = newId;
                        updateCom.Parameters.Add("@TempPersonId", SqlDbType.Int).Value = user.Value;
                        updateCom.ExecuteNonQuery();
                    }
            }

            foreach (var aw in _dataSet.ActiveWindow)
            {
                aw.PersonId = tempToReal[aw.PersonId];
            }

            using (SqlCommand command = new SqlCommand("spUpdateHdSectionRightsCache", con, _tran))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.ExecuteNonQuery();
            }
        }

        private static object SafeDateTime(DateTime time)
        {
            if (time < new DateTime(1800, 1, 1))
                return DBNull.Value;
            else
                return time;
        }

        // Used to compile reports into database.
        public void Compile(SqlConnection con, Mimerex.Monitoring.Protocol.MonProtocolObject header)
        {
            Compile(con, null, header);
        }

        public void Compile(SqlConnection con, SqlTransaction tran, Mimerex.Monitoring.Protocol.MonProtocolObject header)
        {
            Compile(con, tran, 300, 1800, header);
        }

        public void Compile(SqlConnection con, SqlTransaction tran, int timeout, int statsTimeout, Mimerex.Monitoring.Protocol.MonProtocolObject header)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(timeout);

            Mimerex.Monitoring.Protocol.MonProtocolException threadException = null;

            lock (_compileLock)
            {
                Log.LogVerbose(String.Format("Processing data from computer id '{0}'.", _computerId));
                _tran = tran;

                Monitoring.DetailedRecords.Properties.Current.Connection = con;
                Monitoring.DetailedRecords.Properties.Current.Transaction = tran;

                if (_stream.Length == 0)
                    return;

                if (header is Mimerex.Monitoring.Protocol.FileHeader)
                {
                    _fileHeader = header as Mimerex.Monitoring.Protocol.FileHeader;
                }
                else if (header is Mimerex.Monitoring.Protocol.FileHeaderEx)
                {
                    var fileHeaderEx = header as Mimerex.Monitoring.Protocol.FileHeaderEx;
                    _fileHeader = new Mimerex.Monitoring.Protocol.FileHeader(fileHeaderEx.AgentVersion, fileHeaderEx.DataVersion);
                }
                else if(header is Mimerex.Monitoring.Protocol.FileHeader10)
                {
                    var fileHeader10 = header as Mimerex.Monitoring.Protocol.FileHeader10;
                    _fileHeader = new Mimerex.Monitoring.Protocol.FileHeader(fileHeader10.AgentVersion, fileHeader10.DataVersion);
                }

                if (_fileHeader == null)
                    throw new InvalidDataException(Localization.ErrorFileHeaderMissing);

                Log.LogVerbose("Data header found");

                if(_fileHeader.DataVersion!=1 && _fileHeader.DataVersion!=2 && _fileHeader.DataVersion != 3
                    && _fileHeader.DataVersion != 4 && _fileHeader.DataVersion != 5 && _fileHeader.DataVersion != 6 && _fileHeader.DataVersion != 10)
                    throw new InvalidDataException(String.Format(Localization.ErrorInvalidDataVersion, _fileHeader.DataVersion));

                Log.LogVerbose("Preparing temp tables");
                CreateTempTables(con);
                Log.LogVerbose("Temp tables prepared");
                Log.LogVerbose("Reading data", Log.EventId.DataReading);

                try
                {
                    LoadData(con);
                }
                catch (Mimerex.Monitoring.Protocol.MonProtocolException ex)
                {
                    threadException = ex;
                    // pass no more operations interrupt import, hod sa to co je naplnene do DB
                }

                Log.LogVerbose("Data read");
                Log.LogVerbose("Deleting duplicate data");
                RemoveDuplicates(con, dtEnd);

                UpdateUsers(con);

                UpdateRecordsWithTZone(con);

                DateTime start = DateTime.Now;
                Log.LogVerbose("Updating data in database", Log.EventId.DataUpdating);

                SqlTransaction trans;
                if (tran == null)
                {
                    trans = con.BeginTransaction();
                }
                else
                {
                    trans = tran;
                }
                Monitoring.DetailedRecords.Properties.Current.Transaction = trans;

                int fileId = 0;
                try
                {
                    using (SqlCommand com = new SqlCommand(@"
                    SELECT MAX(intFileId) FROM tblFile
                    ", con, trans))
                    {
                        try
                        {
                            fileId = (int)com.ExecuteScalar();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw new Exception(String.Format(Localization.ErrorWhileCompilingData, -1, "null"), ex);
                }

                //update version
                try
                {
                    using (SqlCommand versionCommand = new SqlCommand(@"
                    UPDATE tComputer SET
                        sComputerMonitoringAgentVersion=@AgentVersion,
                        dComputerMonitoringAgentVersionLastDetected=GETUTCDATE()
                    WHERE
                        iComputerId=@ComputerId
                ", con, trans))
                    {
                        versionCommand.Parameters.Add("@AgentVersion", SqlDbType.NVarChar, 255).Value = _fileHeader.AgentVersion;
                        versionCommand.Parameters.Add("@ComputerId", SqlDbType.Int).Value = _computerId;

                        versionCommand.ExecuteNonQuery();
                    }
                }
                catch (SqlException)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw;
                }

                Log.LogVerbose("Agent version updated", Log.EventId.DataUpdating);

                try
                {
                    FilterFiles(con, trans);

                    List<string> update = new List<string>();
                    update.Add(@"INSERT INTO tUserLogin(	
	                    dUserLoginSessionStart,
                        SessionStartUtc,
	                    dUserLoginSessionStop,
	                    liUserLoginPersonId,
	                    liUserLoginComputerId)
                    SELECT 
	                    dUserLoginSessionStart,
                        SessionStartUtc,
	                    dUserLoginSessionStop,
	                    liUserLoginPersonId,
	                    liUserLoginComputerId
                    FROM #tUserLogin TU 
                    WHERE NOT EXISTS(
	                    SELECT 1 FROM tUserLogin U
	                    WHERE
		                    U.liUserLoginComputerId = TU.liUserLoginComputerId
		                    AND U.liUserLoginPersonId = TU.liUserLoginPersonId
		                    AND U.dUserLoginSessionStart = TU.dUserLoginSessionStart
		                    AND U.liUserLoginComputerId = TU.liUserLoginComputerId
                    )");
                    update.Add(
                    @"INSERT INTO tblFile(
                        txtName,
                        txtExt,
                        iInsertSourceRecordAuxId,
                        Hash)
                    SELECT
                        txtName,
                        txtExt,
                        intFileId,
                        Hash
                    FROM #tblFile
                    WHERE intDbId IS NULL");
                    update.Add(
                    @"UPDATE #tblFile SET intDbId=F.intFileId FROM #tblFile TF INNER JOIN tblFile F ON F.iInsertSourceRecordAuxId=TF.intFileId WHERE TF.intDbId IS NULL");
                    update.Add(
                    @"UPDATE tblFile SET iInsertSourceRecordAuxId=NULL");
                    update.Add(
                    @"UPDATE tblFile SET Monitoring = 1 WHERE intFileId IN (SELECT intDbId FROM #tblFile)");
                    update.Add(
                    @"INSERT INTO tblFileStringInfo (
                        intLanguage,
                        intCodePage,
                        txtComments,
                        txtFileDescription,
                        txtInternalName,
                        txtLegalCopyright,
                        txtLegalTrademarks,
                        txtPrivateBuild,
                        txtSpecialBuild,
                        txtFileVersion,
                        txtCompanyName,
                        txtOriginalFilename,
                        txtProductName,
                        txtProductVersion, 
                        lintFileId)
                    SELECT
                        S.intLanguage,
                        S.intCodePage,
                        S.txtComments,
                        S.txtFileDescription,
                        S.txtInternalName,
                        S.txtLegalCopyright,
                        S.txtLegalTrademarks,
                        S.txtPrivateBuild,
                        S.txtSpecialBuild,
                        S.txtFileVersion,
                        S.txtCompanyName,
                        S.txtOriginalFilename,
                        S.txtProductName,
                        S.txtProductVersion, 
                        F.intDbId
                    FROM #tblFileStringInfo S
                    INNER JOIN #tblFile F ON
                        F.intFileId=S.lintFileId");
                    update.Add(
                    @"INSERT INTO tblFileVerInfo (
                        [lintFileId],
        	            [intFileVersionMS],
	                    [intFileVersionLS],
	                    [intProductVersionMS],
	                    [intProductVersionLS],
	                    [intFileFlagsMask],
	                    [intFileFlags],
	                    [intFileOS],
	                    [intFileType],
	                    [intFileSubtype],
	                    [intFileDateMS],
	                    [intFileDateLS])
                    SELECT
                        F.intDbId,
        	            V.intFileVersionMS,
	                    V.intFileVersionLS,
	                    V.intProductVersionMS,
	                    V.intProductVersionLS,
	                    V.intFileFlagsMask,
	                    V.intFileFlags,
	                    V.intFileOS,
	                    V.intFileType,
	                    V.intFileSubtype,
	                    V.intFileDateMS,
	                    V.intFileDateLS
                    FROM #tblFileVerInfo V
                    INNER JOIN #tblFile F ON
                        F.intFileId=V.lintFileId
                    ");
                    update.Add(
                    @"update #tProcess
                        set liFileId=TF.intDbId
                    FROM #tProcess TP
                    INNER JOIN #tblFile TF ON TP.liFileId = TF.intFileId");
                    update.Add(
                    @"INSERT INTO Printer (
                        Name, Model)
                    SELECT DISTINCT
                        PJ.PrinterName, PJ.PrinterModel
                    FROM #PrintJob PJ
                    WHERE NOT EXISTS (
                        SELECT 1 FROM Printer P
                        WHERE
                            LOWER(P.Name) = LOWER(PJ.PrinterName) COLLATE DATABASE_DEFAULT
                            AND P.Model = PJ.PrinterModel COLLATE DATABASE_DEFAULT
                        )
                    ");
                    update.Add(
                    @"INSERT INTO PrintJob (
                        Name,
	                    Pages,
	                    Color,
	                    Submitted,
                        SubmittedUtc,
	                    PrintedByPersonId,
	                    PrintedOnComputerId,
	                    PrinterId,
	                    PaperType)
                    SELECT
                        PJ.Name,
	                    PJ.Pages,
	                    PJ.Color,
	                    PJ.Submitted,
                        PJ.SubmittedUtc,
	                    PJ.PrintedByPersonId,
                        @ComputerId,
	                    P.id,
                        PaperType
                    FROM
                        #PrintJob PJ
                    INNER JOIN Printer P ON LOWER(P.Name) = LOWER(PJ.PrinterName) COLLATE DATABASE_DEFAULT AND P.Model = PJ.PrinterModel COLLATE DATABASE_DEFAULT
                    ");

                    foreach (string upd in update)
                    {
                        using (SqlCommand com = new SqlCommand(upd, con, trans))
                        {
                            int timeLength = (int)(dtEnd - DateTime.Now).TotalSeconds;
                            if (timeLength <= 0)
                            {
                                throw new TimeoutException();
                            }

                            com.Parameters.Add("@ComputerId", SqlDbType.Int).Value = _computerId;

                            com.CommandTimeout = timeLength;

                            DateTime updateStart = DateTime.Now;
                            Log.LogVerbose(String.Format("Update '{0} to be processed", upd.Substring(0, upd.Length > 30 ? 30 : upd.Length)));
                            com.ExecuteNonQuery();
                            Log.LogVerbose(String.Format("Update '{0}' processed in {1}.", upd.Substring(0, upd.Length > 30 ? 30 : upd.Length), DateTime.Now - updateStart), Log.EventId.Timing);
                        }
                    }

                    DateTime fillStart = DateTime.Now;
                    Log.LogVerbose("Fill processes");
                    FillProcesses(con, trans);
                    Log.LogVerbose(String.Format("Fill processes took {0}", DateTime.Now - fillStart));

                    if((int)(dtEnd - DateTime.Now).TotalSeconds <= 0)
                    {
                        throw new TimeoutException();
                    }

                    fillStart = DateTime.Now;
                    Log.LogVerbose("save processes");
                    new ProcessDataAdapter(true).Update(_dataSet.Process);
                    Log.LogVerbose(String.Format("save processes took {0}", DateTime.Now - fillStart));

                    if ((int)(dtEnd - DateTime.Now).TotalSeconds <= 0)
                    {
                        throw new TimeoutException();
                    }

                    fillStart = DateTime.Now;
                    Log.LogVerbose("update FileID in AW");
                    UpdateFileInAW();
                    Log.LogVerbose(String.Format("update FileID in AW took {0}", DateTime.Now - fillStart));

                    fillStart = DateTime.Now;
                    Log.LogVerbose("save AW");
                    new ActiveWindowDataAdapter(true).Update(_dataSet.ActiveWindow);
                    Log.LogVerbose(String.Format("save AW took {0}", DateTime.Now - fillStart));

                    if ((int)(dtEnd - DateTime.Now).TotalSeconds <= 0)
                    {
                        throw new TimeoutException();
                    }

                    fillStart = DateTime.Now;
                    Log.LogVerbose(String.Format("Linking applications to files."), Log.EventId.Timing);
                    SwLib.Instance.RelinkFromSpecificFile(fileId, con, trans);
                    Log.LogVerbose(String.Format("Linking applications to files took {0}.", DateTime.Now - fillStart), Log.EventId.Timing);

                    if ((int)(dtEnd - DateTime.Now).TotalSeconds <= 0)
                    {
                        throw new TimeoutException();
                    }

                    Log.LogVerbose(String.Format("Data updated in {0}.", DateTime.Now - start), Log.EventId.DataUpdated);

                    Log.LogVerbose(String.Format("Start HW/SW Usage."), Log.EventId.DataUpdated);
                    if (_start != DateTime.MaxValue && _end != DateTime.MinValue)
                    {
                        int monthNumber;
                        DateTime monthSince;
                        //prvy mesiac, ktory sa zocita s intervalmi
                        using (SqlCommand comm = new SqlCommand(@"SELECT iPropertyValue
                        FROM tProperty
                        WHERE sProperty = 'Mon.Usage.CurrentMonthColumn'
                    ", con, trans))
                        {
                            monthNumber = (int)comm.ExecuteScalar();
                            //konkretny datum
                            comm.CommandText = @"SELECT dPropertyValue FROM tProperty WHERE sProperty = 'Mon.Usage.CurrentMonthSince'";
                            monthSince = (DateTime)comm.ExecuteScalar();
                        }

                        Dictionary<int, double> monthHours = new Dictionary<int, double>();
                        DateTime awTo;
                        DateTime awFrom;
                        //pocitanie HW runtime na Software tab
                        foreach (AgentDataProcess.ActiveWindowRow aw in _dataSet.ActiveWindow.Rows)
                        {
                            awFrom = aw.WindowLocalStart.ToUniversalTime();
                            awTo = aw.WindowLocalEnd.ToUniversalTime();

                            int monthNum = monthNumber;
                            DateTime monthback = monthSince;
                            while (awTo < monthback)
                            {
                                monthback = monthback.AddMonths(-1);
                                monthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                            }

                            TimeSpan diffTime = awTo - awFrom;
                            if (diffTime > TimeSpan.Zero)
                            {
                                if (monthback > awFrom && monthback < awTo)
                                {
                                    TimeSpan segment1 = awTo - monthback;
                                    TimeSpan segment2 = monthback - awFrom;
                                    int prevMonthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                                    AddHWTime(monthHours, segment1, monthNum);
                                    AddHWTime(monthHours, segment2, prevMonthNum);
                                }
                                else
                                {
                                    AddHWTime(monthHours, diffTime, monthNum);
                                }
                            }
                        }
                        foreach (var time in monthHours)
                        {
                            using (SqlCommand comm = new SqlCommand(string.Format(@"UPDATE tComputer SET RuntimeHoursMonth{0} = ISNULL(RuntimeHoursMonth{0},0) + @Hours 
                                            WHERE iComputerId=@compId", time.Key), con, trans))
                            {
                                comm.Parameters.Add("@Hours", SqlDbType.Float).Value = time.Value;
                                comm.Parameters.Add("@compId", SqlDbType.Int).Value = _computerId;
                                comm.ExecuteNonQuery();
                            }

                        }

                        //pocitanie SW runtime na Software tab + Usage monthly/daily
                        CalculateSoftwareUsage(con, trans, monthNumber, monthSince, monthHours);
                    }

                    Log.LogVerbose(String.Format("End HW/SW Usage."), Log.EventId.DataUpdated);
                }
                catch (SqlException)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw new Exception(String.Format(Localization.ErrorWhileUpdating, _computerId), ex);
                }

                Log.LogVerbose("update FileID in all windows");
                var allWindowsStart = DateTime.Now;
                try
                {
                    UpdateFileInAllAWs(con, trans);
                }
                catch
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw;
                }
                Log.LogVerbose(String.Format("update FileID in all windows took {0}", DateTime.Now - allWindowsStart));

                //precalculate ---------------------------------------------------------------

                if (_start < _lastData)
                    _start = _lastData;

                _start = _start.Date;
                _end = _end.Date;
                start = DateTime.Now;
                DateTime statsEnd = DateTime.Now.AddSeconds(statsTimeout);
                if (_start != DateTime.MaxValue.Date && _end != DateTime.MinValue.Date)
                {

                    Log.LogVerbose(String.Format("Precomputing statistics {0} - {1}", _start, _end), Log.EventId.StatisticsComputing);

                    try
                    {
                        Statistics.Statistics statistics = new Mimerex.Monitoring.Statistics.Statistics(true);
                        statistics.RecomputeDay(con, trans, _computerId, null, _start, _end, null, statsEnd);
                    }
                    catch (Exception ex)
                    {
                        if (tran == null)
                        {
                            trans.Rollback();
                        }
                        throw new Exception(String.Format(Localization.ErrorWhilePrecomputing, _computerId), ex);
                    }
                }

                Log.LogVerbose(String.Format("Statistics precomputed in {0}.", DateTime.Now - start), Log.EventId.StatisticsComputed);

                if (tran == null)
                {
                    trans.Commit();
                }
                Log.LogVerbose(String.Format("Data from computer id '{0}' was processed", _computerId), Log.EventId.DataProcessed);

                if (threadException != null)
                    throw threadException; // throw stored exception
            }
        }

        public void CompileUsageOnly(SqlConnection con, SqlTransaction tran, int timeout, int statsTimeout, Mimerex.Monitoring.Protocol.MonProtocolObject header)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(timeout);
           Mimerex.Monitoring.Protocol.MonProtocolException threadException = null;
            lock (_compileLock)
            {
                Log.LogVerbose(String.Format("Processing USAGE data from computer id '{0}'.", _computerId));
                _tran = tran;

                if (_stream.Length == 0)
                    return;

                if (header is Mimerex.Monitoring.Protocol.FileHeader)
                {
                    _fileHeader = header as Mimerex.Monitoring.Protocol.FileHeader;
                }
                else if (header is Mimerex.Monitoring.Protocol.FileHeaderEx)
                {
                    var fileHeaderEx = header as Mimerex.Monitoring.Protocol.FileHeaderEx;
                    _fileHeader = new Mimerex.Monitoring.Protocol.FileHeader(fileHeaderEx.AgentVersion, fileHeaderEx.DataVersion);
                }
                else if (header is Mimerex.Monitoring.Protocol.FileHeader10)
                {
                    var fileHeader10 = header as Mimerex.Monitoring.Protocol.FileHeader10;
                    _fileHeader = new Mimerex.Monitoring.Protocol.FileHeader(fileHeader10.AgentVersion, fileHeader10.DataVersion);
                }

                if (_fileHeader == null)
                    throw new InvalidDataException(Localization.ErrorFileHeaderMissing);

                Log.LogVerbose("Data header found");

                if (_fileHeader.DataVersion != 1 && _fileHeader.DataVersion != 2 && _fileHeader.DataVersion != 3
                    && _fileHeader.DataVersion != 4 && _fileHeader.DataVersion != 5 && _fileHeader.DataVersion != 6 && _fileHeader.DataVersion != 10)
                    throw new InvalidDataException(String.Format(Localization.ErrorInvalidDataVersion, _fileHeader.DataVersion));

                Log.LogVerbose("Preparing temp tables");
                CreateTempTables(con);
                Log.LogVerbose("Temp tables prepared");

                Log.LogVerbose("Reading data", Log.EventId.DataReading);

                Dictionary<int, double> monthHours = new Dictionary<int, double>();
                int monthNumber;
                DateTime monthSince;
                //prvy mesiac, ktory sa zocita s intervalmi
                using (SqlCommand comm = new SqlCommand(@"SELECT iPropertyValue
                        FROM tProperty
                        WHERE sProperty = 'Mon.Usage.CurrentMonthColumn'
                    ", con, _tran))
                {
                    monthNumber = (int)comm.ExecuteScalar();
                    //konkretny datum
                    comm.CommandText = @"SELECT dPropertyValue FROM tProperty WHERE sProperty = 'Mon.Usage.CurrentMonthSince'";
                    monthSince = (DateTime)comm.ExecuteScalar();
                }

                try
                {
                    LoadData(con, monthSince, monthNumber, monthHours);
                }
                catch (Mimerex.Monitoring.Protocol.MonProtocolException ex)
                {
                    threadException = ex;
                    // pass no more operations interrupt import, hod sa to co je naplnene do DB
                }

                Log.LogVerbose("Deleting duplicate data");
                RemoveDuplicates(con, dtEnd);

                DateTime start = DateTime.Now;

                Log.LogVerbose("Updating version in database", Log.EventId.DataUpdating);

                SqlTransaction trans;
                if (tran == null)
                {
                    trans = con.BeginTransaction();
                }
                else
                {
                    trans = tran;
                }

                int fileId = 0;
                try
                {
                    using (SqlCommand com = new SqlCommand(@"
                    SELECT MAX(intFileId) FROM tblFile
                    ", con, trans))
                    {
                        try
                        {
                            fileId = (int)com.ExecuteScalar();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw new Exception(String.Format(Localization.ErrorWhileCompilingData, -1, "null"), ex);
                }

                //update version
                try
                {
                    using (SqlCommand versionCommand = new SqlCommand(@"
                    UPDATE tComputer SET
                        sComputerMonitoringAgentVersion=@AgentVersion,
                        dComputerMonitoringAgentVersionLastDetected=GETUTCDATE()
                    WHERE
                        iComputerId=@ComputerId
                ", con, trans))
                    {
                        versionCommand.Parameters.Add("@AgentVersion", SqlDbType.NVarChar, 255).Value = _fileHeader.AgentVersion;
                        versionCommand.Parameters.Add("@ComputerId", SqlDbType.Int).Value = _computerId;

                        versionCommand.ExecuteNonQuery();
                    }
                }
                catch (SqlException)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw;
                }

                Log.LogVerbose("Agent version updated", Log.EventId.DataUpdating);
                Log.LogVerbose(String.Format("Version updated in {0}.", DateTime.Now - start), Log.EventId.DataUpdated);

                try
                {
                    FilterFiles(con, trans);

                    List<string> update = new List<string>();
                    update.Add(
                    @"INSERT INTO tblFile(
                        txtName,
                        txtExt,
                        iInsertSourceRecordAuxId,
                        Hash)
                    SELECT
                        txtName,
                        txtExt,
                        intFileId,
                        Hash
                    FROM #tblFile
                    WHERE intDbId IS NULL");
                    update.Add(
                    @"UPDATE #tblFile SET intDbId=F.intFileId FROM #tblFile TF INNER JOIN tblFile F ON F.iInsertSourceRecordAuxId=TF.intFileId WHERE TF.intDbId IS NULL");
                    update.Add(
                    @"UPDATE tblFile SET iInsertSourceRecordAuxId=NULL");
                    update.Add(
                    @"INSERT INTO tblFileStringInfo (
                        intLanguage,
                        intCodePage,
                        txtComments,
                        txtFileDescription,
                        txtInternalName,
                        txtLegalCopyright,
                        txtLegalTrademarks,
                        txtPrivateBuild,
                        txtSpecialBuild,
                        txtFileVersion,
                        txtCompanyName,
                        txtOriginalFilename,
                        txtProductName,
                        txtProductVersion, 
                        lintFileId)
                    SELECT
                        S.intLanguage,
                        S.intCodePage,
                        S.txtComments,
                        S.txtFileDescription,
                        S.txtInternalName,
                        S.txtLegalCopyright,
                        S.txtLegalTrademarks,
                        S.txtPrivateBuild,
                        S.txtSpecialBuild,
                        S.txtFileVersion,
                        S.txtCompanyName,
                        S.txtOriginalFilename,
                        S.txtProductName,
                        S.txtProductVersion, 
                        F.intDbId
                    FROM #tblFileStringInfo S
                    INNER JOIN #tblFile F ON
                        F.intFileId=S.lintFileId");
                    update.Add(
                    @"INSERT INTO tblFileVerInfo (
                        [lintFileId],
        	            [intFileVersionMS],
	                    [intFileVersionLS],
	                    [intProductVersionMS],
	                    [intProductVersionLS],
	                    [intFileFlagsMask],
	                    [intFileFlags],
	                    [intFileOS],
	                    [intFileType],
	                    [intFileSubtype],
	                    [intFileDateMS],
	                    [intFileDateLS])
                    SELECT
                        F.intDbId,
        	            V.intFileVersionMS,
	                    V.intFileVersionLS,
	                    V.intProductVersionMS,
	                    V.intProductVersionLS,
	                    V.intFileFlagsMask,
	                    V.intFileFlags,
	                    V.intFileOS,
	                    V.intFileType,
	                    V.intFileSubtype,
	                    V.intFileDateMS,
	                    V.intFileDateLS
                    FROM #tblFileVerInfo V
                    INNER JOIN #tblFile F ON
                        F.intFileId=V.lintFileId
                    ");
                    update.Add(
                    @"update #tProcess
                        set liFileId=TF.intDbId
                    FROM #tProcess TP
                    INNER JOIN #tblFile TF ON TP.liFileId = TF.intFileId");

                    foreach (string upd in update)
                    {
                        using (SqlCommand com = new SqlCommand(upd, con, trans))
                        {
                            int timeLength = (int)(dtEnd - DateTime.Now).TotalSeconds;
                            if (timeLength <= 0)
                            {
                                throw new TimeoutException();
                            }

                            com.Parameters.Add("@ComputerId", SqlDbType.Int).Value = _computerId;

                            com.CommandTimeout = timeLength;

                            DateTime updateStart = DateTime.Now;
                            Log.LogVerbose(String.Format("Update '{0} to be processed", upd.Substring(0, upd.Length > 30 ? 30 : upd.Length)));
                            com.ExecuteNonQuery();
                            Log.LogVerbose(String.Format("Update '{0}' processed in {1}.", upd.Substring(0, upd.Length > 30 ? 30 : upd.Length), DateTime.Now - updateStart), Log.EventId.Timing);
                        }
                    }

                    Log.LogVerbose(String.Format("Recognizing processes."), Log.EventId.DataUpdated);
                    var linkStart = DateTime.Now;
                    Log.LogVerbose(String.Format("Linking applications to files."), Log.EventId.Timing);
                    SwLib.Instance.RelinkFromSpecificFile(fileId, con, trans);
                    Log.LogVerbose(String.Format("Linking applications to files took {0}.", DateTime.Now - linkStart), Log.EventId.Timing);

                    if ((int)(dtEnd - DateTime.Now).TotalSeconds <= 0)
                    {
                        throw new TimeoutException();
                    }

                    Log.LogVerbose(String.Format("Start HW/SW Usage."), Log.EventId.DataUpdated);
                    if (_start != DateTime.MaxValue && _end != DateTime.MinValue)
                    {

                        //pocitanie SW runtime na Software tab + Usage monthly/daily
                        foreach (var time in monthHours)
                        {
                            using (SqlCommand comm = new SqlCommand(string.Format(@"UPDATE tComputer SET RuntimeHoursMonth{0} = ISNULL(RuntimeHoursMonth{0},0) + @Hours 
                                            WHERE iComputerId=@compId", time.Key), con, trans))
                            {
                                comm.Parameters.Add("@Hours", SqlDbType.Float).Value = time.Value;
                                comm.Parameters.Add("@compId", SqlDbType.Int).Value = _computerId;
                                comm.ExecuteNonQuery();
                            }
                        }
                        CalculateSoftwareUsage(con, trans, monthNumber, monthSince, monthHours);
                    }

                    Log.LogVerbose(String.Format("End HW/SW Usage."), Log.EventId.DataUpdated);
                }
                catch (SqlException)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    if (tran == null)
                    {
                        trans.Rollback();
                    }
                    throw new Exception(String.Format(Localization.ErrorWhileUpdating, _computerId), ex);
                }
               
                if (tran == null)
                {
                    trans.Commit();
                }
                Log.LogVerbose(String.Format("Data from computer id '{0}' was processed", _computerId), Log.EventId.DataProcessed);

                if (threadException != null)
                    throw threadException; // throw stored exception
            }
        }

        private void UpdateProdTimes(List<ProductUsageInfo> prodTimes, int prodId, TimeSpan diffTime, int month, TimeSpan fileTime)
        {
            int index = prodTimes.FindIndex((pui) => pui.ProductId == prodId && pui.MonthNumber == month);
            if (index >= 0)
                prodTimes[index].UsageTime += diffTime;
            else
            {
                prodTimes.Add(new ProductUsageInfo(prodId, diffTime, month));
                index = prodTimes.Count - 1;
            }

            if (prodTimes[index].UsageTime > fileTime)
                prodTimes[index].UsageTime = fileTime;

        }

        private void UpdateRecordsWithTZone(SqlConnection con)
        {
            //doplnit timezone offset - ActiveWindow
            foreach (AgentDataProcess.ActiveWindowRow aw in _dataSet.ActiveWindow.Rows)
            {
                if (aw.UtcWindowStart == DateTime.MinValue)
                    aw.UtcWindowStart = ConvertToUtc(aw.PersonId, aw.WindowLocalStart, con);
            }

            //doplnit timezone offset - UserLogin
            using (SqlCommand com = new SqlCommand(@"
                select 
                    DISTINCT
                    dUserLoginSessionStart,
                    liUserLoginPersonId,
                    (select
	                    case when TimeZone is null 
		                    then (select sPropertyValue from tProperty where sProperty='DefaultTimeZone') 
		                    else TimeZone
	                    end TimeZone
                    from tPerson where iPersonId=liUserLoginPersonId) TZone
                from #tUserLogin 
                where SessionStartUtc IS NULL", con, _tran))
            {
                SqlDataAdapter adapter = new SqlDataAdapter(com);
                DataTable dt = new DataTable();
                adapter.Fill(dt);

                foreach (DataRow row in dt.Rows)
                {
                    using (SqlCommand updateCom = new SqlCommand(@"
                        update 
                            #tUserLogin set SessionStartUtc=@UtcStart
                        where
                            dUserLoginSessionStart = @OriginalStart AND liUserLoginPersonId=@PersonId", con, _tran))
                    {
                        updateCom.Parameters.Add("@UtcStart", SqlDbType.DateTime).Value = TimeZoneInfo.ConvertTimeToUtc((DateTime)row["dUserLoginSessionStart"],TimeZoneInfo.FindSystemTimeZoneById(row["TZone"].ToString()));
                        updateCom.Parameters.Add("@OriginalStart", SqlDbType.DateTime).Value = ((DateTime)row["dUserLoginSessionStart"]);
                        updateCom.Parameters.Add("@PersonId", SqlDbType.Int).Value = ((int)row["liUserLoginPersonId"]);
                        updateCom.ExecuteNonQuery();
                    }
                }
            }

            //doplnit timezone offset - PrintJob
            using (SqlCommand com = new SqlCommand(@"
                select 
                    DISTINCT
                    Submitted,
                    PrintedByPersonId,
                    (select
	                    case when TimeZone is null 
		                    then (select sPropertyValue from tProperty where sProperty='DefaultTimeZone') 
		                    else TimeZone
	                    end TimeZone
                    from tPerson where iPersonId=PrintedByPersonId) TZone
                from #PrintJob 
                where SubmittedUtc IS NULL
                ", con, _tran))
            {
                SqlDataAdapter adapter = new SqlDataAdapter(com);
                DataTable dt = new DataTable();
                adapter.Fill(dt);

                foreach (DataRow row in dt.Rows)
                {
                    using (SqlCommand updateCom = new SqlCommand(@"
                        update 
                            #PrintJob set SubmittedUtc=@UtcStart
                        where
                            Submitted = @OriginalStart AND PrintedByPersonId=@PersonId", con, _tran))
                    {
                        updateCom.Parameters.Add("@UtcStart", SqlDbType.DateTime).Value = TimeZoneInfo.ConvertTimeToUtc((DateTime)row["Submitted"], TimeZoneInfo.FindSystemTimeZoneById(row["TZone"].ToString()));
                        updateCom.Parameters.Add("@OriginalStart", SqlDbType.DateTime).Value = ((DateTime)row["Submitted"]);
                        updateCom.Parameters.Add("@PersonId", SqlDbType.Int).Value = ((int)row["PrintedByPersonId"]);
                        updateCom.ExecuteNonQuery();
                    }
                }
            }
        }

        private DateTime ConvertToUtc(int userId,DateTime dt, SqlConnection con)
        {
            string timezone;
            using (SqlCommand com = new SqlCommand(@"
                select
	                case when TimeZone is null 
		                then (select sPropertyValue from tProperty where sProperty='DefaultTimeZone') 
		                else TimeZone
	                end TimeZone
                from tPerson where iPersonId=@id", con, _tran))
            {
                com.Parameters.Add("id", SqlDbType.Int).Value = userId;
                object result = com.ExecuteScalar();
                timezone = result.ToString();
            }

            TimeZoneInfo tzone = TimeZoneInfo.FindSystemTimeZoneById(timezone);
            return TimeZoneInfo.ConvertTimeToUtc(dt, tzone);
        }

        private void LoadData(SqlConnection con)
        {
            LoadData(con, DateTime.UtcNow, 0, null);
        }

        private void LoadData(SqlConnection con, DateTime monthSince, int monthNumber, Dictionary<int, double> monthHours)
        {
            if (!_usageOnly)
            {
                _dataSet = new AgentDataProcess();
            }
            _pmIntervals = new List<Tuple<DateTime, DateTime>>();

            Mimerex.Monitoring.Protocol.MonProtocolObject obj = null;
            do
            {
                long pos = _stream.Position;
                obj = Mimerex.Monitoring.Protocol.MonProtocolReader.Read(_stream);

                if (obj == null)
                    break;

                switch (obj.GetProtocolObjectType())
                {
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.Invalid:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ProtocolObjectArray:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ProtocolObjectCollection:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.FileHeader:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ClientInfo:
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ActiveWindow:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ActiveWindowWithURL:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ActiveWindowWithTZone:
                        try
                        {
                            var win = obj as Mimerex.Monitoring.Protocol.ActiveWindow;
                            int personId = CheckUser((win.User).ToLower());
                            // A window without a user has no person to be stored for.
                            if (win.StartTime == DateTime.MinValue || personId == -1 && !_usageOnly)
                                break;

                            if (_usageOnly)
                            {
                                if (win.EndTime.Ticks == 0)
                                    break;

                                DateTime monthback = monthSince;
                                int monthNum = monthNumber;
                                while (win.EndTime < monthback)
                                {
                                    monthback = monthback.AddMonths(-1);
                                    monthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                                }

                                DateTime dtFrom = win.StartTime.ToUniversalTime();
                                DateTime dtTo = win.EndTime.ToUniversalTime();

                                TimeSpan diffTime = dtTo - dtFrom;

                                if (diffTime > TimeSpan.Zero)
                                {
                                    if (monthback > dtFrom && monthback < dtTo)
                                    {
                                        TimeSpan segment1 = dtTo - monthback;
                                        TimeSpan segment2 = monthback - dtFrom;
                                        int prevMonthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                                        AddHWTime(monthHours, segment1, monthNum);
                                        AddHWTime(monthHours, segment2, prevMonthNum);
                                    }
                                    else
                                    {
                                        AddHWTime(monthHours, diffTime, monthNum);
                                    }
                                }
                            }
                            else
                            {
                                AgentDataProcess.ActiveWindowRow awRow = _dataSet.ActiveWindow.NewActiveWindowRow();
                                awRow.Id = Guid.NewGuid();
                                awRow.WindowLocalStart = win.StartTime;
                                if (win.EndTime.Ticks != 0) awRow.WindowLocalEnd = win.EndTime;
                                awRow.InactivitySeconds = win.InactivityTime;
                                if (!float.IsNaN(win.AverageCPUUsage) && !float.IsInfinity(win.AverageCPUUsage)) awRow.AverageCPUUsage = win.AverageCPUUsage;
                                if (!float.IsNaN(win.AverageMemoryUsage) && !float.IsInfinity(win.AverageMemoryUsage)) awRow.AverageMemoryUsage = win.AverageMemoryUsage;
                                if (!float.IsNaN(win.CPUOverloadTime)) awRow.CPUOverloadSeconds = win.CPUOverloadTime;
                                if (!float.IsNaN(win.MemOverloadTime)) awRow.MemoryOverloadSeconds = win.MemOverloadTime;
                                awRow.Title = StringLib.Trunc(win.Title, 255);
                                awRow.ComputerId = _computerId;
                                awRow.ProcessStart = win.ProcessStartTime;
                                awRow.ProcessPID = win.ProcessId;
                                awRow.PersonId = personId;
                                awRow.PrivateMode = false;
                                if (win.GetProtocolObjectType() != Mimerex.Monitoring.Protocol.ProtocolObjectType.ActiveWindow && !String.IsNullOrEmpty(((Mimerex.Monitoring.Protocol.ActiveWindowWithURL)win).Url))
                                {
                                    try
                                    {
                                        awRow.Url = ((Mimerex.Monitoring.Protocol.ActiveWindowWithURL)win).Url.Substring(0, Math.Min(MaxUrlLength, ((Mimerex.Monitoring.Protocol.ActiveWindowWithURL)win).Url.Length));
                                    }
                                    catch (UriFormatException)
                                    {
                                    }
                                }
                                if (win.GetProtocolObjectType() != Mimerex.Monitoring.Protocol.ProtocolObjectType.ActiveWindowWithTZone)
                                    awRow.UtcWindowStart = DateTime.MinValue; //dostane zo servera podla offsetu z template pri ukladani do db
                                else
                                    awRow.UtcWindowStart = awRow.WindowLocalStart.AddHours(-((Mimerex.Monitoring.Protocol.ActiveWindowWithTZone)win).TimeZoneOffset);
                                _dataSet.ActiveWindow.AddActiveWindowRow(awRow);
                            }
                            if (win.StartTime < _start)
                                _start = win.StartTime;
                            if (win.EndTime > _end)
                                _end = win.EndTime;
                        }
                        catch (Exception exc)
                        {
                            throw new Exception("Vyjimka v ActiveWindow: ", exc);
                        }
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ProcessStarted:
                        try
                        {
                            var proc = obj as Mimerex.Monitoring.Protocol.ProcessStarted;
                            proc.PathName = proc.PathName.Replace('\\', '/'); // the agent's Windows path: Path splits only at '/' under Mono
                            int user = CheckUser(proc.User.ToLower());
                            //Niekedy vyskoci v proc.StartTime -> invalid DateTime
                            if (proc.StartTime < new DateTime(1900, 1, 1))
                                break;

                            int fileId = 0;
                            using (SqlCommand hashCommand = new SqlCommand(
@"INSERT INTO #tblFile(txtName, txtExt) VALUES (@ParamName, @ParamExt)
                                                        SET @id = SCOPE_IDENTITY()", con, _tran))
                            {
                                hashCommand.Parameters.Add("@ParamName", SqlDbType.NVarChar, 255).Value = Path.GetFileNameWithoutExtension(proc.PathName).ToLower();
                                hashCommand.Parameters.Add("@ParamExt", SqlDbType.NVarChar, 255).Value = Path.GetExtension(proc.PathName).Length > 2 ? Path.GetExtension(proc.PathName).Substring(1) : Path.GetExtension(proc.PathName);

                                SqlParameter outputIdParam = hashCommand.Parameters.Add("@id", SqlDbType.Int);
                                outputIdParam.Direction = ParameterDirection.Output;

                                hashCommand.ExecuteNonQuery();

                                fileId = (int)outputIdParam.Value;
                            }

                            using (SqlCommand processCommand = new SqlCommand(
@"INSERT INTO #tProcess( 
                                    dProcessFrom, 
                                    liProcessComputerId, 
                                    iProcessPid, 
                                    sProcessName, 
                                    liProcessPersonId,
                                    liFileId)
                                VALUES( 
                                    @ParamProcessFrom, 
                                    @ParamProcessComputerId, 
                                    @ParamProcessPid, 
                                    @ParamProcessName, 
                                    @ParamProcessPersonId,
                                    @ParamProcessFileId)", con, _tran))
                            {
                                processCommand.Parameters.Add("@ParamProcessFileId", SqlDbType.Int).Value = fileId;
                                processCommand.Parameters.Add("@ParamProcessFrom", SqlDbType.DateTime).Value = proc.StartTime;
                                processCommand.Parameters.Add("@ParamProcessComputerId", SqlDbType.Int).Value = _computerId;
                                processCommand.Parameters.Add("@ParamProcessPid", SqlDbType.Int).Value = proc.ProcessId;
                                processCommand.Parameters.Add("@ParamProcessName", SqlDbType.NVarChar, 128).Value = proc.ProcessName;
                                if (user < 0)
                                    processCommand.Parameters.Add("@ParamProcessPersonId", SqlDbType.Int).Value = DBNull.Value;
                                else
                                    processCommand.Parameters.Add("@ParamProcessPersonId", SqlDbType.Int).Value = user;
                                processCommand.ExecuteNonQuery();
                            }

                            if (proc.ProcessId == 1060)
                            {
                                Log.LogVerbose(proc.ToString());
                            }

                            using (SqlCommand filesCommand = new SqlCommand(
                                @"INSERT INTO #tblFileStringInfo(txtFileVersion,txtCompanyName,txtOriginalFilename,txtProductName,txtProductVersion, lintFileId) VALUES
                                (@ParamProcessFileVersion, @ParamProcessCompanyName, @ParamProcessOriginalFileName, @ParamProcessProductName, @ParamProcessProductVersion, @ParamFileId)", con, _tran))
                            {
                                filesCommand.Parameters.Add("@ParamProcessProductName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(proc.ProductName);
                                filesCommand.Parameters.Add("@ParamProcessProductVersion", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(proc.ProductVersion);
                                filesCommand.Parameters.Add("@ParamProcessFileVersion", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(proc.FileVersion);
                                filesCommand.Parameters.Add("@ParamProcessCompanyName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(proc.CompanyName);
                                filesCommand.Parameters.Add("@ParamProcessOriginalFileName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(proc.OriginalFileName);
                                filesCommand.Parameters.Add("@ParamFileId", SqlDbType.Int).Value = fileId;

                                filesCommand.ExecuteNonQuery();
                            }
                        }
                        catch (Exception exc)
                        {
                            throw new Exception("Vyjimka v ProcessStarted: ",exc);
                        }
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ProcessStartedAllInfo:
                        try
                        {
                            var procAi = obj as Mimerex.Monitoring.Protocol.ProcessStartedAllInfo;
                            procAi.PathName = procAi.PathName.Replace('\\', '/'); // the agent's Windows path: Path splits only at '/' under Mono

                            int user = CheckUser(procAi.User.ToLower());

							if (procAi.StartTime < new DateTime(1900, 1, 1))
								break;

                            if (user == -1)
                                break;

                            int fileId = 0;

                            using (SqlCommand processCommand = new SqlCommand(
@"INSERT INTO #tblFile(txtName, txtExt) VALUES (@ParamName, @ParamExt)
                                    SET @id = SCOPE_IDENTITY()", con, _tran))
                            {
                                if (Path.GetExtension(procAi.PathName).Length < 1)
                                {
                                    processCommand.Parameters.Add("@ParamName", SqlDbType.NVarChar, 255).Value = DBNull.Value;
                                    processCommand.Parameters.Add("@ParamExt", SqlDbType.NVarChar, 255).Value = DBNull.Value;

                                }
                                else
                                {
                                    processCommand.Parameters.Add("@ParamName", SqlDbType.NVarChar, 255).Value = Path.GetFileNameWithoutExtension(procAi.PathName);
                                    processCommand.Parameters.Add("@ParamExt", SqlDbType.NVarChar, 255).Value = Path.GetExtension(procAi.PathName).Length > 2 ? Path.GetExtension(procAi.PathName).Substring(1) : Path.GetExtension(procAi.PathName);
                                }
                                SqlParameter outputIdParam = processCommand.Parameters.Add("@id", SqlDbType.Int);
                                outputIdParam.Direction = ParameterDirection.Output;

                                processCommand.ExecuteNonQuery();

                                fileId = (int)outputIdParam.Value;
                            }

                       
                            FileHash fileHash = new FileHash();
                            {
                                fileHash.Path = procAi.PathName;
                                fileHash.Name = Path.GetFileNameWithoutExtension(procAi.PathName);
                                fileHash.Ext = Path.GetExtension(procAi.PathName).Length > 2 ? Path.GetExtension(procAi.PathName).Substring(1) : Path.GetExtension(procAi.PathName);

                                using (SqlCommand processCommand = new SqlCommand(
@"INSERT INTO #tProcess( 
                                            dProcessFrom, 
                                            liProcessComputerId, 
                                            iProcessPid, 
                                            sProcessName, 
                                            liProcessPersonId,
                                            liFileId)
                                        VALUES( 
                                            @ParamProcessFrom, 
                                            @ParamProcessComputerId, 
                                            @ParamProcessPid, 
                                            @ParamProcessName, 
                                            @ParamProcessPersonId,
                                            @ParamProcessFileId)", con, _tran))
                                {

                                    processCommand.Parameters.Add("@ParamProcessFileId", SqlDbType.Int).Value = fileId;
                                    processCommand.Parameters.Add("@ParamProcessFrom", SqlDbType.DateTime).Value = Monitoring.DetailedRecords.PartitionedDataAdapter.StripMiliseconds(procAi.StartTime);
                                    processCommand.Parameters.Add("@ParamProcessComputerId", SqlDbType.Int).Value = _computerId;
                                    processCommand.Parameters.Add("@ParamProcessPid", SqlDbType.Int).Value = procAi.ProcessId;
                                    processCommand.Parameters.Add("@ParamProcessName", SqlDbType.NVarChar, 128).Value = procAi.ProcessName;

                                    if (user < 0)
                                        processCommand.Parameters.Add("@ParamProcessPersonId", SqlDbType.Int).Value = DBNull.Value;
                                    else
                                        processCommand.Parameters.Add("@ParamProcessPersonId", SqlDbType.Int).Value = user;

                                    processCommand.ExecuteNonQuery();
                                }

                                if (!procAi.VersionInfo.Empty)
                                {
                                    fileHash.vi = procAi.VersionInfo;

                                    using (SqlCommand versionInfoCommand = new SqlCommand(
                                        @"INSERT iNTO #tblFileVerInfo(
                                            [lintFileId],
        	                                [intFileVersionMS],
	                                        [intFileVersionLS],
	                                        [intProductVersionMS],
	                                        [intProductVersionLS],
	                                        [intFileFlagsMask],
	                                        [intFileFlags],
	                                        [intFileOS],
	                                        [intFileType],
	                                        [intFileSubtype],
	                                        [intFileDateMS],
	                                        [intFileDateLS]
                                        ) VALUES (
                                            @ParamFileId,
        	                                @ParamFileVersionMS,
	                                        @ParamFileVersionLS,
	                                        @ParamProductVersionMS,
	                                        @ParamProductVersionLS,
	                                        @ParamFileFlagsMask,
	                                        @ParamFileFlags,
	                                        @ParamFileOS,
	                                        @ParamFileType,
	                                        @ParamFileSubtype,
	                                        @ParamFileDateMS,
	                                        @ParamFileDateLS
                                        )", con, _tran))
                                    {
                                        versionInfoCommand.Parameters.Add("@ParamFileId", SqlDbType.Int).Value = fileId;
                                        versionInfoCommand.Parameters.Add("@ParamFileVersionMS", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileVersionMS;
                                        versionInfoCommand.Parameters.Add("@ParamFileVersionLS", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileVersionLS;
                                        versionInfoCommand.Parameters.Add("@ParamProductVersionMS", SqlDbType.Int).Value = (int)procAi.VersionInfo.ProductVersionMS;
                                        versionInfoCommand.Parameters.Add("@ParamProductVersionLS", SqlDbType.Int).Value = (int)procAi.VersionInfo.ProductVersionLS;
                                        versionInfoCommand.Parameters.Add("@ParamFileFlagsMask", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileFlagsMask;
                                        versionInfoCommand.Parameters.Add("@ParamFileFlags", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileFlags;
                                        versionInfoCommand.Parameters.Add("@ParamFileOS", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileOS;
                                        versionInfoCommand.Parameters.Add("@ParamFileType", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileType;
                                        versionInfoCommand.Parameters.Add("@ParamFileSubtype", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileSubtype;
                                        versionInfoCommand.Parameters.Add("@ParamFileDateMS", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileDateMS;
                                        versionInfoCommand.Parameters.Add("@ParamFileDateLS", SqlDbType.Int).Value = (int)procAi.VersionInfo.FileDateLS;

                                        versionInfoCommand.ExecuteNonQuery();
                                    }

                                    if (procAi.VersionInfo.StringInfo != null)
                                    {
                                        foreach (var si in procAi.VersionInfo.StringInfo)
                                        {
                                            fileHash.si.Add(si.LangCodepage.wLanguage,
                                                new FileHash.FSI
                                                {
                                                    Codepage = si.LangCodepage.wCodePage,
                                                    Comments = si.Comments,
                                                    CompName = si.CompanyName,
                                                    FileDesc = si.FileDescription,
                                                    FileVer = si.FileVersion,
                                                    InternalName = si.InternalName,
                                                    OrigFn = si.OriginalFilename,
                                                    ProdName = si.ProductName,
                                                    ProdVer = si.ProductVersion
                                                });

                                            using (SqlCommand filesCommand = new SqlCommand(
@"INSERT INTO #tblFileStringInfo(
                                                intLanguage,
                                                intCodePage,
                                                txtComments,
                                                txtFileDescription,
                                                txtInternalName,
                                                txtLegalCopyright,
                                                txtLegalTrademarks,
                                                txtPrivateBuild,
                                                txtSpecialBuild,
                                                txtFileVersion,
                                                txtCompanyName,
                                                txtOriginalFilename,
                                                txtProductName,
                                                txtProductVersion, 
                                                lintFileId) 
                                            VALUES(
                                                @ParamProcessLanguage,
                                                @ParamProcessCodePage,
                                                @ParamProcessComments,
                                                @ParamProcessFileDescription,
                                                @ParamProcessInternalName,
                                                @ParamProcessLegaCopyright,
                                                @ParamProcessTrademarks,
                                                @ParamProcessPrivateBuild,
                                                @ParamProcessSpecialBuild,
                                                @ParamProcessFileVersion, 
                                                @ParamProcessCompanyName, 
                                                @ParamProcessOriginalFileName, 
                                                @ParamProcessProductName, 
                                                @ParamProcessProductVersion, 
                                                @ParamFileId
                                            )", con, _tran))
                                            {
                                                filesCommand.Parameters.Add("@ParamProcessProductName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.ProductName);
                                                filesCommand.Parameters.Add("@ParamProcessProductVersion", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.ProductVersion);
                                                filesCommand.Parameters.Add("@ParamProcessFileVersion", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.FileVersion);
                                                filesCommand.Parameters.Add("@ParamProcessCompanyName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.CompanyName);
                                                filesCommand.Parameters.Add("@ParamProcessOriginalFileName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.OriginalFilename);
                                                filesCommand.Parameters.Add("@ParamFileId", SqlDbType.Int).Value = fileId;
                                                filesCommand.Parameters.Add("@ParamProcessLanguage", SqlDbType.Int).Value = si.LangCodepage.wLanguage;
                                                filesCommand.Parameters.Add("@ParamProcessCodePage", SqlDbType.Int).Value = si.LangCodepage.wCodePage;
                                                filesCommand.Parameters.Add("@ParamProcessComments", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.Comments);
                                                filesCommand.Parameters.Add("@ParamProcessFileDescription", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.FileDescription);
                                                filesCommand.Parameters.Add("@ParamProcessInternalName", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.InternalName);
                                                filesCommand.Parameters.Add("@ParamProcessLegaCopyright", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.LegalCopyright);
                                                filesCommand.Parameters.Add("@ParamProcessTrademarks", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.LegalTrademarks);
                                                filesCommand.Parameters.Add("@ParamProcessPrivateBuild", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.PrivateBuild);
                                                filesCommand.Parameters.Add("@ParamProcessSpecialBuild", SqlDbType.NVarChar, 255).Value = Db.ObjectOrDBNull(si.SpecialBuild);

                                                filesCommand.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                }

                                using (SqlCommand hashCommand = new SqlCommand(
@"UPDATE #tblFile SET CsvSig = @csvSig, Hash = @hash WHERE intFileId = @id", con, _tran))
                                {
                                    string csvSig = fileHash.GetCsvSig();

                                    hashCommand.Parameters.Add("@id", SqlDbType.Int).Value = fileId;
                                    hashCommand.Parameters.Add("@csvSig", SqlDbType.NVarChar, 4000).Value = csvSig;
                                    hashCommand.Parameters.Add("@hash", SqlDbType.VarBinary, 20).Value = fileHash.SHA1HashStringForUTF16String(csvSig);

                                    hashCommand.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            throw new Exception("Vyjimka v ProcessStartedAllInfo: ", exc);
                        }
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.ProcessTerminated:
                        try
                        {
                            var procTerm = obj as Mimerex.Monitoring.Protocol.ProcessTerminated;

                            //Niekedy vyskoci v proc.StartTime -> invalid DateTime
                            if (procTerm.StartTime < new DateTime(1900, 1, 1))
                                break;

                            if (procTerm.ExitTime < new DateTime(1900, 1, 1))
                                break;
                           
                            using (SqlCommand c = new SqlCommand(
@"INSERT INTO #tProcessTerminated(
                                            dProcessTo,
                                            iProcessExitCode,
                                            iProcessPid,
                                            dProcessFrom,
                                            liProcessComputerId)
                                        VALUES(
                                            @ParamProcessTo,
                                            @ParamProcessExitCode,
                                            @ParamProcessId,
                                            @ParamProcessFrom,
                                            @ParamProcessComputerId)", con, _tran))
                            {
                                c.Parameters.Add("@ParamProcessTo", SqlDbType.DateTime).Value = procTerm.ExitTime;
                                c.Parameters.Add("@ParamProcessExitCode", SqlDbType.Int).Value = procTerm.ExitCode;
                                c.Parameters.Add("@ParamProcessId", SqlDbType.Int).Value = procTerm.ProcessId;
                                c.Parameters.Add("@ParamProcessFrom", SqlDbType.DateTime).Value = SafeDateTime(procTerm.StartTime);
                                c.Parameters.Add("@ParamProcessComputerId", SqlDbType.Int).Value = _computerId;

                                c.ExecuteNonQuery();
                            }
                        }
                        catch (Exception exc)
                        {
                            throw new Exception("Vyjimka v ProcessTerminated: ",exc);
                        }
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.UserLogin:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.UserLoginWithTZone:
                        if (!_usageOnly)
                        {
                            try
                            {
                                var login = obj as Mimerex.Monitoring.Protocol.UserLogin;
                                int user = CheckUser((login.Name).ToLower());
                                if (user == -1)
                                    break;

                                using (SqlCommand c = new SqlCommand(
@"INSERT INTO #tUserLogin(
                                                dUserLoginSessionStart, 
                                                dUserLoginSessionStop, 
                                                liUserLoginPersonId, 
                                                liUserLoginComputerId,
                                                SessionStartUtc )
		                                    VALUES(
                                                @ParamUserLoginSessionStart, 
                                                @ParamUserLoginSessionStop, 
                                                @ParamUserLoginPersonId, 
                                                @ParamUserLoginComputerId,
                                                @SessionStartUtc)", con, _tran))
                                {
                                    c.Parameters.Add("@ParamUserLoginSessionStart", SqlDbType.DateTime).Value = login.SessionStart;
                                    c.Parameters.Add("@ParamUserLoginSessionStop", SqlDbType.DateTime).Value = login.SessionStop;
                                    c.Parameters.Add("@ParamUserLoginPersonId", SqlDbType.Int).Value = user;
                                    c.Parameters.Add("@ParamUserLoginComputerId", SqlDbType.Int).Value = _computerId;

                                    if (login.GetProtocolObjectType() != Mimerex.Monitoring.Protocol.ProtocolObjectType.UserLoginWithTZone)
                                        c.Parameters.Add("@SessionStartUtc", SqlDbType.DateTime).Value = DBNull.Value; //dostane zo servera podla offsetu z template pri ukladani do db
                                    else
                                        c.Parameters.Add("@SessionStartUtc", SqlDbType.DateTime).Value = login.SessionStart.AddHours(-((Mimerex.Monitoring.Protocol.UserLoginWithTZone)login).TimeZoneOffset);

                                    c.ExecuteNonQuery();
                                }
                            }
                            catch (Exception exc)
                            {
                                throw new Exception("Vyjimka v UserLogin: ",exc);
                            }
                        }
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.PrivateMode:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.PrivateModeWithTZone:
                        try
                        {
                            var privMode = obj as Mimerex.Monitoring.Protocol.PrivateMode;
                            int privateUser = CheckUser(privMode.User.ToLower());
                            if (privMode.Start == DateTime.MinValue || privateUser == -1 && !_usageOnly)
                                break;
                            DateTime dtFrom = privMode.Start.ToUniversalTime();
                            DateTime dtTo = privMode.End.ToUniversalTime();

                            if (_usageOnly)
                            {
                                if (privMode.End.Ticks == 0)
                                    break;

                                DateTime monthback = monthSince;
                                int monthNum = monthNumber;
                                while (privMode.End < monthback)
                                {
                                    monthback = monthback.AddMonths(-1);
                                    monthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                                }

                                TimeSpan diffTime = dtTo - dtFrom;

                                if (diffTime > TimeSpan.Zero)
                                {
                                    if (monthback > dtFrom && monthback < dtTo)
                                    {
                                        TimeSpan segment1 = dtTo - monthback;
                                        TimeSpan segment2 = monthback - dtFrom;
                                        int prevMonthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                                        AddHWTime(monthHours, segment1, monthNum);
                                        AddHWTime(monthHours, segment2, prevMonthNum);
                                    }
                                    else
                                    {
                                        AddHWTime(monthHours, diffTime, monthNum);
                                    }
                                }
                            }
                            else
                            {
                                AgentDataProcess.ActiveWindowRow privModeRow =
                                    _dataSet.ActiveWindow.NewActiveWindowRow();
                                privModeRow.Id = Guid.NewGuid();
                                privModeRow.WindowLocalStart = privMode.Start;
                                if (privMode.End.Ticks != 0) privModeRow.WindowLocalEnd = privMode.End;
                                privModeRow.InactivitySeconds = 0;
                                privModeRow.AverageCPUUsage = 0;
                                privModeRow.AverageMemoryUsage = 0;
                                privModeRow.CPUOverloadSeconds = 0;
                                privModeRow.MemoryOverloadSeconds = 0;
                                privModeRow.Title = Localization.PrivateMode;
                                privModeRow.ComputerId = _computerId;
                                privModeRow.PersonId = privateUser;
                                privModeRow.PrivateMode = true;
                                if (privMode.GetProtocolObjectType() == Mimerex.Monitoring.Protocol.ProtocolObjectType.PrivateModeWithTZone)
                                    privModeRow.UtcWindowStart = privModeRow.WindowLocalStart.AddHours(-((Mimerex.Monitoring.Protocol.PrivateModeWithTZone)privMode).TimeZoneOffset);
                                else
                                    privModeRow.UtcWindowStart = DateTime.MinValue; //dostane zo servera podla offsetu z template pri ukladani do db
                                _dataSet.ActiveWindow.AddActiveWindowRow(privModeRow);
                            }
                            if (privMode.Start < _start)
                                _start = privMode.Start;
                            if (privMode.End > _end)
                                _end = privMode.End;
                            if (privMode.End.Ticks != 0)
                                _pmIntervals.Add(new Tuple<DateTime, DateTime>(dtFrom, dtTo));
                        }
                        catch (Exception exc)
                        {
                            throw new Exception("Vyjimka v PrivateMode: ",exc);
                        }
                        break;
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.PrintJob:
                    case Mimerex.Monitoring.Protocol.ProtocolObjectType.PrintJobWithTZone:
                        if (!_usageOnly)
                        {
                            try
                            {
                                var print = obj as Mimerex.Monitoring.Protocol.PrintJob;
                                int printUser = CheckUser(print.User.ToLower());
                                if (printUser == -1)
                                    break;
                                using (SqlCommand c = new SqlCommand(
    @"
                                            INSERT INTO #PrintJob(
                                                Name,
	                                            Pages,
	                                            Color,
	                                            Submitted,
	                                            PrintedByPersonId,
	                                            PrinterName,
                                                PrinterModel,
	                                            PaperType,
                                                SubmittedUtc)
                                            VALUES (
                                                @Name,
	                                            @Pages,
	                                            @Color,
	                                            @Submitted,
	                                            @PrintedByPersonId,
	                                            @PrinterName,
                                                @PrinterModel,
	                                            @PaperType,
                                                @SubmittedUtc)
                                        ", con, _tran))
                                {
                                    c.Parameters.Add("@Name", SqlDbType.NVarChar, 100).Value = print.Name;
                                    c.Parameters.Add("@Pages", SqlDbType.Int).Value = print.Pages;
                                    c.Parameters.Add("@Color", SqlDbType.Bit).Value = print.ColorPrint == Mimerex.Monitoring.Protocol.PrintJob.ColorType.Unknown ? DBNull.Value : (object)(int)print.ColorPrint;
                                    c.Parameters.Add("@Submitted", SqlDbType.DateTime).Value = print.Submitted;
                                    c.Parameters.Add("@PrintedByPersonId", SqlDbType.Int).Value = printUser;
                                    c.Parameters.Add("@PrinterName", SqlDbType.NVarChar, 100).Value = print.Printer;
                                    c.Parameters.Add("@PrinterModel", SqlDbType.NVarChar, 100).Value = print.PrinterModel;
                                    c.Parameters.Add("@PaperType", SqlDbType.NVarChar, 50).Value = (print.PaperType == "") ? (object)DBNull.Value : print.PaperType;
                                    if (print.GetProtocolObjectType() != Mimerex.Monitoring.Protocol.ProtocolObjectType.PrintJobWithTZone)
                                    {
                                        c.Parameters.Add("@SubmittedUtc", SqlDbType.DateTime).Value = DBNull.Value;
                                    }
                                    else
                                    {
                                        c.Parameters.Add("@SubmittedUtc", SqlDbType.DateTime).Value = print.Submitted.AddHours(-((Mimerex.Monitoring.Protocol.PrintJobWithTZone)print).TimeZoneOffset);
                                    }

                                    c.ExecuteNonQuery();
                                }
                            }
                            catch (Exception exc)
                            {
                                throw new Exception("Vyjimka v PrintJob: ", exc);
                            }
                        }
                        break;
                    default:
                        // chyba nezname objekty neprimam dalej komunikovat
                        throw new Exception(String.Format(Localization.ErrorInvalidObject, obj.GetProtocolObjectType()));
                }
            } while (true);
        }

        private void CreateTempTables(SqlConnection con)
        {
            List<string> tables = new List<string>();

            if (!_usageOnly)
            {
                tables.Add(
    @"CREATE TABLE #tUserLogin(
	                    [iUserLoginId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	                    [dUserLoginSessionStart] [datetime] NULL,
	                    [dUserLoginSessionStop] [datetime] NULL,
	                    [liUserLoginPersonId] [int] NULL,
	                    [liUserLoginComputerId] [int] NULL,
                        [bUserUpdated] [bit] NULL,
                        SessionStartUtc datetime null
                    )");
            }

            #region #tblFile

            tables.Add(
    @"CREATE TABLE #tblFile(
	                    [intFileId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	                    [txtName] [nvarchar](255) NULL,
	                    [txtExt] [nvarchar](255) NULL,
	                    [intSize] [int] NULL,
                        [intDbId] [int] NULL,
                        [ProcessPID] [int] null,
                        [ProcessStart] [int] null,
                        [ProductId] [int] null,
                        [CsvSig] nvarchar(4000) null,
                        [Hash] varbinary(20) null
                    )");
            #endregion

            #region #tblFileStringInfo
            tables.Add(
    @"CREATE TABLE #tblFileStringInfo(
	                    [lintFileId] [int] NULL,
	                    [intLanguage] [int] NULL,
	                    [intCodePage] [int] NULL,
	                    [txtComments] [nvarchar](255) NULL,
	                    [txtCompanyName] [nvarchar](255) NULL,
	                    [txtFileDescription] [nvarchar](255) NULL,
	                    [txtFileVersion] [nvarchar](255) NULL,
	                    [txtInternalName] [nvarchar](255) NULL,
	                    [txtLegalCopyright] [nvarchar](255) NULL,
	                    [txtLegalTrademarks] [nvarchar](255) NULL,
	                    [txtOriginalFilename] [nvarchar](255) NULL,
	                    [txtProductName] [nvarchar](255) NULL,
	                    [txtProductVersion] [nvarchar](255) NULL,
	                    [txtPrivateBuild] [nvarchar](255) NULL,
	                    [txtSpecialBuild] [nvarchar](255) NULL
                    )");
            #endregion

            #region #tblFileVerInfo
            tables.Add(
    @"CREATE TABLE #tblFileVerInfo(
	                    [lintFileId] [int] NULL,
	                    [intFileVersionMS] [int] NULL,
	                    [intFileVersionLS] [int] NULL,
	                    [intProductVersionMS] [int] NULL,
	                    [intProductVersionLS] [int] NULL,
	                    [intFileFlagsMask] [int] NULL,
	                    [intFileFlags] [int] NULL,
	                    [intFileOS] [int] NULL,
	                    [intFileType] [int] NULL,
	                    [intFileSubtype] [int] NULL,
	                    [intFileDateMS] [int] NULL,
	                    [intFileDateLS] [int] NULL
                    )");
            #endregion

            #region #tProcess

            tables.Add(
    @"CREATE TABLE #tProcess(
	                    [iProcessId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	                    [dProcessFrom] [datetime] NULL,
	                    [dProcessTo] [datetime] NULL,
	                    [liProcessComputerId] [int] NULL,
	                    [iProcessPid] [int] NULL,
	                    [liProcessPersonId] [int] NULL,
	                    [iProcessExitCode] [int] NULL,
	                    [sProcessName] [nvarchar](128) NULL,
                        [liFileId] [int] NULL,
                        [bUserUpdated] [bit] NULL
                    )");
            #endregion

            #region #tProcessTerminated
            tables.Add(
    @"CREATE TABLE #tProcessTerminated(
	                    [iProcessId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
	                    [dProcessFrom] [datetime] NULL,
	                    [dProcessTo] [datetime] NULL,
	                    [liProcessComputerId] [int] NULL,
	                    [iProcessPid] [int] NULL,
	                    [liProcessPersonId] [int] NULL,
	                    [iProcessExitCode] [int] NULL,
	                    [sProcessName] [nvarchar](128) NULL
                    )");
            #endregion
            if (!_usageOnly)
            {
                #region PrintJob
                tables.Add(
    @"create table #PrintJob(
	                    id int identity not null,
	                    Name nvarchar(100) not null,
	                    Pages int not null,
	                    Color bit null,
	                    Submitted datetime not null,
	                    PrintedByPersonId int not null,
	                    PrinterName nvarchar(100) not null,
                        PrinterModel nvarchar(100) not null,
	                    PaperType nvarchar(50) null,
                        UserUpdated bit NULL,
                        SubmittedUtc datetime null

                    )");
                #endregion
            }
            foreach (string create in tables)
            {
                using (SqlCommand c = new SqlCommand(create, con, _tran))
                {
                    c.ExecuteNonQuery();
                }
            }

        }

        private void RemoveDuplicates(SqlConnection con,DateTime endTime)
        {
            //remove duplicit active windows
            if (!_usageOnly)
            {
                var awGroupped = _dataSet.ActiveWindow.GroupBy(aw => new { aw.WindowLocalStart, aw.PersonId });
                IEnumerable<Guid> uniqueGuids = awGroupped.Select(g => g.First().Id);
                int rows = _dataSet.ActiveWindow.Rows.Count;

                for (int i = 0; i < rows; i++)
                {
                    var aw = _dataSet.ActiveWindow[i];
                    if (uniqueGuids.FirstOrDefault(uniqueAW => uniqueAW == aw.Id) == Guid.Empty)
                    {
                        _dataSet.ActiveWindow.RemoveActiveWindowRow(aw);
                        i--;
                        rows--;
                    }
                    else
                    {
                       TimeSpan timeLength = aw.WindowLocalEnd - aw.WindowLocalStart;
                        if (timeLength.TotalSeconds < aw.InactivitySeconds)
                            aw.InactivitySeconds = timeLength.TotalSeconds;

                        if ((int)(endTime - DateTime.Now).TotalSeconds <= 0)
                        {
                            throw new TimeoutException();
                        }
                    }
                }
            }

            List<string> tables = new List<string>();
            if (!_usageOnly)
            {
                tables.Add(
                @"DELETE FROM #tUserLogin
                WHERE iUserLoginId NOT IN (
	                SELECT MAX(iUserLoginId)
	                FROM #tUserLogin GROUP BY dUserLoginSessionStart, liUserLoginPersonId
                )");
            }
            tables.Add(
            @"
                DELETE FROM #tProcess
                WHERE iProcessId NOT IN (
	                SELECT MAX(iProcessId)
	                FROM #tProcess GROUP BY dProcessFrom, iProcessPid)
            ");

            tables.Add(
            @"
                update #tProcess set liFileId=RemovedFiles.UniqueFileId 
                from #tProcess 
                inner join (
                    select F.intFileId, UniqueFiles.intFileId UniqueFileId 
	                from #tblFile F
                    left join (
	                    select max(intFileId) intFileId, [Hash]
                        from #tblFile F
                        group by [Hash]
	                ) UniqueFiles on not UniqueFiles.intFileId = F.intFileId AND F.[Hash] = UniqueFiles.[Hash]
	                where NOT UniqueFiles.intFileId IS NULL
                ) RemovedFiles on RemovedFiles.intFileId = #tProcess.liFileId
            ");

            tables.Add(
            @"
                DELETE FROM #tblFile 
                where intFileId not in (
                    select max(intFileId)
                    from #tblFile F
                    group by [Hash])
            ");

            tables.Add(
            @"DELETE FROM #tblFileVerInfo WHERE lintFileId NOT IN (
                SELECT intFileId FROM #tblFile)");

            tables.Add(
            @"DELETE FROM #tblFileStringInfo WHERE lintFileId NOT IN (
                SELECT intFileId FROM #tblFile)");

            foreach (string create in tables)
            {
                using (SqlCommand c = new SqlCommand(create, con, _tran))
                {
                    c.CommandTimeout = 300;
                    c.ExecuteNonQuery();
                }
            }
        }

        private void UpdateFileInAllAWs(SqlConnection con, SqlTransaction tran)
        {
            DateTime min = DateTime.MaxValue;
            DateTime max = DateTime.MinValue;
            List<int> persons = new List<int>();
            using (SqlCommand command = new SqlCommand(@"select 
	            TP.liProcessPersonId as Person,
	            max(TPT.dProcessTo) [To],
	            min(TP.dProcessFrom) [From]
            from #tProcess TP
            left join #tProcessTerminated TPT on (TPT.dProcessFrom = TP.dProcessFrom and TPT.iProcessPid=TP.iProcessPid and TPT.liProcessPersonId=TP.liProcessPersonId)
            group by TP.liProcessPersonId
            ", con, tran))
            {
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (Db.DBNullToNull(reader["From"]) != null && (DateTime)reader["From"] < min)
                    {
                        min = (DateTime)reader["From"];
                    }

                    if (Db.DBNullToNull(reader["To"]) == null)
                        max = DateTime.MaxValue;
                    else if ((DateTime)reader["To"] > max)
                    {
                        max = (DateTime)reader["To"];
                    }
                    persons.Add((int)reader["Person"]);
                }
                reader.Close();
            }

            if(min == DateTime.MaxValue || persons.Count == 0)
            {
                return;// No AV date
            }
            
            if (max == DateTime.MaxValue)
            {
                //ak neobsahovalo process terminated, stale zostava processstart, je potrebne naplnit ActiveWindow data, ktore sa pocitalo od dat processStart do dnesa
                ActiveWindowDataAdapter awd = new ActiveWindowDataAdapter(true);
                DateTime maxFile = awd.GetLastActiveWindowForComputer(_computerId);
                maxFile = maxFile.Date;
                max = maxFile.AddDays(1);
            }

            Log.LogVerbose(String.Format("update file for computer {0}, persons {1}, from {2} to {3}", _computerId, StringLib.ArrayToString(persons), min, max), Log.EventId.DataUpdating);
            ActiveWindowDataAdapter ad = new ActiveWindowDataAdapter(true);
            AgentDataProcess.ActiveWindowDataTable awTable = new AgentDataProcess.ActiveWindowDataTable();
            ad.FillWindowsWithNoFile(awTable, persons.ToArray(), _computerId, min, max);
            
            UpdateFileInAW(awTable);

            ad.Update(awTable);
        }
        private void UpdateFileInAW()
        {
            UpdateFileInAW(_dataSet.ActiveWindow);
        }

        private void UpdateFileInAW(DataTable table)
        {
            ProcessDataAdapter ad = new ProcessDataAdapter(true);

            var awbydays = from aw in table.AsEnumerable()
                     where aw["ProcessStart"] != DBNull.Value && aw["ProcessPID"] != DBNull.Value
                     select new{ awtable = aw, Day = aw.Field<DateTime>("ProcessStart"), Pid = aw.Field<int>("ProcessPID"), PersonId = aw.Field<int>("PersonId"), CompId = aw.Field<int>("ComputerId") } into x
                     group x.awtable by new { x.Day.Date, x.CompId, x.PersonId } into g
                     select new { ProcessDay = g.Key.Date, ComputerId = g.Key.CompId, PersonId = g.Key.PersonId, Rows = from s in g select s };

            AgentDataProcess.ProcessDataTable processes = new AgentDataProcess.ProcessDataTable();
            foreach (var day in awbydays)
            {
                ad.FillByComputerPersonDay(processes, day.ComputerId, day.PersonId, day.ProcessDay);
                foreach (var dataRow in day.Rows)
                {
                    int fileid = processes.Where(procRow => procRow.Pid == dataRow.Field<int>("ProcessPID") && procRow.ProcessStart <= dataRow.Field<DateTime>("WindowLocalStart"))
                        .OrderByDescending(d => d.ProcessStart).Select(procPIDeq => procPIDeq.FileId).FirstOrDefault(); // iba prvy z triedeneho zoznamu, aby sme predisli file inej aplikacie k spravnym procesom

                    if (fileid != 0)
                        dataRow["ProcessFileId"] = fileid;
                    else
                        dataRow["ProcessFileId"] = DBNull.Value;
                }
            }
        }
        private void FillProcesses(SqlConnection con, SqlTransaction tran)
        {
            using (SqlCommand command = new SqlCommand(@"select distinct
                dProcessFrom as ProcessStart,
                iProcessPid as Pid,
                liProcessComputerId as ComputerId,
                liProcessPersonId as PersonId,
                liFileId as FileId
                FROM 
                #tProcess", con, tran))
            {
                SqlDataReader reader = command.ExecuteReader();
                _dataSet.Process.Load(reader, LoadOption.Upsert);
                reader.Close();
            }
        }

        private void FilterFiles(SqlConnection con, SqlTransaction tran)
        {
            string[] queries = new string[] {
@"
                UPDATE #tblFile SET intDbId=F.intFileId 
                FROM #tblFile TFX
                inner join tblFile F on TFX.[Hash] = F.[Hash]
				left join tblFileVerInfo FVI on FVI.lintFileId = F.intFileId
                where F.intFileId NOT IN (select lintFileId from tblDetFile)
					AND TFX.CsvSig = lower(
								isnull('""'+replace(F.txtName,'""','""""')+'""','')+';'+isnull('""'+replace(F.txtExt,'""','""""')+'""','')+';'+isnull(cast(F.intSize as nvarchar),'')+';'+
								case when FVI.lintFileId is null
									then ''
									else case when exists(select 1 from tblFileStringInfo si where si.lintFileId=F.intFileId) 
										then dbo.fnFileStringInfoCsvSignature(F.intFileId) 
										else ''
									end +
									isnull(cast(FVI.intFileVersionLS as nvarchar),'')+';'+
									isnull(cast(FVI.intFileVersionMS as nvarchar),'')+';'+
									isnull(cast(FVI.intProductVersionLS as nvarchar),'')+';'+
									isnull(cast(FVI.intProductVersionMS as nvarchar),'')+';' 
									end
							) COLLATE DATABASE_DEFAULT"
,
@"
                delete from #tblFileVerInfo where
                exists (
                select * from #tblFile FT
				where FT.intFileId = #tblFileVerInfo.lintFileId
					AND FT.intDbId IS NOT NULL)", @"
                delete from #tblFileStringInfo where
                exists (
                select * from #tblFile FT
				where FT.intFileId = #tblFileStringInfo.lintFileId
					AND FT.intDbId IS NOT NULL)"};

            foreach (string query in queries)
            {
                using (SqlCommand c = new SqlCommand(query, con, tran))
                {
                    c.ExecuteNonQuery();
                }
            }
        }

        private void AddHWTime(Dictionary<int, double> monthHours, TimeSpan diffTime, int monthNumber)
        {
            if (monthHours.ContainsKey(monthNumber))
            {
                monthHours[monthNumber] = monthHours[monthNumber] + diffTime.TotalHours;
            }
            else
            {
                monthHours.Add(monthNumber, diffTime.TotalHours);
            }
        }

        private void CalculateSoftwareUsage(SqlConnection con, SqlTransaction transaction, int monthNumber, DateTime monthSince, Dictionary<int, double> monthHours)
        {
            DateTime start = _start.ToUniversalTime();
            DateTime end = _end.ToUniversalTime();
            using (SqlCommand command = new SqlCommand(@"SELECT TF.ProductId, TP.dProcessFrom ProcFrom, TP.dProcessTo ProcTo, TPT.dProcessTo TermTo, TF.intFileId
                                FROM #tblFile temp
                                LEFT JOIN tblFile TF ON TF.intFileId = temp.intDbId
                                LEFT JOIN #tProcess TP ON TP.liFileId = temp.intDbId
                                LEFT JOIN #tProcessTerminated TPT ON DATEADD(ms, -DATEPART(ms, TPT.dProcessFrom), TPT.dProcessFrom) = DATEADD(ms, -DATEPART(ms, TP.dProcessFrom), TP.dProcessFrom) AND TPT.iProcessPid = TP.iProcessPid
                    ", con, transaction))
            {
                IDataReader reader = command.ExecuteReader();

                List<ProductUsageInfo> prodTimes = new List<ProductUsageInfo>();
                Dictionary<int, TimeSpan> unassignedFiles = new Dictionary<int, TimeSpan>();
                while (reader.Read())
                {
                    DateTime prodFrom = start;
                    DateTime prodTo = end;
                    if (reader["ProcFrom"] != DBNull.Value)
                    {
                        prodFrom = ((DateTime)reader["ProcFrom"]).ToUniversalTime();
                    }
                    if (reader["TermTo"] != DBNull.Value)
                    {
                        prodTo = ((DateTime)reader["TermTo"]).ToUniversalTime();
                    }
                    else if (reader["ProcTo"] != DBNull.Value)
                    {
                        prodTo = ((DateTime)reader["ProcTo"]).ToUniversalTime();
                    }
                    prodFrom = prodFrom > start ? prodFrom : start;
                    TimeSpan diffTime = GetWorkingTime(prodFrom, prodTo);
                    if (diffTime.TotalHours < 0)
                        continue;
                    if (reader["ProductId"] == DBNull.Value)
                    {
                        if (reader["intFileId"] != DBNull.Value)
                        {
                            int fileId = (int)reader["intFileId"];
                            if (unassignedFiles.ContainsKey(fileId))
                                unassignedFiles[fileId] += diffTime;
                            else
                                unassignedFiles.Add(fileId, diffTime);
                        }
                    }
                    else
                    {
                        int prodId = (int)reader["ProductId"];
                        if (diffTime > TimeSpan.Zero)
                        {
                            int monthNum = monthNumber;
                            DateTime monthback = monthSince;
                            while (prodTo < monthback)
                            {
                                monthback = monthback.AddMonths(-1);
                                monthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                            }
                            if (monthHours.ContainsKey(monthNum))
                            {
                                TimeSpan fileTime = TimeSpan.FromHours(monthHours[monthNum]);
                                if (monthback > prodFrom && monthback < prodTo)
                                {
                                    TimeSpan segment1 = GetWorkingTime(monthback, prodTo);
                                    TimeSpan segment2 = GetWorkingTime(prodFrom, monthback);
                                    int prevMonthNum = monthNum - 1 < 0 ? 12 : monthNum - 1;
                                    UpdateProdTimes(prodTimes, prodId, segment1, monthNum, fileTime);
                                    if (monthHours.ContainsKey(prevMonthNum))
                                    {
                                        TimeSpan prevFileTime = TimeSpan.FromHours(monthHours[prevMonthNum]);
                                        UpdateProdTimes(prodTimes, prodId, segment2, prevMonthNum, prevFileTime);
                                    }

                                }
                                else
                                {
                                    UpdateProdTimes(prodTimes, prodId, diffTime, monthNum, fileTime);
                                }
                            }
                        }
                    }
                }
                reader.Close();

                //ulozit values consolidated z poli do tUsage
                foreach (var product in prodTimes)
                {
                    SqlCommand usageCommand = new SqlCommand(string.Format(@"
                                    IF EXISTS (SELECT * FROM ProductUsage WHERE ComputerId=@compId AND ProductId=@prodId)
                                        UPDATE ProductUsage SET RuntimeHoursMonth{0} = ISNULL(RuntimeHoursMonth{0},0) + @Hours WHERE ComputerId=@compId AND ProductId=@prodId
                                    ELSE
                                        INSERT INTO ProductUsage (ComputerId, ProductId, RuntimeHoursMonth{0}) VALUES (@compId, @prodId, @Hours)", product.MonthNumber), con, transaction);
                    usageCommand.Parameters.Add("@Hours", SqlDbType.Float).Value = product.UsageTime.TotalHours;
                    usageCommand.Parameters.Add("@compId", SqlDbType.Int).Value = _computerId;
                    usageCommand.Parameters.Add("@prodId", SqlDbType.Int).Value = product.ProductId;
                    usageCommand.ExecuteNonQuery();
                }

                //ulozit values consolidated z poli do tUnassignedProcess
                double allHours = monthHours.Sum(x => x.Value);
                foreach (var unassFile in unassignedFiles)
                {
                    UpdateUnassignedProcess(con, transaction, unassFile.Value, unassFile.Key, allHours);
                }
            }
        }

        private TimeSpan GetWorkingTime(DateTime prodFrom, DateTime prodTo)
        {
            TimeSpan prodTime = prodTo - prodFrom;
            foreach (var item in _pmIntervals)
            {
                if (prodFrom >= item.First && prodTo <= item.Second)
                {
                    //whole interval lies inside private mode
                    prodTime = TimeSpan.Zero;
                    break;
                }
                else if (prodFrom > item.First && prodFrom < item.Second && prodTo >= item.Second)
                {
                    //lower bound from is in pm, upper bound not
                    prodTime = prodTime - (item.Second - prodFrom);
                }
                else if (prodFrom <= item.First && prodTo > item.First && prodTo < item.Second)
                {
                    //inverse above
                    prodTime = prodTime - (prodTo - item.First);
                }
                else if (prodFrom <= item.First && prodTo >= item.Second)
                {
                    //this includes whole pm section -- remove whole section from time
                    prodTime = prodTime - (item.Second - item.First);
                }
            }
            return prodTime;
        }

        private void UpdateUnassignedProcess(SqlConnection con, SqlTransaction transaction, TimeSpan diffTime, int fileId, double maxValue)
        {
            SqlCommand command = new SqlCommand(string.Format(@"
                                    IF EXISTS (SELECT * FROM tUnassignedProcess WHERE UniqueFileId=@fileId)
                                        UPDATE tUnassignedProcess SET LastWeekDurationDays = LastWeekDurationDays + @Hours, 
                                                                        nDurationDays = nDurationDays + @Hours WHERE UniqueFileId=@fileId
                                    ELSE IF EXISTS (SELECT * FROM tblFile WHERE intFileId = @fileId AND ProductId IS NULL)
                                        INSERT INTO tUnassignedProcess (UniqueFileId, nDurationDays, LastWeekDurationDays) VALUES (@fileId, @Hours, @Hours)"), con, transaction);
            command.Parameters.Add("@Hours", SqlDbType.Float).Value = diffTime.TotalDays > maxValue ? maxValue : diffTime.TotalDays;
            command.Parameters.Add("@fileId", SqlDbType.Int).Value = fileId;
            try
            {
                command.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
