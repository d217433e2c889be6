using System.Runtime.InteropServices;

namespace Rpdf.Core.SystemIntegration;

public static partial class WindowsShellRegistrar
{
    /// <summary>
    /// Opens the shell's own dialog for choosing which file types an application registered under
    /// RegisteredApplications opens. Any failure, a missing class or a failing HRESULT, answers
    /// false so the caller can fall back to the Settings page.
    /// </summary>
    private static bool TryShowAppAssocUI(string appRegName)
    {
        object? ui = null;
        try
        {
            ui = new CApplicationAssociationRegistrationUI();
            int hr = ((IApplicationAssociationRegistrationUI)ui).LaunchAdvancedAssociationUI(appRegName);
            return hr >= 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (ui != null && Marshal.IsComObject(ui))
                Marshal.ReleaseComObject(ui);
        }
    }

    /// <summary>The shell's ShellLink coclass, used through IShellLinkW and IPersistFile.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class CShellLink
    {
    }

    /// <summary>The ApplicationAssociationRegistrationUI coclass.</summary>
    [ComImport, Guid("1968106d-f3b5-44cf-890e-116fcb9ecef1")]
    private class CApplicationAssociationRegistrationUI
    {
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("1f76a169-f994-40ac-8fc8-0959e8874710")]
    private interface IApplicationAssociationRegistrationUI
    {
        [PreserveSig]
        int LaunchAdvancedAssociationUI([MarshalAs(UnmanagedType.LPWStr)] string pszAppRegName);
    }
}
