// Stand-in for the licence library's common types (CmnUtils): the exception a refused licence raises.
namespace CmnUtils
{
    using System;

    public enum eExpirationReason
    {
        NoLicense,
        Expired,
    }

    public class LicenseException : Exception
    {
        public eExpirationReason Reason { get; private set; }

        public LicenseException(eExpirationReason reason)
            : base("No valid licence: " + reason + ".")
        {
            Reason = reason;
        }
    }
}
