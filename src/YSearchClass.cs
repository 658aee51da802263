/*
 * Queries a configured web search endpoint and returns the hits as a DataTable with ID, Title,
 * Url, MimeType and Keyword columns. The public GetSearchDataTable splits the requested count into
 * pages of up to 20. For each page it calls the private overload, which checks the page window,
 * builds the request URL from the query, options and keys, downloads the XML reply and appends the
 * Result rows to the shared table. Paging stops on a rejected window, a short page or a repeated
 * first URL. Network and parse errors are trace-logged and rethrown through both methods, and no
 * table is returned in that case.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Data;
using System.IO;

namespace SearchEngine
{
    public class YSearchClass
    {
        /// <summary>
        /// Sent as the appid parameter on every request.
        /// </summary>
        private string m_strYahooAppID = "YOUR_YAHOO_APP_ID";
        private string m_ProdactKey = "00000000000000000000000000000000_V2";
        /// <summary>
        /// When true, the request skips the TLS 1.2 setting and is sent with every https in the URL
        /// replaced by http.
        /// </summary>
        private bool m_bForceHttp;

        public string YahooAppID
        {
            get
            {
                return m_strYahooAppID;
            }
            set
            {
                // A null or empty value is ignored, so the previous key stays in use.
                if (value != null && value.Length > 0)
                {
                    m_strYahooAppID = value;
                }
            }
        }

        public string ProdactKey
        {
            get
            {
                return m_ProdactKey;
            }
            set
            {
                // Unlike YahooAppID, any value is accepted here, including null or empty, and is
                // sent as cprid unescaped.
                m_ProdactKey = value;
            }
        }

        /// <summary>
        /// 全て半角文字か判定します。
        /// </summary>
        /// <param name="str">対象文字列</param>
        /// <returns>trueの場合全て半角</returns>
        private bool IsAllHankaku(string str)
        {
            // Shift_JIS stores half-width characters in one byte and full-width ones in two, so
            // the byte count equals the character count only when every character is half-width:
            // "abc" gives 3 bytes for 3 chars (true), "aあ" gives 3 bytes for 2 chars (false).
            int iByte = Encoding.GetEncoding("Shift_JIS").GetByteCount(str);

            if (iByte == str.Length)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Web検索実行
        /// </summary>
        /// <param name="dtSearch">対象のデータテーブル</param>
        /// <param name="strQuery">検索キーワード</param>
        /// <param name="iStart">先頭位置番号</param>
        /// <param name="iResults">取得件数</param>
        /// <param name="strFormat">結果に含める文書形式</param>
        /// <param name="site">結果に含めるドメイン</param>
        /// <param name="strLangID">言語コード</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        /// <returns></returns>
        private bool GetSearchDataTable(ref DataTable dtSearch, string strQuery, int iStart, int iResults, string strFormat, string[] site, string strLangID, string strUser, string strPass)
        {
            // Any rejected argument returns false without a request: results per page must be 1 to
            // 20 and the last position must not pass 1000, e.g. start 981 with 20 results ends at
            // 1000 and is allowed, while start 982 ends at 1001 and is refused.
            bool ret = false;
            if (dtSearch == null)
                return ret;
            if (strQuery == "")
                return ret;
            if (iStart < 1)
                return ret;
            if (iResults < 1 || iResults > 20)
                return ret;
            if ((iStart + iResults - 1) > 1000)
                return ret;

            StringBuilder strBuf = new StringBuilder();
            strBuf.Append(Properties.Settings.Default.SearchUrl);
            // Only the query and site values are URI-escaped; the keys, counts and language code
            // are appended as they are.
            strBuf.Append("?cprid=" + m_ProdactKey );
            strBuf.Append("&appid=" + m_strYahooAppID );
            if (strQuery != "")
                strBuf.Append("&query=" + Uri.EscapeDataString(strQuery));
            strBuf.Append("&results=" + iResults.ToString());
            strBuf.Append("&start=" + iStart.ToString());
            // Any other format value is left out of the URL rather than rejected.
            if (strFormat == "any" || strFormat == "html" || strFormat == "pdf")
                strBuf.Append("&format=" + strFormat);
            if (strLangID != "")
                strBuf.Append("&language=" + strLangID);
            // An entry that parses as an absolute URI is reduced to its host, and any other entry
            // is sent as written, escaped as a query value.
            if(site != null && site.Count() > 0)
            {
                for(int i = 0; i < site.Count(); i++)
                {
                    string strHost = "";
                    try
                    {
                        Uri uriTemp = new Uri(site[i].ToString());
                        strHost = uriTemp.Host;
                    }
                    catch
                    {
                        strHost = site[i].ToString();
                    }
                    if(strHost != "")
                        strBuf.Append("&site=" + Uri.EscapeDataString(strHost));
                    // At most 30 entries are considered; an entry that yields an empty host still
                    // counts toward the 30.
                    if(i + 1 >= 30)
                    {
                        break;
                    }
                }
            }

            try
            {
                DataSet xmlDS = new DataSet();
                if (!m_bForceHttp)
                {
                    try
                    {
                        // This sets a process-wide default, so it also applies to other requests
                        // made by the process. A failure here is only trace-logged and the request
                        // still goes ahead.
                        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    }
                    catch
                    {
                        OutputLog.WriteTraceLog("Set SecurityProtocol Tls1.2 Error.");
                    }
                }
                else
                    strBuf.Replace("https", "http");

                WebClient webClient = new WebClient();

                // Credentials go to the client's default proxy, and only when both user name and
                // password are non-empty.
                if (webClient.Proxy != null)
                {
                    if (strUser != null && strUser.Length > 0)
                    {
                        if (strPass != null && strPass.Length > 0)
                        {
                            webClient.Proxy.Credentials = new NetworkCredential(strUser, strPass);
                        }
                    }
                }

                webClient.Encoding = Encoding.UTF8;

                string strRes = "";
                try
                {
                    strRes = webClient.DownloadString(strBuf.ToString());
                }
                catch
                {
                    OutputLog.WriteTraceLog("webClient.DownloadString() https Error.");
                    // The download error is logged and rethrown; the outer catch rethrows it
                    // again, so the caller sees the original exception.
                    throw;
                }
                finally
                {
                    webClient.Dispose();
                }
                if (strRes.Length > 0)
                {
                    // The reply is turned back into UTF-8 bytes because ReadXml is fed a stream
                    // here. An empty reply leaves the DataSet without tables, so the Result lookup
                    // below returns null and the method reports false.
                    Byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(strRes);
                    MemoryStream memStream = new MemoryStream(byteArray);
                    xmlDS.ReadXml(memStream);
                    memStream.Close();
                }
                if (xmlDS == null)
                    return ret;
                DataTable dt = xmlDS.Tables["Result"];
                if (dt == null)
                    return ret;

                if (dtSearch != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        if (dtSearch.Rows.Count > 0)
                        {
                            // If the page's first URL equals the first row already held, the page
                            // is taken as a repeat and nothing is added. The caller then stops,
                            // because the row count falls short: asking for start 21 with 20 rows
                            // held leaves 20 < 40.
                            if (dtSearch.Rows[0]["Url"].ToString() == dt.Rows[0]["Url"].ToString())
                            {
                                return true;
                            }
                        }

                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            // ID is filled by the column's auto-increment. MimeType is never set
                            // and stays DBNull. Keyword records the query that produced the row.
                            DataRow drSearch = dtSearch.NewRow();
                            drSearch.BeginEdit();
                            drSearch["Title"] = dt.Rows[i]["Title"];
                            drSearch["Url"] = dt.Rows[i]["Url"];
                            drSearch["Keyword"] = strQuery;
                            drSearch.EndEdit();
                            dtSearch.Rows.Add(drSearch);
                            OutputLog.WriteTraceLog("URL: " + drSearch["Url"].ToString());
                        }
                    }
                }
                ret = true;
            }
            catch(Exception)
            {
                ret = false;
                throw;
            }

            return ret;
        }

        /// <summary>
        /// インライン検索
        /// </summary>
        /// <param name="strQuery">検索キーワード</param>
        /// <param name="iResults">件数</param>
        /// <param name="strFormat">結果に含める文書形式</param>
        /// <param name="site">結果に含めるドメイン</param>
        /// <param name="strLangID">言語コード</param>
        /// <param name="strUser">ユーザー名</param>
        /// <param name="strPass">パスワード</param>
        /// <returns>件数が多い場合は20件単位で複数回の検索を行い、結果をデータテーブルで返します。</returns>
        public DataTable GetSearchDataTable(string strQuery, int iResults, string strFormat, string[] site, string strLangID, string strUser, string strPass)
        {
            if (iResults <= 0)
                return null;

            DataTable dtSearch = GetDataColumnData();
            try
            {
                // The count is split into full pages of 20 plus a final page. For 45, iCount =
                // 44/20 = 2 and iRemain = 5, giving pages at 1 (20), 21 (20) and 41 (5). For 40,
                // iRemain is 0 and becomes 20, giving two pages of 20.
                int iCount = (iResults - 1) / 20;
                int iRemain = iResults % 20;

                if (iRemain == 0)
                    iRemain = 20;

                int iStart = 0;
                for (int i = 0; i <= iCount; i++)
                {
                    int iResult = 20;
                    iStart = i * 20 + 1;

                    if (i == iCount)
                        iResult = iRemain;
                    // A false return ends paging but keeps earlier pages' rows; a request over
                    // 1000 stops when a page would end past position 1000.
                    if (!GetSearchDataTable(ref dtSearch, strQuery, iStart, iResult, strFormat, site, strLangID, strUser, strPass))
                        break;
                    // Paging stops when the table holds fewer rows than the positions requested so far,
                    // that is when the page just requested came back short.
                    if (dtSearch.Rows.Count < iStart - 1 + iResult)
                        break;
                }

                // An empty result becomes null, as does a non-positive count, so callers must
                // check for null rather than for zero rows.
                if(dtSearch.Rows.Count == 0)
                    return null;
            }
            catch (System.Exception)
            {
                // On any error the partial table is dropped and the exception is passed on.
                dtSearch = null;
                throw;
            }

            return dtSearch;
        }

        /// <summary>
        /// 戻り値用のデータテーブル作成
        /// </summary>
        /// <returns></returns>
        private DataTable GetDataColumnData()
        {
            DataTable dtTempTable = new DataTable();
            try
            {
                DataColumn dtColumn = new DataColumn("ID", typeof(string));
                // With seed 1 and the default step of 1, rows are numbered 1, 2, 3 in the order
                // they are added.
                dtColumn.AutoIncrement = true;
                dtColumn.AutoIncrementSeed = 1;
                dtTempTable.Columns.Add(dtColumn);

                dtColumn = new DataColumn("Title", typeof(string));
                dtTempTable.Columns.Add(dtColumn);

                dtColumn = new DataColumn("Url", typeof(string));
                dtTempTable.Columns.Add(dtColumn);

                dtColumn = new DataColumn("MimeType", typeof(string));
                dtTempTable.Columns.Add(dtColumn);

                dtColumn = new DataColumn("Keyword", typeof(string));
                dtTempTable.Columns.Add(dtColumn);

                dtTempTable.AcceptChanges();
            }
            catch
            {
                // A failure while defining columns returns null instead of a partial table.
                return null;
            }

            return dtTempTable;
        }
    }
}
