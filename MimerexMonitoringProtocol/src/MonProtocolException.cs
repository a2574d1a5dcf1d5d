/*
 * Error for malformed or cut-off protocol data, catchable as an IOException.
 */
using System.IO;

namespace Mimerex.Monitoring.Protocol
{
    public class MonProtocolException : IOException
    {
        public MonProtocolException() : base() {}
        public MonProtocolException(string text) : base(text) { }
    }
}
