/*
 * Tests the module end to end against one in-memory document per test, covering startup, the
 * ribbon, feature gating, the Insert command and fixture picking. Each test queues console answers
 * through Console.SetIn and reads console output from a StringWriter. Most tests start the app the
 * way the hub starts a module, then check command results, button state, or the JSON stored on the
 * single family type. Parallelization is off because Console streams and the AppDomain's
 * assemblies are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using BelviLix.Plugins;
using BelviLix.Plugins.Revit.BL;

using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Revit;
using DalneNex.Connect.Revit.Zalvevel;
using DalneNex.Connect.Revit.Zalvevel.Commands;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own output, document, UI and
    /// app.
    /// </summary>
    private readonly StringWriter output = new StringWriter();
    private readonly Document doc = new Document();
    private readonly UIControlledApplication ui = new UIControlledApplication();
    private readonly MCCApp app = new MCCApp();

    /// <summary>
    /// Dialogs show up in this captured text as "[TaskDialog]", which is what the tests look for.
    /// </summary>
    public JobTests() { Console.SetOut(output); }

    /// <summary>
    /// Every key passed becomes enabled and visible, and keys left out are simply absent.
    /// </summary>
    private static List<ConnectFeatureInfo> Infos(params string[] keys) => keys.Select(k => new ConnectFeatureInfo { Key = k, IsEnabled = true, IsVisible = true }).ToList();

    // Started as the hub starts a module.
    private void Start(params string[] featureKeys)
    {
        // Settings are initialized before the module UI, as the hub does.
        app.InitializeOnStartup(ui, false);
        app.InitializeModuleUIOnStartup(ui, Infos(featureKeys));
    }

    private Result Run(IExternalCommand command, string input)
    {
        // Each line answers one prompt, and a bare "\n" gives an empty answer, which the selection
        // tool treats as cancel.
        Console.SetIn(new StringReader(input));
        string message = null;
        // The failure message is not checked, so it is discarded.
        return command.Execute(new ExternalCommandData { Application = new UIApplication(new UIDocument(doc)) }, ref message, new ElementSet());
    }

    /// <summary>
    /// Single() also asserts that the tab holds exactly one panel.
    /// </summary>
    private IList<PushButton> Buttons() => ui.GetRibbonPanels(MCCApp.AllSettings.TabName).Single().GetItems();
    /// <summary>
    /// Single() fails unless the document holds exactly one family type, so a second insert in one
    /// test would break this helper.
    /// </summary>
    private string Data(string key) => MCCRevitUtils.GetDataFromElement(new FilteredElementCollector(doc).ToElements().OfType<FamilySymbol>().Single(), key);

    [Fact]
    public void StartupBuildsTheRibbonOnlyStandalone()
    {
        Assert.Equal(Result.Succeeded, app.OnStartup(ui));
        Assert.Equal("Zalvevel", ui.GetRibbonPanels(MCCApp.AllSettings.TabName).Single().Name);
        Assert.Equal(new[] { "Insert Product", "Copy to clipboard" }, Buttons().Select(b => b.ItemText));
        Assert.All(Buttons(), b => Assert.True(!b.Enabled && !b.Visible && b.Data.Image != null && b.Data.LargeImage != null));

        // Once an assembly named like the hub is loaded, a second app's standalone startup returns
        // Cancelled and builds no ribbon.
        AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("DalneNex.Connect.Hub"), AssemblyBuilderAccess.Run);
        var hubUi = new UIControlledApplication();
        Assert.Equal(Result.Cancelled, new MCCApp().OnStartup(hubUi));
        Assert.Throws<KeyNotFoundException>(() => hubUi.GetRibbonPanels(MCCApp.AllSettings.TabName));
    }

    [Fact]
    public void SettingsThatFailShowADialog()
    {
        // A null UI makes settings initialization fail, and the failure is reported through a
        // dialog.
        Assert.Equal(Result.Failed, app.InitializeOnStartup(null, false));
        Assert.Contains("[TaskDialog]", output.ToString());
    }

    [Fact]
    public void FeatureInfosEnableOnlyTheirButtonAndCommand()
    {
        Start("ZalvevelMCSTInsert");
        // Only the Insert key was passed, so only the first button is usable.
        Assert.Equal(new[] { true, false }, Buttons().Select(b => b.Enabled && b.Visible));
        // The Insert button stays usable after this update, so an update adds features rather than
        // replacing them.
        Assert.True(app.TryUpdateModuleFeaturesAndUI(Infos("ZalvevelMCSTCopyToClipboard")));
        Assert.Equal(new[] { true, true }, Buttons().Select(b => b.Enabled && b.Visible));
        Assert.True(Insert.FeatureInfo.IsEnabled && CopyToClipboard.FeatureInfo.IsEnabled);
    }

    [Fact]
    public void InsertTagsTheNewFamilyType()
    {
        Start("ZalvevelMCSTInsert");
        Assert.Equal(Result.Succeeded, Run(new Insert(), "ZV-WC-520\n"));
        Assert.Equal("Zalvevel", Data("Zalvevel"));
        Assert.Contains("\"ProductCode\":\"ZV-WC-520\"", Data("BelviLixConnectZalvevel"));
    }

    [Fact]
    public void InsertDoesNothingWhenDisabledOrCancelled()
    {
        // With no feature keys, Insert returns Cancelled before any prompt.
        Start();
        Assert.Equal(Result.Cancelled, Run(new Insert(), "ZV-WC-520\n"));
        Start("ZalvevelMCSTInsert");
        // An empty answer returns Failed, creates no element and shows no dialog.
        Assert.Equal(Result.Failed, Run(new Insert(), "\n"));
        Assert.Empty(new FilteredElementCollector(doc).ToElements());
        Assert.DoesNotContain("[TaskDialog]", output.ToString());
    }

    [Fact]
    public void InsertWithBelviLixTagsTheInstanceType()
    {
        doc.Application.VersionNumber = "2099";
        // A loaded assembly whose name carries the document's version number makes the BelviLix
        // check succeed for that version only.
        AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("BelviLix.Revit2099"), AssemblyBuilderAccess.Run);
        Assert.True(MCCRevitUtils.IsBelviLixLoaded("2099") && !MCCRevitUtils.IsBelviLixLoaded("2024"));
        Start("ZalvevelMCSTInsert");
        Assert.Equal(Result.Succeeded, Run(new Insert(), "ZV-WB-600\n"));
        Assert.Equal("Zalvevel", Data("Zalvevel"));
    }

    [Fact]
    public void PickedFixtureGivesItsSpecification()
    {
        Start("ZalvevelMCSTInsert");
        Run(new Insert(), "ZV-WB-600\n");
        string family = Path.GetTempFileName();
        File.WriteAllText(family, "OST_GenericModel\nBox");
        doc.LoadFamily(family, out Family box);
        doc.Create.NewFamilyInstance(XYZ.Zero, (FamilySymbol)doc.GetElement(box.GetFamilySymbolIds().First()), 0);

        // Element 6 is rejected by the filter and 3 is accepted, and the remaining empty line
        // cancels the second pick below.
        Console.SetIn(new StringReader("6\n3\n\n"));
        FamilyInstance fixture = BelviLixMgr.SelectFamilyInstance(new UIDocument(doc), new PlumpingFixtureFilter(), "Pick");
        Assert.Contains("Element 6 cannot be picked", output.ToString());
        string json = MCCRevitUtils.GetDataFromElement(fixture.Symbol, MCCApp.AllSettings.ElementKey);
        CustomData data = JSonSerializeUtils.DeserializeObject<CustomData>(json);
        Assert.StartsWith("Zalvevel ZV-WB-600 washbasin", data.SpecificationDetails);
        // Serializing the deserialized data gives back exactly the stored JSON.
        Assert.Equal(json, data.ToString());
        Assert.Throws<Autodesk.Revit.Exceptions.OperationCanceledException>(() => BelviLixMgr.SelectFamilyInstance(new UIDocument(doc), new PlumpingFixtureFilter(), "Pick"));
    }
}
