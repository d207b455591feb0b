// Stands in for the exception types of the EWS Managed API (Microsoft.Exchange.WebServices.Data).
using System;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string message) : base(message) { }
        public ServiceLocalException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServiceVersionException : ServiceLocalException
    {
        public ServiceVersionException(string message) : base(message) { }
    }

    public class ServiceObjectPropertyException : ServiceLocalException
    {
        public ServiceObjectPropertyException(string message) : base(message) { }
    }

    public class AutodiscoverLocalException : ServiceLocalException
    {
        public AutodiscoverLocalException(string message) : base(message) { }
    }

    public class ServiceRemoteException : Exception
    {
        public ServiceRemoteException(string message) : base(message) { }
        public ServiceRemoteException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServiceRequestException : ServiceRemoteException
    {
        public ServiceRequestException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServiceResponseException : ServiceRemoteException
    {
        /// <summary>
        /// This stub builds the exception straight from an error code and a message, whereas the
        /// library's ServiceResponseException takes both from the ServiceResponse it is given.
        /// </summary>
        public ServiceResponseException(ServiceError errorCode, string message) : base(message) { ErrorCode = errorCode; }
        public ServiceError ErrorCode { get; }
    }

    public class AccountIsLockedException : ServiceRemoteException
    {
        public AccountIsLockedException(string message, Uri accountUnlockUrl) : base(message) { AccountUnlockUrl = accountUnlockUrl; }
        public Uri AccountUnlockUrl { get; }
    }
}
