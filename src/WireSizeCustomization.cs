/*
 * Seeds the document's data storage with default wire size data when no group entity is found
 * there. It writes two extensible-storage entities: a group entity holding two conductor groups,
 * and a size entity whose columns are parallel dictionaries keyed by the same row index. Each size
 * row refers to its group by the group's name text, which keeps the two entities linked.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix
{
    internal class WireSizeCustomization
    {
        public const int DefaultSizingOption = -1;

        /// <summary>
        /// Only the group entity is checked; when it already exists, neither entity is written.
        /// </summary>
        public static void InitProject(Document doc)
        {
            var ent = ElementInfo.GetDocumentDataStorage(doc).GetEntity(ElectricalSchemas.GetWireSizeGroupSchema());
            if (ent == null || ent.Schema == null)
            {
                int i = 0;
                IDictionary<int, string> group = new Dictionary<int, string>();
                group.Add(0, "Copper, Uncoated");
                group.Add(1, "Copper, Coated");
                var ent1 = new Entity(ElectricalSchemas.GetWireSizeGroupSchema());
                // Group names are keyed 0 and 1, with an index map built from them by
                // DMUtil.CreateIndexMap stored beside them.
                ent1.Set("sName", group);
                ent1.Set("sxWireSizeGroup", DMUtil.CreateIndexMap(group));
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent1);

                IDictionary<int, string> nameCol = new Dictionary<int, string>(),
                                         labelCol = new Dictionary<int, string>(),
                                         groupCol = new Dictionary<int, string>();
                IDictionary<int, double> areaCol = new Dictionary<int, double>(),
                                         areaConductorCol = new Dictionary<int, double>(),
                                         zCol = new Dictionary<int, double>();
                i = 0;
                // Each row holds name, label, group name, area in square inches, conductor area
                // and Z. Every number must be a double literal, because the casts below unbox to
                // double and an int would throw.
                foreach (var row in new List<List<object>>
                {
                    // Name          label       group    area in^2   conductor area          Z
                    new List<object> { "#18 Uncoated", "#18",    group[0], .001,       1620.0,                7.77},
                    new List<object> { "#16 Uncoated", "#16",    group[0], .002,       2580.0,                4.89},
                    new List<object> { "#14 Uncoated", "#14",    group[0], .003,       4110.0,                3.07},
                    new List<object> { "#12 Uncoated", "#12",    group[0], .005,       6530.0,                1.93},
                    new List<object> { "#18 Coated"  , "#18 C",  group[1], .001,       1620.0,                8.08},
                    new List<object> { "#16 Coated"  , "#16 C",  group[1], .002,       2580.0,                5.08},
                    new List<object> { "#14 Coated"  , "#14 C",  group[1], .003,       4110.0,                3.19},
                    new List<object> { "#12 Coated"  , "#12 C",  group[1], .005,       6530.0,                2.01},
                })
                {
                    // The row position becomes the key in every column, so key 2 is "#14 Uncoated"
                    // in nameCol and its matching values in the other dictionaries.
                    nameCol.Add(i, row[0].ToString());
                    labelCol.Add(i, row[1].ToString());
                    groupCol.Add(i, row[2].ToString());
                    areaCol.Add(i, (double)row[3]);
                    areaConductorCol.Add(i, (double)row[4]);
                    zCol.Add(i, (double)row[5]);
                    i++;
                }
                var ent2 = new Entity(ElectricalSchemas.GetWireSizeSchema());
                ent2.Set("sName", nameCol);
                ent2.Set("sLabel", labelCol);
                ent2.Set("sxWireSize", DMUtil.CreateIndexMap(nameCol));
                // In this entity sxWireSizeGroup holds each size's group name, whereas the group
                // entity uses the same field for its index map.
                ent2.Set("sxWireSizeGroup", groupCol);
                // Areas are stored in square inches; the other two numeric columns use the custom
                // unit.
                ent2.Set("dArea", areaCol, UnitTypeId.SquareInches);
                ent2.Set("dAreaConductor", areaConductorCol, UnitTypeId.Custom);
                ent2.Set("dZ", zCol, UnitTypeId.Custom);
                ElementInfo.GetDocumentDataStorage(doc).SetEntity(ent2);

            }
        }
    }
}
