/*
 * Holds the data and helpers every Connect module shares. Settings classes carry a module's
 * platform, identity and ribbon tab name and, for Revit modules, the keys its element data is
 * stored under and its ribbon layout; a module can only be loaded once IsInitialized is true.
 * Buttons keep a feature's enabled and visible state, which ApplyOnlyDataChanges refreshes from
 * ConnectFeatureInfo entries matched by key. ProductSelection turns the selection tool's JSON
 * answer into a ProductDataSet through JSonSerializeUtils. FeatureInvokeEventArgs, with the step
 * and status enums, describes each stage a command reports, and HandleError logs failures and may
 * show them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.UI;

using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Common.Enums;
using DalneNex.Connect.Common.Product;
using DalneNex.Connect.Revit;

using DalneNexController.Data;

using Newtonsoft.Json;

namespace DalneNex.Connect.Common
{
    // Settings every Connect module has: its platform, identity and the ribbon tab it shares.
    public abstract class CommonSettings
    {
        public enum CADPlatForm { Revit }
        public enum ApplicationType { Addin }

        /// <summary>
        /// Set by a derived Initialize; IsInitialized reads it, so a settings object that never
        /// sets it reports uninitialized.
        /// </summary>
        protected bool CommonSettingsInitialized;

        public CADPlatForm Platform { get; set; }
        public ApplicationType AppType { get; set; }
        public string ManufacturerName { get; set; }
        public string AppName { get; set; }
        /// <summary>
        /// Get-only with an initializer, so every settings object names the same tab and no caller
        /// can change it.
        /// </summary>
        public string TabName { get; } = "DalneNex Connect";

        public virtual bool IsInitialized => CommonSettingsInitialized;

        /// <summary>
        /// LoadModule in the Revit framework calls this right after construction and throws when
        /// IsInitialized is still false afterwards.
        /// </summary>
        public abstract void Initialize(bool checkForUpdates, params object[] parameters);
    }

    // Settings of a Revit module: the keys its data is kept under on elements and its ribbon.
    public abstract class ApplicationSettings : CommonSettings
    {
        protected bool ApplicationSettingsInitialized;

        public string ElementKey { get; set; }
        public string ElementKeyManufacturerName { get; set; }
        public bool PlainUseSupported { get; set; }
        public RevitUISettings RevitSettings { get; set; }

        /// <summary>
        /// Both flags are needed: a derived Initialize that calls InitializeApplicationSettings
        /// with a null application leaves this false.
        /// </summary>
        public override bool IsInitialized => CommonSettingsInitialized && ApplicationSettingsInitialized;

        // The module's settings need the Revit application that loads it; without one they stay uninitialized.
        protected void InitializeApplicationSettings(UIControlledApplication application, bool checkForUpdates)
        {
            // The common flag is set here too, so a Revit module's Initialize need not set it
            // separately.
            CommonSettingsInitialized = true;
            ApplicationSettingsInitialized = application != null;
        }
    }

    public class Button
    {
        public string FeatureKey { get; set; }
        public string ButtonText { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public string ClassName { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
    }

    public static class ButtonUtils
    {
        // Copies enabled and visible state from the feature info whose Key is the button's FeatureKey; the ribbon itself is not touched.
        public static void ApplyOnlyDataChanges(this IEnumerable<Button> buttons, List<ConnectFeatureInfo> featureInfos)
        {
            foreach (Button button in buttons)
            {
                // A null entry in featureInfos is passed over by the ?. check, and with duplicate
                // keys the first entry wins; a button with no matching entry keeps its state. For
                // infos [{A, enabled=false}] and buttons A and B, A turns disabled and B stays as
                // it was.
                ConnectFeatureInfo info = featureInfos.FirstOrDefault(fi => fi?.Key == button.FeatureKey);
                if (info != null)
                {
                    button.IsEnabled = info.IsEnabled;
                    button.IsVisible = info.IsVisible;
                }
            }
        }
    }

    public static class GenericUtils
    {
        public static string GetVersionNumber(this Assembly assembly) => assembly.GetName().Version.ToString(3);
    }

    // Asks the manufacturer's selection tool for a product for one feature.
    public class ProductSelection
    {
        private readonly ApplicationSettings settings;
        private readonly string featureClassName;

        public ProductSelection(ApplicationSettings settings, string featureClassName)
        {
            (this.settings, this.featureClassName) = (settings, featureClassName);
        }

        public ProductDataSet ProductDataSet { get; private set; }
        // Set when the selection hands the user on to another feature; nothing in this module sets it.
        public SwitchInfo SwitchInfo { get; set; }

        // Fills ProductDataSet from the tool's answer; an empty answer throws OperationCanceledException.
        public void Select()
        {
            // Cleared first so a cancelled or failed selection leaves null rather than the
            // previous product set.
            ProductDataSet = null;
            string answer = SelectionTool.ProductSelectionTool.Show(settings.ManufacturerName);
            // Only a null answer counts as cancelled; Revit's OperationCanceledException is used
            // so CommandBase.StartOperation only traces it instead of showing an error dialog.
            if (answer == null) throw new Autodesk.Revit.Exceptions.OperationCanceledException($"Product selection for {featureClassName} was cancelled.");
            // A malformed answer makes the deserializer throw, and ProductDataSet then stays null.
            ProductDataSet = BelviLix.Plugins.JSonSerializeUtils.DeserializeObject<ProductDataSet>(answer);
        }
    }
}

namespace DalneNex.Connect.Common.Data
{
    public class ConnectFeatureInfo
    {
        public string Key { get; set; }
        public string HelpKey { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsVisible { get; set; }
        public bool IsEnabledByDefault { get; set; }
        public bool UseBelviLixDialogs { get; set; }
        public bool UseToken { get; set; }
    }

    public class ConnectionSettings
    {
        public string PluginVersion { get; set; }
    }

    public class FeatureInvokeEventArgs : EventArgs
    {
        /// <summary>
        /// Forwards with no SwitchInfo; the parameters array is stored as given, not copied.
        /// </summary>
        public FeatureInvokeEventArgs(FeatureStep step, FeatureStatus status, params object[] parameters)
            : this(step, status, null, parameters) { }

        public FeatureInvokeEventArgs(FeatureStep step, FeatureStatus status, SwitchInfo switchInfo, params object[] parameters)
        {
            (Step, Status, SwitchInfo, Parameters) = (step, status, switchInfo, parameters);
        }

        public FeatureStep Step { get; }
        public FeatureStatus Status { get; }
        public SwitchInfo SwitchInfo { get; }
        public object[] Parameters { get; }
    }
}

namespace DalneNex.Connect.Common.Enums
{
    /// <summary>
    /// CommandBase.Execute reports these steps in this order and skips Operation and PostOperation
    /// when PreOperation fails.
    /// </summary>
    public enum FeatureStep { PreOperation, Operation, PostOperation }
    /// <summary>
    /// Cancelled is only chosen by CommandBase when an operation fails while a SwitchInfo is set.
    /// </summary>
    public enum FeatureStatus { Succeeded, Failed, Cancelled }
    public enum ConnectErrorLevel { Hidden, Error }
    public enum ConnectErrorCode { Creation_Selection_02, Creation_Product_01, PlFixture_Create_00 }
}

namespace DalneNex.Connect.Common.Extensions
{
    public static class ConnectExtensions
    {
        /// <summary>
        /// Maps true to Succeeded and false to Failed; it never yields Cancelled.
        /// </summary>
        public static FeatureStatus ToFeatureStatus(this bool successful) => successful ? FeatureStatus.Succeeded : FeatureStatus.Failed;

        // Logs the error; at Error level, with showDialog, the user also sees it in a TaskDialog.
        public static void HandleError(this Exception exception, ConnectErrorLevel level, ConnectErrorCode code, bool showDialog)
        {
            // Every error is traced whatever its level, and at Hidden level that trace is all that
            // happens.
            Trace.WriteLine($"{level} {code}: {exception.Message}");
            // A Hidden error shows no dialog even when showDialog is true.
            if (showDialog && level == ConnectErrorLevel.Error)
                TaskDialog.Show("Error", $"{code}: {exception.Message}", TaskDialogCommonButtons.Close, TaskDialogResult.Close);
        }
    }
}

namespace DalneNex.Connect.Common.Interfaces
{
    // What the Connect hub calls on a module it loads.
    public interface IConnectModule
    {
        string Key { get; }
        Result InitializeOnStartup(UIControlledApplication application, bool checkForUpdates);
        Result InitializeModuleUIOnStartup(UIControlledApplication application, List<ConnectFeatureInfo> featureInfos = null);
        bool TryUpdateModuleFeaturesAndUI(List<ConnectFeatureInfo> featureInfos);
    }
}

namespace DalneNex.Connect.Common.Product
{
    public class ProductData
    {
        public string FamilyFile { get; set; }
        public string CustomData { get; set; }
    }

    public class ProductDataSet
    {
        public List<ProductData> ProductDataList { get; set; } = new List<ProductData>();
        /// <summary>
        /// False both for a null list, which JSON can set, and for an empty one.
        /// </summary>
        public bool HasProductDatas() => ProductDataList != null && ProductDataList.Count > 0;
    }
}

namespace DalneNexController.Data
{
    // Which feature a selection hands the user on to.
    public class SwitchInfo
    {
        public string FeatureKey { get; set; }
    }
}

namespace BelviLix.Plugins
{
    /// <summary>
    /// Thin wrappers around Json.NET with its default settings.
    /// </summary>
    public static class JSonSerializeUtils
    {
        public static string SerializeObject(object value) => JsonConvert.SerializeObject(value);
        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
