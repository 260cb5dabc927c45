using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace dao4syncgdoc.Host
{
    /// <summary>
    /// Does the installed host's part: lays out its folders, creates GogDocSync and runs the calls
    /// read from standard input, one a line: the method's name and its in-arguments separated by |.
    /// Prints the return value and each ref value.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Directory.CreateDirectory(Environment.ExpandEnvironmentVariables("%AppData%\\DAO4Sync Docs Edition\\"));
            string local = Environment.ExpandEnvironmentVariables("%LocalAppData%\\DAO4Sync Docs Edition\\");
            Directory.CreateDirectory(local);
            File.WriteAllText(local + "empty.txt", "");

            IMyDAOGogDataSync sync = new GogDocSync();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split('|');
                MethodInfo method = typeof(IMyDAOGogDataSync).GetMethod(parts[0]);
                if (method == null)
                {
                    if (parts[0] != "")
                        Console.WriteLine("unknown call: " + parts[0]);
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[parameters.Length];
                int next = 1;
                for (int i = 0; i < parameters.Length; i++)
                {
                    string text = parameters[i].ParameterType.IsByRef || next >= parts.Length ? "" : parts[next++];
                    args[i] = parameters[i].ParameterType == typeof(bool) ? (object)(text.ToLower() == "true") : text;
                }
                try
                {
                    object ret = method.Invoke(sync, args);
                    if (method.ReturnType != typeof(void))
                        Console.WriteLine(ret);
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        if (parameters[i].ParameterType.IsByRef)
                            Console.WriteLine(parameters[i].Name + ": " + args[i]);
                    }
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine("exception: " + e.InnerException.Message);
                }
            }
        }
    }
}
