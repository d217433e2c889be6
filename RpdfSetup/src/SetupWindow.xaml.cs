/*
 * Runs the graphical install through one action button that first installs and then launches Rpdf.
 * A click reads the folder and checkbox choices, runs SetupEngine.Install on a background thread
 * with the system prompt off, and then, back on the UI thread, may open the system default-apps
 * prompt. _installed switches what the next click does.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Rpdf.Core.SystemIntegration;

namespace Rpdf.Setup;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Applied once the native handle exists; the return value is ignored and exceptions swallowed,
    /// so the window still shows if the call fails.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Set only after a successful install; afterwards a click launches _installedExe and closes.
    /// </summary>
    private bool _installed;
    private string _installedExe = string.Empty;

    public SetupWindow()
    {
        InitializeComponent();
        TxtInstallDir.Text = SetupEngine.DefaultInstallDir;

        SourceInitialized += (_, _) =>
        {
            try
            {
                int rounded = 2;
                var hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    DwmSetWindowAttribute(hwnd, 33, ref rounded, 4);
                }
            }
            catch { }
        };
    }

    private async void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        if (_installed)
        {
            if (File.Exists(_installedExe))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_installedExe) { UseShellExecute = true });
            Close();
            return;
        }

        // A blank entry falls back to the default per-user folder.
        string dir = TxtInstallDir.Text.Trim();
        if (string.IsNullOrWhiteSpace(dir))
            dir = SetupEngine.DefaultInstallDir;

        // Read here on the UI thread because WPF controls cannot be read inside Task.Run.
        bool desktop = ChkDesktopShortcut.IsChecked == true;
        bool setDefault = ChkSetDefaultPdf.IsChecked == true;

        // Disabled so a second click cannot start a parallel install; re-enabled on both success
        // and failure.
        BtnAction.IsEnabled = false;
        StatusText.Text = "正在释放程序并注册 Windows PDF 关联...";

        try
        {
            await Task.Run(() =>
            {
                SetupEngine.Install(dir, createDesktopShortcut: desktop,
                    setDefaultPdfReader: setDefault,
                    launchSystemPrompt: false);
            });

            _installedExe = SetupEngine.InstalledExePath(dir);
            _installed = true;

            // The prompt opens only when the user asked for default and Rpdf is not yet registered
            // as default.
            if (setDefault && !WindowsShellRegistrar.IsRpdfRegisteredDefaultForPdf())
                WindowsShellRegistrar.TryLaunchSystemDefaultAppsPrompt();

            StatusText.Text = $"安装完成！已安装到 {dir} 并已写入系统 PDF 打开与打印关联。";
            BtnAction.Content = "立即启动 Rpdf";
            BtnAction.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // _installed stays false, so the next click retries the install.
            StatusText.Text = $"安装失败：{ex.Message}";
            BtnAction.IsEnabled = true;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
