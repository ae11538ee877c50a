using System;
using System.Windows.Forms;

namespace Launcher
{
    internal static class Program
    {
        // 첫 번째 인자: 실행 대상, 두 번째 인자: 실행 방식(FirstInstall, debug), count: 인자 개수
        public static string param = "";
        public static string param2 = "";
        public static int count = 0;

        [STAThread]
        static void Main(string[] args)
        {
            count = args.Length;
            if (args.Length > 0) param = args[0];
            if (args.Length > 1) param2 = args[1];

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
