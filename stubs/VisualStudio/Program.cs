// The stand-in for Visual Studio (devenv.exe): loads the add-in, prints its menu, runs one of its
// commands on files of a project, writes the project back and prints its items.
// Usage: devenv.exe PROJECT.csproj [COMMAND FILE...]
using System;
using System.Linq;
using EnvDTE;

namespace VisualStudio
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: devenv.exe PROJECT.csproj [COMMAND FILE...]");
                return 2;
            }
            var host = new Host(args[0]);
            Console.WriteLine("Code Generation");
            foreach (string caption in host.Menu())
                Console.WriteLine("  " + caption);
            if (args.Length > 1)
            {
                try
                {
                    var status = host.Run(args[1], args.Skip(2).ToArray());
                    if (status == null)
                        Console.WriteLine("{0}: no such command", args[1]);
                    else if (!status.Value.HasFlag(vsCommandStatus.vsCommandStatusEnabled))
                        Console.WriteLine("{0}: not enabled", args[1]);
                }
                catch (Exception x)
                {
                    Console.WriteLine("{0} failed: {1}", args[1], x);
                }
            }
            host.Close();
            Console.WriteLine(host.Project.FullName);
            foreach (var item in host.Project.TopItems)
                Print(item, "  ");
            return 0;
        }

        private static void Print(Item item, string indent)
        {
            Console.WriteLine(indent + item.Include);
            foreach (var child in item.Children)
                Print(child, indent + "  ");
        }
    }
}
