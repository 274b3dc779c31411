using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Plays the COM client here, where there is no COM runtime: creates a COM class of Backend.exe
/// by its CLSID, reads lines "Method arg arg ..." from standard input, calls that method of the
/// class's COM interface with the arguments converted to its parameter types, and prints every
/// ref value after each call. An argument with spaces goes in double quotes; "" is empty.
/// </summary>
internal static class Example
{
    private static readonly Dictionary<string, string> CLSIDS = new Dictionary<string, string>
    {
        { "sync", "5E2C9B14-3D7A-4F08-8A6E-1C4B7D9F2A35" },
        { "webdav", "821D5D01-DBCA-46F2-AD02-0701EB14FD45" },
        { "s3", "6B8B5802-75A4-4DA6-9AB1-476FDDA4AF43" },
        { "google", "E080B09B-5D96-4588-9E50-0CE1DD7F3ABE" },
    };

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length != 1 || !CLSIDS.ContainsKey(args[0]))
        {
            Console.Error.WriteLine("usage: Example.exe sync|webdav|s3|google < calls");
            return 2;
        }
        Guid clsid = new Guid(CLSIDS[args[0]]);
        Type comClass = Array.Find(typeof(cyvavo.ReferenceCountedObject).Assembly.GetTypes(), t => t.GUID == clsid && t.IsClass);
        Type comInterface = Array.Find(comClass.GetInterfaces(), i => i.GetCustomAttribute<ComVisibleAttribute>()?.Value == true);
        object instance = Activator.CreateInstance(comClass);

        string line;
        while ((line = ReadLine()) != null)
        {
            List<string> words = new List<string>();
            foreach (Match m in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
                words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            if (words.Count == 0 || words[0].StartsWith("#"))
                continue;
            MethodInfo method = comInterface.GetMethod(words[0]);
            if (method == null)
            {
                Console.WriteLine(words[0] + ": no such method");
                continue;
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
                string word = i + 1 < words.Count ? words[i + 1] : (type == typeof(string) ? "" : Activator.CreateInstance(type).ToString());
                values[i] = Convert.ChangeType(word, type);
            }
            Console.WriteLine(method.Name);
            try
            {
                method.Invoke(instance, values);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("  exception: " + e.InnerException);
            }
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].ParameterType.IsByRef)
                    Console.WriteLine("  " + parameters[i].Name + " = " + values[i]);
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads the next line while this thread's messages flow, as the COM server's message loop
    /// (ComServer.Main) runs between calls: a form a call showed non-modally is drawn and answers.
    /// </summary>
    private static string ReadLine()
    {
        Task<string> read = Task.Run(() => Console.ReadLine());
        while (!read.Wait(20))
            Application.DoEvents();
        return read.Result;
    }
}
