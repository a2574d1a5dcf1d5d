/*
 * Reads a Windows file's version resource and keeps it as a protocol record. The path constructor
 * gets the raw resource from the Win32 version API and copies the fixed VS_FIXEDFILEINFO numbers
 * through VerQueryValue. It then walks the same byte buffer by hand to collect each StringFileInfo
 * string table. ReadWord, ReadDWord, ReadString and Align32b advance a shared offset through that
 * buffer, and StringFileInfo.Load uses them too. Save and the Stream constructor write and read
 * the same field order, so they must change together; a file without version data yields an
 * instance with Empty set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mimerex.Monitoring.Protocol.WinAPI;
using Version = Mimerex.Monitoring.Protocol.WinAPI.Version;

namespace Mimerex.Monitoring.Protocol.Detection
{
    [Serializable]
    public class FileVersionInfo : MonProtocolObject
    {
        /// <summary>
        /// Header words of the VS_VERSIONINFO block, set by LoadVersionInfoStruct. They are
        /// excluded from [Serializable] serialization and Save does not write them, so they stay
        /// zero after a stream load.
        /// </summary>
        [NonSerialized]
        public UInt16 wLength;
        [NonSerialized]
        public UInt16 wValueLength;
        [NonSerialized]
        public UInt16 wType;

        /// <summary>
        /// The root block's key must equal this or no string tables are parsed.
        /// </summary>
        const string szKeyExpectedValue = "VS_VERSION_INFO";
        const string szKeyStringFileInfo = "StringFileInfo";
        const string szKeyVarFileInfo = "VarFileInfo";
        /// <summary>
        /// Signature at the start of the fixed-info value; a mismatch stops string-table parsing.
        /// </summary>
        const UInt32 FixedFileInfoMagic = 0xFEEF04BD;

        /// <summary>
        /// Stays true unless the path constructor read the fixed info or a stream load read a zero
        /// flag; when true, Save writes only the flag.
        /// </summary>
        public bool Empty = true;
        public UInt32 FileVersionMS;       // e.g. 0x00030075 = "3.75"
        public UInt32 FileVersionLS;       // e.g. 0x00000031 = "0.31"
        public UInt32 ProductVersionMS;    // e.g. 0x00030010 = "3.10"
        public UInt32 ProductVersionLS;    // e.g. 0x00000031 = "0.31"
        public UInt32 FileFlagsMask;       // = 0x3F for version "0.42"
        public UInt32 FileFlags;
        public UInt32 FileOS;              // e.g. VOS_DOS_WINDOWS16
        public UInt32 FileType;            // e.g. VFT_DRIVER
        public UInt32 FileSubtype;         // e.g. VFT2_DRV_KEYBOARD
        public UInt32 FileDateMS;          // e.g. 0
        public UInt32 FileDateLS;          // e.g. 0

        /// <summary>
        /// Null when nothing was parsed or a stream load read a count of zero; an empty list when
        /// the path load parsed the resource but kept no tables.
        /// </summary>
        public List<StringFileInfo> StringInfo;


        public FileVersionInfo(string path)
        {
            int handle;
            // On a size of 0 Empty keeps its initial true and every number stays 0.
            int size = Version.GetFileVersionInfoSize(path, out handle);
            if (size == 0) return;  // no version info

            // get all the version info
            byte[] buffer = new byte[size];
            if (!Version.GetFileVersionInfo(path, handle, size, buffer)) return;

            IntPtr ptr = new IntPtr();
            uint len = 0;
            // The root path "\" selects the VS_FIXEDFILEINFO; a failure here returns with Empty
            // still true.
            if (!Version.VerQueryValue(buffer, @"\", out ptr, out len)) return;

            // copy the VS_FIXEDFILEINFO struct out of the native memory
            Version.VS_FIXEDFILEINFO v = (Version.VS_FIXEDFILEINFO)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(Version.VS_FIXEDFILEINFO));

            PopulateVersionInfo(v);
            // Empty is cleared before the string section is parsed, so a string section that
            // doesn't match the expected layout still leaves a non-empty instance with the fixed
            // numbers.
            Empty = false;

            LoadVersionInfoStruct(buffer);
        }

        /// <summary>
        /// Walks the raw resource: the VS_VERSIONINFO header, its fixed-info value, then each child
        /// block, passing the tables of every StringFileInfo child to StringFileInfo.Load. Blocks
        /// of an unexpected shape are skipped by jumping to their start plus their wLength.
        /// </summary>
        void LoadVersionInfoStruct(byte[] buffer)
        {
            StringInfo = new List<StringFileInfo>();

            int offset = 0;
            wLength = ReadWord(buffer, ref offset);
            wValueLength = ReadWord(buffer, ref offset);
            wType = ReadWord(buffer, ref offset);
            string key = ReadString(buffer, ref offset);
            // Any other key leaves StringInfo as an empty list.
            if (key != szKeyExpectedValue) return;
            offset = Align32b(offset);

            if (wValueLength != 0)
            {
                UInt32 magic = ReadDWord(buffer, ref offset);
                if (magic != FixedFileInfoMagic) return;
                // The magic was the first 4 of wValueLength bytes, so only the rest is skipped; a
                // 52-byte value moves offset 48 further.
                offset += wValueLength - 4;
            }

            offset = Align32b(offset);
            while (offset < wLength)    // the buffer may go on past the structure
            {
                int parentOffset = offset;
                UInt16 parentWLength = ReadWord(buffer, ref offset);
                // The zero length already consumed its 2 bytes, so continue moves on by 2 instead
                // of rereading the same spot.
                if (parentWLength == 0) continue;

                UInt16 parentWValueLength = ReadWord(buffer, ref offset);
                // Blocks that carry their own value, or whose type is not text (wType 1), are
                // skipped whole.
                if (parentWValueLength != 0) { offset = parentOffset + parentWLength; continue; }

                UInt16 parentWType = ReadWord(buffer, ref offset);
                if (parentWType != 1) {offset = parentOffset + parentWLength; continue; }

                string parentKey = ReadString(buffer, ref offset);

                if (parentKey == szKeyStringFileInfo)
                {
                    offset = Align32b(offset);

                    // Load reports the end of the table it looked at in afterOffser, also when it
                    // rejects the table, and that end becomes the next table's start.
                    while (offset - parentOffset < parentWLength)
                    {
                        StringFileInfo sfi = new StringFileInfo();
                        int afterOffser = 0;
                        bool load = sfi.Load(buffer, offset, ref afterOffser);
                        if (load)
                        {
                            StringInfo.Add(sfi);
                        }
                        offset = afterOffser;
                    }
                }

                // Every child, including VarFileInfo and unknown keys, ends with a jump to its
                // declared end, so unparsed content is stepped over.
                offset = Align32b(parentOffset + parentWLength);
            }
        }

        /// <summary>
        /// Adds offset mod 4 to offset. For an even offset this gives a multiple of 4: 6 becomes 8,
        /// and 8 stays 8. Offsets moved only by 2-byte reads stay even.
        /// </summary>
        static public int Align32b(int offset)
        {
            return offset + (offset % 4);
        }

        /// <summary>
        /// Reads 2 bytes at offset in the platform byte order and moves offset past them;
        /// BitConverter throws if fewer than 2 bytes remain.
        /// </summary>
        static public UInt16 ReadWord(byte[] buffer, ref int offset)
        {
            UInt16 ret = System.BitConverter.ToUInt16(buffer, offset);
            offset += 2;
            return ret;
        }

        /// <summary>
        /// Same as ReadWord for 4 bytes.
        /// </summary>
        static public UInt32 ReadDWord(byte[] buffer, ref int offset)
        {
            UInt32 ret = System.BitConverter.ToUInt32(buffer, offset);
            offset += 4;
            return ret;
        }

        /// <summary>
        /// Reads 2-byte chars up to and including a zero char, which is not appended. "AB" plus its
        /// terminator consumes 6 bytes. Without a terminator the reads run to the buffer end and
        /// BitConverter throws.
        /// </summary>
        static public string ReadString(byte[] buffer, ref int offset)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            char c = new char();
            do
            {
                c = System.BitConverter.ToChar(buffer, offset);
                if (c != 0) sb.Append(c);
                offset += 2;
            }
            while (c != 0);

            return sb.ToString();
        }

        /// <summary>
        /// Reads the layout Save writes: an Int32 flag where non-zero means empty, the eleven fixed
        /// numbers, then a table count and that many StringFileInfo records. A count of 0 or less
        /// leaves StringInfo null.
        /// </summary>
        public FileVersionInfo(Stream stream)
        {
            Empty = LoadInt32(stream) == 0 ? false : true;
            if (!Empty)
            {
                FileVersionMS = LoadUInt32(stream);
                FileVersionLS = LoadUInt32(stream);
                ProductVersionMS = LoadUInt32(stream);
                ProductVersionLS = LoadUInt32(stream);
                FileFlagsMask = LoadUInt32(stream);
                FileFlags = LoadUInt32(stream);
                FileOS = LoadUInt32(stream);
                FileType = LoadUInt32(stream);
                FileSubtype = LoadUInt32(stream);
                FileDateMS = LoadUInt32(stream);
                FileDateLS = LoadUInt32(stream);

                int siCount = LoadInt32(stream);
                if (siCount > 0)
                {
                    StringInfo = new List<StringFileInfo>();
                    for (int i = 0; i < siCount; ++i)
                    {
                        StringInfo.Add(new StringFileInfo(stream));
                    }
                }
            }
        }

        /// <summary>
        /// An empty instance; Save then writes only the flag.
        /// </summary>
        public FileVersionInfo()
        {
            Empty = true;
        }

        /// <summary>
        /// Writes 1 for empty and stops there. Otherwise it writes 0, the numbers in fixed order
        /// and the table count, writing 0 for a null list.
        /// </summary>
        public override void Save(Stream stream)
        {
            SaveInt32(stream, Empty ? 1 : 0);
            if (!Empty)
            {
                SaveUInt32(stream, FileVersionMS);
                SaveUInt32(stream, FileVersionLS);
                SaveUInt32(stream, ProductVersionMS);
                SaveUInt32(stream, ProductVersionLS);
                SaveUInt32(stream, FileFlagsMask);
                SaveUInt32(stream, FileFlags);
                SaveUInt32(stream, FileOS);
                SaveUInt32(stream, FileType);
                SaveUInt32(stream, FileSubtype);
                SaveUInt32(stream, FileDateMS);
                SaveUInt32(stream, FileDateLS);
                if (StringInfo != null)
                {
                    SaveInt32(stream, StringInfo.Count);
                    foreach (StringFileInfo sfi in StringInfo)
                    {
                        sfi.Save(stream);
                    }
                }
                else
                {
                    SaveInt32(stream, 0);
                }
            }
        }

        /// <sumary>Copies the contents of a Version.VS_FIXEDFILEINFO to this instance</sumary>
        private void PopulateVersionInfo(Version.VS_FIXEDFILEINFO v)
        {
            FileVersionMS = v.dwFileVersionMS;
            FileVersionLS = v.dwFileVersionLS;
            ProductVersionMS = v.dwProductVersionMS;
            ProductVersionLS = v.dwProductVersionLS;
            FileFlagsMask = v.dwFileFlagsMask;
            FileFlags = v.dwFileFlags;
            FileOS = v.dwFileOS;
            FileType = v.dwFileType;
            FileSubtype = v.dwFileSubtype;
            FileDateMS = v.dwFileDateMS;
            FileDateLS = v.dwFileDateLS;
        }

        /// <summary>
        /// Throws. This record has no type tag of its own, and MonProtocolReader has no case for
        /// it; it is read through its Stream constructor.
        /// </summary>
        public override ProtocolObjectType GetProtocolObjectType()
        {
            throw new NotSupportedException();
        }

        public override string ToString()
        {
            // Numbers print in decimal; StringInfo prints as N/A when null or empty.
            return GetType().ToString()
                + "\nFileVersionMS: " + FileVersionMS
                + "\nFileVersionLS: " + FileVersionLS
                + "\nProductVersionMS: " + ProductVersionMS
                + "\nProductVersionLS: " + ProductVersionLS
                + "\nFileFlagMask: " + FileFlagsMask
                + "\nFileFlags: " + FileFlags
                + "\nFileOS: " + FileOS
                + "\nFileType: " + FileType
                + "\nFileSubtype: " + FileSubtype
                + "\nFileDateMS: " + FileDateMS
                + "\nFileDateLS: " + FileDateLS
                + "\nStringInfo: " + ( (StringInfo == null)||(StringInfo.Count==0) ? "N/A" : StringInfoToString() );
        }

        private string StringInfoToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (StringInfo != null)
                foreach (StringFileInfo sfi in StringInfo)
                    sb.AppendLine(sfi.ToString());
            return sb.ToString();
        }
    }
}
