/*
 * Gathers the circuit-level logic for fire alarm electrical systems in a Revit model: seeding and
 * resolving circuit types, tracing the wired order of devices, computing circuit length, device
 * descriptions and connector loads, and writing device addresses. Most settings are resolved by
 * falling back from the circuit's stored info to its panel, then to the panel's family, then to
 * the project document, with -1 meaning "not set at this level". TraceDevicesOnCircuit underlies
 * length, addressing and branch-circuit load summation, which all walk its device order. Static
 * state lives across calls. The circuit-type list is loaded per document, and the addressing maps
 * are reset at the start of each addressing run. The writing methods either open their own
 * transaction or join one the caller holds.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;

namespace ZallaNix
{
    /// <summary>
    /// Holds only static helpers and nested classes and has no instance state of its own, so its
    /// members are called statically.
    /// </summary>
    internal class Circuit
    {
        /// <summary>
        /// Writes four default circuit types (NAC, SLC, Panel Control, Auxiliary) into the
        /// document's data storage as one entity of the circuit-type schema. The models are keyed 0
        /// to 3 and then split into one dictionary per field, all keyed by the same index, because
        /// the schema stores each field as its own map. Like any model change, SetEntity needs an
        /// open transaction. This method does not start one, so the caller must hold it.
        /// </summary>
        public static void InitTypes(Document doc)
        {
            var types = new Dictionary<int, CircuitTypeModel>();

            // Every default type shares this cable group and size, which are copied into each
            // model's DefaultCableGroup and DefaultCableSize.
            string def_type = "Copper, Uncoated"; 
            string def_size = "#18 Uncoated";

            // Only NAC sets class B end-of-line mode 1 with named symbols and enables voltage drop
            // calculation and upsizing. The other three leave both end-of-line modes at 0, which
            // GetEndOfLineFamilyAndType reads as "use the project's riser defaults".
            types.Add(0, new CircuitTypeModel
            {
                Name = "NAC",
                Label = "NAC",
                AddressPrefix = "N",
                AddressSuffix = "",
                SegmentFamily = "",
                SegmentType = "",
                iEolGraphicClassA = 0,
                sEolGraphicClassA = "",
                sEolTypeClassA = "" ,
                iEolGraphicClassB = 1,
                sEolGraphicClassB = "SYVAREN SYMBOL EOL (Unspecified)",
                sEolTypeClassB = "SYVAREN SYMBOL EOL (Unspecified)",
                DefaultCableGroup = def_type,
                DefaultCableSize = def_size,
                UpsizeForVd = true,
                CanCalcVd = true,
                sEolDeviceLabel = ""
            });

            types.Add(1, new CircuitTypeModel
            {
                Name = "SLC",
                Label = "SLC",
                AddressPrefix = "S",
                AddressSuffix = "",
                SegmentFamily = "",
                SegmentType = "",
                iEolGraphicClassA = 0,
                sEolGraphicClassA = "",
                sEolTypeClassA = "",
                iEolGraphicClassB = 0,
                sEolGraphicClassB = "",
                sEolTypeClassB = "",
                DefaultCableGroup = def_type,
                DefaultCableSize = def_size,
                UpsizeForVd = false,
                CanCalcVd = false,
                sEolDeviceLabel = ""
            });

            types.Add(2, new CircuitTypeModel
            {
                Name = "Panel Control",
                Label = "CTRL",
                AddressPrefix = "C",
                AddressSuffix = "",
                SegmentFamily = "",
                SegmentType = "",
                iEolGraphicClassA = 0,
                sEolGraphicClassA = "",
                sEolTypeClassA = "",
                iEolGraphicClassB = 0,
                sEolGraphicClassB = "",
                sEolTypeClassB = "",
                DefaultCableGroup = def_type,
                DefaultCableSize = def_size,
                UpsizeForVd = false,
                CanCalcVd = false,
                sEolDeviceLabel = ""
            });

            types.Add(3, new CircuitTypeModel
            {
                Name = "Auxiliary",
                Label = "AUX",
                AddressPrefix = "A",
                AddressSuffix = "",
                SegmentFamily = "",
                SegmentType = "",
                iEolGraphicClassA = 0,
                sEolGraphicClassA = "",
                sEolTypeClassA = "",
                iEolGraphicClassB = 0,
                sEolGraphicClassB = "",
                sEolTypeClassB = "",
                DefaultCableGroup = def_type,
                DefaultCableSize = def_size,
                UpsizeForVd = false,
                CanCalcVd = false,
                sEolDeviceLabel = ""
            });

            if (types.Count == 0)
                return;


            // One map per schema field. list1 is the reverse index from name to position, so two
            // types with the same name, or two null names (both stored as empty), would make Add
            // throw. Every other map goes from position to value.
            var list1 = new Dictionary<string, int>();
            var list2 = new Dictionary<int, string>();
            var list3 = new Dictionary<int, string>();
            var list4 = new Dictionary<int, string>();
            var list5 = new Dictionary<int, string>();
            var list6 = new Dictionary<int, string>();
            var list7 = new Dictionary<int, string>();
            var list8 = new Dictionary<int, int>();
            var list9 = new Dictionary<int, string>();
            var list10 = new Dictionary<int, string>();
            var list11 = new Dictionary<int, int>();
            var list12 = new Dictionary<int, string>();
            var list13 = new Dictionary<int, string>();
            var list14 = new Dictionary<int, string>();
            var list15 = new Dictionary<int, string>();
            var list16 = new Dictionary<int, bool>();
            var list17 = new Dictionary<int, bool>();
            var list18 = new Dictionary<int, string>();

            // The loop runs from 0 to Count-1 and indexes types[i] directly, so the keys added
            // above must be consecutive from 0; a gap would throw KeyNotFoundException. Null
            // strings are stored as empty strings.
            for (int i=0; i<types.Count; i++)
            {
                var x = types[i];

                string sx = x.Name ?? "";
                list1.Add(sx, i);
                list2.Add(i, sx);
                list3.Add(i, x.Label ?? "");
                list4.Add(i, x.AddressPrefix ?? "");
                list5.Add(i, x.AddressSuffix ?? "");
                list6.Add(i, x.SegmentFamily ?? "");
                list7.Add(i, x.SegmentType ?? "");
                list8.Add(i, x.iEolGraphicClassA);
                list9.Add(i, x.sEolGraphicClassA ?? "");
                list10.Add(i, x.sEolTypeClassA ?? "");
                list11.Add(i, x.iEolGraphicClassB);
                list12.Add(i, x.sEolGraphicClassB ?? "");
                list13.Add(i, x.sEolTypeClassB ?? "");
                list14.Add(i, x.DefaultCableGroup ?? "");
                list15.Add(i, x.DefaultCableSize ?? "");
                list16.Add(i, x.UpsizeForVd);
                list17.Add(i, x.CanCalcVd);
                list18.Add(i, x.sEolDeviceLabel ?? "");
            }

            // The field names passed to Set must match those defined by the circuit-type schema,
            // and each value type must match the field's declared map type. SetEntity then
            // overwrites any earlier entity of the same schema on the storage element.
            Entity obj = new Entity(ElectricalSchemas.GetCircuitTypeSchema());
            obj.Set<IDictionary<string, int>>("sxCircuitType", list1);
            obj.Set<IDictionary<int, string>>("sName", list2);
            obj.Set<IDictionary<int, string>>("sLabel", list3);
            obj.Set<IDictionary<int, string>>("sAddressPrefix", list4);
            obj.Set<IDictionary<int, string>>("sAddressSuffix", list5);
            obj.Set<IDictionary<int, string>>("sSegment_family", list6);
            obj.Set<IDictionary<int, string>>("sSegment_type", list7);
            obj.Set<IDictionary<int, int>>("iEolGraphicClassA", list8);
            obj.Set<IDictionary<int, string>>("sEolGraphicClassA", list9);
            obj.Set<IDictionary<int, string>>("sEolTypeClassA", list10);
            obj.Set<IDictionary<int, int>>("iEolGraphicClassB", list11);
            obj.Set<IDictionary<int, string>>("sEolGraphicClassB", list12);
            obj.Set<IDictionary<int, string>>("sEolTypeClassB", list13);
            obj.Set<IDictionary<int, string>>("sCableType", list14);
            obj.Set<IDictionary<int, string>>("sCableSize", list15);
            obj.Set<IDictionary<int, bool>>("bUpsizeForVoltageDrop", list16);
            obj.Set<IDictionary<int, bool>>("bCalculateVoltageDrop", list17);
            obj.Set<IDictionary<int, string>>("sEolDeviceLabel", list18);
            ElementInfo.GetDocumentDataStorage(doc).SetEntity(obj);
        }

        public static bool IsFeeder(ElectricalSystem es)
        {
            return IsFeeder(es, out _);
        }

        /// <summary>
        /// A circuit counts as a feeder when a panel is found downstream on it. The out parameter
        /// hands that panel back, so callers such as UpdateCircuitLoadParamClass can sum its loads
        /// without searching again.
        /// </summary>
        public static bool IsFeeder(ElectricalSystem es, out FamilyInstance panelDowstream)
        {
            panelDowstream = DistributionEquipment.FindDownstreamPanelOnCircuit(es);
            return panelDowstream != null;
        }

        /// <summary>
        /// Collects every element of the electrical circuit category in the document without
        /// filtering by system type, so power circuits appear alongside fire circuits.
        /// </summary>
        public static List<Element> FindAllCircuits(Document doc)
        {
            FilteredElementCollector collector_Device = new FilteredElementCollector(doc);
            collector_Device.OfCategory(BuiltInCategory.OST_ElectricalCircuit);

            var l = new List<Element>();
            foreach (Element e in collector_Device.ToElements())
            {
                l.Add(e);
            }
            return l;
        }

        /// <summary>
        /// Never returns null
        /// </summary>
        /// <param name="es"></param>
        /// <returns>Never returns null</returns>
        public static ElementSet ElectricalSystem_Elements(ElectricalSystem es)
        {
            
            // Space and spare slots, and every non-fire system, yield an empty set, so callers
            // that count or iterate the result see nothing for them. CalculateCircuitLength relies
            // on this size when it adds per-device makeup.
            if (es.CircuitType == CircuitType.Space || es.CircuitType == CircuitType.Spare
                || !IsFire(es))
                return new ElementSet();
            // Reading Elements can throw the Revit InvalidOperationException. That case also
            // becomes an empty set, which keeps the never-null promise.
            try
            {
                return es.Elements;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                return new ElementSet();
            }
        }

        public static bool IsFire(ElectricalSystem es)
        {
            return es.SystemType == ElectricalSystemType.FireAlarm;
        }

        /// <summary>
        /// Ordering for switchboard-style panels: plain ascending StartSlot, with non-fire circuits
        /// comparing equal.
        /// </summary>
        public static int CompareSwitchboard(ElectricalSystem left, ElectricalSystem right)
        {
            return Compare(left, right, true);
        }

        /// <summary>
        /// Sort comparison for circuits. A pair involving a non-fire circuit compares as equal (0).
        /// In switchboard mode slots sort ascending. Otherwise odd slots come before even ones, and
        /// each parity sorts ascending. Example: slots 4, 1, 2, 3 sort to 1, 3, 2, 4.
        /// </summary>
        public static int Compare(ElectricalSystem left, ElectricalSystem right, bool bSwitchboard)
        {
            if (!IsFire(left) || !IsFire(right))
            {
                return 0;
            }
            int num = left.StartSlot;
            int num2 = right.StartSlot;
            if (bSwitchboard)
            {
                return num.CompareTo(num2);
            }
            // An odd left slot precedes any even right slot (-1) and is compared by number against
            // another odd one.
            if (num % 2 == 1)
            {
                if (num2 % 2 == 1)
                {
                    return num.CompareTo(num2);
                }
                return -1;
            }
            // An even left slot sorts after an odd right slot (1); two even slots are compared by
            // number.
            if (num2 % 2 == 1)
            {
                return 1;
            }
            return num.CompareTo(num2);
        }

        public static string GetDescription(ElectricalSystem es, DMElementInfo infoCircuit, bool bRoomNameInCircuitDefault, bool bInTransaction)
        {
            return GetDescription(es, infoCircuit, bRoomNameInCircuitDefault, bInTransaction, false);
        }

        /// <summary>
        /// Builds a circuit description from the distinct, non-empty descriptions of its devices,
        /// sorted with the natural comparer and joined with ", ". Non-circuit slots (spares and
        /// spaces) return their LoadName unchanged. Only fire circuits contribute devices, because
        /// ElectricalSystem_Elements is empty otherwise, and then the text stays empty. Example:
        /// devices described "Strobe", "Horn", "Strobe" give two distinct entries joined in sorted
        /// order.
        /// </summary>
        public static string GetDescription(ElectricalSystem es, DMElementInfo infoCircuit, bool bRoomNameInCircuitDefault, bool bInTransaction, bool bWithoutPrefixAndSuffux)
        {
            if(es.CircuitType != CircuitType.Circuit) return es.LoadName;

            List<string> list = new List<string>();
            List<string> list2 = new List<string>();
            List<string> list3 = new List<string>();
            Document document = es.Document;

            // The foreach cast expects every element of the set to be a FamilyInstance; any other
            // element type would throw InvalidCastException here.
            foreach (FamilyInstance item in ElectricalSystem_Elements(es))
            {
                string deviceDescription = GetDeviceDescription(item, es);
                // Descriptions come through the cached GetDeviceDescription, keyed by device and
                // circuit, so repeated calls within one cache lifetime don't re-read connectors or
                // reopen families.
                if (deviceDescription != "" && !list.Contains(deviceDescription))
                {
                    list.Add(deviceDescription);
                }
            }

            string text = "";
            if (list.Count == 1)
            {
                text = list.First<string>();
            }
            else if (list.Count > 1)
            {
                using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                {
                    list.Sort(comparer);
                }
                // The first sorted entry seeds the text and the rest are appended after ", ", so
                // the result never has a leading or trailing separator.
                text = list.First<string>();
                list.RemoveAt(0);
                foreach (string item4 in list)
                {
                    text = text + ", " + item4;
                }
            }
            if (list2.Count == 1)
            {
                text = text + ", " + Options.filter(es, list2[0]);
            }
            else if (list3.Count > 0)
            {
                using (DMUtil.NaturalComparer comparer2 = new DMUtil.NaturalComparer())
                {
                    list3.Sort(comparer2);
                }
                string text2 = Options.filter(es, ", Room ") + list3[0];
                list3.RemoveAt(0);
                foreach (string item5 in list3)
                {
                    text2 = text2 + ", " + item5;
                }
                text += text2;
            }

            return text;
        }

        /// <summary>
        /// Returns the family-symbol description of a device on a circuit, memoised in
        /// DistributionEquipment.deviceDescriptionCache under the pair (device id, circuit id). A
        /// null circuit uses 0 as its id, so all circuit-less lookups for one device share an
        /// entry. When the cache is null, nothing is stored and every call recomputes, which for
        /// devices without an MEP model means opening the family again. A null device returns an
        /// empty string before the cache is touched.
        /// </summary>
        public static string GetDeviceDescription(FamilyInstance device, ElectricalSystem es)
        {
            string value = "";
            if(device == null) 
                return "";

            int circuitId = 0;
            if (es != null)
            {
                circuitId = es.Id.GetIntValue();
            }

            // TryGetValue fills value only on a hit. On a miss the value is rebuilt and, if the
            // cache exists, added under the same key that just missed, so this Add does not meet
            // an existing key.
            if (DistributionEquipment.deviceDescriptionCache == null || !DistributionEquipment.deviceDescriptionCache.TryGetValue(
                    new Tuple<int, int>(device.Id.GetIntValue(), circuitId),
                    out value))
            {
                DMElementInfo dmelementInfo = ElementInfo.GetFamilyInstanceInfo(device);
                value = GetFamilySymbolDescription(device, es);

                if (DistributionEquipment.deviceDescriptionCache != null)
                {
                    DistributionEquipment.deviceDescriptionCache
                        .Add(new Tuple<int, int>(device.Id.GetIntValue(), circuitId), value);
                }
            }
            return value;
        }

        /// <summary>
        /// Collects one text per relevant connector. No texts give an empty string, one is returned
        /// as is, and several are sorted naturally and joined with ", ". Instances with an MEP
        /// model are read live through their circuits' connectors. Instances without one have their
        /// family opened and its connector elements read, after which the family document is closed
        /// without saving. Repeated texts are kept here, unlike in GetDescription.
        /// </summary>
        public static string GetFamilySymbolDescription(FamilyInstance fi, ElectricalSystem es)
        {
            FamilySymbol familySymbol = fi.Symbol;
            DMElementInfo dmelementInfo = ElementInfo.GetFamilyInfo(familySymbol.Family);
            string value = "";
            List<string> list = new List<string>();

            if(fi.MEPModel != null)
            {
                // With a null es, every system the instance belongs to is scanned. Otherwise only
                // the matching circuit is scanned, so a device on two circuits reports just the
                // connectors on the requested one.
                foreach (ElectricalSystem electricalSystem in fi.MEPModel.GetElectricalSystems())
                {
                    if (es == null || electricalSystem.Id == es.Id)
                    {
                        // A circuit's connectors reference the device connectors wired to it. Only
                        // references owned by this same instance are kept, which filters out the
                        // other devices on the circuit.
                        foreach (Connector connector in electricalSystem.ConnectorManager.Connectors)
                        {
                            foreach (Connector connector2 in connector.AllRefs)
                            {
                                if (connector2.Owner.Id == fi.Id)
                                {
                                    MEPFamilyConnectorInfo mepfamilyConnectorInfo = connector2.GetMEPConnectorInfo()
                                        as MEPFamilyConnectorInfo;
                                    if (mepfamilyConnectorInfo != null)
                                    {
                                        // The connector value read next defaults to 1.0, so a
                                        // connector lacking it, or holding a non-double value,
                                        // still counts. Only an explicit 0.0 excludes the
                                        // connector.
                                        double value2 = 1.0;
                                        ParameterValue connectorParameterValue = mepfamilyConnectorInfo 
                                            .GetConnectorParameterValue(new ElementId(
                                            (BuiltInParameter)(-1140004L)));
                                        
                                        if (connectorParameterValue != null)
                                        {
                                            DoubleParameterValue doubleParameterValue = connectorParameterValue 
                                                as DoubleParameterValue;
                                            if (doubleParameterValue != null)
                                            {
                                                value2 = doubleParameterValue.Value;
                                            }
                                        }

                                        if (value2 != 0.0)
                                        {
                                            // Falls back to the instance name unless the parameter
                                            // below holds an element id that resolves in the
                                            // document; that element's name is then passed through
                                            // Options.filter with the instance.
                                            string text = fi.Name;
                                            ParameterValue connectorParameterValue2 = mepfamilyConnectorInfo 
                                                .GetConnectorParameterValue(new ElementId(
                                                (BuiltInParameter)(-1140014L))); //connection description
                                            if (connectorParameterValue2 != null)
                                            {
                                                ElementIdParameterValue elementIdParameterValue 
                                                    = connectorParameterValue2 as ElementIdParameterValue;
                                                if (elementIdParameterValue != null)
                                                {
                                                    Element element = fi.Document.GetElement(elementIdParameterValue.Value);
                                                    if (element != null)
                                                    {
                                                        text = Options.filter(fi, element.Name);
                                                    }
                                                }
                                            }

                                            list.Add(text);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Without an MEP model, the family is opened for editing and the instance's type
                // name is handed to DMUtil.SetFamilyType inside a temporary transaction before the
                // connector elements are read. Rolling back discards anything that transaction
                // changed. Close(false) shuts the family without saving, and the finally block
                // closes it again only while it is still valid, so an exception partway through
                // does not leave the family document open.
                Document document = DMUtil.EditFamilyWithoutWarnings(fi.Document, fi.Symbol.Family);
                try
                {
                    using (Transaction transaction = new Transaction(document, "t"))
                    {
                        transaction.Start();
                        DMUtil.SetFamilyType(document, fi.Symbol.Name);
                        FilteredElementCollector filteredElementCollector
                            = new FilteredElementCollector(document);
                        filteredElementCollector.OfClass(typeof(ConnectorElement));
                        foreach (ConnectorElement connectorElement in filteredElementCollector.ToElements())
                        {
                            Parameter parameter = connectorElement.get_Parameter((BuiltInParameter)(-1140014L)); //connection description
                            if (parameter != null)
                            {
                                list.Add(Options.filter(fi, parameter.AsValueString()));
                            }
                        }
                        transaction.RollBack();
                    }
                    document.Close(false);
                }
                finally
                {
                    if (document != null && document.IsValidObject)
                    {
                        try { document.Close(false); } catch { }
                    }
                }
            }

            // No texts give an empty string and a single text is returned unchanged. Only two or
            // more go through sorting and joining.
            if (list.Count == 0)
            {
                return "";
            }
            else if (list.Count == 1)
            {
                return list[0];
            }
            else
            {
                using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                {
                    list.Sort(comparer);
                }
                value = list[0];
                list.RemoveAt(0);
                foreach (string item in list)
                {
                    value = value + ", " + item;
                }
                return value;
            }
        }

        /// <summary>
        /// Resolves the circuit class through a fallback chain: the circuit's own setting, then the
        /// panel's, then the panel family's, then the project's document info. The family is
        /// consulted only when the panel value is -1; any other panel value that is neither A nor B
        /// skips straight to the project. At project level only the class A option returns true, so
        /// an unset or other value means class B. es.BaseEquipment must be non-null whenever the
        /// circuit setting doesn't decide.
        /// </summary>
        public static bool IsClassA(ElectricalSystem es)
        {
            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
            int iCircuitClass = infoCircuit.GetInt(CircuitFields.iCircuitClass);

            if (iCircuitClass == CircuitFields.Values.iCircuitClass_A)
            {
                return true;
            }
            if(iCircuitClass == CircuitFields.Values.iCircuitClass_B)
            {
                return false;
            }
            
            // If not found, check the panel
            DMElementInfo infoPanel = ElementInfo.GetPanelInfo(es.BaseEquipment);
            int iPanelClass = infoPanel.GetInt(PanelFields.iCircuitClass);

            if (iPanelClass == PanelFields.Values.iCircuitClass_A)
            {
                return true;
            }
            if (iPanelClass == PanelFields.Values.iCircuitClass_B)
            {
                return false;
            }

            if(iPanelClass == -1)
            {
                DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(es.BaseEquipment.Symbol.Family);
                int iFamilyClass = infoFamily.GetInt(FamilyFields.iCircuitClass);
                
                if(iFamilyClass == FamilyFields.Values.iCircuitClass_A)
                {
                    return true;
                }
                if(iFamilyClass == FamilyFields.Values.iCircuitClass_B)
                {
                    return false;
                }
            }
            
            // If still not found, check revit options
            DMElementInfo docInfo = ElementInfo.GetDocumentInfo((Element)es.BaseEquipment);
            int iClass = docInfo.GetInt("iCircuitClass");
            if(iClass == Options.iCircuitClass_A)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pairs a leftover device with its distance from a reference point. CompareTo orders by
        /// that distance, so List.Sort puts the nearest device first.
        /// </summary>
        private class FamilyDistance : IComparable<FamilyDistance>
        {
            public double dist;
            public FamilyInstance fi;

            public int CompareTo(FamilyDistance other)
            {
                return dist.CompareTo(other.dist);
            }
        }

        /// <summary>
        /// Adjacency record for one device during tracing. It holds the device's neighbours on the
        /// same circuit keyed by element id, whether one of its wires on this circuit reaches no
        /// other non-panel device (the homerun flag), and a count of other circuits seen on its
        /// connectors.
        /// </summary>
        private class DeviceConnection
        {
            public FamilyInstance device;
            /// <summary>
            /// Keyed by ElementId, so a neighbour reached through several wires is stored once;
            /// TryAdd leaves an existing key untouched.
            /// </summary>
            public Dictionary<ElementId, FamilyInstance> connectedDevices 
                = new Dictionary<ElementId, FamilyInstance>();
            public bool homerun = false;
            /// <summary>
            /// Summed connector by connector. A circuit seen on two different connectors of the
            /// device counts twice, because the list used to avoid repeats is rebuilt for each
            /// connector.
            /// </summary>
            public int otherCircuits = 0;
        }

        /// <summary>
        /// Settings bundle for CalculateCircuitLength: which distance method applies (orthogonal,
        /// shortest, Revit's own value or a stored fixed length), the building angle for orthogonal
        /// runs, and the two makeup lengths. Built from a circuit, it resolves these from the
        /// circuit info first and falls back to panel and project. The default constructor leaves
        /// es null, so es must be assigned before CalculateCircuitLength dereferences it.
        /// </summary>
        public class CalculateCircuitLengthClass
        {
            public ElectricalSystem es { get; set; } = null;
            public bool isOrthogonal { get; set; } = false;
            public bool isFixed { get; set; } = false;
            public bool isRevit { get; set; } = false;

            /// <summary>
            /// Angle given to Vector.VectorDistanceWithAngle when isOrthogonal is set; the other
            /// methods don't read it.
            /// </summary>
            public double dBuildingAngle { get; set; } = 0;

            /// <summary>
            /// Makeup added once for the whole circuit, and makeup added per device. At most one of
            /// the two is non-zero, because both read the same CircuitMakeupForEachDevice result in
            /// opposite senses.
            /// </summary>
            public double dFeederMakeup { get; set; } = 0;
            public double dDeviceMakeup { get; set; } = 0;


            // Default Constructor
            public CalculateCircuitLengthClass()
            {

            }

            /// <summary>
            /// Throws ArgumentNullException for a null circuit. Otherwise it stores the circuit,
            /// resolves the distance method and precomputes both makeup lengths.
            /// </summary>
            public CalculateCircuitLengthClass(ElectricalSystem es)
            {
                // Ensure the circuit is not null
                if (es == null)
                {
                    throw new System.ArgumentNullException(nameof(es), "ElectricalSystem cannot be null.");
                }

                this.es = es;

                // Retrieve circuit information
                DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
                InitializeFromCircuitInfo(circuitInfo);

                // Must come after es is assigned, since both makeup helpers read es and its base
                // equipment.
                SetMakeUp();
            }

            private void SetMakeUp()
            {
                dFeederMakeup = GetCircuitMakeupLengthWholeCircuit(es, es.BaseEquipment);
                dDeviceMakeup = GetCircuitMakeupLengthEachDevice(es, es.BaseEquipment);
            }

            /// <summary>
            /// A circuit value of -1 defers the whole choice to the panel and project. A value
            /// matching none of the four cases leaves every flag false and the angle 0, which
            /// CalculateCircuitLength treats as shortest distance. The revit and fixed cases leave
            /// isOrthogonal false, so if their own value proves unusable the computed fallback is
            /// also shortest distance.
            /// </summary>
            private void InitializeFromCircuitInfo(DMElementInfo infoCircuit)
            {
                int circuitDistanceMethod 
                    = infoCircuit.GetInt(CircuitFields.iCircuitDistanceMethod);

                if (circuitDistanceMethod == -1)
                {
                    // Fall back to panel and then Revit options
                    InitializeFromPanelOrProjectOptions();
                    return;
                }

                switch (circuitDistanceMethod)
                {
                    case CircuitFields.Values.iCircuitDistanceMethod_orthogonal:
                        dBuildingAngle = infoCircuit.GetDouble(CircuitFields.dBuildingAngle);
                        isOrthogonal = true;
                        break;
                    case CircuitFields.Values.iCircuitDistanceMethod_shortest: // euclidian
                        dBuildingAngle = 0;
                        isOrthogonal = false;
                        break;
                    case CircuitFields.Values.iCircuitDistanceMethod_revit:
                        dBuildingAngle = 0;
                        isRevit = true;
                        break;
                    case CircuitFields.Values.iCircuitDistanceMethod_fixed:
                        isFixed = true;
                        break;
                }
            }

            /// <summary>
            /// Only the orthogonal flag and the building angle are set here, so any panel or
            /// project method other than orthogonal is computed as shortest distance; isRevit and
            /// isFixed stay false on this path. Project values are read by string key from the
            /// document info reached through the base equipment.
            /// </summary>
            private void InitializeFromPanelOrProjectOptions()
            {
                DMElementInfo infoPanel = ElementInfo.GetPanelInfo(es.BaseEquipment);
                int panelDistanceMethod = infoPanel.GetInt(PanelFields.iCircuitDistanceMethod);

                if (panelDistanceMethod == -1)
                {
                    // Fall back to Revit options if panel settings are -1
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(es.BaseEquipment);
                    isOrthogonal = docInfo.GetInt("iCircuitDistanceMethod") == Options.iCircuitDistanceMethod_orthogonal;
                    dBuildingAngle = docInfo.GetDouble("dBuildingAngle");
                }
                else
                {
                    // Apply panel-specific settings
                    dBuildingAngle = infoPanel.GetDouble(PanelFields.dCircuitBuildingAngle);
                    isOrthogonal = panelDistanceMethod == PanelFields.Values.iCircuitDistanceMethod_orthogonal;
                }
            }
        }
        /// <summary>
        /// Walks the traced devices in order and sums each hop from the previous point, starting at
        /// the panel's insertion point; class A circuits append the panel, so the run returns to
        /// it. Each hop is a horizontal distance plus the absolute height difference. The
        /// horizontal part is the building-angle vector distance when orthogonal, otherwise the
        /// straight plan length. Example: a panel at (0,0,0) and one device at (3,4,10) under the
        /// shortest method give 5 + 10 = 15 before makeup. Only the computed total is written back;
        /// the Revit and fixed early returns write nothing.
        /// </summary>
        public static double CalculateCircuitLength(CalculateCircuitLengthClass classObj, bool bInTransaction = false)
        {
            ElectricalSystem es = classObj.es;
            // Revit method: returns the built-in parameter below as a double. When the circuit
            // lacks that parameter, execution falls through to the geometric calculation.
            if (classObj.isRevit)
            {
                Parameter parameter = es.get_Parameter((BuiltInParameter)(-1140039L));
                if (parameter != null)
                {
                    return parameter.AsDouble();
                }
            }

            // Fixed method: a stored length of 0 or less is treated as unset, and the geometric
            // calculation runs instead.
            if (classObj.isFixed)
            {
                DMElementInfo circ_Info = ElementInfo.GetCircuitInfo(es);
                double len = circ_Info.GetDouble(CircuitFields.dCircuitLength);
                if (len > 0)
                {
                    return len;
                }
            }

            XYZ origin = es.BaseEquipment.InsertionPoint();
            double num = 0;
            double num2 = 0;
            // Per-device makeup is non-zero only when makeup is applied per device; below it is
            // multiplied by the element count.
            double length = GetCircuitMakeupLengthEachDevice(es, es.BaseEquipment);

            Dictionary<int, int> d = new Dictionary<int, int>();
            // d must be a fresh dictionary, because the trace adds every mapped device id to it
            // with Add.
            List<FamilyInstance> dl = TraceDevicesOnCircuitSingleList(es, ref d);
            // Appending the panel last adds the hop from the final device back to the panel,
            // closing the loop for class A circuits.
            if (IsClassA(es)) dl.Add(es.BaseEquipment);

            foreach (FamilyInstance x in dl)
            {
                if (x == null) { continue; }

                XYZ deviceLocation = x.InsertionPoint();

                double xLegLength = Math.Abs(deviceLocation.X - origin.X);
                double yLegLength = Math.Abs(deviceLocation.Y - origin.Y);
                double zLegLength = Math.Abs(deviceLocation.Z - origin.Z);

                if (classObj.isOrthogonal)
                {
                    Vector v = new Vector(xLegLength, yLegLength);
                    num2 = v.VectorDistanceWithAngle(classObj.dBuildingAngle);
                    num2 += zLegLength;
                    num += num2;
                }
                else
                {
                    // Euclidean distance in plan only. Height is added separately as a straight
                    // vertical leg, so a hop is not the true 3D distance.
                    num2 = Math.Sqrt(xLegLength * xLegLength + yLegLength * yLegLength);
                    num2 += zLegLength;
                    num += num2;
                }
                // Each hop starts where the previous device sits, so the total is a chained path
                // rather than a sum of panel-to-device distances.
                origin = x.InsertionPoint();
            }

            // ElectricalSystem_Elements is empty for non-fire circuits, so per-device makeup
            // applies only to fire circuits. Example: 8 devices with a makeup of 2.0 add 16.0.
            num += (double)ElectricalSystem_Elements(es).Size * length;
            num += GetCircuitMakeupLengthWholeCircuit(es, es.BaseEquipment);

            // With bInTransaction the caller already holds an open transaction. This one is then
            // neither started nor committed, and the writes join the caller's.
            using (Transaction transaction = new Transaction(es.BaseEquipment.Document, "Updating Circuit Length"))
            {
                if (!bInTransaction)
                {
                    transaction.Start();
                }
                DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
                circuitInfo.SetDouble(CircuitFields.dCircuitLength, num);
                circuitInfo.SaveDuringTransaction();

                //Write to Revit Systems Native Length Parameter
                es.SetParam(DMP.SYVAREN_Length, num);

                if (!bInTransaction)
                {
                    transaction.Commit();
                }
            }
            return num;
        }

        public static double GetDeviceLoad_NoTransaction(FamilyInstance device)
        {
            return Device.GetLoad(device);
        }

        /// <summary>
        /// Calculates the circuit makeup length for the electrical system based on panel and device settings.
        /// </summary>
        /// <param name="es">The electrical system.</param>
        /// <param name="panel">The FamilyInstance representing the panel.</param>
        /// <returns>The calculated circuit makeup length.</returns>
        public static double GetCircuitMakeupLengthEachDevice(ElectricalSystem es, FamilyInstance panel)
        {
            double length = 0.0;
            if (CircuitMakeupForEachDevice(es, panel))
            {
                length = GetCircuitMakeup(es, panel);
            }
            return length;
        }

        /// <summary>
        /// Mirror of GetCircuitMakeupLengthEachDevice: it returns the makeup only when makeup is
        /// not applied per device, so the two never both return a makeup.
        /// </summary>
        public static double GetCircuitMakeupLengthWholeCircuit(ElectricalSystem es, FamilyInstance panel)
        {
            double length = 0.0;
            if (!CircuitMakeupForEachDevice(es, panel))
            {
                length = GetCircuitMakeup(es, panel);
            }
            return length;
        }

        /// <summary>
        /// Determines whether circuit makeup should be considered for each device based on project or panel settings.
        /// </summary>
        /// <param name="es">The electrical system.</param>
        /// <param name="panel">The FamilyInstance representing the panel.</param>
        /// <returns>True if circuit makeup should be considered for each device; otherwise, false.</returns>
        private static bool CircuitMakeupForEachDevice(ElectricalSystem es, FamilyInstance panel)
        {
            // The encodings differ by level. At the circuit, a stored 0 means per device and any
            // other value except -1 means whole circuit. At the panel, 1 means per device. The
            // project stores a bool. A -1 at the circuit or panel passes the decision down one
            // level.
            int projectSettings = 1;
            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
            if (infoCircuit.GetInt(CircuitFields.iCircuitMakeupEachDevice) == -1)
            {
                DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
                projectSettings = infoPanel.GetInt(PanelFields.iCircuitMakeupEachDevice);
                if (projectSettings == -1)
                {
                    DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel);
                    return infoDocument.GetBool("bCircuitMakeupEachDevice");
                }
                return infoPanel.GetInt(PanelFields.iCircuitMakeupEachDevice) == 1;
            }
            return infoCircuit.GetInt(CircuitFields.iCircuitMakeupEachDevice) == 0;
        }

        /// <summary>
		/// Calculates circuit makeup for the electrical system based on circuit or panel specified settings.
		/// </summary>
		/// <param name="es">The electrical system.</param>
		/// <param name="panel">The FamilyInstance representing the panel.</param>
		/// <returns>The calculated circuit makeup.</returns>
		private static double GetCircuitMakeup(ElectricalSystem es, FamilyInstance panel)
        {
            // Starts from the project makeup length. A set circuit value wins; when the circuit is
            // -1, a panel value that is not -1 wins instead. The int fields only say whether a
            // level is set, and the length comes from the matching double field. Example: circuit
            // -1, panel set with 3.0 and project 5.0 give 3.0.
            DMElementInfo infoDocument = ElementInfo.GetDocumentInfo(panel);

            double length = infoDocument.GetDouble("dCircuitMakeupLength");

            DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);

            if (infoCircuit.GetInt(CircuitFields.iCircuitMakeup) == -1)
            {
                DMElementInfo infoPanel = ElementInfo.GetPanelInfo(panel);
                if (infoPanel.GetInt(PanelFields.iCircuitMakeup) != -1)
                {
                    length = infoPanel.GetDouble(PanelFields.dCircuitMakeup);
                }
            }
            else
            {
                length = infoCircuit.GetDouble(CircuitFields.dCircuitMakeup);
            }

            return length;
        }

        /// <summary>
        /// Returns the same constant standby and alarm figures for any device, named "FamilyName
        /// TypeName"; nothing else is read from the device.
        /// </summary>
        public static FireLoad GetDeviceLoad(FamilyInstance device)
        {
            FireLoad fireLoad = new FireLoad();

            fireLoad.Name = device.Symbol.FamilyName + " " + device.Symbol.Name;
            fireLoad.StandbyLoad = 0.0004;
            fireLoad.AlarmLoad = 0.005;

            return fireLoad;
        }

        /// <summary>
        /// Resolves the alarm and standby load for one connector of a device, matched by the
        /// connector's description. Family connector defaults are found first, and then
        /// per-instance overrides for the same connector replace individual values. Returns true
        /// when either source produced a load. A null device, an empty description, missing family
        /// info or a negative type code returns false. Speaker-power modes divide the resolved
        /// speaker power by dSystemVoltage, and a voltage of 0 or less, including the default -1,
        /// gives an alarm load of 0.
        /// </summary>
        public static bool TryGetDeviceLoad(FamilyInstance device, string connectorDescription, out FireLoad fireLoad, double dSystemVoltage = -1)
        {
            fireLoad = null;
            if (device == null) return false;

            string connDesc = (connectorDescription ?? "").Trim();
            if (string.IsNullOrEmpty(connDesc))
            {
                return false;
            }

            string deviceName = Circuit.DeviceDescription.GetDeviceDescription(device) ?? "";
            deviceName = string.IsNullOrEmpty(deviceName) ? "Unnamed Device" : deviceName.Trim();

            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(device);
            if (infoFamily == null) return false;

            // The family stores one code per type, looked up under a key built from the type name.
            // A negative code ends the lookup with false.
            int code = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(device.Symbol.Name));
            if (code < 0) return false;

            // 1) Family connector defaults (typed)
            var data = CustomConnectorLoadHelper.GetFireFamilyDataFromInfoFamily(device, code);
            if (data != null && data.Count > 0)
            {
                // The requested description is trimmed and compared ignoring case, and only the
                // first matching connector entry is used.
                var match = data.FirstOrDefault(c => string.Equals(c.Description, connDesc, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    // base defaults from connector data
                    double alarm = match.dAlarmLoadDefault;
                    // In speaker mode the alarm load is speaker power over system voltage; for
                    // example, 12 over 24 gives 0.5. Modes other than these two keep the family
                    // default alarm value.
                    if (match.iAlarmLoadMode == 3 && !string.IsNullOrEmpty(match.sAlarmLoad_SharedParameter)) // based on shared parameter
                    {
                        alarm = device.GetParamReturnDouble(match.sAlarmLoad_SharedParameter);
                    }
                    else if (match.iAlarmLoadMode == FamilyFields.Values.iBasedOnSpeakerPower)
                    {
                        double speaker = Device.ResolveSpeakerPower(device, ElementInfo.GetFamilyInstanceInfo(device), infoFamily, code);
                        alarm = dSystemVoltage > 0 ? speaker / dSystemVoltage : 0;
                    }

                    // Standby has no speaker mode; it is the family default unless the
                    // shared-parameter mode names a parameter.
                    double standby = match.dStandbyLoadDefault;
                    if (match.iStandbyLoadMode == 3 // based on shared parameter
                        && !string.IsNullOrEmpty(match.sStandbyLoad_SharedParameter))
                    {
                        standby = device.GetParamReturnDouble(match.sStandbyLoad_SharedParameter);
                    }

                    fireLoad = new FireLoad
                    {
                        Name = deviceName,
                        AlarmLoad = alarm,
                        StandbyLoad = standby
                    };
                }
            }

            // 2) Per-connector overrides (family instance)
            DMElementInfo infoInstance = ElementInfo.GetFamilyInstanceInfo(device);
            // Missing instance info returns false here, even when a family default load was
            // already built above.
            if (infoInstance == null) return false;

            var custom = CustomConnectorLoadHelper.GetFireLoadFromInstance(device, infoInstance, connDesc);

            // Overrides apply only when instance data exists and isn't marked as
            // family-defaults-only. A stored value replaces the family figure only when it is
            // present, non-negative and its type isn't -1. Reaching this block returns true even
            // if no value was actually overridden.
            if (custom != null && !custom.UseFamilyDefaultsOnly)
            {
                if (fireLoad == null)
                {
                    fireLoad = new FireLoad { Name = deviceName };
                }

                // --- Standby loads ---
                if (custom.StandByLoad.Value.HasValue && custom.StandByLoad.Value >= 0 && custom.StandByLoadType != -1)
                {
                    fireLoad.StandbyLoad = custom.StandByLoad.Value.Value;
                }

                // --- Alarm loads ---
                if (custom.AlarmLoadType == FamilyFields.Values.iBasedOnSpeakerPower)
                {
                    double speaker = Device.ResolveSpeakerPower(device, infoInstance, infoFamily, code);
                    fireLoad.AlarmLoad = dSystemVoltage > 0 ? speaker / dSystemVoltage : 0;
                }
                else if (custom.AlarmLoad.Value.HasValue && custom.AlarmLoad.Value >= 0 && custom.AlarmLoadType != -1)
                {
                    fireLoad.AlarmLoad = custom.AlarmLoad.Value.Value;
                }

                return true;
            }

            // 3) If we reached here, we still might have a family connector default above
            return fireLoad != null;
        }

        /// <summary>
        /// Voltage used by speaker-power loads. A null panel yields 0, which makes TryGetDeviceLoad
        /// set speaker-mode alarm loads to 0.
        /// </summary>
        public static double GetSpeakerPowerVoltage(FamilyInstance panel)
        {
            if (panel == null) return 0;

            return VoltageDrop.GetSystemVoltageFromInstance(panel);
        }

        /// <summary>
        /// Resolves the length settings from the circuit and runs CalculateCircuitLength, which
        /// also stores a computed result.
        /// </summary>
        public static double CalculateCircuitLegth(ElectricalSystem es, bool bInTransaction = false)
        {
            CalculateCircuitLengthClass CC = new CalculateCircuitLengthClass(es);
            return Circuit.CalculateCircuitLength(CC, bInTransaction);
        }

        public static string ConvertCircuitNumberToString(ElectricalSystem es)
        {
            return DistributionEquipment.ConvertCircuitNumberToString(es);
        }

        /// <summary>
        /// Flattens the traced runs into one list in run order, keeping only the first occurrence
        /// of each device id. Devices at branch points start queued runs as well, so they would
        /// otherwise repeat. The lookup dictionary is passed through to TraceDevicesOnCircuit,
        /// which fills it with each device's count of other circuits.
        /// </summary>
        public static List<FamilyInstance> TraceDevicesOnCircuitSingleList(ElectricalSystem circuit,
            ref Dictionary<int, int> connectedCircuitLookup) //{ deviceId = # connected devices }
        {
            List<FamilyInstance> singlelist = new List<FamilyInstance>();
            List<int> ids_in_list = new List<int>();
            List<List<FamilyInstance>> trace = TraceDevicesOnCircuit(circuit, ref connectedCircuitLookup);

            foreach (List<FamilyInstance> l in trace)
            {
                foreach (FamilyInstance i in l)
                {
                    if (!ids_in_list.Contains(i.Id.GetIntValue()))
                    {
                        singlelist.Add(i);
                        ids_in_list.Add(i.Id.GetIntValue());
                    }
                }
            }

            return singlelist;
        }

        /// <summary>
        /// Reconstructs wiring order as a list of runs. First it builds an adjacency map of the
        /// circuit's non-panel devices from the wires on this circuit, marking a device as a
        /// homerun when one of its wires reaches no other device. Each homerun then seeds runs that
        /// are walked from neighbour to neighbour, consuming devices so none is walked twice, with
        /// extra neighbours at a branch queued as new runs. Devices never reached are sorted by
        /// distance from the panel and appended.
        /// </summary>
        public static List<List<FamilyInstance>> TraceDevicesOnCircuit(ElectricalSystem circuit,
            ref Dictionary<int, int> connectedCircuitLookup) //{ deviceId = # connected devices } 
        {
            Dictionary<ElementId, DeviceConnection> deviceConnections 
                = new Dictionary<ElementId, DeviceConnection>();
            foreach (Element element in circuit.Elements)
            {
                FamilyInstance deviceA = element as FamilyInstance;

                if (deviceA == null)
                {
                    continue;
                }

                // Panels are skipped both as circuit members and as wire ends, so the map holds
                // only field devices.
                if(DistributionEquipment.IsPanel(deviceA))
                {
                    continue;
                }

                DeviceConnection deviceConnection;
                // An entry may already exist because an earlier device recorded this one as its
                // neighbour; reusing it keeps that link.
                if (!deviceConnections.TryGetValue(deviceA.Id, out deviceConnection))
                {
                    deviceConnection = new DeviceConnection
                    {
                        device = deviceA
                    };
                }

                // A device without connectors is never stored by this pass, unless another device
                // already linked to it. It then appears in no run and is not in the leftovers
                // either.
                if(deviceA.MEPModel == null || deviceA.MEPModel.ConnectorManager == null) continue;

                foreach (Connector connectorA in deviceA.MEPModel.ConnectorManager.Connectors)
                {
                    // Rebuilt for each connector, so a foreign circuit is counted once per
                    // connector it appears on.
                    List<int> circuitsInConnector = new List<int>();
                    foreach (Connector connectorWire in connectorA.AllRefs)
                    {
                        Element owner = connectorWire.Owner
;
                        Wire wire = owner as Wire;

                        if (wire == null)
                        {
                            continue;
                        }

                        MEPSystem wireCircuit = wire.MEPSystem;
                        if (wireCircuit == null)
                        {
                            continue;
                        }

                        int wireCircuitId = wireCircuit.Id.GetIntValue();
                        // A wire on this circuit: its far end is searched for a non-panel device
                        // other than deviceA. The break exits only the inner loop, so the outer
                        // loop over the wire's connectors keeps looking and the last match found
                        // wins.
                        if (wireCircuitId == circuit.Id.GetIntValue())
                        {
                            FamilyInstance deviceB = null;
                            foreach (Connector connectorB in wire.ConnectorManager.Connectors)
                            {
                                foreach (Connector connectorWireB in connectorB.AllRefs)
                                {
                                    Element owner2 = connectorWireB.Owner;
                                    FamilyInstance device = owner2 as FamilyInstance;

                                    if (device == null)
                                    {
                                        continue;
                                    }

                                    if (DistributionEquipment.IsPanel(device))
                                    {
                                        continue;
                                    }

                                    if (device.Id != deviceA.Id)
                                    {
                                        deviceB = device;
                                        break;
                                    }
                                }
                            }

                            // Links are recorded in both directions, so the walk can travel either
                            // way along the wire. The neighbour's entry is stored at once, so a
                            // later visit of deviceB finds the link.
                            if (deviceB != null)
                            {
                                deviceConnection.connectedDevices.TryAdd(deviceB.Id, deviceB);

                                DeviceConnection deviceConnection2;
                                if (!deviceConnections.TryGetValue(deviceB.Id, out deviceConnection2))
                                {
                                    deviceConnection2 = new DeviceConnection
                                    {
                                        device = deviceB
                                    };
                                }

                                deviceConnection2.connectedDevices.TryAdd(deviceA.Id, deviceA);

                                deviceConnections.Replace<ElementId, DeviceConnection>(deviceB.Id, deviceConnection2);
                            }
                            else
                            {
                                // A wire on this circuit with no other field device at its far
                                // end, for example one ending at a panel (panels are skipped
                                // above), makes this device a homerun and a starting point for the
                                // walk.
                                deviceConnection.homerun =  true;
                            }
                        }
                        else
                        {
                            if(!circuitsInConnector.Contains(wireCircuitId))
                            {
                                circuitsInConnector.Add(wireCircuitId);
                                deviceConnection.otherCircuits++;
                            }
                        }
                    }
                }

                // Stored after all connectors, so the neighbours, homerun flag and circuit count
                // gathered above are kept together.
                deviceConnections.Replace<ElementId, DeviceConnection>(deviceA.Id, deviceConnection);
            }

            List<List<FamilyInstance>> list = new List<List<FamilyInstance>>();
            List<List<FamilyInstance>> list4 = new List<List<FamilyInstance>>();

            foreach (KeyValuePair<ElementId, DeviceConnection> keyValuePair in deviceConnections)
            {
                // Each neighbour of a homerun seeds a two-device run [homerun, neighbour]. A
                // homerun without neighbours seeds nothing and stays in the map, so it ends up
                // among the leftovers sorted by distance.
                if (keyValuePair.Value.homerun)
                {
                    foreach (KeyValuePair<ElementId, FamilyInstance> pair in keyValuePair.Value.connectedDevices)
                    {
                        List<FamilyInstance> list2 = new List<FamilyInstance>();
                        list2.Add(keyValuePair.Value.device);
                        list2.Add(pair.Value);
                        list.Add(list2);
                    }
                }
                // Every mapped device gets an entry, including ones consumed later. Add throws if
                // the caller's dictionary already holds the id, which is why each caller passes a
                // new dictionary.
                connectedCircuitLookup.Add(keyValuePair.Value.device.Id.GetIntValue(), keyValuePair.Value.otherCircuits);
            }

            // Homeruns with seeded runs are removed before walking, so a walk that reaches one of
            // them stops there instead of passing through.
            foreach (List<FamilyInstance> list3 in list)
            {
                deviceConnections.Remove(list3.First<FamilyInstance>().Id);
            }

            // Each iteration takes the oldest queued run and extends it from its last device.
            // element2 is the device just before the tip, which stops the walk from stepping
            // straight back.
            while (list.Count > 0)
            {
                List<FamilyInstance> list5 = list[0];
                list.RemoveAt(0);
                FamilyInstance element2 = list5.First<FamilyInstance>();
                FamilyInstance familyInstance = list5.Last<FamilyInstance>();
                FamilyInstance item = null;

                while (familyInstance != null)
                {
                    DeviceConnection deviceConnection3;
                    if (deviceConnections.TryGetValue(familyInstance.Id, out deviceConnection3))
                    {
                        // Removing the tip before scanning its neighbours marks it as visited, so
                        // a later run reaching it stops, because TryGetValue fails. The first
                        // onward neighbour extends this run, and every further one is queued as a
                        // branch run starting at the tip.
                        deviceConnections.Remove(familyInstance.Id);
                        bool stop = true;

                        // Example: panel–A–B–C with D also wired to B. A is the homerun, and the
                        // seed [A,B] grows to [A,B,C] while [B,D] is queued. C has no onward
                        // neighbour, so [A,B,C] is saved, and then [B,D] is saved. Flattened, the
                        // order is A, B, C, D.
                        foreach (KeyValuePair<ElementId, FamilyInstance> keyValuePair2 in deviceConnection3.connectedDevices)
                        {
                            if (keyValuePair2.Key == element2.Id)
                            {
                                continue;
                            }

                            if(stop)
                            {
                                list5.Add(keyValuePair2.Value);
                                item = keyValuePair2.Value;
                                stop = false;
                            }
                            else
                            {
                                List<FamilyInstance> list7 = new List<FamilyInstance>();
                                list7.Add(familyInstance);
                                list7.Add(keyValuePair2.Value);
                                list.Add(list7);
                            }
                        }

                        // If stop is still true there was no onward neighbour, so the run is saved
                        // and ends. Otherwise the walk advances, and the current tip becomes the
                        // previous device.
                        if (stop)
                        {
                            list4.Add(list5);
                            familyInstance = null;
                        }
                        else
                        {
                            element2 = familyInstance;
                            familyInstance = item;
                        }
                    }
                    else
                    {
                        // The tip was already consumed by another run or is a homerun, so it stays
                        // as this run's last entry but is not walked again.
                        list4.Add(list5);
                        familyInstance = null;
                    }
                }
            }

            // Leftovers are devices no walk reached, such as groups not linked to any seeded
            // homerun. They are ordered nearest first from the panel; with no panel, from the
            // first family instance on the circuit; failing that, from the origin.
            if (deviceConnections.Count > 0)
            {
                FamilyInstance baseEquipment = circuit.BaseEquipment;
                XYZ xyz = Autodesk.Revit.DB.XYZ.Zero;
                if (baseEquipment != null)
                {
                    xyz = baseEquipment.InsertionPoint();
                }
                else
                { 
                    FamilyInstance familyInstance2 = circuit.Elements?.Cast<Element>().OfType<FamilyInstance>()
                        .FirstOrDefault();
                    xyz = familyInstance2 == null ? XYZ.Zero : familyInstance2.InsertionPoint();
                }

                List<FamilyDistance> list6 = new List<FamilyDistance>();
                using (Dictionary<ElementId, DeviceConnection>.Enumerator enumerator5 = deviceConnections.GetEnumerator())
                {
                    while (enumerator5.MoveNext())
                    {
                        KeyValuePair<ElementId, DeviceConnection> keyValuePair3 = enumerator5.Current;
                        FamilyDistance familyDistance = new FamilyDistance();
                        familyDistance.dist = keyValuePair3.Value.device.InsertionPoint().DistanceTo(xyz);
                        familyDistance.fi = keyValuePair3.Value.device;
                        list6.Add(familyDistance);
                    }
                }

                // Sort uses FamilyDistance.CompareTo, so the nearest device comes first; equal
                // distances have no guaranteed order.
                list6.Sort();
                List<FamilyInstance> list8 = new List<FamilyInstance>();
                foreach (FamilyDistance familyDistance2 in list6)
                {
                    list8.Add(familyDistance2.fi);
                }

                // With exactly one run, the leftovers are appended to it, keeping a single chain;
                // otherwise they form one extra run at the end.
                if (list4.Count == 1)
                {
                    List<FamilyInstance> first = list4.First<List<FamilyInstance>>();
                    first.AddRange(list8);
                    list4.RemoveAt(0);
                    list4.Add(first);
                }
                else
                {
                    list4.Add(list8);
                }
            }

            return list4;
        }

        public static bool IsPower(ElectricalSystem es)
        {
            return es.SystemType == ElectricalSystemType.PowerCircuit
                || es.SystemType == ElectricalSystemType.PowerBalanced
                || es.SystemType == ElectricalSystemType.PowerUnBalanced;
        }

        /// <summary>
        /// Produces "PanelName-Number" when the circuit has base equipment, and the number alone
        /// otherwise.
        /// </summary>
        public static string GetCircuitCallout(ElectricalSystem es)
        {
            string text = "";
            if (es.BaseEquipment != null)
            {
                text = es.BaseEquipment.Name + "-";
            }

            text += ConvertCircuitNumberToString(es);
            return text;
        }

        public static void GetCircuitType(ElectricalSystem es)
        {
            if(es == null) return;
            DMElementInfo info = ElementInfo.GetCircuitInfo(es);
            if (info == null) return;

            int iType = info.GetInt(CircuitFields.iCircuitType);
            string sType = info.GetString(CircuitFields.sCircuitType);
        }

        /// <summary>
        /// Keeps the document's circuit types in one static list shared by all callers, together
        /// with the document they came from. Lookups load lazily only while the list is empty, so a
        /// non-empty list is reused whatever document is passed in. Switching documents therefore
        /// needs an explicit Load.
        /// </summary>
        public class CircuitTypeServices
        {
            public static List<CircuitTypeModel> CircuitTypes { get; private set; } = new List<CircuitTypeModel>();
            private static Document _doc;
            
            #region Load/Save

            /// <summary>
            /// Replaces the cached list with the types read through CircuitTypeStorageHelper,
            /// sorted by name with the natural comparer. The name-availability callback compares
            /// names ignoring case and skips the model being checked. It reads CircuitTypes when
            /// called, and that list stays empty until the sorted result is assigned at the end.
            /// </summary>
            public static void Load(Document doc)
            {
                _doc = doc;
                CircuitTypes = new List<CircuitTypeModel>();

                var helper = new CircuitTypeStorageHelper(doc);

                Func<CircuitTypeModel, string, bool> isNameAvailable
                    = (model, name) =>
                        CircuitTypes == null || !CircuitTypes.Any(x => x != model && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                var model = helper.Load(isNameAvailable);

                using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                    CircuitTypes = model.OrderBy<CircuitTypeModel, object>(ct => ct.Name, comparer).ToList();
            }

            /// <summary>
            /// Writes the current static list back to the document remembered by the last Load;
            /// without a prior Load it returns false. Failures are shown in a message box and
            /// reported as false instead of being thrown.
            /// </summary>
            public static bool Save()
            {
                if (_doc == null) return false;
                try
                {
                    var helper = new CircuitTypeStorageHelper(_doc);
                    helper.Save(CircuitTypes);
                    return true;
                }
                catch (Exception ex)
                {
                    DMUtil.MessageBox("Error saving circuit types.", ex.Message);
                    return false;
                }
            }

            #endregion

            #region GetCircuitType

            /// <summary>
            /// Type names in the list's current sorted order, or an empty list when the list is
            /// null.
            /// </summary>
            public static List<string> list_of_names => CircuitTypes?.Select(x => x.Name)?.ToList() ?? new List<string>();

            /// <summary>
            /// Returns the label of a circuit type given the name of the type.
            /// </summary>
            /// <param name="nameofType"></param>
            /// <returns></returns>
            public static string GetLabelFromTypeName(string nameofType)
            {
                if (string.IsNullOrEmpty(nameofType)) return "";
                // A lazy load here uses the document remembered by the last Load. Names then match
                // exactly and case-sensitively, whereas Load checks availability ignoring case.
                if (CircuitTypes == null || CircuitTypes.Count == 0) Load(_doc);

                var circuitType = CircuitTypes.FirstOrDefault(x => x.Name == nameofType);

                if (circuitType != null)
                {
                    return circuitType.Label;
                }
                return "";
            }

            /// <summary>
            /// Returns null when no loaded type has exactly this name, so callers must handle a
            /// missing type.
            /// </summary>
            public static CircuitTypeModel GetCircuitType(string nameOfType, Document doc)
            {
                if (CircuitTypes == null || CircuitTypes.Count == 0) Load(doc);
                return CircuitTypes.FirstOrDefault(x => x.Name == nameOfType);
            }

            /// <summary>
            /// Succeeds only when the type exists and both segment family and segment type are
            /// filled in; the defaults written by InitTypes leave both empty.
            /// </summary>
            public static bool GetFeederSegmentFamilyAndType(string nameOfType, out string family, out string type, Document doc)
            {
                family = "";
                type = "";
                CircuitTypeModel model = GetCircuitType(nameOfType, doc);
                if (model == null) return false;
                if (string.IsNullOrEmpty(model.SegmentFamily) || string.IsNullOrEmpty(model.SegmentType))
                    return false;

                family = model.SegmentFamily;
                type = model.SegmentType;
                return true;
            }

            /// <summary>
            /// The type's class A or class B mode chooses the source. Mode 2 means no end-of-line
            /// graphic (false). Mode 0 takes the project's riser defaults from document info. Any
            /// other value uses the names stored on the type. Example: the default NAC type with
            /// isClassA false has mode 1, so it returns its own class B symbol names.
            /// </summary>
            public static bool GetEndOfLineFamilyAndType(string nameOfType, out string family, out string type, Document doc, bool isClassA)
            {
                family = "";
                type = "";
                CircuitTypeModel model = GetCircuitType(nameOfType, doc);
                if (model == null) return false;

                int iEolUse = isClassA ? model.iEolGraphicClassA : model.iEolGraphicClassB;

                if (iEolUse == 2) return false;
                if (iEolUse == 0)
                {
                    var x = ElementInfo.GetDocumentInfo(doc);
                    family = isClassA ? x.GetString("Generate_Riser_defaultEndOfLineGraphicClassA") : x.GetString("Generate_Riser_defaultEndOfLineGraphicClassB");
                    type = isClassA ? x.GetString("Generate_Riser_defaultEndOfLineTypeClassA") : x.GetString("Generate_Riser_defaultEndOfLineTypeClassB");
                    return true;
                }
                family = isClassA ? model.sEolGraphicClassA : model.sEolGraphicClassB;
                type = isClassA ? model.sEolTypeClassA : model.sEolTypeClassB;
                return true;
            }

            /// <summary>
            /// Gets the circuit type of an ElectricalSystem instance, taken from the circuit
            /// settings or otherwise from its panel. Returns null if the circuit or document is null.
            /// </summary>
            public static CircuitTypeModel GetCircuitTypeFromCircuit(ElectricalSystem es, Document doc)
            {
                // The chain runs circuit, then panel, then the panel's family type, then the
                // project, and each level's -1 passes to the next. A name that isn't found at the
                // chosen level gives null instead of falling further.
                if(es == null || doc == null) return null;
                var infoCircuit = ElementInfo.GetCircuitInfo(es);
                int circuitIndex = infoCircuit.GetInt(CircuitFields.iCircuitType);
                if (circuitIndex != -1)
                {
                    // If not using project defaults, get the circuit type from the circuit info
                    return GetCircuitType(infoCircuit.GetString(CircuitFields.sCircuitType), doc);
                }

                // Otherwise, get from the panel
                return GetCircuitTypeFromPanel(es.BaseEquipment, doc);
            }

            /// <summary>
            /// Returns whether the circuit type of the circuit allows voltage drop calculation.
            /// </summary>
            public static bool CanCalculateVoltageDropFromCircuit(ElectricalSystem es, Document doc)
            {
                // A type that cannot be resolved counts as not allowing voltage drop calculation.
                var circuitType = GetCircuitTypeFromCircuit(es, doc);
                
                if(circuitType != null)
                    return circuitType.CanCalcVd;

                return false;
            }

            /// <summary>
            /// Panel value -1 defers to the panel's family, 4 goes straight to the project default,
            /// and any other value looks up the type by the name stored on the panel. With no
            /// panel, the project default is used.
            /// </summary>
            public static CircuitTypeModel GetCircuitTypeFromPanel(FamilyInstance fiPanel, Document doc)
            {
                if (fiPanel != null)
                {
                    var infoPanel = ElementInfo.GetPanelInfo(fiPanel);
                    int iCircuitType = infoPanel.GetInt(PanelFields.iCircuitType);

                    if (iCircuitType == -1)
                    {
                        return GetCircuitTypeFromFamilyInstance(fiPanel, doc);
                    }
                    else if (iCircuitType == 4) // use project defaults
                    {
                        return GetCircuitTypeFromProject(doc);
                    }
                    
                    return GetCircuitType(infoPanel.GetString(PanelFields.sCircuitType), doc);
                }

                return GetCircuitTypeFromProject(doc);
            }

            /// <summary>
            /// Family settings are stored per type: a key built from the type name gives a code,
            /// and the circuit-type fields are read under that code. The family default value, or a
            /// missing instance or symbol, resolves to the project type.
            /// </summary>
            public static CircuitTypeModel GetCircuitTypeFromFamilyInstance(FamilyInstance fiPanel, Document doc)
            {
                FamilyInstance family = fiPanel;
                if (family == null) return GetCircuitTypeFromProject(doc);
                FamilySymbol familySymbol = family.Symbol;
                if (familySymbol == null) return GetCircuitTypeFromProject(doc);
                var infoFamily = ElementInfo.GetFamilyInfo(family);
                int iCodeR = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(fiPanel.Symbol.Name));
                int iCircuitType = infoFamily.GetInt(iCodeR, FamilyFields.iCircuitType);
                if (iCircuitType == FamilyFields.Values.iDefault)
                {
                    return GetCircuitTypeFromProject(doc);
                }

                return GetCircuitType(infoFamily.GetString(iCodeR, FamilyFields.sCircuitType), doc);
            }

            /// <summary>
            /// Project default: the type whose name is stored under "sCircuitType" in the document
            /// info, or null if no loaded type has that name.
            /// </summary>
            public static CircuitTypeModel GetCircuitTypeFromProject(Document doc)
            {
                var infoDoc = ElementInfo.GetDocumentInfo(doc);
                return GetCircuitType(infoDoc.GetString("sCircuitType"), doc);
            }
            #endregion

            #region Circ Numbering

            /// <summary>
            /// Computes the number string each circuit should display and whether it is a fixed
            /// number:
            ///   • If a circuit’s own numbering method is “fixed” and its entry is not empty, its
            ///     user‑entered number is used exactly (even if non‑numeric, e.g. "A1").
            ///   • Otherwise (auto), numbers are sequential starting at 1, skipping any integer
            ///     that is already reserved by a fixed circuit with the same type label. This means
            ///     fixed numbers are never changed by the switchboard's StartSlot order.
            /// </summary>
            /// <param name="circuits">The circuits assigned to the panel.</param>
            /// <param name="panel">The panel on which circuit type settings are applied.</param>
            /// <param name="doc">Revit document.</param>
            /// <returns>A dictionary keyed by circuit Id whose value is (TypePrefix, NumberString,
            /// StartSlot, IsFixedNumber).</returns>
            public static Dictionary<ElementId, (string TypePrefix, string NumberString, int StartSlot, bool IsFixedNumber)> ComputeCircuitNumbers(
                List<ElectricalSystem> circuits,
                FamilyInstance panel,
                Document doc)
            {
                // Circuits whose own type resolves to null take the panel type's label, or an
                // empty label when that is missing too. Circuits are then grouped by label
                // ignoring case.
                CircuitTypeModel pcModel = GetCircuitTypeFromPanel(panel, doc);
                string defaultPrefix = pcModel?.Label ?? "";

                // Snapshot per-circuit settings so we can work with simple tuples.
                var items = new List<(ElectricalSystem Es, string TypePrefix, int StartSlot, bool IsFixed, string FixedText, int? FixedNum)>();
                foreach (var es in circuits)
                {
                    var typeModel = GetCircuitTypeFromCircuit(es, doc);
                    string typePrefix = typeModel?.Label ?? defaultPrefix;
                    var info = ElementInfo.GetCircuitInfo(es);
                    // Numbering method 2 marks a fixed number. Only fixed entries that parse as
                    // integers reserve a number in their group, so "A1" is kept as text but blocks
                    // nothing.
                    bool isFixed = info.GetInt(CircuitFields.iCircuitNumberingMethod) == 2; // fixed numbering
                    string fixedText = isFixed ? info.GetString(CircuitFields.sCircuitNumber) : "";
                    int? fixedNum = (isFixed && int.TryParse(fixedText, out int n)) ? (int?)n : null;
                    items.Add((es, typePrefix, es.StartSlot, isFixed, fixedText, fixedNum));
                }

                var result = new Dictionary<ElementId, (string TypePrefix, string NumberString, int StartSlot, bool IsFixedNumber)>();

                // Compute within each type-label group so prefix-specific sequences don't collide.
                foreach (var group in items.GroupBy(x => x.TypePrefix, StringComparer.OrdinalIgnoreCase))
                {
                    // Collect integers reserved by fixed circuits in this label.
                    var fixedTaken = new HashSet<int>();
                    foreach (var it in group)
                    {
                        if (it.IsFixed && it.FixedNum.HasValue)
                        {
                            fixedTaken.Add(it.FixedNum.Value);
                        }
                    }

                    // Example within one label: auto at slot 1, fixed "2" at slot 3 and auto at
                    // slot 5 give 1, then the fixed 2, then 3, because 2 is reserved. A fixed
                    // circuit with empty text is numbered as auto.
                    int auto = 0;
                    // Order by StartSlot so auto circuits are numbered sequentially by location.
                    foreach (var it in group.OrderBy(x => x.StartSlot))
                    {
                        if (it.IsFixed && !string.IsNullOrEmpty(it.FixedText))
                        {
                            // Preserve the user's numbering exactly (even if weird/non-int).
                            result[it.Es.Id] = (it.TypePrefix, it.FixedText, it.FixedNum ?? int.MaxValue, true);
                        }
                        else
                        {
                            auto++;
                            while (fixedTaken.Contains(auto)) auto++; // skip integers claimed by fixed circuits
                            result[it.Es.Id] = (it.TypePrefix, auto.ToString(), auto, false);
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Returns the display number for the specified circuit using the full numbering logic
            /// embedded in <see cref="ComputeCircuitNumbers"/>, combined with its type
            /// prefix.
            /// </summary>
            /// <param name="es">The electrical system (circuit) whose number is requested.</param>
            /// <param name="doc">The Revit document.</param>
            /// <returns>The numeric segment as displayed on the panel schedule.</returns>
            public static string GetCircuitNumberDisplay(ElectricalSystem es, Document doc)
            {
                // Recomputes numbering for every circuit on the panel on each call, then returns
                // the prefix and number separated by a space. An exception, a missing panel or MEP
                // model, or a circuit absent from the result gives Revit's CircuitNumber instead.
                if(es == null) return "";
                try
                {
                    var fi = es.BaseEquipment;
                    var mep = fi?.MEPModel;
                    if (mep != null && doc != null)
                    {
                        var circuits = mep.GetAssignedElectricalSystems()
                            .Where(c => c.CircuitType == CircuitType.Circuit)
                            .ToList();

                        var numbers = ComputeCircuitNumbers(circuits, fi, doc);
                        if (numbers.TryGetValue(es.Id, out var n))
                        {
                            // Return prefix plus number
                            return $"{n.TypePrefix} {n.NumberString}";
                        }
                    }
                }
                catch
                {
                    /* fall through to raw number */
                }

                // Fallback to Revit's own display if something went wrong.
                return es.CircuitNumber;
            }

            #endregion
        }

        public class EndOfLine
        {
            /// <summary>
            /// A circuit value other than -1 returns the circuit's own label text. Otherwise the
            /// label comes from the resolved circuit type, so panel, family and project settings
            /// take part through GetCircuitTypeFromCircuit. An unresolved type gives an empty
            /// string. The base equipment must be non-null, since its document is read.
            /// </summary>
            public static string GetEndOfLineDeviceLabel(ElectricalSystem es)
            {
                //Priority going circuit, panel, circuit type, project 
                var infoCircuit = ElementInfo.GetCircuitInfo(es);
                int iCircuit = infoCircuit.GetInt(CircuitFields.iEOLDeviceLabel);

                if (iCircuit != -1)
                {
                    return infoCircuit.GetString(CircuitFields.sEOLDeviceLabel);
                }

                CircuitTypeModel cModel = CircuitTypeServices.GetCircuitTypeFromCircuit(es, es.BaseEquipment.Document);
                if (cModel == null)
                    return "";

                return cModel.sEolDeviceLabel;
            }

            /// <summary>
            /// Defined as the negation of IsClassB, so an unresolved project setting counts as
            /// class A here, while Circuit.IsClassA treats the same case as class B.
            /// </summary>
            public static bool IsClassA(ElectricalSystem es)
            {
                return !IsClassB(es);
            }

            /// <summary>
            /// Follows the same circuit, panel, family, project chain as Circuit.IsClassA,
            /// consulting the family only when the panel value is -1. The project level is read
            /// from the base equipment's document.
            /// </summary>
            public static bool IsClassB(ElectricalSystem es)
            {
                DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(es);
                int iCircuitClass = infoCircuit.GetInt(CircuitFields.iCircuitClass);

                if (iCircuitClass == CircuitFields.Values.iCircuitClass_B)
                {
                    return true;
                }
                else if (iCircuitClass == CircuitFields.Values.iCircuitClass_A)
                {
                    return false;
                }

                // If not found, check the panel
                DMElementInfo infoPanel = ElementInfo.GetPanelInfo(es.BaseEquipment);
                int iPanelClass = infoPanel.GetInt(PanelFields.iCircuitClass);
                if (iPanelClass == PanelFields.Values.iCircuitClass_B)
                {
                    return true;
                }
                else if (iPanelClass == PanelFields.Values.iCircuitClass_A)
                {
                    return false;
                }
                else if (iPanelClass == -1)
                {
                    DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(es.BaseEquipment.Symbol.Family);
                    int iFamilyClass = infoFamily.GetInt(FamilyFields.iCircuitClass);
                    if (iFamilyClass == FamilyFields.Values.iCircuitClass_B)
                    {
                        return true;
                    }
                    else if (iFamilyClass == FamilyFields.Values.iCircuitClass_A)
                    {
                        return false;
                    }
                }

                // If still not found, check revit options
                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(es.BaseEquipment.Document);
                int iClass = docInfo.GetInt("iCircuitClass");
                if (iClass == Options.iCircuitClass_B)
                {
                    return true;
                }
                return false;
            }
        }

        public class DeviceDescription
        {
            /// <summary>
            /// The instance setting is checked first: a custom text, or the value of a shared
            /// parameter named on the instance. Any other setting uses the family symbol's
            /// description. A null device yields an empty string.
            /// </summary>
            public static string GetDeviceDescription(FamilyInstance fiDevice)
            {
                if(fiDevice == null)
                    return "";

                // First check for custom description from the family instance. This is used in the DM Utilities/Collect Description dialog
                DMElementInfo info = ElementInfo.GetFamilyInstanceInfo(fiDevice);
                int type = info.GetInt(InstanceFields.iDeviceDescription);
                if (type == InstanceFields.Values.iCustom)
                {
                    return info.GetString(InstanceFields.sDeviceDescription);
                }
                else if (type == InstanceFields.Values.iUseSharedParameter)
                {
                    string sParameter = info.GetString(InstanceFields.sDeviceDescription_SharedParameter);

                    return fiDevice.GetParamReturnString(sParameter);
                }

                // Default to family description.
                return GetDeviceDescriptionFromFamily(fiDevice);
            }

            /// <summary>
            /// Returns the string of the built-in type parameter read below when it is non-empty,
            /// and "FamilyName TypeName" otherwise.
            /// </summary>
            public static string GetDeviceDescriptionFromFamily(FamilyInstance fiDevice)
            {
                ElementInfo.GetFamilyInfo(fiDevice.Symbol.Family);

                Parameter p = fiDevice.Symbol?.get_Parameter((BuiltInParameter)(-1010103L));
                if (p != null && p.HasValue)
                {
                    string s = p.AsString(); 
                    if(!string.IsNullOrEmpty(s))
                        return s;
                }

                return fiDevice.Symbol.FamilyName + " " + fiDevice.Symbol.Name; // type prefix default
            }
        }

        /// <summary>
        /// Assigns address text to fire devices. Each device gets one line per connected circuit,
        /// made of an optional panel name, the circuit number wrapped in the type's address prefix
        /// and suffix, and the device's number on that circuit. Device numbers are either fixed per
        /// connector or automatic, continuing after the largest fixed number on the circuit in
        /// trace order. The device list, maps and number cache are static and shared by all
        /// instances, so one run accumulates them across circuits and a reset starts the next run.
        /// </summary>
        public class CircuitAddress
        {
            /// <summary>
            /// A device with its instance info and the connectors that reference a circuit.
            /// AddConnector ignores nulls and connectors already recorded by id, so a connector
            /// referencing several systems keeps only the first.
            /// </summary>
            private class CircuitAddressDevice
            {
                public CircuitAddressDevice(FamilyInstance device)
                {
                    this.device = device;
                    this.infoDevice = ElementInfo.GetFamilyInstanceInfo(device);
                }

                public DMElementInfo infoDevice { get; private set; }

                public FamilyInstance device { get; private set; }

                public List<CircuitAddressConnector> connectors { get; private set; } = new List<CircuitAddressConnector>();
                
                public void AddConnector(CircuitAddressConnector connector)
                {
                    if(connector == null)
                        return;
                    if (connectors.Any((CircuitAddressConnector c) => c.connector.Id == connector.connector.Id))
                        return;
                    connectors.Add(connector);
                }
            }

            /// <summary>
            /// Per connector: the circuit it is on, whether its address is fixed, and the fixed
            /// text. Both values are resolved from per-connector settings before device-wide ones.
            /// </summary>
            private class CircuitAddressConnector
            {
                public Connector connector;

                public bool isFixed;

                public string fixedAddress;

                public ElectricalSystem circuit;
            }

            private ElectricalSystem circuit = null;

            /// <summary>
            /// Devices gathered by every CircuitAddress built since the last reset;
            /// AssignCircuitAddresses writes to all of them, not just this instance's circuit.
            /// </summary>
            private static List<CircuitAddressDevice> devicesOnCircuit = null;

            /// <summary>
            /// Per circuit: the largest integer found in its fixed device addresses, 0 when there
            /// is none.
            /// </summary>
            private static Dictionary<ElementId, int> largestNumberOnCircuitList = new Dictionary<ElementId, int>();

            /// <summary>
            /// Per circuit: the auto-numbered device ids in trace order. A device's index here sets
            /// its auto address.
            /// </summary>
            private static Dictionary<ElementId, List<ElementId>> orderedAutoDevicesonCircuit = null;

            /// <summary>
            /// Separators read from the document options in the constructor. The instance that runs
            /// AssignCircuitAddresses applies its own values to every device.
            /// </summary>
            private string panelCircuitSeparator = "";

            private string circuitDeviceSeparator = "";

            private Document doc = null;

            // Per-transaction cache for panel circuit numbering.
            // This prevents recomputing numbering for each circuit in the loop,
            // and ensures consistent numbering across circuits.
            private static Dictionary<ElementId, Dictionary<ElementId, (string TypePrefix, string NumberString, int StartSlot, bool IsFixedNumber)>> circuitNumberCache;

            /// <summary>
            /// Resets the static maps, then constructs a CircuitAddress for each fire circuit on
            /// each panel, so devices accumulate in the shared list. AssignCircuitAddresses is then
            /// called once on the last one built. A given panel list is expanded through
            /// DistributionEquipmentShared.OrderPanels, dropping repeats; without one, all panels
            /// in the document are used. If no fire circuit is found, nothing is written.
            /// </summary>
            public static void CalculateAllCircuitAddress(Document doc, List<FamilyInstance> panelList = null)
            {
                List<FamilyInstance> list;

                if (panelList == null)
                {
                    list = DistributionEquipment.FindAllPanels(doc, false, false, false);
                }
                else
                {
                    list = new List<FamilyInstance>();

                    foreach(FamilyInstance panel in panelList)
                    {
                        //Find paneled feeder panels first in the list.
                        foreach (FamilyInstance fi in DistributionEquipmentShared.OrderPanels(panel))
                        {
                            if (!list.Contains(fi))
                            {
                                list.Add(fi);
                            }
                        }
                    }
                }

                CircuitAddress.ResetCircuitAddressMaps();

                CircuitAddress circuitAddress = null;
                foreach (FamilyInstance fi in list)
                {
                    if (fi == null || fi.IsValidObject == false ) continue;
                    if (!(fi.MEPModel != null))
                    {
                        continue;
                    }
                    List<ElectricalSystem> list2;
                    try
                    {
                        // A panel whose assigned systems cannot be read is skipped instead of
                        // aborting the whole run.
                        list2 = fi.MEPModel.GetAssignedElectricalSystems().ToList();
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    foreach (ElectricalSystem electricalSystem in list2)
                    {
                        if (electricalSystem == null || electricalSystem.BaseEquipment == null)
                        {
                            continue;
                        }
                        if (electricalSystem.CircuitType != CircuitType.Circuit)
                        {
                            continue;
                        }
                        if (!Circuit.IsFire(electricalSystem))
                        {
                            continue;
                        }
                        CircuitAddress circuitAddress2 = new CircuitAddress(electricalSystem);
                        circuitAddress = circuitAddress2;
                    }
                }
                // One call suffices because devicesOnCircuit is shared. The document and
                // separators used are those of the last circuit constructed.
                if (circuitAddress != null)
                {
                    circuitAddress.AssignCircuitAddresses();
                }
            }

            /// <summary>
            /// Single-circuit variant: after the reset only this circuit's devices are in the
            /// shared list, so only they are rewritten.
            /// </summary>
            public static void CalculateCircuitAddress(ElectricalSystem es)
            {
                if (es == null || es.BaseEquipment == null)
                {
                    return;
                }

                CircuitAddress.ResetCircuitAddressMaps();

                CircuitAddress circuitAddress2 = new CircuitAddress(es);
                circuitAddress2.AssignCircuitAddresses();
            }

            /// <summary>
            /// Requires a circuit with base equipment, whose document supplies the separators. The
            /// constructor also adds the circuit's traced devices to the shared list, so
            /// ResetCircuitAddressMaps must run first; otherwise devicesOnCircuit is null.
            /// </summary>
            public CircuitAddress(ElectricalSystem es)
            {
                circuit = es;
                doc = es.BaseEquipment.Document;

                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(es.BaseEquipment.Document);

                panelCircuitSeparator = Options.GetPanelCircuitSeparator(docInfo);
                circuitDeviceSeparator = Options.GetCircuitDeviceSeparator(docInfo);

                SetInitDevice_Circuit_Map();
            }

            private static void ResetCircuitAddressMaps()
            {
                devicesOnCircuit = new List<CircuitAddressDevice>();
                largestNumberOnCircuitList = new Dictionary<ElementId, int>();
                orderedAutoDevicesonCircuit = new Dictionary<ElementId, List<ElementId>>();
                // circuitNumberCache starts empty on each run, so panel numbering is computed once
                // per panel per run.
                circuitNumberCache = new Dictionary<ElementId, Dictionary<ElementId, (string TypePrefix, string NumberString, int StartSlot, bool IsFixedNumber)>>();
            }

            /// <summary>
            /// Devices already in the shared list, for example from another circuit earlier in the
            /// run, are skipped, because their connectors were recorded then for every circuit they
            /// touch. Each connector contributes its first referenced electrical system together
            /// with its fixed flag and fixed text.
            /// </summary>
            private void SetInitDevice_Circuit_Map()
            {
                Dictionary<int, int> d = new Dictionary<int, int>();
                List<FamilyInstance> list = Circuit.TraceDevicesOnCircuitSingleList(circuit, ref d);
                foreach (FamilyInstance fi in list)
                {
                    if (devicesOnCircuit.Any((CircuitAddressDevice dev) => dev.device.Id == fi.Id))
                    {
                        continue;
                    }
                    CircuitAddress.CircuitAddressDevice circuitAddressDevice
                        = new CircuitAddress.CircuitAddressDevice(fi);

                    // A device without connectors is not added, so it gets no address.
                    if (fi?.MEPModel?.ConnectorManager?.Connectors == null)
                    {
                        continue;
                    }

                    foreach (Connector connector in fi.MEPModel.ConnectorManager.Connectors)
                    {
                        if (connector.AllRefs == null)
                        {
                            continue;
                        }
                        foreach (Connector item in connector.AllRefs)
                        {
                            if (item.Owner is ElectricalSystem)
                            {
                                ElectricalSystem electricalSystem = item.Owner as ElectricalSystem;
                                circuitAddressDevice.AddConnector(
                                    new CircuitAddress.CircuitAddressConnector
                                    {
                                        connector = connector,
                                        circuit = electricalSystem,
                                        isFixed = GetIsFixedForConnector(
                                            circuitAddressDevice.infoDevice, connector.Description),
                                        fixedAddress = GetFixedAddressForConnector(
                                            circuitAddressDevice.infoDevice, connector.Description),
                                    });
                            }
                        }
                    }

                    devicesOnCircuit.Add(circuitAddressDevice);
                }
            }

            /// <summary>
            /// A per-connector setting, stored under a key built from the connector description,
            /// wins when it is explicitly fixed or auto. Any other value, or an empty description,
            /// falls back to the device-wide setting.
            /// </summary>
            private static bool GetIsFixedForConnector(DMElementInfo infoDevice, string connectorDescription)
            {
                if (!string.IsNullOrEmpty(connectorDescription))
                {
                    string key = DMInstanceLoad.GetFireKey(connectorDescription, InstanceFields.iCircuitAddressNumbering);
                    int value = infoDevice.GetInt(key);
                    if (value == InstanceFields.Values.iCircuitAddressNumbering_fixed
                        || value == InstanceFields.Values.iCircuitAddressNumbering_auto)
                    {
                        return value == InstanceFields.Values.iCircuitAddressNumbering_fixed;
                    }
                }

                return infoDevice.GetInt(InstanceFields.iCircuitAddressNumbering) == InstanceFields.Values.iCircuitAddressNumbering_fixed;
            }

            /// <summary>
            /// A non-empty per-connector address wins; otherwise the device-wide address is
            /// returned.
            /// </summary>
            private static string GetFixedAddressForConnector(DMElementInfo infoDevice, string connectorDescription)
            {
                if (!string.IsNullOrEmpty(connectorDescription))
                {
                    string key = DMInstanceLoad.GetFireKey(connectorDescription, InstanceFields.sCircuitAddress);
                    string value = infoDevice.GetString(key);

                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }

                return infoDevice.GetString(InstanceFields.sCircuitAddress);
            }

            /// <summary>
            /// For each device, builds one line per recorded connector, sorts the lines naturally
            /// and writes them newline-joined, after DMLicense.DemoLines, to the device address
            /// parameter. Connectors without a circuit are skipped. The start flag from
            /// StartIfModifiable is handed to CommitIfStarted, so the commit matches the start.
            /// </summary>
            private void AssignCircuitAddresses()
            {
                using (Transaction transactionAssign = new Transaction(doc, "trans"))
                {
                    bool bStart = transactionAssign.StartIfModifiable(doc);

                    foreach (CircuitAddressDevice CAD in devicesOnCircuit)
                    {
                        List<string> list = new List<string>();
                        foreach (CircuitAddressConnector CONN in CAD.connectors)
                        {
                            ElectricalSystem circ = CONN.circuit;

                            if(circ == null)
                                continue;

                            string text = "";
                            if (IncludePanelNameInAddress(circ))
                            {
                                string baseEquipmentName = circ.BaseEquipment != null ? circ.BaseEquipment.Name : "UNASSIGNED";
                                text = baseEquipmentName + panelCircuitSeparator;
                            }
                            // Example: panel "P1", separators "-" and ".", type prefix "N", number
                            // 2 and device address 5 give "P1-N2.5".
                            list.Add(text + CircuitNumber(circ) + circuitDeviceSeparator + DeviceAddress(CAD, CONN));
                        }

                        using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                        {
                            list.Sort(comparer);
                        }

                        CAD.device.SetParam(DMP.Device_Address,
                            DMLicense.DemoLines(string.Join("\n", list.ToArray())),
                            true);
                    }

                    transactionAssign.CommitIfStarted(doc, bStart);
                }
            }

            /// <summary>
            /// The encodings differ by level. At the circuit, 0 includes and 1 excludes. At the
            /// panel, 1 includes and 2 excludes. Any other value, including the -1 default passed
            /// to GetInt, defers to the next level and finally to the project option.
            /// </summary>
            private bool IncludePanelNameInAddress(ElectricalSystem es)
            {
                DMElementInfo ccInfo = ElementInfo.GetCircuitInfo(es);
                DMElementInfo dcInfo = ElementInfo.GetDocumentInfo(doc);

                int iCC = ccInfo.GetInt(CircuitFields.iIncludePanelNameInAddress, -1);
                if (iCC == 0)
                    return true;
                if (iCC == 1)
                    return false;
                if (es.BaseEquipment != null)
                {
                    DMElementInfo pcInfo = ElementInfo.GetPanelInfo(es.BaseEquipment);
                    int iPC = pcInfo.GetInt(PanelFields.iIncludePanelNameInAddress, -1);

                    if (iPC == 1) // include
                        return true;
                    if (iPC == 2) // exclude
                        return false;
                }

                return Options.GetIncludePanelNameInAddress(dcInfo);
            }

            /// <summary>
            /// If numbering throws, the panel gets an empty cache, so all its circuits keep Revit's
            /// CircuitNumber for this run. The number is then wrapped with the type's address
            /// prefix and suffix; for example, prefix "N" and number "3" give "N3".
            /// </summary>
            private string CircuitNumber(ElectricalSystem es)
            {
                // Start with Revit's own circuit number as default.
                string circuitNumber = es.CircuitNumber;

                // Attempt to use the Switchboard numbering logic if we have a base equipment fixture.
                var fiPanel = es.BaseEquipment;
                if (fiPanel != null)
                {
                    if (!circuitNumberCache.TryGetValue(fiPanel.Id, out var cache))
                    {
                        // Build once per panel in this system's transaction and reuse for all circuits.
                        try
                        {
                            var mep = fiPanel.MEPModel;

                            List<ElectricalSystem> tmList =
                               mep?.GetAssignedElectricalSystems()
                                 .Where(c => c.CircuitType == CircuitType.Circuit)
                                 .ToList()
                                 ?? new List<ElectricalSystem>();

                            cache = Circuit.CircuitTypeServices.ComputeCircuitNumbers(tmList, fiPanel, doc);
                        }
                        catch
                        {
                            cache = new Dictionary<ElementId, (string, string, int, bool)>();
                        }
                        circuitNumberCache[fiPanel.Id] = cache;
                    }

                    if (cache.TryGetValue(es.Id, out var item))
                    {
                        // IMPORTANT: return only the numeric part here; we add the prefix/suffix
                        // from the circuit type model below using AddressPrefix/AddressSuffix.
                        circuitNumber = item.NumberString;
                    }
                }

                // Retrieve the circuit type specific address parameters for prefix and suffix.
                CircuitTypeModel tmModel = Circuit.CircuitTypeServices.GetCircuitTypeFromCircuit(es, doc);
                string circuitTypePrefix = tmModel?.AddressPrefix ?? "";
                string circuitTypeSuffix = tmModel?.AddressSuffix ?? "";

                string text = circuitTypePrefix + circuitNumber + circuitTypeSuffix;

                return text;
            }

            /// <summary>
            /// An auto address is the largest fixed number on the circuit plus the device's
            /// position among auto devices plus 1. Example: fixed addresses "5" and "S12" give 12,
            /// so the first auto device in trace order gets 13 and the second 14. A device missing
            /// from the auto list has index -1 and gets the largest fixed number itself.
            /// </summary>
            private string DeviceAddress(CircuitAddressDevice device, CircuitAddressConnector connector)
            {
                // There are two possibilities, either we use the specified value if Fixed, otherwise
                // Largest Number + Device Index...

                if (connector.isFixed)
                    return connector.fixedAddress;

                int lNum = GetLargestFixedAddressForCircuit(connector);
                int idx = GetIndexOfAutoAddressForDevice(device, connector);

                return $"{lNum + idx + 1}";
            }

            /// <summary>
            /// The maps for the circuit are built on first need, and the cached value is reused for
            /// every later device on it. Returns 0 when the circuit still has no entry.
            /// </summary>
            private int GetLargestFixedAddressForCircuit(CircuitAddressConnector connector)
            {
                if (largestNumberOnCircuitList == null
                    || largestNumberOnCircuitList.Count == 0
                    || !largestNumberOnCircuitList.ContainsKey(connector.circuit.Id))
                    BuildMapingList(connector.circuit);

                if (largestNumberOnCircuitList != null && largestNumberOnCircuitList.ContainsKey(connector.circuit.Id))
                    return largestNumberOnCircuitList[connector.circuit.Id];
                return 0;
            }

            /// <summary>
            /// The position is zero-based and follows trace order; IndexOf gives -1 for a device
            /// that isn't in the list.
            /// </summary>
            private int GetIndexOfAutoAddressForDevice(CircuitAddressDevice device, CircuitAddressConnector connector)
            {
                // If the list is null or empty or doesn't contain the circuit,
                // build it first, then return it.

                if (orderedAutoDevicesonCircuit == null 
                    || orderedAutoDevicesonCircuit.Count == 0
                    || !orderedAutoDevicesonCircuit.ContainsKey(connector.circuit.Id))
                    BuildMapingList(connector.circuit);

                if (orderedAutoDevicesonCircuit != null && orderedAutoDevicesonCircuit.ContainsKey(connector.circuit.Id))
                    return orderedAutoDevicesonCircuit[connector.circuit.Id].IndexOf(device.device.Id);
                return 0;
            }

            /// <summary>
            /// Re-traces the circuit and scans each device connector that references it. Fixed
            /// connectors raise the largest fixed number, with the text parsed to its first integer
            /// or 0 if there is none. Auto connectors append their device once, in trace order.
            /// Earlier entries for the circuit are dropped first, so a rebuild starts clean. The
            /// largest number is always stored, even when it is 0, so later lookups find the
            /// circuit.
            /// </summary>
            private void BuildMapingList(ElectricalSystem es)
            {
                if (largestNumberOnCircuitList == null)
                    largestNumberOnCircuitList = new Dictionary<ElementId, int>();

                if (orderedAutoDevicesonCircuit == null)
                    orderedAutoDevicesonCircuit = new Dictionary<ElementId, List<ElementId>>();

                if (largestNumberOnCircuitList.ContainsKey(es.Id))
                    largestNumberOnCircuitList.Remove(es.Id);

                if (orderedAutoDevicesonCircuit.ContainsKey(es.Id))
                    orderedAutoDevicesonCircuit.Remove(es.Id);

                int largestNumber = 0;

                Dictionary<int, int> d = new Dictionary<int, int>();
                List<FamilyInstance> list = Circuit.TraceDevicesOnCircuitSingleList(es, ref d);
                foreach (FamilyInstance device in list)
                {
                    if (device == null)
                    {
                        continue;
                    }
                    DMElementInfo infoDevice = ElementInfo.GetFamilyInstanceInfo(device);
                    foreach (Connector connector in device.MEPModel.ConnectorManager.Connectors)
                    {
                        foreach (Connector item in connector.AllRefs)
                        {
                            Element owner = item.Owner;
                            ElectricalSystem electricalSystem = owner as ElectricalSystem;
                            if (electricalSystem == null)
                            {
                                continue;
                            }
                            if (electricalSystem.Id != es.Id)
                            {
                                continue;
                            }
                            if (GetIsFixedForConnector(infoDevice, connector.Description))
                            {
                                int newNumber = CircuitAddress.Parse(GetFixedAddressForConnector(infoDevice, connector.Description), 0);
                                largestNumber = Math.Max(largestNumber, newNumber);
                                continue;
                            }
                            if (!orderedAutoDevicesonCircuit.ContainsKey(es.Id))
                            {
                                orderedAutoDevicesonCircuit[es.Id] = new List<ElementId>();
                            }
                            if (!orderedAutoDevicesonCircuit[es.Id].Contains(device.Id))
                            {
                                orderedAutoDevicesonCircuit[es.Id].Add(device.Id);
                            }
                        }
                    }
                }

                largestNumberOnCircuitList[es.Id] = largestNumber;
            }

            /// <summary>
            /// Returns the first run of digits in the text as an integer; for example, "S-12A3"
            /// gives 12 and "AB" gives null. A digit run too long for int fails TryParse, and
            /// scanning continues with the next run. Null, empty or whitespace text gives null.
            /// </summary>
            public static int? Parse(string sCircuitAddress)
            {
                if (string.IsNullOrWhiteSpace(sCircuitAddress))
                    return null;

                int i = 0;
                while (i < sCircuitAddress.Length)
                {
                    if (char.IsDigit(sCircuitAddress[i]))
                    {
                        int start = i;
                        while (i < sCircuitAddress.Length && char.IsDigit(sCircuitAddress[i])) i++;
                        if (int.TryParse(sCircuitAddress.Substring(start, i - start), out int value))
                            return value;
                    }
                    else
                    {
                        i++;
                    }
                }
                return null;   // no valid number found
            }

            /// <summary>
            /// Same parse with a fallback for text holding no number; BuildMapingList passes 0.
            /// </summary>
            public static int Parse(string sCircuitAddress, int fallback) => Parse(sCircuitAddress) ?? fallback;
        }

        /// <summary>
        /// Sums alarm and standby loads for one circuit and writes them to the circuit's two load
        /// parameters. Feeders take the downstream panel's loads, while branch circuits take the
        /// loads of their traced devices, connector by connector. Instances are created only by the
        /// static UpdateLoadParameters overloads, which calculate before they write.
        /// </summary>
        public class UpdateCircuitLoadParamClass
        {
            private ElectricalSystem es = null;
            /// <summary>
            /// Running totals. The load methods add to them, so each instance serves a single
            /// calculation.
            /// </summary>
            private double dAlarmLoad = 0.0;
            private double dStandbyLoad = 0.0;
            private FamilyInstance panelDowstream = null;

            private UpdateCircuitLoadParamClass(ElectricalSystem es)
            {
                this.es = es;
            }

            private void CalculateLoadsForCircuit()
            {
                if (Circuit.IsFeeder(es, out panelDowstream))
                {
                    if(panelDowstream == null) return;
                    GetFeederLoads();
                }
                else
                {
                    GetBranchCircuitLoads();
                }
            }

            private void UpdateSharedParameters()
            {
                // Circuits without a panel are left untouched. The start flag from
                // StartIfModifiable decides, through CommitIfStarted, whether this transaction is
                // committed.
                if(es.BaseEquipment == null) return;
                using (Transaction transaction = new Transaction(es.Document, "Updating Circuit Loads"))
                {
                    bool start = transaction.StartIfModifiable(es.BaseEquipment.Document);
                    
                    es.SetParam(DMP.SYVAREN_AlarmLoad, dAlarmLoad);
                    es.SetParam(DMP.SYVAREN_StandbyLoad, dStandbyLoad);
                    
                    transaction.CommitIfStarted(es.BaseEquipment.Document, start);
                }
            }

            /// <summary>
            /// Adds two sources from the downstream panel, each multiplied by its count: its load
            /// entries times Quantity, and its device loads times the number of such devices.
            /// Example: an entry with alarm 0.5 and quantity 4 adds 2.0 to the alarm total.
            /// </summary>
            private void GetFeederLoads()
            {
                foreach (FireLoad load in DistributionEquipment.GetLoads(panelDowstream))
                {
                    dAlarmLoad += load.AlarmLoad * (double)load.Quantity;
                    dStandbyLoad += load.StandbyLoad * (double)load.Quantity;
                }

                foreach (KeyValuePair<FireLoad, int> keyValuePair in DistributionEquipment.GetDeviceLoadsOnPanel(panelDowstream))
                {
                    FireLoad key = keyValuePair.Key;
                    int value = keyValuePair.Value;
                    dAlarmLoad += key.AlarmLoad * (double)value;
                    dStandbyLoad += key.StandbyLoad * (double)value;
                }
            }

            /// <summary>
            /// Traces the circuit and, for each device found by integer id in the connector lookup,
            /// sums TryGetDeviceLoad over its listed connectors, using the panel's system voltage
            /// for speaker loads. Devices missing from the lookup, and connectors without a
            /// resolvable load, add nothing. A device with two listed connectors contributes once
            /// per connector.
            /// </summary>
            private void GetBranchCircuitLoads()
            {
                if(es == null) return;
                double ratingVoltage = Circuit.GetSpeakerPowerVoltage(es.BaseEquipment);

                Dictionary<int, int> dictionary = new Dictionary<int, int>();
                List<FamilyInstance> list = Circuit.TraceDevicesOnCircuitSingleList(es, ref dictionary);

                var lookup = CustomConnectorLoadHelper.GetDeviceConnectorLookup(es) 
                    ?? new Dictionary<int, List<Connector>>();

                foreach (FamilyInstance fi in list)
                {
                    if (lookup.TryGetValue(fi.Id.GetIntValue(), out var connList) 
                        && connList?.Count > 0)
                    {
                        // This device does actually connect to the circuit, so include its load
                        // Loop over each relevant connector
                        foreach (Connector conn in connList)
                        {
                            if (Circuit.TryGetDeviceLoad(fi, conn?.Description, out FireLoad fireLoad, ratingVoltage))
                            {
                                dAlarmLoad += fireLoad.AlarmLoad;
                                dStandbyLoad += fireLoad.StandbyLoad;
                            }
                        }
                    }
                }
            }

            public static void UpdateLoadParameters(ElectricalSystem es)
            {
                UpdateCircuitLoadParamClass updateCircuitLoadParamClass 
                    = new UpdateCircuitLoadParamClass(es);
                updateCircuitLoadParamClass.CalculateLoadsForCircuit();
                updateCircuitLoadParamClass.UpdateSharedParameters();
            }

            /// <summary>
            /// Feeders ignore the given values and take the downstream panel's loads. Any other
            /// circuit is written with the given figures unchanged.
            /// </summary>
            public static void UpdateLoadParameters(ElectricalSystem es, double dAlarmLoad, double dStandbyLoad)
            {
                UpdateCircuitLoadParamClass updateCircuitLoadParamClass
                    = new UpdateCircuitLoadParamClass(es);
                if (IsFeeder(es, out FamilyInstance panelDowstream) && panelDowstream != null)
                {
                    updateCircuitLoadParamClass.panelDowstream = panelDowstream;
                    updateCircuitLoadParamClass.GetFeederLoads();
                }
                else
                {
                    updateCircuitLoadParamClass.dAlarmLoad = dAlarmLoad;
                    updateCircuitLoadParamClass.dStandbyLoad = dStandbyLoad;
                }

                updateCircuitLoadParamClass.UpdateSharedParameters();

            }

            /// <summary>
            /// Updates every circuit assigned to the panel and every system the panel itself is
            /// connected to. Any exception while listing them returns without updating anything.
            /// </summary>
            public static void UpdateLoadParameters(FamilyInstance panel)
            {
                if(panel == null) return;
                MEPModel mEPModel = null;
                if ((object)(mEPModel = panel.MEPModel) == null)
                {
                    return;
                }
                List<ElectricalSystem> list = new List<ElectricalSystem>();
                try
                {
                    list = mEPModel.GetAssignedElectricalSystems().ToList();
                    if (mEPModel.GetElectricalSystems().ToList().Count > 0)
                    {
                        list.AddRange(mEPModel.GetElectricalSystems().ToList());
                    }
                }
                catch (InternalException)
                {
                    return;
                }
                catch (Exception)
                {
                    return;
                }

                foreach (ElectricalSystem es in list)
                {
                    UpdateCircuitLoadParamClass.UpdateLoadParameters(es);
                }
            }
        }


    }
}
