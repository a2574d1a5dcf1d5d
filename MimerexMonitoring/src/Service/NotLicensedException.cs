/*
 * Exception for a missing license; its Message property always returns fixed localized resource
 * text.
 */
using Mimerex.Monitoring.Resources;

namespace Mimerex.Monitoring.Service
{
    public class NotLicensedException : ServiceException
    {
        public override string Message
        {
            get
            {
                return Localization.NotLicensed;
            }
        }
    }
}
