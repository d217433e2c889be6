/*
 * Handles startup for the Rpdf setup program, choosing by command-line switch whether to wait for
 * another process, uninstall, install silently, or show the wizard window. SetupEngine does the
 * actual work. Install unpacks the embedded payload.zip into a folder and copies the running exe
 * there as RpdfUninstall.exe. It then writes shortcuts, a per-user Add/Remove Programs entry and
 * PDF associations through WindowsShellRegistrar. That entry's UninstallString runs the copied exe
 * with /uninstall, which comes back through OnStartup into Uninstall. Uninstall reads
 * InstallLocation from the same entry to find the folder, then removes only the files it knows the
 * install wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Rpdf.Core.SystemIntegration;

namespace Rpdf.Setup;

/// <summary>
/// 支持图形与静默（无窗口）安装/卸载双模式。
/// <list type="bullet">
/// <item><c>RpdfSetup.exe</c> 无参数 → 弹出原生 WPF 安装向导</item>
/// <item><c>RpdfSetup.exe /silent</c> 或 <c>/s</c> → 全静默安装（托盘/自动化）</item>
/// <item><c>RpdfSetup.exe /uninstall</c> 或 <c>/u</c> → 卸载并清理系统注册</item>
/// </list>
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Switches are matched whole and case-insensitively at any position. When both /uninstall
        // and /silent are given, the uninstall branch runs and /silent only suppresses its message
        // boxes.
        bool silentArg = e.Args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase)
                                      || a.Equals("/s", StringComparison.OrdinalIgnoreCase));
        bool uninstallArg = e.Args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)
                                         || a.Equals("/u", StringComparison.OrdinalIgnoreCase));
        bool relaunchArg = e.Args.Any(a => a.Equals("/relaunch", StringComparison.OrdinalIgnoreCase));
        int? waitPid = null;
        // The loop stops one short of the end, so a trailing /wait-pid with no value is ignored.
        // Non-numeric or non-positive values are skipped and the search goes on. For example,
        // "/wait-pid 1234 /silent" gives waitPid 1234.
        for (int i = 0; i + 1 < e.Args.Length; i++)
        {
            if (e.Args[i].Equals("/wait-pid", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(e.Args[i + 1], out int p) && p > 0)
            {
                waitPid = p;
                break;
            }
        }

        // Waits at most 12 seconds and then continues whether or not the process exited.
        // GetProcessById throws when no such process runs, and that is caught so setup proceeds at
        // once.
        if (waitPid.HasValue)
        {
            try
            {
                using var proc = Process.GetProcessById(waitPid.Value);
                proc.WaitForExit(12000);
            }
            catch { /* 已退出 */ }
        }

        // Exit code is 0 on success and 1 on failure, and in silent mode no dialog is shown either
        // way.
        if (uninstallArg)
        {
            try
            {
                SetupEngine.Uninstall();
                if (!silentArg)
                    MessageBox.Show("Rpdf 已从您的计算机中干净卸载。", "Rpdf 卸载程序",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                if (!silentArg)
                    MessageBox.Show($"卸载过程中出错：{ex.Message}", "Rpdf 卸载程序",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
            return;
        }

        if (silentArg)
        {
            try
            {
                // Silent install always uses the default folder, creates the desktop shortcut,
                // sets Rpdf as PDF reader and never opens the system prompt. Errors go to stderr
                // with exit code 1.
                SetupEngine.Install(SetupEngine.DefaultInstallDir,
                    createDesktopShortcut: true, setDefaultPdfReader: true, launchSystemPrompt: false);
                // With /relaunch, the installed Rpdf.exe is started through the shell, but only if
                // it exists after install.
                if (relaunchArg)
                {
                    string exePath = SetupEngine.InstalledExePath(SetupEngine.DefaultInstallDir);
                    if (File.Exists(exePath))
                        Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true });
                }
                Shutdown(0);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RpdfSetup 静默安装失败: " + ex.Message);
                Shutdown(1);
            }
            return;
        }

        // 图形向导模式
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Under OnMainWindowClose, closing this window ends the application.
        var window = new SetupWindow();
        MainWindow = window;
        window.Show();
    }
}

/// <summary>
/// 静默/图形安装引擎：资源解压、桌面快捷方式、卸载注册表与系统文件关联。
/// </summary>
public static class SetupEngine
{
    /// <summary>
    /// Per-user folder, LocalApplicationData\Programs\Rpdf. Uninstall falls back to it when the
    /// registry entry has no InstallLocation.
    /// </summary>
    public static string DefaultInstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Rpdf");

    public static string InstalledExePath(string installDir) => Path.Combine(installDir, "Rpdf.exe");

    /// <summary>
    /// 从内嵌 <c>payload.zip</c> 解压到安装目录，并可选写入快捷方式与系统 PDF 打开/打印关联。
    /// </summary>
    public static void Install(string installDir, bool createDesktopShortcut, bool setDefaultPdfReader, bool launchSystemPrompt)
    {
        Directory.CreateDirectory(installDir);

        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        // With no payload.zip resource this throws before anything but the empty install folder is
        // created.
        string resName = PayloadResourceName(asm)
            ?? throw new InvalidOperationException("安装包内未嵌入 payload.zip，请先通过 build.ps1 打包发布。");

        // The resource stream is opened inside the lambda so each retry reads the zip from the
        // start. overwriteFiles lets a reinstall replace existing files.
        RetryIo(() =>
        {
            using var stream = asm.GetManifestResourceStream(resName)
                ?? throw new InvalidOperationException("无法读取内嵌安装包资源。");
            using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
            archive.ExtractToDirectory(installDir, overwriteFiles: true);
        });

        string exePath = InstalledExePath(installDir);
        // The payload must hold Rpdf.exe at its root; otherwise this throws with the extracted
        // files left in place.
        if (!File.Exists(exePath))
            throw new FileNotFoundException("解压后未找到 Rpdf.exe。", exePath);

        string uninstallerPath = Path.Combine(installDir, "RpdfUninstall.exe");
        string? selfExe = Environment.ProcessPath;
        // Skipped when ProcessPath is unknown or when setup already runs from the uninstaller
        // path, since a file cannot be copied onto itself.
        if (!string.IsNullOrWhiteSpace(selfExe)
            && File.Exists(selfExe)
            && !string.Equals(selfExe, uninstallerPath, StringComparison.OrdinalIgnoreCase))
        {
            RetryIo(() => File.Copy(selfExe, uninstallerPath, overwrite: true));
        }

        if (createDesktopShortcut)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            WindowsShellRegistrar.CreateShortcut(Path.Combine(desktop, "Rpdf.lnk"), exePath, "Rpdf 哑光极简 PDF 阅读与编辑工具");
        }

        // 开始菜单
        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Rpdf");
        // The Start menu shortcut is created whatever createDesktopShortcut says; Uninstall
        // deletes this whole Rpdf folder.
        WindowsShellRegistrar.CreateShortcut(Path.Combine(startMenu, "Rpdf.lnk"), exePath, "Rpdf 哑光极简 PDF 工具");

        // 写入添加/删除程序注册表项（当前用户，无需管理员权限）
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rpdf"))
        {
            key.SetValue("DisplayName", "Rpdf — 纯自研极简 PDF 工具");
            key.SetValue("DisplayVersion", "1.0.0");
            key.SetValue("Publisher", "Rpdf Project");
            // InstallLocation is what Uninstall reads back to locate the files, and
            // UninstallString routes Windows' uninstall action into App's /uninstall branch.
            key.SetValue("InstallLocation", installDir);
            key.SetValue("DisplayIcon", $"\"{exePath}\",0");
            key.SetValue("UninstallString", $"\"{uninstallerPath}\" /uninstall");
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        }

        // The association XML is written even when setDefaultPdfReader is false; Uninstall lists
        // DefaultAppAssociations.xml among the files to delete.
        WindowsShellRegistrar.WriteDefaultAppAssociationsXml(installDir);

        if (setDefaultPdfReader)
        {
            // Machine-wide entries are requested only when the process is in the Administrators
            // role; IsAdministrator returns false on any error.
            WindowsShellRegistrar.RegisterFileAssociation(exePath, forceSetProgIdValue: true, alsoWriteMachineIfAdmin: IsAdministrator());
            if (launchSystemPrompt && !WindowsShellRegistrar.IsRpdfRegisteredDefaultForPdf())
                WindowsShellRegistrar.TryLaunchSystemDefaultAppsPrompt();
        }
    }

    /// <summary>清理关联、快捷方式、卸载项与程序文件。</summary>
    public static void Uninstall()
    {
        // A non-blank InstallLocation overrides the default folder; a missing key or value keeps
        // DefaultInstallDir.
        string installDir = DefaultInstallDir;
        using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rpdf"))
        {
            if (regKey?.GetValue("InstallLocation") is string loc && !string.IsNullOrWhiteSpace(loc))
                installDir = loc;
        }

        WindowsShellRegistrar.UnregisterFileAssociation(InstalledExePath(installDir));

        try
        {
            // Failure here is ignored so shortcuts and files are still removed.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Rpdf", throwOnMissingSubKey: false);
        }
        catch { }

        // 桌面快捷方式
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string desktopLink = Path.Combine(desktop, "Rpdf.lnk");
        if (File.Exists(desktopLink)) File.Delete(desktopLink);

        string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Rpdf");
        // Recursive delete also removes anything else placed in the Start menu Rpdf folder.
        if (Directory.Exists(startMenu)) Directory.Delete(startMenu, recursive: true);

        if (Directory.Exists(installDir))
        {
            // 只删除安装时写入的文件（payload.zip 的条目、卸载程序与关联 XML），目录清空后才删除；
            // 用户放在同一目录中的其他文件保留。如果自身正在运行则无法删除自身，交给关联的外部进程清理
            string? selfPath = Environment.ProcessPath;
            // The delete list is these two names plus every entry name of the embedded payload.
            // Without a payload resource, only the two names are removed.
            var installedFiles = new List<string> { "RpdfUninstall.exe", "DefaultAppAssociations.xml" };
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            string? resName = PayloadResourceName(asm);
            if (resName != null)
            {
                using var stream = asm.GetManifestResourceStream(resName)!;
                using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
                installedFiles.AddRange(archive.Entries.Select(entry => entry.FullName));
            }
            // Trailing separators are trimmed so the length test below stops at the install
            // folder. For root "C:\A\Rpdf" and file "C:\A\Rpdf\x\y.dll", "C:\A\Rpdf\x" is longer
            // and goes if empty, while "C:\A\Rpdf" has equal length and ends the loop.
            string root = Path.GetFullPath(installDir).TrimEnd('\\', '/');
            foreach (string file in installedFiles.Select(f => Path.GetFullPath(Path.Combine(root, f))))
            {
                // The running exe is skipped because it cannot delete itself while running.
                if (File.Exists(file) && !string.Equals(file, selfPath, StringComparison.OrdinalIgnoreCase))
                    File.Delete(file);
                // A folder the payload made goes once it is empty, and so does each parent below
                // the install folder that it leaves empty.
                for (string? dir = Path.GetDirectoryName(file);
                     dir != null && dir.Length > root.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any();
                     dir = Path.GetDirectoryName(dir))
                    Directory.Delete(dir);
            }
            // This applies when the uninstaller runs from inside the install folder, as through
            // UninstallString; a later cleanup then deletes it and the folder.
            if (!string.IsNullOrWhiteSpace(selfPath) && selfPath.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
            {
                // 启动一个独立的 cmd 命令行来延迟删除（退出后自动清理）
                var cleanup = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/v:on /c timeout /t 2 /nobreak >nul & del /f /q \"!RPDF_UNINSTALL_EXE!\" & rmdir \"!RPDF_UNINSTALL_DIR!\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The paths reach cmd through environment variables expanded with delayed expansion
                // (!...!) so quotes or ampersands in them are not parsed as command syntax; the
                // two-second timeout gives this process time to exit and release its own exe. rmdir
                // without /s removes the directory only when nothing else is left in it.
                cleanup.Environment["RPDF_UNINSTALL_EXE"] = Path.Combine(installDir, "RpdfUninstall.exe");
                cleanup.Environment["RPDF_UNINSTALL_DIR"] = installDir;
                Process.Start(cleanup);
            }
            else if (!Directory.EnumerateFileSystemEntries(installDir).Any())
            {
                // Otherwise the folder is removed only if nothing is left in it, keeping user
                // files.
                Directory.Delete(installDir);
            }
        }
    }

    /// <summary>
    /// Matched by suffix because manifest resource names carry a prefix; returns null when absent.
    /// </summary>
    private static string? PayloadResourceName(System.Reflection.Assembly asm) =>
        asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs at most five attempts with 300 ms between them, about 1.2 s of waiting in all. Only
    /// IOException is retried; on the fifth attempt the filter is false, so that exception
    /// propagates. Any other exception propagates at once.
    /// </summary>
    private static void RetryIo(Action action)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                Thread.Sleep(300);
            }
        }
    }

    private static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }
}
