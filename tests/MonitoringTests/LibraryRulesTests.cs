using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using Mimerex.Monitoring;
using FileVersionInfo = Mimerex.Monitoring.Protocol.Detection.FileVersionInfo;
using Mimerex.Monitoring.Service;
using Xunit;

namespace MonitoringTests
{
    static class LibraryRules
    {
        // The embedded resources under the name the Localization class reads.
        public static readonly ResourceManager Resources = new ResourceManager("Mimerex.Monitoring.Resources.Localization", typeof(Paths).Assembly);

        public static DirectoryInfo TempDir()
        {
            // A new folder under the temp path with a 32-hex-digit name, so calls never share a
            // folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mt_" + Guid.NewGuid().ToString("N")));
        }
    }

    public class SafeHostTests
    {
        [Theory]
        [InlineData("http://www.example.com/path?q=1", "example.com")]
        [InlineData("https://example.com:8443/x", "example.com:8443")]
        [InlineData("https://example.com:443/x", "example.com")]
        [InlineData("http://www.example.com:8080/", "example.com")]
        [InlineData("mhtml:http://www.example.com/page.mht", "example.com")]
        [InlineData("ftp://files.example.com/a", "files.example.com")]
        [InlineData("mailto:someone@example.com", null)]
        [InlineData("file:///tmp/a.html", null)]
        [InlineData("not a url", null)]
        [InlineData("", null)]
        [InlineData(null, null)]
        public void GetSafeHost_KeepsOnlyWebHosts(string url, string expected)
        {
            Assert.Equal(expected, Mimerex.Monitoring.Statistics.Statistics.GetSafeHost(url));
        }

        [Fact]
        public void GetSafeHost_CutsTo100Characters()
        {
            // Three 50-character labels joined by two dots make 152 characters. Only the first 100
            // are kept.
            string host = string.Join(".", Enumerable.Repeat(new string('a', 50), 3));
            Assert.Equal(host.Substring(0, 100), Mimerex.Monitoring.Statistics.Statistics.GetSafeHost("http://" + host + "/"));
        }
    }

    public class FileSignatureTests
    {
        [Fact]
        public void GetCsvSig_ListsNameStringTablesAndVersions()
        {
            var fh = new FileHash { Name = "Setup", Ext = "EXE" };
            // Name and extension are lower-cased and quoted. Without version info the signature
            // ends in ";;".
            Assert.Equal("\"setup\";\"exe\";;", fh.GetCsvSig());

            fh.vi = new FileVersionInfo { FileVersionMS = 0x00010002, FileVersionLS = 0x00030004, ProductVersionMS = 0x80000000, ProductVersionLS = 5 };
            fh.si[0x040904b0] = new FileHash.FSI { CompName = "Acme \"Best\"", ProdVer = "" };
            // String tables come out in key order. 0x04050000 (67436544) comes before 0x040904b0
            // (67699888), though it was added second.
            fh.si[0x04050000] = new FileHash.FSI { ProdName = "NÁSTROJ" };

            // Inner quotes are doubled, as in "acme ""best""". An empty ProdVer gives an empty
            // field with no quotes.
            Assert.Equal("\"setup\";\"exe\";;"
                + "67436544;;;;;;;\"nástroj\";;"
                + "67699888;;\"acme \"\"best\"\"\";;;;;;;"
                + "196612;65538;5;-2147483648;", fh.GetCsvSig());
        }

        [Fact]
        public void SHA1HashStringForUTF16String_HashesUtf16Signature()
        {
            var fh = new FileHash { Name = "Setup", Ext = "EXE" };
            byte[] hash = fh.SHA1HashStringForUTF16String();

            Assert.Equal("e5814ae54d8fd918b6c3d8e69413abe038738e80", BitConverter.ToString(hash).Replace("-", "").ToLower());
            // The hash is SHA-1 of the signature's UTF-16 little-endian bytes.
            Assert.Equal(SHA1.Create().ComputeHash(Encoding.Unicode.GetBytes(fh.GetCsvSig())), hash);
        }
    }

    public class DirectoryCopyTests
    {
        private static DirectoryInfo Source()
        {
            DirectoryInfo src = LibraryRules.TempDir();
            File.WriteAllText(Path.Combine(src.FullName, "a.txt"), "new");
            File.WriteAllText(Path.Combine(src.CreateSubdirectory("sub").FullName, "b.txt"), "new");
            return src;
        }

        private static DirectoryInfo TargetWithOldA()
        {
            DirectoryInfo dst = LibraryRules.TempDir();
            File.WriteAllText(Path.Combine(dst.FullName, "a.txt"), "old");
            return dst;
        }

        [Fact]
        public void Copy_HonoursTheCopyOption()
        {
            DirectoryInfo src = Source();

            DirectoryInfo ignore = TargetWithOldA();
            int count = 0;
            // Ignore keeps the existing a.txt, so only sub/b.txt is copied and counted.
            MimerexDirectory.Copy(src, ignore, MimerexDirectory.CopyOption.Ignore, ref count);
            Assert.Equal(1, count);
            Assert.Equal("old", File.ReadAllText(Path.Combine(ignore.FullName, "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(ignore.FullName, "sub", "b.txt")));

            DirectoryInfo overwrite = TargetWithOldA();
            count = 0;
            MimerexDirectory.Copy(src, overwrite, MimerexDirectory.CopyOption.Overwrite, ref count);
            // Overwrite replaces a.txt as well, so both files count.
            Assert.Equal(2, count);
            Assert.Equal("new", File.ReadAllText(Path.Combine(overwrite.FullName, "a.txt")));

            // With no option given, an existing target file throws IOException.
            Assert.Throws<IOException>(() => MimerexDirectory.Copy(src, TargetWithOldA()));

            DirectoryInfo fresh = new DirectoryInfo(Path.Combine(LibraryRules.TempDir().FullName, "new"));
            // A missing target folder is created along with its subfolders.
            MimerexDirectory.Copy(src, fresh);
            Assert.True(File.Exists(Path.Combine(fresh.FullName, "sub", "b.txt")));
        }

        private class Lines : TraceListener
        {
            public readonly List<string> All = new List<string>();
            public override void Write(string message) { }
            /// <summary>
            /// Trace may call listeners from several threads, so adding to the list is locked.
            /// Write is ignored, so only whole lines are kept.
            /// </summary>
            public override void WriteLine(string message) { lock (All) All.Add(message); }
        }

        [Fact]
        public void CopyLegacyData_LogsCountsAndKeepsCurrentData()
        {
            DirectoryInfo legacy = Source();
            DirectoryInfo data = TargetWithOldA();
            DirectoryInfo missing = new DirectoryInfo(Path.Combine(legacy.FullName, "missing"));
            var sw = new TraceSwitch("LegacyTest", "test") { Level = TraceLevel.Info };
            var lines = new Lines();
            Trace.Listeners.Add(lines);
            try
            {
                // The missing source folder is passed over without a line. From the other folder
                // only sub/b.txt is new.
                MimerexDirectory.CopyLegacyData(new[] { missing, legacy }, data, sw);
                // Everything is already there, so the count reads "none".
                MimerexDirectory.CopyLegacyData(new[] { legacy }, data, sw);
                sw.Level = TraceLevel.Warning;
                // At Warning level the Info lines are not written at all.
                MimerexDirectory.CopyLegacyData(new[] { legacy }, data, sw);
            }
            finally
            {
                Trace.Listeners.Remove(lines);
            }

            // Only lines naming this test's folder count, since other code may trace at the same
            // time.
            string[] mine = lines.All.Where(l => l.Contains(data.FullName)).ToArray();
            Assert.Equal(new[]
            {
                string.Format("Copying legacy data found in '{0}' into '{1}'.", legacy, data),
                string.Format("1 file was copied from legacy data folder '{0}' into '{1}'.", legacy, data),
                string.Format("Copying legacy data found in '{0}' into '{1}'.", legacy, data),
                string.Format("none file was copied from legacy data folder '{0}' into '{1}'.", legacy, data),
            }, mine);
            // The file already in the data folder keeps its content.
            Assert.Equal("old", File.ReadAllText(Path.Combine(data.FullName, "a.txt")));
        }
    }

    public class UniqueFileTests
    {
        [Fact]
        public void CreateUniqueFileStream_MakesANewFileEachCall()
        {
            DirectoryInfo dir = LibraryRules.TempDir();
            string first, second;
            // Both streams are open at once and still get different files.
            using (FileStream a = Paths.CreateUniqueFileStream(dir.FullName, "pre_", ".dat"))
            using (FileStream b = Paths.CreateUniqueFileStream(dir.FullName, "pre_", ".dat"))
            {
                first = a.Name;
                second = b.Name;
            }
            Assert.NotEqual(first, second);
            Assert.Equal(2, dir.GetFiles("pre_*.dat").Length);
        }

        [Fact]
        public void CreateUniqueFileStream_MissingFolderThrowsLocalizedMessage()
        {
            string folder = Path.Combine(LibraryRules.TempDir().FullName, "missing");
            var ex = Assert.Throws<DirectoryNotFoundException>(() => Paths.CreateUniqueFileStream(folder, "p", ".dat"));
            // The message is the "NoFolder" resource formatted with the folder path.
            Assert.Equal(string.Format(LibraryRules.Resources.GetString("NoFolder"), folder), ex.Message);
            Assert.Contains(folder, ex.Message);

            // A name the file system refuses throws instead of being tried again and again.
            var create = System.Threading.Tasks.Task.Run(() => Paths.CreateUniqueFileStream(Path.GetDirectoryName(folder), new string('p', 300), ".dat"));
            // Waits at most 10 seconds, so endless retries fail the test instead of hanging it.
            Assert.True(((IAsyncResult)create).AsyncWaitHandle.WaitOne(10000));
            // Task.Exception wraps the error in an AggregateException. Any IOException subtype
            // passes.
            Assert.IsAssignableFrom<IOException>(create.Exception.InnerException);
        }
    }

    public class ServiceExceptionTests
    {
        [Fact]
        public void Messages_ComeFromTheResources()
        {
            Assert.Equal(LibraryRules.Resources.GetString("AuthenticationFailed"), new AuthenticationFailedException().Message);
            Assert.Equal(LibraryRules.Resources.GetString("InvalidSessionID"), new InvalidSessionIdException().Message);
            Assert.Equal(LibraryRules.Resources.GetString("NotLicensed"), new NotLicensedException().Message);
            Assert.False(string.IsNullOrEmpty(new NotLicensedException().Message));

            var ex = new OutOfSquenceException(17, 42);
            Assert.Equal(string.Format(LibraryRules.Resources.GetString("OutOfSequence"), 17, 42), ex.Message);
            // The constructor takes (got, expected), and the message shows got first.
            Assert.True(ex.Message.IndexOf("17") < ex.Message.IndexOf("42"), ex.Message);
            Assert.Equal(17, ex.Got);
            Assert.Equal(42, ex.Expected);
        }
    }
}
