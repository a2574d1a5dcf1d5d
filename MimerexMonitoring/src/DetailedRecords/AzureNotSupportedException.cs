/*
 * Exception whose Message always returns the localized AzureNotSupportedMessage text, read each
 * time it is requested.
 */
using System;
using Mimerex.Monitoring.Resources;

namespace Mimerex.Monitoring.DetailedRecords
{
    class AzureNotSupportedException : Exception
    {
        public override string Message
        {
            get
            {
                return Localization.AzureNotSupportedMessage;
            }
        }
    }
}
