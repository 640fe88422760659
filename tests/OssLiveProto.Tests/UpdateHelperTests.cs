/*
 * Tests run the built helper under mono against a throwaway install that Update builds in a temp
 * directory: a running copy of sleep as the app, a profile, and an update cache holding setup.exe
 * and a signed plan. Run writes the plan, starts the helper, waits for its ready or error file,
 * kills the app, then presses Return until the helper exits. The tests check a verified install,
 * refusals that leave the app byte-for-byte unchanged, and rollbacks that restore the old app.
 */
using System;
using System.IO;
using Xunit;

// Runs the built helper with mono as FindX does, under the DISPLAY that the README's test command gives.
public class UpdateHelperTests
{
    /// <summary>
    /// Five levels up from the test output directory, e.g.
    /// tests/OssLiveProto.Tests/bin/Debug/&lt;tfm&gt;/, reaches the repository root.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    /// <summary>
    /// The name of the output directory's parent, e.g. Debug, so the helper and stub are taken from
    /// the same configuration as the tests.
    /// </summary>
    static readonly string Configuration = Path.GetFileName(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")));
    static readonly string Helper = Path.Combine(Root, "src/OssLiveProto/bin", Configuration, "net48/OssLiveProto.exe");
    static readonly string Installer = Path.Combine(Root, "stubs/FindX/bin", Configuration, "net48/FindX.exe");

    /// <summary>
    /// Lowercase hex SHA-256 of the whole file, the form compared against the plan's and manifest's
    /// hashes.
    /// </summary>
    static string Hash(string file) { return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(); }
    /// <summary>
    /// Base64url without padding, used for both the envelope data and the signature.
    /// </summary>
    static string Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

    // What FindX leaves before it starts the helper: the running app (a copy of sleep, which mono can
    // see as a native process), its profile, setup.exe in the update cache and a plan signed with the stubs key.
    sealed class Update
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("findx-").FullName;
        /// <summary>
        /// 20 random bytes give a 40-character lowercase hex nonce that names the cache directory
        /// and the helper's backup directories.
        /// </summary>
        public readonly string App, Profile, Cache, Setup, OldHash, Nonce = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        public string PlanFile;
        public readonly System.Text.Json.Nodes.JsonObject Manifest, Plan;
        readonly System.Diagnostics.Process running;

        public Update(string installer, string version = "2.0.0")
        {
            App = Path.Combine(Directory.CreateDirectory(Path.Combine(Dir, "Program Files/FindX")).FullName, "VALLEREL FindX.exe");
            // OldHash is taken from this copy, and every test compares the final app against it.
            File.Copy("/bin/sleep", App);
            OldHash = Hash(App);
            Profile = Directory.CreateDirectory(Path.Combine(Dir, "profile")).FullName;
            File.WriteAllText(Path.Combine(Profile, "settings.json"), "{}");
            // The lock file exists only so the success test can check that the profile backup
            // leaves it out.
            File.WriteAllText(Path.Combine(Profile, "profile.lock"), "");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Profile, "creator-data")).FullName, "creator.json"), "{}");
            // The cache lies under the profile, so the plan path starts inside the profile the
            // plan names.
            Cache = Directory.CreateDirectory(Path.Combine(Profile, "update-cache", Nonce)).FullName;
            PlanFile = Path.Combine(Cache, "install-plan.json");
            Setup = Path.Combine(Cache, "setup.exe");
            File.Copy(installer, Setup);
            // sleep 600 keeps the app alive long enough; its process id goes into the plan.
            running = System.Diagnostics.Process.Start(App, "600");
            // bytes and sha256 describe setup.exe as copied now, so any later change to it no
            // longer matches the manifest.
            Manifest = new System.Text.Json.Nodes.JsonObject { ["family"] = "tiktok-message-assistant", ["edition"] = "unified", ["channel"] = "stable", ["schema"] = 1, ["version"] = version, ["bytes"] = new FileInfo(Setup).Length, ["sha256"] = Hash(Setup) };
            // processStartTicks is 0 here; setting it to 1 makes the helper refuse with the
            // message that updates must start from the running software.
            Plan = new System.Text.Json.Nodes.JsonObject { ["nonce"] = Nonce, ["applicationExe"] = App, ["profile"] = Profile, ["currentExeSha256"] = OldHash, ["currentVersion"] = "1.0.0", ["processId"] = running.Id, ["processStartTicks"] = 0 };
        }

        /// <summary>
        /// Signs the base64url manifest JSON prefixed with "vallerel-update-v1." using RSA PKCS#1
        /// v1.5 over SHA-256, taking keyId from the helper's public key file.
        /// </summary>
        public System.Text.Json.Nodes.JsonObject Signed()
        {
            string data = Url(System.Text.Encoding.UTF8.GetBytes(Manifest.ToJsonString()));
            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(Path.Combine(Root, "stubs/update-signing.pem")));
            byte[] signature = rsa.SignData(System.Text.Encoding.UTF8.GetBytes("vallerel-update-v1." + data), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            return new System.Text.Json.Nodes.JsonObject { ["keyId"] = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "src/OssLiveProto/update-public.json")))["keyId"].GetValue<string>(), ["data"] = data, ["signature"] = Url(signature) };
        }

        // Starts the helper, ends the app once the helper is ready (as FindX does), and presses Return
        // until the helper exits, which dismisses its message box. Returns its exit code and what it and the apps it started printed.
        public (int Code, string Output) Run()
        {
            // Keeps an envelope a Change already set; otherwise signs the manifest as it stands
            // now, so manifest edits still carry a valid signature.
            Plan["envelope"] ??= Signed();
            File.WriteAllText(PlanFile, Plan.ToJsonString());
            var helper = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono") { ArgumentList = { Helper, PlanFile }, RedirectStandardOutput = true, RedirectStandardError = true });
            // Both streams are read asynchronously before any waiting, so a full pipe cannot block
            // the helper.
            var output = helper.StandardOutput.ReadToEndAsync();
            var errors = helper.StandardError.ReadToEndAsync();
            string dir = Path.GetDirectoryName(PlanFile);
            while (!File.Exists(Path.Combine(dir, "helper-ready.json")) && !File.Exists(Path.Combine(dir, "helper-error.json")) && !helper.HasExited) System.Threading.Thread.Sleep(100);
            running.Kill();
            while (!helper.WaitForExit(1000)) System.Diagnostics.Process.Start("xdotool", "key Return").WaitForExit();
            return (helper.ExitCode, output.Result + errors.Result);
        }

        /// <summary>
        /// Reads helper-error.json beside the plan file, which for the outside-the-cache case is
        /// the elsewhere directory.
        /// </summary>
        public System.Text.Json.Nodes.JsonNode Error() { return System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(PlanFile), "helper-error.json"))); }
    }

    [Fact]
    public void InstallsAVerifiedUpdate()
    {
        var update = new Update(Installer);
        var (code, output) = update.Run();
        Assert.Equal(0, code);
        var result = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(update.Profile, "update-result.json")));
        Assert.True(result["ok"].GetValue<bool>());
        Assert.Equal("2.0.0", result["version"].GetValue<string>());
        Assert.Equal("2.0.0", System.Diagnostics.FileVersionInfo.GetVersionInfo(update.App).ProductVersion.Split('+')[0]);
        // The old app is backed up under the cache in a directory named with the nonce.
        Assert.Equal(update.OldHash, Hash(Path.Combine(update.Cache, "previous-app-" + update.Nonce, "VALLEREL FindX.exe")));
        string profileBackup = Path.Combine(update.Cache, "profile-backup-" + update.Nonce);
        Assert.True(File.Exists(Path.Combine(profileBackup, "settings.json")) && File.Exists(Path.Combine(profileBackup, "creator-data/creator.json")));
        Assert.False(File.Exists(Path.Combine(profileBackup, "profile.lock")));
        // This line is printed by the stub once installed, showing the helper launched the new
        // version on the same profile.
        Assert.Contains("VALLEREL FindX 2.0.0 started --user-data-dir=" + update.Profile, output);
    }

    /// <summary>
    /// Each entry alters one input after construction and before Run; the matching Theory row gives
    /// the refusal message expected.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, Action<Update>> Changes = new()
    {
        ["signature"] = u => { var e = u.Signed(); string s = e["signature"].GetValue<string>(); e["signature"] = (s[0] == 'A' ? "B" : "A") + s.Substring(1); u.Plan["envelope"] = e; },
        ["keyId"] = u => { var e = u.Signed(); e["keyId"] = "other-key"; u.Plan["envelope"] = e; },
        ["channel"] = u => u.Manifest["channel"] = "beta",
        ["nonce"] = u => u.Plan["nonce"] = "not-a-nonce",
        ["plan name"] = u => u.PlanFile = Path.Combine(u.Cache, "plan.json"),
        ["currentExeSha256"] = u => u.Plan["currentExeSha256"] = new string('0', 64),
        ["version"] = u => u.Plan["currentVersion"] = "2.0.0",
        ["setup.exe"] = u => File.AppendAllText(u.Setup, "changed"),
        ["outside the cache"] = u => u.PlanFile = Path.Combine(Directory.CreateDirectory(Path.Combine(u.Dir, "elsewhere")).FullName, "install-plan.json"),
        ["processStartTicks"] = u => u.Plan["processStartTicks"] = 1,
    };

    [Theory]
    [InlineData("signature", "更新签名不正确，禁止安装")]
    [InlineData("keyId", "更新签名标识无效")]
    [InlineData("channel", "更新产品信息不匹配")]
    [InlineData("nonce", "更新请求标识无效")]
    [InlineData("plan name", "更新计划文件无效")]
    [InlineData("currentExeSha256", "当前程序已变化，请重新启动后更新")]
    [InlineData("version", "禁止安装相同或更旧的版本")]
    [InlineData("setup.exe", "安装包校验失败，禁止安装")]
    [InlineData("outside the cache", "更新缓存不属于当前用户资料目录")]
    [InlineData("processStartTicks", "需要从正在运行的软件内发起更新")]
    public void RefusesAnUpdateThatFailsACheckBeforeAnythingIsTouched(string change, string message)
    {
        var update = new Update(Installer);
        Changes[change](update);
        Assert.Equal(1, update.Run().Code);
        var error = update.Error();
        Assert.False(error["ok"].GetValue<bool>());
        Assert.Equal(message, error["message"].GetValue<string>());
        Assert.False(error["restored"].GetValue<bool>());
        // No ready file means the helper refused before preparing anything, and the unchanged hash
        // shows the app was not touched.
        Assert.False(File.Exists(Path.Combine(update.Cache, "helper-ready.json")));
        Assert.Equal(update.OldHash, Hash(update.App));
    }

    [Theory]
    [InlineData("/bin/false", "2.0.0", "安装未成功完成，正在恢复旧版本")]
    [InlineData(null, "3.0.0", "安装后的软件版本不匹配")]
    public void RollsBackAFailedInstall(string installer, string version, string message)
    {
        // /bin/false as setup.exe passes the hash checks but exits with failure; the real stub
        // with a 3.0.0 manifest installs a build whose version is 2.0.0, which does not match.
        var update = new Update(installer ?? Installer, version);
        var (code, output) = update.Run();
        Assert.Equal(1, code);
        var error = update.Error();
        Assert.Equal(message, error["message"].GetValue<string>());
        Assert.True(error["restored"].GetValue<bool>());
        Assert.Equal(update.OldHash, Hash(update.App));
        // After restoring, the helper still started an app with the profile.
        Assert.Contains("--user-data-dir=" + update.Profile, output);
    }

    [Fact]
    public void WrongUsageExits2()
    {
        // Called with no plan path, the helper exits with 2.
        using var helper = System.Diagnostics.Process.Start("mono", Helper);
        helper.WaitForExit();
        Assert.Equal(2, helper.ExitCode);
    }
}
