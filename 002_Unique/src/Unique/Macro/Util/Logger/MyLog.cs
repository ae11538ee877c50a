/*
 * Timestamps log messages, shows them in colour in a bound RichTextBox and appends them to a daily
 * text file in the log folder. All state is static, so one binding made through SetUITextBinding
 * is shared by every caller. Log moves UI work onto the owner form's thread with Invoke, and
 * Write_FILE makes file appends take turns through one shared write lock. Exceptions raised while
 * logging are caught and dropped, so logging never throws to its caller. Delay waits by spinning
 * and pumping the message loop.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Unique.Macro.Util.Logger;
using Unique.Macro.Util.Path;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Unique.Macro.Util.Logger
{
    public class MyLog
    {
        static string logFileName;
        public static string LastfilePath;
        static System.Windows.Forms.RichTextBox logTextBox;
        static bool saveToFile;
        public delegate bool CheckAdminByLog();
        /// <summary>
        /// Gate for ADMIN_UI messages: when a text box is bound, such a message is shown only if
        /// this delegate is set and returns true.
        /// </summary>
        public static CheckAdminByLog fCheckAdminByLog;
        static System.Threading.ReaderWriterLockSlim fileLock;
        static Form ownerForm;
        public static bool AllowConsoleMode;
        /// <summary>
        /// Line-count limit for the text box; once the box holds more lines than this, it is
        /// cleared entirely rather than trimmed.
        /// </summary>
        static int maxLines;
        /// <summary>
        /// Inserted into the default daily file name, after its prefix and before the date.
        /// </summary>
        public static string m_addname;
        public delegate void WriteLogInfo(string name, string text, object obj = null);
        WriteLogInfo writeLogInfo = null;
        static MyLog()
        {
            logFileName = "";
            LastfilePath = "";
            logTextBox = null;
            saveToFile = true;
            fCheckAdminByLog = null;
            fileLock = new System.Threading.ReaderWriterLockSlim();
            maxLines = 1000;
            m_addname = "";
        }

        public static void SetAdminFncBinding(object obj)
        {
        }
        public static void SetUITextBinding(object obj, Form form, bool savefile = true, string AddFileName = "")
        {
            // The cast throws InvalidCastException unless obj is a RichTextBox.
            logTextBox = (RichTextBox)obj;
            ownerForm = form;
            saveToFile = savefile;
            m_addname = AddFileName;
        }
        public static void SetFilNameBinding(string name)
        {
            logFileName = name;
        }
        public static void SetUIMaxLines(int Max)
        {
            maxLines = Max;
        }
        static void Log(string message, System.Drawing.Color color, Unique.Macro.Util.Logger.LogType logType = LogType.UI)
        {
           
            string line;
            try
            {
                // The "-AD" suffix in the timestamp marks admin entries, and it is kept in the
                // file line as well.
                if (logType == Unique.Macro.Util.Logger.LogType.ADMIN_UI) line = DateTime.Now.ToString("[yyMMdd_HHmmss-AD]") + message; else line = DateTime.Now.ToString("[yyMMdd_HHmmss]") + message;
                if (logTextBox != null)
                {
                    if (logType == Unique.Macro.Util.Logger.LogType.ADMIN_UI)
                    {
                        // A rejected or ungated admin message returns before the file write too.
                        // With no text box bound, this block is skipped and admin messages still
                        // reach the file.
                        if (fCheckAdminByLog != null)
                        {
                            if (!fCheckAdminByLog.Invoke()) return;
                        }
                        else return;
                    }

                    if (ownerForm.InvokeRequired)
                    {
                        // Re-runs the whole call on the UI thread. The return that follows means
                        // the file line is written once, by that re-run, and the re-run computes a
                        // fresh timestamp.
                        ownerForm.Invoke(new MethodInvoker(() => Log(message, color, logType)));
                        return;
                    }
                    int TextLength = logTextBox.Lines.Length;

                    // With maxLines 1000, a box holding 1001 lines is cleared before the new line
                    // is appended.
                    if (TextLength > maxLines) logTextBox.Clear();
                    // Set before AppendText so the appended text takes this colour.
                    logTextBox.SelectionColor = color;

                    if (TextLength == 0) logTextBox.AppendText(line);
                    else logTextBox.AppendText("\n" + line);
                    logTextBox.ScrollToCaret();
                }
                if (saveToFile)
                {
                    Write_FILE(line, false);
                }
            }
            catch
            {

            }
        }

        public static void WriteLine(string message, Color color, Unique.Macro.Util.Logger.LogType logtype = LogType.UI)
        {
            Log(message, color, logtype);
        }
        public static void WriteLine(string message, Unique.Macro.Util.Logger.LogType logtype = LogType.UI)
        {
            Log(message, Color.Blue, logtype);
        }
        public static void WriteLine(string format, params object[] arg)
        {
            Log(String.Format(format, arg), Color.Black, LogType.UI);
        }

        public static void Add(string format, params object[] arg)
        {
            Log(String.Format(format, arg), Color.Green, LogType.UI);
        }

        public static void Clear()
        {
            if (logTextBox != null)
                logTextBox.Clear();
        }


        /// <summary>
        /// Frame 0 is this method and frame 1 its caller, so frame 2 is the caller's caller. If the
        /// stack is shallower, GetFrame returns null and nothing is printed after "File=".
        /// </summary>
        public static void WriteLastStackFnc(string log = "")
        {
            StackTrace st = new StackTrace();
            var frame = st.GetFrame(2);
            WriteLine("Last:" + log + ",File=" + frame);
        }




        #region File
        /// <summary>
        /// When use_구분자 is true, only a separator line is written and str is ignored.
        /// </summary>
        public static void Write_FILE(string str, bool use_구분자)
        {
            // The date in the name means a new file starts each day unless SetFilNameBinding
            // supplied a non-blank name.
            string name = "[에러로그_" + m_addname + DateTime.Now.ToString("yyMMdd");

            string dir = UniquePath.PATH_LOG_FOLDER;

            string filename = System.IO.Path.Combine(dir, (!string.IsNullOrWhiteSpace(logFileName) ? logFileName : name) + ".txt");

            // Updated before the write is attempted, so it holds the path even when the write
            // fails.
            LastfilePath = filename;

            try
            {
                fileLock.EnterWriteLock();

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (!File.Exists(filename))
                    File.Create(filename).Close();

                using (StreamWriter sw = File.AppendText(filename))
                {
                    if (use_구분자)
                    {
                        sw.WriteLine("==========================");
                    }
                    else
                    {
                        sw.WriteLine(str);
                    }
                    sw.Flush();
                }
            }
            catch
            {

            }
            finally
            {
                // Wrapped because ExitWriteLock throws if EnterWriteLock failed and the lock was
                // never held.
                try
                {
                    fileLock.ExitWriteLock();
                }
                catch
                {

                }
            }
        }
        #endregion

        #region Exception
        static public void Exception(Exception ex, string v1, string v2)
        {
            string str_debuginfo = v1 + " : " + v2;

            // Uses Log's default LogType.UI, like the two lines after it.
            Log(str_debuginfo, Color.Red);

            Log("  Exception : " + ex.Message, Color.Red, LogType.UI);
            Log("  Exception : " + ex.StackTrace, Color.Red, LogType.UI);
        }

        static public void Exception(Exception ex, string title = "")
        {
            string str_debuginfo = "";

            // An empty title writes no header line, only the message and stack trace.
            if (title != "")
            {
                str_debuginfo = "   " + title;
                Log(str_debuginfo, Color.Red, LogType.UI);
            }

            Log("  Exception : " + ex.Message, Color.Red, LogType.UI);
            Log("  Exception : " + ex.StackTrace, Color.Red, LogType.UI);
        }
        #endregion


        /// <summary>
        /// There is no await, so this runs synchronously on the caller's thread and returns an
        /// already completed task. Application.DoEvents keeps processing window messages meanwhile.
        /// A negative ms gives an end time in the past, so the loop exits at its first check.
        /// </summary>
        public static async Task<bool> Delay(int ms)
        {
            var t = DateTime.Now;
            var s = new TimeSpan(0, 0, 0, 0, ms);
            DateTime m_st = t.Add(s);

            while (m_st >= DateTime.Now) { Application.DoEvents(); }

            return true;
        }

    }


}
