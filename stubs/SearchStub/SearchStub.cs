// Stand-in for the remote search endpoint that YSearchClass queries, which can't be reached here.
// It answers GET /api/google_cse.php from a pages file (one page a line: Url, Title, Language,
// Text, tab-separated) with the XML reply that YSearchClass reads. It checks no key.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace SearchStub
{
    /// <summary>
    /// Serves the pages file on http://127.0.0.1:PORT/ until it is stopped.
    /// </summary>
    public class SearchServer
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string[][] m_pages;

        /// <summary>
        /// Reads the pages file and prepares the listener on the port.
        /// </summary>
        public SearchServer(int iPort, string strPagesPath)
        {
            m_pages = File.ReadAllLines(strPagesPath, Encoding.UTF8).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToArray();
            m_listener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
        }

        /// <summary>
        /// Starts listening and answers requests on a background thread.
        /// </summary>
        public void Start()
        {
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch
                {
                    return;
                }
                try
                {
                    if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath == "/api/google_cse.php")
                        Answer(context.Response, HttpUtility.ParseQueryString(context.Request.Url.Query, Encoding.UTF8));
                    else
                        context.Response.StatusCode = 404;
                }
                catch
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerResponse response, NameValueCollection query)
        {
            string[] strWords = (query["query"] ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string[] strSites = query.GetValues("site") ?? new string[0];
            string strFormat = query["format"] ?? "any";
            string strLanguage = query["language"] ?? "";
            int iStart = int.Parse(query["start"] ?? "1");
            int iResults = int.Parse(query["results"] ?? "20");

            var hits = m_pages.Where(p =>
            {
                Uri uri = new Uri(p[0]);
                bool bPdf = uri.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
                return strWords.All(w => p[1].IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 || p[3].IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                    && (strSites.Length == 0 || strSites.Any(s => uri.Host.Equals(s, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + s, StringComparison.OrdinalIgnoreCase)))
                    && (strFormat == "pdf" ? bPdf : strFormat != "html" || !bPdf)
                    && (strLanguage == "" || strLanguage == p[2]);
            }).Skip(iStart - 1).Take(iResults);

            XElement xResultSet = new XElement("ResultSet", hits.Select(p => new XElement("Result", new XElement("Title", p[1]), new XElement("Url", p[0]))));
            byte[] byteReply = Encoding.UTF8.GetBytes(xResultSet.ToString());
            response.ContentType = "text/xml; charset=utf-8";
            response.OutputStream.Write(byteReply, 0, byteReply.Length);
        }

        /// <summary>
        /// SearchStub.exe [PORT] [PAGES]: PORT 8765 and the pages.txt beside the exe when absent.
        /// </summary>
        public static void Main(string[] args)
        {
            int iPort = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string strPagesPath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pages.txt");
            new SearchServer(iPort, strPagesPath).Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + iPort + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
