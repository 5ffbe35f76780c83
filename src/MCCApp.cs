/*
 * Runs as the Revit external application for the Zalvevel module. It loads AppSettings into a
 * static property that both commands and the ribbon setup read. On standalone startup it loads the
 * settings first and builds the UI only if that succeeds. Feature info updates go to the module
 * and the commands' buttons before the UI is refreshed.
 */
using System;
using System.Collections.Generic;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using DalneNex.Connect.Common;
using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Common.Interfaces;
using DalneNex.Connect.Revit.Zalvevel.Settings;

namespace DalneNex.Connect.Revit.Zalvevel
{
    [Transaction(TransactionMode.Manual)]
    public class MCCApp : MCCAppBase, IExternalApplication, IConnectModule
    {
        #region Properties

        public override string Key { get; protected set; } = "Zalvevel";
        /// <summary>
        /// Static and null until InitializeOnStartup loads it; the commands read names and keys
        /// from it.
        /// </summary>
        public static AppSettings AllSettings { get; private set; }

        #endregion

        #region IExternalApplication Implementation

        public Result OnStartup(UIControlledApplication application)
        {
            // Stays Cancelled when IsStandalone is false, so no loading or UI work happens in that
            // case.
            Result result = Result.Cancelled;

            if (IsStandalone)
            {
                if (InitializeOnStartup(application, true) == Result.Succeeded)
                {
                    result = InitializeModuleUIOnStartup(application);
                }
                else
                {
                    // A failed settings load returns Failed right away, and the UI is never built.
                    return Result.Failed;
                }
            }

            return result;
        }

        public override Result InitializeOnStartup(UIControlledApplication application, bool checkForUpdates)
        {
            try
            {
                LoadModule<AppSettings>(checkForUpdates, out AppSettings appSettings, application);
                AllSettings = appSettings;
            }
            catch (Exception ex)
            {
                // AllSettings may still be null when the load fails, so the title falls back to
                // Key, "Zalvevel".
                TaskDialog.Show(AllSettings?.AppName ?? Key, ex.Message, TaskDialogCommonButtons.Close, TaskDialogResult.Close);

                return Result.Failed;
            }

            return Result.Succeeded;
        }

        public override bool TryUpdateModuleFeaturesAndUI(List<ConnectFeatureInfo> featureInfos)
        {
            // Changes are applied to the module and the command infos first, so the UI refresh
            // sees the new state.
            ApplyChanges(featureInfos);
            AllSettings.ApplyFeatureInfosToButtons(featureInfos);

            return TryUpdateModuleUI();
        }

        public override Result InitializeModuleUIOnStartup(UIControlledApplication application, List<ConnectFeatureInfo> featureInfos = null)
        {
            // With null, the feature infos already held by the commands are kept.
            if (featureInfos != null)
            {
                AllSettings.ApplyFeatureInfosToButtons(featureInfos);
            }

            // This calls the base overload that takes the settings object, not this method again.
            return InitializeModuleUIOnStartup(AllSettings, application);
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        #endregion
    }
}
