using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Launcher;
using Xunit;

// Launcher.exe를 사용자처럼 실행한다: 가짜 클라이언트가 있는 폴더에서 mono로 시작.
sealed class LauncherRun : IDisposable
{
    public readonly string Dir = Util.Install();
    Process launcher;

    // clientName: 가짜 클라이언트를 둘 이름, null이면 설치된 RemoteT.exe 그대로
    public LauncherRun(string clientName = "RemoteT.exe")
    {
        if (clientName == null) return;
        File.Delete(P("RemoteT.exe"));
        File.Copy(Util.FakeClient, P(clientName));
    }

    public string P(string name) => Path.Combine(Dir, name);
    public string Config { set => File.WriteAllText(P("설정/basic.txt"), value); get => File.ReadAllText(P("설정/basic.txt")); }
    public string Log => string.Concat(Directory.GetFiles(P("LOG")).Select(File.ReadAllText));

    public void Start(string args = "") => launcher = Util.Mono(P("Launcher.exe"), args);
    public bool Exited(int seconds) => launcher.WaitForExit(seconds * 1000);

    // 클라이언트가 시작되면 "파일명|인자|작업폴더|pid"
    public string[] Client(int seconds = 30)
    {
        Assert.True(Util.WaitFor(() => File.Exists(P("client.txt")) && File.ReadAllText(P("client.txt")).Count(c => c == '|') == 3, seconds), "client did not start\n" + Log);
        return File.ReadAllText(P("client.txt")).Split('|');
    }

    public void Dispose()
    {
        try { if (!launcher.HasExited) launcher.Kill(); } catch { }
        if (File.Exists(P("client.txt"))) Util.Kill(int.Parse(File.ReadAllText(P("client.txt")).Split('|')[3]));
    }
}

[Collection("processes")]
public class LauncherJobTests
{
    [Fact]
    public void Start_CountsDownStartsClientWithALoginAndClosesThroughFallback()
    {
        using (var run = new LauncherRun())
        {
            run.Config = "{\n  \"securityMode\": false,\n  \"randomExecutableName\": \"RT_old.exe\"\n}";
            run.Start();
            Assert.True(Util.WaitFor(() => File.Exists(run.P("remotet_update.lock")), 10));
            string[] client = run.Client();
            Assert.Equal(new[] { "RemoteT.exe", "ALogin", run.Dir }, client.Take(3));
            Assert.True(run.Exited(45), "launcher did not close\n" + run.Log);
            Assert.False(File.Exists(run.P("remotet_update.lock")));
            Assert.Contains("\"randomExecutableName\": \"\"", run.Config);
            string log = run.Log;
            foreach (string step in new[] { "MainForm constructor", "Process terminated", "Countdown: 3", "Countdown: 2", "Countdown: 1",
                "Launching: " + run.P("RemoteT.exe"), "attempt 20/20", "RemoteT process is alive", "cleared update marker" })
                Assert.Contains(step, log);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Update_ExtractsPackagesAndDropsAnInvalidTemplatePackage(bool templateValid)
    {
        using (var run = new LauncherRun())
        {
            Util.Zip(run.P("update_client.zip"), "", "new.txt", "sub/", "sub/inner.txt");
            Util.Zip(run.P("update_client2.zip"), "{\"clientExeName\": \"Tmpl\", \"agentExeName\": \"Agent.exe\"}",
                templateValid ? new[] { "manifest.json", "Tmpl.exe", "Tmpl.exe.config", "Agent2.exe" } : new[] { "Tmpl.exe" });
            run.Start("RemoteT.exe debug");
            Assert.Equal(new[] { "RemoteT.exe", "debug" }, run.Client().Take(2));
            Assert.Equal("sub/inner.txt", File.ReadAllText(run.P("sub/inner.txt")));
            Assert.True(File.Exists(run.P("new.txt")));
            Assert.False(File.Exists(run.P("update_client.zip")));
            Assert.False(File.Exists(run.P("update_client2.zip")));
            Assert.Equal(templateValid, File.Exists(run.P("Agent2.exe")));
            Assert.Contains(templateValid ? "update_client2 extract end" : "template package missing manifest.json", run.Log);
        }
    }

    // 서명이 검증되지 않는(Mono에서는 늘 그렇다) 업데이트를 되돌리다 복사가 한 번 실패해도, 재시도는 첫 백업으로 되돌려 그것을 띄운다.
    [Fact]
    public void Update_RollbackRetryRestoresTheFirstBackupAndLaunchesIt()
    {
        using (var run = new LauncherRun())
        {
            byte[] good = File.ReadAllBytes(run.P("RemoteT.exe"));
            BitConverter.GetBytes(400L + (16L << 32)).CopyTo(good, BitConverter.ToInt32(good, 60) + 24 + 128);
            File.WriteAllBytes(run.P("RemoteT.exe"), good);
            using (var zip = new System.IO.Compression.ZipArchive(File.Create(run.P("update_client.zip")), System.IO.Compression.ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry("RemoteT.exe").Open())
                entry.Write(Pe.Image(0x10B, true), 0, 512);
            Directory.CreateDirectory(run.P("LOG"));
            run.Start();
            Assert.True(Util.WaitFor(() => run.Log.Contains("end backup RemoteT.exe"), 20), run.Log);
            File.Delete(run.P("RemoteT.exe.bak"));
            Directory.CreateDirectory(run.P("RemoteT.exe.bak"));
            Assert.True(Util.WaitFor(() => run.Log.Contains("(Retry 1/5)"), 20), run.Log);
            Directory.Delete(run.P("RemoteT.exe.bak"));
            File.WriteAllBytes(run.P("RemoteT.exe.bak"), good);
            Assert.Equal("RemoteT.exe", run.Client()[0]);
            Assert.Equal(good, File.ReadAllBytes(run.P("RemoteT.exe")));
            Assert.Contains("Rollback completed", run.Log);
        }
    }

    [Fact]
    public void LaunchTarget_SecurityWithoutAllowanceStartsAFreshRandomCopy()
    {
        using (var run = new LauncherRun())
        {
            File.WriteAllText(run.P("RT_deadbeef.exe"), "old copy");
            run.Config = "{\n  \"securityMode\": true\n}";
            run.Start();
            string name = run.Client()[0];
            Assert.Matches("^RT_[0-9a-f]{8}\\.exe$", name);
            Assert.False(File.Exists(run.P("RT_deadbeef.exe")));
            Assert.Contains("\"randomExecutableName\": \"" + name + "\"", run.Config);
            Assert.Contains("without template allowance", run.Log);
        }
    }

    [Fact]
    public void LaunchTarget_SecurityWithAllowanceFallsBackWhenTheTemplateCannotBeVerified()
    {
        using (var run = new LauncherRun())
        {
            File.WriteAllBytes(run.P("Tmpl.exe"), Pe.Image(0x10B, true));
            File.WriteAllText(run.P("manifest.json"), "{\"clientExeName\": \"Tmpl.exe\"}");
            run.Config = "{\n  \"securityMode\": true,\n  \"secureTemplateAllowed\": true\n}";
            run.Start();
            Assert.Equal("RemoteT.exe", run.Client()[0]);
            Assert.Contains("Template exe signature invalid; fallback RemoteT.exe. path=" + run.P("Tmpl.exe"), run.Log);
        }
    }

    [Fact]
    public void Fallback_MissingTargetIsRetriedThenRestoredFromBackup()
    {
        using (var run = new LauncherRun("RemoteT.exe.bak"))
        {
            run.Start();
            Assert.Equal("RemoteT.exe", run.Client(40)[0]);
            string log = run.Log;
            Assert.Contains("(Retry 10/10)", log);
            Assert.Contains("restored RemoteT.exe from backup", log);
        }
    }
}

[Collection("processes")]
public class EndToEndTests
{
    [Fact]
    public void Launcher_StartsTheBuiltRemoteTWithALoginAndClosesItself()
    {
        using (var run = new LauncherRun(null))
        {
            run.Start();
            Assert.True(run.Exited(60), "launcher did not close\n" + run.Log);
            string log = run.Log;
            Assert.Contains("Launching: " + run.P("RemoteT.exe"), log);
            Assert.Contains("Arguments: ALogin", log);
            Assert.Contains("RemoteT process is alive", log);
            int pid = int.Parse(System.Text.RegularExpressions.Regex.Match(log, "PID: (\\d+)").Groups[1].Value);
            try
            {
                Assert.False(Process.GetProcessById(pid).HasExited);
                Assert.Contains("[ScreenSource] ctor", File.ReadAllText(Directory.GetFiles(run.P("로그")).Single()));
            }
            finally
            {
                Util.Kill(pid);
            }
        }
    }
}

// PE 머리만 있는 최소 이미지
static class Pe
{
    public static byte[] Image(ushort magic, bool certificate)
    {
        byte[] data = new byte[512];
        data[0] = (byte)'M'; data[1] = (byte)'Z';
        BitConverter.GetBytes(128).CopyTo(data, 60);
        data[128] = (byte)'P'; data[129] = (byte)'E';
        BitConverter.GetBytes(magic).CopyTo(data, 152);
        int security = 152 + (magic == 0x20B ? 112 : 96) + 32;
        if (certificate) { BitConverter.GetBytes(400).CopyTo(data, security); BitConverter.GetBytes(16).CopyTo(data, security + 4); }
        return data;
    }
}

public class AuthenticodeUtilTests
{
    [Theory]
    [InlineData(0x10B, true, 512, true)]
    [InlineData(0x10B, false, 512, false)]
    [InlineData(0x20B, true, 512, true)]
    [InlineData(0x20B, false, 512, false)]
    [InlineData(0x10B, true, 200, false)]
    [InlineData(0x999, true, 512, false)]
    public void HasEmbeddedSignature_ReadsTheCertificateTableOfPe32AndPe32Plus(int magic, bool certificate, int length, bool expected)
    {
        string file = Path.Combine(Util.Temp(), "a.exe");
        File.WriteAllBytes(file, Pe.Image((ushort)magic, certificate).Take(length).ToArray());
        Assert.Equal(expected, AuthenticodeUtil.HasEmbeddedSignature(file));
    }

    [Fact]
    public void HasEmbeddedSignature_RejectsFilesWithoutThePeSignature()
    {
        byte[] data = Pe.Image(0x10B, true);
        data[128] = (byte)'X';
        string file = Path.Combine(Util.Temp(), "a.exe");
        File.WriteAllBytes(file, data);
        Assert.False(AuthenticodeUtil.HasEmbeddedSignature(file));
    }
}

public class ConfigReaderTests
{
    readonly string dir = Util.Temp();
    string P(string name) => Path.Combine(dir, name);

    [Theory]
    [InlineData("{\"securityMode\": true, \"secureTemplateAllowed\": false}", true, false)]
    [InlineData("{\"SecurityMode\" : TRUE, \"secureTemplateAllowed\": true}", true, true)]
    [InlineData("{\"securityMode\": \"true\"}", false, false)]
    [InlineData(null, false, false)]
    public void Flags_ReadTrueOrFalseAndDefaultToFalse(string content, bool security, bool allowed)
    {
        if (content != null) { Directory.CreateDirectory(P("설정")); File.WriteAllText(P("설정/basic.txt"), content); }
        Assert.Equal(security, ConfigReader.IsSecurityModeEnabled(dir));
        Assert.Equal(allowed, ConfigReader.IsSecureTemplateAllowed(dir));
    }

    [Fact]
    public void RandomExecutableName_IsInsertedAfterSecurityModeThenReplaced()
    {
        Directory.CreateDirectory(P("설정"));
        File.WriteAllText(P("설정/basic.txt"), "{\n  \"securityMode\": true,\n  \"other\": 1\n}");
        ConfigReader.SetRandomExecutableName(dir, "RT_11111111.exe");
        Assert.Contains("\"securityMode\": true,\r\n  \"randomExecutableName\": \"RT_11111111.exe\",\n  \"other\"", File.ReadAllText(P("설정/basic.txt")));
        ConfigReader.SetRandomExecutableName(dir, "");
        Assert.Null(ConfigReader.GetRandomExecutableName(dir));
        ConfigReader.SetRandomExecutableName(dir, "RT_22222222.exe");
        Assert.Equal("RT_22222222.exe", ConfigReader.GetRandomExecutableName(dir));
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(P("설정/basic.txt")), "randomExecutableName"));
    }

    [Fact]
    public void TemplatePath_FollowsTheManifestOrderAndPrefersTheInstallFolder()
    {
        Directory.CreateDirectory(P("설정"));
        Directory.CreateDirectory(P("multi/a"));
        File.WriteAllText(P("multi/a/manifest.json"), "{\"clientExeName\": \"Multi\"}");
        File.WriteAllText(P("multi/a/Multi.exe"), "m");
        Assert.Equal(P("multi/a/Multi.exe"), ConfigReader.GetTemplateClientPath(dir));
        File.WriteAllText(P("Multi.exe"), "m");
        Assert.Equal(P("Multi.exe"), ConfigReader.GetTemplateClientPath(dir));
        File.WriteAllText(P("manifest.json"), "{\"clientExeName\": \"Root.exe\"}");
        File.WriteAllText(P("Root.exe"), "r");
        Assert.Equal(P("Root.exe"), ConfigReader.GetTemplateClientPath(dir));
        File.WriteAllText(P("설정/manifest.json"), "{\"clientExeName\": \"RT_12345678.exe\"}");
        File.WriteAllText(P("RT_12345678.exe"), "r");
        Assert.Equal(P("Root.exe"), ConfigReader.GetTemplateClientPath(dir));
        File.WriteAllText(P("설정/manifest.json"), "{\"clientExeName\": \"Settings.exe\"}");
        File.WriteAllText(P("Settings.exe"), "s");
        Assert.Equal(P("Settings.exe"), ConfigReader.GetTemplateClientPath(dir));
    }

    [Theory]
    [InlineData(null, "", "identity missing")]
    [InlineData("", "", "hash missing")]
    [InlineData("00", "", "hash mismatch")]
    [InlineData("ok", "9.9.9.9", "version mismatch")]
    [InlineData("ok", "", "metadata ok")]
    public void TemplateMetadata_ChecksHashThenVersion(string hash, string version, string reason)
    {
        File.WriteAllText(P("Tmpl.exe"), "template");
        // 소문자 해시도 받는다
        if (hash == "ok") hash = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(P("Tmpl.exe")))).Replace("-", "").ToLowerInvariant();
        if (hash != null)
            File.WriteAllText(P("manifest.json"), "{\"clientExeName\": \"Tmpl.exe\", \"sha256\": \"" + hash + "\", \"version\": \"" + version + "\"}");
        string actual;
        Assert.Equal(reason == "metadata ok", ConfigReader.IsTemplateClientMetadataValid(dir, P("Tmpl.exe"), out actual));
        Assert.Equal(reason, actual);
    }

    [Fact]
    public void HandoffHold_IsActiveUntilItExpiresAndIgnoresAnInvalidMarker()
    {
        string reason;
        Assert.False(ConfigReader.IsHandoffHoldActive(dir, out reason));
        ConfigReader.MarkHandoffHold(dir);
        Assert.True(ConfigReader.IsHandoffHoldActive(dir, out reason));
        Assert.StartsWith("hold active until", reason);
        string marker = Directory.GetFiles(P("설정"), "template_handoff_hold_*.txt").Single();

        File.WriteAllText(marker, "not a date");
        Assert.False(ConfigReader.IsHandoffHoldActive(dir, out reason));
        Assert.Equal("invalid hold marker", reason);
        Assert.True(File.Exists(marker));

        File.WriteAllText(marker, DateTime.UtcNow.AddMinutes(-1).ToString("o"));
        Assert.False(ConfigReader.IsHandoffHoldActive(dir, out reason));
        Assert.False(File.Exists(marker));
    }
}
