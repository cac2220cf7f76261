using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;

using ZallaNix.UIForm;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// A parameter that a field takes its value from ("use shared parameter"), found by the
    /// name the field stores (SaveString) on a family instance, or on the selected types of the
    /// family being edited. Name is empty when no such parameter exists; Value is its value as
    /// text, Varies when the types disagree.
    /// </summary>
    public class DMSharedParameterClass
    {
        /// <summary>Where to find the parameter in a family document: the document, the stored name and the types to read.</summary>
        public class ParameterClass
        {
            public Document doc { get; set; }
            public string savedSharedParameterString { get; set; }
            public List<FamilyType> typeList { get; set; }
        }

        public DMSharedParameterClass()
        {
        }

        /// <summary>The instance's parameter of the stored name.</summary>
        public DMSharedParameterClass(FamilyInstance fi, string savedSharedParameterString)
        {
            SaveString = savedSharedParameterString ?? "";
            Parameter p = SaveString == "" ? null : fi?.LookupParameter(SaveString);
            if (p == null) return;
            Name = p.Definition.Name;
            Value = p.StorageType switch
            {
                StorageType.Double => p.AsDouble().ToString(),
                StorageType.Integer => p.AsInteger().ToString(),
                StorageType.String => p.AsString() ?? "",
                _ => p.AsValueString() ?? "",
            };
        }

        /// <summary>The family parameter of the stored name, read on every type of the list.</summary>
        public DMSharedParameterClass(ParameterClass parameterClass)
        {
            SaveString = parameterClass?.savedSharedParameterString ?? "";
            FamilyParameter fp = SaveString == "" ? null : parameterClass.doc?.FamilyManager?.get_Parameter(SaveString);
            if (fp == null) return;
            Name = fp.Definition.Name;
            List<string> values = (parameterClass.typeList ?? new List<FamilyType>()).Select(t => fp.StorageType switch
            {
                StorageType.Double => t.AsDouble(fp)?.ToString() ?? "",
                StorageType.Integer => t.AsInteger(fp)?.ToString() ?? "",
                _ => t.AsString(fp) ?? "",
            }).Distinct().ToList();
            Value = values.Count == 1 ? values[0] : values.Count == 0 ? "" : EditMultiUtil.Varies;
        }

        public string Name { get; set; } = "";
        public string Value { get; private set; } = "";

        /// <summary>What the field stores to find the parameter again.</summary>
        public string SaveString { get; } = "";

        /// <summary>The parameter and its value as the dialogs show them.</summary>
        public string DialogDisplay => string.IsNullOrEmpty(Name) || Value == EditMultiUtil.Varies ? Name : Name + " (" + Value + ")";

        public void SetValueToVaries()
        {
            Value = EditMultiUtil.Varies;
        }
    }
}
