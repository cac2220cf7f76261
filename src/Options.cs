/*
 * Defines the key strings, integer codes and default values for options stored per document in
 * DMElementInfo, and the static helpers that read some of them back. GetAllOptions first loads the
 * equipment and feeder graphic types. It then returns an ordered list of header rows and typed key
 * rows, which an import or export routine walks in order. The separator and address getters read
 * document info and fall back to the Defaults values. The Paramutil region reads a parameter name
 * stored under an option key and then fetches that parameter from a family instance. The filter
 * overloads find the document from whatever they are given and uppercase text when the uppercase
 * option is on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Collections.Generic;

namespace ZallaNix
{
    /// <summary>
    /// Nothing here is instantiated. The key arrays in Options_For_Import_Export are the only
    /// static fields that are not constants, so every getter reads the document info afresh on each
    /// call.
    /// </summary>
    public static class Options
    {
        /// <summary>
        /// Describes one row of the option list. Only the Add*Row factories below create rows, and
        /// GetAllOptions combines them in order; an instance built any other way starts with every
        /// flag false and Key and Label null.
        /// </summary>
        public class Options_For_Import_Export
        {
            /// <summary>
            /// Builds one row per option, grouped under header rows; the order here is the order
            /// rows are listed for import and export.
            /// </summary>
            public static List<Options_For_Import_Export> GetAllOptions(Document doc)
            {
                //just being cautious here to make sure we have all the graphic types we need
                OneLineDiagram.EquipmentGraphics.Load(doc);
                // Both graphic loads run against doc before any row is built. The rows themselves
                // do not depend on the loads, because they carry only key strings and flags.
                OneLineDiagram.FeederGraphics.Load(doc);

                // This value is never read below.
                DMElementInfo infoDoc = doc.GetDocumentInfo();

                // Rows are appended in a fixed order. The five sections add 5, 14, 5, 16 and 22
                // typed rows, so with the five header rows the returned list holds 67 entries.
                List<Options_For_Import_Export> list = new List<Options_For_Import_Export>();

                //headers
                list.Add(AddHeaderRow(Header_Strings.General));
                // These rows do not follow the key arrays further down: sCircuitType is under
                // Voltage Drop here but under Circuits in the arrays, and Riser_Address_Separator
                // has no row here.
                list.Add(AddDoubleRow(dSystemVoltage));
                // The constant resolves to "bUppercaseParameter_Fire", the same text as the entry
                // in the General array. The row key is the stored string, not the constant's name.
                list.Add(AddBoolRow(bUppercaseParameter));
                // The two separator rows use keys with no suffix, which are also read by
                // GetPanelCircuitSeparator and GetCircuitDeviceSeparator. An unset value reads
                // back as ":".
                list.Add(AddStringRow(Panel_Circuit_Separator));
                list.Add(AddStringRow(Circuit_Device_Separator));
                // This is read by GetIncludePanelNameInAddress, which treats an unset value as
                // true.
                list.Add(AddBoolRow(bIncludePanelNameInAddress));


                // Each riser row passes a key constant, so the row stores, for example,
                // "OLD_feeder_offset_Fire" rather than the constant's own name.
                list.Add(AddHeaderRow(Header_Strings.Riser_Diagram));
                list.Add(AddDoubleRow(OLD_feeder_offset));
                list.Add(AddDoubleRow(OLD_device_spacing));
                list.Add(AddDoubleRow(OLD_circuit_vertical_spacing));
                list.Add(AddStringRow(OLD_drafting_view));
                list.Add(AddStringRow(Generate_Riser_defaultPanel0Graphic));
                list.Add(AddStringRow(Generate_Riser_defaultPanel0Type));
                // The constant's name says feederSegment, but its stored key is
                // "OLD_feeder_default_Fire". That stored key is what appears in the Riser_Diagram
                // array.
                list.Add(AddStringRow(OLD_feederSegment_family_default));
                list.Add(AddStringRow(OLD_feederSegment_type_default));
                list.Add(AddStringRow(Generate_Riser_defaultBranchCircuitGraphic));
                list.Add(AddStringRow(Generate_Riser_defaultBranchCircuitType));
                // The four end-of-line keys have no _Fire suffix, unlike the other riser keys
                // above them.
                list.Add(AddStringRow(Generate_Riser_defaultEndOfLineGraphicClassA));
                list.Add(AddStringRow(Generate_Riser_defaultEndOfLineTypeClassA));
                list.Add(AddStringRow(Generate_Riser_defaultEndOfLineGraphicClassB));
                list.Add(AddStringRow(Generate_Riser_defaultEndOfLineTypeClassB));


                // iCircuitClass holds 0 for class A and 1 for class B, using the iCircuitClass_A
                // and iCircuitClass_B codes.
                list.Add(AddHeaderRow(Header_Strings.Circuits));
                list.Add(AddIntRow(iCircuitClass));
                // The stored value is one of the distance codes 0, 1 or -3 defined further down. 1
                // stands for both orthogonal and custom.
                list.Add(AddIntRow(iCircuitDistanceMethod));
                list.Add(AddDoubleRow(dBuildingAngle));
                list.Add(AddDoubleRow(dCircuitMakeupLength));
                // The makeup length row comes before its per-device flag. The defaults are 10 and
                // false.
                list.Add(AddBoolRow(bCircuitMakeupEachDevice));

                // The battery rows list iBatteryUnit fourth, while the Battery_Calculation array
                // lists it last. Anything pairing the two by position would misalign them, so pair
                // them by key.
                list.Add(AddHeaderRow(Header_Strings.Battery_Calculation));
                list.Add(AddDoubleRow(dStandbyTime));
                list.Add(AddDoubleRow(dAlarmTime));
                list.Add(AddDoubleRow(dBatterySafetyFactor));
                // The unit is stored as iUnit_A (0) or iUnit_milliA (1).
                list.Add(AddIntRow(iBatteryUnit));
                list.Add(AddStringRow(sBatteryTitle));
                list.Add(AddStringRow(sBatterySubtitle));
                list.Add(AddStringRow(sBatteryTitleTextType));
                list.Add(AddStringRow(sBatterySubtitleTextType));
                list.Add(AddStringRow(sBatteryColumnHeaderTextType));
                list.Add(AddStringRow(sBatterySectionHeaderTextType));
                list.Add(AddStringRow(sBatteryDataTextType));
                list.Add(AddStringRow(sBatteryBorderLineStyle));
                list.Add(AddStringRow(sBatteryCellLineStyle));
                list.Add(AddDoubleRow(dBatteryDescriptionColumnWidth));
                list.Add(AddDoubleRow(dBatteryQuantityColumnWidth));
                list.Add(AddDoubleRow(dBatteryLoadColumnWidth));

                // The voltage drop section carries 22 rows. iVoltageDropUnit and sCircuitType
                // appear here but not in the Voltage_Drop_Calculation array, which has 20 entries.
                list.Add(AddHeaderRow(Header_Strings.Voltage_Drop_Calculation));
                list.Add(AddDoubleRow(dCircuitStartingVoltage));
                list.Add(AddDoubleRow(dCircuitMinVoltage));
                // The method is stored as 0 for point-to-point or 1 for end-of-line.
                list.Add(AddIntRow(iVoltageDropCalculationMethod));
                // The output code is 0, 1 or 2. The value 2 shows both voltage and percentage.
                list.Add(AddIntRow(iVoltageDropOutput));
                list.Add(AddIntRow(iVoltageDropUnit));
                list.Add(AddStringRow(sCircuitType));
                list.Add(AddStringRow(sVoltageDropTitle));
                list.Add(AddStringRow(sVoltageDropSubtitle));
                list.Add(AddStringRow(sVoltageDropTitleTextType));
                list.Add(AddStringRow(sVoltageDropSubtitleTextType));
                list.Add(AddStringRow(sVoltageDropColumnHeaderTextType));
                list.Add(AddStringRow(sVoltageDropSectionHeaderTextType));
                list.Add(AddStringRow(sVoltageDropDataTextType));
                list.Add(AddStringRow(sVoltageDropBorderLineStyle));
                list.Add(AddStringRow(sVoltageDropCellLineStyle));
                list.Add(AddDoubleRow(dVoltageDropCircuitColumnWidth));
                list.Add(AddDoubleRow(dVoltageDropLengthColumnWidth));
                list.Add(AddDoubleRow(dVoltageDropLoadColumnWidth));
                list.Add(AddDoubleRow(dVoltageDropWireSizeColumnWidth));
                list.Add(AddDoubleRow(dVoltageDropResistanceColumnWidth));
                list.Add(AddDoubleRow(dVoltageDropVoltageDropColumnWidth));
                list.Add(AddDoubleRow(dVoltageDropVoltageColumnWidth));

                // A new list is built on each call, so callers may change it without affecting
                // later calls.
                return list;
            }
            /// <summary>
            /// Only headers carry a real label; every other row gets a fixed placeholder, so rows
            /// are matched by Key.
            /// </summary>
            public string Label { get; set; }
            /// <summary>
            /// For typed rows this holds the exact stored key string. Header rows leave it null.
            /// </summary>
            public string Key { get; set; }
            /// <summary>
            /// A row from the factories has exactly one of IsBool, IsInt, IsDouble, IsString or
            /// IsHeader set to true. That flag tells a reader which typed value belongs to Key.
            /// </summary>
            public bool IsBool { get; set; }
            public bool IsInt { get; set; }
            public bool IsIntKeys { get; set; }
            public bool IsHeader { get; set; }
            public bool IsSubheader { get; set; }
            public bool IsPulldown { get; set; }
            public bool IsFixedPulldown { get; set; }
            /// <summary>
            /// GetAllOptions sets this on the voltage, spacing, time, factor and column width rows.
            /// </summary>
            public bool IsDouble { get; set; }
            public bool IsString { get; set; }
            /// <summary>
            /// Each Add*Row sets exactly one type flag; IsSubheader, IsPulldown, IsFixedPulldown
            /// and IsIntKeys are never set here.
            /// </summary>
            public static Options_For_Import_Export AddStringRow(string key)
            {
                Options_For_Import_Export item = new Options_For_Import_Export();
                // Only IsString is set. Every other flag stays at its default of false.
                item.IsString = true;
                item.Key = key;
                item.Label = "Does not matter";
                return item;
            }
            public static Options_For_Import_Export AddDoubleRow(string key)
            {
                // This differs from AddStringRow only in the flag it sets.
                Options_For_Import_Export item = new Options_For_Import_Export();
                item.IsDouble = true;
                item.Key = key;
                item.Label = "Does not matter";
                return item;
            }
            public static Options_For_Import_Export AddIntRow(string key)
            {
                // Integer rows carry coded values such as class, distance method, unit and output,
                // not free numbers.
                Options_For_Import_Export item = new Options_For_Import_Export();
                item.IsInt = true;
                item.Key = key;
                item.Label = "Does not matter";
                return item;
            }
            public static Options_For_Import_Export AddBoolRow(string key)
            {
                // The order of the property sets has no effect, since each is a plain
                // auto-property assignment.
                Options_For_Import_Export item = new Options_For_Import_Export();
                item.Label = "Does not matter";
                item.Key = key;
                item.IsBool = true;
                return item;
            }
            /// <summary>
            /// Header rows leave Key null, so code walking the list must check IsHeader before
            /// reading Key.
            /// </summary>
            public static Options_For_Import_Export AddHeaderRow(string label)
            {
                // All type flags stay false, which is how a reader tells a header from a typed
                // row.
                Options_For_Import_Export item = new Options_For_Import_Export();
                item.IsHeader = true;
                item.Label = label;
                return item;
            }

            /// <summary>
            /// These arrays hold the stored key strings themselves, so they must match the
            /// constants below, including the _Fire suffix where a constant has one.
            /// </summary>
            public static string[] General = new string[]{ "dSystemVoltage", "bUppercaseParameter_Fire",
                "Riser_Address_Separator",
                "Panel_Circuit_Separator",
                "Circuit_Device_Separator",
                "bIncludePanelNameInAddress"
            };

            /// <summary>
            /// The array holds the 14 riser keys in the same order as the riser rows. The feeder
            /// entries are spelled as stored strings, such as "OLD_feederType_default_Fire".
            /// </summary>
            public static string[] Riser_Diagram = new string[]{ "OLD_feeder_offset_Fire",
                "OLD_device_spacing_Fire",
                "OLD_circuit_vertical_spacing_Fire",
                "OLD_drafting_view_Fire",
                "Generate_Riser_defaultPanel0Graphic_Fire",
                "Generate_Riser_defaultPanel0Type_Fire",
                "OLD_feeder_default_Fire",
                "OLD_feederType_default_Fire",
                "Generate_Riser_defaultBranchCircuitGraphic_Fire",
                "Generate_Riser_defaultBranchCircuitType_Fire",
                "Generate_Riser_defaultEndOfLineGraphicClassA",
                "Generate_Riser_defaultEndOfLineTypeClassA",
                "Generate_Riser_defaultEndOfLineGraphicClassB",
                "Generate_Riser_defaultEndOfLineTypeClassB"
            };

            /// <summary>
            /// The array's six entries start with sCircuitType. The row list puts sCircuitType
            /// under Voltage Drop instead.
            /// </summary>
            public static string[] Circuits = new string[]
            {
                    "sCircuitType",
                    "iCircuitClass",
                    "iCircuitDistanceMethod",
                    "dBuildingAngle",
                    "dCircuitMakeupLength",
                    "bCircuitMakeupEachDevice"
            };

            /// <summary>
            /// The array holds 16 battery keys, the same set as the battery rows but in a different
            /// order.
            /// </summary>
            public static string[] Battery_Calculation = new string[]{"dStandbyTime",
                "dAlarmTime",
                "dBatterySafetyFactor",
                "sBatteryTitle",
                "sBatterySubtitle",
                "sBatteryTitleTextType",
                "sBatterySubtitleTextType",
                "sBatteryColumnHeaderTextType",
                "sBatterySectionHeaderTextType",
                "sBatteryDataTextType",
                "sBatteryBorderLineStyle",
                "sBatteryCellLineStyle",
                "dBatteryDescriptionColumnWidth",
                "dBatteryQuantityColumnWidth",
                "dBatteryLoadColumnWidth",
                "iBatteryUnit"
            };

            /// <summary>
            /// The array holds 20 voltage drop keys, as stored strings with no suffix.
            /// </summary>
            public static string[] Voltage_Drop_Calculation = new string[]{ "dCircuitStartingVoltage",
                "dCircuitMinVoltage",
                "iVoltageDropCalculationMethod",
                "iVoltageDropOutput",
                "sVoltageDropTitle",
                "sVoltageDropSubtitle",
                "sVoltageDropTitleTextType",
                "sVoltageDropSubtitleTextType",
                "sVoltageDropColumnHeaderTextType",
                "sVoltageDropSectionHeaderTextType",
                "sVoltageDropDataTextType",
                "sVoltageDropBorderLineStyle",
                "sVoltageDropCellLineStyle",
                "dVoltageDropCircuitColumnWidth",
                "dVoltageDropLengthColumnWidth",
                "dVoltageDropLoadColumnWidth",
                "dVoltageDropWireSizeColumnWidth",
                "dVoltageDropResistanceColumnWidth",
                "dVoltageDropVoltageDropColumnWidth",
                "dVoltageDropVoltageColumnWidth"
            };

            /// <summary>
            /// Inside Options_For_Import_Export the bare names General, Circuits and so on refer to
            /// the key arrays. Header labels must therefore be reached through Header_Strings.
            /// </summary>
            public static class Header_Strings
            {
                /// <summary>
                /// Each property is getter-only and returns a fixed literal. Changing one changes
                /// the header label a caller sees.
                /// </summary>
                public static string General { get => "General"; }
                public static string Riser_Diagram { get => "Riser Diagram"; }
                public static string Circuits { get => "Circuits"; }
                public static string Battery_Calculation { get => "Battery Calculation"; }
                public static string Voltage_Drop_Calculation { get => "Voltage Drop Calculation"; }
            }
        }
        /// <summary>
        /// An empty code ID means no parameter has been picked; GetParameter then returns null
        /// rather than looking up an empty name.
        /// </summary>
        public const string s_key_setManually = "";
        /// <summary>
        /// Integer form of the same "not set" marker.
        /// </summary>
        public const int i_key_setManually = -1;
        /// <summary>
        /// updateStringFromOptions reads this key with GetBool and passes no fallback value.
        /// </summary>
        public const string bUppercaseParameter = "bUppercaseParameter_Fire";
        public const string regLastSelectedOption = "lastSelectedOption_Fire";
        /// <summary>
        /// Keys ending in _Fire are stored in the document under that suffixed string; renaming one
        /// without its value drops what is already saved.
        /// </summary>
        public const string OLD_feeder_offset = "OLD_feeder_offset_Fire";
        public const string OLD_device_spacing = "OLD_device_spacing_Fire";
        public const string OLD_circuit_vertical_spacing = "OLD_circuit_vertical_spacing_Fire";
        public const string OLD_default_graphics = "OLD_default_graphics_Fire";
        /// <summary>
        /// The stored key spells the word as "Group", not "segment", so refer to it through this
        /// constant.
        /// </summary>
        public const string OLD_feederSegment_group_default = "OLD_feeder_Group_default_Fire";
        public const string OLD_feederSegment_family_default = "OLD_feeder_default_Fire";
        public const string OLD_feederSegment_type_default = "OLD_feederType_default_Fire";
        public const string OLD_panel_ocpFamily_default = "OLD_opc_default_Fire";
        public const string OLD_panel_ocpType_default = "OLD_opcType_default_Fire";
        public const string OLD_drafting_view = "OLD_drafting_view_Fire";
        /// <summary>
        /// This has the same text as Defaults.OLD_drafting_view.
        /// </summary>
        public const string OLD_drafting_view_prompt = "None";
        public const string OLD_ask_user_to_store_default_view = "OLD_ask_user_to_store_default_view_Fire";

        /// <summary>
        /// These four address keys are stored under their own names, with no suffix.
        /// </summary>
        public const string Riser_Address_Separator = "Riser_Address_Separator";
        public const string Panel_Circuit_Separator = "Panel_Circuit_Separator";
        public const string Circuit_Device_Separator = "Circuit_Device_Separator";
        public const string bIncludePanelNameInAddress = "bIncludePanelNameInAddress";

        /// <summary>
        /// A null info object and a missing key both give ":", the same as
        /// Defaults.Panel_Circuit_Separator.
        /// </summary>
        public static string GetPanelCircuitSeparator(DMElementInfo infoDoc)
        {
            // A null infoDoc returns the default immediately, without a call on a null reference.
            // Otherwise an unset key falls back to ":".
            if (infoDoc == null) return ":";
            else
                return infoDoc.GetString(Panel_Circuit_Separator, ":");
        }
        /// <summary>
        /// This follows the same pattern as GetPanelCircuitSeparator. An unset key, or a null
        /// infoDoc, gives ":".
        /// </summary>
        public static string GetCircuitDeviceSeparator(DMElementInfo infoDoc)
        {
            if (infoDoc == null) return ":";
            else
                return infoDoc.GetString(Circuit_Device_Separator, ":");
        }
        /// <summary>
        /// Panel names are included in addresses unless the option is set to false.
        /// </summary>
        public static bool GetIncludePanelNameInAddress(DMElementInfo infoDoc)
        {
            // A null infoDoc gives true, the same as Defaults.bIncludePanelNameInAddress.
            if (infoDoc == null) return true;
            else
                return infoDoc.GetBool(bIncludePanelNameInAddress, true);
        }
        /// <summary>
        /// This is the display label paired with iOLD_default_graphics_OneLine (0).
        /// </summary>
        public const string sOLD_default_graphics_OneLine = "One-Line";

        /// <summary>
        /// This is the display label paired with iOLD_default_graphics_Riser (1).
        /// </summary>
        public const string sOLD_default_graphics_Riser = "Riser";

        /// <summary>
        /// The integer values pair with the "One-Line" and "Riser" labels above.
        /// </summary>
        public const int iOLD_default_graphics_OneLine = 0;

        public const int iOLD_default_graphics_Riser = 1;

        /// <summary>
        /// The one-line generation keys use the Generate_OLD prefix and the riser keys use the
        /// Generate_Riser prefix. All of them are stored with the _Fire suffix.
        /// </summary>
        public const string Generate_OLD_horizontalSpacing = "Generate_OLD_horizontalSpacing_Fire";
        public const string Generate_OLD_verticalSpacing = "Generate_OLD_verticalSpacing_Fire";
        public const string Generate_OLD_defaultPanel0Graphic = "Generate_OLD_defaultPanel0Graphic_Fire";
        public const string Generate_OLD_defaultPanel0Type = "Generate_OLD_defaultPanel0Type_Fire";
        public const string Generate_OLD_defaultTransformer0Graphic = "Generate_OLD_defaultTransformer0Graphic_Fire";
        public const string Generate_OLD_defaultTransformer0Type = "Generate_OLD_defaultTransformer0Type_Fire";
        public const string Generate_OLD_defaultBranchCircuitGraphic = "Generate_OLD_defaultBranchCircuitGraphic_Fire";
        public const string Generate_OLD_defaultBranchCircuitType = "Generate_OLD_defaultBranchCircuitType_Fire";
        /// <summary>
        /// This key, like Generate_Riser_sortOrder, stores a sort order choice. The
        /// Circuit_SortOrder labels below are its display texts.
        /// </summary>
        public const string Generate_OLD_sortOrder = "Generate_OLD_sortOrder_Fire";

        public const string Generate_Riser_verticalScale = "Generate_Riser_verticalScale_Fire";
        /// <summary>
        /// This key's default is Defaults.Generate_Riser_defaultPanel0Graphic.
        /// </summary>
        public const string Generate_Riser_defaultPanel0Graphic = "Generate_Riser_defaultPanel0Graphic_Fire";
        public const string Generate_Riser_defaultPanel0Type = "Generate_Riser_defaultPanel0Type_Fire";
        public const string Generate_Riser_defaultTransformer0Graphic = "Generate_Riser_defaultTransformer0Graphic_Fire";
        public const string Generate_Riser_defaultTransformer0Type = "Generate_Riser_defaultTransformer0Type_Fire";
        public const string Generate_Riser_defaultBranchCircuitGraphic = "Generate_Riser_defaultBranchCircuitGraphic_Fire";
        public const string Generate_Riser_defaultBranchCircuitType = "Generate_Riser_defaultBranchCircuitType_Fire";
        public const string Generate_Riser_sortOrder = "Generate_Riser_sortOrder_Fire";

        /// <summary>
        /// These are display labels only. Nothing here stores them under a key.
        /// </summary>
        public const string Circuit_SortOrder_breakerSizeLabel = "Breaker Size";
        public const string Circuit_SortOrder_circuitNumberLabel = "Circuit Number";
        public const string Circuit_SortOrder_equipmentNameLabel = "Equipment Name";

        //Now for the calculations
        public const string iCircuitDistanceMethod = "iCircuitDistanceMethod";
        /// <summary>
        /// Stored integer values for the distance method; saved options hold these numbers, so they
        /// must not change.
        /// </summary>
        public const int iCircuitDistanceMethod_shortest = 0;
        /// <summary>
        /// Shortest is 0, and that is also Defaults.iCircuitDistanceMethod.
        /// </summary>
        public const int iCircuitDistanceMethod_orthogonal = 1;
        /// <summary>
        /// Orthogonal and custom share the value 1, so a stored 1 cannot tell the two apart.
        /// </summary>
        public const int iCircuitDistanceMethod_custom = 1;
        /// <summary>
        /// The value -3 is distinct from 0, 1 and from i_key_setManually (-1).
        /// </summary>
        public const int iCircuitDistanceMethod_revit = -3;
        /// <summary>
        /// Each label pairs with the code of the same suffix. For example, "Straight line" goes
        /// with 0 and "Revit calculated length" goes with -3.
        /// </summary>
        public const string sCircuitDistanceMethod_shortest = "Straight line";
        public const string sCircuitDistanceMethod_orthogonal = "Right angles";
        public const string sCircuitDistanceMethod_revit = "Revit calculated length";
        public const string sCircuitDistanceMethod_custom = "Fixed length";

        /// <summary>
        /// The default is 0.
        /// </summary>
        public const string dBuildingAngle = "dBuildingAngle";
        /// <summary>
        /// The default makeup length is 10 and the per-device flag defaults to false. Both keys are
        /// stored without a suffix.
        /// </summary>
        public const string dCircuitMakeupLength = "dCircuitMakeupLength";
        public const string bCircuitMakeupEachDevice = "bCircuitMakeupEachDevice";

        public const string iCircuitClass = "iCircuitClass";
        /// <summary>
        /// Class A is 0 and class B is 1; Defaults.iCircuitClass is 1, so class B is the default.
        /// </summary>
        public const int iCircuitClass_A = 0;
        public const int iCircuitClass_B = 1;

        /// <summary>
        /// Defaults.sCircuitType is "NAC".
        /// </summary>
        public const string sCircuitType = "sCircuitType";
        /// <summary>
        /// These are literal Yes and No texts, kept alongside the option keys.
        /// </summary>
        public const string Yes = "Yes";
        public const string No = "No";

        /// <summary>
        /// This is a display text, not a stored key.
        /// </summary>
        public const string sUseProjectOptions = "Use project options setting";

        /// <summary>
        /// The defaults are 24 standby, 15 alarm and a safety factor of 1.25.
        /// </summary>
        public const string dStandbyTime = "dStandbyTime";
        public const string dAlarmTime = "dAlarmTime";
        public const string dBatterySafetyFactor = "dBatterySafetyFactor";

        //for the battery calc schedule only, but part of the projectoptions
        public const string sBatteryTitle = "sBatteryTitle";
        /// <summary>
        /// The battery schedule keys store names of text types and line styles. Their defaults are
        /// in Defaults.
        /// </summary>
        public const string sBatterySubtitle = "sBatterySubtitle";
        public const string sBatteryTitleTextType = "sBatteryTitleTextType";
        public const string sBatterySubtitleTextType = "sBatterySubtitleTextType";
        public const string sBatteryColumnHeaderTextType = "sBatteryColumnHeaderTextType";
        public const string sBatterySectionHeaderTextType = "sBatterySectionHeaderTextType";
        public const string sBatteryDataTextType = "sBatteryDataTextType";
        public const string sBatteryBorderLineStyle = "sBatteryBorderLineStyle";
        public const string sBatteryCellLineStyle = "sBatteryCellLineStyle";

        /// <summary>
        /// The default battery column widths are 4, 1 and 2.
        /// </summary>
        public const string dBatteryDescriptionColumnWidth = "dBatteryDescriptionColumnWidth";
        public const string dBatteryQuantityColumnWidth = "dBatteryQuantityColumnWidth";
        public const string dBatteryLoadColumnWidth = "dBatteryLoadColumnWidth";

        /// <summary>
        /// The stored value is iUnit_A or iUnit_milliA.
        /// </summary>
        public const string iBatteryUnit = "iBatteryUnit";

        public const string iVoltageDropUnit = "iVoltageDropUnit";
        /// <summary>
        /// Shared by iBatteryUnit and iVoltageDropUnit; both default to 0, which is amps.
        /// </summary>
        public const int iUnit_A = 0;
        /// <summary>
        /// Each unit code pairs with its label, so 0 is "Amp" and 1 is "Milliamp".
        /// </summary>
        public const int iUnit_milliA = 1;
        public const string sUnit_A = "Amp";
        public const string sUnit_milliA = "Milliamp";

        /// <summary>
        /// The default is 24.
        /// </summary>
        public const string dSystemVoltage = "dSystemVoltage";
        public const string dCircuitStartingVoltage = "dCircuitStartingVoltage";
        public const string dCircuitMinVoltage = "dCircuitMinVoltage";
        public const string iVoltageDropCalculationMethod = "iVoltageDropCalculationMethod";
        /// <summary>
        /// The order pairs with the labels below; 0 is point-to-point and 1 is end-of-line.
        /// </summary>
        public const int iVoltageDropCalculationMethod_running = 0;
        /// <summary>
        /// The integer is the stored value and the string below is what is shown.
        /// </summary>
        public const int iVoltageDropCalculationMethod_endOfLine = 1;

        public const string sVoltageDropCalculationMethod_running = "Point-to-point";
        public const string sVoltageDropCalculationMethod_endOfLine = "End-of-line";

        public const string iVoltageDropOutput = "iVoltageDropOutput";
        /// <summary>
        /// 2 outputs both voltage and percentage.
        /// </summary>
        public const int iVoltageDropOutput_Voltage = 0;
        /// <summary>
        /// Percentage alone is stored as 1.
        /// </summary>
        public const int iVoltageDropOutput_Percentage = 1;
        public const int iVoltageDropOutput_Both = 2;

        /// <summary>
        /// The labels pair with codes 0, 1 and 2 in order.
        /// </summary>
        public const string sVoltageDropOutput_Voltage = "Voltage";
        public const string sVoltageDropOutput_Percentage = "Percentage";
        public const string sVoltageDropOutput_Both = "Voltage / Percentage";


        //for the voltage drop schedule
        public const string sVoltageDropTitle = "sVoltageDropTitle";
        /// <summary>
        /// These mirror the battery schedule keys with a VoltageDrop prefix.
        /// </summary>
        public const string sVoltageDropSubtitle = "sVoltageDropSubtitle";
        public const string sVoltageDropTitleTextType = "sVoltageDropTitleTextType";
        public const string sVoltageDropSubtitleTextType = "sVoltageDropSubtitleTextType";
        public const string sVoltageDropColumnHeaderTextType = "sVoltageDropColumnHeaderTextType";
        public const string sVoltageDropSectionHeaderTextType = "sVoltageDropSectionHeaderTextType";
        public const string sVoltageDropDataTextType = "sVoltageDropDataTextType";
        public const string sVoltageDropBorderLineStyle = "sVoltageDropBorderLineStyle";
        public const string sVoltageDropCellLineStyle = "sVoltageDropCellLineStyle";

        /// <summary>
        /// The circuit column defaults to 4 and every other voltage drop column defaults to 1.5.
        /// </summary>
        public const string dVoltageDropCircuitColumnWidth = "dVoltageDropCircuitColumnWidth";
        public const string dVoltageDropLengthColumnWidth = "dVoltageDropLengthColumnWidth";
        public const string dVoltageDropLoadColumnWidth = "dVoltageDropLoadColumnWidth";
        public const string dVoltageDropWireSizeColumnWidth = "dVoltageDropWireSizeColumnWidth";
        public const string dVoltageDropResistanceColumnWidth = "dVoltageDropResistanceColumnWidth";
        public const string dVoltageDropVoltageDropColumnWidth = "dVoltageDropVoltageDropColumnWidth";
        public const string dVoltageDropVoltageColumnWidth = "dVoltageDropVoltageColumnWidth";

        //For riser command
        public const string Riser_Panel_Group_Row = "Riser_Panel_Group_Row";
        public const string Riser_Device_Group_Row = "Riser_Device_Group_Row";

        /// <summary>
        /// Class A and class B each have a group-row key plus graphic and type keys.
        /// </summary>
        public const string Riser_EndOfLineClassA_Group_Row = "Riser_EndOfLineClassA_Group_Row";
        public const string Generate_Riser_defaultEndOfLineGraphicClassA = "Generate_Riser_defaultEndOfLineGraphicClassA";
        public const string Generate_Riser_defaultEndOfLineTypeClassA = "Generate_Riser_defaultEndOfLineTypeClassA";

        public const string Riser_EndOfLineClassB_Group_Row = "Riser_EndOfLineClassB_Group_Row";
        public const string Generate_Riser_defaultEndOfLineGraphicClassB = "Generate_Riser_defaultEndOfLineGraphicClassB";
        public const string Generate_Riser_defaultEndOfLineTypeClassB = "Generate_Riser_defaultEndOfLineTypeClassB";
        /// <summary>
        /// Values used when a key has never been stored; each name matches its key constant so
        /// callers can pair them.
        /// </summary>
        public static class Defaults
        {
            /// <summary>
            /// The branch circuit and panel graphic defaults share one symbol name, and the panel
            /// type is "Solid".
            /// </summary>
            public const string Generate_Riser_defaultBranchCircuitGraphic = "SYVAREN SYMBOL Unknown";
            public const string Generate_Riser_defaultBranchCircuitType = "SYVAREN SYMBOL Unknown";
            public const string Generate_Riser_defaultPanel0Graphic = "SYVAREN SYMBOL Unknown";
            public const string Generate_Riser_defaultPanel0Type = "Solid";

            /// <summary>
            /// The one-line defaults repeat the riser defaults value for value.
            /// </summary>
            public const string Generate_OLD_defaultBranchCircuitGraphic = "SYVAREN SYMBOL Unknown";
            public const string Generate_OLD_defaultBranchCircuitType = "SYVAREN SYMBOL Unknown";
            public const string Generate_OLD_defaultPanel0Graphic = "SYVAREN SYMBOL Unknown";
            public const string Generate_OLD_defaultPanel0Type = "Solid";
            /// <summary>
            /// These are the defaults for the feeder segment family and type, read under the
            /// OLD_feeder keys.
            /// </summary>
            public const string OLD_feederSegment_family_default = "SYVAREN WIRING Segment Simple";
            public const string OLD_feederSegment_type_default = "New Solid";
            public const string OLD_drafting_view = "None";
            /// <summary>
            /// The three spacing defaults are 0.1, 0.75 and 1.
            /// </summary>
            public const double OLD_feeder_offset = 0.1;
            public const double OLD_device_spacing = 0.75;
            public const double OLD_circuit_vertical_spacing = 1;

            /// <summary>
            /// All three separators default to ":", which matches the fallback used by the getters
            /// above.
            /// </summary>
            public const string Riser_Address_Separator = ":";
            public const string Panel_Circuit_Separator = ":";
            public const string Circuit_Device_Separator = ":";
            public const bool bIncludePanelNameInAddress = true;

            /// <summary>
            /// Uppercasing is off by default.
            /// </summary>
            public const bool bUppercaseParameter = false;

            //calc settings
            public const int iCircuitDistanceMethod = 0;
            public const double dBuildingAngle = 0;
            public const double dCircuitMakeupLength = 10;
            public const bool bCircuitMakeupEachDevice = false;
            /// <summary>
            /// 1 is iCircuitClass_B.
            /// </summary>
            public const int iCircuitClass = 1;

            /// <summary>
            /// These battery timing defaults match the values noted at the key constants.
            /// </summary>
            public const double dStandbyTime = 24;
            public const double dAlarmTime = 15;
            public const double dBatterySafetyFactor = 1.25;
            /// <summary>
            /// Both unit defaults are 0, meaning amps.
            /// </summary>
            public const int iBatteryUnit = 0;
            public const int iVoltageDropUnit = 0;

            public const string sBatteryTitle = "Fire Alarm Battery Calculation";
            /// <summary>
            /// {PANEL} is a placeholder in the subtitle text; the default keeps it.
            /// </summary>
            public const string sBatterySubtitle = "Panel {PANEL}";
            /// <summary>
            /// Title and subtitle use different text types. Column header, section header and data
            /// text share the subtitle's type.
            /// </summary>
            public const string sBatteryTitleTextType = "SYVAREN 3/16\"";
            public const string sBatterySubtitleTextType = "SYVAREN 3/32\"";
            public const string sBatteryColumnHeaderTextType = "SYVAREN 3/32\"";
            public const string sBatterySectionHeaderTextType = "SYVAREN 3/32\"";
            public const string sBatteryDataTextType = "SYVAREN 3/32\"";
            public const string sBatteryBorderLineStyle = "SYVAREN Schedule Border";
            public const string sBatteryCellLineStyle = "SYVAREN Schedule Cell";

            public const double dBatteryDescriptionColumnWidth = 4;
            public const double dBatteryQuantityColumnWidth = 1;
            public const double dBatteryLoadColumnWidth = 2;

            /// <summary>
            /// System voltage defaults to 24.
            /// </summary>
            public const double dSystemVoltage = 24;
            /// <summary>
            /// Both voltages are in the same units as dSystemVoltage (default 24): the circuit
            /// starts at 20.4 and must not drop below 16.
            /// </summary>
            public const double dCircuitStartingVoltage = 20.4;
            public const double dCircuitMinVoltage = 16;
            /// <summary>
            /// 0 selects point-to-point, and 0 also selects voltage-only output.
            /// </summary>
            public const int iVoltageDropCalculationMethod = 0;
            public const int iVoltageDropOutput = 0;

            public const string sVoltageDropTitle = "Fire Alarm Voltage Drop Calculation";
            /// <summary>
            /// This uses the same {PANEL} placeholder as the battery subtitle.
            /// </summary>
            public const string sVoltageDropSubtitle = "Panel {PANEL}";
            public const string sVoltageDropTitleTextType = "SYVAREN 3/16\"";
            public const string sVoltageDropSubtitleTextType = "SYVAREN 3/32\"";
            public const string sVoltageDropColumnHeaderTextType = "SYVAREN 3/32\"";
            public const string sVoltageDropSectionHeaderTextType = "SYVAREN 3/32\"";
            public const string sVoltageDropDataTextType = "SYVAREN 3/32\"";
            public const string sVoltageDropBorderLineStyle = "SYVAREN Schedule Border";
            public const string sVoltageDropCellLineStyle = "SYVAREN Schedule Cell";

            /// <summary>
            /// The defaults give a total schedule width of 4 plus six columns of 1.5, which is 13.
            /// </summary>
            public const double dVoltageDropCircuitColumnWidth = 4;
            public const double dVoltageDropLengthColumnWidth = 1.5;
            public const double dVoltageDropLoadColumnWidth = 1.5;
            public const double dVoltageDropWireSizeColumnWidth = 1.5;
            public const double dVoltageDropResistanceColumnWidth = 1.5;
            public const double dVoltageDropVoltageDropColumnWidth = 1.5;
            public const double dVoltageDropVoltageColumnWidth = 1.5;

            /// <summary>
            /// Class A uses one symbol name for both its graphic and its type.
            /// </summary>
            public const string Generate_Riser_defaultEndOfLineGraphicClassA = "SYVAREN SYMBOL EOL (Class A)";
            public const string Generate_Riser_defaultEndOfLineTypeClassA = "SYVAREN SYMBOL EOL (Class A)";
            /// <summary>
            /// Class B has no default end-of-line graphic, and its type default is "None".
            /// </summary>
            public const string Generate_Riser_defaultEndOfLineGraphicClassB = "";
            public const string Generate_Riser_defaultEndOfLineTypeClassB = "None";

            /// <summary>
            /// The default is an empty label.
            /// </summary>
            public const string sEOLDeviceLabel = "";

            /// <summary>
            /// This is the default for the sCircuitType key.
            /// </summary>
            public const string sCircuitType = "NAC";

        }


        #region Paramutil static methods
        //returns null when the option is not set or the parameter does not exist
        private static Parameter GetParameter(FamilyInstance fi, string sOptionsKey)
        {
            // Looks in the instance, then its type, then its family; the first map holding the
            // name wins.
            DMElementInfo infoDoc = fi.Document.GetDocumentInfo();

            // The option's stored value is the parameter name to read, not a value itself.
            string sCodeID = infoDoc.GetString(sOptionsKey, s_key_setManually);
            // Anything other than the empty marker is treated as a parameter name to look up.
            if (sCodeID != s_key_setManually)
            {

                Parameter param = null;

                // Contains is checked before the indexer so that a missing name moves on to the
                // next map instead of throwing.
                if (fi.ParametersMap.Contains(sCodeID))
                {
                    param = fi.ParametersMap[sCodeID];
                }
                else if (fi.Symbol.ParametersMap.Contains(sCodeID))
                {
                    // The type is searched only if the instance has no parameter of that name.
                    param = fi.Symbol.ParametersMap[sCodeID];
                }
                else if (fi.Symbol.Family.ParametersMap.Contains(sCodeID))
                {
                    // The family is the last place searched.
                    param = fi.Symbol.Family.ParametersMap[sCodeID];
                }

                // If none of the three maps holds the name, param is still null here.
                return param;
            }
            return null;
        }
        /// <summary>
        /// Integer and string parameters are turned into doubles; strings go through DMUtil.atof.
        /// Returns -1 when the option is unset, the parameter is missing, or its storage type is
        /// something else, so -1 cannot be told apart from a stored -1.
        /// </summary>
        public static double GetDoubleParameter(FamilyInstance fi, string sOptionsKey)
        {
            var param = GetParameter(fi, sOptionsKey);

            if (param != null)
            {
                if (param.StorageType == StorageType.Integer)
                {
                    // The integer widens to double, so 3 becomes 3.0.
                    return param.AsInteger();
                }
                else if (param.StorageType == StorageType.Double)
                {
                    // AsDouble returns the value in Revit's internal units.
                    return param.AsDouble();
                }
                else if (param.StorageType == StorageType.String)
                {
                    string s = param.AsString();

                    // String values are passed to DMUtil.atof as they are.
                    return DMUtil.atof(s);
                }
            }

            // This is reached for a null param and for any other storage type, such as ElementId.
            return -1;
        }
        /// <summary>
        /// Returns "" when the option is unset or missing, and also for non-string parameters, even
        /// if they hold a value.
        /// </summary>
        public static string GetStringParameter(FamilyInstance fi, string sOptionsKey)
        {
            var param = GetParameter(fi, sOptionsKey);

            // The storage type is checked before AsString so that non-string parameters fall
            // through to "".
            if (param != null && param.StorageType == StorageType.String)
            {
                return param.AsString();
            }

            return "";
        }

        //check to see if they have selected this option

        public static string filter(Wire wire, string sInitString)
        {
            // Every filter overload gets the document info from its argument's Document and hands
            // off to updateStringFromOptions, so all of them behave the same way.
            DMElementInfo infoDoc = wire.Document.GetDocumentInfo();

            return updateStringFromOptions(infoDoc, sInitString);
        }
        /// <summary>
        /// The ElectricalSystem overload reaches the document through es.Document.
        /// </summary>
        public static string filter(ElectricalSystem es, string sInitString)
        {
            DMElementInfo infoDoc = es.Document.GetDocumentInfo();
            return updateStringFromOptions(infoDoc, sInitString);
        }

        public static string filter(FamilyInstance fi, string sInitString)
        {
            DMElementInfo infoDoc = fi.Document.GetDocumentInfo();
            return updateStringFromOptions(infoDoc, sInitString);
        }

        /// <summary>
        /// The Document overload reads the info directly from doc.
        /// </summary>
        public static string filter(Document doc, string sInitString)
        {
            DMElementInfo infoDoc = doc.GetDocumentInfo();
            return updateStringFromOptions(infoDoc, sInitString);
        }

        /// <summary>
        /// The general Element overload covers any element that does not match a more specific
        /// overload.
        /// </summary>
        public static string filter(Element e, string sInitString)
        {
            DMElementInfo infoDoc = e.Document.GetDocumentInfo();
            return updateStringFromOptions(infoDoc, sInitString);
        }

        private static string updateStringFromOptions(DMElementInfo infoDoc, string sInitString)
        {
            // A null input comes back as "" whether or not uppercasing is on.
            if (sInitString == null) { sInitString = ""; }

            // Uppercases with the current culture, which String.ToUpper() uses.
            if (infoDoc.GetBool(bUppercaseParameter))
            {
                // With uppercasing on, "ckt-1" comes back as "CKT-1".
                return sInitString.ToUpper();
            }
            else
            {
                // With uppercasing off, the input comes back unchanged, except that null has
                // already become "".
                return sInitString;
            }
        }
        #endregion

    }
}
