/*
 * Runs a one-shot update helper that checks a signed install plan, waits for the running app to
 * exit, backs up the app and profile data, runs a silent installer and relaunches the app. Main
 * shows a small progress window and runs Run on a worker thread, which reports status through a
 * callback. Run uses the static helpers in a fixed order: path and signature checks, then a mutex
 * and disk-space checks, then backups, then install. If anything fails, Run writes an error file,
 * may copy the backup back, and relaunches only when that is allowed.
 */
using System;

static class UpdateHelper
{
    /// <summary>
    /// One serializer is shared by plan parsing, manifest decoding and every JSON file written
    /// through Atomic.
    /// </summary>
    static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 100000 };
    static System.Collections.Generic.Dictionary<string, object> Obj(string body) { return (System.Collections.Generic.Dictionary<string, object>)Json.DeserializeObject(body); }
    static string Text(System.Collections.Generic.Dictionary<string, object> o, string k) { return Convert.ToString(o[k]); }
    static void Need(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// Decodes base64url text by mapping '-' and '_' back to '+' and '/', then padding to a
    /// multiple of four. For example, a length of 6 gives (6+3)/4*4 = 8, so two '=' are added,
    /// while a length of 8 gets none.
    /// </summary>
    static byte[] Decode(string value)
    {
        value = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
    }
    /// <summary>
    /// Returns the extended-length form of a full path so the legacy path-length limit does not
    /// apply. "C:\a" becomes "\\?\C:\a" and "\\srv\share" becomes "\\?\UNC\srv\share". A path that
    /// already has the prefix is returned unchanged, and on '/'-separator platforms only the full
    /// path is returned.
    /// </summary>
    static string IoPath(string p)
    {
        if (p.StartsWith("\\\\?\\", StringComparison.Ordinal)) return p;
        string full = System.IO.Path.GetFullPath(p);
        if (System.IO.Path.DirectorySeparatorChar == '/') return full;
        return full.StartsWith("\\\\", StringComparison.Ordinal)
            ? "\\\\?\\UNC\\" + full.Substring(2)
            : "\\\\?\\" + full;
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of a file's contents, read with shared read access. Run
    /// uses it to pin the current executable, check the installer and verify every backup copy.
    /// </summary>
    static string Hash(string file)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        using (var stream = new System.IO.FileStream(IoPath(file), System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Normalises a path with no trailing separator, so equality and StartsWith checks match across
    /// different spellings of the same path.
    /// </summary>
    static string Full(string p)
    {
        return System.IO.Path.GetFullPath(p).TrimEnd(System.IO.Path.DirectorySeparatorChar);
    }
    /// <summary>
    /// Walks from the path up through every existing ancestor and throws if any of them is a
    /// reparse point. Ancestors that do not exist are skipped, so a path that is not created yet
    /// still passes.
    /// </summary>
    static void SafeTreePath(string p)
    {
        var d = new System.IO.DirectoryInfo(IoPath(p));
        for (; d != null; d = d.Parent)
            if (d.Exists) Need((d.Attributes & System.IO.FileAttributes.ReparsePoint) == 0, "更新目录不能是链接或重定向目录");
    }
    /// <summary>
    /// Wraps a path in quotes for a command line, and rejects quotes and line breaks that would
    /// split the argument.
    /// </summary>
    static string Quote(string p)
    {
        Need(!p.Contains("\"") && !p.Contains("\r") && !p.Contains("\n"), "更新路径格式无效");
        return "\"" + p + "\"";
    }
    /// <summary>
    /// Checks the plan's signed envelope against the RSA public key embedded as a resource, and
    /// returns the decoded manifest. The key IDs must match first. The signed bytes are the fixed
    /// prefix, a dot and the envelope's base64url "data" text exactly as given, verified with
    /// SHA-256. Only after that check is "data" decoded into the JSON manifest and its product
    /// fields and schema checked.
    /// </summary>
    static System.Collections.Generic.Dictionary<string, object> Manifest(System.Collections.Generic.Dictionary<string, object> envelope)
    {
        System.Collections.Generic.Dictionary<string, object> key;
        using (var r = new System.IO.StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public.json")))
            key = Obj(r.ReadToEnd());
        Need(Text(key, "keyId") == Text(envelope, "keyId"), "更新签名标识无效");
        using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
        {
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters { Modulus = Decode(Text(key, "n")), Exponent = Decode(Text(key, "e")) });
            Need(rsa.VerifyData(System.Text.Encoding.UTF8.GetBytes("vallerel-update-v1." + Text(envelope, "data")), System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"), Decode(Text(envelope, "signature"))), "更新签名不正确，禁止安装");
        }
        var data = Obj(System.Text.Encoding.UTF8.GetString(Decode(Text(envelope, "data"))));
        Need(Text(data, "family") == "tiktok-message-assistant" && Text(data, "edition") == "unified" && Text(data, "channel") == "stable" && Convert.ToInt32(data["schema"]) == 1, "更新产品信息不匹配");
        return data;
    }
    /// <summary>
    /// Tells whether pid is still the same running app. It must not have exited, its main module
    /// must be this executable, and its UTC start ticks must match. A ticks value of 0 skips the
    /// start-time check, and a pid that no longer exists makes GetProcessById throw
    /// ArgumentException, which returns false.
    /// </summary>
    static bool SameProcess(int pid, string exe, long ticks)
    {
        try
        {
            using (var process = System.Diagnostics.Process.GetProcessById(pid))
            return !process.HasExited && Full(process.MainModule.FileName).Equals(Full(exe), StringComparison.OrdinalIgnoreCase) && (ticks == 0 || process.StartTime.ToUniversalTime().Ticks == ticks);
        }
        catch (ArgumentException) { return false; }
    }
    /// <summary>
    /// Copies a tree recursively, overwriting files in the target, and checks each copy by
    /// comparing hashes. Files and folders that are reparse points stop the copy. The optional skip
    /// predicate sees only subdirectory names and is passed down to every level.
    /// </summary>
    static void CopyTree(string source, string target, Func<string, bool> skip = null)
    {
        source = IoPath(source);
        target = IoPath(target);
        System.IO.Directory.CreateDirectory(target);
        foreach (var file in System.IO.Directory.GetFiles(source))
        {
            Need((System.IO.File.GetAttributes(file) & System.IO.FileAttributes.ReparsePoint) == 0, "备份资料含链接，已停止更新");
            var destination = System.IO.Path.Combine(target, System.IO.Path.GetFileName(file));
            System.IO.File.Copy(file, destination, true);
            Need(Hash(file) == Hash(destination), "更新备份校验失败");
        }
        foreach (var directory in System.IO.Directory.GetDirectories(source))
        {
            if (skip != null && skip(System.IO.Path.GetFileName(directory))) continue;
            Need((System.IO.File.GetAttributes(directory) & System.IO.FileAttributes.ReparsePoint) == 0, "备份目录含链接，已停止更新");
            CopyTree(directory, System.IO.Path.Combine(target, System.IO.Path.GetFileName(directory)), skip);
        }
    }
    /// <summary>
    /// Adds up file sizes recursively with the same reparse-point refusal as CopyTree. It feeds the
    /// disk-space estimate before anything is copied.
    /// </summary>
    static long TreeSize(string directory)
    {
        directory = IoPath(directory);
        long size = 0;
        foreach (var file in System.IO.Directory.GetFiles(directory))
        {
            Need((System.IO.File.GetAttributes(file) & System.IO.FileAttributes.ReparsePoint) == 0, "备份资料含链接");
            size += new System.IO.FileInfo(file).Length;
        }
        foreach (var child in System.IO.Directory.GetDirectories(directory))
        {
            Need((System.IO.File.GetAttributes(child) & System.IO.FileAttributes.ReparsePoint) == 0, "备份目录含链接");
            size += TreeSize(child);
        }
        return size;
    }
    /// <summary>
    /// Writes the JSON as UTF-8 without a BOM to a ".new" file next to the target, deletes any old
    /// target, then moves the temp file into place. Readers therefore never see a half-written
    /// target file.
    /// </summary>
    static void Atomic(string p, object value)
    {
        p = IoPath(p);
        string temp = p + ".new";
        System.IO.File.WriteAllText(temp, Json.Serialize(value), new System.Text.UTF8Encoding(false));
        if (System.IO.File.Exists(p)) System.IO.File.Delete(p);
        System.IO.File.Move(temp, p);
    }
    [STAThread]
    static int Main(string[] args)
    {
        // These switches must be set before any path API runs, or the "\\?\" paths from IoPath
        // would be rejected.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Exit code 2 means a bad command line, 1 is the failure default, and 0 comes only from a
        // successful Run.
        if (args.Length != 1) return 2;
        var window = new System.Windows.Forms.Form { Text = "VALLEREL FindX 软件更新", Width = 510, Height = 175, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ControlBox = false };
        var label = new System.Windows.Forms.Label { Left = 25, Top = 23, Width = 450, Height = 60, Text = "正在验证更新文件…", AutoSize = false };
        var bar = new System.Windows.Forms.ProgressBar { Left = 25, Top = 90, Width = 445, Height = 14, Style = System.Windows.Forms.ProgressBarStyle.Marquee };
        window.Controls.Add(label); window.Controls.Add(bar);
        // Status updates arrive from the worker thread, so they are marshalled to the UI thread.
        // Errors are swallowed in case the window handle is already gone.
        Action<string> progress = message => { try { window.BeginInvoke(new Action(() => label.Text = message)); } catch { } };
        int result = 1;
        // Run starts only after the window is shown, so the progress callback has a live handle.
        // The window closes itself when Run finishes, which ends Application.Run and returns the
        // result.
        window.Shown += async (_, __) =>
        {
            result = await System.Threading.Tasks.Task.Run(() => Run(args[0], progress));
            window.Close();
        };
        System.Windows.Forms.Application.Run(window);
        return result;
    }
    static int Run(string planFile, Action<string> progress)
    {
        string updateDir = null, backup = null, installer = null, nonce = null;
        string app = null, installDir = null, profile = null;
        // These flags record how far the update got. The catch block uses them to decide on
        // rollback, the message box and relaunch.
        bool installStarted = false, success = false, restored = false, showFailure = false, appExited = false;
        System.Threading.Mutex mutex = null;
        try
        {
            planFile = Full(planFile);
            updateDir = System.IO.Path.GetDirectoryName(planFile); SafeTreePath(updateDir);
            Need(System.IO.Path.GetFileName(planFile) == "install-plan.json", "更新计划文件无效");
            var plan = Obj(System.IO.File.ReadAllText(IoPath(planFile)));
            var manifest = Manifest((System.Collections.Generic.Dictionary<string, object>)plan["envelope"]);
            nonce = Text(plan, "nonce"); Need(System.Text.RegularExpressions.Regex.IsMatch(nonce, "^[a-f0-9]{40}$"), "更新请求标识无效");
            app = Full(Text(plan, "applicationExe")); installDir = System.IO.Path.GetDirectoryName(app); profile = Full(Text(plan, "profile"));
            SafeTreePath(installDir); SafeTreePath(profile);
            // The install folder must be longer than its root plus four characters. With root
            // "C:\" (length 3), the path must have at least 8 characters, so "C:\App" is rejected.
            Need(System.IO.Path.GetFileName(app) == "VALLEREL FindX.exe" && System.IO.File.Exists(IoPath(app)) && installDir.Length > System.IO.Path.GetPathRoot(installDir).Length + 4, "软件安装目录无效");
            // The plan file must sit inside the profile's update-cache folder, and the checks
            // below keep the profile and install folders from nesting inside each other. This is
            // needed because the install folder is overwritten and rolled back while the profile
            // is backed up.
            Need(updateDir.StartsWith(profile + System.IO.Path.DirectorySeparatorChar + "update-cache" + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "更新缓存不属于当前用户资料目录");
            Need(!profile.StartsWith(installDir + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !installDir.StartsWith(profile + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase), "软件与用户资料目录必须分离");
            // Pins the executable the plan was made for, so a swapped or already-updated exe stops
            // the update.
            Need(Hash(app) == Text(plan, "currentExeSha256"), "当前程序已变化，请重新启动后更新");
            // Only a strictly newer version is allowed: 1.2.0 over 1.1.9 passes, and 1.2.0 over
            // 1.2.0 fails.
            var candidateVersion = new System.Version(Text(manifest, "version")); Need(candidateVersion > new System.Version(Text(plan, "currentVersion")), "禁止安装相同或更旧的版本");
            installer = System.IO.Path.Combine(updateDir, "setup.exe"); SafeTreePath(installer);
            Need(new System.IO.FileInfo(IoPath(installer)).Length == Convert.ToInt64(manifest["bytes"]) && Hash(installer) == Text(manifest, "sha256"), "安装包校验失败，禁止安装");
            // The mutex is named from the first 24 hex characters of the exe hash and is owned at
            // creation. If another helper already holds it, first is false and this helper stops.
            // The finally block disposes it.
            mutex = new System.Threading.Mutex(true, @"Local\VALLEREL.FindX.Update." + Hash(app).Substring(0, 24), out var first);
            Need(first, "已有更新正在安装");
            int pid = Convert.ToInt32(plan["processId"]); long ticks = Convert.ToInt64(plan["processStartTicks"]);
            Need(SameProcess(pid, app, ticks), "需要从正在运行的软件内发起更新");
            // Creating and deleting a probe file checks that the install folder is writable before
            // the app is asked to exit. CreateNew makes it fail if the file is left over.
            string canary = IoPath(System.IO.Path.Combine(installDir, ".vallerel-update-write-check"));
            using (var check = new System.IO.FileStream(canary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { check.WriteByte(0); }
            System.IO.File.Delete(canary);
            backup = System.IO.Path.Combine(updateDir, "previous-app-" + nonce);
            Need(!System.IO.Directory.Exists(IoPath(backup)), "更新备份已存在，请重新检查更新");
            // Profile-drive space must cover the app tree, three times the installer size, 256 MiB
            // of margin and the three data folders. For example, a 200 MiB app and a 100 MiB
            // installer need 756 MiB plus the folders.
            long requiredProfile = TreeSize(installDir) + Convert.ToInt64(manifest["bytes"]) * 3 + 256L * 1024 * 1024;
            foreach (string folder in new[] { "private-workspaces", "creator-data", "sent-history" })
            {
                string source = System.IO.Path.Combine(profile, folder);
                if (System.IO.Directory.Exists(IoPath(source))) requiredProfile += TreeSize(source);
            }
            Need(new System.IO.DriveInfo(System.IO.Path.GetPathRoot(updateDir)).AvailableFreeSpace > requiredProfile, "用户资料磁盘空间不足，尚未退出软件");
            Need(new System.IO.DriveInfo(System.IO.Path.GetPathRoot(installDir)).AvailableFreeSpace > Convert.ToInt64(manifest["bytes"]) * 5, "安装磁盘空间不足，尚未退出软件");
            // Writing this file tells the app that every pre-check passed and it can exit. Nothing
            // destructive happens before it.
            Atomic(System.IO.Path.Combine(updateDir, "helper-ready.json"), new { ok = true, nonce });
            progress("正在等待软件保存数据并退出…");
            // Polls every 200 ms for up to 90 seconds. If the app is still running, the update
            // stops before any backup or install.
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            while (SameProcess(pid, app, ticks))
            {
                Need(DateTime.UtcNow < deadline, "软件尚未退出，更新未安装");
                System.Threading.Thread.Sleep(200);
            }
            appExited = true;
            progress("正在备份当前版本与主播资料…"); CopyTree(installDir, backup);
            string profileBackup = System.IO.Path.Combine(updateDir, "profile-backup-" + nonce); System.IO.Directory.CreateDirectory(IoPath(profileBackup));
            // Copies only the top-level profile files and skips ".lock" files. An IOException,
            // such as a file the app still holds open, is reported as the profile being in use. A
            // hash mismatch throws InvalidOperationException, which passes through unchanged.
            foreach (var file in System.IO.Directory.GetFiles(IoPath(profile)))
            {
                if (file.EndsWith(".lock", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var backupFile = IoPath(System.IO.Path.Combine(profileBackup, System.IO.Path.GetFileName(file)));
                    System.IO.File.Copy(file, backupFile, true);
                    Need(Hash(file) == Hash(backupFile), "用户配置备份校验失败");
                }
                catch (System.IO.IOException)
                {
                    throw new System.IO.IOException("用户配置仍被占用，更新已停止");
                }
            }
            foreach (string folder in new[] { "private-workspaces", "creator-data", "sent-history" })
            {
                string source = System.IO.Path.Combine(profile, folder);
                if (System.IO.Directory.Exists(IoPath(source))) CopyTree(source, System.IO.Path.Combine(profileBackup, folder));
            }
            progress("正在安装新版本，请稍候…");
            // Runs the installer silently with the install folder as its target. installStarted is
            // set as soon as the process exists, so any later failure counts as a possibly partial
            // install.
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer, "/S --updated /D=" + installDir) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden }))
            {
                installStarted = true;
                // Never interrupt an already-running installer with rollback.
                if (!p.WaitForExit(20 * 60 * 1000)) { showFailure = true; throw new InvalidOperationException("安装程序仍在运行，请等待安装完成，不要重复安装"); }
                Need(p.ExitCode == 0, "安装未成功完成，正在恢复旧版本");
            }
            Need(System.IO.File.Exists(IoPath(app)), "安装后未找到软件，正在恢复旧版本");
            // Drops any build metadata after '+', so "1.2.0+abc" compares as 1.2.0 against the
            // manifest version.
            string installedVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(IoPath(app)).ProductVersion.Split('+')[0];
            Need(new System.Version(installedVersion) == candidateVersion, "安装后的软件版本不匹配");
            success = true;
            // The result file goes in the profile, not the cache, so the relaunched app can find
            // it.
            Atomic(System.IO.Path.Combine(profile, "update-result.json"), new { ok = true, version = Text(manifest, "version"), completedAt = DateTime.UtcNow.ToString("o") });
            progress("更新完成，正在重新打开软件…");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app, "--user-data-dir=" + Quote(profile)) { WorkingDirectory = installDir, UseShellExecute = false });
            return 0;
        }
        catch (Exception exception)
        {
            // The backup is copied over the install folder only when an installer ran, did not
            // time out and did not succeed. Failures before the install leave the app files
            // untouched.
            if (installStarted && !showFailure && !success && backup != null && System.IO.Directory.Exists(IoPath(backup)))
            {
                try { CopyTree(backup, installDir); restored = true; }
                catch { }
            }
            string message = exception.Message + (restored ? "\n已恢复原程序，账号和主播资料保留。" : "\n原有账号和主播资料已保留，请重新打开软件检查。");
            // Writes the error for the app to read. A failure to write it is ignored so the dialog
            // and relaunch still happen.
            try { if (updateDir != null) Atomic(System.IO.Path.Combine(updateDir, "helper-error.json"), new { ok = false, message = exception.Message, restored, nonce }); }
            catch { }
            // The dialog appears only once the app has exited. Before that, the running app can
            // still show the failure from the error file.
            if (appExited)
            {
                System.Windows.Forms.MessageBox.Show(message, "VALLEREL FindX 更新未完成", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            if (restored || (appExited && !installStarted))
            {
                // Relaunch only after a verified rollback, or when no
                // installer ever started. Never relaunch a partially replaced app.
                if (app != null && System.IO.File.Exists(IoPath(app)))
                {
                    // Relaunch failures are ignored because the helper is already returning
                    // failure.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app, "--user-data-dir=" + Quote(profile)) { WorkingDirectory = installDir, UseShellExecute = false }); }
                    catch { }
                }
            }
            return 1;
        }
        finally { if (mutex != null) mutex.Dispose(); }
    }
}
