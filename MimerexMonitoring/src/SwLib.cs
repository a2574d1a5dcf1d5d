/*
 * Assigns files recorded in tblFile to products by matching their name, size, language, version
 * and string-info columns against rules stored in tblFileImage, and exports the
 * product-to-category mapping as an XML document. A relink refuses to start while another relink
 * runs or while tblSwLibUpdate holds a row. It then loads the genuine rules (when tblVersion shows
 * a newer timestamp) and the custom rules, and opens one reader over the files that one worker
 * thread per processor pulls rows from. Each file takes the product of the first matching genuine
 * rule, or failing that the first matching custom rule, and the results gather in shared
 * dictionaries written back to tblFile once every worker has signalled. The connection,
 * transaction, rule lists and flags live on the single instance and are shared by every operation.
 */
using System;
using System.Collections.Generic;
using Mimerex.Global;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Linq;
using Mimerex.Monitoring.Resources;
using System.Text.RegularExpressions;
using System.Xml;
using System.Globalization;

namespace Mimerex.Monitoring
{
    /// <summary>
    /// Class used for linking files to products using segurware library
    /// </summary>
    public class SwLib
    {        
        /// <summary>
        /// Thrown by the relink and delete entry points when the in-progress flag is already set,
        /// so only one of them runs at a time on the instance.
        /// </summary>
        public class RelinkInProgressException : Exception
        {
            public RelinkInProgressException()
                : base(Localization.RelinkInProgress)
            { }
        }


        /// <summary>
        /// Thrown by CheckForSwLibUpdate when tblSwLibUpdate holds any row, before any rules are
        /// loaded or files read.
        /// </summary>
        public class SwLibUpdateInProgressException : Exception
        {
            public SwLibUpdateInProgressException()
                : base(Localization.UpdateInProgress)
            {
            }
        }
        
        #region Public interface

        /// <summary>
        /// Current version of SWLX for processing exported product - category relations.
        /// </summary>
        public const Int32 SwlxVersion = 1;
        
        /// <summary>
        /// Instance of current object
        /// </summary>
        public static SwLib Instance
        {
            // Created on first access and reused afterwards, so every caller shares its
            // connection, transaction, rules and flags.
            get
            {
                if (_instance == null)
                    _instance = new SwLib();
                return _instance;
            }
        }

        /// <summary>
        /// Connection, that will be used for next runs.
        /// </summary>
        public SqlConnection Connection
        {
            get
            {
                return _conn;
            }
            // Assigning a connection drops the stored transaction, because a transaction belongs
            // to one connection; a caller that needs one sets Transanction after this.
            set
            {
                _conn = value;
                _tran = null;
            }
        }

        /// <summary>
        /// Transaction, that will be used for next runs.
        /// </summary>
        public SqlTransaction Transanction
        {
            get
            {
                return _tran;
            }
            // Used by every command built from here on, so it must belong to the current
            // Connection.
            set
            {
                _tran = value;
            }
        }

        /// <summary>
        /// Cancels asynchronous processing of genuine library. When this function finishes, there might be some work (in progress) not done.
        /// </summary>
        public void CancelAsync()
        {            
            // Only sets a flag, which the next relink clears. The worker threads stop at their
            // next check; a full relink then saves nothing, a relink from a file what it matched.
            CancelationPending = true;
        }


        /// <summary>
        /// Relink all files in database to possibly new product.
        /// </summary>
        /// <returns>Dictionary of files, where their products changed, together with the original products.</returns>
        public Dictionary<Int64, ChangedProduct> RelinkAllToNewProduct()
        {
            // The test and the set happen under one lock so two callers cannot both pass; the
            // property locks this again, which works because a monitor can be re-entered by the
            // thread that holds it.
            lock (this)
            {
                if (RelinkInProgress)
                    throw new RelinkInProgressException();
                RelinkInProgress = true;
            }
            // A cancel of an earlier run does not stop this one.
            CancelationPending = false;
            // True only when this call opened the connection, so a connection the caller had
            // already opened is left open.
            bool isConnClosed = false;
            try
            {
                #region Connection and rule loading
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    isConnClosed = true;
                }
                // The update check comes first so that no rules are loaded and no file is read
                // while the library is being updated.
                CheckForSwLibUpdate();
                // Refreshes the genuine rules only if tblVersion shows a newer timestamp, and
                // reloads the custom rules every time.
                CheckAndLoadSwLibFromDB();
                #endregion                                

                #region Starting LinkMThread
                // Builds "select F.intFileId,F.ProductId,..." from _sqlLinkColumns; workers later
                // read the same columns by their unqualified names in _sqlLinkColumnsReader, so
                // the two arrays must list the same columns.
                var com = "select ";
                bool addComma = false;
                foreach (var str in _sqlLinkColumns)
                {
                    if (addComma)
                        com += ",";
                    com += str;
                    addComma = true;
                }
                SqlCommand cmd = new SqlCommand(com+@"
            from tblFile F
            left join tblFileVerInfo FV on FV.lintFileId = F.intFileId
            left join tblFileStringInfo FS on FS.lintFileId = F.intFileId
            where F.intFileId NOT in (select lintFileId from tblDetFile)
            ", _conn, _tran);
                // Zero means the command never times out, which lets a scan of a large file table
                // finish.
                cmd.CommandTimeout = 0;
                // The reader is kept in a field so the worker threads can pull rows from it
                // through TakeOne; it stays open until every worker has finished.
                _reader = cmd.ExecuteReader();
                
                // Blocks until every worker thread has signalled, so the result dictionaries are
                // complete when it returns.
                StartLinkMThread();

                // Closing the reader here frees the connection for the update commands that
                // follow.
                _reader.Close();
                
                #endregion

                #region Save Products Changes

                // Products are cleared only after every thread has finished, and then only the
                // matched files are written back. Files with no match are left with a NULL
                // ProductId. Files listed in tblDetFile are excluded both here and from the
                // select. A cancelled run saves and reports nothing, so no file loses its product.
                if (CancelationPending)
                    _originalProducts.Clear();
                else
                {
                    ClearProducts();
                    SaveProducts();
                }
                #endregion
            }
            finally
            {
                // Closing again covers an exception thrown before the normal close; closing a
                // reader that is already closed has no effect.
                if (_reader != null)
                    _reader.Close();
                if (isConnClosed && _conn != null)
                    _conn.Close();
                // Cleared in every outcome, including a thrown SwLibUpdateInProgressException, so
                // the next call is not refused.
                RelinkInProgress = false;                
            }
                        
            // A file counts as changed in three cases: it lost its product, it gained one, or its
            // product differs. The indexer in the third test is reached only when the key exists,
            // because the first test has already handled a previous product with no new match. For
            // example, file 7 going from product 12 to 15 gives (12, 15), and from 12 to no match
            // gives (12, null). Files whose product is unchanged are not reported.
            var changes = _originalProducts
                .Where(previous => previous.Value.HasValue && !_foundRules.ContainsKey(previous.Key) || !previous.Value.HasValue && _foundRules.ContainsKey(previous.Key) || (previous.Value.HasValue && _foundRules[previous.Key].product != previous.Value.Value))
                .Select(previous => new { FileId = previous.Key, OriginalProduct = previous.Value, NewProduct = _foundRules.ContainsKey(previous.Key) ? (int?)_foundRules[previous.Key].product : null })
                .ToDictionary(change => change.FileId, change => new ChangedProduct(change.OriginalProduct, change.NewProduct));
                    
            return changes;
            
        }

        private void CheckForSwLibUpdate()
        {
            // Run by both relink methods before any rule is loaded.
            using (var check = new SqlCommand("select dteUpdateStart from tblSwLibUpdate", _conn, _tran))
            {
                // ExecuteScalar returns null only when the query yields no row; a row whose
                // dteUpdateStart is NULL comes back as DBNull, which is not null, so any row in
                // the table blocks the relink.
                var swlibRun = check.ExecuteScalar();
                if (swlibRun != null)
                {
                    // tblSwLibUpdate neni prazdna, classic zrejme je aktualne spusteny 
                    throw new SwLibUpdateInProgressException();
                }
            }

        }

        /// <summary>
        /// Relink file, that have higher file ID then fileId to possibly new product.
        /// </summary>
        public void RelinkFromSpecificFile(int fileId, SqlConnection con, SqlTransaction tran)
        {

            // Same guard as RelinkAllToNewProduct: a second call while one runs throws instead of
            // waiting.
            lock (this)
            {
                if (RelinkInProgress)
                    throw new RelinkInProgressException();
                RelinkInProgress = true;
            }
            CancelationPending = false;
            bool isConnClosed = false;
            try
            {
                // A null connection keeps the one already stored; a non-null one also drops the
                // stored transaction, which the next line replaces with tran either way.
                if (con != null)
                    Connection = con;
                Transanction = tran;
                #region Connection and rule loading
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    isConnClosed = true;
                }
                CheckForSwLibUpdate();
                CheckAndLoadSwLibFromDB();
                #endregion                

                #region Starting LinkMThread
                var com = "select ";
                bool addComma = false;
                foreach (var str in _sqlLinkColumns)
                {
                    if (addComma)
                        com += ",";
                    com += str;
                    addComma = true;
                }
                // Only files with an id above fileId are read, so files at or below it keep their
                // products untouched.
                SqlCommand cmd = new SqlCommand(com+@"
            from tblFile F
            left join tblFileVerInfo FV on FV.lintFileId = F.intFileId
            left join tblFileStringInfo FS on FS.lintFileId = F.intFileId
            where F.intFileId > @FileId and F.intFileId NOT in (select lintFileId from tblDetFile)
            ", _conn, _tran);
                cmd.CommandTimeout = 0;
                cmd.Parameters.Add("@FileId",SqlDbType.Int).Value = fileId;
                _reader = cmd.ExecuteReader();
                StartLinkMThread();
                _reader.Close();                
                #endregion

                #region Save Products Changes
                // Unlike the full relink, products are not cleared first: only files matched by a
                // rule are updated, a file with no match keeps the product it had, and no change
                // report is built.
                SaveProducts();
                #endregion

            }
            finally
            {
                if (_reader != null)
                    _reader.Close();
                if (isConnClosed && _conn != null)
                    _conn.Close();
                RelinkInProgress = false;
            }
        }

        /// <summary>
        /// Function deletes all records from tUnassignedProcess that match
        /// rule specified by ruleId, product of matching item is not checked.
        /// This function should be called after relinking SWLibruary.
        /// </summary>
        /// <param name="ruleId">ruleId Idef</param>
        public void DeleteUnknownWithProductCoveredByRule(int ruleId, SqlConnection con, SqlTransaction tran)
        {

            // Uses the same in-progress flag as the relinks, so no relink can start while
            // unassigned records are being deleted.
            lock (this)
            {
                if (RelinkInProgress)
                    throw new RelinkInProgressException();
                RelinkInProgress = true;
            }
            if (con != null)
                Connection = con;
            Transanction = tran;
            bool isConnClosed = false;
            try
            {                
                #region Connection and rule loading
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    isConnClosed = true;
                }

                // Only a valid product-key rule with no certifier, that is a custom rule, is
                // looked up; genuine rules are never matched here. If several rows came back, the
                // last one read would be kept.
                SwLibRule rule = null;
                using (SqlCommand cmd = new SqlCommand(@"
            SELECT * FROM tblFileImage WHERE txtCertifiedBy IS NULL AND bolValid=1 AND bolProductKey=1 and intFileImageId=@ImageId
                ", _conn, _tran))
                {
                    cmd.Parameters.Add("@ImageId", SqlDbType.Int).Value = ruleId;
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        rule = new SwLibRule(reader);
                    }
                    reader.Close();
                }

                // An unknown or non-matching rule id ends the call without deleting anything; the
                // finally block still closes the connection and clears the flag.
                if (rule == null)
                {
                    return;
                }

                //fetch data of all unknown processes
                DataSet dsUnknownProcAndFileData = new DataSet("files");
                // The column list repeats _sqlLinkColumns so ConvertDataRowToDict finds every name
                // it reads; only files referenced by tUnassignedProcess are loaded.
                SqlDataAdapter dataAdapter = new SqlDataAdapter(new SqlCommand(@"select 
                F.intFileId,
                F.ProductId,
	            F.txtName,
	            F.txtExt,
	            F.intSize,
	            FS.txtCompanyName,
	            FS.txtProductName,
	            FS.txtProductVersion,
	            FS.intLanguage,
	            FS.txtFileDescription,
	            FV.intProductVersionLS,
	            FV.intProductVersionMS,
	            FS.txtComments,
	            FS.txtFileVersion,
	            FV.intFileVersionLS,
	            FV.intFileVersionMS,
	            FS.txtInternalName,
	            FS.txtOriginalFilename
            from tblFile F
            left join tblFileVerInfo FV on FV.lintFileId = F.intFileId
            left join tblFileStringInfo FS on FS.lintFileId = F.intFileId
            where F.intFileId in (select UniqueFileId from tUnassignedProcess)
            ", _conn, _tran));

                // The whole set is loaded into memory before any delete, so the deletes below run
                // on a connection with no open reader and do not disturb the rows being tested.
                dataAdapter.Fill(dsUnknownProcAndFileData);

                // Deleting by UniqueFileId removes every tUnassignedProcess row for that file,
                // however many there are.
                string cmdStr = @"DELETE FROM tUnassignedProcess WHERE UniqueFileId=@FileId";
                SqlCommand cmdDeleteProcess = new SqlCommand(cmdStr, _conn, _tran);
                cmdDeleteProcess.Parameters.Add("@FileId", SqlDbType.Int);


                // Fill puts the single result set into Tables[0]. Each file is tested on its own
                // and the rule's product is never compared with the file's ProductId.
                foreach (DataRow r in dsUnknownProcAndFileData.Tables[0].Rows)
                {
                    //test unknown process, if it matches this rule, if so, delete the record from tUnassignedProcesses
                    if (rule.Match(ConvertDataRowToDict(r)))
                    {
                        cmdDeleteProcess.Parameters["@FileId"].Value = r["intFileId"];
                        cmdDeleteProcess.ExecuteNonQuery();

                    }
                }
            }
            finally
            {
                if (isConnClosed && _conn != null)
                    _conn.Close();
                RelinkInProgress = false;     
            }

            #endregion

        }


        #endregion

        #region Exportating category - product data
        /// <summary>
        /// Exports product-category info in SWLX format.
        /// </summary>
        public XmlDocument ExportProductsCategory(SqlConnection con)
        {
            // Unlike the relink methods, the export neither checks nor sets the in-progress flag.
            bool isConnClosed = false;
            var xmlDoc = new XmlDocument();
            try
            {
                // Passing a connection replaces the stored one and clears the stored transaction;
                // passing null reuses both.
                if (con != null)
                    Connection = con;
                if (_conn.State == ConnectionState.Closed)
                {
                    _conn.Open();
                    isConnClosed = true;
                }
                

                // The root is filled first and appended only at the end, after the declaration,
                // because the declaration has to be the first node of the document.
                XmlElement rootElem = xmlDoc.CreateElement("swlx");
                XmlDeclaration xmldecl;
                xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", "yes");
                xmlDoc.AppendChild(xmldecl);
                // The invariant "u" pattern gives a sortable yyyy-MM-dd HH:mm:ssZ text that does
                // not depend on the current culture.
                rootElem.SetAttribute("exported", DateTime.Now.ToString("u", CultureInfo.InvariantCulture));
                // Records SwlxVersion so the document carries the layout number it was built with.
                rootElem.SetAttribute("version", SwlxVersion.ToString());


                XmlElement categories = xmlDoc.CreateElement("products_category");

                #region Obtaining XXML from DB
                // Only valid products whose certifier is '__alc__' in any letter case (through
                // LOWER) and that have a category are exported; each row becomes one entry.
                using (SqlCommand cmd = new SqlCommand(@"
                    select 
	                    intProductUID,
	                    AppCategoryId
                    from tblProduct
                    where LOWER(txtCertifiedBy)='__alc__'
	                    AND bolValid=1
                        AND NOT AppCategoryId IS NULL
                    ", _conn, _tran))
                {
                    var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Each entry is a product_category element holding a ProductUID child and
                        // an AppCategoryId child, whose texts are the default ToString of the
                        // column values.
                        XmlElement el = xmlDoc.CreateElement("product_category");

                        XmlElement prodUid = xmlDoc.CreateElement("ProductUID");
                        prodUid.InnerText = reader["intProductUID"].ToString();

                        XmlElement category = xmlDoc.CreateElement("AppCategoryId");
                        category.InnerText = reader["AppCategoryId"].ToString();


                        el.AppendChild(prodUid);
                        el.AppendChild(category);
                        
                        categories.AppendChild(el);
                    }
                    reader.Close();
                    // The products_category element is added even when no row was read, so an
                    // empty export still contains it.
                    rootElem.AppendChild(categories);
                }
                #endregion           

                xmlDoc.AppendChild(rootElem);

                return xmlDoc;
            }
            finally
            {
                // Only a connection opened here is closed.
                if (isConnClosed && _conn != null)
                    _conn.Close();
            }
        }

        #endregion

        #region Helper functions

        /// <summary>
        /// Backing field of Instance.
        /// </summary>
        static SwLib _instance = null;
        /// <summary>
        /// tblVersion timestamp of the genuine rules now in _swLibRules; null means none are
        /// loaded, which forces the next check to load them.
        /// </summary>
        DateTime? _loadedSwLibVer = null;
        /// <summary>
        /// Genuine rules in intOrder order; the first match wins, so list order decides which
        /// product a file gets.
        /// </summary>
        List<SwLibRule> _swLibRules = null;
        /// <summary>
        /// Custom rules, tried only for a file that no genuine rule matched.
        /// </summary>
        List<SwLibRule> _customRules = null;
        /// <summary>
        /// Columns selected by both relink queries; rows are later read by name, so the order here
        /// has no effect on matching.
        /// </summary>
        static string[] _sqlLinkColumns = new string[] {
            "F.intFileId",
            "F.ProductId",
	        "F.txtName",
	        "F.txtExt",
	        "F.intSize",
	        "FS.txtCompanyName",
	        "FS.txtProductName",
	        "FS.txtProductVersion",
	        "FS.intLanguage",
	        "FS.txtFileDescription",
	        "FV.intProductVersionLS",
	        "FV.intProductVersionMS",
	        "FS.txtComments",
	        "FS.txtFileVersion",
	        "FV.intFileVersionLS",
	        "FV.intFileVersionMS",
	        "FS.txtInternalName",
	        "FS.txtOriginalFilename"};

        /// <summary>
        /// Unqualified names of the same columns; TakeOne and ConvertDataRowToDict copy exactly
        /// these keys and SwLibRule.Match reads from them, so a column added here must also be
        /// added to _sqlLinkColumns and to the query in DeleteUnknownWithProductCoveredByRule.
        /// </summary>
        static string[] _sqlLinkColumnsReader = new string[] {
            "intFileId",
               "ProductId",
            "txtName",
            "txtExt",
            "intSize",
            "txtCompanyName",
            "txtProductName",
            "txtProductVersion",
            "intLanguage",
            "txtFileDescription",
            "intProductVersionLS",
            "intProductVersionMS",
            "txtComments",
            "txtFileVersion",
            "intFileVersionLS",
            "intFileVersionMS",
            "txtInternalName",
            "txtOriginalFilename"};
        /// <summary>
        /// Shared by all worker threads and also used as their lock, so only one thread advances it
        /// at a time.
        /// </summary>
        IDataReader _reader = null;
        /// <summary>
        /// Count of rows handed out during a run, incremented under the reader lock and logged when
        /// the run ends.
        /// </summary>
        int _lastRow = 0;
        /// <summary>
        /// Created anew for each run with the number of workers started.
        /// </summary>
        BlockUntilAllThreadsFinished _block = null;
        /// <summary>
        /// Product each file had before the run, null for none, keyed by file id and filled by the
        /// workers under a lock on the dictionary itself.
        /// </summary>
        Dictionary<Int64, int?> _originalProducts = null;
        
        /// <summary>
        /// Result of matching one file: the rule id and its product, with emptyProduct marking an
        /// entry that SaveProducts skips.
        /// </summary>
        public struct FoundRule
        {
            public bool emptyProduct;
            public int product;
            public int rule;
        }

        /// <summary>
        /// Files that matched a rule, keyed by file id; the first entry added for a file is kept,
        /// and workers lock the dictionary itself.
        /// </summary>
        Dictionary<Int64, FoundRule> _foundRules = null;
        DateTime _perf = DateTime.MinValue;

        /// <summary>
        /// Backing field of CancelationPending, written by CancelAsync on one thread and read by
        /// workers on others, so all access goes through the locking property.
        /// </summary>
        bool _cancelationPending = false;
        bool CancelationPending
        {
            get
            {
                lock (this)
                {
                    return _cancelationPending;
                }
            }
            set
            {
                lock (this)
                {
                    _cancelationPending = value;
                }
            }
        }

        /// <summary>
        /// class used for awaiting all threads to finish
        /// </summary>
        class BlockUntilAllThreadsFinished
        {
            /// <summary>
            /// Incremented under a lock by each finishing worker.
            /// </summary>
            int _numFinished = 0;
            int _numAll = 0;
            /// <summary>
            /// Starts unset and is set once, when the count reaches _numAll.
            /// </summary>
            ManualResetEvent _finishedAll = new ManualResetEvent(false);

            public BlockUntilAllThreadsFinished(int numberOfThreads)
            {
                _numAll = numberOfThreads;
            }

            /// <summary>
            /// Each worker calls this once at its end; the event is set on the call that brings the
            /// count to the number given to the constructor, for example the fourth call with four
            /// threads.
            /// </summary>
            public void SignalFinished()
            {
                lock (this)
                {
                    _numFinished++;
                    if (_numFinished == _numAll)
                    {
                        _finishedAll.Set();
                    }
                }
            }

            public ManualResetEvent FinishedAllEvent
            {
                get
                {
                    return _finishedAll;
                }
            }
        }

        /// <summary>
        /// Set by the relink and delete methods for their whole run and cleared in their finally
        /// blocks.
        /// </summary>
        bool _relinkInProgress = false;
        bool RelinkInProgress
        {
            get
            {
                lock (this)
                {
                    return _relinkInProgress;
                }
            }
            set
            {
                lock (this)
                {
                    _relinkInProgress = value;
                }
            }
        }

        /// <summary>
        /// Struct holding information about original and new product of given file.
        /// </summary>
        public class ChangedProduct
        {
            /// <summary>
            /// Either value may be null: a null original means the file had no product, a null new
            /// product means no rule matched it.
            /// </summary>
            public ChangedProduct(int? origialProd, int? newProd)
            {
                OriginalProduct = origialProd;
                NewProduct = newProd;
            }
            /// <summary>
            /// Original product
            /// </summary>
            public int? OriginalProduct;
            /// <summary>
            /// New product
            /// </summary>
            public int? NewProduct;
        }
        #region SwLibrary Data classes

        //=========================================================================
        abstract class SwLibComparer<T>
        {
            /// <summary>
            /// Returns true when the file's value satisfies the mask; every subclass returns true
            /// when its mask is empty, so a rule constrains only the columns it fills in.
            /// </summary>
            public abstract bool Compare(object fileValue);
        }

        //=========================================================================
        class SwLibStringMask : SwLibComparer<String>
        {
            /// <summary>
            /// True when the rule column was NULL or an empty string; such a mask accepts any
            /// value.
            /// </summary>
            public bool Empty;
            public Regex Mask;

            public SwLibStringMask(object mask)
            {
                var nl = mask.DBNullToNull();
                if (nl == null || string.IsNullOrEmpty((string)mask))
                {
                    Empty = true;
                }
                else
                {
                    // The anchors make the whole value match rather than a part, and IgnoreCase
                    // ignores letter case. For example "setup%.exe" becomes ^setup.*\.exe$, which
                    // accepts "Setup32.EXE" but not "setup.exe.bak".
                    Mask = new Regex("^" + ConvertLIKEtoRegExPattern((string)mask) + "$", RegexOptions.IgnoreCase);
                }
            }

            public override bool Compare(object fileValue)
            {
                // Match passes values through ToString, so a NULL column arrives as an empty
                // string; a mask of "%" still accepts it, while "a%" does not.
                return (Empty || Mask.Match(fileValue.ToString()).Success);
            }

            /// <summary>
            /// Converts the like pattern for LIKE statement to RegEx pattern. Not all formatting supported in LIKE is
            /// supported in RegEx, but since it springs from old windows it probably should work.
            /// </summary>
            public static string ConvertLIKEtoRegExPattern(string likePattern)
            {
                // Each LIKE wildcard is replaced by its regex form and every other character is
                // escaped, so dots, plus signs and other regex symbols in file names are taken
                // literally.
                string result = "";
                for (int i = 0; i < likePattern.Length; i++)
                {
                    // A % matches any run of characters, including none, and an _ matches exactly
                    // one.
                    if (likePattern[i] == '%')
                        result += ".*";
                    else if (likePattern[i] == '_')
                        result += ".";
                    else if (likePattern[i] == '[')
                    {
                        int endIndex = likePattern.IndexOf(']', i);
                        // A bracket that is never closed stands for itself.
                        if (endIndex < 0)
                        {
                            result += @"\[";
                            continue;
                        }
                        // The content of a LIKE set is escaped and copied inside a regex set, and
                        // the loop then resumes after the closing bracket. For example, "[ab]%"
                        // becomes "[ab].*", and "[^ab]" keeps its negation.
                        string set = likePattern.Substring(i + 1, endIndex - i - 1);
                        result += "[" + (set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Replace("]", @"\]") + "]";
                        i = endIndex;
                    }
                    else if (likePattern[i] == ']')
                        result += @"\]";
                    else
                        result += Regex.Escape(likePattern.Substring(i, 1));
                }
                return result;
            }      
        }

        //=========================================================================
        private enum CompareDirection
        {
            Equal = 0, LessEqual = 1, GreaterEqual = 2
        }

        class SwLibNumMaskEqual : SwLibComparer<Int32>
        {
            public bool Empty;
            public Int32 Value;

            /// <summary>
            /// Empty when the column is NULL; otherwise the value is unboxed as an int, so the
            /// column must hold a 32-bit integer.
            /// </summary>
            public SwLibNumMaskEqual(object value)
            {
                var nl = value.DBNullToNull();
                if (nl == null)
                {
                    Empty = true;
                }
                else
                {
                    Value = (int)value;
                }
            }

            public override bool Compare(object fileValue)
            {
                if (Empty)
                    return true;
                // A file with no value for this column fails any mask that is set; text outside
                // the Int32 range makes Int32.Parse below throw.
                if (fileValue.DBNullToNull() == null || string.IsNullOrEmpty(fileValue.ToString()))
                    return false;
                return (Int32.Parse(fileValue.ToString()) == Value);
            }
        }

        /// <summary>
        /// Used for the upper version bounds: with Value 5 it accepts 3 and 5 and rejects 6.
        /// </summary>
        class SwLibNumMaskLessEqual : SwLibComparer<Int32>
        {
            public bool Empty;
            public Int32 Value;

            public SwLibNumMaskLessEqual(object value)
            {
                var nl = value.DBNullToNull();
                if (nl == null)
                {
                    Empty = true;
                }
                else
                {
                    Value = (int)value;
                }
            }

            public override bool Compare(object fileValue)
            {
                if (Empty)
                    return true;
                if (fileValue.DBNullToNull() == null || string.IsNullOrEmpty(fileValue.ToString()))
                    return false;
                return (Int32.Parse(fileValue.ToString()) <= Value);
            }
        }

        /// <summary>
        /// Used for the lower version bounds: with Value 5 it accepts 5 and 9 and rejects 4.
        /// </summary>
        class SwLibNumMaskGreaterEqual : SwLibComparer<Int32>
        {
            public bool Empty;
            public Int32 Value;

            public SwLibNumMaskGreaterEqual(object value)
            {
                var nl = value.DBNullToNull();
                if (nl == null)
                {
                    Empty = true;
                }
                else
                {
                    Value = (int)value;
                }
            }

            public override bool Compare(object fileValue)
            {
                if (Empty)
                    return true;
                if (fileValue.DBNullToNull() == null || string.IsNullOrEmpty(fileValue.ToString()))
                    return false;
                return (Int32.Parse(fileValue.ToString()) >= Value);
            }
        }

        class SwLibRule
        {
            /// <summary>
            /// Builds one rule from the current row of a tblFileImage reader; each column becomes a
            /// mask, and a NULL column yields a mask that accepts anything.
            /// </summary>
            public SwLibRule(SqlDataReader row)
            {
                // A NULL order becomes 0.
                this.Order = row["intOrder"].DBNullToNull() == null ? 0 : (int)row["intOrder"];
                // The certifier is compared after lowering its text, so any letter case of
                // '__alc__' counts.
                this.CertByMIMEREX = (row["txtCertifiedBy"].DBNullToNull() != null && row["txtCertifiedBy"].ToString().ToLower() == "__alc__");
                this.txtName = new SwLibStringMask(row["txtName"]);
                this.txtExt = new SwLibStringMask(row["txtExt"]);
                this.intSize = new SwLibNumMaskEqual(row["intSize"]);
                this.txtCompanyName = new SwLibStringMask(row["txtCompanyName"]);
                this.txtProductName = new SwLibStringMask(row["txtProductName"]);
                this.txtProductVersion = new SwLibStringMask(row["txtProductVersion"]);
                this.intLanguage = new SwLibNumMaskEqual(row["intLanguage"]);
                this.txtFileDescription = new SwLibStringMask(row["txtFileDescription"]);
                // Each version half gets a lower and an upper bound checked separately, MS against
                // MSLo and MSHi, LS against LSLo and LSHi. A rule with MSLo 5, MSHi 5 and only
                // LSLo 2 set accepts MS 5 with any LS of 2 or more.
                this.intProductVersionMSLo = new SwLibNumMaskGreaterEqual(row["intProductVersionMSLo"]);
                this.intProductVersionLSLo = new SwLibNumMaskGreaterEqual(row["intProductVersionLSLo"]);
                this.intProductVersionMSHi = new SwLibNumMaskLessEqual(row["intProductVersionMSHi"]);
                this.intProductVersionLSHi = new SwLibNumMaskLessEqual(row["intProductVersionLSHi"]);
                this.txtComments = new SwLibStringMask(row["txtComments"]);
                this.txtFileVersion = new SwLibStringMask(row["txtFileVersion"]);
                this.intFileVersionMSLo = new SwLibNumMaskGreaterEqual(row["intFileVersionMSLo"]);
                this.intFileVersionLSLo = new SwLibNumMaskGreaterEqual(row["intFileVersionLSLo"]);
                this.intFileVersionMSHi = new SwLibNumMaskLessEqual(row["intFileVersionMSHi"]);
                this.intFileVersionLSHi = new SwLibNumMaskLessEqual(row["intFileVersionLSHi"]);
                this.txtInternalName = new SwLibStringMask(row["txtInternalName"]);
                this.txtOriginalFilename = new SwLibStringMask(row["txtOriginalFilename"]);
                // Both ids are parsed from text, so the row must carry them; a NULL column gives
                // empty text, which int.Parse rejects.
                this.Product = int.Parse(row["lintProductId"].ToString());
                this.id = int.Parse(row["intFileImageId"].ToString());
            }

            public SwLibStringMask txtName;
            public SwLibStringMask txtExt;
            public SwLibNumMaskEqual intSize;
            public SwLibStringMask txtCompanyName;
            public SwLibStringMask txtProductName;
            public SwLibStringMask txtProductVersion;
            public SwLibNumMaskEqual intLanguage;
            public SwLibStringMask txtFileDescription;
            public SwLibNumMaskGreaterEqual intProductVersionMSLo;
            public SwLibNumMaskGreaterEqual intProductVersionLSLo;
            public SwLibNumMaskLessEqual intProductVersionMSHi;
            public SwLibNumMaskLessEqual intProductVersionLSHi;
            public SwLibStringMask txtComments;
            public SwLibStringMask txtFileVersion;
            public SwLibNumMaskGreaterEqual intFileVersionMSLo;
            public SwLibNumMaskGreaterEqual intFileVersionLSLo;
            public SwLibNumMaskLessEqual intFileVersionMSHi;
            public SwLibNumMaskLessEqual intFileVersionLSHi;
            public SwLibStringMask txtInternalName;
            public SwLibStringMask txtOriginalFilename;
            public int Order;
            public bool CertByMIMEREX;
            public int Product;
            public int id;            

            /// <summary>
            /// Checks the twenty masks in a fixed order and returns false at the first that fails,
            /// true only when all pass. The row must contain every key read here, or the dictionary
            /// indexer throws KeyNotFoundException.
            /// </summary>
            public bool Match(Dictionary<string, object> row)
            {                
                bool result = false;
                if (!this.txtName.Compare(row["txtName"].ToString()))
                    return result;
                if (!this.txtExt.Compare(row["txtExt"].ToString()))
                    return result;
                if (!this.intSize.Compare(row["intSize"].ToString()))
                    return result;
                if (!this.txtCompanyName.Compare(row["txtCompanyName"].ToString()))
                    return result;
                if (!this.txtProductName.Compare(row["txtProductName"].ToString()))
                    return result;
                if (!this.txtProductVersion.Compare(row["txtProductVersion"].ToString()))
                    return result;
                if (!this.intLanguage.Compare(row["intLanguage"].ToString()))
                    return result;
                if (!this.txtFileDescription.Compare(row["txtFileDescription"].ToString()))
                    return result;
                // Each product version half is tested against both its lower and its upper bound.
                if (!this.intProductVersionMSLo.Compare(row["intProductVersionMS"].ToString()))
                    return result;
                if (!this.intProductVersionLSLo.Compare(row["intProductVersionLS"].ToString()))
                    return result;
                if (!this.intProductVersionMSHi.Compare(row["intProductVersionMS"].ToString()))
                    return result;
                if (!this.intProductVersionLSHi.Compare(row["intProductVersionLS"].ToString()))
                    return result;
                if (!this.txtComments.Compare(row["txtComments"].ToString()))
                    return result;
                if (!this.txtFileVersion.Compare(row["txtFileVersion"].ToString()))
                    return result;
                if (!this.intFileVersionMSLo.Compare(row["intFileVersionMS"].ToString()))
                    return result;
                if (!this.intFileVersionLSLo.Compare(row["intFileVersionLS"].ToString()))
                    return result;
                if (!this.intFileVersionMSHi.Compare(row["intFileVersionMS"].ToString()))
                    return result;
                if (!this.intFileVersionLSHi.Compare(row["intFileVersionLS"].ToString()))
                    return result;
                if (!this.txtInternalName.Compare(row["txtInternalName"].ToString()))
                    return result;
                if (!this.txtOriginalFilename.Compare(row["txtOriginalFilename"].ToString()))
                    return result;
                result = true;
                return result;
            }
        }
        #endregion

        /// <summary>
        /// Returns name of the product together with its version and edition.
        /// </summary>
        private string GetProductName(int productId)
        {
            using (SqlCommand cmd = new SqlCommand(@"SELECT (txtName + 
	            CASE WHEN txtVersion IS NULL THEN
		            ''
	            ELSE
		            ' ' + txtVersion
	            END
	            + 
                CASE WHEN txtEdition IS NULL THEN
                    ''
                ELSE
                    ' ' + txtEdition
                END
	            ) AS Name FROM tblProduct where intProductId=@ProdId", _conn, _tran))
            {
                cmd.Parameters.Add("@ProdId", SqlDbType.Int).Value = productId;
                string name = "";
                try
                {
                    name = (string)cmd.ExecuteScalar();
                }
                catch (InvalidCastException)
                {
                }
                return name;
            }
        }

        /// <summary>
        /// return next row, that needs to be checked using library. It's thread-safe.
        /// It also increases _lastRow counter and returns null when no more rows found.
        /// </summary>
        /// <returns>Dictionary of all parameters (specified by _sqlLinkColumnsReader), key is columnName, value is value in row.</returns>
        private Dictionary<string, object> TakeOne()
        {
            Dictionary<string, object> result = null;
            // The lock makes Read and the copy of its columns one step, so each row goes to
            // exactly one worker.
            lock (_reader)
            {
                
                if (_reader.Read())
                {
                    result = new Dictionary<string, object>();
                    foreach (string key in _sqlLinkColumnsReader)
                    {
                        // Values are copied out because the reader moves to another row as soon as
                        // another worker takes the lock.
                        result[key] = _reader[key];
                    }
                    
                    _lastRow++;
                }
            }
            return result;
        }

        /// <summary>
        /// converts DataRow to Dictionary, for data returned by dataAdapter.Fill with columns given in _sqlLinkColumns.
        /// </summary>
        private Dictionary<string, object> ConvertDataRowToDict(DataRow row)
        {
            // Uses the same keys as TakeOne, so Match sees the same shape whether rows come from a
            // reader or from a DataSet.
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (string key in _sqlLinkColumnsReader)
            {
                result[key] = row[key];
            }            
            return result;
        }

        /// <summary>
        /// Starts threads to process rows in tblFile.
        /// </summary>
        private void StartLinkMThread()
        {
            // Reset before the threads start so results of an earlier run are not mixed in; the
            // public methods read these dictionaries after this returns.
            _lastRow = 0;
            _foundRules = new Dictionary<Int64, FoundRule>();
            _originalProducts = new Dictionary<Int64, int?>();

            DateTime start = DateTime.Now;

            // One worker per logical processor, all sharing the single reader.
            var numThreads = Environment.ProcessorCount;
            List<Thread> threads = new List<Thread>();
            _block = new BlockUntilAllThreadsFinished(numThreads);
            for (int i = 0; i < numThreads; i++)
            {
                // The threads take no argument and work only through the instance's shared fields.
                Thread thread = new Thread(new ThreadStart(LinkThread));
                thread.Name = "Link " + i;
                threads.Add(thread);
                thread.Start();
            }

            // The threads are not joined; this wait relies on each worker signalling once at its
            // end.
            _block.FinishedAllEvent.WaitOne();
            
            TimeSpan diff = DateTime.Now - start;

            Log.LogVerbose(_lastRow + " rows processed in " + diff);
        }

        /// <summary>
        /// Clear product linking for all files in DB.
        /// </summary>
        private void ClearProducts()
        {
            // Files listed in tblDetFile keep their product; every other file loses it until
            // SaveProducts writes the new matches.
            using (SqlCommand cmd = new SqlCommand(@"UPDATE tblFile SET ProductId=NULL where intFileId not in (select lintFileId from tblDetFile)", _conn, _tran))
            {
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clear product for files from fromFileId to max(IntFileId).
        /// </summary>
        /// <param name="fromFileId">FileId</param>
        private void ClearProducts(int fromFileId)
        {
            using (SqlCommand cmd = new SqlCommand(@"UPDATE tblFile SET ProductId=NULL where intFileId > @FileId AND intFileId not in (select lintFileId from tblDetFile)", _conn, _tran))
            {
                cmd.Parameters.Add("@FileId", SqlDbType.Int).Value = fromFileId;
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Save newly linked products to DB.
        /// </summary>
        private void SaveProducts()
        {

            // One command is reused with new parameter values for each matched file, giving one
            // round trip per file.
            SqlCommand cmd = new SqlCommand(@"UPDATE tblFile SET ProductId=@Prod WHERE intFileId=@File", _conn, _tran);
            cmd.Parameters.Add("@Prod", SqlDbType.Int);
            cmd.Parameters.Add("@File", SqlDbType.Int);
            foreach (Int64 key in _foundRules.Keys)
            {
                // File ids came from int.Parse, so they fit in an int; the int index converts back
                // to the Int64 key implicitly.
                int i = (int)key;
                if (!_foundRules[i].emptyProduct)
                {
                    cmd.Parameters["@Prod"].Value = _foundRules[i].product;
                    cmd.Parameters["@File"].Value = i;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// function processes rows, where previous call of TakeOne returns them as not known until they return null.
        /// </summary>
        private void LinkThread()
        {
            // Each worker pulls its first row and keeps pulling until TakeOne returns null at the
            // end of the reader.
            Dictionary<string, object> p = TakeOne();

            while (p != null)
            {
                // Checked before each row and again between the genuine and custom passes; a
                // stopped worker still signals completion after the loop.
                if (CancelationPending)
                    break;
                                
                int fileId = int.Parse(p["intFileId"].ToString());
                // The original product is recorded for every row read, even one skipped below, so
                // the change report can show products that were lost.
                lock (_originalProducts)
                {
                    // The cast requires ProductId to arrive as a boxed int.
                    if (p["ProductId"] != DBNull.Value)
                        _originalProducts[fileId] = (int)p["ProductId"];
                    else
                        _originalProducts[fileId] = null;
                }

                lock (_foundRules)
                {
                    // A file can appear in several rows when its info tables hold more than one
                    // row for it; once one of those rows has matched, the later ones are skipped.
                    if (_foundRules.ContainsKey(fileId) == true)
                    {
                        p = TakeOne();
                        continue;
                    }
                }

                #region Genuine library                                
                // Genuine rules are tried first in intOrder order and the first match decides the
                // product; custom rules are consulted only when none matched.
                bool found = false;
                foreach (var rule in _swLibRules)
                {
                    if (rule.Match(p))
                    {
                        SaveSuccessfulRule(rule, fileId);
                        found = true;
                        break;
                    }
                }
                #endregion
                if (CancelationPending)
                    break;
                #region Custom library
                if (!found)
                {
                    foreach (var rule in _customRules)
                    {
                        if (rule.Match(p))
                        {
                            SaveSuccessfulRule(rule, fileId);
                            break;
                        }
                    }
                }
                #endregion
                // A file that matched nothing gets no entry in _foundRules.
                p = TakeOne();
            }
            _block.SignalFinished();
        }

        /// <summary>
        /// Two workers can match the same file at once, because the ContainsKey test and this Add
        /// are under separate locks; Add throws ArgumentException for the second, which is caught,
        /// so the first stored rule stays.
        /// </summary>
        private void SaveSuccessfulRule(SwLibRule rule, int fileId)
        {
            lock (_foundRules)
            {
                try
                {
                    FoundRule fnd;
                    fnd.rule = rule.id;
                    fnd.product = rule.Product;
                    fnd.emptyProduct = false;
                    _foundRules.Add(fileId, fnd);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        private void SaveUnsuccessfulFile(int fileId)
        {
            lock (_foundRules)
            {
                try
                {
                    FoundRule fnd;
                    fnd.rule = 0;
                    fnd.product = 0;
                    fnd.emptyProduct = true;
                    _foundRules.Add(fileId, fnd);
                }
                catch (ArgumentException)
                {
                }
            }
        }
        
        /// <summary>
        /// check if DB has new version of genuine library and if so, load it.
        /// </summary>
        public void CheckAndLoadSwLibFromDB()
        {

            DateTime? DbVersionTime = null;
            using (SqlCommand cmd = new SqlCommand("SELECT dteSwLib FROM tblVersion", _conn, _tran))
            {
                // ExecuteScalar yields null when tblVersion has no row and DBNull for a NULL
                // value; the as cast turns anything that is not a DateTime into null, so both
                // cases take the else branch.
                DbVersionTime = cmd.ExecuteScalar().DBNullToNull() as DateTime?;
            }
            if (DbVersionTime != null)
            {
                // The genuine library is reloaded only when tblVersion holds a newer timestamp
                // than the one loaded. A NULL timestamp empties the genuine list and forgets the
                // loaded version, so the next timestamp loads it again.
                if (_loadedSwLibVer == null || (DbVersionTime > _loadedSwLibVer))
                    LoadSwLibFromDB();
            }
            else
            {
                _swLibRules = new List<SwLibRule>();
                _loadedSwLibVer = null;
            }

            // Custom rules are reloaded on every call, so edits to them take effect on the next
            // relink without a version change.
            LoadCustomRules();

        }

        /// <summary>
        /// Load genuine library from DB.
        /// </summary>
        private void LoadSwLibFromDB()
        {
            // Ordered by intOrder so that list position is match priority.
            _swLibRules = new List<SwLibRule>();
            using (SqlCommand cmd = new SqlCommand(@"
                SELECT * FROM tblFileImage WHERE LOWER(txtCertifiedBy) = '__alc__' AND bolValid=1 AND bolProductKey=1 order by intOrder
            ", _conn, _tran))
            {
                var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    _swLibRules.Add(new SwLibRule(reader));
                }
                reader.Close();
            }

            using (SqlCommand cmd = new SqlCommand("SELECT dteSwLib FROM tblVersion", _conn, _tran))
            {
                // The stored timestamp is what CheckAndLoadSwLibFromDB compares against on the
                // next call.
                _loadedSwLibVer = (DateTime)cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// load custom library from DB.
        /// </summary>
        private void LoadCustomRules()
        {
            // A NULL txtCertifiedBy is what marks a rule as custom rather than genuine.
            _customRules = new List<SwLibRule>();
            using (SqlCommand cmd = new SqlCommand(@"
                SELECT * FROM tblFileImage WHERE txtCertifiedBy IS NULL AND bolValid=1 AND bolProductKey=1 order by intOrder
            ", _conn, _tran))
            {
                var reader = cmd.ExecuteReader();


                while (reader.Read())
                {
                    _customRules.Add(new SwLibRule(reader));
                }

                reader.Close();
            }
        }

        /// <summary>
        /// Shared by every operation; a connection passed to one of the methods stays stored for
        /// later calls.
        /// </summary>
        private SqlConnection _conn;        
        
        /// <summary>
        /// Set to null whenever Connection is assigned.
        /// </summary>
        private SqlTransaction _tran;

        #endregion
    }
}
