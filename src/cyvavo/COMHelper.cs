using System;
using System.Reflection;
using Microsoft.Win32;

namespace cyvavo
{
    /// <summary>
    /// Called from the [ComRegisterFunction] methods while regasm registers the assembly: turns
    /// the in-process registration of a class into a local server one pointing at this exe.
    /// </summary>
    public static class COMHelper
    {
        public static void RegasmRegisterLocalServer(Type t)
        {
            using (RegistryKey keyCLSID = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + t.GUID.ToString("B"), true))
            {
                keyCLSID.DeleteSubKeyTree("InprocServer32", false);
                using (RegistryKey subkey = keyCLSID.CreateSubKey("LocalServer32"))
                {
                    subkey.SetValue("", Assembly.GetExecutingAssembly().Location, RegistryValueKind.String);
                }
            }
        }

        public static void RegasmUnregisterLocalServer(Type t)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + t.GUID.ToString("B"), false);
        }
    }
}
