/*
 * Creates a .lnk shortcut through the shell's COM link object. A CShellLink instance is cast to
 * IShellLinkW to set the target, working folder, description and icon, then cast to IPersistFile
 * to write the file. The interface methods are declared in vtable order, so none may be removed or
 * reordered, not even the unused getters.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace WeltaTro;

/// <summary>
/// COM interop for creating Windows shortcut (.lnk) files. Hand-written
/// instead of referencing an interop assembly so the tool needs nothing but
/// the .NET runtime.
/// </summary>
internal static class ShellLink
{
    public static void Create(string linkPath, string targetPath, string arguments,
                              string workingDirectory, string description, string iconPath)
    {
        var link = (IShellLinkW)new CShellLink();
        // Arguments and icon are set only when they are non-empty. The icon is the first one in
        // the given file (index 0).
        try {
            link.SetPath(targetPath);
            if (!string.IsNullOrEmpty(arguments)) link.SetArguments(arguments);
            link.SetWorkingDirectory(workingDirectory);
            link.SetDescription(description);
            if (!string.IsNullOrEmpty(iconPath)) link.SetIconLocation(iconPath, 0);

            var persist = (IPersistFile)link;
            // Save writes the .lnk at linkPath, whose parent folder the caller creates first.
            persist.Save(linkPath, fRemember: true);
        } finally {
            // Releases the COM object even when a setter or Save throws.
            Marshal.FinalReleaseComObject(link);
        }
    }
}

// -- ShellLink (the shell's link object) ------------------------------

[ComImport]
[Guid("00021401-0000-0000-C000-000000000046")]
internal class CShellLink
{
}

// -- IShellLinkW -------------------------------------------------------

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("000214F9-0000-0000-C000-000000000046")]
internal interface IShellLinkW
{
    /// <summary>
    /// The getters stay declared only to keep the later methods at their vtable slots.
    /// </summary>
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
    void GetIDList(out IntPtr ppidl);
    void SetIDList(IntPtr pidl);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
    void GetHotkey(out short pwHotkey);
    void SetHotkey(short wHotkey);
    void GetShowCmd(out int piShowCmd);
    void SetShowCmd(int iShowCmd);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
    void Resolve(IntPtr hwnd, uint fFlags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}
