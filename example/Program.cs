/*
 * Command-line search: takes a keyword, an optional count and an optional comma-separated site
 * list, starts a fresh trace log, asks YSearchClass for a DataTable and prints each row's ID,
 * Title and Url separated by tabs. The exit code is 1 for a missing keyword or a failed search,
 * and 0 otherwise.
 */
using System;
using System.Data;
using SearchEngine;

namespace Example
{
    /// <summary>
    /// Example.exe KEYWORD [COUNT] [SITE,SITE...]: searches as a host program does and prints the hits.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Prints one line a hit (ID, Title, Url), or "no results".
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe KEYWORD [COUNT] [SITE,SITE...]");
                return 1;
            }
            int iCount = args.Length > 1 ? int.Parse(args[1]) : 10;
            // With no SITE argument the list stays null, which the tests use for a search with no
            // site filter.
            string[] strSites = args.Length > 2 ? args[2].Split(',') : null;

            OutputLog.WriteTraceLog("Example search: " + args[0], true);
            try
            {
                YSearchClass search = new YSearchClass();
                DataTable dtSearch = search.GetSearchDataTable(args[0], iCount, "any", strSites, "", null, null);
                // Null covers no hits, and also an empty keyword or a zero count, as the tests
                // check.
                if (dtSearch == null)
                {
                    Console.WriteLine("no results");
                    return 0;
                }
                foreach (DataRow dr in dtSearch.Rows)
                    Console.WriteLine(dr["ID"] + "\t" + dr["Title"] + "\t" + dr["Url"]);
            }
            catch (Exception ex)
            {
                string strMessage = "Search failed: " + ex.Message;
                OutputLog.WriteLogData(ex, strMessage);
                Console.WriteLine(strMessage);
                return 1;
            }
            return 0;
        }
    }
}
