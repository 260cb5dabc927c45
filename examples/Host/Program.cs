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
            GogDocSync sync = new GogDocSync();
            Directory.CreateDirectory(HostFolder(sync, "APP_TEMP_DIR"));
            string local = HostFolder(sync, "LOCAL_APP_TEMP_DIR");
            Directory.CreateDirectory(local);
            File.WriteAllText(local + "empty.txt", "");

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

        /// <summary>A folder of the host's as GogDocSync names it in a private field, expanded.</summary>
        private static string HostFolder(GogDocSync sync, string field)
        {
            FieldInfo name = typeof(GogDocSync).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance);
            return Environment.ExpandEnvironmentVariables((string)name.GetValue(sync));
        }
    }
}
