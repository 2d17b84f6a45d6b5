/*
 * Runs a command-line client for a WebDAV-style document server, chosen by the first argument:
 * CheckLogin posts the user id and password to a PHP action and maps its reply to pass, fail or
 * bad; Upload first makes the /ePhoto/ collection, then PUTs a local file, then PROPPATCHes
 * keyword tags onto it. MkCol, Put and PropPatch all build the target URL the same way from the
 * address, the user id and the encoded remote path. Each sends the id and password as request
 * credentials. Results reach the caller only as lines written to the console.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Xml;
using System.Web;

using System.Xml.Serialization;

namespace eDocSDK4ePhoto
{
    static class Program
    {

        /// <summary>
        /// One metadata entry. Update turns each one into a key/value/type dictionary, and
        /// PropPatch writes that as one tag element.
        /// </summary>
        public class MetadataItem
        {
            public string Key { get; set; }
            public string Value { get; set; }
            public string Type { get; set; }

            public MetadataItem(string key, string value, string type )
            {
                Key = key;
                Value = value;
                Type = type;
            }

            public MetadataItem()
            {

            }
        }

        /// <summary>
        /// WebClient whose requests use a settable timeout, which starts at four seconds.
        /// </summary>
        public class ExtendedWebClient : WebClient
        {

            private int timeout;
            public int Timeout
            {
                get
                {
                    return timeout;
                }
                set
                {
                    timeout = value;
                }
            }

            public ExtendedWebClient(string address)
            {
                Uri uri = new Uri(address);
                this.timeout = 4 * 1000; // 4 second
                WebRequest w = this.GetWebRequest(uri);
            }

            /// <summary>
            /// WebClient calls this for each request it creates, so every request made through this
            /// client gets the current timeout value.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest result = base.GetWebRequest(address);
                result.Timeout = this.timeout;
                return result;
            }
        }
        [STAThread]
        static void Main(string[] args)
        {
            // Raises how many connections may be open at once to the same host.
            System.Net.ServicePointManager.DefaultConnectionLimit = 600;

            // Every command needs a command name, an ip:port, a user id and a password; with fewer
            // arguments the program prints error 1 and does nothing else.
            if (args.Length < 4)
            {
                Console.WriteLine("error : 1");
                return;
            }


            string command = args[0];
            string ip = args[1]; // ip:port
            string id = args[2];
            string ps = args[3];


            switch (command)
            {

                case "CheckLogin":
                
                    // checkap returns the server's reply with its line breaks removed, or "other"
                    // if the request threw. An empty reply prints fail, and any reply other than
                    // "1", "" or "other" prints nothing.
                    string loginResult = checkap(ip, id, ps);
                    if (loginResult == "1") Console.WriteLine("pass");


                    if (loginResult == "") Console.WriteLine("fail");
                    if (loginResult == "other") Console.WriteLine("bad");
                    break;



                case "Upload":

                    string localFilePath;
                    string remotePath;
                    string fileMeta;

                    try
                    {
                        // The Upload command also needs a local file, a remote path and a keyword
                        // string. If any is missing, the index error is caught below and printed
                        // as error 2 with its message.
                        localFilePath = args[4];
                        remotePath = args[5];
                        fileMeta = args[6];
                        FileInfo fl = new FileInfo(localFilePath);


                        // Creates the collection before the PUT. MkCol swallows its own errors, so
                        // a failure here (for example, if the collection already exists) does not
                        // stop the upload.
                        MkCol(ip, id, ps, "/ePhoto/");
                        string putResult = Put(ip, id, ps, remotePath, localFilePath);

                        Console.WriteLine(putResult);


                        // Tags are set only when Put reports success; any error string from Put
                        // has already been printed above.
                        if (putResult == "upload success")
                        {
                            List<MetadataItem> setTags = new List<MetadataItem>();


                            // Commas and spaces both separate keywords. For example, "sea, sun"
                            // becomes "sea  sun", which splits into "sea", "" and "sun". The empty
                            // piece is skipped, which leaves two tags.
                            string keywords = fileMeta.Replace(",", " ");
                            if (keywords.Replace(" ", "") != "") { 
                                var words = keywords.Split(' ').ToList();

                                foreach (string word in words)
                                {
                                    if (word.Replace(" ", "") != "")
                                        setTags.Add(new MetadataItem("keyword", word, "custom"));
                                }
                            }
                            // Nothing is removed. If PropPatch throws, the exception reaches the
                            // catch below, after "upload success" has already been printed.
                            Update(ip, id, ps, remotePath, setTags, null);

                        }

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error : 2 - " + ex.Message);

                    }
                    break;




                default:
                    // Any command name other than CheckLogin or Upload prints error 2.
                    Console.WriteLine("error : 2");
                    break;
            }

        }



        /// <summary>
        /// Sends a MKCOL request for remotePath and throws away the response. Any network failure
        /// or error status is caught and ignored.
        /// </summary>
        public static void MkCol(string ip, string id, string ps, string remotePath) {


            try
            {
                // HttpUtility.UrlEncode escapes "/" as lowercase "%2f" and spaces as "+", so both
                // are put back as a path separator and %20. For example, "/ePhoto/a b.jpg" becomes
                // "/ePhoto/a%20b.jpg", which is appended directly after the id.
                remotePath = "http://" + ip + "/collab/my/" + id + HttpUtility.UrlEncode(remotePath).Replace("%2f", "/").Replace("+", "%20");

                Uri w_uri = new Uri(remotePath);
                WebRequest httpWebRequest = WebRequest.Create(w_uri);

                httpWebRequest.Credentials = new NetworkCredential(id, ps);
                httpWebRequest.Proxy = null;


                // With PreAuthenticate, later requests to the same URI can send the credentials
                // without first waiting for a challenge.
                httpWebRequest.PreAuthenticate = true;

                httpWebRequest.Timeout = 5000;

                httpWebRequest.Method = WebRequestMethods.Http.MkCol;

                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                }
                httpWebRequest.Abort();
             
            }
            catch
            {
            }

        }



        /// <summary>
        /// Treats the file as locked when opening it for reading throws an IOException.
        /// FileNotFoundException derives from IOException, so a missing file is also reported as
        /// locked. Other exceptions, such as access denied, are not caught here.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {

            try
            {
                File.OpenRead(filePath).Close();

            }
            catch (IOException)
            {
                Console.WriteLine("file lock : " + filePath);
                return true;
            }
            return false;
        }




        /// <summary>
        /// Converts the tag lists into the dictionary shape that PropPatch reads. Null lists become
        /// empty lists, and fulltext is added only if it is non-empty. It returns true whenever
        /// PropPatch returns; PropPatch errors propagate to the caller. The preview argument is not
        /// read.
        /// </summary>
        public static bool Update(string ip, string id, string ps, string path, IEnumerable<MetadataItem> setTags, IEnumerable<MetadataItem> removeTags, string fulltext="", IEnumerable<string> preview = null)
        {

            List<Dictionary<string, string>> setTagsList = new List<Dictionary<string, string>>();
            
           
            if (setTags != null)
            {
                foreach (MetadataItem item in setTags)
                {
                    Dictionary<string, string> tag = new Dictionary<string, string>();
                    tag.Add("key", item.Key);
                    tag.Add("value", item.Value);
                    tag.Add("type", item.Type);
                    setTagsList.Add(tag);
                }
            }

            List<Dictionary<string, string>> removeTagsList = new List<Dictionary<string, string>>();


            if (removeTags != null)
            {
                foreach (MetadataItem item in removeTags)
                {
                    Dictionary<string, string> tag = new Dictionary<string, string>();
                    tag.Add("key", item.Key);
                    tag.Add("value", item.Value);
                    tag.Add("type", item.Type);
                    removeTagsList.Add(tag);
                }
            }

            Dictionary<string, object> upsert = new Dictionary<string, object>();

            // PropPatch reads both of these keys with the indexer, so both must be present even
            // when their lists are empty.
            upsert.Add("setTags", setTagsList);
            upsert.Add("removeTags", removeTagsList);


            if (!string.IsNullOrEmpty(fulltext))  
                upsert.Add("fulltext", fulltext);

           

            PropPatch(ip, id, ps, path, upsert);

                return true;
        }

        /// <summary>
        /// "&amp;" must be replaced first. Otherwise the "&amp;" inside the "&amp;lt;" etc.
        /// produced by the later replacements would be escaped again, for example "&lt;" would
        /// become "&amp;amp;lt;".
        /// </summary>
        private static string GetEscapingXml(string originalString)
        {
            if (string.IsNullOrEmpty(originalString))
                return originalString;

            string result = originalString;

            result = result.Replace("&", "&amp;");
            result = result.Replace("<", "&lt;");
            result = result.Replace(">", "&gt;");
            result = result.Replace("\"", "&quot;");
            result = result.Replace("'", "&apos;");

            return result;
        }


        /// <summary>
        /// Builds a DAV propertyupdate body with one set block and one remove block. Each block
        /// holds an edoc element containing tag entries, and the set block also holds the fulltext.
        /// The method sends the body and returns the response parsed as XML. Network errors, error
        /// statuses and a reply that is not XML all throw to the caller.
        /// </summary>
        public static XmlDocument PropPatch(string ip, string id, string ps, string remotePath, Dictionary<string, object> metadata)
        {

            remotePath = "http://" + ip + "/collab/my/" + id + HttpUtility.UrlEncode(remotePath).Replace("%2f", "/").Replace("+", "%20");

            Uri w_uri = new Uri(remotePath);
            WebRequest httpWebRequest = WebRequest.Create(w_uri);

            httpWebRequest.Credentials = new NetworkCredential(id, ps);
            httpWebRequest.Proxy = null;


            httpWebRequest.PreAuthenticate = true;

            httpWebRequest.Timeout = 5000;

            httpWebRequest.Method = "PROPPATCH";
            httpWebRequest.ContentType = "text/xml; charset=\"utf-8\"";


            StringBuilder body = new StringBuilder();

            body.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            body.AppendLine("<D:propertyupdate xmlns:D=\"DAV:\">");
            body.AppendLine("  <D:set>");
            body.AppendLine("      <D:prop>");
            body.AppendLine("          <edoc>");

            // If the value is not a list of string dictionaries, it is treated as an empty list.
            List<Dictionary<string, string>> setTags = metadata["setTags"] as List<Dictionary<string, string>> ?? new List<Dictionary<string, string>>();
            string fulltext = metadata.ContainsKey("fulltext") ? metadata["fulltext"].ToString() : "";
            
            if (fulltext.Length > 0)
            {
                body.AppendLine(string.Format("<fulltext>{0}</fulltext>", GetEscapingXml(fulltext)));
            }

            foreach (Dictionary<string, string> item in setTags)
            {
                // Skips any entry that does not have exactly three fields or that has an empty
                // string as one of its values. For example, a keyword tag with Value "" is left
                // out of the body.
                if (item.Count != 3 || item.Values.Contains(""))
                {
                   
                    continue;
                }
                body.AppendLine("              <tag>");
                body.AppendLine(string.Format("                  <key>{0}</key>", GetEscapingXml(item["key"])));
                body.AppendLine(string.Format("                  <value>{0}</value>", GetEscapingXml(item["value"])));
                body.AppendLine(string.Format("                  <type>{0}</type>", GetEscapingXml(item["type"])));
                body.AppendLine("              </tag>");

            }

            body.AppendLine("          </edoc>");
            body.AppendLine("      </D:prop>");
            body.AppendLine("  </D:set>");

            // The remove block is always written, even when it has no tags.
            List<Dictionary<string, string>> removeTags = metadata["removeTags"] as List<Dictionary<string, string>> ?? new List<Dictionary<string, string>>();

            body.AppendLine("  <D:remove>");
            body.AppendLine("      <D:prop>");
            body.AppendLine("          <edoc>");

            foreach (Dictionary<string, string> item in removeTags)
            {
                if (item.Count != 3 || item.Values.Contains(""))
                {
              
                    continue;
                }
                body.AppendLine("              <tag>");
                body.AppendLine(string.Format("                  <key>{0}</key>", GetEscapingXml(item["key"])));
                body.AppendLine(string.Format("                  <value>{0}</value>", GetEscapingXml(item["value"])));
                body.AppendLine(string.Format("                  <type>{0}</type>", GetEscapingXml(item["type"])));
                body.AppendLine("              </tag>");
            }

            body.AppendLine("          </edoc>");
            body.AppendLine("      </D:prop>");
            body.AppendLine("  </D:remove>");
            body.AppendLine("</D:propertyupdate>");

            // ContentLength must be the UTF-8 byte count, not the string length, because non-ASCII
            // characters take more than one byte.
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());

            httpWebRequest.ContentLength = data.LongLength;

            using (var stream = httpWebRequest.GetRequestStream())
                stream.Write(data, 0, data.Length);



            WebResponse wr = httpWebRequest.GetResponse();

            XmlDocument xmlDoc = new XmlDocument();
            using (Stream sr = wr.GetResponseStream())
                xmlDoc.Load(sr);


            httpWebRequest.Abort();

            return xmlDoc;

        }



        /// <summary>
        /// Streams the file to the server with PUT, printing progress after each chunk. It returns
        /// "upload success", "error : 4" if the file cannot be opened for reading, or "error : 3 -
        /// " followed by the exception message. Main compares these strings exactly.
        /// </summary>
        public static string Put(string ip, string id, string ps, string remotePath, string localFilePath)
        {

            if (IsFileLocked(localFilePath)) {

                return "error : 4";


            }

            FileInfo fileInfo = new FileInfo(localFilePath);
            long fileSize = fileInfo.Length;



                       remotePath = "http://" + ip + "/collab/my/" + id + HttpUtility.UrlEncode(remotePath).Replace("%2f", "/").Replace("+", "%20");
                Uri w_uri = new Uri(remotePath);
                WebRequest httpWebRequest = WebRequest.Create(w_uri);

                httpWebRequest.Credentials = new NetworkCredential(id, ps);
            httpWebRequest.Proxy = null;


            httpWebRequest.PreAuthenticate = true;

            httpWebRequest.Timeout = 5000;



            httpWebRequest.Method = "PUT";
            httpWebRequest.ContentLength = fileSize;
            // This replaces the 5000 ms set above, so the request itself has no time limit. Large
            // uploads are limited only by the connection.
            httpWebRequest.Timeout = System.Threading.Timeout.Infinite;






            try
            {
                using (Stream stream = httpWebRequest.GetRequestStream())
                {


                    using (FileStream s = new FileStream(localFilePath, FileMode.Open, FileAccess.Read))
                    {

                        byte[] buffer = new byte[4096];
                        int total = 0;
                        int r = 0;

                        do
                        {
                            // For example, with a 10000-byte file the first 4096-byte chunk prints
                            // 40.96%. For an empty file, the first Read returns 0 and the loop
                            // breaks before the division, so no progress line is printed.
                            r = s.Read(buffer, 0, buffer.Length);
                            if (r == 0) break;
                            stream.Write(buffer, 0, r);
                            stream.Flush();

                            total += r;

                            double p = 100.0 * total / fileSize;

                            Console.WriteLine(p.ToString("F") + "%");

                        }
                        while (r > 0);

     
                        stream.Close();

                    }
                }
                // Fetch the Response and Header information.
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {

                    // Read the content.

                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {



                        // The response body is read to the end and then discarded. Reaching this
                        // point without an exception is what counts as success.
                        StreamReader reader = new StreamReader(stream);

                        string responseContent = reader.ReadToEnd();


                    }
                }

                httpWebRequest.Abort();

                return "upload success";

            }
            catch (WebException webException)
            {

                // HttpWebRequest throws WebException for error statuses as well as for network
                // failures, so both are reported here as error 3.
                httpWebRequest.Abort();

                return "error : 3 - " + webException.Message;

            }

            // Other exceptions are caught.
            catch (Exception exception)
            {

                httpWebRequest.Abort();
                return "error : 3 - " + exception.Message;

            }

        }




        /// <summary>
        /// Posts userid and password as form values to the checkap action and returns the reply
        /// text, or "other" if anything throws.
        /// </summary>
        public static string checkap(string ip, string id, string ps)
        {

            string url = "http://" + ip + "/eDocManager/php/action.php?checkap";

            string responsecheckap = "other";

          

            try
            {

                byte[] response = null;
                using (var client = new ExtendedWebClient(url))
                {
                 
                    client.Proxy = null;
                    // UploadValues sends the collection as a form-encoded POST and returns the raw
                    // response bytes.
                    response = client.UploadValues(url, new NameValueCollection()
                              {

                                                   { "userid",  id},
                                                   { "password", ps},


                              });
                }


                // The reply is decoded with the system default code page, not UTF-8.
                string answer = Encoding.Default.GetString(response);
            

                // Removing CR and LF lets a reply such as "1\r\n" match the exact comparisons in
                // Main.
                answer = answer.Replace("\r", "").Replace("\n", "");



                return answer;

            }
            catch (Exception) {

                return responsecheckap;
            }

        }

    }
}
