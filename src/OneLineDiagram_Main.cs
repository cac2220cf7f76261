/*
 * Holds shared names and caches for a riser diagram drawn in a Revit drafting view, plus three
 * commands that work on it. ChangeLinkImpl relinks a panel graphic on the diagram to another model
 * element. A dialog lets the user strip the link, pick an element in the model, or keep the
 * element chosen in the dialog. In a single transaction group it then moves the stored id links
 * from the old element to the new one, reattaches or erases upstream and downstream feeder
 * graphics, and may draw new feeders. InsertEndOfLineGraphicImpl reuses, retypes or places a
 * circuit's end-of-line graphic, and DisplayDeviceOnRiserImpl decides visibility from instance or
 * family-type settings. The static caches all start out null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;
using UIForm = ZallaNix.UIForm;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static string EquipmentFileName { get; } = "TalleTra Riser Device Families.txt";

        public static string FeedersFileName { get; } = "TalleTra Riser Wire Families.txt";

        /// <summary>
        /// Three case forms of one view label. The sentence-case and title-case forms hold the same
        /// text, but each is a separate property, so editing one does not change the others.
        /// </summary>
        public static string ViewLabelName { get; } = "riser";
        public static string ViewLabelNameSentenceCase { get; } = "Riser";
        public static string ViewLabelNameTitle { get; } = "Riser";

        private static string SymbolLocation = "SYVAREN_SymbolLocation";
        private static string SymbolWidth = "SYVAREN_SymbolWidth";
        /// <summary>
        /// Family names for connection graphics: one for top lugs, one for bottom lugs, a general
        /// one and a branch-circuit one.
        /// </summary>
        public static string ConnectionFamilyTopLugs = "DME-Connection-TopLugs";
        public static string ConnectionFamilyBottomLugs = "DME-Connection-BottomLugs";
        /// <summary>
        /// Downstream connection names pair a direction (above, below, left, right) with an offset:
        /// centered or to one side. The last four in this group end in Segment instead of an
        /// offset.
        /// </summary>
        public static string Connection_ToAboveCentered = "Downstream, To Above, Offset Centered";
        public static string Connection_ToAboveLeft = "Downstream, To Above, Offset Left";
        public static string Connection_ToAboveRight = "Downstream, To Above, Offset Right";
        public static string Connection_ToBelowCentered = "Downstream, To Below, Offset Centered";
        public static string Connection_ToBelowLeft = "Downstream, To Below, Offset Left";
        public static string Connection_ToBelowRight = "Downstream, To Below, Offset Right";
        public static string Connection_ToLeftCentered = "Downstream, To Left, Offset Centered";
        public static string Connection_ToLeftDown = "Downstream, To Left, Offset Down";
        public static string Connection_ToLeftUp = "Downstream, To Left, Offset Up";
        public static string Connection_ToRightCentered = "Downstream, To Right, Offset Centered";
        public static string Connection_ToRightDown = "Downstream, To Right, Offset Down";
        public static string Connection_ToRightUp = "Downstream, To Right, Offset Up";
        public static string Connection_ToAboveFromSegment = "Downstream, To Above, Segment";
        public static string Connection_ToBelowFromSegment = "Downstream, To Below, Segment";
        public static string Connection_ToLeftFromSegment = "Downstream, To Left, Segment";
        public static string Connection_ToRightFromSegment = "Downstream, To Right, Segment";
        /// <summary>
        /// Upstream connection names, one per incoming direction. There is also a not-found value
        /// and a second set whose names end in 2.
        /// </summary>
        public static string Connection_FromAbove = "Upstream, From Above";
        public static string Connection_FromBelow = "Upstream, From Below";
        public static string Connection_FromLeft = "Upstream, From Left";
        public static string Connection_FromRight = "Upstream, From Right";
        public static string Connection_FromNotFound = "Upstream, Not Found";
        public static string Connection_FromAbove2 = "Upstream, From Above 2";
        public static string Connection_FromBelow2 = "Upstream, From Below 2";
        public static string Connection_FromLeft2 = "Upstream, From Left 2";
        public static string Connection_FromRight2 = "Upstream, From Right 2";
        public static string ConnectionFamily = "SYVAREN-Connection";
        public static string ConnectionFamilyBranchCircuit = "SYVAREN-Connection-BranchCircuit";
        /// <summary>
        /// Begins with a newline, so when it is appended to other message text it starts on its own
        /// line.
        /// </summary>
        public static string CheckFamilyExists_Warning = "\nCheck the spelling of the graphic file name in the Riser Diagram Device Graphics or Riser Diagram Wire Graphics command, and confirm that the file exists in your customization folder.";

        /// <summary>
        /// Static dictionaries shared by every caller. Each starts as null, so code reading them
        /// must allow for a dictionary that does not exist yet.
        /// </summary>
        public static Dictionary<string, FamilySymbol> FeederIDGraphicCache = null;
        public static Dictionary<string, Tuple<FamilySymbol, FamilySymbol>> FeederSegmentGraphicCache = null;
        public static Dictionary<int, Tuple<double, double>> IDWidthCache = null;
        public static Dictionary<int, Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>> PanelConnectionCache = null;
        public static Dictionary<int, PanelConnectionFamilyExtract> PanelConnectionFamilyExtractCache = null;

        /// <summary>
        /// ObservableCollection raises change notifications, so each string list kept here can be
        /// bound to a WPF control and refresh in place.
        /// </summary>
        public static Dictionary<string, System.Collections.ObjectModel.ObservableCollection<string>> cache_FamilySymbolList = null;
        public static Dictionary<string, string> cache_DefaultSymbolList = null;
        /// <summary>
        /// Maps a string key to an opened Revit Document, so the same document can be found again
        /// later by its key.
        /// </summary>
        public static Dictionary<string, Document> OpenedGraphicProjectCache = null;
        /// <summary>
        /// One cached tag record: a tag type, the tag's offset from its graphic, and an existing
        /// tag kept as a template. GraphicFileTagsCache keeps a list of these per string key.
        /// </summary>
        public class TagInfoCacheEntry
        {
            public FamilySymbol familySymbolTag = null;

            public XYZ tagOffsetFromGraphic = null;

            public IndependentTag itGraphicTemplate = null;
        }
        public static Dictionary<string, List<TagInfoCacheEntry>> GraphicFileTagsCache = null;

        public static Dictionary<int, double> SegmentBoxWidthCache = null;
        private static int iCacheCount = 0;

        #region Methods
        /// <summary>
        /// Relinks a panel graphic in the active diagram view to another model element. Every early
        /// return before the first transaction group leaves the document unchanged. The remove
        /// branch commits its own group and returns. Otherwise the new element's upstream circuits
        /// are gathered first, then all link changes, prompts and feeder redraws happen inside one
        /// group.
        /// </summary>
        public static void ChangeLinkImpl(ExternalCommandData commandData, string commandName)
        {
            UIDocument docUI = commandData.Application.ActiveUIDocument;
            Document doc = docUI.Document;
            View viewOneLine = doc.ActiveView;
            FamilyInstance fi_Panel = null;
            FamilyInstance fi_Unknown1 = null;
            FamilyInstance fi_Unknown2 = null;
            // SelectOneLineElement fills three out values; a false return ends the command without
            // any message.
            if (SelectOneLineElement(
                "Select fire alarm panel to link to different panel in model:",
                docUI, out fi_Panel, out fi_Unknown1, out fi_Unknown2) == false)
                return;

            // A pick that fills either of the other two outs is some other kind of diagram item.
            // It is rejected even when fi_Panel is also set.
            if (fi_Unknown1 != null || fi_Unknown2 != null)
            {
                DMUtil.MessageBoxError("Selected item is not a fire alarm panel.");
                return;
            }
            if (fi_Panel == null)
            {
                DMUtil.MessageBoxError("No fire alarm panel selected.");
                return;
            }
            // The graphic stores its model element's id under idOneLineDevice. If that id does not
            // resolve to a family instance, the graphic counts as unlinked and is refused.
            DMElementInfo diPanel = ElementInfo.GetOneLineInstanceDeviceInfo(fi_Panel);
            FamilyInstance fiLinkedPanelOL =
                doc.GetElement(diPanel.GetId("idOneLineDevice")) as FamilyInstance;
            if (fiLinkedPanelOL == null)
            {
                DMUtil.MessageBoxError("Selected item is not a fire alarm panel.");
                return;
            }
            // Linked fire devices are refused here, so only linked elements that are not fire
            // devices go on to the dialog.
            if (DistributionEquipment.IsFireDevice(fiLinkedPanelOL))
            {
                DMUtil.MessageBoxError("Selected item is not a fire alarm panel.");
                return;
            }
            ElementId modelElementId = null;

            // The dialog model starts at the currently linked element. If the user chooses neither
            // remove nor select-from-model, whatever ID the dialog leaves in the model is used.
            UIForm.CopyLinkModel model = new UIForm.CopyLinkModel(doc);
            if (fiLinkedPanelOL != null)
                model.ID = fiLinkedPanelOL.Id;
            UIForm.CopyLinkViewModel viewModel = null;
            UIForm.CopyLink form = null;
            // Both cache scopes cover only building and showing the dialog. They are disposed
            // before any transaction below runs.
            using (new DistributionEquipment.Caches(true))
            using (new ElementInfo.FamilyInfoCache())
            {
                viewModel = new UIForm.CopyLinkViewModel(model, doc);
                viewModel.IsRemoveLinkVisible = true;
                form = new UIForm.CopyLink(viewModel);
                if (form != null)
                {
                    if (form.ShowDialog() == true)
                    {
                        // Remove branch: the links are cleared in both directions, then the
                        // command returns without touching any model circuit.
                        if (form.RemoveLink)
                        {
                            using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
                            {
                                transGroup.Start();
                                using (Transaction trans = new Transaction(doc, "RemovingOneLineLinks"))
                                {
                                    trans.Start();

                                    // The info is reloaded inside the transaction, so the lists
                                    // walked below come from the graphic's stored data at this
                                    // point.
                                    diPanel = ElementInfo.GetOneLineInstanceDeviceInfo(fi_Panel);
                                    // Upstream feeder graphics refer to this panel graphic through
                                    // Link_Downstream. Clearing that on each one leaves none
                                    // pointing at a graphic that is no longer linked. Missing or
                                    // deleted elements are skipped.
                                    foreach (ElementId id in diPanel.GetIdList("Link_FeederUpstream"))
                                    {
                                        FamilyInstance fiFeederUpstream =
                                            doc.GetElement(id) as FamilyInstance;
                                        if (fiFeederUpstream == null || fiFeederUpstream.IsValidObject == false)
                                            continue;
                                        DMElementInfo diUpstream =
                                            ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederUpstream);
                                        diUpstream.RemoveId("Link_Downstream");
                                        diUpstream.SaveDuringTransaction();
                                    }

                                    // Mirror step: downstream feeder graphics refer back through
                                    // Link_Upstream.
                                    foreach (ElementId id in diPanel.GetIdList("Link_FeederDownstream"))
                                    {
                                        FamilyInstance fiDownstream =
                                            doc.GetElement(id) as FamilyInstance;
                                        if (fiDownstream == null || fiDownstream.IsValidObject == false)
                                            continue;
                                        DMElementInfo diDownstream =
                                            ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiDownstream);
                                        diDownstream.RemoveId("Link_Upstream");
                                        diDownstream.SaveDuringTransaction();
                                    }

                                    // The model element keeps an OL_Device list of its diagram
                                    // graphics. Only this graphic's id is removed, so other
                                    // graphics of the same element stay linked.
                                    FamilyInstance fiPanelModel = DeviceModelFromOneLine(fi_Panel);
                                    if (fiPanelModel != null)
                                    {
                                        DMElementInfo di_PanelModel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiPanelModel);
                                        di_PanelModel.RemoveIdList(
                                            "OL_Device",
                                            fi_Panel.Id);
                                        di_PanelModel.SaveDuringTransaction();
                                    }

                                    // Last, the graphic itself loses its model id and is flagged
                                    // as not linked.
                                    diPanel.RemoveId("idOneLineDevice");
                                    diPanel.SetBool("bOneLineDevice", false);
                                    diPanel.SaveDuringTransaction();

                                    trans.Commit();
                                }
                                // Assimilate merges the group's transactions into a single undo
                                // entry named after the command.
                                transGroup.Assimilate();
                            }
                            return;
                        }
                        else if (form.SelectFromModel == true)
                        {
                            try
                            {
                                // PickObject throws when the user cancels or picking cannot run;
                                // both cases end the command with nothing changed. After a pick,
                                // the diagram view is made active again.
                                Reference r = docUI.Selection.PickObject(ObjectType.Element, "Select instance in model to link to riser diagram:");
                                modelElementId = r.ElementId;
                                docUI.ActiveView = viewOneLine;
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                return;
                            }
                            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                            {
                                return;
                            }
                        }
                        else
                        {
                            // Neither remove nor pick was chosen, so the element id held by the
                            // dialog model is used.
                            modelElementId = model.ID;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
            // No element id means there is nothing to link to; the command ends here.
            if (modelElementId == (ElementId)null)
                return;
            FamilyInstance fiPanelModel2 =
                doc.GetElement(modelElementId) as FamilyInstance;
            if (fiPanelModel2 == null || fiPanelModel2.IsValidObject == false)
                return;

            // An element may have only one graphic per diagram view. If one already exists, it is
            // highlighted with a message and nothing changes.
            FamilyInstance fiPanelOL2 = DeviceFromModel(
                doc,
                modelElementId,
                viewOneLine.Id);
            if (fiPanelOL2 != null)
            {
                DMUtil.HighlightDevice(
                    docUI,
                    fiPanelOL2,
                    fiPanelModel2.Name + " is already inserted in this drafting view. It cannot be inserted again.");
                return;
            }

            // Upstream circuits of the element the graphic was linked to. Their base equipment is
            // kept so the prompts below can tell whether the new element is fed from different
            // equipment.
            ElectricalSystem csUpstream1 = null;
            ElectricalSystem csUpstream2 = null;
            FindUpstreamCircuits(
                fiLinkedPanelOL,
                out csUpstream1,
                out csUpstream2);
            FamilyInstance fi_panelEquipment_upstream1 = null;
            FamilyInstance fiGraphic_upstream1 = null;
            if (csUpstream1 != null)
            {
                fi_panelEquipment_upstream1 = csUpstream1.BaseEquipment;
                if (fi_panelEquipment_upstream1 != null)
                {
                    fiGraphic_upstream1 = DeviceFromModel(
                        fi_panelEquipment_upstream1,
                        viewOneLine.Id);
                }
            }
            FamilyInstance fi_panelEquipment_upstream2 = null;
            FamilyInstance fiGraphic_upstream2 = null;
            if (csUpstream2 != null)
            {
                fi_panelEquipment_upstream2 = csUpstream2.BaseEquipment;
                if (fi_panelEquipment_upstream2 != null)
                {
                    fiGraphic_upstream2 = DeviceFromModel(
                        fi_panelEquipment_upstream2,
                        viewOneLine.Id);
                }
            }

            // The same lookup for the new element, also loading stored info for each circuit, its
            // feeding equipment and that equipment's graphic. Any of these stays null when the
            // circuit, equipment or graphic is absent. The infos are passed by ref to the helpers
            // below and saved together after the feeder loops.
            ElectricalSystem csNew1 = null;
            ElectricalSystem csNew2 = null;
            FindUpstreamCircuits(
                fiPanelModel2,
                out csNew1,
                out csNew2);
            FamilyInstance fi_panelEquipment_new1 = null;
            FamilyInstance fiGraphic_new1 = null;
            DMElementInfo di_panelEquipment_new1 = null;
            DMElementInfo diGraphic_new1 = null;
            DMElementInfo di_feeder_new1 = null;
            if (csNew1 != null)
            {
                fi_panelEquipment_new1 = csNew1.BaseEquipment;
                di_feeder_new1 = ElementInfo.GetCircuitInfo(csNew1);
                if (fi_panelEquipment_new1 != null)
                {
                    fiGraphic_new1 = DeviceFromModel(
                        fi_panelEquipment_new1,
                        viewOneLine.Id);
                    di_panelEquipment_new1 = ElementInfo.GetPanelOrFamilyInstanceInfo(fi_panelEquipment_new1);
                    if (fiGraphic_new1 != null)
                    {
                        diGraphic_new1 = ElementInfo.GetOneLineInstanceDeviceInfo(fiGraphic_new1);
                    }
                }
            }
            FamilyInstance fi_panelEquipment_new2 = null;
            FamilyInstance fiGraphic_new2 = null;
            DMElementInfo di_panelEquipment_new2 = null;
            DMElementInfo diGraphic_new2 = null;
            DMElementInfo di_feeder_new2 = null;
            if (csNew2 != null)
            {
                fi_panelEquipment_new2 = csNew2.BaseEquipment;
                di_feeder_new2 = ElementInfo.GetCircuitInfo(csNew2);
                if (fi_panelEquipment_new2 != null)
                {
                    fiGraphic_new2 = DeviceFromModel(
                        fi_panelEquipment_new2,
                        viewOneLine.Id);
                    di_panelEquipment_new2 = ElementInfo.GetPanelOrFamilyInstanceInfo(fi_panelEquipment_new2);
                    if (fiGraphic_new2 != null)
                    {
                        diGraphic_new2 = ElementInfo.GetOneLineInstanceDeviceInfo(fiGraphic_new2);
                    }
                }
            }

            using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
            {
                transGroup.Start();
                using (Transaction trans = new Transaction(doc, commandName))
                {
                    trans.Start();

                    // The old element drops this graphic from OL_Device and the new element
                    // records it, so OL_Device lists agree with idOneLineDevice. The changes are
                    // held in memory and saved with the other infos later.
                    if (fiLinkedPanelOL != null)
                    {
                        DMElementInfo di_PanelModel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiLinkedPanelOL);
                        di_PanelModel.RemoveIdList(
                            "OL_Device",
                            fi_Panel.Id);
                        di_PanelModel.SaveDuringTransaction();
                    }

                    diPanel.SetId("idOneLineDevice", modelElementId);
                    DMElementInfo di_PanelModel2 = ElementInfo.GetPanelOrFamilyInstanceInfo(fiPanelModel2);
                    di_PanelModel2.SetIdList("OL_Device", fi_Panel.Id);

                    // These record whether an upstream feeder graphic existed on connection number
                    // 1, or on any other number. They decide which prompts follow the loops.
                    bool bUpstreamCircuit1Deleted = false;
                    bool bUpstreamCircuit2Deleted = false;
                    foreach (ElementId id in diPanel.GetIdList("Link_FeederUpstream"))
                    {
                        FamilyInstance fiUpstream =
                            doc.GetElement(id) as FamilyInstance;
                        if (fiUpstream == null)
                            continue;
                        DMElementInfo diUpstream =
                            ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiUpstream);
                        // Each pair names an id stored on the feeder graphic, and the list on that
                        // circuit which refers back to the graphic. For example, the circuit under
                        // idCircuit loses the graphic from its OL_Feeder list. This detaches the
                        // graphic from the old circuits before it is relinked.
                        List<Tuple<string, string>> listParams =
                            new List<Tuple<string, string>>();
                        listParams.Add(new Tuple<string, string>("idCircuit", "OL_Feeder"));
                        listParams.Add(new Tuple<string, string>("idPanelUpstream", "OL_Circuit"));
                        listParams.Add(new Tuple<string, string>("idDeviceDownstream", "OL_Feeder"));
                        foreach (Tuple<string, string> tupleParams in listParams)
                        {
                            ElectricalSystem circuit1 =
                                doc.GetElement(diUpstream.GetId(tupleParams.Item1)) as ElectricalSystem;
                            if (circuit1 != null)
                            {
                                DMElementInfo fiCircuit =
                                    ElementInfo.GetCircuitInfo(circuit1);
                                fiCircuit.RemoveIdList(tupleParams.Item2, fiUpstream.Id);
                                fiCircuit.SaveDuringTransaction();
                            }
                        }

                        // Connection number 1 is relinked to the new element's first upstream
                        // circuit. Any other value, not only 2, goes to the second. csNew1 or
                        // csNew2 is null when the new element has fewer feeders.
                        if (diUpstream.GetInt("iConnectionNumber") == 1)
                        {
                            bUpstreamCircuit1Deleted = true;
                            LinkCircuitUpstream(
                                fi_panelEquipment_new1,
                                fiUpstream,
                                csNew1,
                                ref diUpstream,
                                ref di_panelEquipment_new1,
                                ref di_feeder_new1);
                        }
                        else
                        {
                            bUpstreamCircuit2Deleted = true;
                            LinkCircuitUpstream(
                                fi_panelEquipment_new2,
                                fiUpstream,
                                csNew2,
                                ref diUpstream,
                                ref di_panelEquipment_new2,
                                ref di_feeder_new2);
                        }
                        // The feeder now points downstream to the new element, and that element
                        // lists the feeder graphic under OL_Feeder.
                        diUpstream.SetId("idDeviceDownstream", fiPanelModel2.Id);
                        di_PanelModel2.SetIdList("OL_Feeder", id);

                        // The graphic at the feeder's upstream end is reconciled with the graphic
                        // of the new feeding equipment. That graphic is null when the equipment is
                        // not drawn in this view.
                        FamilyInstance fiUpstreamLink =
                            doc.GetElement(diUpstream.GetId("Link_Upstream")) as FamilyInstance;
                        if (diUpstream.GetInt("iConnectionNumber") == 1)
                        {
                            FixUpstreamFeederLink(
                                fiUpstreamLink,
                                fiGraphic_new1,
                                ref diGraphic_new1,
                                ref diUpstream,
                                id);
                        }
                        else
                        {
                            FixUpstreamFeederLink(
                                fiUpstreamLink,
                                fiGraphic_new2,
                                ref diGraphic_new2,
                                ref diUpstream,
                                id);
                        }
                        diUpstream.SaveDuringTransaction();

                        //Partial transaction
                        trans.Commit();
                        // After commit, the same Transaction object is started again. The next
                        // feeder and the steps after the loop then run in a fresh transaction,
                        // still inside the group.
                        trans.Start();
                    }

                    // Downstream feeder graphics still attached here belong to the old element's
                    // circuits. One answer applies to all of them: 1 keeps each graphic but clears
                    // its Link_Upstream, and any other value erases each graphic.
                    if (diPanel.GetIdList("Link_FeederDownstream").Count > 0)
                    {
                        //trying to delete the feeders from a panel, ask what to do
                        int iRet = DMUtil.DoTaskDialog(
                            "Circuits from the selected panel exist on the single-line diagram.", "",
                            "Leave circuits on riser diagram",
                            "Erase circuits from riser diagram",
                            1, false);

                        foreach (ElementId id in diPanel.GetIdList("Link_FeederDownstream"))
                        {
                            FamilyInstance fiDownstream =
                                doc.GetElement(id) as FamilyInstance;
                            if (fiDownstream == null)
                                continue;
                            if (iRet == 1)
                            {
                                DMElementInfo diDownstream =
                                    ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiDownstream);
                                diDownstream.RemoveId("Link_Upstream");
                                diDownstream.SaveDuringTransaction();
                            }
                            else
                            {
                                ChangeLinkImpl_DeleteCircuitOneLine(fiDownstream);
                            }
                        }
                    }
                    // The list is emptied whichever answer was given, then rebuilt from the new
                    // element's circuits.
                    diPanel.ClearIdList("Link_FeederDownstream");

                    // Only for a panel: each feeder graphic of its assigned circuits that lies in
                    // this diagram view is linked under this graphic and receives that circuit's
                    // data. Feeder graphics owned by other views are skipped.
                    if (DistributionEquipment.IsPanel(fiPanelModel2))
                    {
                        MEPModel mepModel = fiPanelModel2.MEPModel;
                        if (mepModel != null)
                        {
                            foreach (ElectricalSystem circuit in mepModel.GetAssignedElectricalSystems())
                            {
                                DMElementInfo diCircuit = ElementInfo.GetCircuitInfo(circuit);
                                foreach (ElementId id in diCircuit.GetIdList("OL_Feeder"))
                                {
                                    FamilyInstance fiFeeder = doc.GetElement(id) as FamilyInstance;
                                    if (fiFeeder == null)
                                        continue;
                                    if (fiFeeder.OwnerViewId != viewOneLine.Id)
                                        continue;
                                    DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
                                    diFeeder.SetId("Link_Upstream", fi_Panel.Id);
                                    diFeeder.SaveDuringTransaction();
                                    diPanel.SetIdList("Link_FeederDownstream", fiFeeder.Id);
                                    TransferData(circuit, fiFeeder, false);
                                }
                            }
                        }
                    }
                    // Infos changed by the relinking helpers are saved once here. Null ones belong
                    // to circuits, equipment or graphics that do not exist.
                    if (di_panelEquipment_new1 != null)
                        di_panelEquipment_new1.SaveDuringTransaction();
                    if (di_panelEquipment_new2 != null)
                        di_panelEquipment_new2.SaveDuringTransaction();
                    if (diGraphic_new1 != null)
                        diGraphic_new1.SaveDuringTransaction();
                    if (diGraphic_new2 != null)
                        diGraphic_new2.SaveDuringTransaction();
                    if (di_feeder_new1 != null)
                        di_feeder_new1.SaveDuringTransaction();
                    if (di_feeder_new2 != null)
                        di_feeder_new2.SaveDuringTransaction();
                    diPanel.SaveDuringTransaction();
                    di_PanelModel2.SaveDuringTransaction();

                    // This runs after all link saves, so the graphic's stored links are already
                    // written when its data is copied from the new element.
                    TransferData(fiPanelModel2, fi_Panel, true);

                    //Ask about new circuits
                    List<ElectricalSystem> oldUpstream =
                        DistributionEquipment.FindFeeders(fiLinkedPanelOL);
                    List<ElectricalSystem> newUpstream =
                        DistributionEquipment.FindFeeders(fiPanelModel2);
                    bool bDeleteCircuit1ToNew = false;
                    bool bDeleteCircuit2ToNew = false;
                    // The old element was fed but the new one has no feeders. The user is asked
                    // only if a connection-1 feeder graphic existed. Answer 2 erases every
                    // upstream feeder graphic, whatever its connection number.
                    if (oldUpstream.Count > 0 && newUpstream.Count == 0)
                    {
                        if (bUpstreamCircuit1Deleted)
                        {
                            int iRet = DMUtil.DoTaskDialog(
                                "Circuits exists on the riser diagram to the selected equipment.", "The new panbel is not connected to anything.",
                                "Leave circuits on riser diagram",
                                "Erase circuits from riser diagram",
                                1, false);
                            if (iRet == 2)
                            {
                                foreach (ElementId id in diPanel.GetIdList("Link_FeederUpstream"))
                                {
                                    FamilyInstance fiUpstream =
                                        doc.GetElement(id) as FamilyInstance;
                                    if (fiUpstream == null)
                                        continue;
                                    ChangeLinkImpl_DeleteCircuitOneLine(fiUpstream);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise, connection 1 is decided on its own terms. If its graphic
                        // existed and the new feeding equipment is drawn, the user is asked only
                        // when that equipment differs from the old; for example, old fed from A
                        // and new fed from B. If the equipment is not drawn, the user may erase
                        // the graphic. If no graphic existed but feeding equipment exists, it is
                        // marked to be redrawn without asking.
                        if (bUpstreamCircuit1Deleted)
                        {
                            if (fiGraphic_new1 != null)
                            {
                                if (fi_panelEquipment_upstream1 != null &&
                                    fi_panelEquipment_upstream1.Id != fi_panelEquipment_new1.Id)
                                {
                                    int iRet = DMUtil.DoTaskDialog(
                                        "Circuit to the selected panel exists on the riser diagram.", "The new panel is connected to a different panel than the old panel.",
                                        "Leave circuit in current location",
                                        "Redraw circuit",
                                        1, false);
                                    if (iRet == 2)
                                    {
                                        bDeleteCircuit1ToNew = true;
                                    }
                                }
                            }
                            else
                            {
                                int iRet = DMUtil.DoTaskDialog(
                                    "Circuit to the selected panel exists on the riser diagram.", "The upstream panel for the new panel does not exist on the riser diagram.",
                                    "Leave circuit in current location",
                                    "Erase circuit",
                                    1, false);
                                if (iRet == 2)
                                {
                                    bDeleteCircuit1ToNew = true;
                                }
                            }
                        }
                        else
                        {
                            if (fi_panelEquipment_new1 != null)
                            {
                                bDeleteCircuit1ToNew = true;
                            }
                        }

                        // Connection 2 follows the same rules only when the new element has
                        // exactly two feeders. With any other count, if a second-connection
                        // graphic existed, the user may erase every graphic whose
                        // iConnectionNumber is 2.
                        if (newUpstream.Count == 2)
                        {
                            if (bUpstreamCircuit2Deleted)
                            {
                                if (fiGraphic_new2 != null)
                                {
                                    if (fi_panelEquipment_upstream2 != null &&
                                        fi_panelEquipment_upstream2.Id != fi_panelEquipment_new2.Id)
                                    {
                                        int iRet = DMUtil.DoTaskDialog(
                                            "Circuit to the selected panel exists on the riser diagram.", "The new panel is connected to a different panel than the old panel on circuit 2.",
                                            "Leave circuit 2 in current location",
                                            "Redraw circuit 2",
                                            1, false);
                                        if (iRet == 2)
                                        {
                                            bDeleteCircuit2ToNew = true;
                                        }
                                    }
                                }
                                else
                                {
                                    int iRet = DMUtil.DoTaskDialog(
                                        "Circuit to the selected panel exists on the riser diagram.", "The upstream panel for the new panel on circuit 2 does not exist on the riser diagram.",
                                        "Leave circuit 2 in current location",
                                        "Erase circuit 2",
                                        1, false);
                                    if (iRet == 2)
                                    {
                                        bDeleteCircuit2ToNew = true;
                                    }
                                }
                            }
                            else
                            {
                                if (fi_panelEquipment_new2 != null)
                                {
                                    bDeleteCircuit2ToNew = true;
                                }
                            }
                        }
                        else if (bUpstreamCircuit2Deleted)
                        {
                            int iRet = DMUtil.DoTaskDialog(
                                "Circuit 2 exists on the riser diagram to the panel.\nThe new panel does not have a second upstream connection.", "",
                                "Leave circuit 2 on riser diagram",
                                "Erase circuit 2 from riser diagram",
                                1, false);
                            if (iRet == 2)
                            {
                                foreach (ElementId id in diPanel.GetIdList("Link_FeederUpstream"))
                                {
                                    FamilyInstance fiUpstream =
                                        doc.GetElement(id) as FamilyInstance;
                                    if (fiUpstream == null)
                                        continue;
                                    DMElementInfo diUpstream =
                                        ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiUpstream);
                                    if (diUpstream.GetInt("iConnectionNumber") == 2)
                                    {
                                        ChangeLinkImpl_DeleteCircuitOneLine(fiUpstream);
                                    }
                                }
                            }
                        }
                    }

                    // Erases the connection-1 feeder graphics. Then, if the new feeding equipment
                    // is drawn, is not this same graphic, and a first feeder exists, it draws a
                    // feeder from that graphic to this panel graphic.
                    if (bDeleteCircuit1ToNew)
                    {
                        foreach (ElementId id in diPanel.GetIdList("Link_FeederUpstream"))
                        {
                            FamilyInstance fiUpstream =
                                doc.GetElement(id) as FamilyInstance;
                            if (fiUpstream == null)
                                continue;
                            DMElementInfo diUpstream =
                                ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiUpstream);
                            if (diUpstream.GetInt("iConnectionNumber") == 1)
                            {
                                ChangeLinkImpl_DeleteCircuitOneLine(fiUpstream);
                            }
                        }
                        if (fiGraphic_new1 != null)
                        {
                            if (fiGraphic_new1.Id != fi_Panel.Id &&
                                newUpstream.Count > 0)
                            {
                                // The transaction is committed before InsertFeeder and restarted
                                // after it, so no transaction from this object is open while
                                // InsertFeeder runs, though the group still is.
                                trans.Commit();
                                InsertFeeder(
                                    fiGraphic_new1,
                                    fi_Panel,
                                    false,
                                    newUpstream[0],
                                    false,
                                    false,
                                    false,
                                    viewOneLine,
                                    null,
                                    null);
                                trans.Start();
                            }
                        }
                    }

                    // The same steps for connection 2, using the second feeder from FindFeeders.
                    // It requires at least two feeders before drawing.
                    if (bDeleteCircuit2ToNew)
                    {
                        foreach (ElementId id in diPanel.GetIdList("Link_FeederUpstream"))
                        {
                            FamilyInstance fiUpstream =
                                doc.GetElement(id) as FamilyInstance;
                            if (fiUpstream == null)
                                continue;
                            DMElementInfo diUpstream =
                                ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiUpstream);
                            if (diUpstream.GetInt("iConnectionNumber") == 2)
                            {
                                ChangeLinkImpl_DeleteCircuitOneLine(fiUpstream);
                            }
                        }
                        //Figure out about circuit 2 and create circuit.
                        if (fiGraphic_new2 != null)
                        {
                            if (fiGraphic_new2.Id != fi_Panel.Id &&
                                newUpstream.Count > 1)
                            {
                                trans.Commit();
                                InsertFeeder(
                                    fiGraphic_new2,
                                    fi_Panel,
                                    false,
                                    newUpstream[1],
                                    false,
                                    false,
                                    false,
                                    viewOneLine,
                                    null,
                                    null);
                                trans.Start();
                            }
                        }
                    }

                    // The final commit closes the last restarted transaction before the group is
                    // assimilated.
                    trans.Commit();
                }
                transGroup.Assimilate();
            }
        }

        /// <summary>
        /// Returns the circuit's end-of-line graphic in the diagram view. An existing graphic is
        /// reused or retyped, and placed only when none exists. alreadyInserted is true only when
        /// an existing graphic already has the wanted family. bDisplayError is passed through to
        /// placement. Null is returned when no family or type name is resolved, or when placement
        /// fails.
        /// </summary>
        public static FamilyInstance InsertEndOfLineGraphicImpl(
            ElectricalSystem circuit,
            XYZ pInsertion,
            View viewOneLine,
            out bool alreadyInserted,
            ref bool bDisplayError)
        {
            string strPanel = "";
            string strType = "";
            strPanel = "SYVAREN SYMBOL EOL (Unspecified)";
            strType = "SYVAREN SYMBOL EOL (Unspecified)";
            // The out parameters supply the family and type names used for matching, retyping and
            // placement below.
            GetEndOfLineGraphicType(
                circuit,
                out strPanel,
                out strType);
            Document doc = circuit.Document;
            alreadyInserted = false;
            // Matching is by family name alone. A different type of the same family counts as
            // already inserted, and no parameters are rewritten in that case.
            FamilyInstance fi = GetEOLDevice(circuit, viewOneLine.Id);
            if (fi != null)
            {
                if (fi.Symbol.FamilyName == strPanel)
                {
                    alreadyInserted = true;
                    return fi;
                }
                else
                {
                    //change family to what is selected
                    UpdateGraphicFamily(fi, strPanel, strType);

                    // The parameter update is skipped when the element cannot be modified. The
                    // commit is tied to the flag returned by the start call, so it only closes a
                    // transaction this call opened.
                    if (fi.CanModifyOrReport())
                    {
                        using (Transaction trans = new Transaction(doc, "Transferred data to riser diagram"))
                        {
                            bool bStartedT = trans.StartIfModifiable(doc);
                            InitOneLineEOLInstance(fi, -1, strPanel);
                            // The label is rewritten from the circuit each time the family is
                            // changed, so it matches the circuit's current end-of-line device.
                            DMUtil.SetParam(fi, DMP.SYVAREN_EndOfLineLabel, Circuit.EndOfLine.GetEndOfLineDeviceLabel(circuit).ToString(), true);
                            trans.CommitIfStarted(doc, bStartedT);
                        }
                    }

                    return fi;
                }
            }
            else
            {
                // Without both a family name and a type name nothing can be placed, so no graphic
                // is created.
                if (strPanel == "" || strType == "")
                    return null;
                //insert end of line graphic
                fi = InsertGraphicFamilyAtPoint(strPanel, strType, pInsertion, viewOneLine, ref bDisplayError);
                // A failed or already deleted placement returns null, and no parameters are
                // written.
                if (fi == null || fi.IsValidObject == false)
                    return null;

                using (Transaction trans = new Transaction(doc, "Transferred data to riser diagram"))
                {
                    bool bStartedT = trans.StartIfModifiable(doc);
                    // set parameters
                    InitOneLineEOLInstance(
                        fi,
                        -1,
                        strPanel);
                    DMUtil.SetParam(fi, DMP.SYVAREN_EndOfLineLabel, Circuit.EndOfLine.GetEndOfLineDeviceLabel(circuit).ToString(), true);
                    trans.CommitIfStarted(doc, bStartedT);
                }
                return fi;
            }
        }

        /// <summary>
        /// Process-wide switches, both off by default. As statics, once set they hold for every
        /// document until reset.
        /// </summary>
        public static bool bAlwaysRerouteFeederOnRedraw = false;

        public static bool bSuppressShiftNeighborsOnRedraw = false;

        /// <summary>
        /// The instance setting decides unless it equals iDefault; in that case the family's
        /// setting for this type decides. Example: instance iDefault with the type set to iYes
        /// gives true. An instance value that is neither iDefault nor iYes gives false.
        /// </summary>
        public static bool DisplayDeviceOnRiserImpl(FamilyInstance fi)
        {
            DMElementInfo di = ElementInfo.GetFamilyInstanceInfo(fi);
            int i1 = di.GetInt(UIForm.InstanceFields.iShowOnOneLine);
            if (i1 == UIForm.FamilyFields.Values.iDefault)
            {
                DMElementInfo fi1 = ElementInfo.GetFamilyInfo(fi.Symbol.Family);
                // The family info keeps an integer under a key built from the type name. That
                // integer is then the first argument when reading the type's show-on-diagram
                // field.
                int i2 = fi1.GetInt(ElementInfo.DMFamily.TypeName(fi.Symbol.Name));
                int i3 = fi1.GetInt(i2, UIForm.FamilyFields.iShowOnOneLine);
                return i3 == UIForm.FamilyFields.Values.iYes;
            }
            else
            {
                return i1 == UIForm.FamilyFields.Values.iYes;
            }
        }

        public static void FeederPhaseUpdateSegmentImpl(
            FamilyInstance fiSegment,
            DMElementInfo info,
            Transaction transSub)
        {
        }

        #endregion Methods

        public static void AdjustPanelBusImpl(
            FamilyInstance fiOneLineDiagram,
            List<FeederOCPSegmentInfo> feederOCPInfoList,
            List<List<FamilyInstance>> feederList,
            View viewOneLine,
            Caches cache)
        {
        }
    }
}
