/*
 * Connects the shared Connect data to the Revit API. MCCAppBase loads a module's settings with
 * LoadModule, builds one ribbon panel from them and keeps each RevitButton paired with its
 * PushButton; later feature updates go through ApplyChanges, which edits only the button data, and
 * TryUpdateModuleUI, which copies that data onto the ribbon, so LoadModule must come first.
 * CommandBase.Execute runs a pre-operation, operation and post-operation step, reports each
 * through the static FeatureInvoked event, and in the operation asks ProductSelection for a
 * product and hands it to ProductToRevit, which loads its family and places an instance in one
 * transaction. MCCRevitUtils keeps one string per element and key in extensible storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using DalneNex.Connect.Common;
using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Common.Enums;
using DalneNex.Connect.Common.Extensions;
using DalneNex.Connect.Common.Product;
using DalneNex.Connect.Revit.Events;

namespace DalneNex.Connect.Revit
{
    // Base of a Connect module: loads its settings and builds and updates its ribbon buttons.
    public abstract class MCCAppBase
    {
        private const string HubAssemblyName = "DalneNex.Connect.Hub";

        /// <summary>
        /// Keyed by the RevitButton objects of the settings; Button does not override equality, so
        /// the very instances in RevitSettings.Buttons are the ones TryUpdateModuleUI reads.
        /// </summary>
        private readonly Dictionary<RevitButton, PushButton> pushButtons = new Dictionary<RevitButton, PushButton>();
        /// <summary>
        /// Set only by LoadModule; calling ApplyChanges before it throws NullReferenceException.
        /// </summary>
        private ApplicationSettings settings;

        public abstract string Key { get; protected set; }

        // True unless the Connect hub is loaded in this process; the hub starts its modules itself.
        public bool IsStandalone => AppDomain.CurrentDomain.GetAssemblies().All(a => a.GetName().Name != HubAssemblyName);

        public abstract Result InitializeOnStartup(UIControlledApplication application, bool checkForUpdates);
        public abstract bool TryUpdateModuleFeaturesAndUI(List<ConnectFeatureInfo> featureInfos);
        public abstract Result InitializeModuleUIOnStartup(UIControlledApplication application, List<ConnectFeatureInfo> featureInfos = null);

        protected void LoadModule<T>(bool checkForUpdates, out T moduleSettings, params object[] parameters) where T : ApplicationSettings, new()
        {
            moduleSettings = new T();
            moduleSettings.Initialize(checkForUpdates, parameters);
            // A failed check throws before settings is replaced, so settings loaded earlier stay
            // in place.
            if (!moduleSettings.IsInitialized)
                throw new InvalidOperationException($"The settings of {Key} could not be initialized.");
            settings = moduleSettings;
        }

        /// <summary>
        /// Only the Button data changes here; the ribbon shows it once TryUpdateModuleUI runs.
        /// </summary>
        protected void ApplyChanges(List<ConnectFeatureInfo> featureInfos) => settings.RevitSettings.Buttons.ApplyOnlyDataChanges(featureInfos);

        protected Result InitializeModuleUIOnStartup(ApplicationSettings moduleSettings, UIControlledApplication application)
        {
            RevitUISettings ui = moduleSettings.RevitSettings;
            application.CreateRibbonTab(ui.TabName);
            RibbonPanel panel = application.CreateRibbonPanel(ui.TabName, ui.PanelName);
            foreach (RevitButton button in ui.Buttons)
            {
                // FeatureKey becomes the button name and the panel's assembly name is used for
                // every button; a button object listed twice keeps only its last PushButton in the
                // map.
                pushButtons[button] = panel.AddItem(new PushButtonData(button.FeatureKey, button.ButtonText, ui.AssemblyName, button.ClassName)
                { ToolTip = button.ToolTip, LongDescription = button.LongDescription, ToolTipImage = button.ToolTipImage, Image = button.Image, LargeImage = button.LargeImage });
            }

            // An empty Buttons list leaves the map empty, so startup reports Failed even though
            // the tab and panel were created.
            return TryUpdateModuleUI() ? Result.Succeeded : Result.Failed;
        }

        // Shows the buttons' enabled and visible state on the ribbon; false while there is no ribbon.
        protected bool TryUpdateModuleUI()
        {
            foreach (KeyValuePair<RevitButton, PushButton> pair in pushButtons)
            {
                pair.Value.Enabled = pair.Key.IsEnabled;
                pair.Value.Visible = pair.Key.IsVisible;
            }

            return pushButtons.Count > 0;
        }
    }

    public class RevitUISettings
    {
        public string TabName { get; set; }
        public string PanelName { get; set; }
        public string AssemblyName { get; set; }
        public List<RevitButton> Buttons { get; set; }
    }

    public class RevitButton : Button
    {
        public Image ToolTipImage { get; set; }
        public Image Image { get; set; }
        public Image LargeImage { get; set; }
        public ConnectionSettings ConnSettings { get; set; }
    }

    public static class MCCRevitUtils
    {
        private const string BelviLixAssemblyName = "BelviLix.Revit";
        private const string DataFieldName = "Data";

        // BelviLix ships one assembly a Revit version, named after it.
        public static bool IsBelviLixLoaded(string versionNumber) =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == BelviLixAssemblyName + versionNumber);

        // Keeps data under key in extensible storage, in a transaction of its own unless one is open.
        public static void SetDataForElements(Document doc, IEnumerable<Element> elements, string key, string data)
        {
            Schema schema = GetSchema(key);
            // When the caller already has a transaction open, the variable is null; using accepts
            // null and the ?. calls skip Start and Commit, so the caller's transaction takes the
            // changes.
            using (Transaction transaction = doc.IsModifiable ? null : new Transaction(doc, key))
            {
                transaction?.Start();
                foreach (Element element in elements)
                {
                    // A new entity per element replaces any data the element already held under
                    // this key, and every element gets the same string.
                    var entity = new Entity(schema);
                    entity.Set(DataFieldName, data);
                    element.SetEntity(entity);
                }
                transaction?.Commit();
            }
        }

        public static string GetDataFromElement(Element element, string key)
        {
            Entity entity = element.GetEntity(GetSchema(key));
            // An element that never stored data under this key yields an invalid entity and so
            // null.
            return entity.IsValid() ? entity.Get<string>(DataFieldName) : null;
        }

        // One schema a key; its GUID is derived from the key, so the same key always finds it.
        private static Schema GetSchema(string key)
        {
            // MD5 gives 16 bytes, the exact size a Guid needs, so the same key yields the same
            // GUID in every session and data stored earlier can be found again.
            Guid guid;
            using (MD5 md5 = MD5.Create())
                guid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));

            Schema schema = Schema.Lookup(guid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(guid);
                builder.AddSimpleField(DataFieldName, typeof(string));
                schema = builder.Finish();
            }
            return schema;
        }
    }

    // Loads a product's family, takes its first type and places an instance, telling the listeners of each.
    public class ProductToRevit
    {
        private readonly Document document;
        private readonly bool collectObjectHandles;

        public ProductToRevit(Document document, bool collectObjectHandles)
        {
            this.document = document;
            this.collectObjectHandles = collectObjectHandles;
        }

        public event EventHandler<SymbolCreatedEventArgs> SymbolCreated;
        public event EventHandler<InstanceCreatedEventArgs> InstanceCreated;

        public FamilyInstance Insert(ProductDataSet productDataSet, string transactionName)
        {
            // The first product with a family file is used; if none has one, First throws
            // InvalidOperationException, which StartOperation reports as a product error.
            ProductData productData = productDataSet.ProductDataList.First(pd => !string.IsNullOrEmpty(pd.FamilyFile));
            using (var transaction = new Transaction(document, transactionName))
            {
                transaction.Start();
                document.LoadFamily(productData.FamilyFile, out Family family);
                // Takes the first type id the family's set gives; a family with no types makes
                // First throw inside the transaction.
                var symbol = (FamilySymbol)document.GetElement(family.GetFamilySymbolIds().First());
                // Raised inside the open transaction, so a listener can still change the document
                // before Commit.
                SymbolCreated?.Invoke(this, new SymbolCreatedEventArgs { Document = document, FamilySymbol = symbol });

                FamilyInstance instance = document.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
                InstanceCreated?.Invoke(this, new InstanceCreatedEventArgs
                { Document = document, FamilyInstance = instance, CollectedElements = collectObjectHandles ? new List<Element> { instance } : null });
                // An exception before this line leaves the transaction uncommitted when it is
                // disposed, and Revit then rolls back the loaded family and placed instance.
                transaction.Commit();
                return instance;
            }
        }
    }
}

namespace DalneNex.Connect.Revit.Events
{
    public class SymbolCreatedEventArgs : EventArgs
    {
        public Document Document { get; set; }
        public FamilySymbol FamilySymbol { get; set; }
    }

    public class InstanceCreatedEventArgs : EventArgs
    {
        public Document Document { get; set; }
        public FamilyInstance FamilyInstance { get; set; }
        public List<Element> CollectedElements { get; set; }
    }
}

namespace DalneNex.Connect.Revit.Commands
{
    // Base of a ribbon command, each step told to listeners; its operation inserts the product the user picks.
    public abstract class CommandBase
    {
        /// <summary>
        /// Set by a derived command; StartOperation calls Select on it and reads its SwitchInfo
        /// even after a failure.
        /// </summary>
        protected ProductSelection productSelection;

        /// <summary>
        /// Static, so a handler hears every command instance of every derived class; sender is the
        /// command.
        /// </summary>
        public static event EventHandler FeatureCreated;
        public static event EventHandler<FeatureInvokeEventArgs> FeatureInvoked;

        public abstract ConnectFeatureInfo Info { get; set; }
        protected abstract string AppName { get; }
        protected bool CollectObjectHandles { get; set; }
        /// <summary>
        /// A command whose Info is null counts as disabled.
        /// </summary>
        public bool IsEnabled => Info != null && Info.IsEnabled;

        // The Result follows the operation; an exception is reported as Revit reports a command's.
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // A disabled feature returns Cancelled without the operation or post-operation
                // step running.
                if (!StartPreOperation(commandData))
                    return Result.Cancelled;

                bool successfulOperation = StartOperation(commandData);
                // Runs whether or not the operation succeeded; its return value does not change
                // the result.
                StartPostOperation(commandData);

                return successfulOperation ? Result.Succeeded : Result.Failed;
            }
            catch (Exception ex)
            {
                // An exception escaping the steps, such as one thrown by a FeatureInvoked handler,
                // is returned as message with Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        // A feature that is not enabled goes no further.
        public virtual bool StartPreOperation(params object[] parameters)
        {
            InvokeOnFeatureInvoked(new FeatureInvokeEventArgs(FeatureStep.PreOperation, IsEnabled.ToFeatureStatus(), parameters));

            return IsEnabled;
        }

        public virtual bool StartOperation(params object[] parameters)
        {
            bool successfulOperation = false;

            try
            {
                // A first parameter that is not ExternalCommandData skips the work and reports
                // Failed; with no parameters at all the index throws and is shown as a product
                // error.
                if (parameters[0] is ExternalCommandData commandData)
                {
                    productSelection.Select();

                    var productToRevit = new ProductToRevit(commandData.Application.ActiveUIDocument.Document, CollectObjectHandles);
                    productToRevit.SymbolCreated += ProductToRevitOnSymbolCreated;
                    productToRevit.InstanceCreated += ProductToRevitOnInstanceCreated;
                    // Insert either returns the placed instance or throws, so success here means
                    // the instance was placed; the transaction is named after AppName.
                    successfulOperation = productToRevit.Insert(productSelection.ProductDataSet, AppName) != null;
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException oce)
            {
                // A cancelled pick or selection is only traced, with no dialog, and the operation
                // counts as not successful.
                oce.HandleError(ConnectErrorLevel.Hidden, ConnectErrorCode.Creation_Selection_02, false);
            }
            catch (Exception ex)
            {
                ex.HandleError(ConnectErrorLevel.Error, ConnectErrorCode.Creation_Product_01, true);
            }

            // A failed operation with a SwitchInfo is reported as Cancelled and carries that info
            // on; otherwise the status is Succeeded or Failed, so a cancelled selection with no
            // SwitchInfo reports Failed.
            InvokeOnFeatureInvoked(!successfulOperation && productSelection.SwitchInfo != null
                ? new FeatureInvokeEventArgs(FeatureStep.Operation, FeatureStatus.Cancelled, productSelection.SwitchInfo, parameters)
                : new FeatureInvokeEventArgs(FeatureStep.Operation, successfulOperation.ToFeatureStatus(), parameters));

            return successfulOperation;
        }

        public virtual bool StartPostOperation(params object[] parameters)
        {
            // The post-operation step always reports Succeeded.
            InvokeOnFeatureInvoked(new FeatureInvokeEventArgs(FeatureStep.PostOperation, FeatureStatus.Succeeded, parameters));

            return true;
        }

        protected virtual void ProductToRevitOnSymbolCreated(object sender, SymbolCreatedEventArgs args) =>
            Trace.WriteLine($"{AppName}: type {args.FamilySymbol.Name} created");

        protected virtual void ProductToRevitOnInstanceCreated(object sender, InstanceCreatedEventArgs args) =>
            Trace.WriteLine($"{AppName}: instance {args.FamilyInstance.Id.IntegerValue} created");

        /// <summary>
        /// Nothing in the base class raises FeatureCreated; a derived command must call this.
        /// </summary>
        protected void InvokeOnFeatureCreated() => FeatureCreated?.Invoke(this, EventArgs.Empty);

        protected void InvokeOnFeatureInvoked(FeatureInvokeEventArgs args) => FeatureInvoked?.Invoke(this, args);
    }
}

namespace BelviLix.Plugins.Revit.BL
{
    public static class BelviLixMgr
    {
        // The user picks one family instance that the filter allows; Esc throws OperationCanceledException.
        public static FamilyInstance SelectFamilyInstance(UIDocument uiDocument, ISelectionFilter filter, string prompt)
        {
            Reference reference = uiDocument.Selection.PickObject(ObjectType.Element, filter, prompt);
            return (FamilyInstance)uiDocument.Document.GetElement(reference);
        }
    }

    public class PlumpingFixtureFilter : ISelectionFilter
    {
        /// <summary>
        /// An element without a category gives null on the left, which never equals the category
        /// id, so it cannot be picked.
        /// </summary>
        public bool AllowElement(Element elem) => elem.Category?.Id.IntegerValue == (int)BuiltInCategory.OST_PlumbingFixtures;
    }
}
