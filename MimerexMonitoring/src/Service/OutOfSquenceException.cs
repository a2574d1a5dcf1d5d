/*
 * Exception for an out-of-sequence value that keeps the received and expected numbers for callers
 * and formats both into a localized message.
 */
using System;

using Mimerex.Monitoring.Resources;

namespace Mimerex.Monitoring.Service
{
    public class OutOfSquenceException : ServiceException
    {
        private int _got;
        private int _expected;

        public OutOfSquenceException(int got, int expected)
        {
            _got = got;
            _expected = expected;
        }

        public int Got
        {
            get { return _got; }
        }

        public int Expected
        {
            get { return _expected; }
        }

        public override string Message
        {
            get
            {
                // The received value is format argument 0 and the expected value is argument 1 of
                // the localized template.
                return String.Format(Localization.OutOfSequence, _got, _expected);
            }
        }
    }
}
