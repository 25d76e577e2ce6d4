/*
 * A per-user installer that copies the folder it runs from into a directory under
 * LocalApplicationData, then adds shortcuts, an uninstall script and an uninstall registry entry,
 * and finally starts the installed program. Main has three modes: "/auto" installs with no window,
 * "/uninstall" runs the generated script, and no argument shows a WinForms dialog. In the dialog,
 * BeginInstall runs DoInstall on a worker thread and reports progress through SetStatus. DoInstall
 * stops running copies, deletes the old directory and copies the new files, then calls
 * MakeShortcuts, WriteUninstall and WriteRegistry in that order.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class QuareraSetupLite
{
    const string AppName = "VALLANIA";
    const string AppExe = "VALLANIA.exe";
    /// <summary>
    /// The same key path is written under HKCU by WriteRegistry and removed by the reg delete line
    /// in the uninstall script, so the two must stay identical.
    /// </summary>
    const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuareraAI";
    static Form form;
    static Label statusLabel;
    static ProgressBar bar;
    static Button goButton;
    static CheckBox desktopBox;
    /// <summary>
    /// Blocks a second click while an install is running; it is cleared only on failure, because
    /// success closes the form.
    /// </summary>
    static bool busy;

    /// <summary>
    /// Recomputed on every read; it is both the copy target and the path compared against the
    /// source folder in DoInstall.
    /// </summary>
    static string InstallDir
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Programs\QuareraAI");
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        // Headless install: there is no window to show errors, so the full exception text is
        // written to a file in the temp folder.
        if (args.Length > 0 && args[0] == "/auto")
        {
            try { DoInstall(); }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "quarera_setup_err.txt"), ex.ToString());
            }
            return;
        }
        // Starts the uninstall script that WriteUninstall placed in the install directory; if that
        // script is missing, the error is ignored.
        if (args.Length > 0 && args[0] == "/uninstall")
        {
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(InstallDir, "卸载" + AppName + ".cmd"))
                { UseShellExecute = true, WorkingDirectory = InstallDir });
            }
            catch { }
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        BuildUi();
        Application.Run(form);
    }

    static void BuildUi()
    {
        form = new Form();
        form.Text = "VALLANIA 安装程序";
        form.FormBorderStyle = FormBorderStyle.FixedSingle;
        form.MaximizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.ClientSize = new Size(520, 320);
        form.BackColor = Color.FromArgb(15, 19, 26);
        form.ForeColor = Color.White;
        try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        Label title = new Label();
        title.Text = AppName;
        title.Font = new Font("Microsoft YaHei UI", 22, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(255, 138, 76);
        title.AutoSize = true;
        title.Location = new Point(28, 24);
        form.Controls.Add(title);

        Label sub = new Label();
        sub.Text = "提示词客户端 · 版本 0.5.1";
        sub.Font = new Font("Microsoft YaHei UI", 9.5f);
        sub.ForeColor = Color.FromArgb(152, 163, 182);
        sub.AutoSize = true;
        sub.Location = new Point(30, 70);
        form.Controls.Add(sub);

        Label dirLabel = new Label();
        dirLabel.Text = "安装位置：" + InstallDir;
        dirLabel.Font = new Font("Microsoft YaHei UI", 8.5f);
        dirLabel.ForeColor = Color.FromArgb(120, 130, 150);
        dirLabel.AutoEllipsis = true;
        dirLabel.Size = new Size(462, 20);
        dirLabel.Location = new Point(30, 100);
        form.Controls.Add(dirLabel);

        desktopBox = new CheckBox();
        desktopBox.Text = "在桌面创建快捷方式";
        desktopBox.Checked = true;
        desktopBox.ForeColor = Color.FromArgb(210, 220, 235);
        desktopBox.Font = new Font("Microsoft YaHei UI", 9f);
        desktopBox.AutoSize = true;
        desktopBox.Location = new Point(30, 128);
        form.Controls.Add(desktopBox);

        bar = new ProgressBar();
        bar.Location = new Point(30, 166);
        bar.Size = new Size(460, 8);
        bar.Style = ProgressBarStyle.Marquee;
        // Marquee at speed 0 shows an idle bar; BeginInstall sets the speed to 30 to animate it
        // while work runs.
        bar.MarqueeAnimationSpeed = 0;
        form.Controls.Add(bar);

        statusLabel = new Label();
        statusLabel.Text = "点「立即安装」，装完会自动打开客户端。";
        statusLabel.Font = new Font("Microsoft YaHei UI", 9f);
        statusLabel.ForeColor = Color.FromArgb(152, 163, 182);
        statusLabel.Size = new Size(460, 46);
        statusLabel.Location = new Point(30, 184);
        form.Controls.Add(statusLabel);

        goButton = new Button();
        goButton.Text = "立即安装";
        goButton.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
        goButton.Size = new Size(150, 42);
        goButton.Location = new Point(340, 248);
        goButton.FlatStyle = FlatStyle.Flat;
        goButton.FlatAppearance.BorderSize = 0;
        goButton.BackColor = Color.FromArgb(229, 72, 77);
        goButton.ForeColor = Color.White;
        goButton.Click += delegate { BeginInstall(); };
        form.Controls.Add(goButton);

        Button cancel = new Button();
        cancel.Text = "取消";
        cancel.Font = new Font("Microsoft YaHei UI", 10f);
        cancel.Size = new Size(90, 42);
        cancel.Location = new Point(240, 248);
        cancel.FlatStyle = FlatStyle.Flat;
        cancel.FlatAppearance.BorderColor = Color.FromArgb(45, 54, 70);
        cancel.ForeColor = Color.FromArgb(180, 190, 210);
        // Closing the form ends Application.Run; a running install thread is a background thread,
        // so it is stopped along with the process.
        cancel.Click += delegate { form.Close(); };
        form.Controls.Add(cancel);

        Label note = new Label();
        note.Text = "装在本机用户目录，不写系统目录，不需要管理员权限。";
        note.Font = new Font("Microsoft YaHei UI", 8f);
        note.ForeColor = Color.FromArgb(90, 100, 118);
        note.AutoSize = true;
        note.Location = new Point(30, 292);
        form.Controls.Add(note);
    }

    /// <summary>
    /// Called from both threads; in "/auto" mode the label was never built, so the access throws
    /// and the empty catch swallows it, which lets DoInstall run without a UI.
    /// </summary>
    static void SetStatus(string text)
    {
        MethodInvoker mi = delegate { statusLabel.Text = text; };
        try
        {
            // BeginInvoke queues the change on the UI thread without making the worker wait for
            // it.
            if (statusLabel.InvokeRequired) statusLabel.BeginInvoke(mi);
            else statusLabel.Text = text;
        }
        catch { }
    }

    static void BeginInstall()
    {
        if (busy) return;
        busy = true;
        // The checkbox is read here on the UI thread, because MakeShortcuts later reads
        // makeDesktop on the worker thread.
        makeDesktop = desktopBox.Checked;
        goButton.Enabled = false;
        bar.MarqueeAnimationSpeed = 30;
        SetStatus("正在解压…（90 MB 左右，几秒钟）");
        Thread t = new Thread(delegate()
        {
            try
            {
                DoInstall();
                SetStatus("装好了，正在启动…");
                // Closing the form ends Application.Run and so the installer, once the installed
                // program has been started.
                form.BeginInvoke((MethodInvoker)delegate { form.Close(); });
            }
            catch (Exception ex)
            {
                // Cleared so the user can press the install button again after the error dialog.
                busy = false;
                SetStatus("安装失败：" + ex.Message);
                form.BeginInvoke((MethodInvoker)delegate
                {
                    bar.MarqueeAnimationSpeed = 0;
                    goButton.Enabled = true;
                    MessageBox.Show(ex.Message, "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>
    /// Waits at most 8 seconds and ignores failures, timeouts and exit codes, so a caller cannot
    /// tell whether the command worked.
    /// </summary>
    static void RunHidden(string file, string args)
    {
        try
        {
            Process p = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (p != null) p.WaitForExit(8000);
        }
        catch { }
    }

    // 先把可能占着旧版本的进程关掉
    static void KillRunning(string dir)
    {
        // Kills by image name, which matches every process with that name, not just those in dir.
        RunHidden("taskkill.exe", "/f /im \"" + AppExe + "\"");
        // Single quotes are doubled to fit a PowerShell single-quoted literal, e.g. O'Neil becomes
        // O''Neil; only node processes whose executable path is under dir are stopped.
        string ps = "Get-Process node -ErrorAction SilentlyContinue | Where-Object { $_.Path -like '" + dir.Replace("'", "''") + "\\*' } | Stop-Process -Force -ErrorAction SilentlyContinue";
        RunHidden("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"" + ps + "\"");
        // Gives the stopped processes a short pause to release their file handles before the
        // directory is deleted.
        Thread.Sleep(600);
    }

    /// <summary>
    /// Defaults to true so that the "/auto" path, which never runs BeginInstall, still creates a
    /// desktop shortcut.
    /// </summary>
    static bool makeDesktop = true;

    static void DoInstall()
    {
        // The trailing backslash is trimmed so the comparison with InstallDir works, e.g.
        // "C:\pkg\" becomes "C:\pkg".
        string src = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        string dir = InstallDir;

        if (!File.Exists(Path.Combine(src, AppExe)))
            throw new Exception("找不到程序文件。请把「安装.exe」和「破军AI客户端」文件夹解压到同一处再运行。");
        // Running from the install directory would delete the source files in the step below, so
        // it is refused.
        if (string.Equals(src, dir, StringComparison.OrdinalIgnoreCase))
            throw new Exception("已经在安装目录里了，直接双击「" + AppExe + "」即可。");

        SetStatus("正在检查旧版本…");
        KillRunning(dir);

        if (Directory.Exists(dir))
        {
            // Deletes the whole old install first, so files dropped from a newer package do not
            // linger; any failure aborts with a message.
            try { Directory.Delete(dir, true); }
            catch (Exception ex) { throw new Exception("旧版本文件删不掉（可能还开着），请先退出破军AI再试：" + ex.Message); }
        }
        SetStatus("正在复制程序文件…（90 MB 左右）");
        Directory.CreateDirectory(dir);
        // Copies everything next to the installer, including the installer itself and any log,
        // which the two deletes below remove.
        CopyDir(src, dir);

        // 客户端自己的安装器没必要带上
        try { File.Delete(Path.Combine(dir, "安装.exe")); } catch { }
        // 旧的日志别一起拷过来
        try { File.Delete(Path.Combine(dir, "client.log")); } catch { }

        SetStatus("正在创建快捷方式…");
        // The uninstall script must exist before WriteRegistry points UninstallString at it.
        MakeShortcuts(dir);
        WriteUninstall(dir);
        WriteRegistry(dir);

        SetStatus("正在启动破军AI…");
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(dir, AppExe)) { WorkingDirectory = dir, UseShellExecute = true });
        }
        catch
        {
            // Fallback used only when starting the exe throws; the batch file is expected to be in
            // the copied package.
            Process.Start(new ProcessStartInfo(Path.Combine(dir, "启动.bat")) { WorkingDirectory = dir, UseShellExecute = true });
        }
    }

    /// <summary>
    /// The first loop creates each child directory before the recursion copies into it; existing
    /// files are overwritten, and empty subfolders are still created.
    /// </summary>
    static void CopyDir(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from))
            Directory.CreateDirectory(Path.Combine(to, Path.GetFileName(d)));
        foreach (string f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(from))
            CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    /// The Start Menu shortcut is always made; the desktop shortcut depends on makeDesktop.
    /// </summary>
    static void MakeShortcuts(string dir)
    {
        string target = Path.Combine(dir, AppExe);
        string icon = Path.Combine(dir, "quarera.ico");
        string lnkName = AppName + ".lnk";
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
        Directory.CreateDirectory(startMenu);
        if (makeDesktop) Shortcut(Path.Combine(desktop, lnkName), target, dir, icon);
        Shortcut(Path.Combine(startMenu, lnkName), target, dir, icon);
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding; ",0" selects the first icon in the
    /// file, and any COM failure silently skips the shortcut.
    /// </summary>
    static void Shortcut(string lnk, string target, string workdir, string icon)
    {
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type st = s.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { workdir });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { icon + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { AppName + " 客户端" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
        }
        catch { }
    }

    static void WriteUninstall(string dir)
    {
        string dirQ = dir.Replace("'", "''");
        // Builds a PowerShell wildcard literal, e.g. 'C:\...\QuareraAI\*', for the node-process
        // filter in the script.
        string likeQ = "'" + dirQ + "\\*'";
        StringBuilder cmd = new StringBuilder();
        cmd.AppendLine("@echo off");
        cmd.AppendLine("setlocal");
        cmd.AppendLine("echo.");
        cmd.AppendLine("echo   正在卸载破军AI ...");
        cmd.AppendLine("taskkill /f /im \"" + AppExe + "\" >nul 2>&1");
        cmd.AppendLine("powershell -NoProfile -Command \"Get-Process node -ErrorAction SilentlyContinue | Where-Object { $_.Path -like " + likeQ + " } | Stop-Process -Force -ErrorAction SilentlyContinue\" >nul 2>&1");
        // The desktop path is fixed when the script is written, while the Start Menu lines use
        // %APPDATA%, which cmd expands when the script runs.
        cmd.AppendLine("del /q \"" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk") + "\" >nul 2>&1");
        cmd.AppendLine("del /q \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\" + AppName + "\\" + AppName + ".lnk\" >nul 2>&1");
        cmd.AppendLine("rmdir \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\" + AppName + "\" >nul 2>&1");
        cmd.AppendLine("reg delete \"HKCU\\" + RegKey + "\" /f >nul 2>&1");
        cmd.AppendLine("echo   程序文件已删除。");
        cmd.AppendLine("echo   授权和已下载内容保留在 %USERPROFILE%\\.quarera，要彻底清理请手动删除该文件夹。");
        // The script itself lives in the directory being removed, so a detached PowerShell retries
        // the delete up to 25 times, 400 ms apart (about 10 seconds), until cmd has exited and
        // released it.
        cmd.AppendLine("start \"\" powershell -NoProfile -WindowStyle Hidden -Command \"for($i=0;$i -lt 25;$i++){ try { Remove-Item -LiteralPath '" + dirQ + "' -Recurse -Force -ErrorAction Stop; break } catch { Start-Sleep -Milliseconds 400 } }\"");
        cmd.AppendLine("exit");
        // Written in code page 936 instead of WriteAllText's default UTF-8, since the script
        // contains Chinese echo text.
        File.WriteAllText(Path.Combine(dir, "卸载" + AppName + ".cmd"), cmd.ToString(), Encoding.GetEncoding(936));
    }

    /// <summary>
    /// Creates or updates the per-user entry shown in the installed-programs list; failures are
    /// ignored and the install still counts as successful.
    /// </summary>
    static void WriteRegistry(string dir)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                k.SetValue("DisplayName", AppName + " 客户端");
                k.SetValue("DisplayVersion", "0.5.1");
                k.SetValue("Publisher", AppName);
                k.SetValue("DisplayIcon", Path.Combine(dir, "quarera.ico"));
                k.SetValue("InstallLocation", dir);
                // Quoted because the install path may contain spaces.
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, "卸载" + AppName + ".cmd") + "\"");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is given in kilobytes, so 95000 is about 93 MB.
                k.SetValue("EstimatedSize", 95000, RegistryValueKind.DWord);
            }
        }
        catch { }
    }
}
