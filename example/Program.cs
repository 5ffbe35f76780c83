// A short console host doing Revit's part for the add-in: it starts MCCApp, hands it the feature infos
// named on the command line as the Connect hub would, and runs the buttons named on standard input.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Common.Interfaces;
using DalneNex.Connect.Revit;
using DalneNex.Connect.Revit.Commands;
using DalneNex.Connect.Revit.Zalvevel;

internal static class Program
{
    private static void Main(string[] featureKeys)
    {
        // Routes Trace output to the console, so the errors HandleError logs and the lines
        // CommandBase traces when a type or instance is created show among the host's own output.
        Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
        // Both events are static, so these handlers hear every command instance later made by
        // reflection; sender is the command itself.
        CommandBase.FeatureCreated += (sender, args) => Console.WriteLine($"[feature] {((CommandBase)sender).Info.Key} created");
        CommandBase.FeatureInvoked += (sender, args) => Console.WriteLine($"[feature] {((CommandBase)sender).Info.Key} {args.Step} {args.Status}");

        var application = new UIControlledApplication();
        var app = new MCCApp();
        Console.WriteLine($"OnStartup: {app.OnStartup(application)}");
        PrintRibbon(application);
        // Each key on the command line becomes a feature info that is both enabled and visible; no
        // arguments gives an empty list.
        var featureInfos = featureKeys.Select(key => new ConnectFeatureInfo { Key = key, IsEnabled = true, IsVisible = true }).ToList();
        Console.WriteLine($"TryUpdateModuleFeaturesAndUI: {((IConnectModule)app).TryUpdateModuleFeaturesAndUI(featureInfos)}");
        PrintRibbon(application);

        // One document serves every command read below, so elements placed by an earlier line are
        // still listed after later ones.
        var document = new Document();
        var commandData = new ExternalCommandData { Application = new UIApplication(new UIDocument(document)) };
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Matches the trimmed line against the button text on every panel of the shared tab
            // and takes the first hit.
            PushButtonData button = application.GetRibbonPanels(MCCApp.AllSettings.TabName).SelectMany(p => p.GetItems()).FirstOrDefault(b => b.ItemText == line.Trim())?.Data;
            if (button == null)
            {
                Console.WriteLine($"No button \"{line}\"");
                continue;
            }

            // A fresh command is created for each line from the assembly path and class name the
            // button was built with.
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            string message = string.Empty;
            // When the command is a CommandBase, message carries the text of any exception its
            // Execute caught.
            Console.WriteLine($"{button.ItemText}: {command.Execute(commandData, ref message, new ElementSet())} {message}");
            foreach (Element element in new FilteredElementCollector(document).ToElements())
            {
                Console.WriteLine($"  {element.Id.IntegerValue} {element.GetType().Name} {element.Category.Name} \"{element.Name}\"");
                // GetDataFromElement gives null for a key never stored on an element, so the
                // pattern fails and nothing is printed for that key.
                foreach (string key in new[] { MCCApp.AllSettings.ElementKeyManufacturerName, MCCApp.AllSettings.ElementKey })
                    Console.Write(MCCRevitUtils.GetDataFromElement(element, key) is string data ? $"    {key}: {data}\n" : "");
            }
        }

        Console.WriteLine($"OnShutdown: {app.OnShutdown(application)}");
    }

    private static void PrintRibbon(UIControlledApplication application)
    {
        foreach (RibbonPanel panel in application.GetRibbonPanels(MCCApp.AllSettings.TabName))
        {
            Console.WriteLine($"Tab \"{MCCApp.AllSettings.TabName}\", panel \"{panel.Name}\":");
            foreach (PushButton button in panel.GetItems())
                Console.WriteLine($"  \"{button.ItemText}\" enabled={button.Enabled} visible={button.Visible}");
        }
    }
}
