/*
 * Implements a Revit command that copies the specification details stored on a plumbing fixture's
 * type to the clipboard. Revit's Execute call goes to CommandBase, and the Start* methods each
 * report their step through InvokeOnFeatureInvoked. StartOperation lets the user pick a fixture
 * instance. If the fixture's type carries this manufacturer's name, it deserializes the JSON
 * stored under ElementKey and places SpecificationDetails on the clipboard. Feature info is held
 * in a static property that AppSettings assigns and later replaces.
 */
using System;
using System.Reflection;
using System.Windows;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using BelviLix.Plugins;
using BelviLix.Plugins.Revit.BL;

using DalneNex.Connect.Common;
using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Common.Enums;
using DalneNex.Connect.Common.Extensions;
using DalneNex.Connect.Revit.Commands;
using DalneNexController.Data;

namespace DalneNex.Connect.Revit.Zalvevel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CopyToClipboard : CommandBase, IExternalCommand
    {
        #region Ctors

        public CopyToClipboard()
            : base()
        {
            // The declaring type's full name, together with the app-wide settings, identifies this
            // command to ProductSelection.
            string classFullName = MethodBase.GetCurrentMethod().DeclaringType.ToString();
            productSelection = new ProductSelection(MCCApp.AllSettings, classFullName);
            InvokeOnFeatureCreated();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Static, so every instance reads the same info; AppSettings sets it during initialization
        /// and swaps it when a feature info with the same Key arrives.
        /// </summary>
        public static ConnectFeatureInfo FeatureInfo { get; set; }
        public override ConnectFeatureInfo Info
        {
            get { return FeatureInfo; }
            set { FeatureInfo = value; }
        }

        protected override string AppName => MCCApp.AllSettings.AppName;

        #endregion

        #region Public Methods

        /// <summary>
        /// Raises the pre-operation event and returns true.
        /// </summary>
        public override bool StartPreOperation(params object[] parameters)
        {
            InvokeOnFeatureInvoked(new FeatureInvokeEventArgs(FeatureStep.PreOperation, FeatureStatus.Failed, parameters));

            return true;
        }

        public override bool StartOperation(params object[] parameters)
        {
            // Starts false, so every path that does not reach the clipboard copy reports failure
            // in the finally block.
            bool successfulOperation = false;

            try
            {
                // A disabled feature skips all work, and finally still raises the operation event.
                if (IsEnabled)
                {
                    // parameters[0] must be the ExternalCommandData; any other type skips the
                    // body, and an empty array throws, which the general catch handles.
                    if (parameters[0] is ExternalCommandData commandData)
                    {
                        // A cancelled pick that surfaces as Revit's OperationCanceledException is
                        // caught below at a hidden error level.
                        var fixture = BelviLixMgr.SelectFamilyInstance(commandData.Application.ActiveUIDocument, new PlumpingFixtureFilter(), "Select the product from the project to copy the data from:");

                        // Data is read from the type (Symbol), not the instance; only types whose
                        // manufacturer entry equals ManufacturerName go further.
                        if (MCCRevitUtils.GetDataFromElement(fixture.Symbol, MCCApp.AllSettings.ElementKeyManufacturerName) == MCCApp.AllSettings.ManufacturerName)
                        {
                            // Reads back the JSON that Insert.WriteProductData stored under
                            // ElementKey.
                            var dataFromElement = JSonSerializeUtils.DeserializeObject<CustomData>(MCCRevitUtils.GetDataFromElement(fixture.Symbol, MCCApp.AllSettings.ElementKey));
                            // Empty or null details leave successfulOperation false, and no
                            // message is shown.
                            if (!string.IsNullOrEmpty(dataFromElement.SpecificationDetails))
                            {
                                Clipboard.SetText(dataFromElement.SpecificationDetails);
                                MessageBox.Show("Details copied to clipboard.", "Copy to clipboard", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                successfulOperation = true;
                            }
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException oce)
            {
                oce.HandleError(ConnectErrorLevel.Hidden, ConnectErrorCode.Creation_Selection_02, false);
                successfulOperation = false;
            }
            catch (Exception ex)
            {
                ex.HandleError(ConnectErrorLevel.Error, ConnectErrorCode.PlFixture_Create_00, true);
                successfulOperation = false;
            }
            finally
            {
                // On failure with switch info present, the step is reported as Cancelled and
                // carries that info; otherwise the status is derived from the boolean.
                if (!successfulOperation && productSelection.SwitchInfo != null)
                {
                    InvokeOnFeatureInvoked(new FeatureInvokeEventArgs(FeatureStep.Operation, FeatureStatus.Cancelled, productSelection.SwitchInfo, parameters));
                }
                else
                {
                    InvokeOnFeatureInvoked(new FeatureInvokeEventArgs(FeatureStep.Operation, successfulOperation.ToFeatureStatus(), parameters));
                }
            }

            return successfulOperation;
        }

        /// <summary>
        /// Raises the post-operation event and returns false.
        /// </summary>
        public override bool StartPostOperation(params object[] parameters)
        {
            InvokeOnFeatureInvoked(new FeatureInvokeEventArgs(FeatureStep.PostOperation, FeatureStatus.Failed, parameters));

            return false;
        }

        /// <summary>
        /// The explicit interface implementation hands Revit's call to CommandBase.Execute.
        /// </summary>
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => base.Execute(commandData, ref message, elements);

        #endregion
    }
}
