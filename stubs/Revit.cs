// Stand-in for the Revit API (Autodesk's CAD host), which does not run here: only the members that the
// add-in and the host example call. A document keeps its elements in memory, a pick asks for an element
// id on the console (an empty answer is Esc) and a TaskDialog prints what it shows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }

    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode mode) { } }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>
    /// VersionNumber is always 2024 in this stub, where Revit gives the version of the running
    /// session.
    /// </summary>
    public class Application { public string VersionNumber { get; set; } = "2024"; }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        public Guid GUID { get; internal set; }
        internal List<string> Fields = new List<string>();
        public static Schema Lookup(Guid guid) => All.TryGetValue(guid, out Schema schema) ? schema : null;
    }

    public class SchemaBuilder
    {
        private readonly Schema schema;
        public SchemaBuilder(Guid guid) { schema = new Schema { GUID = guid }; }
        /// <summary>
        /// The field type is dropped here, so an Entity accepts a value of any type, while Revit
        /// fixes the field's type and rejects a value of another type.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) { schema.Fields.Add(fieldName); }
        public Schema Finish() => Schema.All[schema.GUID] = schema;
    }

    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Entity(Schema schema = null) { Schema = schema; }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;
        public void Set<T>(string fieldName, T value) { values[Schema.Fields.Single(f => f == fieldName)] = value; }
        public T Get<T>(string fieldName) => (T)values[fieldName];
    }
}

namespace Autodesk.Revit.DB
{
    using ExtensibleStorage;

    public enum BuiltInCategory { OST_GenericModel, OST_PlumbingFixtures }

    public class ElementId { public ElementId(int id) { IntegerValue = id; } public int IntegerValue { get; } }

    public class Category
    {
        public Category(BuiltInCategory category) { Id = new ElementId((int)category); Name = category.ToString(); }
        public ElementId Id { get; }
        public string Name { get; }
    }

    public class XYZ { public static XYZ Zero { get; } = new XYZ(); }

    public class Reference { public ElementId ElementId { get; internal set; } }

    public class ElementSet { }

    public class Element
    {
        private readonly Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public string Name { get; set; }
        public Category Category { get; set; }

        public Entity GetEntity(Schema schema) => entities.TryGetValue(schema.GUID, out Entity entity) ? entity : new Entity();

        public void SetEntity(Entity entity)
        {
            if (!Document.IsModifiable) throw new InvalidOperationException("The document is not in a transaction.");
            entities[entity.Schema.GUID] = entity;
        }
    }

    public class Family : Element
    {
        internal HashSet<ElementId> SymbolIds = new HashSet<ElementId>();
        public ISet<ElementId> GetFamilySymbolIds() => SymbolIds;
    }

    public class FamilySymbol : Element { }

    public class FamilyInstance : Element { public FamilySymbol Symbol { get; set; } }

    public class Document
    {
        private readonly List<Element> elements = new List<Element>();
        public ApplicationServices.Application Application { get; } = new ApplicationServices.Application();
        public Document Create => this; // Revit's creation document, here the document itself
        public bool IsModifiable { get; internal set; }
        internal List<Element> Elements => elements;

        internal T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(elements.Count + 1);
            element.Document = this;
            elements.Add(element);
            return element;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Structure.StructuralType structuralType) =>
            Add(new FamilyInstance { Symbol = symbol, Name = symbol.Name, Category = symbol.Category });

        public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id.IntegerValue == id.IntegerValue);
        public Element GetElement(Reference reference) => GetElement(reference.ElementId);

        // A family file's first line names its category, each further line a type.
        public bool LoadFamily(string filename, out Family family)
        {
            string[] lines = File.ReadAllLines(filename).Where(l => l.Trim().Length > 0).ToArray();
            var category = new Category((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), lines[0].Trim()));
            family = Add(new Family { Name = Path.GetFileNameWithoutExtension(filename), Category = category });
            foreach (string typeName in lines.Skip(1))
                family.SymbolIds.Add(Add(new FamilySymbol { Name = typeName.Trim(), Category = category }).Id);
            return true;
        }
    }

    public class FilteredElementCollector
    {
        private readonly Document document;
        public FilteredElementCollector(Document document) { this.document = document; }
        /// <summary>
        /// Gives every element with no filter applied; Revit throws when a collector with no filter
        /// is iterated or turned into a list.
        /// </summary>
        public IList<Element> ToElements() => document.Elements.ToList();
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        public Transaction(Document document, string name) { this.document = document; }
        public void Start() { document.IsModifiable = true; }
        public void Commit() { document.IsModifiable = false; }
        /// <summary>
        /// Disposing only ends the open state here, so added elements stay; Revit rolls back the
        /// changes of a transaction disposed without Commit.
        /// </summary>
        public void Dispose() { document.IsModifiable = false; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using DB;

    public enum ObjectType { Element }

    public interface ISelectionFilter { bool AllowElement(Element elem); }

    public class Selection
    {
        internal Document Document;

        // Asks for an element id until a placed instance that the filter allows is given.
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            while (true)
            {
                Console.WriteLine($"{statusPrompt} (element id, empty = Esc)");
                string answer = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(answer)) throw new Exceptions.OperationCanceledException("The user aborted the pick operation.");
                Element element = int.TryParse(answer, out int id) ? Document.GetElement(new ElementId(id)) : null;
                // Only a FamilyInstance can be picked here, whatever objectType says; Revit's
                // ObjectType.Element lets any element the filter allows be picked.
                if (element is FamilyInstance && selectionFilter.AllowElement(element)) return new Reference { ElementId = element.Id };
                Console.WriteLine($"Element {answer} cannot be picked.");
            }
        }
    }
}

namespace Autodesk.Revit.UI
{
    using DB;

    public enum Result { Succeeded, Failed, Cancelled }
    public enum TaskDialogCommonButtons { Close }
    public enum TaskDialogResult { Close }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand { Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements); }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton)
        {
            Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
            return defaultButton;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection { Document = document }; }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }
        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData { public UIApplication Application { get; set; } }

    public class PushButtonData
    {
        /// <summary>
        /// The name argument is not kept, while Revit's PushButtonData keeps it as Name.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            ItemText = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string ItemText { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public Image ToolTipImage { get; set; }
        public Image Image { get; set; }
        public Image LargeImage { get; set; }
    }

    // The button keeps what it was made from.
    public class PushButton
    {
        public PushButtonData Data { get; internal set; }
        public string ItemText => Data.ItemText;
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    public class RibbonPanel
    {
        private readonly List<PushButton> items = new List<PushButton>();
        public string Name { get; internal set; }
        public IList<PushButton> GetItems() => items;

        public PushButton AddItem(PushButtonData itemData)
        {
            items.Add(new PushButton { Data = itemData });
            return items.Last();
        }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();
        /// <summary>
        /// Calling this again for a tab replaces it and drops its panels; Revit throws when the tab
        /// already exists.
        /// </summary>
        public void CreateRibbonTab(string tabName) { tabs[tabName] = new List<RibbonPanel>(); }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => tabs[tabName];

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            tabs[tabName].Add(new RibbonPanel { Name = panelName });
            return tabs[tabName].Last();
        }
    }
}
