// Plays Revit's part: reads a .addin manifest (the first one beside this program, or the path given), loads each
// command's assembly, creates the command and calls Execute, as Revit does when a user runs the command.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var hostDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var manifestPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.GetFiles(hostDirectory, "*.addin").FirstOrDefault();
            if (manifestPath == null)
            {
                Console.Error.WriteLine("No .addin manifest found in " + hostDirectory);
                return 2;
            }

            var exitCode = 0;
            foreach (var addIn in XDocument.Load(manifestPath).Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Command"))
            {
                // A relative assembly path is taken from the manifest's folder.
                var assemblyPath = Path.Combine(Path.GetDirectoryName(manifestPath), (string)addIn.Element("Assembly"));
                var className = (string)addIn.Element("FullClassName");
                Console.WriteLine($"Running {className} from {assemblyPath}");

                var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true));
                string message = null;
                var result = command.Execute(new ExternalCommandData(), ref message, elements: null); // nothing is selected in this host
                Console.WriteLine($"Result: {result}");
                if (message != null)
                    Console.WriteLine($"Message: {message}");
                if (result != Result.Succeeded)
                    exitCode = 1;
            }
            return exitCode;
        }
    }
}
