/*
 * Holds one string table of a version resource: a language and code-page pair plus the twelve
 * standard name strings. Load parses a table straight from the raw resource buffer, sharing
 * FileVersionInfo's read helpers and its offset rules. The obsolete byte-array constructor instead
 * queries each name by path through VerQueryValue. Save and the Stream constructor form a fixed
 * binary layout: one packed UInt32 for the pair followed by the twelve strings in the same order,
 * so a new field means changing both. Names not found stay null, and a stream round trip turns
 * them into empty strings.
 */
using System;
using System.IO;
using Mimerex.Monitoring.Protocol.WinAPI;
using Version = Mimerex.Monitoring.Protocol.WinAPI.Version;

namespace Mimerex.Monitoring.Protocol.Detection
{
    [Serializable]
    public class StringFileInfo : MonProtocolObject
    {
        /// <summary>
        /// Language and code page from the table key; Save packs the language into the high 16
        /// bits.
        /// </summary>
        public Version.LANGANDCODEPAGE LangCodepage;


        /// <summary>
        /// Each field stays null when the table has no entry of that name or the entry has no
        /// value.
        /// </summary>
        public string Comments;
        public string InternalName;
        public string ProductName;
        public string CompanyName;
        public string LegalCopyright;
        public string ProductVersion;
        public string FileDescription;
        public string LegalTrademarks;
        public string PrivateBuild;
        public string FileVersion;
        public string OriginalFilename;
        public string SpecialBuild;

        /// <summary>
        /// Leaves every field at its default; Load fills them in.
        /// </summary>
        public StringFileInfo()
        {
            
        }

        /// <summary>
        /// Parses the string table that starts at offset. afterOffset receives the table's end,
        /// thisOffset plus its wLength passed through Align32b, on the rejecting paths and on
        /// success, and the caller goes on from there. Returns false for a non-text table or a key
        /// that is not 8 chars long; an 8-char key that is not hex makes UInt16.Parse throw
        /// FormatException.
        /// </summary>
        public bool Load(byte[] buffer, int offset, ref int afterOffset)
        {
            int thisOffset = offset;
            afterOffset = offset;

            UInt16 wLength = FileVersionInfo.ReadWord(buffer, ref offset);
            UInt16 wValueLength = FileVersionInfo.ReadWord(buffer, ref offset);
            UInt16 wType = FileVersionInfo.ReadWord(buffer, ref offset);
            if (wType != 1) { afterOffset = FileVersionInfo.Align32b(thisOffset + wLength); return false; }

            string id = FileVersionInfo.ReadString(buffer, ref offset);
            if (id.Length != 8) { afterOffset = FileVersionInfo.Align32b(thisOffset + wLength); return false; }

            // The 8 hex digits hold language then code page: "040904B0" gives wLanguage 0x0409 and
            // wCodePage 0x04B0.
            LangCodepage.wLanguage = UInt16.Parse(id.Substring(0, 4), System.Globalization.NumberStyles.HexNumber);
            LangCodepage.wCodePage = UInt16.Parse(id.Substring(4, 4), System.Globalization.NumberStyles.HexNumber);

            // Each pass reads one String entry and then sets offset to that entry's start plus its
            // length; the loop ends once offset is wLength bytes past the table's start.
            for(offset = FileVersionInfo.Align32b(offset); offset - thisOffset < wLength; )
            {
                    int tempOffset = offset;
                    UInt16 wLengthChild = FileVersionInfo.ReadWord(buffer, ref offset);
                    // The zero length consumed 2 bytes, so the next pass starts 2 bytes further
                    // on.
                    if (wLengthChild == 0) continue;

                    UInt16 wValueLengthChild = FileVersionInfo.ReadWord(buffer, ref offset);
                    UInt16 wTypeChild = FileVersionInfo.ReadWord(buffer, ref offset);
                    string szKeyChild = FileVersionInfo.ReadString(buffer, ref offset);
                    // The value starts at the aligned position after the key.
                    offset = FileVersionInfo.Align32b(offset);

                    // Only text entries (wType 1) are read.
                    if (wTypeChild != 1) { offset = tempOffset + wLengthChild; continue; }

                    // An entry with zero value length leaves its field unchanged; keys not listed
                    // fall to default and are ignored.
                    if (wValueLengthChild != 0)
                    switch (szKeyChild)
                    {
                        case "Comments": Comments = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "InternalName": InternalName = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "ProductName": ProductName = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "CompanyName": CompanyName = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "LegalCopyright": LegalCopyright = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "ProductVersion": ProductVersion = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "FileDescription": FileDescription = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "LegalTrademarks": LegalTrademarks = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "PrivateBuild": PrivateBuild = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "FileVersion": FileVersion = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "OriginalFilename": OriginalFilename = FileVersionInfo.ReadString(buffer, ref offset); break;
                        case "SpecialBuild": SpecialBuild = FileVersionInfo.ReadString(buffer, ref offset); break;
                        default: break;
                    }
                    // The jump uses the entry's declared length, so the next entry starts at its
                    // recorded place however many bytes the value read took.
                    offset = tempOffset + wLengthChild;
            }

            // The same end as the rejecting paths give.
            afterOffset = FileVersionInfo.Align32b(thisOffset+wLength);
            return true;
        }

        /// <summary>
        /// Looks up each of the twelve names by path through VerQueryValue. buffer must be a whole
        /// resource as returned by GetFileVersionInfo, and names the query can't find stay null.
        /// </summary>
        [Obsolete]
        public StringFileInfo(byte[] buffer, Version.LANGANDCODEPAGE lcp)
        {
            LangCodepage = lcp;

            uint len;
            IntPtr ptr;
            // Both parts are formatted as 4 uppercase hex digits: language 0x0409 and code page
            // 0x04B0 give \StringFileInfo\040904B0\Comments.
            string lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\Comments", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                Comments = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\InternalName", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                InternalName = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\ProductName", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                ProductName = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\CompanyName", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                CompanyName = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\LegalCopyright", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                LegalCopyright = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\ProductVersion", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                ProductVersion = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\FileDescription", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                FileDescription = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\LegalTrademarks", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                LegalTrademarks = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\PrivateBuild", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                PrivateBuild = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\FileVersion", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                FileVersion = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\OriginalFilename", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                OriginalFilename = Version.GetStringFromANSI(ptr);

            lookup = string.Format(@"\StringFileInfo\{0:X4}{1:X4}\SpecialBuild", LangCodepage.wLanguage, LangCodepage.wCodePage);
            if (Version.VerQueryValue(buffer, lookup, out ptr, out len))
                SpecialBuild = Version.GetStringFromANSI(ptr);
        }

        /// <summary>
        /// Reads the layout Save writes: the language in the high 16 bits of the first UInt32 and
        /// the code page in the low 16, then the twelve strings in field order. For example,
        /// 0x040904B0 splits into language 0x0409 and code page 0x04B0.
        /// </summary>
        public StringFileInfo(Stream stream)
        {
            UInt32 langCodpage = LoadUInt32(stream);
            LangCodepage.wCodePage = (UInt16)(langCodpage & 0xFFFF);
            LangCodepage.wLanguage = (UInt16)((langCodpage >> 16) & 0xFFFF);
            Comments = LoadString(stream);
            InternalName = LoadString(stream);
            ProductName = LoadString(stream);
            CompanyName = LoadString(stream);
            LegalCopyright = LoadString(stream);
            ProductVersion = LoadString(stream);
            FileDescription = LoadString(stream);
            LegalTrademarks = LoadString(stream);
            PrivateBuild = LoadString(stream);
            FileVersion = LoadString(stream);
            OriginalFilename = LoadString(stream);
            SpecialBuild = LoadString(stream);
        }

        /// <summary>
        /// SaveString writes null as an empty string, so such fields come back as empty strings,
        /// not null.
        /// </summary>
        public override void Save(Stream stream)
        {
            UInt32 langCodePage = LangCodepage.wCodePage;
            // Language 0x0409 and code page 0x04B0 pack to 0x040904B0.
            langCodePage |= ((UInt32)LangCodepage.wLanguage) << 16;
            SaveUInt32(stream, langCodePage);

            SaveString(stream, Comments);
            SaveString(stream, InternalName);
            SaveString(stream, ProductName);
            SaveString(stream, CompanyName);
            SaveString(stream, LegalCopyright);
            SaveString(stream, ProductVersion);
            SaveString(stream, FileDescription);
            SaveString(stream, LegalTrademarks);
            SaveString(stream, PrivateBuild);
            SaveString(stream, FileVersion);
            SaveString(stream, OriginalFilename);
            SaveString(stream, SpecialBuild);
        }

        /// <summary>
        /// Throws. This record has no type tag; FileVersionInfo reads it through the Stream
        /// constructor.
        /// </summary>
        public override ProtocolObjectType GetProtocolObjectType()
        {
            throw new NotSupportedException();
        }

        public override string ToString()
        {
            // Code page and language print in decimal, so 0x04B0 shows as 1200.
            return GetType().ToString()
            + "\nCodePage: " + LangCodepage.wCodePage
            + "\nLanguage: " + LangCodepage.wLanguage
            + "\nComments: " + Comments
            + "\nInternalName: " + InternalName
            + "\nProductName: " + ProductName
            + "\nCompanyName: " + CompanyName
            + "\nLegalCopyright: " + LegalCopyright
            + "\nProductVersion: " + ProductVersion
            + "\nFileDescription: " + FileDescription
            + "\nLegalTrademarks: " + LegalTrademarks
            + "\nPrivateBuild: " + PrivateBuild
            + "\nFileVersion: " + FileVersion
            + "\nOriginalFilename: " + OriginalFilename
            + "\nSpecialBuild: " + SpecialBuild
            ;
        }
    }
}
