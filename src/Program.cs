/*
 * Parses the command-line arguments, then registers or unregisters each named assembly in a
 * collection plan XML file through RegUtil. Any failure prints only the exception message and sets
 * exit code 1. Assemblies handled before the failure keep their changes.
 */
using System.Collections.Generic;

namespace System.Diagnostics.IntelliTrace
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                Console.Out.WriteLine(@"IntelliTrace registration utility (RegUtil)");
                var assemblies = new List<string>();
                string file = null;
                bool register = true;
                foreach (string arg in args)
                {
                    // Flags may appear anywhere among the arguments, since all of them are read
                    // before any assembly is processed. Any argument beginning with /u switches
                    // every listed assembly to removal.
                    if (arg.StartsWith("/plan:"))
                        file = arg.Substring(6);
                    else if (arg.StartsWith("/u"))
                        register = false;
                    else
                        assemblies.Add(arg);
                }

                // The default plan is resolved before any assembly is loaded, so a missing plan
                // fails the run even when no assembly is given.
                if (file == null)
                    file = RegUtil.VisualStudioCollectionPlanFile;

                foreach (string name in assemblies)
                {
                    Reflection.Assembly assembly = Reflection.Assembly.LoadFrom(name);
                    if (register)
                    {
                        RegUtil.Register(assembly, file);
                        Console.WriteLine(@"Registration complete. Restart Visual Studio to apply changes");
                    }
                    else
                        RegUtil.Unregister(assembly, file);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
