using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

// 테스트 도우미: 임시 폴더, mono로 프로그램 실행, 가짜 클라이언트, zip 만들기
static class Util
{
    public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    public static string Temp()
    {
        string dir = Path.Combine(Path.GetTempPath(), "rt_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            if (condition()) return true;
            Thread.Sleep(200);
        }
        return condition();
    }

    // 설치된 것처럼 프로그램들을 폴더에 복사한다(OpenCV 네이티브 라이브러리는 빼고: 관리 코드 경로가 대신한다).
    public static string Install()
    {
        string dir = Temp();
        foreach (string file in Directory.GetFiles(Here).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".exe.config")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        Directory.CreateDirectory(Path.Combine(dir, "설정"));
        File.Copy(Path.Combine(Here, "설정", "basic.txt"), Path.Combine(dir, "설정", "basic.txt"));
        return dir;
    }

    // Mono의 WinForms는 GTK 2를, OpenCV는 GTK 3을 불러온다. GTK 3이 먼저 들어온 프로세스에 GTK 2가 오면
    // 프로세스가 끝나므로, OpenCV를 쓰는 테스트는 프로그램처럼 WinForms를 먼저 띄운다.
    public static void WinFormsBeforeOpenCv() => System.Windows.Forms.Screen.PrimaryScreen.ToString();

    public static Process Mono(string exe, string args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe),
        };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(psi);
    }

    static readonly Lazy<string> fakeClient = new Lazy<string>(() =>
    {
        // 자기 파일명, 인자, 작업 폴더, pid를 client.txt에 남기고 40초 동안 살아 있는 클라이언트
        string src = "class P { static void Main(string[] a) { string me = System.Reflection.Assembly.GetEntryAssembly().Location;"
            + " System.IO.File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(me), \"client.txt\"), System.IO.Path.GetFileName(me) + \"|\" + string.Join(\" \", a) + \"|\" + System.Environment.CurrentDirectory + \"|\" + System.Diagnostics.Process.GetCurrentProcess().Id);"
            + " System.Threading.Thread.Sleep(40000); } }";
        string exe = Path.Combine(Temp(), "FakeClient.exe");
        var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters(new[] { "System.dll" }) { GenerateExecutable = true, OutputAssembly = exe }, src);
        if (result.Errors.HasErrors) throw new InvalidOperationException(result.Errors[0].ToString());
        return exe;
    });
    public static string FakeClient => fakeClient.Value;

    // 이름 끝이 '/'인 항목은 폴더가 되고, manifest.json에는 manifest가 들어간다.
    public static void Zip(string path, string manifest, params string[] names)
    {
        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            foreach (string name in names)
            {
                var entry = zip.CreateEntry(name);
                if (name.EndsWith("/")) continue;
                using (var w = new StreamWriter(entry.Open(), Encoding.UTF8)) w.Write(name == "manifest.json" ? manifest : name);
            }
    }
    public static void Kill(int pid)
    {
        try { Process.GetProcessById(pid).Kill(); } catch { }
    }
}
