using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mimerex.Monitoring.Protocol;
using Mimerex.Monitoring.Protocol.Detection;
using Xunit;

namespace ProtocolTests
{
    public class ProtocolTests
    {
        /// <summary>
        /// The counter is static so values stay distinct across objects as well as fields.
        /// </summary>
        static int _n;

        // Sets every public field of a simple type to a value distinct from all others, so swapped or skipped fields show.
        static T Filled<T>(T o)
        {
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                int n = ++_n;
                Type t = f.FieldType;
                // NonSerialized fields are left at their defaults, so the comparison does not
                // expect them to travel.
                if (f.IsNotSerialized) continue;
                // The non-ASCII character shows whether strings keep characters beyond ASCII.
                if (t == typeof(string)) f.SetValue(o, f.Name + " ž " + n);
                else if (t == typeof(int)) f.SetValue(o, -1000 * n);
                else if (t == typeof(uint)) f.SetValue(o, 0x80000000u + (uint)n);
                else if (t == typeof(long)) f.SetValue(o, (long)n << 33);
                else if (t == typeof(float)) f.SetValue(o, n + 0.5f);
                else if (t == typeof(double)) f.SetValue(o, -n - 0.25);
                else if (t == typeof(DateTime)) f.SetValue(o, new DateTime(2020, 1, 1).AddMinutes(n).AddTicks(n));
                else if (t.IsEnum) f.SetValue(o, Enum.ToObject(t, 1));
            }
            return o;
        }

        static MonProtocolObject[] AllObjects()
        {
            FileVersionInfo vi = Filled(new FileVersionInfo());
            // Empty is cleared so the version contents are written and read back.
            vi.Empty = false;
            // Two string tables with different language and code page show whether order and
            // pairing survive.
            vi.StringInfo = new List<StringFileInfo> { Filled(new StringFileInfo()), Filled(new StringFileInfo()) };
            vi.StringInfo[0].LangCodepage.wLanguage = 0x0409;
            vi.StringInfo[0].LangCodepage.wCodePage = 1200;
            vi.StringInfo[1].LangCodepage.wLanguage = 0x0405;
            vi.StringInfo[1].LangCodepage.wCodePage = 1250;
            return new MonProtocolObject[]
            {
                new FileHeader("1.2.3", 10), Filled(new FileHeaderEx()), Filled(new FileHeader10()),
                new SendData(SendData.DataMode.Compressed), new Data(SendData.DataMode.NotCompressed, 5L << 35),
                new DataCommit(), new CloseConnection(), new AgentStarted(), new AgentTerminated(), new UserLogout(), new Dummy(),
                Filled(new ActiveWindow()), Filled(new ActiveWindowWithURL()), Filled(new ActiveWindowWithTZone()),
                Filled(new ProcessStarted()), Filled(new ProcessTerminated()),
                Filled(new ProcessStartedAllInfo { VersionInfo = vi }), Filled(new ProcessStartedAllInfo()),
                Filled(new UserLogin()), Filled(new UserLoginWithTZone()),
                Filled(new PrivateMode()), Filled(new PrivateModeWithTZone()),
                Filled(new PrintJob()), Filled(new PrintJobWithTZone()),
            };
        }

        public static IEnumerable<object[]> Objects()
        {
            return AllObjects().Select(o => new object[] { o });
        }

        /// <summary>
        /// Compares leaves with Equals, lists by count then item by item, and any other object
        /// field by field.
        /// </summary>
        static void AssertSameFields(object expected, object actual)
        {
            if (expected == null || expected is string || expected.GetType().IsPrimitive || expected.GetType().IsEnum || expected is DateTime)
            {
                Assert.Equal(expected, actual);
                return;
            }
            // The reader must build the same subclass that was saved.
            Assert.Equal(expected.GetType(), actual.GetType());
            if (expected is IList)
            {
                Assert.Equal(((IList)expected).Count, ((IList)actual).Count);
                for (int i = 0; i < ((IList)expected).Count; i++) AssertSameFields(((IList)expected)[i], ((IList)actual)[i]);
                return;
            }
            foreach (FieldInfo f in expected.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                AssertSameFields(f.GetValue(expected), f.GetValue(actual));
        }

        static byte[] Bytes(MonProtocolObject o)
        {
            MemoryStream ms = new MemoryStream();
            o.Save(ms);
            return ms.ToArray();
        }

        [Theory]
        [MemberData(nameof(Objects))]
        public void EveryTypeReadsBackWhatWasSaved(MonProtocolObject saved)
        {
            MemoryStream ms = new MemoryStream(Bytes(saved));
            MonProtocolObject read = MonProtocolReader.Read(ms);
            AssertSameFields(saved, read);
            // A clean end of stream after a whole object yields null, not an exception.
            Assert.Null(MonProtocolReader.Read(ms));
        }

        // A network stream may hand over fewer bytes than asked.
        class OneByteAtATime : MemoryStream
        {
            public OneByteAtATime(byte[] bytes) : base(bytes) { }
            /// <summary>
            /// Each read is capped at one byte, so the reader must loop until it has what it asked
            /// for.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 1)); }
        }

        [Fact]
        public void SeveralObjectsInOneStreamThenNull()
        {
            MonProtocolObject[] all = AllObjects();
            MemoryStream ms = new MemoryStream();
            foreach (MonProtocolObject o in all) o.Save(ms);
            foreach (Stream s in new Stream[] { new MemoryStream(ms.ToArray()), new OneByteAtATime(ms.ToArray()) })
            {
                foreach (MonProtocolObject o in all) AssertSameFields(o, MonProtocolReader.Read(s));
                Assert.Null(MonProtocolReader.Read(s));
            }
        }

        [Fact]
        public void AbsentVersionInfoLoadsEmpty()
        {
            // A null VersionInfo is read back as an Empty instance rather than null.
            ProcessStartedAllInfo p = Filled(new ProcessStartedAllInfo { VersionInfo = null });
            ProcessStartedAllInfo read = (ProcessStartedAllInfo)MonProtocolReader.Read(new MemoryStream(Bytes(p)));
            Assert.True(read.VersionInfo.Empty);
        }

        [Theory]
        [InlineData(new byte[] { 0 })]
        [InlineData(new byte[] { 1 })]
        [InlineData(new byte[] { 5 })]
        [InlineData(new byte[] { 255 })]
        [InlineData(new byte[] { 4, 255, 255, 255, 255 })]
        public void UnknownTypeOrBadLengthThrows(byte[] bytes)
        {
            Assert.Throws<MonProtocolException>(() => MonProtocolReader.Read(new MemoryStream(bytes)));
        }

        [Fact]
        public void CutOffStreamThrowsAtEveryLength()
        {
            foreach (MonProtocolObject o in AllObjects())
            {
                byte[] bytes = Bytes(o);
                // Length 0 is left out because an empty stream is a clean end and returns null.
                // Every longer proper prefix must throw.
                for (int len = 1; len < bytes.Length; len++)
                    Assert.Throws<MonProtocolException>(() => MonProtocolReader.Read(new MemoryStream(bytes, 0, len)));
            }
        }
    }
}
