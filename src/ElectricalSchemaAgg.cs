/*
 * Reads wire-size and wire-size-group tables from extensible storage on the document's data
 * storage element, and turns each stored row into a WireSize or WireSizeGroup object. Each table
 * is a set of maps. One map goes from a string key to an integer index, and the other maps go from
 * that index to each column, so GetList walks the first map and looks up every column by the
 * index. WireSize also offers comparison delegates for sorting, and a helper that collects the
 * sizes of groups used by circuits. Both types count as equal when their sName matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public class WireSize : IEquatable<WireSize>
    {
        /// <summary>
        /// Row index shared by every column map of the stored table; it is the value side of the
        /// sxWireSize map.
        /// </summary>
        public Int32 ixWireSize { get; set; }
        public String sName { get; set; }
        public String sxWireSizeGroup { get; set; }
        /// <summary>
        /// Read from storage in square inches.
        /// </summary>
        public Double dArea { get; set; }
        public Double dAreaConductor { get; set; }
        /// <summary>
        /// Used by CompareResistance and CompareGroupAndResistance, where larger values sort first.
        /// </summary>
        public Double dZ { get; set; }
        public string sLabel { get; set; }

        public static List<WireSize> GetList(Document doc)
        {
            Schema schema = ElectricalSchemas.GetWireSizeSchema();

            Entity entity = ElementInfo.GetDocumentDataStorage( doc ).GetEntity( schema );

            // A document without stored data gives an invalid entity, so a new, unstored entity of
            // the same schema is used instead and the field reads below do not run against an
            // invalid one.
            if ( !entity.IsValid() )
            {
                entity = new Entity( schema );
            }

            // The string-keyed map is the row list: each of its values is the row index that keys
            // every other map read below.
            IDictionary<String, Int32> lxWireSize = entity.Get<IDictionary<String, Int32>>( schema.GetField( "sxWireSize" ) );
            IDictionary<Int32, String> lName = entity.Get<IDictionary<Int32, String>>( schema.GetField( "sName" ) );
            IDictionary<Int32, String> lxWireSizeGroup = entity.Get<IDictionary<Int32, String>>( schema.GetField( "sxWireSizeGroup" ) );
            // Area is converted to square inches on read, while the two fields after it use the
            // Custom unit.
            IDictionary<Int32, Double> ldArea = entity.Get<IDictionary<Int32, Double>>( schema.GetField( "dArea" ), UnitTypeId.SquareInches);
            IDictionary<Int32, Double> ldAreaConductor = entity.Get<IDictionary<Int32, Double>>( schema.GetField( "dAreaConductor" ), UnitTypeId.Custom);
            IDictionary<Int32, Double> ldZ = entity.Get<IDictionary<Int32, Double>>( schema.GetField( "dZ" ), UnitTypeId.Custom);
            IDictionary<Int32, String> lsLabel = entity.Get<IDictionary<Int32, String>>( schema.GetField( "sLabel" ) );

            List<WireSize> wireSizes = new List<WireSize>();

            // A row index missing from any column map other than sLabel makes that indexer throw
            // KeyNotFoundException, ending the whole read. For example, an entry mapped to 7 needs
            // lName[7], lxWireSizeGroup[7], ldArea[7], ldAreaConductor[7] and ldZ[7].
            foreach ( KeyValuePair<String, Int32> item in lxWireSize )
            {
                WireSize wireSize = new WireSize();
                wireSize.ixWireSize = item.Value;
                wireSize.sName = lName[item.Value];
                // The label is the only optional column; a missing entry gives an empty string.
                wireSize.sLabel = lsLabel.GetValueOrDefault( item.Value, "" );
                wireSize.sxWireSizeGroup = lxWireSizeGroup[item.Value];
                wireSize.dArea = ldArea[item.Value];
                wireSize.dAreaConductor = ldAreaConductor[item.Value];
                wireSize.dZ = ldZ[item.Value];
                wireSizes.Add( wireSize );
            }

            // Rows come out in the enumeration order of the string-keyed map.
            return wireSizes;
        }
        /// <summary>
        /// This function looks at the list of circuits and returns the wire sizes of the groups used by circuits with wire size 30
        /// </summary>
        /// <param name="esList"></param>
        /// <returns></returns>
        private List<WireSize> GetListFromElectricalSystem(List<ElectricalSystem> esList)
        {
            // Null or empty input returns an empty list rather than null.
            if ( esList == null || esList.Count == 0)
            {
                return new List<WireSize>();
            }

            List<WireSize> returnSizeList = new List<WireSize>();

            foreach(ElectricalSystem es in esList)
            {
                if ( es == null )
                {
                    continue;
                }

                // Circuits without circuit info are skipped, as are null entries.
                DMElementInfo esInfo = ElementInfo.GetCircuitInfo(es);

                if (esInfo == null)
                {
                    continue;
                }

                int iWireSize = esInfo.GetInt(UIForm.CircuitFields.iWireSize);

                if (iWireSize == 30)
                {
                    // The circuit's sxWireSize field is matched against each size's
                    // sxWireSizeGroup below, and the stored table is read again for each matching
                    // circuit.
                    string groupName = esInfo.GetString(UIForm.CircuitFields.sxWireSize);

                    // This filters the wire sizes stored in the circuit's document by the circuit's group.
                    List<ZallaNix.WireSize> sizeList = GetList(es.Document).Where(w=> w.sxWireSizeGroup == groupName).ToList();

                    foreach(ZallaNix.WireSize size in sizeList)
                    {
                        // Contains uses Equals, which compares sName, so sizes reached through
                        // several circuits are added once, in first-seen order.
                        if (!returnSizeList.Contains(size))
                        {
                            returnSizeList.Add(size);
                        }
                    }
                }
            }

            return returnSizeList;
        }
        /// <summary>
        /// Sorts by dArea ascending: areas 0.1 against 0.2 give -1, so the smaller area comes
        /// first.
        /// </summary>
        public static int CompareArea(WireSize left, WireSize right)
        {
            if (left.dArea < right.dArea)
            {
                return -1;
            }
            else
            {
                if (left.dArea == right.dArea)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
        }
        /// <summary>
        /// Sorts by dZ descending, the reverse direction of CompareArea: dZ 0.5 against 0.2 gives
        /// -1, so the larger value comes first.
        /// </summary>
        public static int CompareResistance(WireSize left, WireSize right)
        {
            if (left.dZ > right.dZ)
            {
                return -1;
            }
            else
            {
                if (left.dZ == right.dZ)
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
        }
        /// <summary>
        /// Orders by group key with ordinal comparison, which is case-sensitive and by character
        /// code, and within one group by dZ descending as in CompareResistance.
        /// </summary>
        public static int CompareGroupAndResistance(WireSize left, WireSize right)
        {
            int iReturn = String.Compare(left.sxWireSizeGroup, right.sxWireSizeGroup, StringComparison.Ordinal);

            if (iReturn != 0)
            {
                return iReturn;
            }
            else
            {
                if (left.dZ > right.dZ)
                {
                    return -1;
                }
                else
                {
                    if (left.dZ == right.dZ)
                    {
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
        }

        public override string ToString()
        {
            return this.sName;
        }

        /// <summary>
        /// Null and non-WireSize objects are unequal; otherwise this defers to the typed Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            WireSize objAsPart = obj as WireSize;

            if (objAsPart == default) return false;

            else return Equals(objAsPart);
        }
        /// <summary>
        /// Equality rests only on sName, so two rows with different indexes but the same name are
        /// equal.
        /// </summary>
        public bool Equals(WireSize other)
        {
            if (other == default) return false;

            if (this.sName == other.sName) return true;

            return false;
        }

        public override int GetHashCode()
        {
            return this.ixWireSize.GetHashCode();
        }

        /// <summary>
        /// Null operands are settled before Equals is called: two nulls are equal, and one null is
        /// not.
        /// </summary>
        public static bool operator ==(WireSize info1, WireSize info2)
        {
            if (info1 is null || info2 is null)
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(WireSize info1, WireSize info2)
        {
            if (info1 is null || info2 is null)
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
    }

    /// <summary>
    /// Uses the same storage layout as WireSize with a single name column, and the same name-based
    /// equality.
    /// </summary>
    public class WireSizeGroup : IEquatable<WireSizeGroup>
    {
        public Int32 ixWireSizeGroup { get; set; }
        public String sName { get; set; }
        public String sxWireSizeGroup { get; set; }
        public static List<WireSizeGroup> GetList(Document doc)
        {
            Schema schema = ElectricalSchemas.GetWireSizeGroupSchema();

            Entity entity = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schema);

            if (!entity.IsValid())
            {
                entity = new Entity(schema);
            }

            // Each index from the string-keyed map looks up its group name; a missing name entry
            // throws KeyNotFoundException.
            IDictionary<String, Int32> lxWireSizeGroup = entity.Get<IDictionary<String, Int32>>(schema.GetField("sxWireSizeGroup"));
            IDictionary<Int32, String> lName = entity.Get<IDictionary<Int32, String>>(schema.GetField("sName"));

            List<WireSizeGroup> wireSizes = new List<WireSizeGroup>();

            foreach (KeyValuePair<String, Int32> item in lxWireSizeGroup)
            {
                WireSizeGroup wireSizeGroup = new WireSizeGroup();
                wireSizeGroup.ixWireSizeGroup = item.Value;
                wireSizeGroup.sName = lName[item.Value];
                wireSizes.Add(wireSizeGroup);
            }

            return wireSizes;
        }

        public override string ToString()
        {
            return this.sName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            WireSizeGroup objAsPart = obj as WireSizeGroup;

            if (objAsPart == default) return false;

            else return Equals(objAsPart);
        }
        public bool Equals(WireSizeGroup other)
        {
            if (other == default) return false;

            if (this.sName == other.sName) return true;

            return false;
        }

        public override int GetHashCode()
        {
            return this.ixWireSizeGroup.GetHashCode();
        }

        public static bool operator ==(WireSizeGroup info1, WireSizeGroup info2)
        {
            if (info1 is null || info2 is null)
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(WireSizeGroup info1, WireSizeGroup info2)
        {
            if (info1 is null || info2 is null)
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }
    }
}
