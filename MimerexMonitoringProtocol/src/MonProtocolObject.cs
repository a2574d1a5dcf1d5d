/*
 * Base class for protocol records and the binary helpers they use to write and read fields. Each
 * record writes itself with Save and is rebuilt by a constructor that reads the same fields in the
 * same order. The Save* helpers are static; the Load* helpers are instance methods that put
 * this.GetType() in their error text. Numbers use BitConverter's platform byte order, strings are
 * a 4-byte byte count followed by UTF-8 text, and date-times are raw ticks. Every Load* helper
 * throws MonProtocolException when the stream ends early.
 */
using System;
using System.IO;
using System.Text;

namespace Mimerex.Monitoring.Protocol
{
    [System.Serializable]
    public abstract class MonProtocolObject
    {
        private const string ExceptionUnexpectedEndOfStream = "Došlo k chybě v protokolu. Neočekávaný konec streamu.";
        private const string ExceptionUnexpectedLengthOfString = "Došlo k chybě v protokolu. Neplatná délka textu.";

        /// <summary>
        /// Writes the record's fields. MonProtocolReader reads a type byte before calling a
        /// constructor, so for a top-level record that byte must come before the fields.
        /// </summary>
        public abstract void Save(Stream stream);

        /// <summary>
        /// The tag MonProtocolReader switches on.
        /// </summary>
        public abstract ProtocolObjectType GetProtocolObjectType();

        // A stream such as a network stream may hand over fewer bytes than asked: reads until count bytes or the end.
        static int ReadAll(Stream stream, byte[] buffer, int count)
        {
            int total = 0, readed;
            // Stops at count bytes or when Read returns 0 at the end of the stream; callers
            // compare the total with count.
            while (total < count && (readed = stream.Read(buffer, total, count - total)) > 0)
                total += readed;
            return total;
        }

        public static void SaveString(Stream stream, string text)
        {
            // Null is written as an empty string and reads back as "", not null.
            if (text == null) text = "";
            byte[] encodedText = Encoding.UTF8.GetBytes(text);
            int length = encodedText.Length;
            // The prefix counts UTF-8 bytes, not chars: "é" is written with length 2.
            stream.Write(System.BitConverter.GetBytes(length), 0, 4);
            stream.Write(encodedText, 0, length);
        }

        public string LoadString(Stream stream)
        {
            byte[] buffer = new byte[4];
            int readed = ReadAll(stream, buffer, 4);
            if (readed != 4) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            int length = System.BitConverter.ToInt32(buffer, 0);
            // Only negative lengths are rejected; a length of zero skips the read loop and returns
            // an empty string.
            if (length < 0) throw new MonProtocolException(ExceptionUnexpectedLengthOfString + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            const int bufferSize = 10 * 1024;
            // The buffer is capped at 10 KB, so a 25,000-byte string is read in pieces of at most
            // 10,240 bytes.
            buffer = new byte[Math.Min(length, bufferSize)];
            using (MemoryStream data = new MemoryStream())
            {
                int remaining = length;
                while (remaining > 0)
                {
                    readed = stream.Read(buffer, 0, Math.Min(bufferSize, remaining));
                    if (readed == 0) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
                    data.Write(buffer, 0, readed);
                    remaining -= readed;
                }
                // GetBuffer returns the stream's whole backing array, which can be longer than the
                // data, hence the explicit length.
                return System.Text.Encoding.UTF8.GetString(data.GetBuffer(), 0, (int)data.Length);
            }
        }

        public static void SaveDateTime(Stream stream, System.DateTime time)
        {
            long ticks = time.Ticks;
            // Only the ticks are stored, so the DateTimeKind is lost and LoadDateTime returns Kind
            // Unspecified.
            stream.Write(BitConverter.GetBytes(ticks), 0, 8);
        }

        public System.DateTime LoadDateTime(Stream stream)
        {
            byte[] buffer = new byte[8];
            int readed = ReadAll(stream, buffer, 8);
            if (readed != 8) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            long ticks = System.BitConverter.ToInt64(buffer, 0);
            return new System.DateTime(ticks);
        }

        public static void SaveFloat(Stream stream, float number)
        {
            byte[] buffer = BitConverter.GetBytes(number);
            stream.Write(buffer, 0, 4);
        }

        public float LoadFloat(Stream stream)
        {
            byte[] buffer = new byte[4];
            if (ReadAll(stream, buffer, 4) != 4) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            return System.BitConverter.ToSingle(buffer, 0);
        }

        public static void SaveInt32(Stream stream, int number)
        {
            byte[] buffer = BitConverter.GetBytes(number);
            stream.Write(buffer, 0, 4);
        }

        public static void SaveUInt32(Stream stream, uint number)
        {
            byte[] buffer = BitConverter.GetBytes(number);
            stream.Write(buffer, 0, 4);
        }

        public int LoadInt32(Stream stream)
        {
            byte[] buffer = new byte[4];
            if (ReadAll(stream, buffer, 4) != 4) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            return System.BitConverter.ToInt32(buffer, 0);
        }

        public uint LoadUInt32(Stream stream)
        {
            byte[] buffer = new byte[4];
            if (ReadAll(stream, buffer, 4) != 4) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            return System.BitConverter.ToUInt32(buffer, 0);
        }

        public static void SaveInt64(Stream stream, long number)
        {
            byte[] buffer = BitConverter.GetBytes(number);
            stream.Write(buffer, 0, 8);
        }

        public long LoadInt64(Stream stream)
        {
            byte[] buffer = new byte[8];
            if (ReadAll(stream, buffer, 8) != 8) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            return System.BitConverter.ToInt64(buffer, 0);
        }

        public static void SaveType(Stream stream, ProtocolObjectType type)
        {
            // One byte, the tag MonProtocolReader reads first.
            stream.WriteByte((byte)type);
        }

        public static void SaveByte(Stream stream, byte data)
        {
            stream.WriteByte(data);
        }

        public byte LoadByte(Stream stream)
        {
            int data = stream.ReadByte();
            // ReadByte gives -1 at the end of the stream.
            if (data == -1) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            return (byte)data;
        }

        /// <summary>
        /// Copies data from its current position to its end and writes no length. LoadStream
        /// expects an 8-byte length before the bytes, so that length has to be written first, for
        /// example with SaveInt64.
        /// </summary>
        public static void SaveStream(Stream stream, Stream data)
        {
            const int bufferSize = 10 * 1024;
            byte[] buffer = new byte[bufferSize];
            int readed = 0;
            while ((readed = data.Read(buffer, 0, bufferSize)) != 0)
            {
                stream.Write(buffer, 0, readed);
            }
        }

        /// <summary>
        /// Reads an Int64 length and then that many bytes into memory; a length of 0 or less gives
        /// an empty stream.
        /// </summary>
        public Stream LoadStream(Stream stream)
        {
            MemoryStream data = new MemoryStream();
            const int bufferSize = 10 * 1024;
            byte[] buffer = new byte[bufferSize];
            int readed = 0;

            readed = ReadAll(stream, buffer, 8);
            if (readed != 8) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
            long length = System.BitConverter.ToInt64(buffer, 0);
            while (length > 0)
            {
                readed = stream.Read(buffer, 0, (int)Math.Min(bufferSize, length));
                if (readed == 0) throw new MonProtocolException(ExceptionUnexpectedEndOfStream + "Načítaný objekt: '" + this.GetType().ToString() + "'");
                data.Write(buffer, 0, readed);
                length -= readed;
            }
            // Rewound so the caller reads from the start.
            data.Position = 0;
            return data;
        }
    }
}
