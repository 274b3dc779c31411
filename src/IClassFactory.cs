/*
 * Declares the standard COM class-factory interface; PreserveSig makes both methods return their
 * HRESULT as an int instead of throwing.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[Guid("00000001-0000-0000-C000-000000000046")]
[ComImport, ComVisible(false), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IClassFactory
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int CreateInstance(IntPtr pUnkOuter, ref Guid riid,
        out IntPtr ppvObject);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int LockServer(bool fLock);
}
