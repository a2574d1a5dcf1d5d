using System;
using System.Data.SqlClient;
using System.Linq;
using Mimerex.Monitoring;
using Xunit;

namespace MonitoringTests
{
    /// <summary>
    /// Rules 1..6 and files 1..6 of tblFile (file 6 in tblDetFile); see SwLibTests.Products for the files' products.
    /// </summary>
    public class SwLibStandIn : StandIn
    {
        /// <summary>
        /// Seeds six tblFileImage rules and six tblFile rows; the files get ids 1..6 in insertion
        /// order, which the tests address as i + 1.
        /// </summary>
        public SwLibStandIn()
        {
            // Arguments are order, certifier, valid flag, product, name pattern, extension, then
            // the product-version MS range; a null narrows nothing.
            Rule(2, "__ALC__", 1, 10, "set%", null, null, null);   // 1 genuine
            Rule(1, "__alc__", 1, 11, "setup", "exe", 2, 3);       // 2 genuine, first by order
            Rule(1, null, 1, 12, "%", "exe", null, null);           // 3 custom
            Rule(0, null, 1, 13, "note[pq]ad", "EXE", null, null);  // 4 custom, first by order
            Rule(0, "__alc__", 0, 14, "readme", null, null, null);  // 5 not valid
            Rule(0, "other", 1, 15, "readme", null, null, null);    // 6 neither genuine nor custom
            var files = new[] { Tuple.Create("setup", "exe", 2), Tuple.Create("setup", "exe", 4), Tuple.Create("notepad", "exe", 0),
                Tuple.Create("calc", "exe", 0), Tuple.Create("readme", "txt", 0), Tuple.Create("setup", "exe", 2) };
            for (int i = 0; i < files.Length; i++)
            {
                Exec("INSERT INTO tblFile (txtName, txtExt) VALUES (@p0, @p1)", files[i].Item1, files[i].Item2);
                // A zero version writes no tblFileVerInfo row, so that file cannot fall inside
                // rule 2's 2..3 range.
                if (files[i].Item3 != 0)
                    Exec("INSERT INTO tblFileVerInfo (lintFileId, intProductVersionMS, intProductVersionLS) VALUES (@p0, @p1, 0)", i + 1, files[i].Item3);
            }
            // File 6 is listed here; the full relink leaves its product 7 and does not report it.
            Exec("INSERT INTO tblDetFile (lintFileId) VALUES (6)");
            Exec("INSERT INTO tblVersion (dteSwLib) VALUES (NULL)");
        }

        /// <summary>
        /// bolProductKey is always 1 for these rules.
        /// </summary>
        void Rule(int order, string certifiedBy, int valid, int product, string name, string ext, int? msLo, int? msHi)
        {
            Exec("INSERT INTO tblFileImage (intOrder, txtCertifiedBy, bolValid, bolProductKey, lintProductId, txtName, txtExt, intProductVersionMSLo, intProductVersionMSHi) " +
                "VALUES (@p0, @p1, @p2, 1, @p3, @p4, @p5, @p6, @p7)", order, certifiedBy, valid, product, name, ext, msLo, msHi);
        }
    }

    /// <summary>SwLib.Instance is one per process, and EventReader uses it too: these run in the DayFiles collection.</summary>
    [Collection("DayFiles")]
    public class SwLibTests : IClassFixture<SwLibStandIn>
    {
        /// <summary>
        /// ProductId of files 1..6 at the start of each test; null means unlinked.
        /// </summary>
        static readonly int?[] Products = { null, 10, 5, null, 7, 7 };
        readonly SwLibStandIn _db;

        /// <summary>
        /// xUnit builds this class for every test while the fixture is shared, so each test starts
        /// from Products again.
        /// </summary>
        public SwLibTests(SwLibStandIn db)
        {
            _db = db;
            for (int i = 0; i < Products.Length; i++)
                _db.Exec("UPDATE tblFile SET ProductId = @p0 WHERE intFileId = @p1", Products[i], i + 1);
            // The genuine rules are cached until tblVersion.dteSwLib is newer than the loaded ones.
            _db.Exec("UPDATE tblVersion SET dteSwLib = @p0", DateTime.Now);
        }

        /// <summary>
        /// The `as int?` cast turns a DBNull ProductId into null.
        /// </summary>
        int?[] FileProducts()
        {
            using (var con = _db.Open())
            using (var rdr = new SqlCommand("SELECT ProductId FROM tblFile ORDER BY intFileId", con).ExecuteReader())
                return Enumerable.Range(0, 6).Select(i => { rdr.Read(); return rdr[0] as int?; }).ToArray();
        }

        [Fact]
        public void RelinkAllToNewProduct_GenuineRulesFirstThenCustomByOrder()
        {
            using (var con = _db.Open())
            {
                SwLib.Instance.Connection = con;
                SwLib.Instance.CancelAsync();   // a cancel before the run does not stop it
                var changes = SwLib.Instance.RelinkAllToNewProduct();

                // Each entry is "file:original-new", with null printed as nothing. File 1 takes 11
                // from genuine rule 2, ahead of rule 1 by order and inside its version range. File
                // 3 takes 13 from custom rule 4 (order 0) before rule 3, and file 4 takes 12 from
                // rule 3. File 5 loses 7 because rule 5 is not valid and rule 6's certifier is
                // neither genuine nor custom. "__ALC__" and "__alc__" both count as genuine, and
                // "EXE" matches "exe".
                Assert.Equal(new[] { "1:-11", "3:5-13", "4:-12", "5:7-" },
                    changes.OrderBy(c => c.Key).Select(c => c.Key + ":" + c.Value.OriginalProduct + "-" + c.Value.NewProduct));
            }
            // File 2 keeps 10: its version 4 is above rule 2's range, and rule 1 gives the product
            // it already has, so no change is reported.
            Assert.Equal(new int?[] { 11, 10, 13, 12, null, 7 }, FileProducts());
        }

        [Fact]
        public void RelinkAllToNewProduct_CancelledRunKeepsEveryProduct()
        {
            SwLib lib = SwLib.Instance;
            bool done = false;
            // Calling CancelAsync in a loop makes a cancel land while the run is under way,
            // whenever the run starts. The volatile read lets the loop see the stop flag.
            var canceller = new System.Threading.Thread(() => { while (!System.Threading.Volatile.Read(ref done)) lib.CancelAsync(); });
            canceller.Start();
            try
            {
                using (var con = _db.Open())
                {
                    lib.Connection = con;
                    // A cancelled run reports no changes.
                    Assert.Empty(lib.RelinkAllToNewProduct());
                }
            }
            finally
            {
                // This runs even when the run throws. Joining keeps the thread from calling the
                // shared instance after the test ends.
                System.Threading.Volatile.Write(ref done, true);
                canceller.Join();
            }
            // Every product is as seeded, so nothing from the cancelled run remains.
            Assert.Equal(Products, FileProducts());
        }

        [Fact]
        public void RelinkAllToNewProduct_RefusedWhileTheLibraryIsUpdated()
        {
            // A tblSwLibUpdate row, even with a NULL start, makes both relink methods refuse.
            _db.Exec("INSERT INTO tblSwLibUpdate (dteUpdateStart) VALUES (NULL)");
            try
            {
                using (var con = _db.Open())
                {
                    SwLib.Instance.Connection = con;
                    Assert.Throws<SwLib.SwLibUpdateInProgressException>(() => SwLib.Instance.RelinkAllToNewProduct());
                    Assert.Throws<SwLib.SwLibUpdateInProgressException>(() => SwLib.Instance.RelinkFromSpecificFile(0, con, null));
                }
                Assert.Equal(Products, FileProducts());
            }
            finally
            {
                // The row is removed in finally so the other tests in the collection are not
                // refused.
                _db.Exec("DELETE FROM tblSwLibUpdate");
            }
        }

        [Fact]
        public void RelinkFromSpecificFile_LinksOnlyFilesAboveTheId()
        {
            using (var con = _db.Open())
            using (var tran = con.BeginTransaction())
            {
                // Only files 4..6 are considered. File 4 gains 12, but files 1 and 3 stay as
                // seeded though rules match them, and file 5 keeps 7 though no valid rule covers
                // it.
                SwLib.Instance.RelinkFromSpecificFile(3, con, tran);
                // The method works inside the caller's transaction, so nothing is stored until
                // this commit.
                tran.Commit();
            }
            Assert.Equal(new int?[] { null, 10, 5, 12, 7, 7 }, FileProducts());
        }

        [Fact]
        public void DeleteUnknownWithProductCoveredByRule_DropsMatchingUnknownProcessesOfACustomRule()
        {
            _db.Exec("DELETE FROM tUnassignedProcess");
            foreach (var file in new[] { 3, 4, 5 })
                _db.Exec("INSERT INTO tUnassignedProcess (UniqueFileId) VALUES (@p0)", file);
            // Exec returns the first column of the first row here.
            Func<object> left = () => _db.Exec("SELECT COUNT(*) FROM tUnassignedProcess");
            using (var con = _db.Open())
            {
                // Rule 1 is genuine, so none of the unknown processes go.
                SwLib.Instance.DeleteUnknownWithProductCoveredByRule(1, con, null);
                Assert.Equal(3, left());
                // Custom rule 3 ("%" with exe) covers files 3 and 4, leaving only readme.txt's
                // file 5.
                SwLib.Instance.DeleteUnknownWithProductCoveredByRule(3, con, null);
            }
            Assert.Equal(5, _db.Exec("SELECT UniqueFileId FROM tUnassignedProcess"));
            Assert.Equal(1, left());
        }

        [Fact]
        public void ExportProductsCategory_ListsCategoriesOfGenuineProducts()
        {
            _db.Exec("DELETE FROM tblProduct");
            // Only 1001 is listed: 1002 has no category, 1003 no certifier, and 1004 is not valid.
            foreach (var p in new[] { Tuple.Create(1001, "__ALC__", 1, (int?)3), Tuple.Create(1002, "__alc__", 1, (int?)null),
                Tuple.Create(1003, (string)null, 1, (int?)4), Tuple.Create(1004, "__alc__", 0, (int?)5) })
                _db.Exec("INSERT INTO tblProduct (intProductUID, txtName, txtCertifiedBy, bolValid, AppCategoryId) VALUES (@p0, 'p', @p1, @p2, @p3)", p.Item1, p.Item2, p.Item3, p.Item4);

            using (var con = new SqlConnection(_db.ConnectionString))
            {
                var xml = SwLib.Instance.ExportProductsCategory(con);
                // The connection is handed over closed and must be closed again afterwards.
                Assert.Equal(System.Data.ConnectionState.Closed, con.State);
                Assert.Equal("1.0", ((System.Xml.XmlDeclaration)xml.FirstChild).Version);
                Assert.Equal("1", xml.DocumentElement.GetAttribute("version"));
                Assert.Equal("<products_category><product_category><ProductUID>1001</ProductUID><AppCategoryId>3</AppCategoryId></product_category></products_category>",
                    xml.DocumentElement.InnerXml);
            }
        }
    }
}
