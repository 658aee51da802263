/*
 * Checks OutputLog's two logs. WriteLogData appends Shift-JIS entries to a monthly exception file
 * beside the assembly and ignores a null exception or an empty message. WriteTraceLog with true
 * restarts LatestTrace.log under local application data, and later calls append to it. Parallel
 * test runs are off for the assembly because these files and Settings.Default are shared between
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SearchEngine.Tests
{
    public class OutputLogTests
    {
        private static readonly Encoding m_encShiftJis = Encoding.GetEncoding("shift-jis");

        [Fact]
        public void WriteLogDataAppendsShiftJisEntryBesideAssembly()
        {
            string strFolder = Path.GetDirectoryName(new Uri(typeof(OutputLog).Assembly.CodeBase).LocalPath);
            // The file is deleted first so the assertions see only the entries this test writes.
            string strLogPath = Path.Combine(strFolder, "Exception_" + DateTime.Today.ToString("yyyyMM") + ".log");
            File.Delete(strLogPath);

            OutputLog.WriteLogData(new InvalidOperationException("検索失敗"), "ログ内容のテスト");
            string strLog = File.ReadAllText(strLogPath, m_encShiftJis);
            Assert.Contains("System.InvalidOperationException: 検索失敗", strLog);
            Assert.Contains("\tログ内容のテスト\r\n", strLog);

            // Both calls must leave the file text exactly as it was.
            OutputLog.WriteLogData(null, "無視");
            OutputLog.WriteLogData("");
            Assert.Equal(strLog, File.ReadAllText(strLogPath, m_encShiftJis));
        }

        [Fact]
        public void WriteTraceLogResetsThenAppends()
        {
            string strLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

            OutputLog.WriteTraceLog("トレース1", true);
            // Single throws unless exactly one trace log exists anywhere under that folder.
            string strLogPath = Directory.GetFiles(strLocal, "*LatestTrace.log", SearchOption.AllDirectories).Single();
            string[] strLines = File.ReadAllLines(strLogPath, m_encShiftJis);
            Assert.Single(strLines);
            Assert.EndsWith("\tトレース1", strLines[0]);

            OutputLog.WriteTraceLog("トレース2");
            strLines = File.ReadAllLines(strLogPath, m_encShiftJis);
            Assert.Equal(2, strLines.Length);
            Assert.EndsWith("\tトレース2", strLines[1]);
        }
    }
}
