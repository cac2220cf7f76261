/*
 * Provides shared helpers for building and editing the one-line diagram. Reference-counted static
 * lookup caches are allocated when the first Caches instance is created and set to null when the
 * last one is disposed, which also closes graphic projects opened along the way. A file check
 * warns when graphic files named in settings are missing on disk, and an edit dispatcher sorts a
 * diagram selection into one kind of model item to edit. A single process-wide log collects type
 * substitutions and skipped graphics during rendering; ReportChanges shows them afterwards and
 * ClearFamilyTypeCache empties the log for the next run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZallaNix;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using System.CodeDom;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Reference-counts users of the static OneLineDiagram caches so nested operations share
        /// one set of dictionaries. Wrap each use in a using block so every construction is matched
        /// by exactly one Dispose.
        /// </summary>
        public class Caches : IDisposable
        {
            #region CacheCountDispose
            /// <summary>
            /// Each construction increments the shared count, but only the first one (count going
            /// from 0 to 1) allocates the dictionaries. Later nested instances reuse whatever the
            /// outer instance has already filled.
            /// </summary>
            public Caches()
            {
                iCacheCount++;

                // Allocating only on the first instance keeps entries cached by an outer operation
                // from being wiped out by an inner one.
                if (iCacheCount == 1)
                {
                    FeederIDGraphicCache = new Dictionary<string, FamilySymbol>();
                    FeederSegmentGraphicCache = new Dictionary<string, Tuple<FamilySymbol, FamilySymbol>>();
                    IDWidthCache = new Dictionary<int, Tuple<double, double>>();
                    PanelConnectionCache = new Dictionary<int, Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>>();
                    PanelConnectionFamilyExtractCache = new Dictionary<int, PanelConnectionFamilyExtract>();
                    cache_FamilySymbolList = new Dictionary<string, ObservableCollection<string>>();
                    cache_DefaultSymbolList = new Dictionary<string, string>();
                    OpenedGraphicProjectCache = new Dictionary<string, Document>();
                    GraphicFileTagsCache = new Dictionary<string, List<TagInfoCacheEntry>>();
                    SegmentBoxWidthCache = new Dictionary<int, double>();
                }
            }

            /// <summary>
            /// Decrements the shared count and tears the caches down only when no other instance
            /// still holds them. For example, with two nested instances the first Dispose only
            /// drops the count to 1.
            /// </summary>
            public void Dispose()
            {
                iCacheCount--;
                if (iCacheCount > 0)
                    return;

                // Resets the count to zero so that an extra Dispose call cannot leave it negative
                // and stop the next construction from reallocating.
                iCacheCount = 0;
                FeederIDGraphicCache = null;
                FeederSegmentGraphicCache = null;
                IDWidthCache = null;
                PanelConnectionCache = null;
                PanelConnectionFamilyExtractCache = null;
                cache_FamilySymbolList = null;
                cache_DefaultSymbolList = null;
                GraphicFileTagsCache = null;
                SegmentBoxWidthCache = null;

                // Close any graphic project documents that were opened.
                if (OpenedGraphicProjectCache != null)
                {
                    // Documents are closed before the cache is dropped, because once the
                    // dictionary is set to null nothing else holds them for closing.
                    foreach (var d in OpenedGraphicProjectCache.Values)
                    {
                        if (d != null && d.IsValidObject)
                        {
                            // Close(false) discards changes to the graphic project. Exceptions are
                            // swallowed so one failing document does not stop the rest from
                            // closing or leave the cache set.
                            try { d.Close(false); } catch { }
                        }
                    }
                    OpenedGraphicProjectCache = null;
                }
            }
            #endregion CacheCountDispose

            /// <summary>
            /// Replaces only the panel connection lookup with an empty dictionary, so connection
            /// info is computed again after panels move. The other caches keep their entries.
            /// </summary>
            public void PanelsMoved()
            {
                PanelConnectionCache = null;
                PanelConnectionCache = new Dictionary<int, Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>>();
            }
        }
        /// <summary>
        /// Verifies that named graphic files exist on disk and shows a single error message listing
        /// the missing ones. It is used only through the static CheckFamilyExists entry points,
        /// which construct it, run the check and then warn, in that order.
        /// </summary>
        public class CheckFamilyExistsClass
        {
            /// <summary>
            /// Picks the closing advice appended to the warning message in WarnUser.
            /// </summary>
            public enum CallFromEnum
            {
                TEXT_CUSTOMIZATION,
                GENERAL
            };

            /// <summary>
            /// Wraps one name in a list so single and multiple checks share the same path and
            /// message format.
            /// </summary>
            public static void CheckFamilyExists(Document doc, string sFamilyName, CheckFamilyExistsClass.CallFromEnum callFrom = CheckFamilyExistsClass.CallFromEnum.GENERAL)
            {
                CheckFamilyExists(doc, new List<string>() { sFamilyName }, callFrom);
            }

            /// <summary>
            /// Runs the check and then the warning on a fresh instance, so results from different
            /// calls never mix.
            /// </summary>
            public static void CheckFamilyExists(Document doc, List<string> sFileNameList, CheckFamilyExistsClass.CallFromEnum callFrom = CheckFamilyExistsClass.CallFromEnum.GENERAL)
            {
                CheckFamilyExistsClass checkFamilyExistsClass = new CheckFamilyExistsClass(doc, sFileNameList, callFrom);
                checkFamilyExistsClass.CheckFamilies();
                checkFamilyExistsClass.WarnUser();
            }

            /// <summary>
            /// Names to check after duplicates are removed, and the subset that was found missing
            /// on disk.
            /// </summary>
            private List<String> sFamiliesToCheck = new List<String>();
            private List<String> sFamiliesNotFound = new List<String>();
            Document doc = null;
            CheckFamilyExistsClass.CallFromEnum callFrom = CheckFamilyExistsClass.CallFromEnum.GENERAL;

            /// <summary>
            /// Distinct removes repeated names, so each missing file appears only once in the
            /// message. A null list passed in would throw here.
            /// </summary>
            private CheckFamilyExistsClass(Document doc, List<string> sFileNameList, CheckFamilyExistsClass.CallFromEnum callFrom = CheckFamilyExistsClass.CallFromEnum.GENERAL)
            {
                sFamiliesToCheck = sFileNameList.Distinct().ToList();
                this.doc = doc;
                this.callFrom = callFrom;
            }
            /// <summary>
            /// Skips null and empty names and the placeholder marker, then records every remaining
            /// name whose file is absent.
            /// </summary>
            private void CheckFamilies()
            {
                foreach (String sFile in sFamiliesToCheck)
                {
                    if (sFile == null || sFile == "")
                        continue;

                    // The placeholder marker is not a file name and is not checked.
                    if (sFile == OneLineDiagram.InsertedOnDiagramPlaceholder)
                        continue;

                    if (!DoesProjectFileExist(sFile))
                    {
                        sFamiliesNotFound.Add(sFile);
                    }
                }
            }
            /// <summary>
            /// Shows nothing when every file was found. Otherwise it lists each missing name on a
            /// "- " line and appends advice chosen by callFrom.
            /// </summary>
            private void WarnUser()
            {
                if (sFamiliesNotFound == null || sFamiliesNotFound.Count == 0)
                    return;
                string sMessage = "The following graphic files could not be found:\n\n";

                foreach (String sFile in sFamiliesNotFound)
                {
                    if (sFile == null || sFile == "")
                        continue;
                    sMessage += "- " + sFile + "\n";
                }

                // TEXT_CUSTOMIZATION and GENERAL are exclusive, so exactly one advice text is
                // appended.
                if (callFrom == CallFromEnum.TEXT_CUSTOMIZATION)
                {
                    sMessage += "\nCheck the spelling of the graphic file name and confirm that it exists in your customization folder.";
                }

                if (callFrom == CallFromEnum.GENERAL)
                {
                    sMessage += OneLineDiagram.CheckFamilyExists_Warning;
                }

                DMUtil.MessageBoxError(sMessage);
            }

            /// <summary>
            /// Builds both an .rvt and an .rfa path for the name through
            /// FileVersioning.AppDataFilePath and treats the file as present if either one exists.
            /// For example, a name with only an .rfa on disk counts as found.
            /// </summary>
            private bool DoesProjectFileExist(string sFileName)
            {
                string sFilePath = FileVersioning.AppDataFilePath(doc, sFileName, ".rvt", true);
                string sFilePath_RFA = FileVersioning.AppDataFilePath(doc, sFileName, ".rfa", true);

                // This file might be an rfa or an rvt, depending on what the user loaded as the customization.  Written to look for both.
                if (sFileName == "" || (!File.Exists(sFilePath) && !File.Exists(sFilePath_RFA)))
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Decides what kind of model item a diagram selection refers to and prepares it for
        /// editing, all from within the constructor. The caller then reads the UseEdit flags to
        /// pick an editor and reads the matching id or circuit list.
        /// </summary>
        private class Edit_CheckListForDifferentTypeClass
        {
            private List<int> _panelEditIdList = new List<int>();
            /// <summary>
            /// Filled by BuildPanelList and BuildFeederList with element ids as integers. The lists
            /// are handed out by reference, so the caller reads what the constructor built.
            /// </summary>
            public List<int> panelEditIdList
            {
                get { return _panelEditIdList; }
                private set {; }
            }
            private List<ElementId> _instanceEditIdList = new List<ElementId>();
            public List<ElementId> instanceEditIdList
            {
                get { return _instanceEditIdList; }
                private set {; }
            }
            private List<ElectricalSystem> _esCircuitList = new List<ElectricalSystem>();
            public List<ElectricalSystem> esCircuitList
            {
                get { return _esCircuitList; }
                private set {; }
            }
            Document doc;
            private List<FamilyInstance> deviceList = new List<FamilyInstance>();
            private List<FamilyInstance> _feederList = new List<FamilyInstance>();
            private List<FamilyInstance> branchCircuitList = new List<FamilyInstance>();

            /// <summary>
            /// Set by the Build method that ran: panels and feeders set UseEditPanel, devices set
            /// UseEditInstance, and circuits set UseEditCircuit.
            /// </summary>
            public bool UseEditPanel = false;
            public bool UseEditInstance = false;
            public bool UseEditCircuit = false;
            /// <summary>
            /// Stays true only when no selected graphic resolves to a model device, a bEOL-flagged
            /// device, or a valid circuit.
            /// </summary>
            public bool NotLinked = true;

            /// <summary>
            /// Classifies the selection in the Collect section and then, in the Process section,
            /// either runs the one matching Build method or asks the user to pick one type.
            /// </summary>
            public Edit_CheckListForDifferentTypeClass(Document doc, List<FamilyInstance> deviceList, List<FamilyInstance> feederList, List<FamilyInstance> branchCircuitList)
            {
                this.deviceList = deviceList;
                _feederList = feederList;
                this.branchCircuitList = branchCircuitList;
                this.doc = doc;

                bool bHasSelectedPanelDevice = false;
                bool bHasSelectedLoad = false;
                bool bHasSelectedFeeder = false;
                bool bHasSelectedBranchCircuit = false;
                bool bHasSelectedFeederCircuit = false;

                #region Collect
                // A diagram device with no valid model device still counts as a branch-circuit
                // selection when its element info carries the bEOL flag. Otherwise it is ignored.
                foreach (FamilyInstance fi in deviceList)
                {
                    FamilyInstance fiModel = OneLineDiagram.DeviceModelFromOneLine(fi);
                    if (fiModel == null || !fiModel.IsValidObject)
                    {
                        DMElementInfo deInfo = ElementInfo.GetElementInfoReadOnly(fi);
                        if (deInfo.GetBool("bEOL"))
                        {
                            NotLinked = false;
                            bHasSelectedBranchCircuit = true;
                        }
                    }
                    else
                    {
                        NotLinked = false;
                        // A linked model device is sorted as a panel or as a load by
                        // DistributionEquipment.IsPanel.
                        if (DistributionEquipment.IsPanel(fiModel))
                            bHasSelectedPanelDevice = true;
                        else
                            bHasSelectedLoad = true;
                    }
                }

                // Graphics from either the feeder list or the branch circuit list are sorted by
                // the circuit they resolve to, not by the list they came from. Graphics without a
                // valid circuit are skipped.
                foreach (FamilyInstance feeder in feederList)
                {
                    ElectricalSystem es = OneLineDiagram.CircuitModelFromOneLine(feeder);
                    if (es == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    else
                    {
                        NotLinked = false;
                        if (Circuit.IsFeeder(es))
                            bHasSelectedFeederCircuit = true;
                        else
                            bHasSelectedBranchCircuit = true;
                    }
                }
                foreach (FamilyInstance circuit in branchCircuitList)
                {
                    ElectricalSystem es = OneLineDiagram.CircuitModelFromOneLine(circuit);
                    if (es == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    else
                    {
                        NotLinked = false;
                        if (Circuit.IsFeeder(es))
                            bHasSelectedFeederCircuit = true;
                        else
                            bHasSelectedBranchCircuit = true;
                    }
                }
                #endregion Collect
                
                // Returns before any flag is set or any transaction is started, so the caller sees
                // all UseEdit flags still false.
                if (NotLinked)
                {
                    DMUtil.MessageBox("Selected item is not linked to anything in the model.");
                    return;
                }
                #region Process
                // Order here matches bItemSearchList below. The count of true entries decides
                // between running one Build method directly and asking the user.
                List<bool> bSelectedItemSearchList = new List<bool>() { bHasSelectedPanelDevice, bHasSelectedLoad, bHasSelectedFeeder, bHasSelectedFeederCircuit, bHasSelectedBranchCircuit };
                int iNumberOfTypesSelected = bSelectedItemSearchList.Count(x => x);

                // With one type selected, the matching Build method runs without showing a dialog.
                if (iNumberOfTypesSelected == 1)
                {
                    if (bHasSelectedPanelDevice)
                    {
                        BuildPanelList();
                    }
                    else if (bHasSelectedLoad)
                    {
                        BuildBranchCircuitDeviceList();
                    }
                    else if (bHasSelectedFeeder)
                    {
                        BuildFeederList();
                    }
                    else if (bHasSelectedFeederCircuit)
                    {
                        BuildFeederCircuitList();
                    }
                    else if (bHasSelectedBranchCircuit)
                    {
                        BuildBranchCircuitList();
                    }
                }
                else
                {
                    string sPanelDevices = "Panel";
                    string sBranchDevices = "Device";
                    string sFeederCircuits  = "Circuit";
                    string sBranchCircuits = "Circuit";
                    // Pairs each selection flag with a dialog label and the Build method to run
                    // when the user picks that label.
                    List<Tuple<bool, string, Action>> bItemSearchList = new List<Tuple<bool, string, Action>>()
                    {
                        Tuple.Create(bHasSelectedPanelDevice, sPanelDevices, (Action)BuildPanelList),
                        Tuple.Create(bHasSelectedLoad, sBranchDevices, (Action)BuildBranchCircuitDeviceList),
                        Tuple.Create(bHasSelectedFeeder, sFeederCircuits, (Action)BuildFeederList),
                        Tuple.Create(bHasSelectedFeederCircuit, sFeederCircuits, (Action)BuildFeederCircuitList),
                        Tuple.Create(bHasSelectedBranchCircuit, sBranchCircuits, (Action)BuildBranchCircuitList)
                    };
                    Dictionary<int, Tuple<string, Action>> typeChecks = new Dictionary<int, Tuple<string, Action>>();
                    Tuple<string, Action> defaultTuple = Tuple.Create("", (Action)(() => { }));  // Placeholder Tuple for non-selected cases
                    // Fills keys 1 to 4 with an empty label and a no-op action, so that every
                    // dialog slot left over after the packing step below has a defined entry.
                    for (int i = 1; i <= 4; i++)
                    {
                        typeChecks[i] = defaultTuple;
                    }

                    // Packs the selected types into consecutive keys starting at 1, in list order.
                    // For example, with a panel and a load selected, key 1 becomes ("Panel",
                    // BuildPanelList), key 2 becomes ("Device", BuildBranchCircuitDeviceList), and
                    // keys 3 and 4 keep the placeholder.
                    int n = 1;
                    List<Tuple<int, Action>> numToActionList = new List<Tuple<int, Action>>();
                    foreach (var tup in bItemSearchList)
                    {
                        if (tup.Item1)
                        {
                            typeChecks[n] = Tuple.Create(tup.Item2, tup.Item3);
                            n++;
                        }
                        
                    }
                    
                    // The value returned by the dialog is used directly as a key into typeChecks,
                    // so it selects the action packed at that position.
                    int iResult = DMUtil.DoTaskDialog("Multiple item types selected", "Select one type of item to edit.",
                        typeChecks[1].Item1, typeChecks[2].Item1, typeChecks[3].Item1, typeChecks[4].Item1);
                    typeChecks[iResult].Item2.Invoke();
                }
                #endregion Process
            }
            /// <summary>
            /// Runs TransferData from the model panel to its diagram graphic for every selected
            /// device that resolves to a panel. Non-panels and unlinked devices are skipped.
            /// </summary>
            private void BuildPanelList()
            {
                UseEditPanel = true;
                foreach (FamilyInstance fi in deviceList)
                {
                    FamilyInstance fiModel = OneLineDiagram.DeviceModelFromOneLine(fi);
                    if (fiModel == null || !fiModel.IsValidObject)
                    {
                        continue;
                    }
                    if (!DistributionEquipment.IsPanel(fiModel))
                        continue; // Not a panel
                    // The group is assimilated, so each panel's transaction appears as a single
                    // undo entry named "Edit".
                    using (TransactionGroup transGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transGroup.Start();
                        using (Transaction trans = new Transaction(doc, "Edit"))
                        {
                            trans.Start();
                            OneLineDiagram.TransferData(fiModel, fi, true);
                            trans.Commit();
                        }
                        transGroup.Assimilate();
                    }
                    // Records the model panel's id as an integer for the panel editor.
                    panelEditIdList.Add(fiModel.Id.GetIntValue());
                }
            }
            /// <summary>
            /// Updates each feeder circuit and queues an instance for the panel editor, which is
            /// why UseEditPanel is set here.
            /// </summary>
            private void BuildFeederList()
            {
                UseEditPanel = true;
                foreach (FamilyInstance feeder in _feederList)
                {
                    ElectricalSystem es = OneLineDiagram.CircuitModelFromOneLine(feeder);
                    if (es == null || !es.IsValidObject)
                    {
                        continue;
                    }
                    // IsFeeder also returns an instance through its out parameter. That instance's
                    // id, not the circuit's, is what gets added to panelEditIdList.
                    if (!Circuit.IsFeeder(es, out FamilyInstance fi))
                        continue;
                    using (TransactionGroup transGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transGroup.Start();
                        OneLineDiagram.UpdateCircuit(es);
                        transGroup.Assimilate();
                    }
                    // Updates the diagram for each selected non-panel model device and collects
                    // each device id once for the instance editor.
                    panelEditIdList.Add(fi.Id.GetIntValue());
                }
            }
            /// <summary>
            /// Runs TransferData for every selected diagram device whose model device is not a
            /// panel. Unlinked devices are skipped.
            /// </summary>
            private void BuildBranchCircuitDeviceList()
            {
                UseEditInstance = true;
                foreach (FamilyInstance fi in deviceList)
                {
                    FamilyInstance fiModel = OneLineDiagram.DeviceModelFromOneLine(fi);
                    if (fiModel == null || !fiModel.IsValidObject)
                    {
                        continue;
                    }
                    if (DistributionEquipment.IsPanel(fiModel))
                        continue; // This a panel
                    using (TransactionGroup transGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transGroup.Start();
                        using (Transaction trans = new Transaction(doc, "Edit"))
                        {
                            trans.Start();
                            OneLineDiagram.TransferData(fiModel, fi, true);
                            trans.Commit();
                        }
                        transGroup.Assimilate();
                    }
                    // Data is transferred even for repeats, but the Contains check keeps each
                    // model device id in the list only once.
                    if (instanceEditIdList.Contains(fiModel.Id))
                        continue;
                    instanceEditIdList.Add(fiModel.Id);
                }
            }
            /// <summary>
            /// Collects branch (non-feeder) circuits for the circuit editor from two sources:
            /// circuit graphics, and bEOL-flagged devices that store their circuit ids.
            /// </summary>
            private void BuildBranchCircuitList()
            {
                UseEditCircuit = true;
                // Feeder graphics are included because a graphic in either list may resolve to a
                // branch circuit. Circuits that IsFeeder accepts are skipped below.
                foreach (FamilyInstance right in branchCircuitList.Concat(_feederList))
                {
                    ElectricalSystem es = OneLineDiagram.CircuitModelFromOneLine(right);

                    // Circuits without base equipment are skipped, so only circuits fed from
                    // equipment are updated and edited.
                    if (es == null || es.BaseEquipment == null || !es.IsValidObject)
                    {
                        continue;
                    }

                    if (Circuit.IsFeeder(es))
                        continue;
                    using (TransactionGroup transGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transGroup.Start();
                        OneLineDiagram.UpdateCircuit(es);
                        transGroup.Assimilate();
                    }
                    esCircuitList.Add(es);
                }

                // Diagram devices flagged bEOL store the ids of their circuits under "Circuit".
                // Each of those circuits is resolved from the document and handled like the
                // graphics above.
                foreach (FamilyInstance device in deviceList)
                {
                    DMElementInfo deInfo = ElementInfo.GetElementInfoReadOnly(device);
                    if (!deInfo.GetBool("bEOL"))
                        continue;

                    IList<ElementId> idCircuits = deInfo.GetIdList("Circuit");
                    foreach (ElementId idCircuit in idCircuits)
                    {
                        ElectricalSystem es = doc.GetElement(idCircuit) as ElectricalSystem;
                        if (es == null || es.BaseEquipment == null || !es.IsValidObject)
                        {
                            continue;
                        }

                        // Prevents a circuit reached through both a graphic and a bEOL device from
                        // being updated and listed twice.
                        if (esCircuitList.Contains(es))
                            continue; // already did it above;
                        using (TransactionGroup transGroup = new TransactionGroup(doc, "Edit"))
                        {
                            transGroup.Start();
                            OneLineDiagram.UpdateCircuit(es);
                            transGroup.Assimilate();
                        }
                        esCircuitList.Add(es);
                    }
                }
            }
            /// <summary>
            /// Updates and lists every circuit the feeder graphics resolve to, provided it has base
            /// equipment. Unlike BuildFeederList, this does not check IsFeeder.
            /// </summary>
            private void BuildFeederCircuitList()
            {
                UseEditCircuit = true;
                foreach (FamilyInstance feeder in _feederList)
                {
                    ElectricalSystem es = OneLineDiagram.CircuitModelFromOneLine(feeder);

                    if (es == null || es.BaseEquipment == null || !es.IsValidObject)
                    {
                        continue;
                    }

                    using (TransactionGroup transGroup = new TransactionGroup(doc, "Edit"))
                    {
                        transGroup.Start();
                        OneLineDiagram.UpdateCircuit(es);
                        transGroup.Assimilate();
                    }
                    esCircuitList.Add(es);
                }
            }
        }
        /// <summary>
        /// Process-wide log of graphic lookup problems met while rendering a diagram. Callers
        /// enable FixTypeAndLogError, record issues while rendering, call ReportChanges afterwards,
        /// and call ClearFamilyTypeCache before the next run.
        /// </summary>
        public sealed class FamilyTypeErrorSingleton
        {
            /// <summary>
            /// The integer value of each member becomes part of the dedup key in AddGraphicIssue,
            /// and its name becomes the Issue text in IssueList.
            /// </summary>
            private enum GraphicIssueType
            {
                DeviceSkipped,       // A device could not be inserted because its graphic was not found in the library
                FeederPlainSegment,  // A feeder used the plain default segment because its OCP graphic was not found
                FeederIdMissing      // A feeder's OCP exists, but its feeder ID graphic was not found
            }

            private class GraphicIssue
            {
                public GraphicIssueType IssueType;
                public string ElementName;
                public string GraphicFamily;
                public string GraphicType;
            }

            /// <summary>
            /// The single instance is created by the static field initializer. The empty static
            /// constructor marks the type so that initialization runs on first access rather than
            /// earlier.
            /// </summary>
            private static readonly FamilyTypeErrorSingleton instance = new FamilyTypeErrorSingleton();
            /// <summary>
            /// Maps a graphic family and a requested type name to the substitute symbol used in its
            /// place. Every entry is reported as a type substitution.
            /// </summary>
            private Dictionary<Tuple<Family, string>, FamilySymbol> _familyTypeCache = new Dictionary<Tuple<Family, string>, FamilySymbol>();
            private readonly List<GraphicIssue> _graphicIssues = new List<GraphicIssue>();
            /// <summary>
            /// Holds the composed keys of issues already recorded, so that repeated reports of the
            /// same issue add nothing.
            /// </summary>
            private readonly HashSet<string> _graphicIssueKeys = new HashSet<string>();

            static FamilyTypeErrorSingleton() { }
            private FamilyTypeErrorSingleton()
            {
                // Logging of graphic issues starts switched off. Type substitutions added through
                // AddFamilyTypeToCache are recorded either way.
                FixTypeAndLogError = false;
            }

            public static FamilyTypeErrorSingleton Instance
            {
                get { return instance; }
            }

            /// <summary>
            /// Gates only AddGraphicIssue; the type substitution cache ignores it.
            /// </summary>
            public bool FixTypeAndLogError { get; set; }

            /// <summary>
            /// Lets renderers reuse a substitute chosen earlier for the same family and type name.
            /// On a miss, fs_out is null and the method returns false.
            /// </summary>
            public bool FamilyTypeCache(Family f, string fs_name, out FamilySymbol fs_out)
            {
                if (_familyTypeCache.TryGetValue(new Tuple<Family, string>(f, fs_name), out fs_out))
                {
                    return true;
                }
                else
                {
                    fs_out = null;
                    return false;
                }
            }

            /// <summary>
            /// Dictionary.Add throws on a duplicate key, so call FamilyTypeCache first and add only
            /// on a miss.
            /// </summary>
            public void AddFamilyTypeToCache(Family f, string fs_name, FamilySymbol fs)
            {
                _familyTypeCache.Add(new Tuple<Family, string>(f, fs_name), fs);
            }

            /// <summary>
            /// Records a graphic issue (device skipped, plain-segment feeder, missing feeder ID, etc.)
            /// so it can be reported to the user after render completes. No-op if FixTypeAndLogError
            /// is false.
            /// </summary>
            private void AddGraphicIssue(GraphicIssueType issueType, string elementName, string graphicFamily, string graphicType)
            {
                // Issues with no graphic family are dropped as well as all issues while logging is
                // off.
                if (!FixTypeAndLogError || string.IsNullOrEmpty(graphicFamily))
                    return;

                // For example, a skipped device "LP-1" with graphic "Breaker" and an empty type
                // gives the key "0|LP-1|Breaker|". The raw names are used here, before the
                // placeholders below replace empty values.
                string key = $"{(int)issueType}|{elementName}|{graphicFamily}|{graphicType}";
                if (!_graphicIssueKeys.Add(key))
                    return; // Already recorded this exact issue

                // Empty names are stored as "(unnamed)" and empty types as "(not set)", so the
                // report never prints a blank field.
                _graphicIssues.Add(new GraphicIssue()
                {
                    IssueType = issueType,
                    ElementName = string.IsNullOrEmpty(elementName) ? "(unnamed)" : elementName,
                    GraphicFamily = graphicFamily,
                    GraphicType = string.IsNullOrEmpty(graphicType) ? "(not set)" : graphicType
                });
            }

            /// <summary>Records that a device's graphic could not be found and it was skipped.</summary>
            public void AddSkippedDevice(FamilyInstance device, string graphicFamily, string graphicType)
            {
                AddGraphicIssue(GraphicIssueType.DeviceSkipped, DeviceName(device), graphicFamily, graphicType);
            }

            /// <summary>Records that a feeder used the plain fallback segment (OCP graphic not found).</summary>
            public void AddFeederPlainSegment(ElectricalSystem circuit, string graphicFamily, string graphicType)
            {
                AddGraphicIssue(GraphicIssueType.FeederPlainSegment, CircuitName(circuit), graphicFamily, graphicType);
            }

            /// <summary>Records that a feeder's ID could not be drawn because its graphic was not found.</summary>
            public void AddMissingFeederId(ElectricalSystem circuit, string graphicFamily, string graphicType)
            {
                AddGraphicIssue(GraphicIssueType.FeederIdMissing, CircuitName(circuit), graphicFamily, graphicType);
            }

            /// <summary>
            /// Returns a placeholder instead of throwing when the device is null, invalid, or its
            /// Name cannot be read.
            /// </summary>
            private static string DeviceName(FamilyInstance device)
            {
                if (device == null || !device.IsValidObject)
                    return "(unknown device)";
                try { return device.Name; } catch { return "(unknown device)"; }
            }

            /// <summary>
            /// Prefixes the circuit name with its base equipment name when available. For example,
            /// equipment "LP-1" and circuit "3" give "LP-1-3". Any failure falls back to a
            /// placeholder.
            /// </summary>
            private static string CircuitName(ElectricalSystem circuit)
            {
                if (circuit == null || !circuit.IsValidObject)
                    return "(unknown circuit)";
                try
                {
                    if (circuit.BaseEquipment != null && circuit.BaseEquipment.IsValidObject)
                        return circuit.BaseEquipment.Name + "-" + circuit.Name;
                    return circuit.Name;
                }
                catch { return "(unknown circuit)"; }
            }
            /// <summary>
            /// Flat row returned by IssueList. ElementName stays null for substitution rows, and
            /// SubstitutedType is filled only for them.
            /// </summary>
            public class IssueReport
            {
                public string Issue;
                public string ElementName;
                public string GraphicFamily;
                public string GraphicType;
                public string SubstitutedType;
            }
            /// <summary>
            /// Lists substitutions first, tagged "TypeSubstituted", then graphic issues in the
            /// order recorded, each tagged with its enum name. Objects that are no longer valid
            /// yield empty names.
            /// </summary>
            public List<IssueReport> IssueList()
            {
                List<IssueReport> lIssues = new List<IssueReport>();
                foreach (var cachedKeyVal in _familyTypeCache)
                {
                    IssueReport ir = new IssueReport()
                    {
                        Issue = "TypeSubstituted",
                        GraphicFamily = cachedKeyVal.Key.Item1.IsValidObject ? cachedKeyVal.Key.Item1.Name : "",
                        GraphicType = cachedKeyVal.Key.Item2,
                        SubstitutedType = (cachedKeyVal.Value != null && cachedKeyVal.Value.IsValidObject) ? cachedKeyVal.Value.Name : ""
                    };
                    lIssues.Add(ir);
                }
                foreach (GraphicIssue gi in _graphicIssues)
                {
                    IssueReport ir = new IssueReport()
                    {
                        Issue = gi.IssueType.ToString(),
                        ElementName = gi.ElementName,
                        GraphicFamily = gi.GraphicFamily,
                        GraphicType = gi.GraphicType
                    };
                    lIssues.Add(ir);
                }
                return lIssues;
            }

            /// <summary>
            /// Empties all three collections so that the next render starts with no issues.
            /// ReportChanges does not clear them itself.
            /// </summary>
            public void ClearFamilyTypeCache()
            {
                _familyTypeCache.Clear();
                _graphicIssues.Clear();
                _graphicIssueKeys.Clear();
            }

            /// <summary>
            /// Reports type substitutions and missing-graphic issues to the user after render.
            /// </summary>
            public void ReportChanges()
            {
                // Shows nothing when neither kind of issue was recorded.
                if (_familyTypeCache.Count == 0 && _graphicIssues.Count == 0)
                    return;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine($"The {OneLineDiagram.ViewLabelName} diagram was generated, but some graphics could not be found. The items below were not inserted as intended:");

                // 1) Type substitution: graphic family exists but the named type did not, so a
                //    substitute type was used.
                if (_familyTypeCache.Count > 0)
                {
                    // The plural suffix depends only on the substitution count. For example, one
                    // entry gives "type" and two give "types".
                    string sPluralT = _familyTypeCache.Count > 1 ? "s" : "";
                    sb.AppendLine($"\n\nThe following graphic family type{sPluralT} could not be found. Devices and feeders using the missing type{sPluralT} were bypassed or replaced as noted below:");
                    foreach (var cachedKeyVal in _familyTypeCache)
                    {
                        sb.AppendLine($"\n   {cachedKeyVal.Key.Item1.Name}: {cachedKeyVal.Key.Item2} --> {cachedKeyVal.Value.Name}");
                    }
                }

                // 2) Devices that were skipped entirely
                List<GraphicIssue> lSkipped = _graphicIssues.FindAll(i => i.IssueType == GraphicIssueType.DeviceSkipped);
                if (lSkipped.Count > 0)
                {
                    sb.AppendLine("\n\nThe following devices were NOT inserted because their graphic could not be found:");
                    foreach (GraphicIssue gi in lSkipped)
                    {
                        sb.AppendLine($"\n   {gi.ElementName}: Graphic \"{gi.GraphicFamily}\", Type \"{gi.GraphicType}\"");
                    }
                }

                // 3) Feeders that drew only the plain default segment
                List<GraphicIssue> lPlain = _graphicIssues.FindAll(i => i.IssueType == GraphicIssueType.FeederPlainSegment);
                if (lPlain.Count > 0)
                {
                    sb.AppendLine("\n\nThe following feeders were drawn as plain segments because their OCP graphic could not be found:");
                    foreach (GraphicIssue gi in lPlain)
                    {
                        sb.AppendLine($"\n   {gi.ElementName}: Graphic \"{gi.GraphicFamily}\", Type \"{gi.GraphicType}\"");
                    }
                }

                // 4) Feeders missing their feeder ID graphic
                List<GraphicIssue> lId = _graphicIssues.FindAll(i => i.IssueType == GraphicIssueType.FeederIdMissing);
                if (lId.Count > 0)
                {
                    sb.AppendLine("\n\nThe following feeders had no feeder ID inserted because the feeder ID graphic could not be found:");
                    foreach (GraphicIssue gi in lId)
                    {
                        sb.AppendLine($"\n   {gi.ElementName}: Graphic \"{gi.GraphicFamily}\", Type \"{gi.GraphicType}\"");
                    }
                }

                sb.AppendLine($"\n\nReview your {OneLineDiagram.ViewLabelName} diagram graphic families, device settings, and project settings.");

                // All sections go into one message box. The sections appear in a fixed order, and
                // a section with no entries is left out.
                DMUtil.MessageBox(sb.ToString());
            }
        }

        public partial class FeederGraphicSegment
        {
            /// <summary>
            /// Diagram feeder instance this segment describes. The other members read its stored
            /// electrical info.
            /// </summary>
            public FamilyInstance Feeder { get; set; }
            public int iConnectionNumber { get; set; }
            /// <summary>
            /// Resolved again on every read. It returns the downstream model device only when it is
            /// a panel, and null otherwise, including when no device is found.
            /// </summary>
            public FamilyInstance ModelDownstreamPanel
            {
                get
                {
                    FamilyInstance modelBranchPanel = OneLineDiagram.DownStreamDeviceModelFromFeeder(Feeder);
                    if (modelBranchPanel != null && DistributionEquipment.IsPanel(modelBranchPanel))
                    {
                        return modelBranchPanel;
                    }
                    else
                        return null;
                }
            }
            /// <summary>
            /// Looks up the stored circuit id again on every read, so it reflects the current info
            /// rather than the circuit captured in es at construction.
            /// </summary>
            public ElectricalSystem ModelCircuit
            {
                get
                {
                    DMElementInfo eInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(Feeder);
                    ElectricalSystem esCircuit = Feeder.Document.GetElement(eInfo.GetId("idCircuit")) as ElectricalSystem;
                    return esCircuit;
                }
            }
            /// <summary>
            /// Circuit captured once in the constructor from the feeder's stored idCircuit.
            /// </summary>
            private ElectricalSystem es { get; set; }
            public bool IsDefaultSegment { get; set; }
            /// <summary>
            /// Reads the feeder's electrical info once, fills the connection number, circuit and
            /// default-segment flag, and then passes that same info to FeederGraphicSegmentImpl.
            /// </summary>
            public FeederGraphicSegment(FamilyInstance fiFeeder)
            {
                Feeder = fiFeeder;
                DMElementInfo deInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(Feeder);
                iConnectionNumber = deInfo.GetInt("iConnectionNumber");
                es = fiFeeder.Document.GetElement(deInfo.GetId("idCircuit")) as ElectricalSystem;
                IsDefaultSegment = OneLineDiagram.GetIsDefaultSegment(Feeder);
                // Runs last, so the properties set above already hold their values when it is
                // called.
                FeederGraphicSegmentImpl(deInfo);
            }
        }

    }
}
