// Part of the SQL Server stand-in (see Program.cs): one client connection speaking TDS 7.4 (MS-TDS) the way SqlClient does,
// handing its batches, RPCs and transaction requests to a Session and writing the answers as TDS token streams.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    class TdsConnection
    {
        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, flags 0xD0, sort id 0x34.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex Declaration = new Regex(@"(@[\w@#$]+)\s+(\w+(?:\s*\([^)]*\))?)(\s+out(?:put)?\b)?", RegexOptions.IgnoreCase);

        readonly Stream stream;
        readonly Session session;
        readonly MemoryStream output = new MemoryStream();
        readonly BinaryWriter w;
        int packetSize = 4096;
        byte packetId;
        long transactionId, mark;

        public TdsConnection(Stream stream, Session session)
        {
            this.stream = new BufferedStream(stream, 65536);
            this.session = session;
            w = new BinaryWriter(output);
        }

        public void Run()
        {
            byte type, status;
            byte[] message;
            while ((message = ReadMessage(out type, out status)) != null)
            {
                var r = new Reader(message);
                mark = 0;
                try
                {
                    if ((status & 0x18) != 0)
                        session.Reset();
                    if (type == 1 || type == 3 || type == 14)
                        r.Pos = r.I32(); // skip ALL_HEADERS
                    switch (type)
                    {
                        case 0x12: w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 }); break;
                        case 0x10: Login(r); break;
                        case 1: Results(session.Execute(r.Str((message.Length - r.Pos) / 2), new List<Parameter>()), 0xFD, false); break;
                        case 3: Rpc(r); break;
                        case 14: TransactionRequest(r); break;
                        case 6: Done(0xFD, 0x20, 0, 0); break;
                        default: throw new NotSupportedException("TDS message type " + type + " is not supported.");
                    }
                }
                catch (Exception e)
                {
                    if (!(e is SqlErrorException))
                        Console.Error.WriteLine(e);
                    output.SetLength(mark);
                    Error(e);
                }
                Send();
            }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            for (bool first = true; ; first = false)
            {
                if (!Fill(header))
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(data))
                    return null;
                message.Write(data, 0, data.Length);
                if ((header[1] & 1) != 0)
                    return message.ToArray();
            }
        }

        bool Fill(byte[] buffer)
        {
            for (int i = 0, n; i < buffer.Length; i += n)
                if ((n = stream.Read(buffer, i, buffer.Length - i)) <= 0)
                    return false;
            return true;
        }

        void Send()
        {
            byte[] data = output.ToArray();
            int chunk = packetSize - 8;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
            {
                int n = Math.Min(chunk, data.Length - offset);
                stream.Write(new byte[] { 4, (byte)(offset + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, ++packetId, 0 }, 0, 8);
                stream.Write(data, offset, n);
            }
            stream.Flush();
            output.SetLength(0);
        }

        void Login(Reader r)
        {
            // Login reads only the packet size and the database name, so any user name and
            // password is accepted; SQL Server rejects a login it cannot authenticate.
            r.Pos = 8;
            int size = r.I32();
            if (size >= 512 && size <= 32767)
                packetSize = size;
            r.Pos = 68;
            int offset = r.U16(), length = r.U16();
            r.Pos = offset;
            string database = length > 0 ? r.Str(length) : "master";
            EnvChange(1, database, "master");
            EnvChange(7, Collation, new byte[0]);
            int start = Begin(0xAD); // LOGINACK: SQL interface, TDS 7.4, program name and version 15.0.2000
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar("Microsoft SQL Server");
            w.Write(new byte[] { 15, 0, 7, 0xD0 });
            End(start);
            EnvChange(4, packetSize.ToString(Inv), "4096");
            Done(0xFD, 0, 0, 0);
        }

        void Rpc(Reader r)
        {
            while (r.Pos < r.B.Length)
            {
                mark = output.Length;
                int nameLength = r.U16();
                string proc = nameLength == 0xFFFF ? "#" + r.U16() : r.Str(nameLength);
                r.U16(); // option flags
                var parameters = new List<Parameter>();
                while (r.Pos < r.B.Length && r.B[r.Pos] != 0xFF)
                {
                    var p = new Parameter { Name = r.Str(r.U8()) };
                    p.IsOutput = (r.U8() & 1) != 0;
                    p.TypeName = ReadValue(r, out p.Value);
                    parameters.Add(p);
                }
                bool more = r.Pos < r.B.Length;
                if (more)
                    r.Pos++;
                List<StatementResult> results;
                // Only procedure id 10 (sp_executesql) is served here; any other id fails with
                // error 2812, while SQL Server also serves the other well-known procedure ids,
                // such as sp_prepexec.
                if (proc == "#10") // sp_executesql @stmt, @params, values...
                {
                    var args = parameters.Skip(2).ToList();
                    foreach (Match m in Declaration.Matches(parameters.Count > 1 ? parameters[1].Value as string ?? "" : ""))
                        foreach (Parameter p in args.Where(a => string.Equals(a.Name, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
                        {
                            p.TypeName = Normalize(m.Groups[2].Value);
                            p.IsOutput |= m.Groups[3].Success;
                        }
                    results = session.Execute((string)parameters[0].Value, args);
                }
                else if (proc.StartsWith("#"))
                    throw new SqlErrorException(2812, "Could not find stored procedure with id " + proc.Substring(1) + ".");
                else
                    results = session.ExecuteProcedure(proc, parameters);
                Results(results, 0xFF, true);
                w.Write((byte)0x79); // RETURNSTATUS
                w.Write(0);
                for (int i = 0; i < parameters.Count; i++)
                    if (parameters[i].IsOutput)
                        ReturnValue(i, parameters[i]);
                Done(0xFE, more ? 1 : 0, 0, 0);
            }
        }

        void TransactionRequest(Reader r)
        {
            // Only begin, commit and rollback are handled; save points and the other transaction
            // manager requests that SQL Server accepts throw here.
            int type = r.U16();
            if (type == 5)
            {
                r.U8(); // isolation level
                BeginTransaction();
            }
            else if (type == 7 || type == 8)
            {
                r.Pos += r.U8(); // transaction name
                int flags = r.U8();
                if (type == 7)
                    session.Commit();
                else if (session.InTransaction)
                    session.Rollback();
                EnvChange(type + 2, new byte[0], BitConverter.GetBytes(transactionId));
                if ((flags & 1) != 0)
                    BeginTransaction();
            }
            else
                throw new NotSupportedException("Transaction manager request " + type + " is not supported.");
            Done(0xFD, 0, 0, 0);
        }

        void BeginTransaction()
        {
            session.BeginTransaction();
            EnvChange(8, BitConverter.GetBytes(++transactionId), new byte[0]);
        }

        void Results(List<StatementResult> results, byte doneToken, bool moreAfter)
        {
            var list = results.Where(x => x.Columns != null || x.RowCount >= 0).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                StatementResult x = list[i];
                int more = i < list.Count - 1 || moreAfter ? 1 : 0;
                if (x.Columns == null)
                {
                    Done(doneToken, more | 0x10, 0, x.RowCount);
                    continue;
                }
                var rows = x.Rows ?? new List<object[]>();
                var kinds = x.Columns.Select((c, j) => KindOf(c.TypeName, rows.Select(row => row[j]))).ToArray();
                w.Write((byte)0x81); // COLMETADATA
                w.Write((ushort)kinds.Length);
                for (int j = 0; j < kinds.Length; j++)
                {
                    w.Write(0); // user type
                    w.Write((ushort)1); // nullable
                    TypeInfo(kinds[j]);
                    BVarChar(x.Columns[j].Name ?? "");
                }
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int j = 0; j < kinds.Length; j++)
                        Value(kinds[j], row[j]);
                }
                Done(doneToken, more | 0x10, 0xC1, rows.Count);
            }
            if (list.Count == 0 && !moreAfter)
                Done(doneToken, 0, 0, 0);
        }

        void ReturnValue(int ordinal, Parameter p)
        {
            w.Write((byte)0xAC);
            w.Write((ushort)ordinal);
            BVarChar(p.Name.StartsWith("@") ? p.Name : "@" + p.Name);
            w.Write((byte)1); // output parameter
            w.Write(0);
            w.Write((ushort)1);
            char kind = KindOf(p.TypeName, new[] { p.Value });
            TypeInfo(kind);
            Value(kind, p.Value);
        }

        void Error(Exception e)
        {
            string message = e.Message;
            int start = Begin(0xAA);
            w.Write(e is SqlErrorException ? ((SqlErrorException)e).Number : 50000);
            w.Write((byte)1); // state
            w.Write((byte)16); // class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar("SqlServerStandIn");
            BVarChar("");
            w.Write(1); // line
            End(start);
            Done(0xFD, 0x02, 0, 0);
        }

        void Done(byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        void EnvChange(int type, string newValue, string oldValue)
        {
            int start = Begin(0xE3);
            w.Write((byte)type);
            BVarChar(newValue);
            BVarChar(oldValue);
            End(start);
        }

        void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            int start = Begin(0xE3);
            w.Write((byte)type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
            End(start);
        }

        int Begin(byte token)
        {
            w.Write(token);
            w.Write((ushort)0);
            return (int)output.Position;
        }

        void End(int start)
        {
            long end = output.Position;
            output.Position = start - 2;
            w.Write((ushort)(end - start));
            output.Position = end;
        }

        void BVarChar(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        // Column and parameter kinds: i int, l bigint, b bit, f float, d datetime, s nvarchar(4000), S nvarchar(max), x varbinary(8000), X varbinary(max).
        static char KindOf(string typeName)
        {
            string t = (typeName ?? "").ToLowerInvariant();
            t = t.Split('(')[0].Trim();
            switch (t)
            {
                case "int": case "smallint": case "tinyint": return 'i';
                case "bigint": return 'l';
                case "bit": return 'b';
                // Decimal, numeric and money columns go out as float, so their exact decimal value
                // is lost; SQL Server sends them as their own types.
                case "float": case "real": case "decimal": case "numeric": case "money": return 'f';
                // Date and datetime2 go out as datetime, limited to its range and to 1/300-second
                // precision.
                case "datetime": case "smalldatetime": case "date": case "datetime2": return 'd';
                case "varbinary": case "binary": case "image": return 'x';
                // Uniqueidentifier goes out as nvarchar text, where SQL Server sends a GUID type.
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "uniqueidentifier": return 's';
                default: return '?';
            }
        }

        static char KindOf(string typeName, IEnumerable<object> values)
        {
            char kind = KindOf(typeName);
            if (kind == '?')
            {
                object v = values.FirstOrDefault(x => x != null && !(x is DBNull));
                kind = v is int || v is short || v is byte ? 'i' : v is long ? 'l' : v is bool ? 'b' : v is double || v is float || v is decimal ? 'f'
                    : v is DateTime ? 'd' : v is byte[] ? 'x' : 's';
            }
            foreach (object v in values)
            {
                if (kind == 'i' && v is long && ((long)v > int.MaxValue || (long)v < int.MinValue))
                    kind = 'l';
                if (kind == 's' && v is string && ((string)v).Length > 4000)
                    kind = 'S';
                if (kind == 'x' && v is byte[] && ((byte[])v).Length > 8000)
                    kind = 'X';
            }
            return kind;
        }

        static string Normalize(string typeName)
        {
            int i = "ilbfdsx".IndexOf(KindOf(typeName));
            return i < 0 ? typeName.ToLowerInvariant() : new[] { "int", "bigint", "bit", "float", "datetime", "nvarchar", "varbinary" }[i];
        }

        void TypeInfo(char kind)
        {
            switch (kind)
            {
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                case 'x': case 'X': w.Write((byte)0xA5); w.Write((ushort)(kind == 'x' ? 8000 : 0xFFFF)); break;
                default: w.Write((byte)0xE7); w.Write((ushort)(kind == 's' ? 8000 : 0xFFFF)); w.Write(Collation); break;
            }
        }

        void Value(char kind, object v)
        {
            bool isNull = v == null || v is DBNull;
            if ("ilbfd".IndexOf(kind) >= 0 && isNull)
            {
                w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(v, Inv)); return;
                case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(v, Inv)); return;
                case 'b': w.Write((byte)1); w.Write((byte)(Convert.ToBoolean(v, Inv) ? 1 : 0)); return;
                case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); return;
                case 'd':
                    DateTime dt = Convert.ToDateTime(v, Inv);
                    int days = (dt.Date - Base1900).Days, time = (int)(dt.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
                    if (time >= 25920000)
                    {
                        days++;
                        time = 0;
                    }
                    w.Write((byte)8);
                    w.Write(days);
                    w.Write(time);
                    return;
            }
            byte[] data = isNull ? null : kind == 's' || kind == 'S' ? Encoding.Unicode.GetBytes(Convert.ToString(v, Inv))
                : v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
            if (kind == 's' || kind == 'x')
            {
                w.Write((ushort)(isNull ? 0xFFFF : data.Length));
                if (!isNull)
                    w.Write(data);
            }
            else if (isNull)
                w.Write(-1L);
            else
            {
                w.Write((long)data.Length); // PLP: total length, one chunk, terminator
                if (data.Length > 0)
                {
                    w.Write(data.Length);
                    w.Write(data);
                }
                w.Write(0);
            }
        }

        // Reads a parameter's TYPE_INFO and value; gives the type as one of int, bigint, bit, float, datetime, nvarchar, varbinary.
        static string ReadValue(Reader r, out object value)
        {
            byte t = r.U8();
            int max = 0, scale = 0, prefix = 1, fixedLength = 0;
            switch (t)
            {
                case 0x30: case 0x32: fixedLength = 1; break;
                case 0x34: fixedLength = 2; break;
                case 0x38: case 0x3A: case 0x3B: fixedLength = 4; break;
                case 0x3D: case 0x3E: case 0x7F: fixedLength = 8; break;
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: max = r.U8(); break;
                case 0x6A: case 0x6C: r.U16(); scale = r.U8(); break;
                case 0x2A: scale = r.U8(); break;
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: max = r.U16(); r.Pos += 5; prefix = 2; break;
                case 0xA5: case 0xAD: max = r.U16(); prefix = 2; break;
                case 0x63: case 0x23: r.I32(); r.Pos += 5; prefix = 4; break;
                case 0x22: r.I32(); prefix = 4; break;
            }
            byte[] d = fixedLength > 0 ? r.Bytes(fixedLength) : prefix == 2 && max == 0xFFFF ? Plp(r)
                : prefix == 2 ? Var(r, r.U16(), 0xFFFF) : prefix == 4 ? Var(r, r.I32(), -1) : Var(r, r.U8(), 0);
            value = DBNull.Value;
            var v = new Reader(d ?? new byte[0]);
            switch (t)
            {
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x26:
                    if (d != null)
                        value = d.Length == 8 ? (object)v.I64() : d.Length == 2 ? (int)(short)v.U16() : (int)v.UInt(d.Length);
                    return t == 0x7F || max == 8 ? "bigint" : "int";
                case 0x32: case 0x68:
                    if (d != null)
                        value = d[0] != 0;
                    return "bit";
                case 0x3B: case 0x3E: case 0x6D:
                    if (d != null)
                        value = d.Length == 4 ? BitConverter.ToSingle(d, 0) : BitConverter.ToDouble(d, 0);
                    return "float";
                case 0x6A: case 0x6C:
                    if (d != null)
                    {
                        var m = new byte[16];
                        Buffer.BlockCopy(d, 1, m, 0, d.Length - 1);
                        value = (double)new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), d[0] == 0, (byte)scale);
                    }
                    return "float";
                case 0x3A: case 0x3D: case 0x6F:
                    if (d != null)
                        value = d.Length == 4 ? Base1900.AddDays(v.U16()).AddMinutes(v.U16())
                            : Base1900.AddDays(v.I32()).AddMilliseconds((long)(v.I32() / 0.3 + 0.5));
                    return "datetime";
                case 0x28: case 0x2A:
                    if (d != null)
                        value = new DateTime(1, 1, 1).AddTicks(v.UInt(d.Length - 3) * (long)Math.Pow(10, 7 - scale)).AddDays(v.UInt(3));
                    return "datetime";
                case 0x24:
                    if (d != null)
                        value = new Guid(d).ToString();
                    return "nvarchar";
                case 0xE7: case 0xEF: case 0x63: case 0xA7: case 0xAF: case 0x23:
                    if (d != null)
                        value = (t == 0xA7 || t == 0xAF || t == 0x23 ? Encoding.GetEncoding(1252) : Encoding.Unicode).GetString(d);
                    return "nvarchar";
                case 0xA5: case 0xAD: case 0x22:
                    if (d != null)
                        value = d;
                    return "varbinary";
            }
            throw new NotSupportedException("Parameter type 0x" + t.ToString("X2") + " is not supported.");
        }

        static byte[] Var(Reader r, int length, int nullLength)
        {
            return length == nullLength ? null : r.Bytes(length);
        }

        static byte[] Plp(Reader r)
        {
            if (r.I64() == -1)
                return null;
            var data = new MemoryStream();
            for (int n; (n = r.I32()) != 0; )
                data.Write(r.Bytes(n), 0, n);
            return data.ToArray();
        }

        class Reader
        {
            public readonly byte[] B;
            public int Pos;

            public Reader(byte[] b) { B = b; }

            public byte U8() { return B[Pos++]; }
            public int U16() { return (int)UInt(2); }
            public int I32() { return (int)UInt(4); }
            public long I64() { return UInt(8); }
            public string Str(int chars) { return Encoding.Unicode.GetString(Bytes(chars * 2)); }

            public byte[] Bytes(int n)
            {
                var b = new byte[n];
                Buffer.BlockCopy(B, Pos, b, 0, n);
                Pos += n;
                return b;
            }

            public long UInt(int n)
            {
                long v = 0;
                for (int i = 0; i < n; i++)
                    v |= (long)B[Pos++] << (8 * i);
                return v;
            }
        }
    }
}
