/*
 * Creates a shell shortcut by calling COM through raw vtable function pointers: make a ShellLink,
 * set its target and folder, query IPersistFile, save, then release both interfaces.
 */
using System.Runtime.InteropServices;

namespace Dalsatec.Launcher;

public static unsafe partial class Shortcut
{
    /// <summary>Writes a .lnk at <paramref name="lnk"/> to <paramref name="exe"/> through IShellLinkW and
    /// IPersistFile (their vtables, by slot); a failing HRESULT throws.</summary>
    static void Create(string lnk, string exe)
    {
        Marshal.ThrowExceptionForHR(WindowApi.CoCreateInstance(ref CLSID_ShellLink, IntPtr.Zero, 1 /*CLSCTX_INPROC_SERVER*/, ref IID_IShellLinkW, out var link));
        IntPtr file = IntPtr.Zero;
        try
        {
            // A COM object's first field points to its vtable, indexed here by slot.
            IntPtr* v = *(IntPtr**)link;
            // Pinning gives the native calls stable pointers to the strings' characters.
            fixed (char* target = exe, dir = Path.GetDirectoryName(exe) ?? "")
            {
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, char*, int>)v[20])(link, target));  // SetPath
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, char*, int>)v[9])(link, dir));     // SetWorkingDirectory
            }
            Guid iid = IID_IPersistFile;
            Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)v[0])(link, &iid, &file));  // QueryInterface
            IntPtr* pf = *(IntPtr**)file;
            fixed (char* path = lnk)
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<IntPtr, char*, int, int>)pf[6])(file, path, 1));  // Save
        }
        finally
        {
            // Slot 2 is Release; file is released only if QueryInterface set it.
            if (file != IntPtr.Zero) ((delegate* unmanaged[Stdcall]<IntPtr, uint>)(*(IntPtr**)file)[2])(file);
            ((delegate* unmanaged[Stdcall]<IntPtr, uint>)(*(IntPtr**)link)[2])(link);
        }
    }
}
