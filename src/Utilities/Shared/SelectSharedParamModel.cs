using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.Shared
{
    /// <summary>
    /// The parameters a field can be bound to, and the one picked. In a family document these are
    /// the family's parameters; for a placed device, the instance's parameters (the ones
    /// DMSharedParameterClass reads from an instance).
    /// SelectedParameter is set only when a pick is accepted.
    /// </summary>
    public class SelectSharedParamModel
    {
        /// <summary>
        /// doc is a family document; current is the name of the parameter bound now.
        /// </summary>
        public SelectSharedParamModel(Document doc, string current)
        {
            Doc = doc;
            ParameterNames = doc.FamilyManager.Parameters.Cast<FamilyParameter>()
                .Select(x => x.Definition.Name)
                .Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            SelectedName = ParameterNames.FirstOrDefault(x => x == current);
        }

        /// <summary>
        /// fi is the device the parameter is read from; current is the bound parameter's name or
        /// saved string.
        /// </summary>
        public SelectSharedParamModel(Document doc, FamilyInstance fi, string current)
        {
            Doc = doc;
            Instance = fi;
            var names = new List<string>();
            if (fi != null)
            {
                foreach (Parameter p in fi.Parameters) names.Add(p.Definition.Name);
            }
            ParameterNames = names.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            SelectedName = ParameterNames.FirstOrDefault(x => x == current);
        }

        public Document Doc { get; }
        public FamilyInstance Instance { get; }
        public List<string> ParameterNames { get; }
        public string SelectedName { get; set; }
        public DMSharedParameterClass SelectedParameter { get; private set; }

        /// <summary>
        /// Makes the picked name the SelectedParameter; false when nothing is picked.
        /// </summary>
        public bool Accept()
        {
            if (string.IsNullOrEmpty(SelectedName)) return false;
            if (Instance != null)
            {
                SelectedParameter = new DMSharedParameterClass(Instance, SelectedName);
            }
            else
            {
                SelectedParameter = new DMSharedParameterClass(new DMSharedParameterClass.ParameterClass
                {
                    doc = Doc,
                    savedSharedParameterString = SelectedName,
                    typeList = Doc.FamilyManager.Types.Cast<FamilyType>().ToList()
                });
            }
            return true;
        }
    }
}
