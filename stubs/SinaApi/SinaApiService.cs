// Stand-in for the Sina Weibo SDK and service (Sina.Api), which can't be had: only the members
// index.aspx.cs calls. Sign-in is a plain stand-in that approves at once; the rest works for real on a
// small Weibo of its own, kept in the XML file that the appSetting "weibo_data" names, seeded with
// the account that signs in, the event account (event_id) and five accounts that follow the first.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Sina.Api
{
    public class User
    {
        public long id { get; set; }
        public string name { get; set; }
        public string profile_image_url { get; set; }
    }

    public class SinaApiService
    {
        private static readonly object FileLock = new object();
        private static readonly Random Random = new Random();

        public string token { get; set; }
        public string tokenSecret { get; set; }
        public string Verifier { get; set; }

        public void RequestTokenGet()
        {
            token = NewKey();
            tokenSecret = NewKey();
            Change(doc => doc.Root.Add(new XElement("token", new XAttribute("type", "request"), new XAttribute("token", token), new XAttribute("secret", tokenSecret))));
        }

        /// <summary>
        /// An address on this site; the caller appends "&amp;oauth_callback=...".
        /// </summary>
        public string AuthorizationGet()
        {
            // An absolute address, which Mono's Response.Redirect passes on unchanged.
            return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + VirtualPathUtility.ToAbsolute("~/weibo.axd") + "?oauth_token=" + token;
        }

        /// <summary>
        /// Swaps the approved request pair for an access pair bound to the same account.
        /// </summary>
        public void AccessTokenGet()
        {
            Change(doc =>
            {
                XElement request = Tokens(doc, "request").FirstOrDefault(t => (string)t.Attribute("secret") == tokenSecret && (string)t.Attribute("verifier") == Verifier && Verifier != null);
                if (request == null)
                    throw new InvalidOperationException("unknown request token or verifier");
                request.Remove();
                token = NewKey();
                tokenSecret = NewKey();
                doc.Root.Add(new XElement("token", new XAttribute("type", "access"), new XAttribute("token", token), new XAttribute("secret", tokenSecret), new XAttribute("uid", (string)request.Attribute("uid"))));
            });
        }

        public User account_verify_credentials()
        {
            XDocument doc = Load();
            return ToUser(Account(doc, CurrentUid(doc)));
        }

        public string friendships_create(string uid)
        {
            string result = null;
            Change(doc =>
            {
                string me = CurrentUid(doc);
                if (Account(doc, uid) == null)
                    return;
                if (!doc.Root.Elements("follow").Any(f => (string)f.Attribute("from") == me && (string)f.Attribute("to") == uid))
                    doc.Root.Add(new XElement("follow", new XAttribute("from", me), new XAttribute("to", uid)));
                result = uid;
            });
            return result;
        }

        /// <summary>
        /// Up to count accounts that follow uid; cursor "-1" or "0" starts at the beginning, and next is
        /// "0" after the last page.
        /// </summary>
        public List<User> statuses_followers(string uid, int count, string cursor, ref string next)
        {
            XDocument doc = Load();
            CurrentUid(doc);
            List<User> followers = doc.Root.Elements("follow").Where(f => (string)f.Attribute("to") == uid)
                .Select(f => ToUser(Account(doc, (string)f.Attribute("from")))).ToList();
            int start;
            if (!int.TryParse(cursor, out start) || start < 0)
                start = 0;
            next = start + count < followers.Count ? (start + count).ToString() : "0";
            return followers.Skip(start).Take(count).ToList();
        }

        /// <summary>
        /// Posts text addressed to the follower; null when this account already posted it to them.
        /// </summary>
        public string statuses_update_to(string username, string text, string follower)
        {
            string id = null;
            Change(doc =>
            {
                string me = CurrentUid(doc);
                if (Statuses(doc).Any(s => (string)s.Attribute("uid") == me && (string)s.Attribute("to") == follower && s.Value == text))
                    return;
                id = AddStatus(doc, me, text, new XAttribute("to", follower));
            });
            return id;
        }

        /// <summary>
        /// The status's text, or null when it is gone or unknown.
        /// </summary>
        public string statuses_show(string id)
        {
            return Show(id);
        }

        /// <summary>
        /// "0" when the status is gone or unknown, else the id of its author.
        /// </summary>
        public string get_statuses_user_url(string id)
        {
            XElement status = Status(Load(), id);
            return status == null ? "0" : (string)status.Attribute("uid");
        }

        public string get_statuses_user_url(string uid, string id)
        {
            return VirtualPathUtility.ToAbsolute("~/weibo.axd") + "?uid=" + HttpUtility.UrlEncode(uid) + "&id=" + HttpUtility.UrlEncode(id);
        }

        /// <summary>
        /// The repost's id; null for a repeat or a status that is gone.
        /// </summary>
        public string statuses_repost(string id)
        {
            string result = null;
            Change(doc =>
            {
                string me = CurrentUid(doc);
                XElement status = Status(doc, id);
                if (status == null || Statuses(doc).Any(s => (string)s.Attribute("uid") == me && (string)s.Attribute("repost") == id))
                    return;
                result = AddStatus(doc, me, "//" + status.Value, new XAttribute("repost", id));
            });
            return result;
        }

        /// <summary>
        /// Non-null once the favourite is recorded, null for an unknown status.
        /// </summary>
        public string create_favorite_messages(string id)
        {
            string result = null;
            Change(doc =>
            {
                string me = CurrentUid(doc);
                if (Status(doc, id) == null)
                    return;
                if (!doc.Root.Elements("favorite").Any(f => (string)f.Attribute("uid") == me && (string)f.Attribute("status") == id))
                    doc.Root.Add(new XElement("favorite", new XAttribute("uid", me), new XAttribute("status", id)));
                result = id;
            });
            return result;
        }

        /// <summary>
        /// The statuses of the accounts the user follows, newest first, one "name: text" a line.
        /// </summary>
        public string friend_timeline()
        {
            XDocument doc = Load();
            string me = CurrentUid(doc);
            HashSet<string> followed = new HashSet<string>(doc.Root.Elements("follow").Where(f => (string)f.Attribute("from") == me).Select(f => (string)f.Attribute("to")));
            return string.Join("\n", Statuses(doc).Where(s => followed.Contains((string)s.Attribute("uid"))).Reverse()
                .Select(s => (string)Account(doc, (string)s.Attribute("uid")).Attribute("name") + ": " + s.Value));
        }

        internal static string Approve(string requestToken)
        {
            string verifier = NewKey();
            Change(doc =>
            {
                XElement request = Tokens(doc, "request").FirstOrDefault(t => (string)t.Attribute("token") == requestToken);
                if (request == null)
                    throw new InvalidOperationException("unknown request token");
                request.SetAttributeValue("verifier", verifier);
                request.SetAttributeValue("uid", (string)doc.Root.Elements("account").First().Attribute("id"));
            });
            return verifier;
        }

        internal static string Show(string id)
        {
            XElement status = Status(Load(), id);
            return status == null ? null : status.Value;
        }

        private string CurrentUid(XDocument doc)
        {
            XElement access = Tokens(doc, "access").FirstOrDefault(t => (string)t.Attribute("token") == token && (string)t.Attribute("secret") == tokenSecret);
            if (access == null)
                throw new UnauthorizedAccessException("invalid access token");
            return (string)access.Attribute("uid");
        }

        private static string AddStatus(XDocument doc, string uid, string text, XAttribute extra)
        {
            string id = (Statuses(doc).Select(s => (long)s.Attribute("id")).DefaultIfEmpty(3500000000L).Max() + 1).ToString();
            doc.Root.Add(new XElement("status", new XAttribute("id", id), new XAttribute("uid", uid), new XAttribute("gone", "0"), extra, text));
            return id;
        }

        private static IEnumerable<XElement> Tokens(XDocument doc, string type)
        {
            return doc.Root.Elements("token").Where(t => (string)t.Attribute("type") == type);
        }

        private static IEnumerable<XElement> Statuses(XDocument doc)
        {
            return doc.Root.Elements("status");
        }

        private static XElement Status(XDocument doc, string id)
        {
            return Statuses(doc).FirstOrDefault(s => (string)s.Attribute("id") == id && (string)s.Attribute("gone") != "1");
        }

        private static XElement Account(XDocument doc, string uid)
        {
            return doc.Root.Elements("account").FirstOrDefault(a => (string)a.Attribute("id") == uid);
        }

        private static User ToUser(XElement account)
        {
            return new User { id = (long)account.Attribute("id"), name = (string)account.Attribute("name"), profile_image_url = (string)account.Attribute("image") };
        }

        private static string NewKey()
        {
            lock (Random)
                return Guid.NewGuid().ToString("N").Substring(0, 16) + Random.Next(1000, 9999);
        }

        private static string DataFile
        {
            get { return HostingEnvironment.MapPath(ConfigurationManager.AppSettings["weibo_data"]); }
        }

        private static XDocument Load()
        {
            lock (FileLock)
            {
                if (!File.Exists(DataFile))
                    Seed().Save(DataFile);
                return XDocument.Load(DataFile);
            }
        }

        private static void Change(Action<XDocument> change)
        {
            lock (FileLock)
            {
                XDocument doc = Load();
                change(doc);
                doc.Save(DataFile);
            }
        }

        /// <summary>
        /// The first account is the one that signs in.
        /// </summary>
        private static XDocument Seed()
        {
            XElement root = new XElement("weibo",
                Account("1001", "挤车达人"),
                Account(ConfigurationManager.AppSettings["event_id"], "伊利营养舒化奶"));
            string[] names = { "小明", "小红", "小刚", "小丽", "小强" };
            for (int i = 0; i < names.Length; i++)
            {
                root.Add(Account((1002 + i).ToString(), names[i]));
                root.Add(new XElement("follow", new XAttribute("from", 1002 + i), new XAttribute("to", "1001")));
            }
            return new XDocument(root);
        }

        private static XElement Account(string id, string name)
        {
            return new XElement("account", new XAttribute("id", id), new XAttribute("name", name), new XAttribute("image", VirtualPathUtility.ToAbsolute("~/images/blank.gif")));
        }
    }

    /// <summary>
    /// weibo.axd: with oauth_token it approves at once and sends the browser on to oauth_callback;
    /// with id it shows the status.
    /// </summary>
    public class WeiboHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string requestToken = context.Request.QueryString["oauth_token"];
            if (requestToken != null)
            {
                string callback = context.Request.QueryString["oauth_callback"];
                string verifier = SinaApiService.Approve(requestToken);
                context.Response.Redirect(callback + (callback.Contains("?") ? "&" : "?") + "oauth_token=" + requestToken + "&oauth_verifier=" + verifier);
                return;
            }

            string text = SinaApiService.Show(context.Request.QueryString["id"]);
            if (text == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.Write("<p>" + HttpUtility.HtmlEncode(text) + "</p>");
        }
    }
}
