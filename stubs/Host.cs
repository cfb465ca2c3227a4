// Stands in for the host program: opens a plain-text design file, loads the add-in as the host
// does and runs the key-ins typed on standard input, one a line, against its commands.xml.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Bentley.DgnPlatformNET;

namespace Bentley.MstnPlatformNET
{
    public static class Host
    {
        // Usage: Host <design file> <add-in assembly> [arguments of the add-in's Run]
        public static int Main(string[] args)
        {
            Session.Instance.ActiveFile = new DgnFile(args[0]);
            AddIn addIn = Load(Assembly.LoadFrom(args[1]), args.Skip(2).ToArray());
            for (string line; addIn != null && (line = Console.ReadLine()) != null; Session.Instance.ActiveFile.Save())
            {
                Keyin(addIn, line);
            }
            addIn?.Unload();
            Session.Instance.ActiveFile = null;
            return addIn == null ? 1 : 0;
        }

        // Creates the class marked [AddIn] through its private (IntPtr) constructor; null unless Run returns 0.
        public static AddIn Load(Assembly assembly, string[] commandLine)
        {
            Type type = assembly.GetTypes().Single(t => t.IsDefined(typeof(AddInAttribute), false));
            var addIn = (AddIn)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero }, null);
            return addIn.Load(commandLine) == 0 ? addIn : null;
        }

        // Calls the Function of the KeyinHandler that the line starts with, handing on the rest of the line.
        public static void Keyin(AddIn addIn, string line)
        {
            Assembly assembly = addIn.GetType().Assembly;
            var table = XDocument.Load(assembly.GetManifestResourceStream("commands.xml"));
            foreach (XElement handler in table.Descendants("KeyinHandler"))
            {
                string keyin = @"^\s*" + string.Join(@"\s+", handler.Attribute("Keyin").Value.Split(' ').Select(Regex.Escape)) + @"(\s+|$)";
                Match match = Regex.Match(line, keyin, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string function = handler.Attribute("Function").Value;
                    int dot = function.LastIndexOf('.');
                    assembly.GetType(function.Substring(0, dot)).GetMethod(function.Substring(dot + 1)).Invoke(null, new object[] { line.Substring(match.Length) });
                    return;
                }
            }
            Console.WriteLine("Unknown key-in: " + line);
        }
    }
}
