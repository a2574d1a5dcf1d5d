/*
 * Exception for failed authentication; its Message property always returns fixed localized
 * resource text.
 */
using Mimerex.Monitoring.Resources;

namespace Mimerex.Monitoring.Service
{
    public class AuthenticationFailedException : ServiceException
    {
        public override string Message
        {
            get
            {
                return Localization.AuthenticationFailed;
            }
        }
    }
}
