/*
 * Runs the exe as a COM local server or, given regserver or unregserver, only updates its
 * registration. Main registers a ClassFactory for each class from ComClasses in suspended state,
 * resumes them together and pumps messages. Live objects and LockServer(true) calls share one
 * count. When Unlock brings that count to zero it posts WM_QUIT, GetMessage returns false, and
 * Main revokes the factories and returns.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The local COM server of this exe: registers a class factory for each COM class, runs the
/// message loop, and ends it when the last object or lock is released.
/// </summary>
internal static class ComServer
{
    private const uint CLSCTX_LOCAL_SERVER = 4;
    private const uint WM_QUIT = 0x0012;
    private const int CLASS_E_NOAGGREGATION = unchecked((int)0x80040110);
    private const int E_NOINTERFACE = unchecked((int)0x80004002);
    private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

    [DllImport("ole32.dll")]
    private static extern int CoRegisterClassObject(ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, uint dwClsContext, REGCLS flags, out uint lpdwRegister);

    [DllImport("ole32.dll")]
    private static extern int CoRevokeClassObject(uint dwRegister);

    [DllImport("ole32.dll")]
    private static extern int CoResumeClassObjects();

    [DllImport("user32.dll")]
    private static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint idThread, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Counts live objects plus client locks; it is changed only through Interlocked, as finalizers
    /// unlock from the finalizer thread.
    /// </summary>
    private static int lockCount = 0;
    /// <summary>
    /// Zero until Main runs; while it is zero, a count reaching zero posts nothing.
    /// </summary>
    private static uint mainThreadId = 0;

    public static int Lock()
    {
        return Interlocked.Increment(ref lockCount);
    }

    public static int Unlock()
    {
        int count = Interlocked.Decrement(ref lockCount);
        // The quit goes out as a thread message, so it reaches GetMessage on the main thread from
        // whatever thread unlocks. Example: with one object the count is 1; its finalizer brings
        // it to 0 and the loop ends.
        if (count == 0 && mainThreadId != 0)
            PostThreadMessage(mainThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        return count;
    }

    /// <summary>
    /// The COM classes of this exe: the COM-visible classes that keep the server alive.
    /// </summary>
    public static List<Type> ComClasses()
    {
        List<Type> classes = new List<Type>();
        foreach (Type t in Assembly.GetExecutingAssembly().GetTypes())
        {
            // IsSubclassOf leaves out ReferenceCountedObject itself, and only classes marked
            // ComVisible(true) are taken.
            if (t.IsSubclassOf(typeof(cyvavo.ReferenceCountedObject)) && t.GetCustomAttribute<ComVisibleAttribute>()?.Value == true)
                classes.Add(t);
        }
        return classes;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Accepts -RegServer, /regserver or regserver alike: "-RegServer" lowers to "-regserver"
        // and trims to "regserver". No argument gives "" and starts the server.
        string command = args.Length > 0 ? args[0].ToLowerInvariant().TrimStart('-', '/') : "";
        RegistrationServices registration = new RegistrationServices();
        if (command == "regserver")
            return registration.RegisterAssembly(Assembly.GetExecutingAssembly(), AssemblyRegistrationFlags.SetCodeBase) ? 0 : 1;
        if (command == "unregserver")
            return registration.UnregisterAssembly(Assembly.GetExecutingAssembly()) ? 0 : 1;

        mainThreadId = GetCurrentThreadId();
        List<uint> cookies = new List<uint>();
        foreach (Type t in ComClasses())
        {
            Guid clsid = t.GUID;
            uint cookie;
            // SUSPENDED keeps each factory hidden from clients until CoResumeClassObjects, so no
            // request arrives before all classes are registered. MULTIPLEUSE lets one factory
            // serve every client. A failed registration throws and ends Main before the loop
            // starts.
            int hr = CoRegisterClassObject(ref clsid, new ClassFactory(t), CLSCTX_LOCAL_SERVER, REGCLS.MULTIPLEUSE | REGCLS.SUSPENDED, out cookie);
            if (hr != 0)
                Marshal.ThrowExceptionForHR(hr);
            cookies.Add(cookie);
        }
        CoResumeClassObjects();

        // Objects unlock the server in their finalizers: collect now and then, else an idle server
        // would never see its last released object go.
        using (new Timer(_ => GC.Collect(), null, 5000, 5000))
        {
            MSG msg;
            while (GetMessage(out msg, IntPtr.Zero, 0, 0))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }

        foreach (uint cookie in cookies)
            CoRevokeClassObject(cookie);
        return 0;
    }

    /// <summary>
    /// Creates the objects of one COM class for its clients.
    /// </summary>
    private class ClassFactory : IClassFactory
    {
        private readonly Type classType;

        public ClassFactory(Type classType)
        {
            this.classType = classType;
        }

        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            if (pUnkOuter != IntPtr.Zero)
                return CLASS_E_NOAGGREGATION;
            // The object is built before riid is checked, so even on E_NOINTERFACE it has taken a
            // server lock that goes only when it is finalized.
            object instance = Activator.CreateInstance(classType);
            // A request for IUnknown or for the class's own CLSID gets the object's IUnknown; any
            // other riid must match the GUID of an interface the class implements.
            if (riid == IID_IUnknown || riid == classType.GUID)
            {
                ppvObject = Marshal.GetIUnknownForObject(instance);
                return 0;
            }
            foreach (Type itf in classType.GetInterfaces())
            {
                if (itf.GUID == riid)
                {
                    ppvObject = Marshal.GetComInterfaceForObject(instance, itf);
                    return 0;
                }
            }
            return E_NOINTERFACE;
        }

        public int LockServer(bool fLock)
        {
            if (fLock)
                Lock();
            else
                Unlock();
            return 0;
        }
    }
}
