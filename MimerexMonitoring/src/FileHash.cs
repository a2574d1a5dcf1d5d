/*
 * Builds a lowercase, semicolon-separated signature for a file from its name and extension and,
 * when version info is present, from its keyed string tables and numeric version words. That
 * signature is then hashed with SHA-1. Callers fill the public fields and the si table first.
 * GetCsvSig reads them, and the parameterless hash overload passes its output to the string
 * overload. HashMatch compares only the stored Hash text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Mimerex.Monitoring.Protocol.Detection;
using System.Security.Cryptography;

namespace Mimerex.Monitoring
{
    public class FileHash
    {
        public FileHash()
        {

        }

        public string Hash;
        public string Path;
        public string Name;
        public string Ext;
        public FileVersionInfo vi;
        public class FSI
        {
            public int Codepage;
            public String Comments;
            public String CompName;
            public String FileDesc;
            public String FileVer;
            public String InternalName;
            public String OrigFn;
            public String ProdName;
            public String ProdVer;
        }
        /// <summary>
        /// SortedDictionary makes GetCsvSig write entries in ascending key order, so the signature
        /// does not depend on the order in which entries were added.
        /// </summary>
        public SortedDictionary<int, FSI> si = new SortedDictionary<int, FSI>();
        /// <summary>
        /// Plain string equality, so the match is exact and case-sensitive, and two nulls count as
        /// a match.
        /// </summary>
        public bool HashMatch(string h) { return this.Hash == h; }

        public string GetCsvSig()
        {
            string s = "";
            s += CsvFormat(this.Name);
            s += CsvFormat(this.Ext);
            s += ";";
            // The si entries and version words are written only when vi is set. With vi null, Name
            // "a" and Ext "exe" give "a";"exe";; as the whole signature.
            if (this.vi != null)
            {
                foreach (KeyValuePair<int, FSI> p in si)
                {
                    FSI ff = p.Value;
                    s += p.Key.ToString() + ";";
                    s += CsvFormat(ff.Comments);
                    s += CsvFormat(ff.CompName);
                    s += CsvFormat(ff.FileDesc);
                    s += CsvFormat(ff.FileVer);
                    s += CsvFormat(ff.InternalName);
                    s += CsvFormat(ff.OrigFn);
                    s += CsvFormat(ff.ProdName);
                    s += CsvFormat(ff.ProdVer);
                }
                s += ((int)(this.vi.FileVersionLS)).ToString() + ";";
                s += ((int)(this.vi.FileVersionMS)).ToString() + ";";
                s += ((int)(this.vi.ProductVersionLS)).ToString() + ";";
                s += ((int)(this.vi.ProductVersionMS)).ToString() + ";";
            }
            // Lowercasing covers the whole string, so signatures that differ only in letter case
            // produce the same hash.
            return s.ToLower();
        }

        public byte[] SHA1HashStringForUTF16String()
        {
            return SHA1HashStringForUTF16String(this.GetCsvSig());
        }

        public byte[] SHA1HashStringForUTF16String(string CsvSig)
        {
            // Encoding.Unicode gives UTF-16 little-endian bytes, and the SHA-1 digest returned is
            // always 20 bytes.
            byte[] dataBytes = System.Text.Encoding.Unicode.GetBytes(CsvSig);
            SHA1Managed hasher = new SHA1Managed();
            return hasher.ComputeHash(dataBytes);
        }



        /// <summary>
        /// Null gives an empty field and an empty string gives a bare separator. Anything else is
        /// quoted with inner quotes doubled, so a"b becomes "a""b";.
        /// </summary>
        private string CsvFormat(string s)
        {
            if (s == null)
                return ";";
            if (s.Length < 1)
                return s + ";";
            s = s.Replace("\"", "\"\"");
            s = "\"" + s + "\"";
            return s + ";";
        }
    }
}
