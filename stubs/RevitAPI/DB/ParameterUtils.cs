// Stand-in for the Revit API (not Autodesk's code): the lists of built-in parameter groups and specs, and their labels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public static partial class ParameterUtils
    {
        /// <summary>every group that GroupTypeId names</summary>
        public static IList<ForgeTypeId> GetAllBuiltInGroups() => Groups.Keys.ToList();

        internal static Dictionary<ForgeTypeId, string> Groups => ForgeTypeIdTable.Of(typeof(GroupTypeId));
    }

    public static partial class SpecUtils
    {
        /// <summary>every spec that SpecTypeId names (its nested classes too)</summary>
        public static IList<ForgeTypeId> GetAllSpecs() => Specs.Keys.ToList();

        internal static Dictionary<ForgeTypeId, string> Specs => ForgeTypeIdTable.Of(typeof(SpecTypeId));
    }

    /// <summary>the ids a class's static properties hold, each labelled by its property name in words ("IdentityData" is "Identity Data")</summary>
    internal static class ForgeTypeIdTable
    {
        public static Dictionary<ForgeTypeId, string> Of(Type holder)
        {
            var table = new Dictionary<ForgeTypeId, string>();
            foreach (Type t in new[] { holder }.Concat(holder.GetNestedTypes()))
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(ForgeTypeId)))
                    if (p.GetValue(null) is ForgeTypeId id && !table.ContainsKey(id))
                        table[id] = Regex.Replace(p.Name, "(?<=[a-z])(?=[A-Z])", " ");
            return table;
        }
    }
}
