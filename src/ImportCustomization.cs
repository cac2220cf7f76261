/*
 * Imports a customization text file into the active Revit document within one manual transaction.
 * The user picks a file and categories in an options dialog, then the file's version line is
 * checked and its tagged records are read in turn. Option records are written to the document info
 * as soon as they are read, while cable type groups, cable types and circuit types are collected
 * first and written at the end. Before reading, the document's existing circuit types, wire sizes
 * and wire size groups are recorded with their stored keys in static Used lists; the import steps
 * merge the file's records into these lists and rewrite each extensible storage entity as a whole.
 * Doc and the Used lists are static state, so DoImport must set them before any helper runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Linq;

namespace ZallaNix
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]

    class ImportCustomization
    {
        /// <summary>
        /// Pairs a stored object with the integer key it holds in the document's index maps. Index
        /// is -1 for an item read from the file that has no key yet.
        /// </summary>
        class UsedItem : IComparable<UsedItem>, IEquatable<UsedItem>
        {
            public int Index { get; private set; }
            public Object UsedObject { get; private set; }

            public UsedItem(int index, Object obj)
            {
                Index = index;
                UsedObject = obj;
            }

            /// <summary>
            /// Items with a key sort ascending, and every -1 item sorts after them; -1 items
            /// compare equal to each other. For keys 3, -1, 0 a Sort gives 0, 3, -1, which lets the
            /// keying loops continue past the highest kept key. List.Sort is not stable, so the
            /// order among -1 items may differ from the order they were added in.
            /// </summary>
            public int CompareTo(UsedItem other)
            {
                if (Index == -1 && other.Index == -1) return 0;
                else if (Index == -1 && other.Index != -1) return 1;
                else if (Index != -1 && other.Index == -1) return -1;
                else if (Index > other.Index) return 1;
                else if (Index < other.Index) return -1;
                else return 0;
            }

            /// <summary>
            /// Standard Equals override.
            /// </summary>
            public override bool Equals(Object obj)
            {
                if (obj == null)
                    return false;

                UsedItem lp = obj as UsedItem;
                if ((Object)lp == null)
                    return false;

                return Equals(lp);
            }

            /// <summary>
            /// Equality is object identity only: two items holding the same index and the same
            /// object are still unequal unless they are the same instance.
            /// </summary>
            public bool Equals(UsedItem other)
            {
                if ((Object)other == null)
                    return false;

                // they must be the exact same object
                if (Object.ReferenceEquals(this, other))
                    return true;
                else
                    return false;
            }

            /// <summary>
            /// Keeps the reference-based hash from object, which matches the identity-only Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// A null on either side goes to Object.Equals, so two nulls are equal and Equals is
            /// never called on a null instance.
            /// </summary>
            public static bool operator == (UsedItem info1, UsedItem info2)
            {
                if (((Object)info1 == null) || ((Object)info2 == null))
                    return Object.Equals(info1, info2);

                return info1.Equals(info2);
            }

            public static bool operator != (UsedItem info1, UsedItem info2)
            {
                if (((Object)info1 == null) || ((Object)info2 == null))
                    return !Object.Equals(info1, info2);

                return !info1.Equals(info2);
            }
        }

		// ...........................................................................................
		private static int iVersion { get; set; }
        /// <summary>
        /// Document being imported into. It is set at the start of DoImport and read by every
        /// helper, so the helpers only work after that assignment.
        /// </summary>
        private static Document Doc { get; set; }

        /// <summary>
        /// The document's existing groups, wire sizes and circuit types as they were before this
        /// import. PopulateUsedLists fills them, then ImportWireSize and ImportCircuitType merge
        /// the file's records into them and renumber them.
        /// </summary>
        static List<UsedItem> UsedWireSizeGroupList { get; set; }
        static List<UsedItem> UsedWireSizeList { get; set; }
        static List<UsedItem> UsedCircuitTypeList { get; set; }

        public static void DoImport(UIDocument uidoc)
        {
            Doc = uidoc.Document;
            // Everything, including option records applied while reading, happens inside this one
            // transaction. It is rolled back when the dialog is cancelled or the path is empty, a
            // folder or missing.
            using (Transaction TR = new Transaction(Doc, "Import FireBIM information"))
            {
                TR.Start();

                ZallaNix.UIForm.Export_Import_OptionsModel import_model = new ZallaNix.UIForm.Export_Import_OptionsModel(uidoc, true);
                ZallaNix.UIForm.Export_Import_Options import_options = new ZallaNix.UIForm.Export_Import_Options(import_model);
                // Any result other than true, including a null result, counts as a cancel.
                if (import_options.ShowDialog() != true)
                {
                    TR.RollBack();
                    return;
                }

                string filePath = import_model.FilePath;
                if (filePath == "")
                {
                    TR.RollBack();
                    return;
                }

                // The folder test comes first so a folder path gets its own message rather than
                // the missing-file one, since File.Exists returns false for a folder.
                if (Directory.Exists(filePath))
                {
                    DMUtil.MessageBox("This is a folder, not a customization file:\n\n" + filePath + "\n\nChoose the customization file inside it.");
                    TR.RollBack();
                    return;
                }
                if (!File.Exists(filePath))
                {
                    DMUtil.MessageBox("This customization file cannot be found:\n\n" + filePath + "\n\nCheck the file location and try again.");
                    TR.RollBack();
                    return;
                }

                try
                {
                    // Modify document within a transaction
                    using (StreamReader streamReader = new StreamReader(filePath))
                    {
                        IDictionary<int, string> dict_WireSizeGroup = new Dictionary<int, string>();
                        List<WireSize> wireSize_List = new List<WireSize>();
                        List<CircuitTypeModel> circuitType_List = new List<CircuitTypeModel>();

                        // The snapshot is taken before any record is read, so the later merge
                        // compares the file's records against what the document held before this
                        // import.
                        PopulateUsedLists();
 
                        // The file's first line must be its version number. A version above the
                        // one ExportCustomization writes stops the import before any record is
                        // read, so nothing in the document changes.
                        iVersion = DMUtil.atoi(streamReader.ReadLine());
                        if (iVersion > ExportCustomization.iVersion)
                        {
                            DMUtil.MessageBox("This customization file cannot be imported.\n\nIt is from a new version of FireBIM.");
                            return;
                        }

                        DoImportVersion();

                        string s;
                        // Each remaining line is checked against the record tags. A tag's handler
                        // consumes the fixed number of lines that follow it, and any other line is
                        // skipped, so a record with more or fewer lines than expected shifts the
                        // parsing of every later record.
                        while ((s = streamReader.ReadLine()) != null)
                        {
                            if (s == "<OPTIONS>")
                            {
                                // Options are written to the document info right away, unlike the
                                // other record kinds, which are only collected here.
                                ImportOption(streamReader, import_model);
                            }
                            if (s == "<CABLETYPEGROUP>")
                            {
                                // A group record is a name line followed by an index line. A group
                                // whose index does not parse is dropped, and a repeated index
                                // makes Dictionary.Add throw, which ends the import through the
                                // catch below. The index only serves as the dictionary key,
                                // because ImportWireSize uses just the names.
                                string sCableTypeGroup = streamReader.ReadLine();
                                int ixCableTypeGroup;
                                if (Int32.TryParse(streamReader.ReadLine(), out ixCableTypeGroup))
                                {
                                    dict_WireSizeGroup.Add(ixCableTypeGroup, sCableTypeGroup);
                                }
                                
                            }
                            if (s == "<CABLETYPE>")
                            {
                                // Cable type and circuit type records are collected even when
                                // their category is unchecked; the Include flags are checked only
                                // after the whole file has been read.
                                wireSize_List.Add(BuildWireSize(streamReader, iVersion));
                            }

                            if (s == "<CIRCUITTYPE>")
                            {
                                circuitType_List.Add(BuildCircuitType(streamReader, iVersion));
                            }
                        }

                        // Wire sizes are written before circuit types. Each step writes a complete
                        // entity that replaces the stored entity of its schema.
                        if(import_model.Include_Wires)
                            ImportWireSize(dict_WireSizeGroup, wireSize_List); ;

                        if(import_model.Include_Circuit_Types)
                            ImportCircuitType(circuitType_List);

                        streamReader.Close();
                    }
                }
                catch (Exception ex)
                {
                    String message = "Failed to import customization file: \n\n";
                    message += filePath;
                    message += "\n\n";
                    message += ex.ToString();

                    // The failure is reported, but execution then falls through to Commit.
                    DMCommand.HandleExceptionMessage("Failed to import customization file:\n" + filePath,
                        "Import Customization", "Import Customization", ex, null);
                }
                // Reached both after success and after a handled exception. Options and any
                // entities written before the exception therefore stay in the document.
                TR.Commit();
            }
        }

		/// <summary>
		/// Both snapshots must exist before ImportCircuitType or ImportWireSize runs, because those
		/// methods read and rewrite these lists.
		/// </summary>
		private static void PopulateUsedLists()
		{
			PopulateUsedCircuitTypesLists();
			PopulateUsedWireSizesLists();
		}

		private static void PopulateUsedCircuitTypesLists()
		{
			UsedCircuitTypeList = new List<UsedItem>();
			// Loads the document's circuit types into CircuitTypeServices.CircuitTypes. Each type
			// is recorded with its own Ix as the key it already holds.
			Circuit.CircuitTypeServices.Load(Doc);
			foreach (CircuitTypeModel CircuitType in Circuit.CircuitTypeServices.CircuitTypes)
			{
				UsedCircuitTypeList.Add(new UsedItem(CircuitType.Ix, CircuitType));
			}
		}

		private static void PopulateUsedWireSizesLists()
		{
			// Reads the stored group maps: group name to index, and index to name. When no entity
			// exists yet, a blank one is used so the lookups still run.
			DataStorage dsd = ElementInfo.GetDocumentDataStorage(Doc);
			Schema schWireSizeGroup = ElectricalSchemas.GetWireSizeGroupSchema();
			Entity entWireSizeGroup = ((Element)dsd).GetEntity(schWireSizeGroup);
			if (!entWireSizeGroup.IsValid())
				entWireSizeGroup = new Entity(schWireSizeGroup);
			IDictionary<string, int> dict_sxWireSizeGroup = entWireSizeGroup.Get<IDictionary<string, int>>(schWireSizeGroup.GetField("sxWireSizeGroup"));
			IDictionary<int, string> dict_sWireSizeGroupName = entWireSizeGroup.Get<IDictionary<int, string>>(schWireSizeGroup.GetField("sName"));

			Schema schWireSize = ElectricalSchemas.GetWireSizeSchema();
			Entity entWireSize = ((Element)dsd).GetEntity(schWireSize);
			if (!entWireSize.IsValid())
				entWireSize = new Entity(schWireSize);
			IDictionary<string, int> dict_sxWireSize = entWireSize.Get<IDictionary<string, int>>(schWireSize.GetField("sxWireSize"));


			UsedWireSizeGroupList = new List<UsedItem>();
			UsedWireSizeList = new List<UsedItem>();

			// Each wire size from WireSize.GetList is recorded once, keyed by its ixWireSize. Find
			// returns the first match, so a later wire size that shares an index resolves to that
			// same first object.
			List<WireSize> defaultWireSizes = WireSize.GetList(Doc);
			foreach (WireSize ws in defaultWireSizes)
			{
				int currentWireSizeIx = ws.ixWireSize;

				bool exists = defaultWireSizes.Any(x => x.ixWireSize == currentWireSizeIx);
				WireSize newWireSize = defaultWireSizes.Find(x => x.ixWireSize == currentWireSizeIx);
				if (exists && !UsedWireSizeList.Any(x => x.UsedObject as WireSize == newWireSize))
				{
					string sWireSizeGroupName;
					UsedWireSizeList.Add(new UsedItem(newWireSize.ixWireSize, newWireSize));
					int ixWireSizeGroup;
					// The wire size's group reference is resolved to an index and then to a group
					// name. For example, a reference that maps to 2, where 2 maps to a name, adds
					// that name once with Index 2. A wire size whose group cannot be resolved adds
					// no group.
					if (dict_sxWireSizeGroup.TryGetValue(newWireSize.sxWireSizeGroup, out ixWireSizeGroup)
						&& dict_sWireSizeGroupName.TryGetValue(ixWireSizeGroup, out sWireSizeGroupName)
						&& !UsedWireSizeGroupList.Any(x => x.UsedObject as String == sWireSizeGroupName))
					{
						UsedWireSizeGroupList.Add(new UsedItem(ixWireSizeGroup, sWireSizeGroupName));
					}
				}
			}
		}

		/// <summary>
		/// The switch has only a default branch, so no version read from the file changes how
		/// records are parsed.
		/// </summary>
		private static void DoImportVersion()
        {
            switch (iVersion)
            {
                default:
                    break;
            }
        }

        private static WireSize BuildWireSize(StreamReader fImport, int iVersion)
        {
            string sName = fImport.ReadLine();
            string sxWireSizeGroup = fImport.ReadLine();
            string sLabel = fImport.ReadLine();
            // dArea
            string sArea = fImport.ReadLine();
            double dArea = Convert.ToDouble(sArea);
            // dAreaConductor
            string sAreaConductor = fImport.ReadLine();
            double dAreaConductor = Convert.ToDouble(sAreaConductor);
            // dZ
            string sZ = fImport.ReadLine();
            double dZ = Convert.ToDouble(sZ);
            WireSize ws = new WireSize();
            ws.sName = sName;
            ws.sxWireSizeGroup = sxWireSizeGroup;
            ws.sLabel = sLabel;
            ws.dArea = dArea;
            ws.dAreaConductor = dAreaConductor;
            ws.dZ = dZ;
            return ws;
        }

        /// <summary>
        /// Consumes exactly seventeen lines after a &lt;CIRCUITTYPE&gt; tag, in the order the
        /// fields are assigned below. The two flags are true only for the exact text T. The two EOL
        /// graphic class lines go through Convert.ToInt32, which throws on non-numeric text and
        /// gives 0 for a null line.
        /// </summary>
        private static CircuitTypeModel BuildCircuitType(StreamReader fImport, int iVersion)
        {
            string sName = fImport.ReadLine();
            string sLabel = fImport.ReadLine();
            string sAddressPrefix = fImport.ReadLine();
            string sAddressSuffix = fImport.ReadLine();
            string sSegmentFamily = fImport.ReadLine();
            string sSegmentType = fImport.ReadLine();
            string sDefaultCableGroup = fImport.ReadLine();
            string sDefaultCableSize = fImport.ReadLine();
            string sUpsizeForVd = fImport.ReadLine();
            bool bUpsizeForVd = (sUpsizeForVd == "T") ? true : false;
            string sCanCalcVd = fImport.ReadLine();
            bool bCanCalcVd = (sCanCalcVd == "T") ? true : false;
            int iEolGraphicClassA = Convert.ToInt32(fImport.ReadLine());
            string sEolGraphicClassA = fImport.ReadLine();
            string sEolTypeClassA = fImport.ReadLine();

            int iEolGraphicClassB = Convert.ToInt32(fImport.ReadLine());
            string sEolGraphicClassB = fImport.ReadLine();
            string sEolTypeClassB = fImport.ReadLine();

            string sEolDeviceLabel = fImport.ReadLine();


            CircuitTypeModel ctm = new CircuitTypeModel();
            // Ix is set to -1. The storage key is assigned later by ImportCircuitType from the
            // type's position in the merged list, not from this field.
            ctm.Ix = -1;
            ctm.Name = sName;
            ctm.Label = sLabel;
            ctm.AddressPrefix = sAddressPrefix;
            ctm.AddressSuffix = sAddressSuffix;
            ctm.SegmentFamily = sSegmentFamily;
            ctm.SegmentType = sSegmentType;
            ctm.DefaultCableGroup = sDefaultCableGroup;
            ctm.DefaultCableSize = sDefaultCableSize;
            ctm.UpsizeForVd = bUpsizeForVd;
            ctm.CanCalcVd = bCanCalcVd;
            ctm.iEolGraphicClassA = iEolGraphicClassA;
            ctm.sEolGraphicClassA = sEolGraphicClassA;
            ctm.sEolTypeClassA = sEolTypeClassA;
            ctm.iEolGraphicClassB = iEolGraphicClassB;
            ctm.sEolGraphicClassB = sEolGraphicClassB;
            ctm.sEolTypeClassB = sEolTypeClassB;
            ctm.sEolDeviceLabel = sEolDeviceLabel;

            return ctm;
        }

        /// <summary>
        /// Consumes three lines after an &lt;OPTIONS&gt; tag: option name, type tag and value. A
        /// null at end of file on any of them returns before anything is saved.
        /// </summary>
        private static void ImportOption(StreamReader fImport, ZallaNix.UIForm.Export_Import_OptionsModel import_model)
        {
            // Load File and Document Element Info
            // .............................................................

            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(Doc);

            // Read File Element Information
            // .............................................................
            String sOption = fImport.ReadLine();                //Name of Option
            String sType = fImport.ReadLine();	                //Type of Option
            String sValue = fImport.ReadLine();                 //Value of Option

            if (sOption == null) return;
            if (sType == null) return;
            if (sValue == null) return;

            // An option listed in a category the user left unchecked is skipped. An option that is
            // in none of these lists is applied whatever the checkboxes say.
            if (Options.Options_For_Import_Export.General.Contains(sOption))
            {
                if (!import_model.Include_Options_General)
                    return;
            }
            if (Options.Options_For_Import_Export.Riser_Diagram.Contains(sOption))
            {
                if (!import_model.Include_Options_Riser_Diagram)
                    return;
            }
            if (Options.Options_For_Import_Export.Circuits.Contains(sOption))
            {
                if (!import_model.Include_Options_Circuits)
                    return;
            }
            if (Options.Options_For_Import_Export.Battery_Calculation.Contains(sOption))
            {
                if (!import_model.Include_Options_Battery_Calculations)
                    return;
            }
            if (Options.Options_For_Import_Export.Voltage_Drop_Calculation.Contains(sOption))
            {
                if (!import_model.Include_Options_Voltage_Drop_Calculations)
                    return;
            }

            // BOOL is true only for the exact text T. INT and DOUBLE values that fail to parse are
            // skipped without a message, and an unknown type tag sets nothing but still reaches
            // the save below.
            if (sType == "BOOL")
            {
                bool b;
                if (sValue == "T") { b = true; } else { b = false; }
                documentInfo.SetBool(sOption, b);
            }
            if (sType == "INT")
            {
                int iValue;
                if (Int32.TryParse(sValue, out iValue))
                {
                    documentInfo.SetInt(sOption, iValue);
                }
            }
            if (sType == "DOUBLE")
            {
                double dValue;
                if (Double.TryParse(sValue, out dValue))
                {
                    documentInfo.SetDouble(sOption, dValue);
                }
            }
            if (sType == "STR")
            {
                //skip these changes if the drafting view already exists. Rest of the
                //code checks for the drafting view and sets the correct drafting view
                //if not found
                if ((sOption != "OLD_drafting_view_Fire") || (sOption == "OLD_drafting_view_Fire") && (documentInfo.GetString(sOption) == "None"))
                {
                    // The option named OLD_drafting_view_Fire is overwritten only while its stored
                    // value is None; every other string option is overwritten unconditionally.
                    documentInfo.SetString(sOption, sValue);
                }
            }

            // Saves the document info once per option record, so options already saved persist
            // even if a later record throws.
            documentInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// Returns true only for the exact line T; any other text, or null at end of file, gives
        /// false.
        /// </summary>
        private static bool ReadLineBool(StreamReader fImport)
        {
            bool b = false;
            string s = fImport.ReadLine();
            if (s == "T") { b = true; }
            return b;
        }

        /// <summary>
        /// Rebuilds the whole circuit type entity by merging the document's existing types with the
        /// file's types, matched by Name.
        /// </summary>
        private static void ImportCircuitType(List<CircuitTypeModel> circuitType_List)
        {
            IDictionary<int, string> dict_sName = new Dictionary<int, string>();
            IDictionary<int, string> dict_sLabel = new Dictionary<int, string>();
            IDictionary<int, string> dict_sAddressPrefix = new Dictionary<int,string>();
            IDictionary<int, string> dict_sAddressSuffix = new Dictionary<int, string>();
            IDictionary<int, string> dict_sSegmentFamily = new Dictionary<int, string>();
            IDictionary<int, string> dict_sSegmentType = new Dictionary<int, string>();
            IDictionary<int, string> dict_DefaultCableGroup = new Dictionary<int, string>();
            IDictionary<int, string> dict_DefaultCableSize = new Dictionary<int, string>();
            IDictionary<int, bool> dict_UpsizeForVd = new Dictionary<int, bool>();
            IDictionary<int, bool> dict_CanCalcVd = new Dictionary<int, bool>();
            IDictionary<int, int> dict_iEolGraphicClassA = new Dictionary<int, int>();
            IDictionary<int, String> dict_sEolGraphicClassA = new Dictionary<int, String>();
            IDictionary<int, String> dict_sEolTypeClassA = new Dictionary<int, String>();
            IDictionary<int, int> dict_iEolGraphicClassB = new Dictionary<int, int>();
            IDictionary<int, String> dict_sEolGraphicClassB = new Dictionary<int, String>();
            IDictionary<int, String> dict_sEolTypeClassB = new Dictionary<int, String>();
            IDictionary<int, String> dict_sEolDeviceLabel = new Dictionary<int, String>();

            // Existing types whose name appears in the file are dropped, so the file's version
            // replaces them. The index advances only when nothing was removed, because RemoveAt
            // shifts the next item into the same slot.
            for (int ix = 0; ix < UsedCircuitTypeList.Count;)
            {
                UsedItem item = UsedCircuitTypeList[ix];
                if (circuitType_List.Exists(x => x.Name == (item.UsedObject as CircuitTypeModel).Name))
                {
                    UsedCircuitTypeList.RemoveAt(ix);
                }
                else
                {
                    ix++;
                }
            }

            // File types are appended with Index -1. A later file type whose name is already
            // present is ignored, so the first occurrence in the file wins.
            foreach (CircuitTypeModel ctm in circuitType_List)
            {                
                if(!UsedCircuitTypeList.Exists(x => (x.UsedObject as CircuitTypeModel).Name == ctm.Name))
                {
                    UsedCircuitTypeList.Add(new UsedItem(-1, ctm));
                }
            }
            UsedCircuitTypeList.Sort();

            // After sorting, kept types keep their own keys, and each new type takes the key after
            // the previous item: kept keys 0, 1, 4 plus two new types give 0, 1, 4, 5, 6. A
            // replaced type therefore gets a new key rather than its old one, and two kept items
            // with the same Index would make Add throw.
            int i = 0;
            foreach(UsedItem item in UsedCircuitTypeList)
            {
                CircuitTypeModel ctm = item.UsedObject as CircuitTypeModel;
                if (ctm == null) continue;

                if(item.Index > -1)
                    i = item.Index;

                dict_sName.Add(i, ctm.Name);
                dict_sLabel.Add(i, ctm.Label);
                // Only the address prefix and suffix turn null into an empty string; all other
                // fields are stored as they are.
                dict_sAddressPrefix.Add(i, (ctm.AddressPrefix == null) ? "" : ctm.AddressPrefix);
                dict_sAddressSuffix.Add(i, (ctm.AddressSuffix == null) ? "" : ctm.AddressSuffix);
                dict_sSegmentFamily.Add(i, ctm.SegmentFamily);
                dict_sSegmentType.Add(i, ctm.SegmentType);
                dict_DefaultCableGroup.Add(i, ctm.DefaultCableGroup);
                dict_DefaultCableSize.Add(i, ctm.DefaultCableSize);
                dict_UpsizeForVd.Add(i, ctm.UpsizeForVd);
                dict_CanCalcVd.Add(i, ctm.CanCalcVd);
                dict_iEolGraphicClassA.Add(i, ctm.iEolGraphicClassA);
                dict_sEolGraphicClassA.Add(i, ctm.sEolGraphicClassA);
                dict_sEolTypeClassA.Add(i, ctm.sEolTypeClassA);
                dict_iEolGraphicClassB.Add(i, ctm.iEolGraphicClassB);
                dict_sEolGraphicClassB.Add(i, ctm.sEolGraphicClassB);
                dict_sEolTypeClassB.Add(i, ctm.sEolTypeClassB);
                dict_sEolDeviceLabel.Add(i, ctm.sEolDeviceLabel);

                ++i;
            }
            
            // Setting this fresh entity replaces the circuit type entity held by the data storage.
            // The name-to-key map is derived from dict_sName by DMUtil.CreateIndexMap rather than
            // built in the loop.
            Entity entity = new Entity(ElectricalSchemas.GetCircuitTypeSchema());
            entity.Set<IDictionary<int, string>>("sName", dict_sName);
            entity.Set<IDictionary<string, int>>("sxCircuitType", DMUtil.CreateIndexMap(dict_sName));
            entity.Set<IDictionary<int, string>>("sLabel", dict_sLabel);
            entity.Set<IDictionary<int, string>>("sAddressPrefix", dict_sAddressPrefix);
            entity.Set<IDictionary<int, string>>("sAddressSuffix", dict_sAddressSuffix);
            entity.Set<IDictionary<int, string>>("sSegment_family", dict_sSegmentFamily);
            entity.Set<IDictionary<int, string>>("sSegment_type", dict_sSegmentType);
            entity.Set<IDictionary<int, string>>("sCableType", dict_DefaultCableGroup);
            entity.Set<IDictionary<int, string>>("sCableSize", dict_DefaultCableSize);
            entity.Set<IDictionary<int, bool>>("bUpsizeForVoltageDrop", dict_UpsizeForVd);
            entity.Set<IDictionary<int, bool>>("bCalculateVoltageDrop", dict_CanCalcVd);
            entity.Set<IDictionary<int, int>>("iEolGraphicClassA", dict_iEolGraphicClassA);
            entity.Set<IDictionary<int, String>>("sEolGraphicClassA", dict_sEolGraphicClassA);
            entity.Set<IDictionary<int, String>>("sEolTypeClassA", dict_sEolTypeClassA);
            entity.Set<IDictionary<int, int>>("iEolGraphicClassB", dict_iEolGraphicClassB);
            entity.Set<IDictionary<int, String>>("sEolGraphicClassB", dict_sEolGraphicClassB);
            entity.Set<IDictionary<int, String>>("sEolTypeClassB", dict_sEolTypeClassB);
            entity.Set<IDictionary<int, String>>("sEolDeviceLabel", dict_sEolDeviceLabel);
            ((Element)ElementInfo.GetDocumentDataStorage(Doc)).SetEntity(entity);
        }

        /// <summary>
        /// Merges the file's groups and wire sizes with the document's snapshot and rewrites both
        /// entities. Groups are matched by name, and the file's group indices are not used.
        /// </summary>
        private static void ImportWireSize(IDictionary<int, string> wireSizeGroup_List, List<WireSize> wireSize_List)
        {      
            IDictionary<string, int> dict_sxWireSizeGroup = new Dictionary<string, int>();
            IDictionary<int, string> dict_sName = new Dictionary<int, string>();
            

            UsedItem usedItem;
            int i = 0;
            // remove any wireGroupsizes from list that already exist in new list
            while (i < UsedWireSizeGroupList.Count) {
                usedItem = UsedWireSizeGroupList[i];
                i++;
                foreach (var wiregroup in wireSizeGroup_List)
                {
                    if (wiregroup.Value == usedItem.UsedObject as String)
                    {
                        i--;
                        UsedWireSizeGroupList.RemoveAt(i);
                        break;
                    }
                }                
            }

            // add new list to master list
            foreach (var kp in wireSizeGroup_List)
            {                
                // File groups missing by name are appended with Index -1. Keys are then assigned
                // the same way as for circuit types: kept keys 0 and 2 plus one new group give 0,
                // 2, 3.
                if(!UsedWireSizeGroupList.Exists(x => x.UsedObject as String == kp.Value))
                    UsedWireSizeGroupList.Add(new UsedItem(-1, kp.Value));
            }

            UsedWireSizeGroupList.Sort();

            i = 0;
            foreach (UsedItem item in UsedWireSizeGroupList)
            {
                if (item.Index > -1)
                    i = item.Index;

                dict_sName.Add(i, item.UsedObject as String);
                // The name-to-key map is written alongside the key-to-name map.
                // PopulateUsedWireSizesLists uses this map to resolve a wire size's group
                // reference.
                dict_sxWireSizeGroup.Add(item.UsedObject as String, i);

                ++i;
            }
            
            Entity entWireSizeGroup = new Entity(ElectricalSchemas.GetWireSizeGroupSchema());
            entWireSizeGroup.Set<IDictionary<int, string>>("sName", dict_sName);
            entWireSizeGroup.Set<IDictionary<string, int>>("sxWireSizeGroup", dict_sxWireSizeGroup);
            
            ((Element)ElementInfo.GetDocumentDataStorage(Doc)).SetEntity(entWireSizeGroup);

            // ------------------------------------------------------------------------------------

            IDictionary<int, string> dict_sName_WS = new Dictionary<int, string>();
            IDictionary<int, string> dict_sxWireSizeGroup_WS = new Dictionary<int, string>();
            IDictionary<int, string> dict_sLabel = new Dictionary<int, string>();
            IDictionary<int, double> dict_dArea = new Dictionary<int, double>();
            IDictionary<int, double> dict_dAreaConductor = new Dictionary<int, double>();
            IDictionary<int, double> dict_dZ = new Dictionary<int, double>();

            // Existing wire sizes are dropped when an imported WireSize compares equal to them
            // with ==. Imported wire sizes not already present are then appended with Index -1 and
            // keyed after the highest kept key.
            for (i = 0; i < UsedWireSizeList.Count;) {
                UsedItem item = UsedWireSizeList[i];
                if (wireSize_List.Exists(x => x == item.UsedObject as WireSize))
                {
                    UsedWireSizeList.RemoveAt(i);
                }else
                {
                    i++;
                }
            }

            foreach (WireSize ws in wireSize_List)
            {
                if (!UsedWireSizeList.Exists(x => x.UsedObject as WireSize == ws))
                    UsedWireSizeList.Add(new UsedItem(-1, ws));
            }

            UsedWireSizeList.Sort();

            i = 0;
            foreach (UsedItem item in UsedWireSizeList)
            {
                WireSize ws = item.UsedObject as WireSize;

                if (item.Index > -1)
                    i = item.Index;

                dict_sName_WS.Add(i, ws.sName);
                // A wire size stores its group reference as the group name text rather than a
                // group key, so the reference still resolves after the groups are renumbered.
                dict_sxWireSizeGroup_WS.Add(i, ws.sxWireSizeGroup);
                dict_sLabel.Add(i, ws.sLabel);
                dict_dArea.Add(i, ws.dArea);
                dict_dAreaConductor.Add(i, ws.dAreaConductor);
                dict_dZ.Add(i, ws.dZ);

                ++i;
            }

            Entity entWireSize = new Entity(ElectricalSchemas.GetWireSizeSchema());
            entWireSize.Set<IDictionary<int, string>>("sName", dict_sName_WS);
            entWireSize.Set<IDictionary<string, int>>("sxWireSize", DMUtil.CreateIndexMap(dict_sName_WS));
            entWireSize.Set<IDictionary<int, string>>("sxWireSizeGroup", dict_sxWireSizeGroup_WS);
            entWireSize.Set<IDictionary<int, string>>("sLabel", dict_sLabel);
            // dArea is written with square inches as its unit, while dAreaConductor and dZ use
            // UnitTypeId.Custom.
            entWireSize.Set<IDictionary<int, double>>("dArea", dict_dArea, UnitTypeId.SquareInches);
            entWireSize.Set<IDictionary<int, double>>("dAreaConductor", dict_dAreaConductor, UnitTypeId.Custom);
            entWireSize.Set<IDictionary<int, double>>("dZ", dict_dZ, UnitTypeId.Custom);

            ((Element)ElementInfo.GetDocumentDataStorage(Doc)).SetEntity(entWireSize);
        }
    }
}
