// Stands in for Revit 2024 at start-up: reads an .addin manifest, loads the add-in assembly,
// creates its IExternalApplication, calls OnStartup with the stand-in UIControlledApplication,
// prints each ribbon button with its command class, and calls OnShutdown at exit.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace RevitHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            string manifest = args.Length > 0 ? args[0] : "IxtaTix.addin";
            // Only entries of Type Application are read; Revit also registers entries of Type
            // Command from a manifest, which this stub skips.
            var addIns = XDocument.Load(manifest).Root.Elements("AddIn")
                .Where(a => (string)a.Attribute("Type") == "Application").ToList();
            var ui = new UIControlledApplication();
            foreach (var a in addIns)
            {
                string path = a.Element("Assembly").Value;
                if (!Path.IsPathRooted(path)) path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifest)), path);
                Assembly asm = Assembly.LoadFrom(path);
                var app = (IExternalApplication)asm.CreateInstance(a.Element("FullClassName").Value);
                Console.WriteLine(a.Element("Name").Value + ": " + app.OnStartup(ui));
                foreach (RibbonPanel panel in ui.GetRibbonPanels())
                    foreach (RibbonItem item in panel.GetItems())
                    {
                        var b = item as PushButton;
                        if (b == null) continue;
                        Type cmd = asm.GetType(b.ClassName);
                        bool isCmd = cmd != null && cmd.GetInterfaces().Contains(typeof(IExternalCommand));
                        Console.WriteLine("  [" + panel.Name + "] " + b.ItemText + " -> " + b.ClassName + (isCmd ? "" : " (not an IExternalCommand)"));
                    }
                // Revit calls OnShutdown once when it closes, not right after startup as here.
                Console.WriteLine(a.Element("Name").Value + " shutdown: " + app.OnShutdown(ui));
            }
            return 0;
        }
    }
}
