// Stand-in for the sign-in service's account lookup, which is not rebuilt here: a small HTTP
// server on 127.0.0.1 that answers every request carrying a token with the identity XML the
// app reads (IdentityInfo/AccountID, Username, verified), built from that token. It reads the
// request itself, since Mono's HttpListener refuses the app's empty POST (no Content-Length).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace EvritraID
{
    /// <summary>
    /// Answers account lookups; the setting EvritraIDGetAccountIDUrl points at it, e.g.
    /// http://127.0.0.1:8765/identity/account?token={0}.
    /// </summary>
    public class SignInServer : IDisposable
    {
        private readonly TcpListener listener;

        public SignInServer(string prefix)
        {
            var uri = new Uri(prefix);
            listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
            listener.Start();
            listener.BeginAcceptTcpClient(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            TcpClient client;
            try
            {
                client = listener.EndAcceptTcpClient(ar);
                listener.BeginAcceptTcpClient(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            {
                string[] requestLine = (reader.ReadLine() ?? string.Empty).Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }

                string token = requestLine.Length > 1
                    ? HttpUtility.ParseQueryString(new Uri(new Uri("http://localhost"), requestLine[1]).Query)["token"]
                    : null;
                byte[] body = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(token) ? "<IdentityInfo />" : IdentityOf(token));
                byte[] head = Encoding.ASCII.GetBytes((string.IsNullOrEmpty(token) ? "HTTP/1.1 400 Bad Request" : "HTTP/1.1 200 OK") +
                    "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(head, 0, head.Length);
                client.GetStream().Write(body, 0, body.Length);
            }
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
            listener.Stop();
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using (new SignInServer(prefix))
            {
                Console.WriteLine("Sign-in stand-in listening on " + prefix + " (Enter stops it)");
                // Without a terminal (started in the background) it runs until it is killed.
                if (Console.ReadLine() == null)
                {
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
            }
        }
    }
}
