// Stand-in for the Revit API (not Autodesk's code): the shared parameters file with its groups and their definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's shared parameters text file: tab-separated lines, "#" comment lines, a "*..." header
    /// naming the columns before each kind of line, "META version minversion", "GROUP id name" and
    /// "PARAM guid name datatype datacategory group visible description usermodifiable hidewhennovalue"
    /// (group is a GROUP's id). A GROUP or PARAM line that can't be read throws.
    /// </summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string fileName)
        {
            Filename = fileName;
            Groups = new DefinitionGroups(this);
            var byId = new Dictionary<string, DefinitionGroup>();
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string[] parts = raw.TrimEnd('\r').Split('\t');
                if (parts[0] == "GROUP" && parts.Length >= 3)
                    byId[parts[1]] = Groups[parts[2]] ?? Groups.Create(parts[2]);
                else if (parts[0] == "PARAM" && parts.Length >= 6 && Guid.TryParse(parts[1], out Guid guid) && byId.TryGetValue(parts[5], out DefinitionGroup group))
                    group.Definitions.Add(new ExternalDefinition(parts[2], guid) { OwnerGroup = group, DataType = DataTypeOf(parts[3]) });
                else if (parts[0] == "PARAM" || parts[0] == "GROUP")
                    throw new Exceptions.InvalidOperationException("Not a shared parameters line: " + raw);
            }
        }

        /// <summary>the spec of a DATATYPE column value (one SpecTypeId lacks keeps its own text)</summary>
        private static ForgeTypeId DataTypeOf(string dataType) => dataType switch
        {
            "TEXT" => SpecTypeId.String.Text,
            "MULTILINETEXT" => SpecTypeId.String.MultilineText,
            "INTEGER" => SpecTypeId.Int.Integer,
            "NUMBER" => SpecTypeId.Number,
            "LENGTH" => SpecTypeId.Length,
            "AREA" => SpecTypeId.Area,
            "VOLUME" => SpecTypeId.Volume,
            "YESNO" => SpecTypeId.Boolean.YesNo,
            "ELECTRICAL_CURRENT" => SpecTypeId.Current,
            "ELECTRICAL_POTENTIAL" => SpecTypeId.ElectricalPotential,
            "ELECTRICAL_POWER" => SpecTypeId.ElectricalPower,
            _ => new ForgeTypeId(dataType),
        };

        public string Filename { get; }
        public DefinitionGroups Groups { get; }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { }

        /// <summary>the group of that name, or null</summary>
        public DefinitionGroup this[string name] => groups.FirstOrDefault(g => g.Name == name);
        public DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            groups.Add(group);
            return group;
        }
        public int Size => groups.Count;
        public IEnumerator<DefinitionGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; Definitions = new Definitions(); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> definitions = new List<Definition>();

        /// <summary>the definition of that name, or null</summary>
        public Definition this[string name] => definitions.FirstOrDefault(d => d.Name == name);
        internal void Add(Definition definition) => definitions.Add(definition);
        public int Size => definitions.Count;
        public IEnumerator<Definition> GetEnumerator() => definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
