/*
 * Stores a sign-in token through SecureManager and looks up account details for a token with an
 * HTTP POST whose XML reply fills an EvritraIDUserInfo. The Token getter and setter read, save or
 * delete a single credential entry. GetUserInfoByToken does not use that stored value; the caller
 * passes the token in.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Midanix.Plus.Properties;
using Midanix.Plus.Security;

namespace Midanix.Plus.Models.EvritraID
{
    public class EvritraIDManager
    {
        /// <summary>
        /// Key under which the token is kept in SecureManager.
        /// </summary>
        private const string CredentialToken = "lid";

        private readonly SecureManager secureManager;

        public EvritraIDManager(SecureManager secureManager)
        {
            this.secureManager = secureManager;
        }

        public string Token {
            get { return this.secureManager.LoadCredential(CredentialToken); }
            // A null or empty value deletes the stored credential rather than saving an empty one.
            set
            {
                if (string.IsNullOrEmpty(value))
                    this.secureManager.DeleteCredential(CredentialToken);
                else
                    this.secureManager.SaveCredential(CredentialToken, value);
            }
        }

        public EvritraIDUserInfo GetUserInfoByToken(string token)
        {
            // The token is placed into the configured URL template with string.Format, and the
            // POST carries no body. A failing HTTP status makes GetResponse throw, and that
            // exception reaches the caller.
            var request = (HttpWebRequest)WebRequest.Create(
                string.Format(Settings.Default.EvritraIDGetAccountIDUrl, token));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            var userInfo = new EvritraIDUserInfo();
            using (WebResponse webResponse = request.GetResponse())
            {
                Stream stream = webResponse.GetResponseStream();
                if (stream == null)
                    return null;
                using (var sr = new StreamReader(stream))
                {
                    var xmldoc = new XmlDocument();
                    // A null XmlResolver stops the parser from fetching external resources named
                    // in the reply.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(sr);
                    // A missing element leaves its property null; only AccountID, Username and
                    // Verified are filled here.
                    userInfo.AccountID = xmldoc.SelectSingleNode("IdentityInfo/AccountID")?.InnerText;
                    userInfo.Username = xmldoc.SelectSingleNode("IdentityInfo/Username")?.InnerText;
                    userInfo.Verified = xmldoc.SelectSingleNode("IdentityInfo/verified")?.InnerText;
                }
                return userInfo;
            }
        }
    }

    public class EvritraIDUserInfo
    {
        public string AccountID { get; set; }
        public string Username { get; set; }
        public string Verified { get; set; }
        public string Uid { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string Gender { get; set; }
        public string AgeGroup { get; set; }
        public string BirthYear { get; set; }
        public string BirthMonth { get; set; }
        public string BirthDay { get; set; }
        public string BloodType { get; set; }
        public string Career { get; set; }
        public string Version { get; set; }
        public string RegisterLang { get; set; }
    }
}
