/*
 * Registers the application as a handler for .pdf files in the Windows registry and removes that
 * registration again. It also checks whether the app is the current default, opens the system
 * default-apps UI, writes a default-associations XML file and creates shell shortcuts.
 * RegisterFileAssociation writes ProgId, extension, Applications and Capabilities keys into the
 * current-user hive, and into the machine hive if asked. UnregisterFileAssociation removes only
 * the current-user entries. Both then notify the shell that associations changed. The ProgId and
 * the ApplicationName string tie the registry keys, the RegisteredApplications value and the XML
 * file together, so they must stay in step.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

namespace Rpdf.Core.SystemIntegration;

public static partial class WindowsShellRegistrar
{
    /// <summary>
    /// Used as the extension default, the OpenWithProgids entry, the Capabilities file association
    /// and the XML ProgId; changing it leaves keys written under the old value behind.
    /// </summary>
    public const string ProgId = "Rpdf.Document";
    /// <summary>
    /// The value name under RegisteredApplications; unregistration deletes the value by this name.
    /// </summary>
    public const string AppRegKeyName = "Rpdf";

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    public static void RegisterFileAssociation(string exePath, bool forceSetProgIdValue = true, bool alsoWriteMachineIfAdmin = false)
    {
        // Throws before any registry write if the path is blank or the file does not exist.
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            throw new FileNotFoundException("找不到 Rpdf 主程序路径。", exePath);

        RegisterInHive(Registry.CurrentUser, @"Software\Classes", @"Software", exePath, forceSetProgIdValue);

        if (alsoWriteMachineIfAdmin)
        {
            // Errors while writing the machine hive, such as missing administrator rights, are
            // swallowed. The current-user registration still stands and the shell is still
            // notified.
            try
            {
                RegisterInHive(Registry.LocalMachine, @"SOFTWARE\Classes", @"SOFTWARE", exePath, forceSetProgIdValue);
            }
            catch
            {
            }
        }

        // Notifies the shell that file associations changed, passing no item pointers.
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// The same key layout is written under any hive; the callers pass class and software roots
    /// that differ only in casing.
    /// </summary>
    private static void RegisterInHive(RegistryKey root, string classesRoot, string softwareRoot, string exePath, bool forceSetDefault)
    {
        using (var progId = root.CreateSubKey($@"{classesRoot}\{ProgId}"))
        {
            progId!.SetValue("", "PDF 文档 (Rpdf)");
            progId.SetValue("FriendlyTypeName", "PDF 文档 (Rpdf)");

            using (var icon = progId.CreateSubKey("DefaultIcon"))
                icon!.SetValue("", $"\"{exePath}\",0");

            using (var openCommand = progId.CreateSubKey(@"shell\open\command"))
                openCommand!.SetValue("", $"\"{exePath}\" \"%1\"");

            using (var printCommand = progId.CreateSubKey(@"shell\print\command"))
                printCommand!.SetValue("", $"\"{exePath}\" /p \"%1\"");

            using (var printToCommand = progId.CreateSubKey(@"shell\printto\command"))
                printToCommand!.SetValue("", $"\"{exePath}\" /pt \"%1\" \"%2\"");
        }

        using (var extKey = root.CreateSubKey($@"{classesRoot}\.pdf"))
        {
            // When forceSetDefault is false, the extension's default handler is left alone and the
            // app is only listed as an Open With candidate.
            if (forceSetDefault)
                extKey!.SetValue("", ProgId);

            using var openWith = extKey!.CreateSubKey("OpenWithProgids");
            // The value carries no data; its name alone lists the ProgId.
            openWith!.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        // The Applications key uses only the file name, so two executables with the same name in
        // different folders share one entry.
        var fileName = Path.GetFileName(exePath);
        using (var appKey = root.CreateSubKey($@"{classesRoot}\Applications\{fileName}"))
        {
            appKey!.SetValue("FriendlyAppName", "Rpdf 阅读与编辑工具");
            using (var supported = appKey.CreateSubKey("SupportedTypes"))
                supported!.SetValue(".pdf", string.Empty);

            using (var command = appKey.CreateSubKey(@"shell\open\command"))
                command!.SetValue("", $"\"{exePath}\" \"%1\"");
        }

        // This hive-relative path is stored as the RegisteredApplications value, so it must name
        // the Capabilities key written just below.
        var capabilityKey = $@"{softwareRoot}\Rpdf\Capabilities";
        using (var capKey = root.CreateSubKey(capabilityKey))
        {
            capKey!.SetValue("ApplicationName", "Rpdf");
            capKey.SetValue("ApplicationDescription", "纯自研哑光肤感 PDF 阅读、Word 修改、Excel 转换与打印工具");
            using (var fileAssoc = capKey.CreateSubKey("FileAssociations"))
                fileAssoc!.SetValue(".pdf", ProgId);
        }

        using (var regApps = root.CreateSubKey($@"{softwareRoot}\RegisteredApplications"))
            regApps!.SetValue(AppRegKeyName, capabilityKey);
    }

    /// <summary>
    /// Only the current-user hive is touched, so machine-hive entries stay in place. Missing keys
    /// and values are tolerated, so repeating the call changes nothing except sending the
    /// notification again.
    /// </summary>
    public static void UnregisterFileAssociation(string exePath)
    {
        TryDeleteTree(Registry.CurrentUser, @"Software\Classes\" + ProgId);
        TryDeleteTree(Registry.CurrentUser, @"Software\Rpdf");
        var fileName = Path.GetFileName(exePath);
        TryDeleteTree(Registry.CurrentUser, $@"Software\Classes\Applications\{fileName}");

        using (var regApps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", writable: true))
            regApps?.DeleteValue(AppRegKeyName, throwOnMissingValue: false);

        using (var extKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf\OpenWithProgids", writable: true))
            extKey?.DeleteValue(ProgId, throwOnMissingValue: false);

        using (var pdfKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf", writable: true))
        {
            // The extension default is cleared only while it still names this ProgId, so a handler
            // chosen since registration is kept.
            if (pdfKey?.GetValue("") is string val && val == ProgId)
                pdfKey.DeleteValue("", throwOnMissingValue: false);
        }

        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// The per-user UserChoice ProgId decides when present; only if it is missing or empty does the
    /// merged ClassesRoot default decide. Both checks ignore case, and any registry exception
    /// yields false.
    /// </summary>
    public static bool IsRpdfRegisteredDefaultForPdf()
    {
        try
        {
            using var userChoice = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
            string? currentProgId = userChoice?.GetValue("ProgId") as string;
            if (!string.IsNullOrEmpty(currentProgId))
                return string.Equals(currentProgId, ProgId, StringComparison.OrdinalIgnoreCase);

            using var classesPdf = Registry.ClassesRoot.OpenSubKey(".pdf");
            return string.Equals(classesPdf?.GetValue("") as string, ProgId, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static bool TryLaunchSystemDefaultAppsPrompt()
    {
        try
        {
            // 优先尝试传统弹窗
            if (TryShowAppAssocUI(AppRegKeyName))
                return true;

            // 回退机制：直接唤起设置页的默认应用面板
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true });
            // True only means that a prompt or settings page was launched, not that the user
            // picked this app; any exception from either path yields false.
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Overwrites any existing file of the same name. The ApplicationName inside must match the
    /// Capabilities ApplicationName.
    /// </summary>
    public static string WriteDefaultAppAssociationsXml(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "DefaultAppAssociations.xml");

        var xml = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<DefaultAssociations>\n  <Association Identifier=\".pdf\" ProgId=\"{ProgId}\" ApplicationName=\"Rpdf\" />\n</DefaultAssociations>";
        // Lines are separated by a bare \n, and Encoding.UTF8 makes File.WriteAllText write a
        // byte-order mark first.
        File.WriteAllText(path, xml, Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// Creates the shortcut's folder, then sets the target, the working directory (the target's
    /// folder), the description and icon index 0, and saves the link through IPersistFile.
    /// </summary>
    public static void CreateShortcut(string shortcutPath, string targetPath, string description)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var link = (IShellLinkW)new CShellLink();
        link.SetPath(targetPath);
        link.SetWorkingDirectory(Path.GetDirectoryName(targetPath)!);
        link.SetDescription(description);
        link.SetIconLocation(targetPath, 0);
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, false);
        // Releases the runtime callable wrapper at once rather than leaving it for finalization.
        if (Marshal.IsComObject(link))
            Marshal.ReleaseComObject(link);
    }

    /// <summary>
    /// Removes the key with all its subkeys; a missing key and any other error are ignored.
    /// </summary>
    private static void TryDeleteTree(RegistryKey root, string subKey)
    {
        try
        {
            root.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// COM interop maps these methods to vtable slots by position, so their order must stay exactly
    /// as declared. The unused getters are there to keep the later slots aligned.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, int fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
        void Resolve(IntPtr hwnd, int fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
