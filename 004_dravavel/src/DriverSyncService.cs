using System;
using System.Windows.Forms;
using System.ServiceProcess;


using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Taskbar;

using dravavel.Forms;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

internal struct MSG
{
    public IntPtr hWnd;
    public UInt32 message;
    public IntPtr wParam;
    public IntPtr lParam;
    public UInt32 time;
    public POINT pt;
}

[Flags]
internal enum REGCLS : uint
{
    SINGLEUSE = 0,
    MULTIPLEUSE = 1,
    MULTI_SEPARATE = 2,
    SUSPENDED = 4,
    SURROGATE = 8
}
