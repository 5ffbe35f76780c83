/*
 * Defines the Zalvevel module's settings. These are the manufacturer and app names, the element
 * keys under which product data is stored, feature info for two commands, and a ribbon panel with
 * one button per command. InitializeAppSettings runs the shared application setup first and then
 * fills these values. It builds buttons whose FeatureKey matches each command's feature info Key
 * and pushes the feature infos into those buttons. The list overload receives feature infos from
 * MCCApp, swaps matching ones into the commands' static properties, and reapplies them.
 */
using System.Collections.Generic;
using System.Reflection;

using Autodesk.Revit.UI;

using DalneNex.Connect.Common;
using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Revit.Zalvevel.Commands;
using DalneNex.Connect.Revit.Zalvevel.Properties;

using static DalneNex.Connect.Common.CommonSettings;
using static DalneNex.Connect.Common.GenericUtils;
using static DalneNex.Connect.Common.Button;
using static DalneNex.Connect.Common.ButtonUtils;

namespace DalneNex.Connect.Revit.Zalvevel.Settings
{
    public class AppSettings : ApplicationSettings
    {
        #region Protected Fields

        /// <summary>
        /// Set to true only as the last step of InitializeAppSettings; IsInitialized also needs
        /// both base flags.
        /// </summary>
        protected bool AppSettingsInitialized;

        #endregion

        #region Properties

        public override bool IsInitialized => CommonSettingsInitialized && ApplicationSettingsInitialized && AppSettingsInitialized;

        #endregion

        #region Public Methods

        public override void Initialize(bool checkForUpdates, params object[] parameters)
        {
            // parameters[0] is expected to be the UIControlledApplication; any other value passes
            // null on.
            InitializeAppSettings(parameters[0] as UIControlledApplication, checkForUpdates);
        }

        public void InitializeAppSettings(UIControlledApplication application, bool checkForUpdates)
        {
            InitializeApplicationSettings(application, checkForUpdates);

            Platform = CADPlatForm.Revit;
            ManufacturerName = "Zalvevel";
            AppName = $"Zalvevel BelviLix Connect {Assembly.GetExecutingAssembly().GetVersionNumber()}";
            AppType = ApplicationType.Addin;

            // ElementKey holds the JSON custom data, and ElementKeyManufacturerName, equal to
            // "Zalvevel", holds the tag that CopyToClipboard compares with ManufacturerName.
            ElementKey = "BelviLixConnectZalvevel";
            ElementKeyManufacturerName = ManufacturerName;

            PlainUseSupported = true;

            // Both features start disabled and hidden; replacement infos with the same Key arrive
            // through the list overload of ApplyFeatureInfosToButtons.
            Insert.FeatureInfo = new ConnectFeatureInfo()
            {
                IsEnabled = false,
                IsVisible = false,
                IsEnabledByDefault = false,
                Key = "ZalvevelMCSTInsert",
                HelpKey = "ZalvevelMCSTInsertHelp",
                UseBelviLixDialogs = true,
                UseToken = true,
            };

            // Unlike Insert, this feature sets UseBelviLixDialogs to false.
            CopyToClipboard.FeatureInfo = new ConnectFeatureInfo()
            {
                IsEnabled = false,
                IsVisible = false,
                IsEnabledByDefault = false,
                Key = "ZalvevelMCSTCopyToClipboard",
                HelpKey = "ZalvevelMCSTCopyToClipboardHelp",
                UseBelviLixDialogs = false,
                UseToken = true,
            };

            RevitSettings = new RevitUISettings()
            {
                TabName = TabName,
                PanelName = "Zalvevel",
                AssemblyName = Assembly.GetExecutingAssembly().Location,
                Buttons = new List<RevitButton>()
                {
                    new RevitButton()
                    {
                        // FeatureKey is taken from the command's info Key, which ties this button
                        // to that feature.
                        FeatureKey = Insert.FeatureInfo.Key,
                        ButtonText = "Insert Product",
                        ToolTip = "Search products with Zalvevel BelviLix Selection Tool and insert selected product to project.",
                        LongDescription = string.Empty,
                        ClassName = typeof(Insert).FullName,
                        ToolTipImage = Resources.logo_mcst_zalvevel,
                        Image = Resources.Insert_16x16,
                        LargeImage = Resources.Insert_32x32,
                        ConnSettings = new ConnectionSettings()
                        {
                            PluginVersion = Assembly.GetExecutingAssembly().GetVersionNumber(),
                        }
                    },
                    new RevitButton()
                    {
                        FeatureKey = CopyToClipboard.FeatureInfo.Key,
                        ButtonText = "Copy to clipboard",
                        ToolTip = "Copy product specification details from unit in project to clipboard.",
                        LongDescription = string.Empty,
                        ClassName = typeof(CopyToClipboard).FullName,
                        ToolTipImage = Resources.logo_mcst_zalvevel,
                        Image = Resources.Insert_16x16,
                        LargeImage = Resources.Insert_32x32,
                        ConnSettings = new ConnectionSettings()
                        {
                            PluginVersion = Assembly.GetExecutingAssembly().GetVersionNumber(),
                        }
                    }
                }
            };

            // This must run after Buttons is built, because it writes into RevitSettings.Buttons.
            ApplyFeatureInfosToButtons();

            AppSettingsInitialized = true;
        }

        public void ApplyFeatureInfosToButtons()
        {
            List<ConnectFeatureInfo> featureInfos = new List<ConnectFeatureInfo>() { Insert.FeatureInfo, CopyToClipboard.FeatureInfo };

            RevitSettings.Buttons.ApplyOnlyDataChanges(featureInfos);
        }

        /// <summary>
        /// featureInfos must not be null, since Find is called on it directly.
        /// </summary>
        public void ApplyFeatureInfosToButtons(List<ConnectFeatureInfo> featureInfos)
        {
            // Each command takes the feature info whose Key matches its own; the others keep theirs.
            Insert.FeatureInfo = featureInfos.Find(fi => fi.Key == Insert.FeatureInfo.Key) ?? Insert.FeatureInfo;
            CopyToClipboard.FeatureInfo = featureInfos.Find(fi => fi.Key == CopyToClipboard.FeatureInfo.Key) ?? CopyToClipboard.FeatureInfo;

            // Pushes the possibly replaced infos into the buttons.
            ApplyFeatureInfosToButtons();
        }

        #endregion
    }
}
