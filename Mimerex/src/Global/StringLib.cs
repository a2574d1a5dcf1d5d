using System;
using System.Collections.Generic;
using System.Text;

namespace Mimerex.Global
{
    public static class StringLib
    {
        /// <summary>
        /// The message of the exception and of each inner exception, then the stack trace.
        /// </summary>
        public static string ExplodeException(Exception ex)
        {
            if (ex == null)
                return "";
            StringBuilder sb = new StringBuilder(ex.Message);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                sb.Append(Environment.NewLine).Append(inner.Message);
            sb.Append(Environment.NewLine).Append(ex.StackTrace);
            return sb.ToString();
        }

        public static string Trunc(string s, int length)
        {
            if (s == null || s.Length <= length)
                return s;
            return s.Substring(0, length);
        }

        public static string ArrayToString<T>(IEnumerable<T> values)
        {
            return string.Join(", ", values);
        }
    }
}
