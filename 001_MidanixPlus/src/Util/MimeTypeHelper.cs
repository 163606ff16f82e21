using System.Web;

namespace Midanix.Plus.Util
{
    public static class MimeTypeHelper
    {
        /// <summary>
        /// By extension alone, e.g. "a.jpg" gives "image/jpeg"; unknown ones give "application/octet-stream".
        /// </summary>
        public static string GetMimeType(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }
    }
}
