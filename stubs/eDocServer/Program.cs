// A stand-in for the eDoc server that eDocSDK4ePhoto talks to, not the real one:
// the PHP login check and the WebDAV store under /collab/my/<id>/ (MKCOL, PUT and PROPPATCH only).
// Start: eDocServer.exe <port> <storageFolder> <id:password>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;

namespace eDocServer
{
    static class Program
    {
        static string storage;
        static readonly Dictionary<string, string> accounts = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            storage = args[1];
            foreach (string account in args.Skip(2))
            {
                int colon = account.IndexOf(':');
                accounts[account.Substring(0, colon)] = account.Substring(colon + 1);
            }

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("eDocServer listening on http://127.0.0.1:" + args[0] + "/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Respond(context, 500, ex.Message);
                }
            }
        }

        static bool IsAccount(string id, string password)
        {
            string known;
            return id != null && accounts.TryGetValue(id, out known) && known == password;
        }

        static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;

            if (request.HttpMethod == "POST" && path == "/eDocManager/php/action.php" && request.Url.Query == "?checkap")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                Respond(context, 200, IsAccount(form["userid"], form["password"]) ? "1" : "");
                return;
            }

            const string root = "/collab/my/";
            if (!path.StartsWith(root))
            {
                Respond(context, 404, "");
                return;
            }

            string relative = Uri.UnescapeDataString(path.Substring(root.Length));
            string id = relative.Split('/')[0];
            if (!Authorized(request, id))
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"eDoc\"");
                Respond(context, 401, "");
                return;
            }

            string local = Path.Combine(storage, relative);
            switch (request.HttpMethod)
            {
                case "MKCOL":
                    if (Directory.Exists(local))
                    {
                        Respond(context, 405, "");
                        return;
                    }
                    Directory.CreateDirectory(local);
                    Respond(context, 201, "");
                    return;

                case "PUT":
                    if (!Directory.Exists(Path.GetDirectoryName(local)))
                    {
                        Respond(context, 409, "");
                        return;
                    }
                    using (FileStream file = File.Create(local))
                        request.InputStream.CopyTo(file);
                    Respond(context, 201, "");
                    return;

                case "PROPPATCH":
                    if (!File.Exists(local))
                    {
                        Respond(context, 404, "");
                        return;
                    }
                    PropPatch(request, local);
                    Respond(context, 207, "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                        + "<D:multistatus xmlns:D=\"DAV:\"><D:response><D:href>" + SecurityElement.Escape(path) + "</D:href>"
                        + "<D:propstat><D:prop><edoc/></D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response></D:multistatus>");
                    return;

                default:
                    Respond(context, 405, "");
                    return;
            }
        }

        static bool Authorized(HttpListenerRequest request, string id)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
                return false;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
            return pair.Length == 2 && pair[0] == id && IsAccount(pair[0], pair[1]);
        }

        // Keeps the resource's edoc element (tags and full text) in <file>.edoc.xml beside it.
        static void PropPatch(HttpListenerRequest request, string local)
        {
            XmlDocument update = new XmlDocument();
            update.Load(request.InputStream);
            XmlNamespaceManager dav = new XmlNamespaceManager(update.NameTable);
            dav.AddNamespace("D", "DAV:");

            string sidecar = local + ".edoc.xml";
            XmlDocument stored = new XmlDocument();
            if (File.Exists(sidecar))
                stored.Load(sidecar);
            else
                stored.AppendChild(stored.CreateElement("edoc"));
            XmlElement edoc = stored.DocumentElement;

            foreach (XmlElement tag in update.SelectNodes("/D:propertyupdate/D:set/D:prop/edoc/tag", dav))
                if (FindTag(edoc, tag) == null)
                    edoc.AppendChild(stored.ImportNode(tag, true));

            foreach (XmlElement tag in update.SelectNodes("/D:propertyupdate/D:remove/D:prop/edoc/tag", dav))
            {
                XmlNode found = FindTag(edoc, tag);
                if (found != null)
                    edoc.RemoveChild(found);
            }

            XmlNode fulltext = update.SelectSingleNode("/D:propertyupdate/D:set/D:prop/edoc/fulltext", dav);
            if (fulltext != null)
            {
                XmlNode old = edoc.SelectSingleNode("fulltext");
                if (old != null)
                    edoc.RemoveChild(old);
                edoc.AppendChild(stored.ImportNode(fulltext, true));
            }

            stored.Save(sidecar);
        }

        static XmlNode FindTag(XmlElement edoc, XmlElement tag)
        {
            return edoc.SelectNodes("tag").Cast<XmlNode>().FirstOrDefault(t =>
                new[] { "key", "value", "type" }.All(name => t[name]?.InnerText == tag[name]?.InnerText));
        }

        static void Respond(HttpListenerContext context, int status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
