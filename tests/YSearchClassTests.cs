/*
 * Runs YSearchClass against a SearchServer on a free loopback port, fed from a temporary pages
 * file, by pointing Settings.Default["SearchUrl"] at it. xUnit builds a new instance for each
 * test, so every test gets its own server and file, and Dispose stops the server and deletes the
 * file.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SearchEngine.Properties;
using SearchStub;
using Xunit;

namespace SearchEngine.Tests
{
    public class YSearchClassTests : IDisposable
    {
        private readonly string m_strPagesPath = Path.GetTempFileName();
        private readonly SearchServer m_server;

        public YSearchClassTests()
        {
            // 24 html pages and one pdf on one host, one html and one pdf on another, one page that misses.
            string[] strPages = Enumerable.Range(1, 25)
                .Select(i => "https://docs.example.org/page" + i + (i == 25 ? ".pdf" : ".html") + "\tページ " + i + "\tja\talpha ベータ")
                .Concat(new[]
                {
                    "https://www.other.example/a.html\tOther A\ten\tAlpha and ベータ",
                    "https://www.other.example/b.pdf\tOther B\ten\tALPHA ベータ",
                    "https://www.other.example/c.html\tOther C\ten\talpha only",
                })
                .ToArray();
            File.WriteAllLines(m_strPagesPath, strPages);
            int iPort = GetFreePort();
            m_server = new SearchServer(iPort, m_strPagesPath);
            m_server.Start();
            // Settings.Default is process-wide, so each constructor sets the URL again, which also
            // undoes the change SearchErrorPaths makes.
            Settings.Default["SearchUrl"] = "http://127.0.0.1:" + iPort + "/api/google_cse.php";
        }

        public void Dispose()
        {
            m_server.Stop();
            File.Delete(m_strPagesPath);
        }

        private static int GetFreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped again so
            // SearchServer can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        [Fact]
        public void SearchPagesTwentyAtATimeAndAppliesSiteAndFormat()
        {
            YSearchClass search = new YSearchClass();

            // Both words must appear in a title or a text, ignoring case. The 25 docs pages plus
            // Other A and Other B match, while Other C lacks ベータ, which gives 27 rows, fewer than
            // the 30 asked for.
            DataTable dtAll = search.GetSearchDataTable("alpha ベータ", 30, "any", null, "", null, null);
            Assert.Equal(27, dtAll.Rows.Count);
            for (int i = 0; i < 25; i++)
            {
                DataRow dr = dtAll.Rows[i];
                // IDs number the rows from 1 in file order.
                Assert.Equal((i + 1).ToString(), dr["ID"].ToString());
                Assert.Equal("ページ " + (i + 1), dr["Title"]);
                Assert.Equal("https://docs.example.org/page" + (i + 1) + (i == 24 ? ".pdf" : ".html"), dr["Url"]);
                Assert.Equal("alpha ベータ", dr["Keyword"]);
            }
            Assert.Equal(new[] { "Other A", "Other B" }, new[] { dtAll.Rows[25]["Title"], dtAll.Rows[26]["Title"] });

            DataTable dtSite = search.GetSearchDataTable("alpha", 10, "any", new[] { "https://other.example/top" }, "", null, null);
            Assert.Equal(new[] { "https://www.other.example/a.html", "https://www.other.example/b.pdf", "https://www.other.example/c.html" },
                dtSite.Rows.Cast<DataRow>().Select(dr => dr["Url"]).ToArray());

            // Format pdf keeps only the pages whose path ends in .pdf.
            DataTable dtPdf = search.GetSearchDataTable("alpha", 10, "pdf", null, "", null, null);
            Assert.Equal(new[] { "https://docs.example.org/page25.pdf", "https://www.other.example/b.pdf" },
                dtPdf.Rows.Cast<DataRow>().Select(dr => dr["Url"]).ToArray());
        }

        [Fact]
        public void SearchErrorPaths()
        {
            YSearchClass search = new YSearchClass();
            // An empty keyword, a zero count and a query with no hits each give null, not an empty
            // table.
            Assert.Null(search.GetSearchDataTable("", 10, "any", null, "", null, null));
            Assert.Null(search.GetSearchDataTable("alpha", 0, "any", null, "", null, null));
            Assert.Null(search.GetSearchDataTable("nohit", 10, "any", null, "", null, null));

            // With nothing listening on this port the request fails, and the WebException reaches
            // the caller.
            Settings.Default["SearchUrl"] = "http://127.0.0.1:" + GetFreePort() + "/api/google_cse.php";
            Assert.Throws<WebException>(() => search.GetSearchDataTable("alpha", 10, "any", null, "", null, null));
        }
    }
}
