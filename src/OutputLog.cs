/*
 * Appends timestamped text entries to log files and keeps any failure from the write itself out of
 * the caller. The three WriteLogData overloads append to a month-keyed file in the folder holding
 * this assembly. WriteTraceLog appends to one fixed file under the local application data folder
 * and can delete that file first. Each method waits on the same named system-wide mutex, opens the
 * file in append mode with Shift-JIS encoding, writes, then closes the writer and releases the
 * mutex in finally. An empty catch discards any error from building the path or writing.
 * PathEndAddSeparator is shared by WriteTraceLog to normalise its base folder.
 */
using System;
using System.Threading;
using System.IO;

namespace SearchEngine
{
    public class OutputLog
    {
        /// <summary>
        /// アプリケーションのstartupPathにExceptionログを出力します。
        /// </summary>
        /// <param name="e">Exceptionデータ</param>
        public static void WriteLogData(Exception e)
        {
            if (e == null)
                return;

            // A named mutex is visible to every process on the machine, so any writer using this
            // name, in this process or another, waits here until the holder releases it. WaitOne
            // with no timeout blocks indefinitely, which is why the release sits in finally.
            Mutex mutex = new Mutex(false, "Copypev2_9678578");
            mutex.WaitOne();
            StreamWriter sw = null;
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetAssembly(typeof(OutputLog));
                Uri uriCodeBase = new Uri(asm.CodeBase);
                string strPath = uriCodeBase.LocalPath;
                string folder = Path.GetDirectoryName(strPath);
                string startPath = folder;
                // The trailing separator is needed because the file name is joined by plain
                // concatenation; without it the name would merge into the folder name.
                if (folder[folder.Length - 1] != Path.DirectorySeparatorChar)
                    startPath = folder + Path.DirectorySeparatorChar;

                if (!Directory.Exists(startPath))
                    Directory.CreateDirectory(startPath);

                // The file name carries only year and month, so a new log file starts with each
                // calendar month and all entries of that month share one file.
                string logfilepath = startPath + "Exception_" + DateTime.Today.ToString("yyyyMM") + ".log";

                // The true argument appends to an existing file, or creates it when absent.
                sw = new StreamWriter(logfilepath, true, System.Text.Encoding.GetEncoding("shift-jis"));
                // The text already ends in CRLF and WriteLine adds another line break, so each
                // entry is followed by a blank line.
                string strLogData = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + e.ToString() + "\r\n";
                sw.WriteLine(strLogData);
            }
            catch
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                // Runs even when writing failed, so the mutex is not left held; Close then
                // disposes this instance's handle.
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        /// <summary>
        /// アプリケーションのstartupPathにExceptionログを出力します。
        /// </summary>
        /// <param name="e">Exceptionデータ</param>
        /// <param name="strMessage">ログ内容</param>
        public static void WriteLogData(Exception e, string strMessage)
        {
            // Only a null exception is skipped; a null strMessage concatenates as an empty field.
            if (e == null)
                return;
            Mutex mutex = new Mutex(false, "Copypev2_9678578");
            mutex.WaitOne();
            StreamWriter sw = null;
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetAssembly(typeof(OutputLog));
                Uri uriCodeBase = new Uri(asm.CodeBase);
                string strPath = uriCodeBase.LocalPath;
                string folder = Path.GetDirectoryName(strPath);
                string startPath = folder;
                if (folder[folder.Length - 1] != Path.DirectorySeparatorChar)
                    startPath = folder + Path.DirectorySeparatorChar;

                if (!Directory.Exists(startPath))
                    Directory.CreateDirectory(startPath);

                string logfilepath = startPath + "Exception_" + DateTime.Today.ToString("yyyyMM") + ".log";

                sw = new StreamWriter(logfilepath, true, System.Text.Encoding.GetEncoding("shift-jis"));
                // Fields are tab-separated in the order timestamp, exception text, message.
                string strLogData = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + e.ToString() + "\t" + strMessage + "\r\n";
                sw.WriteLine(strLogData);
            }
            catch
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        /// <summary>
        /// アプリケーションのstartupPathに指定したMessageのログを出力します。
        /// </summary>
        /// <param name="strMessage">ログ内容</param>
        public static void WriteLogData(string strMessage)
        {
            // An empty message writes nothing and does not touch the mutex.
            if (strMessage.Length == 0)
                return;

            Mutex mutex = new Mutex(false, "Copypev2_9678578");
            mutex.WaitOne();
            StreamWriter sw = null;
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetAssembly(typeof(OutputLog));
                Uri uriCodeBase = new Uri(asm.CodeBase);
                string strPath = uriCodeBase.LocalPath;
                string folder = Path.GetDirectoryName(strPath);
                string startPath = folder;
                if (folder[folder.Length - 1] != Path.DirectorySeparatorChar)
                    startPath = folder + Path.DirectorySeparatorChar;

                if (!Directory.Exists(startPath))
                    Directory.CreateDirectory(startPath);

                // Plain messages go to the same monthly Exception_ file as the exception
                // overloads, so both kinds of entry are interleaved in one file.
                string logfilepath = startPath + "Exception_" + DateTime.Today.ToString("yyyyMM") + ".log";

                sw = new StreamWriter(logfilepath, true, System.Text.Encoding.GetEncoding("shift-jis"));
                string strLogData = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + strMessage + "\r\n";
                sw.WriteLine(strLogData);
            }
            catch
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                mutex.ReleaseMutex();
                mutex.Close();
            }

        }

        /// <summary>
        /// LocalApplicationDataのLogフォルダに指定したMessageのトレースログを出力します。
        /// </summary>
        /// <param name="strMessage">ログ内容</param>
        /// <param name="bResetFile">trueの場合、既存のログファイルを削除してから出力</param>
        public static void WriteTraceLog(string strMessage, bool bResetFile = false)
        {
            if (strMessage.Length == 0)
                return;

            Mutex mutex = new Mutex(false, "Copypev2_9678578");
            mutex.WaitOne();
            StreamWriter sw = null;
            try
            {
                // Unlike the WriteLogData overloads, the trace file is placed under the user's
                // local application data folder rather than next to the assembly.
                string startPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                startPath = PathEndAddSeparator(startPath);
                startPath += "TELTAFEN\\Copypelna\\Log\\";
                
                if (!Directory.Exists(startPath))
                    Directory.CreateDirectory(startPath);

                string logfilepath = startPath + "LatestTrace.log";

                // Deleting before opening makes the file hold only this entry when bResetFile is
                // true; File.Delete does not throw when the file is absent.
                if (bResetFile)
                    File.Delete(logfilepath);

                sw = new StreamWriter(logfilepath, true, System.Text.Encoding.GetEncoding("shift-jis"));
                string strLogData = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + "\t" + strMessage + "\r\n";
                // Write rather than WriteLine, so each trace entry takes exactly one line.
                sw.Write(strLogData);
            }
            catch
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                mutex.ReleaseMutex();
                mutex.Close();
            }

        }

        /// <summary>
        /// strPathの末尾がフォルダで終わっていて、最後にPathのSeparatorが付いていない場合は付ける
        /// </summary>
        /// <param name="strPath"></param>
        /// <returns></returns>
        public static string PathEndAddSeparator(string strPath)
        {
            string outPath = strPath;
            // A separator is added only when the path names an existing directory; a missing path
            // or a file path is returned unchanged, e.g. an existing C:\Data becomes C:\Data\
            // while a missing C:\Nope stays as it is.
            if (Directory.Exists(strPath))
            {
                if (strPath[strPath.Length - 1] != Path.DirectorySeparatorChar)
                {
                    outPath = strPath + Path.DirectorySeparatorChar;
                }
            }
            return outPath;
        }
    }
}
