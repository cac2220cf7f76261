/*
 * Writes the document's electrical settings to a line-based text file chosen in an options dialog.
 * DoExport opens a Revit transaction and shows the dialog. It then writes a version line, a header
 * naming the selected sections, optional cable type and circuit type records, and the selected
 * option values, in that order. ExportHeader, ExportWireSize, ExportCircuitTypes and ExportOptions
 * all append to the same StreamWriter, so the order of their calls in DoExport fixes the file
 * layout. WriteLineBool encodes booleans for the writers that output them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Manual mode leaves transaction handling to the code, which is why DoExport creates, rolls
    /// back and commits its own Transaction.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual        )]
    class ExportCustomization
    {
       /// <summary>
       /// Written as the very first line of each export file, ahead of any header lines.
       /// </summary>
       public static int iVersion = 1;

       /// <summary>
       /// Shows the export dialog and writes the file; cancelling the dialog or leaving the path
       /// empty rolls the transaction back and writes nothing.
       /// </summary>
       public static void DoExport(UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            using (Transaction trans = new Transaction(doc, "Exported FireBIM information"))
            {
                // The transaction is started before the dialog, so each early return below has to
                // roll it back before leaving the using block.
                trans.Start();
                // The dialog fills in this model's FilePath and Include flags, and every later
                // step reads its choices from the model rather than from the dialog.
                UIForm.Export_Import_OptionsModel options_model = new UIForm.Export_Import_OptionsModel(uidoc,false);

                UIForm.Export_Import_Options d = new UIForm.Export_Import_Options(options_model);
                {
                    bool? result = d.ShowDialog();

                    // ShowDialog returns a nullable bool, and both false and null count as cancel.
                    if (true != result)
                    {
                        trans.RollBack();
                        return;
                    }
                }
              

                  string modPath = options_model.FilePath;

                // An empty path ends the export without creating a file.
                if (modPath == "")
                {
                    trans.RollBack();
                    return;
                }

                try
                {
                    // File.CreateText creates or overwrites the file as UTF-8, and the using block
                    // flushes and closes it even when a writer throws.
                    using (StreamWriter fExport = File.CreateText(modPath))
                    {
                        fExport.WriteLine(iVersion.ToString());

                        // The header lists sections in the order general, riser, circuits,
                        // battery, voltage drop, wires, circuit types. The body below writes wires
                        // and circuit types before all option values.
                        ExportHeader(doc, fExport, options_model);

                        if (options_model.Include_Wires)
                        {
                            ExportWireSize(doc, fExport);
                        }


                        if (options_model.Include_Circuit_Types)
                        {
                            ExportCircuitTypes(doc, fExport);
                        }



                        // Options come last and are filtered by the same General, Riser Diagram,
                        // Circuits, Battery and Voltage Drop flags that ExportHeader used.
                        ExportOptions(doc, fExport , options_model);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Only these two file errors are caught. Execution then falls through to
                    // Commit, so the transaction is committed even though no file was written.
                    DMUtil.MessageBoxError("You do not have the required permissions to create a file in the selected folder.");
                }
                catch (DirectoryNotFoundException)
                {
                    DMUtil.MessageBoxError("The selected folder cannot be found.");
                }

                // Other exceptions leave the using block before this line, so Commit is reached
                // only after a full write or one of the two handled file errors.
                trans.Commit();
            }
        }

        /// <summary>
        /// Each selected section adds a pair of lines: the INCLUDE_display marker, then that
        /// section's display text. With general options and wires selected, for example, four lines
        /// are written.
        /// </summary>
        public static void ExportHeader(Document doc, StreamWriter fExport, UIForm.Export_Import_OptionsModel options_model)
        {
            if (options_model.Include_Options_General)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_General_display);
            }

            if (options_model.Include_Options_Riser_Diagram)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_Riser_Diagram_display);
            }

            if (options_model.Include_Options_Circuits)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_Circuits_display);
            }

            if (options_model.Include_Options_Battery_Calculations)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_Battery_Calculations_display);
            }

            if (options_model.Include_Options_Voltage_Drop_Calculations)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Options_Voltage_Drop_Calculations_display);
            }

            if (options_model.Include_Wires)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Wires_display);
            }

            if(options_model.Include_Circuit_Types)
            {
                fExport.WriteLine(options_model.INCLUDE_display);
                fExport.WriteLine(options_model.Circuit_Types_display);
            }

        }



        /// <summary>
        /// Writes one record per circuit type found in the document's circuit-type entity: a
        /// &lt;CIRCUITTYPE&gt; tag followed by 17 value lines.
        /// </summary>
        public static void ExportCircuitTypes(Document doc, StreamWriter fExport)
        {
            Schema ct_schema = ElectricalSchemas.GetCircuitTypeSchema();
            var dataStorage = ElementInfo.GetDocumentDataStorage(doc);
            Entity entity = dataStorage.GetEntity(ct_schema);

            // A document without stored circuit types gets a fresh entity here. The reads below
            // then yield empty maps, and no record is written.
            if (!entity.IsValid())
            {
                entity = new Entity(ct_schema);
            }

            string sxCircuitType = ct_schema.GetField("sxCircuitType").Name;
            string sName = ct_schema.GetField("sName").Name;
            string sLabel = ct_schema.GetField("sLabel").Name;
            string sAddressPrefix = ct_schema.GetField("sAddressPrefix").Name;
            string sAddressSuffix = ct_schema.GetField("sAddressSuffix").Name;
            string sSegment_family = ct_schema.GetField("sSegment_family").Name;
            string sSegment_type = ct_schema.GetField("sSegment_type").Name;
            string sCableType = ct_schema.GetField("sCableType").Name;
            string sCableSize = ct_schema.GetField("sCableSize").Name;
            string bUpsizeForVoltageDrop = ct_schema.GetField("bUpsizeForVoltageDrop").Name;
            string bCalculateVoltageDrop = ct_schema.GetField("bCalculateVoltageDrop").Name;
            string iEolGraphicClassA = ct_schema.GetField("iEolGraphicClassA").Name;
            string sEolGraphicClassA = ct_schema.GetField("sEolGraphicClassA").Name;
            string sEolTypeClassA = ct_schema.GetField("sEolTypeClassA").Name;
            string iEolGraphicClassB = ct_schema.GetField("iEolGraphicClassB").Name;
            string sEolGraphicClassB = ct_schema.GetField("sEolGraphicClassB").Name;
            string sEolTypeClassB = ct_schema.GetField("sEolTypeClassB").Name;
            string sEolDeviceLabel = ct_schema.GetField("sEolDeviceLabel").Name;

            // Each field is a map, and a null result is replaced by an empty map so the
            // GetValueOrDefault lookups below never see null. sxCircuitType maps a circuit type
            // name to its integer index, and the other maps are keyed by that index.
            var _sxCircuitType = entity.Get<IDictionary<string, int>>(sxCircuitType) 
                ?? new Dictionary<string, int>();
            var _sName = entity.Get<IDictionary<int, string>>(sName) 
                ?? new Dictionary<int, string>();
            var _sLabel = entity.Get<IDictionary<int, string>>(sLabel) 
                ?? new Dictionary<int, string>();
            var _sAddressPrefix = entity.Get<IDictionary<int, string>>(sAddressPrefix) 
                ?? new Dictionary<int, string>();
            var _sAddressSuffix = entity.Get<IDictionary<int, string>>(sAddressSuffix) 
                ?? new Dictionary<int, string>();
            var _sSegment_family = entity.Get<IDictionary<int, string>>(sSegment_family) 
                ?? new Dictionary<int, string>();
            var _sSegment_type = entity.Get<IDictionary<int, string>>(sSegment_type) 
                ?? new Dictionary<int, string>();
            var _sCableType = entity.Get<IDictionary<int, string>>(sCableType) 
                ?? new Dictionary<int, string>();
            var _sCableSize = entity.Get<IDictionary<int, string>>(sCableSize) 
                ?? new Dictionary<int, string>();
            var _bUpsizeForVoltageDrop = entity.Get<IDictionary<int, bool>>(bUpsizeForVoltageDrop) 
                ?? new Dictionary<int, bool>();
            var _bCalculateVoltageDrop = entity.Get<IDictionary<int, bool>>(bCalculateVoltageDrop) 
                ?? new Dictionary<int, bool>();
            var _iEolGraphicClassA = entity.Get<IDictionary<int, int>>(iEolGraphicClassA) 
                ?? new Dictionary<int, int>();
            var _sEolGraphicClassA = entity.Get<IDictionary<int, string>>(sEolGraphicClassA) 
                ?? new Dictionary<int, string>();
            var _sEolTypeClassA = entity.Get<IDictionary<int, string>>(sEolTypeClassA) 
                ?? new Dictionary<int, string>();
            var _iEolGraphicClassB = entity.Get<IDictionary<int, int>>(iEolGraphicClassB) 
                ?? new Dictionary<int, int>();
            var _sEolGraphicClassB = entity.Get<IDictionary<int, string>>(sEolGraphicClassB) 
                ?? new Dictionary<int, string>();
            var _sEolTypeClassB = entity.Get<IDictionary<int, string>>(sEolTypeClassB) 
                ?? new Dictionary<int, string>();
            var _sEolDeviceLabel = entity.Get<IDictionary<int, string>>(sEolDeviceLabel) 
                ?? new Dictionary<int, string>();


            // Iterates the name-to-index map. pair.Key is the name written as the record's first
            // value, and pair.Value is the index used to look up every other attribute.
            foreach (var pair in _sxCircuitType)
            {
                var key = pair.Value;

                /* Circuit type index */
                fExport.WriteLine("<CIRCUITTYPE>");

                /* Attributes */
                fExport.WriteLine(pair.Key);
                // A missing entry writes a default ("" for text, nil for false, 0 for numbers), so
                // every record keeps the same 17 lines. For example, a type with only a label
                // stored still gets 15 default lines after its name and label.
                fExport.WriteLine(_sLabel.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sAddressPrefix.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sAddressSuffix.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sSegment_family.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sSegment_type.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sCableType.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sCableSize.GetValueOrDefault(key, ""));
                // Booleans go through WriteLineBool and appear as T or nil.
                WriteLineBool(_bUpsizeForVoltageDrop.GetValueOrDefault(key, false), fExport);
                WriteLineBool(_bCalculateVoltageDrop.GetValueOrDefault(key, false), fExport);
                fExport.WriteLine(_iEolGraphicClassA.GetValueOrDefault(key, 0));
                fExport.WriteLine(_sEolGraphicClassA.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sEolTypeClassA.GetValueOrDefault(key, ""));
                fExport.WriteLine(_iEolGraphicClassB.GetValueOrDefault(key, 0));
                fExport.WriteLine(_sEolGraphicClassB.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sEolTypeClassB.GetValueOrDefault(key, ""));
                fExport.WriteLine(_sEolDeviceLabel.GetValueOrDefault(key, ""));
            }

        }

        /// <summary>
        /// Writes all cable type groups first, as &lt;CABLETYPEGROUP&gt; records holding a name and
        /// an index. All cable types follow as &lt;CABLETYPE&gt; records of six values each.
        /// </summary>
        public static void ExportWireSize(Document doc, StreamWriter fExport)
        {
            Schema wiresizegroupschema = ElectricalSchemas.GetWireSizeGroupSchema();
            var wiresizegroupdsManager = ElementInfo.GetDocumentDataStorage(doc);
            Entity wiresizegroupdsEnty = wiresizegroupdsManager.GetEntity(wiresizegroupschema);

            if (!wiresizegroupdsEnty.IsValid())
            {
                wiresizegroupdsEnty = new Entity(wiresizegroupschema);
            }

            // These reads have no null fallback, and the loops use indexers. Every name must
            // therefore have a matching entry in the other maps, or a KeyNotFoundException stops
            // the export.
            IDictionary<int, string> sName = wiresizegroupdsEnty.Get<IDictionary<int, string>>(wiresizegroupschema.GetField("sName"));
            IDictionary<string, int> sxWireSizeGroup = wiresizegroupdsEnty.Get<IDictionary<string, int>>(wiresizegroupschema.GetField("sxWireSizeGroup"));

            foreach (var pair in sName)
            {
                fExport.WriteLine("<CABLETYPEGROUP>");
                fExport.WriteLine(pair.Value);
                // sName maps index to name and sxWireSizeGroup maps the name back to its index, so
                // each group record holds the name followed by its index.
                fExport.WriteLine(sxWireSizeGroup[pair.Value]);
            }

            Schema wiresizeschema = ElectricalSchemas.GetWireSizeSchema();
            var wiresizedsManager = ElementInfo.GetDocumentDataStorage(doc);
            Entity wiresizedsEnty = wiresizedsManager.GetEntity(wiresizeschema);

            if (!wiresizedsEnty.IsValid())
            {
                wiresizedsEnty = new Entity(wiresizeschema);
            }

            // The cable-type maps are all keyed by the same integer, which is taken from the keys
            // of sName.
            IDictionary<int, string> sxName = wiresizedsEnty.Get<IDictionary<int, string>>(wiresizeschema.GetField("sName"));
            IDictionary<int, string> sxxWireSizeGroup = wiresizedsEnty.Get<IDictionary<int, string>>(wiresizeschema.GetField("sxWireSizeGroup"));
            IDictionary<int, string> sLabel = wiresizedsEnty.Get<IDictionary<int, string>>(wiresizeschema.GetField("sLabel"));
            // The unit argument returns dArea converted to square inches, while dAreaConductor and
            // dZ are read with the custom unit.
            IDictionary<int, double> dArea = wiresizedsEnty.Get<IDictionary<int, double>>(wiresizeschema.GetField("dArea"), UnitTypeId.SquareInches);
            IDictionary<int, double> dAreaConductor = wiresizedsEnty.Get<IDictionary<int, double>>(wiresizeschema.GetField("dAreaConductor"), UnitTypeId.Custom);
            IDictionary<int, double> dZ = wiresizedsEnty.Get<IDictionary<int, double>>(wiresizeschema.GetField("dZ"), UnitTypeId.Custom);

            foreach (var pair in sxName)
            {
                int key = pair.Key;
                fExport.WriteLine("<CABLETYPE>");
                fExport.WriteLine(pair.Value);
                fExport.WriteLine(sxxWireSizeGroup[key]);
                fExport.WriteLine(sLabel[key]);
                // double.ToString uses the current culture, so the decimal separator written
                // depends on the machine's regional settings.
                fExport.WriteLine(dArea[key].ToString());
                fExport.WriteLine(dAreaConductor[key].ToString());
                fExport.WriteLine(dZ[key].ToString());
            }

        }




        /// <summary>
        /// Writes a &lt;OPTIONS&gt; record for each option under a selected section header. A
        /// record holds the tag, the key, a type word (BOOL, DOUBLE, STR or INT), then the value
        /// read from the document info with a fallback default.
        /// </summary>
        public static void ExportOptions(Document doc, StreamWriter fExport , UIForm.Export_Import_OptionsModel option_model)
        {
            DMElementInfo info = ElementInfo.GetDocumentInfo(doc);

            // The flag carries across iterations: it is reset at every header and stays set for
            // the entries that follow until the next header. Entries before the first header are
            // therefore never written.
            bool bIncludeOption = false;

            foreach (var entry in Options.Options_For_Import_Export.GetAllOptions(doc))
            {

                if (entry.IsHeader)
                {
                    bIncludeOption = false;


                    // With only Circuits selected, for example, entries under the General header
                    // are skipped and those after the Circuits header are written until the next
                    // header resets the flag.
                    if (((entry.Label == Options.Options_For_Import_Export.Header_Strings.General) && (option_model.Include_Options_General))
               || ((entry.Label == Options.Options_For_Import_Export.Header_Strings.Riser_Diagram) && (option_model.Include_Options_Riser_Diagram))
               || ((entry.Label == Options.Options_For_Import_Export.Header_Strings.Circuits) && (option_model.Include_Options_Circuits))
               || ((entry.Label == Options.Options_For_Import_Export.Header_Strings.Battery_Calculation) && (option_model.Include_Options_Battery_Calculations))
               || ((entry.Label == Options.Options_For_Import_Export.Header_Strings.Voltage_Drop_Calculation) && (option_model.Include_Options_Voltage_Drop_Calculations))
               
                        )
                    {
                        bIncludeOption = true;
                    }


                }
                if (bIncludeOption)
                {

              

                    // Header entries only switch the flag and are never written themselves.
                    if (!entry.IsHeader)
                    {
                        fExport.WriteLine("<OPTIONS>");
                        fExport.WriteLine(entry.Key);

                        // An entry that matches none of the four type checks produces only the tag
                        // and key lines.
                        if (entry.IsBool)
                        {
                            fExport.WriteLine("BOOL");
                            // A bool option missing from the document info is exported as true.
                            WriteLineBool(info.GetBool(entry.Key, true), fExport);
                        }
                        else if (entry.IsDouble)
                        {
                            fExport.WriteLine("DOUBLE");
                            // These calls use the WriteLine(format, arg) overload, so the text is
                            // treated as a format string. Numbers contain no braces and pass
                            // through unchanged.
                            fExport.WriteLine(info.GetDouble(entry.Key, 0d).ToString(), fExport);
                        }
                        else if (entry.IsString)
                        {
                            fExport.WriteLine("STR");
                            // Doubling the braces makes the format call write them literally, so a
                            // stored value such as a{b} comes out as a{b}.
                            fExport.WriteLine(info.GetString(entry.Key, "").Replace("{", "{{").Replace("}", "}}"), fExport);
                        }
                        else if (entry.IsInt)
                        {
                            fExport.WriteLine("INT");
                            fExport.WriteLine(info.GetInt(entry.Key, 0).ToString(), fExport);
                        }

                    }
                }


            }
        }

        /// <summary>
        /// Encodes a boolean as T for true and nil for false, one line each; every boolean in the
        /// file is written in this form.
        /// </summary>
        public static void WriteLineBool(bool bVal, StreamWriter fExport)
        {
            if (bVal)
            {
                fExport.WriteLine("T");
            }
            else
            {
                fExport.WriteLine("nil");
            }

        }

    }
}
