using System.Net;

namespace Midanix.Plus.Util
{
    public static class HttpStatusCodeExtension
    {
        /// <summary>
        /// True for the 4xx codes.
        /// </summary>
        public static bool IsClientError(this HttpStatusCode code)
        {
            return (int)code >= 400 && (int)code < 500;
        }
    }
}
