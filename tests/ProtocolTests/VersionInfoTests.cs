using System.IO;
using System.Reflection;
using Mimerex.Monitoring.Protocol;
using Mimerex.Monitoring.Protocol.Detection;
using Xunit;
using Version = Mimerex.Monitoring.Protocol.WinAPI.Version;

namespace ProtocolTests
{
    // FileVersionInfo(path) reads through version.dll's stand-in (stubs/version).
    public class VersionInfoTests
    {
        /// <summary>
        /// The protocol assembly itself is the file whose version resource is read.
        /// </summary>
        static readonly Assembly Built = typeof(MonProtocolObject).Assembly;

        static byte[] Bytes(MonProtocolObject o)
        {
            MemoryStream ms = new MemoryStream();
            o.Save(ms);
            return ms.ToArray();
        }

        static void AssertAsBuilt(FileVersionInfo vi)
        {
            System.Version v = new System.Version(Built.GetCustomAttribute<AssemblyFileVersionAttribute>().Version);
            Assert.False(vi.Empty);
            Assert.Equal((uint)(v.Major << 16 | v.Minor), vi.FileVersionMS);
            Assert.Equal((uint)(v.Build << 16 | v.Revision), vi.FileVersionLS);
            StringFileInfo s = Assert.Single(vi.StringInfo);
            Assert.Equal(Built.GetCustomAttribute<AssemblyProductAttribute>().Product, s.ProductName);
            Assert.Equal(v.ToString(), s.FileVersion);
        }

        [Fact]
        public void BuiltAssemblyVersionInfoComesBackAndGoesThroughTheProtocol()
        {
            FileVersionInfo vi = new FileVersionInfo(Built.Location);
            AssertAsBuilt(vi);

            ProcessStartedAllInfo p = new ProcessStartedAllInfo { VersionInfo = vi };
            ProcessStartedAllInfo read = (ProcessStartedAllInfo)MonProtocolReader.Read(new MemoryStream(Bytes(p)));
            AssertAsBuilt(read.VersionInfo);
            // Saving the read-back object must give the very same bytes.
            Assert.Equal(Bytes(p), Bytes(read));
        }

        [Fact]
        public void ObsoleteStringFileInfoQueriesTheSameStrings()
        {
            FileVersionInfo vi = new FileVersionInfo(Built.Location);
            int handle;
            byte[] buffer = new byte[Version.GetFileVersionInfoSize(Built.Location, out handle)];
            Assert.True(Version.GetFileVersionInfo(Built.Location, handle, buffer.Length, buffer));
#pragma warning disable 612
            StringFileInfo s = new StringFileInfo(buffer, vi.StringInfo[0].LangCodepage);
#pragma warning restore 612
            // The two string tables are compared through their saved bytes.
            Assert.Equal(Bytes(vi.StringInfo[0]), Bytes(s));
        }

        [Fact]
        public void FileWithoutVersionInfoStaysEmpty()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "no version here");
            try
            {
                FileVersionInfo vi = new FileVersionInfo(path);
                Assert.True(vi.Empty);
                // StringInfo stays null, not an empty list, when the file has no version resource.
                Assert.Null(vi.StringInfo);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
