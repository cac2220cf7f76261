// Stand-in for the Revit API (not Autodesk's code): a document's settings (categories), phases, owner family, regeneration and family loading.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Settings
    {
        internal Settings() { }
        public Categories Categories { get; } = new Categories();
    }

    public partial class Categories : IEnumerable
    {
        private readonly List<Category> items = new List<Category>();
        public int Size => items.Count;
        /// <summary>Every built-in category is there in a document; it is made on first use.</summary>
        [System.Runtime.CompilerServices.IndexerName("Category")]
        public Category this[BuiltInCategory bic] => items.FirstOrDefault(c => c.BuiltInCategory == bic) ?? Add(new Category(bic, bic.ToString()));
        /// <summary>Stand-in: adds a category to the document (how a model is built).</summary>
        public Category Add(Category c) { items.Add(c); return c; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        /// <summary>The category by its built-in value (the indexer's accessor as callers name it).</summary>
        public Category get_Item(BuiltInCategory bic) => this[bic];
    }

    public partial class Category
    {
        public bool AllowsBoundParameters { get; set; } = true;
        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();
    }

    public partial class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> items = new List<Category>();
        public int Size => items.Count;
        public void Insert(Category c) => items.Add(c);
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class Phase : Element
    {
    }

    public partial class PhaseArray : IEnumerable
    {
        private readonly List<Phase> items = new List<Phase>();
        public int Size => items.Count;
        public Phase get_Item(int index) => items[index];
        internal PhaseArray(IEnumerable<Phase> phases) { items.AddRange(phases); }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }

    public partial class Family
    {
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.ViewBased;
    }

    public partial class Document
    {
        private Settings settings;
        public Settings Settings => settings ??= new Settings();
        public PhaseArray Phases => new PhaseArray(AllElements.OfType<Phase>());
        public void Regenerate() { }

        /// <summary>
        /// Loads the family file: false when it is missing. The stand-in reads only the file's category (a model
        /// file, see ModelFile); it makes a family named after the file, with one type of the same name, or finds
        /// the one already loaded.
        /// </summary>
        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (!File.Exists(filename)) return false;
            CheckModifiable();
            string name = Path.GetFileNameWithoutExtension(filename);
            if (AllElements.OfType<Family>().Any(f => f.Name == name)) return false;
            Category own = Application == null ? null : ApplicationServices.ModelFile.Read(Application, filename).OwnerFamily?.FamilyCategory;
            Category category = own == null ? null : Settings.Categories[(BuiltInCategory)own.Id.Value];
            family = AddElement(new Family { Name = name, FamilyCategory = category });
            AddElement(new FamilySymbol { Name = name, Family = family, Category = category });
            return true;
        }
    }
}
