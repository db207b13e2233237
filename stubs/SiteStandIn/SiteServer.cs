/*
 * Stand-in for the three listing sites (www/post.liebiao.com, www/user.tao0769.com,
 * vip/www.wlmq.com), which cannot be reached here. An HttpListener reached as an HTTP proxy routes
 * each request by its host. Accounts come from the command line; sessions, captchas, uploaded
 * images and posted listings are kept in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace SiteStandIn
{
    public class Account
    {
        public string Name { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// False for a wlmq account that is not yet verified (未认证).
        /// </summary>
        public bool Verified { get; set; }
    }

    public class Session
    {
        public Account User { get; set; }

        public string Captcha { get; set; }

        /// <summary>
        /// The field that liebiao's post form adds by script before it is sent.
        /// </summary>
        public string Token { get; set; }
    }

    public class Listing
    {
        public int Id { get; set; }

        public string Site { get; set; }

        /// <summary>
        /// The form it came through: a liebiao category, zf or sale on tao0769, a wlmq class.
        /// </summary>
        public string Kind { get; set; }

        public Account User { get; set; }

        public NameValueCollection Fields { get; set; }

        public List<string> Images { get; } = new List<string>();
    }

    public class Upload
    {
        public string FileName { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>
    /// One request and its reply in the site's encoding.
    /// </summary>
    public class Call
    {
        private static readonly Encoding latin1 = Encoding.GetEncoding("iso-8859-1");

        public Call(HttpListenerContext context)
        {
            Context = context;
            Host = context.Request.Url.Host;
            Path = context.Request.Url.AbsolutePath;
            Encoding = Host.EndsWith("tao0769.com") ? Encoding.GetEncoding("gb2312") : Encoding.UTF8;
            Query = HttpUtility.ParseQueryString(context.Request.Url.Query, Encoding);
            string type = context.Request.ContentType ?? string.Empty;
            string body = latin1.GetString(ReadBody(context.Request));
            if (type.StartsWith("multipart/form-data"))
            {
                ReadParts(body, type.Substring(type.IndexOf("boundary=") + 9));
            }
            else
            {
                Form = HttpUtility.ParseQueryString(body, Encoding);
            }
        }

        public HttpListenerContext Context { get; private set; }

        public string Host { get; private set; }

        public string Path { get; private set; }

        public Encoding Encoding { get; private set; }

        public NameValueCollection Query { get; private set; }

        public NameValueCollection Form { get; private set; } = new NameValueCollection();

        public Dictionary<string, Upload> Files { get; } = new Dictionary<string, Upload>();

        public bool IsPost => Context.Request.HttpMethod == "POST";

        public string Cookie(string name)
        {
            Cookie cookie = Context.Request.Cookies[name];
            return cookie == null ? null : cookie.Value;
        }

        public void SetCookie(string name, string value, string domain)
        {
            Context.Response.AppendHeader("Set-Cookie", name + "=" + value + "; domain=" + domain + "; path=/");
        }

        public void Reply(string html)
        {
            Reply("text/html; charset=" + Encoding.WebName, Encoding.GetBytes(html));
        }

        public void Reply(string contentType, byte[] data)
        {
            Context.Response.ContentType = contentType;
            Context.Response.OutputStream.Write(data, 0, data.Length);
            Context.Response.Close();
        }

        public void Redirect(string url)
        {
            Context.Response.Redirect(url);
            Context.Response.Close();
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            MemoryStream body = new MemoryStream();
            if (request.HasEntityBody)
            {
                request.InputStream.CopyTo(body);
            }
            return body.ToArray();
        }

        /// <summary>
        /// multipart/form-data, read as Latin-1 so that each char stands for one byte.
        /// </summary>
        private void ReadParts(string body, string boundary)
        {
            foreach (string part in body.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                if (headEnd < 0)
                {
                    continue;
                }
                string head = part.Substring(0, headEnd);
                string name = Between(head, "name=\"", "\"");
                byte[] data = latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6));
                if (head.Contains("filename=\""))
                {
                    Files[name] = new Upload { FileName = Encoding.GetString(latin1.GetBytes(Between(head, "filename=\"", "\""))), Data = data };
                }
                else
                {
                    Form.Add(name, Encoding.GetString(data));
                }
            }
        }

        private static string Between(string s, string begin, string end)
        {
            int start = s.IndexOf(begin) + begin.Length;
            return s.Substring(start, s.IndexOf(end, start) - start);
        }
    }

    public partial class SiteServer
    {
        private readonly HttpListener listener = new HttpListener();

        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        private readonly Random random = new Random();

        public SiteServer(int port, IEnumerable<Account> accounts)
        {
            Accounts = accounts.ToList();
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public List<Account> Accounts { get; private set; }

        public List<Listing> Listings { get; } = new List<Listing>();

        /// <summary>
        /// Uploaded images by the name the site gave them.
        /// </summary>
        public Dictionary<string, byte[]> Images { get; } = new Dictionary<string, byte[]>();

        public IEnumerable<Session> Sessions => sessions.Values;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>
        /// The session of the request's sid cookie, made and set when there is none.
        /// </summary>
        public Session SessionOf(Call call, string domain)
        {
            string sid = call.Cookie("sid");
            if (sid == null || !sessions.ContainsKey(sid))
            {
                sid = Guid.NewGuid().ToString("N");
                sessions[sid] = new Session();
                call.SetCookie("sid", sid, domain);
            }
            return sessions[sid];
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                Call call = new Call(context);
                lock (this)
                {
                    if (call.Host.EndsWith("liebiao.com"))
                        Liebiao(call);
                    else if (call.Host.EndsWith("tao0769.com"))
                        Tao0769(call);
                    else if (call.Host.EndsWith("wlmq.com"))
                        Wlmq(call);
                    else
                        NotFound(call);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }

        private Account FindAccount(string name, string password)
        {
            return Accounts.FirstOrDefault(a => a.Name == name && a.Password == password);
        }

        private Listing Store(string site, string kind, Account user, NameValueCollection fields)
        {
            Listing listing = new Listing { Id = 1001 + Listings.Count, Site = site, Kind = kind, User = user, Fields = fields };
            Listings.Add(listing);
            return listing;
        }

        private string StoreImage(Upload upload)
        {
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + random.Next(1000, 9999) + System.IO.Path.GetExtension(upload.FileName);
            Images[name] = upload.Data;
            return name;
        }

        /// <summary>
        /// A listing's public page, or not found.
        /// </summary>
        private void View(Call call, string site, string id)
        {
            Listing listing = Listings.FirstOrDefault(l => l.Site == site && l.Id.ToString() == id);
            if (listing == null)
            {
                NotFound(call);
                return;
            }
            StringBuilder html = new StringBuilder("<html><body><table>");
            foreach (string key in listing.Fields.AllKeys)
            {
                html.Append("<tr><td>" + HttpUtility.HtmlEncode(key) + "</td><td>" + HttpUtility.HtmlEncode(listing.Fields[key]) + "</td></tr>");
            }
            call.Reply(html.Append("</table></body></html>").ToString());
        }

        private static void NotFound(Call call)
        {
            call.Context.Response.StatusCode = 404;
            call.Reply("<html><body>404</body></html>");
        }

        /// <summary>
        /// A select with one option per text, each its own value.
        /// </summary>
        private static string Select(string name, params string[] texts)
        {
            return "<select name=\"" + name + "\">" + string.Concat(texts.Select(t => "<option value=\"" + t + "\">" + t + "</option>")) + "</select>";
        }

        /// <summary>
        /// Checkboxes, each followed by its text.
        /// </summary>
        private static string Checkboxes(string name, bool valueIsText, params string[] texts)
        {
            return string.Concat(texts.Select((t, i) => "<input type=\"checkbox\" name=\"" + name + "\" value=\"" + (valueIsText ? t : (i + 1).ToString()) + "\">" + t + " "));
        }

        /// <summary>
        /// The site stand-in: SiteStandIn PORT user:password[:unverified] ...
        /// </summary>
        public static void Main(string[] args)
        {
            SiteServer server = new SiteServer(int.Parse(args[0]), args.Skip(1).Select(a => a.Split(':')).Select(a => new Account
            {
                Name = a[0],
                Password = a[1],
                Verified = a.Length < 3 || a[2] != "unverified"
            }));
            server.Start();
            Console.WriteLine("Site stand-in listening on port " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
