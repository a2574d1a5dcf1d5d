/*
 * Exception for an invalid session ID; its Message property always returns fixed localized
 * resource text.
 */
using Mimerex.Monitoring.Resources;

namespace Mimerex.Monitoring.Service
{
    public class InvalidSessionIdException : ServiceException
    {
        public override string Message
        {
            get
            {
                return Localization.InvalidSessionID;
            }
        }
    }
}
