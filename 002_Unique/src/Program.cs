/*
 * Starts a Windows Forms app: it sends unhandled exceptions from UI threads and the app domain to
 * a logger, takes one prefixed value from the command line, and runs the main form with that
 * value, which stays reachable through the public static MainWindow field.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Unique.Macro.Util.Logger;

internal class Program
{
    /// <summary>
    /// 애플리케이션의 주 진입점입니다.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // This must run before any form is created, so that UI-thread exceptions raise
        // ThreadException instead of the default error dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

        MainWindow = new ScreenShare.MainForm(GetArg(args));
        Application.Run(MainWindow);
    }
    private static String GetArg(string[] args)
    {
        if (args == null)
        {
            return "";
        }
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == null)
                continue;

            if (args[i].StartsWith(ResourceStrings.LookupString(9821), StringComparison.OrdinalIgnoreCase))
            {
                // The first argument that starts with the looked-up prefix (case is ignored) wins,
                // and the rest of it is trimmed of whitespace and then of quotes.
                return args[i].Substring(ResourceStrings.LookupString(9821).Length).Trim().Trim('"');
            }
        }
        // A null array or no matching argument gives an empty string.
        return "";
    }

    static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
    {
        WriteLog(String.Format(ResourceStrings.LookupString(9797), e.Exception));
    }
    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        WriteLog(String.Format(ResourceStrings.LookupString(9854), e.IsTerminating, e.ExceptionObject));
    }

    static void WriteLog(string message)
    {
        try
        {
            MyLog.WriteLine(message, LogType.None);
        }
        catch (Exception ex)
        {
            // If the logger throws, Trace still records both the logger's error and the original
            // message.
            Trace.WriteLine(ResourceStrings.LookupString(10113) + ex.Message + ResourceStrings.LookupString(10147) + message);
        }
    }

    public static ScreenShare.MainForm MainWindow;
}
