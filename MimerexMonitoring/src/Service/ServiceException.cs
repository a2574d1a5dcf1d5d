/*
 * Base exception for service failures, adding no state or message of its own.
 */
using System;

namespace Mimerex.Monitoring.Service
{
    public class ServiceException : Exception
    {
        public ServiceException()
        {
        }
    }
}
