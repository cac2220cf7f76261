// Stand-in for the Revit API (not Autodesk's code): the shared parameters file with its groups and their definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// The stand-in's own file format: one definition a line, "group TAB name TAB guid", optionally
    /// followed by "TAB spec type id"; blank lines and lines starting with # are skipped.
    /// </summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string fileName)
        {
            Groups = new DefinitionGroups(this);
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('\t');
                if (parts.Length < 3 || !Guid.TryParse(parts[2], out Guid guid))
                    throw new Exceptions.InvalidOperationException("Not a shared parameters line: " + raw);
                DefinitionGroup group = Groups[parts[0]] ?? Groups.Create(parts[0]);
                var def = new ExternalDefinition(parts[1], guid) { OwnerGroup = group };
                if (parts.Length > 3) def.DataType = new ForgeTypeId(parts[3]);
                group.Definitions.Add(def);
            }
        }

        public DefinitionGroups Groups { get; }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { }

        /// <summary>the group of that name, or null</summary>
        public DefinitionGroup this[string name] => groups.FirstOrDefault(g => g.Name == name);
        internal DefinitionGroup Create(string name)
        {
            var group = new DefinitionGroup(name);
            groups.Add(group);
            return group;
        }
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
        public IEnumerator<Definition> GetEnumerator() => definitions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
