/*
 * Implements a Revit command that inserts a product chosen through ProductSelection and tags the
 * resulting family type with the manufacturer name and the product's custom data. The base command
 * raises symbol-created and instance-created events. The two handlers write in exactly one of
 * them, depending on whether BelviLix is loaded for the running Revit version. Both pass a family
 * type to WriteProductData, which takes the custom data from the ProductDataSet of the
 * productSelection created in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

using BelviLix.Plugins;

using DalneNex.Connect.Common;
using DalneNex.Connect.Common.Data;
using DalneNex.Connect.Common.Enums;
using DalneNex.Connect.Common.Extensions;
using DalneNex.Connect.Common.Product;
using DalneNex.Connect.Revit.Commands;
using DalneNex.Connect.Revit.Events;

namespace DalneNex.Connect.Revit.Zalvevel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public sealed class Insert : CommandBase, IExternalCommand
    {
        #region Ctors

        public Insert()
            : base()
        {
            string classFullName = MethodBase.GetCurrentMethod().DeclaringType.ToString();
            productSelection = new ProductSelection(MCCApp.AllSettings, classFullName);
            // Turned on here; the instance handler reads args.CollectedElements.
            CollectObjectHandles = true;

            InvokeOnFeatureCreated();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Static and shared by all instances; AppSettings sets and replaces it.
        /// </summary>
        public static ConnectFeatureInfo FeatureInfo { get; set; }
        public override ConnectFeatureInfo Info
        {
            get { return FeatureInfo; }
            set { FeatureInfo = value; }
        }

        protected override string AppName => MCCApp.AllSettings.AppName;

        #endregion

        #region Event Handlers

        protected override void ProductToRevitOnSymbolCreated(object sender, SymbolCreatedEventArgs args)
        {
            // The two handlers split on IsBelviLixLoaded. Without it the data goes on the created
            // symbol, and with it on the type of the first collected instance. With no version
            // number, both are skipped.
            if (!string.IsNullOrEmpty(args.Document?.Application?.VersionNumber) && !MCCRevitUtils.IsBelviLixLoaded(args.Document.Application.VersionNumber))
            {
                WriteProductData(args.Document, args.FamilySymbol);
            }
        }

        protected override void ProductToRevitOnInstanceCreated(object sender, InstanceCreatedEventArgs args)
        {
            if (!string.IsNullOrEmpty(args.Document?.Application?.VersionNumber) && MCCRevitUtils.IsBelviLixLoaded(args.Document.Application.VersionNumber))
            {
                // Only the first collected element is used; a null or empty list, or a first
                // element that is not a FamilyInstance, yields a null symbol, and nothing is
                // written.
                var familySymbol = (args.CollectedElements?.FirstOrDefault() as FamilyInstance)?.Symbol;

                WriteProductData(args.Document, familySymbol);
            }
        }

        #endregion

        #region Private Methods

        private void WriteProductData(Document doc, FamilySymbol symbol)
        {
            string customData = null;
            // The first product data with non-empty CustomData wins, and later entries are
            // ignored; no data set leaves customData null.
            if (productSelection.ProductDataSet != null && productSelection.ProductDataSet.HasProductDatas())
                customData = productSelection.ProductDataSet.ProductDataList.FirstOrDefault(pd => !string.IsNullOrEmpty(pd.CustomData))?.CustomData;

            // Writing is skipped when the data, the symbol or the document is missing.
            if (!string.IsNullOrEmpty(customData) && symbol != null && doc != null)
            {
                var elements = new List<Element>() { symbol };
                // The manufacturer tag is what CopyToClipboard checks before it reads the
                // ElementKey data.
                MCCRevitUtils.SetDataForElements(doc, elements, MCCApp.AllSettings.ElementKeyManufacturerName, MCCApp.AllSettings.ManufacturerName);
                MCCRevitUtils.SetDataForElements(doc, elements, MCCApp.AllSettings.ElementKey, customData);
            }
        }

        #endregion

        #region IExternalCommand Implementation

        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements) => base.Execute(commandData, ref message, elements);

        #endregion
    }
}
