// Stand-in for the sign-in service's account lookup, which is not rebuilt here: a small HTTP
// listener on 127.0.0.1 that answers every request carrying a token with the identity XML the
// app reads (IdentityInfo/AccountID, Username, verified), built from that token.
using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace EvritraID
{
    /// <summary>
    /// Answers account lookups; the setting EvritraIDGetAccountIDUrl points at it, e.g.
    /// http://127.0.0.1:8765/accountid?token={0}.
    /// </summary>
    public class SignInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public SignInServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            string token = context.Request.QueryString["token"];
            byte[] body = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(token) ? "<IdentityInfo />" : IdentityOf(token));
            context.Response.StatusCode = string.IsNullOrEmpty(token) ? 400 : 200;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The same token always gives the same account: the user name is the token's part
        /// before a '.', the account id a hash of the whole token.
        /// </summary>
        public static string IdentityOf(string token)
        {
            string accountId;
            using (var sha = SHA1.Create())
            {
                accountId = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token)), 0, 8).Replace("-", "");
            }

            string username = token.Split('.')[0];
            return "<IdentityInfo><AccountID>" + accountId + "</AccountID><Username>" + SecurityElement.Escape(username) +
                   "</Username><verified>1</verified></IdentityInfo>";
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using (new SignInServer(prefix))
            {
                Console.WriteLine("Sign-in stand-in listening on " + prefix + " (Enter stops it)");
                Console.ReadLine();
            }
        }
    }
}
