using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Selection;
using ZallaNix.UIForm;
using Newtonsoft.Json;

namespace ZallaNix;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ZallaNix.Customization;
using static DistributionEquipment;
using static DMUtil;
using Utilities.Extensions;
using Utilities.Shared;
using static OneLineDiagram;

public static partial class OneLineDiagram {
    public static bool CheckScale(Document doc) {
        var view = doc.ActiveView;
        // The dialog only appears when the scale is not 1:12 and the user has not opted out.
        // Otherwise the command proceeds.
        if (view.Scale != 12 && !UserOptions.OneLineIgnoreScale) {
            var td = new TaskDialog("ElectroBIM");
            td.TitleAutoPrefix = false;
            td.MainInstruction = "Scale Not Set Correctly";
            td.MainContent = "Scale set to 1:" + view.Scale + ".\n\nDefault " + ViewLabelName +
                             " diagram customization works best with the scale set to 1:12.";
            td.ExtraCheckBoxText = "Do not warn me about " + ViewLabelName + " diagram scale in the future.";
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Run Command");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel Command");
            td.CommonButtons = TaskDialogCommonButtons.None;
            // Cancel is the default, so pressing Enter or closing the dialog returns false.
            td.DefaultButton = TaskDialogResult.CommandLink2;
            var result = td.Show();

            if (TaskDialogResult.CommandLink1 == result) {
                // The opt-out is stored only when the user also chooses to run the command.
                // Ticking the box and cancelling does not save it.
                if (td.WasExtraCheckBoxChecked()) UserOptions.OneLineIgnoreScale = true;
                return true;
            }

            return false;
        }

        return true;
    }
    
    public static void InsertConnectionPoint(UIApplication uiapp, string commandName) {
        // OwnerFamily is null outside the family editor, so the category check only applies when a
        // family document is being edited.
        var categoryBeingEdited = uiapp.ActiveUIDocument.Document.OwnerFamily?.FamilyCategory;
        if (categoryBeingEdited != null && categoryBeingEdited.Id.GetIntValue() == (int)BuiltInCategory.OST_GenericAnnotation) {
            DMUtil.MessageBox("Connection points cannot be inserted into a Generic Annotation family.\n\nSingle-line graphics must be Detail Item families. To reuse this symbol, create a new family from the Detail Item template, load this Generic Annotation into it, and insert the connection points in the Detail Item family.");
            return;
        }

        InsertConnectionPointImpl(uiapp, commandName);
    }

    /// <summary>
    /// get feeder points at feeder segment insertion point and at feeder start point.
    /// feeder end point is insertionPoint + Length * unitvector, by definition.
    /// </summary>
    public static bool GetFeederPoints(FamilyInstance fi, out XYZ p1, out XYZ p2) {
        // Every return path below calls ClockE, so the timing calls stay paired.
        Clocks.ClockS(nameof(GetFeederPoints));
        if (fi is null || !fi.IsValidObject) {
            p1 = null;
            p2 = null;
            Clocks.ClockE(nameof(GetFeederPoints));
            return false;
        }

        p1 = DMUtil.InsertionPoint(fi);
        var para = fi.LookupParameter(SegmentLength);
        if (para == null) {
            p1 = null;
            p2 = null;
            Clocks.ClockE(nameof(GetFeederPoints));
            return false;
        }

        // The end point is the insertion point moved d along the instance rotation. For example,
        // with p1 at (0,0,0), rotation 0 and d = 2, p2 is (2,0,0).
        var d = para.AsDouble();
        var rotation = DMUtil.GetRotation(fi);
        p2 = DMUtil.Polar(p1, rotation, d);
        Clocks.ClockE(nameof(GetFeederPoints));
        return true;
    }

    /// <summary>
    /// Like GetFeederPoints but consults a caller-shared dictionary keyed on the
    /// segment's ElementId (as int). Each entry caches (p1, p2, bOk) so subsequent
    /// lookups for the same segment skip the geometry + parameter work. Callers
    /// should evict entries for segments they move (see EvictFromPointsCache).
    /// </summary>
    public static bool GetFeederPointsCached(
        FamilyInstance fi,
        Dictionary<int, (XYZ p1, XYZ p2, bool bOk)> cache,
        out XYZ p1, out XYZ p2) {
        p1 = null;
        p2 = null;
        if (fi is null || !fi.IsValidObject) return false;
        var key = fi.Id.GetIntValue();
        // A segment that failed once is cached with bOk false and keeps failing until it is
        // evicted. An invalid instance returns false without adding an entry.
        if (cache.TryGetValue(key, out var v)) {
            p1 = v.p1;
            p2 = v.p2;
            return v.bOk;
        }
        bool ok = GetFeederPoints(fi, out p1, out p2);
        // Both success and failure are stored, so a later call for the same id never recomputes
        // until an eviction removes the key.
        cache[key] = (p1, p2, ok);
        return ok;
    }

    /// <summary>
    /// Evict cached GetFeederPoints results for the segment at a changed index
    /// and its immediate neighbors. Callers pass the shared cache and their segment list.
    /// </summary>
    public static void EvictFromPointsCache(
        Dictionary<int, (XYZ p1, XYZ p2, bool bOk)> cache,
        List<FamilyInstance> segments, int iMoved) {
        if (segments is null) return;
        // Clears the moved index and one neighbour on each side, clamped to the list. For example,
        // iMoved = 0 in a three-item list clears indices 0 and 1 only.
        for (int i = iMoved - 1; i <= iMoved + 1; i++) {
            if (i < 0 || i >= segments.Count) continue;
            var seg = segments[i];
            // Null or deleted neighbours are skipped, so any entry already cached under their id
            // stays in the cache.
            if (seg is null || !seg.IsValidObject) continue;
            cache.Remove(seg.Id.GetIntValue());
        }
    }
    
    public static void FeederPhaseCommand(UIDocument uidoc, string sCommandName) {
        var doc = uidoc.Document;

        var fiSegment = SelectOneLineFeeder("Select segment on feeder to change:", uidoc);
        if (fiSegment is not { IsValidObject: true }) return;
        
        DMElementInfo info = ElementInfo.GetDocumentInfo(doc);
        var filenameFeederSegmentDefault = info.GetString("OLD_feeder_default_Fire");
        if (!FeederGraphics.Load(doc)) return;

        var selected = new SelectFromListModel();
        var vm = new SelectFromListViewModel(selected);

        var theList = new List<object>(LoadFamilySymbolList(filenameFeederSegmentDefault, doc));

        vm.TheList = theList;
        vm.ActiveItem = fiSegment.Symbol.Name;

        var dlg = new SelectFromList("Feeder Phase", "Segment Type", "FeederPhase", vm);
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        if (selected.Item is not string sType) return;

        using TransactionGroup tg = new TransactionGroup(doc, sCommandName);
        // Every change from here on sits in one group. An early return either rolls the group back
        // or leaves it un-assimilated, so nothing partial is kept.
        tg.Start();

        FamilySymbol? fsSegmentType = null;
        if (DefaultFeederSegmentFamily(doc) != sType) {
            fsSegmentType = LoadFamily(doc, filenameFeederSegmentDefault, sType,
                "\n\nTrying to load the default feeder segment.\n\n" +
                "Run the \"Project Options\" command.\nCheck the \"Default feeder segment graphic\" option.\n" +
                "Check the \"Default feeder segment type\" option.", true, true);
        } else {
            fsSegmentType = LoadFamily(doc, sType, "", true, false);
        }
        
        if (fsSegmentType is not { IsValidObject: true }) {
            tg.RollBack();
            return;
        }

        var featurePreviousFeederSegments = FeederFromFeederSegment(fiSegment);
        DMElementInfo infoFeederSegment = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);

        using (var trans = new Transaction(doc, "trans")) {
            trans.Start();

            foreach (var fi in featurePreviousFeederSegments) {
                DMElementInfo info1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);

                // The length is read before the symbol swap and written back after it, so a
                // default segment keeps its drawn length under the new type. If the parameter is
                // missing, 1 is used.
                if (GetIsDefaultSegment(fi)) {
                    double dHeight = 1;
                    var paraHeight = fi.LookupParameter(SegmentLength);
                    if (paraHeight != null) {
                        dHeight = paraHeight.AsDouble();
                    }

                    fi.Symbol = fsSegmentType;
                    DMUtil.SetParam(fi, SegmentLength, dHeight);
                } else {
                    // Non-default segments stay in their own family and take the type whose name
                    // matches the chosen one. If no type matches, the segment is left unchanged.
                    foreach (var id in fi.Symbol.Family.GetFamilySymbolIds()) {
                        if (doc.GetElement(id) is FamilySymbol fs) {
                            if (fs.Name == fsSegmentType.Name) {
                                fi.Symbol = fs;
                                FeederPhaseUpdateSegmentImpl(fi, info1, trans);
                            }
                        }
                    }
                }
            }

            trans.Commit();
        }
        tg.Assimilate();
    }
    
    /// <param name="dmType">Default is Elec Product for Single Line Graphic type selection</param>
    public static void AddModifyGraphic(UIApplication app, string CommandName, DMProduct dmType = DMProduct.Elec) {
        UIDocument uidoc = app.ActiveUIDocument;
        Document doc = uidoc.Document;
        var view = doc.ActiveView;
        FamilyInstance? fiEquipment = null;
        FamilyInstance? fiFeederSegment = null;

        if (dmType == DMProduct.Elec) {
            // Only the Elec product can return a feeder segment. Other products only allow a
            // device to be picked.
            if (!SelectOneLineElement("Select " + ViewLabelName + " diagram item to change graphic of:", uidoc,
                    out fiEquipment, out fiFeederSegment)) return;
        }
        else {
            string? errorMessage = null;
            if (dmType is not DMProduct.Elec) {
                errorMessage = "Element is not a valid selection.\n\nSelect a panel or device graphic.";
            }
            
            if (!SelectOneLineDevice("Select " + ViewLabelName + " diagram item to change graphic of:", uidoc,
                    out fiEquipment, errorMessage)) return;

            DMElementInfo infoDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiEquipment);
            // End-of-line devices with a resolvable primary circuit open the circuit editor
            // instead of the graphic dialog.
            if (infoDevice.GetBool("bEOL")) {
                ElementId cktId = infoDevice.GetId("PrimaryCircuit");
                if (doc.GetElement(cktId) is ElectricalSystem ckt) {
                    var clist = new List<ElectricalSystem> { ckt };
                    ZallaNix.UIForm.EditCircuits.EditCircuitCommandWithCircuitList(uidoc, "Circuit\nEdit", clist);
                    return;
                }
            }
        }

        if (fiEquipment is not null) {
            using TransactionGroup tg = new(doc, CommandName);
            tg.Start(); {

                var model = new EquipmentChangeFamilyModel(doc, dmType);
                model.SetFamily(fiEquipment);
                // The returns inside this block skip tg.Assimilate, so the group is disposed
                // without being kept.
                using (new Caches()) {
                    if (!model.Load()) {
                        return;
                    }

                    var viewModel = new ChangeFamilyViewModel(model);
                    var dialog = new OLD_ChangeFamily(viewModel);
                    if (!dialog.ShowDialog().GetValueOrDefault() || !viewModel.HasGraphicChanged) {
                        return;
                    }

                    // docForTypes may be null. Every use below either checks it or uses ?. on it,
                    // and the finally block closes it on every path.
                    var docForTypes = OpenProjectFile(model.SelectedGraphic.File, doc);

                    try {
                        FamilyInstance fiTag;

                        var typeFamilyInstance = LoadGraphic(docForTypes, model.SelectedGraphic.File, doc,
                            model.SelectedType, true, out fiTag);
                        if (typeFamilyInstance is not { IsValidObject: true }) {
                            docForTypes?.Close(false);
                            return;
                        }

                        using (Transaction trans = new Transaction(doc, "trans")) {
                            trans.Start();

                            fiEquipment.Symbol = typeFamilyInstance;
                            var info = ElementInfo.GetOneLineInstanceDeviceInfo(fiEquipment);
                            info.SetInt("Graphic_GroupId", model.SelectedGraphic.GroupId);
                            info.SetString("Graphic_File", model.SelectedGraphic.File);
                            info.SaveDuringTransaction();

                            trans.Commit();
                        }

                        FamilyInstance fiType;
                        fiType = DeviceModelFromOneLine(fiEquipment);
                        if (docForTypes is not null) {
                            var col = new FilteredElementCollector(docForTypes);
                            col.OfCategory(BuiltInCategory.OST_DetailComponents);
                            col.OfClass(typeof(FamilyInstance));
                            if (col.Count() != 0) {
                                // fiTag from LoadGraphic is replaced by the first detail item in
                                // the source document. That item is later used as the reference
                                // for tag offsets.
                                Element typeElement = col.First();
                                fiTag = typeElement as FamilyInstance;
                                if (fiTag != null) {
                                    using Transaction copyParameters = new Transaction(doc, "CopyParameters");
                                    copyParameters.Start();
                                    // Copying the parameters runs before TransferData, so any
                                    // values TransferData writes afterwards take precedence.
                                    CopySharedAndFamilyParameters(fiEquipment, fiTag);
                                    copyParameters.Commit();
                                }
                            }

                            using Transaction transs = new Transaction(doc, "TransferData");
                            transs.Start();

                            if (fiType is not null) {
                                TransferData(fiType, fiEquipment, true);
                            }

                            transs.Commit();

                            // Only non-Elec products record the chosen file and type on the model
                            // device.
                            if (dmType is not DMProduct.Elec) {
                                DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                                var settings = new GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings(docInfo,
                                    true);
                                SaveGraphicsToDevice(doc, settings, fiType, model.SelectedGraphic.File,
                                    model.SelectedType);
                            }

                            int iShowLabel = DoTaskDialog("Do you want to update the labels on the graphic?", "",
                                "Update labels", "Leave labels as they are", 1, false);
                            // Labels are replaced only when the dialog returns 1. Any other answer
                            // keeps the existing tags.
                            if (iShowLabel == 1) {
                                using (Transaction trans = new(doc, "trans")) {
                                    trans.Start();
                                    var list = fiEquipment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)));
                                    foreach (ElementId id in list) {
                                        Element element = doc.GetElement(id);
                                        if (element is IndependentTag dmTag && dmTag.IsValidObject)
                                        {
                                            try
                                            {
                                                // A tag that cannot be deleted is skipped so that
                                                // the rest are still removed.
                                                doc.Delete(id);
                                            }
                                            catch (ArgumentException)
                                            {
                                                // Continue
                                            }
                                        }
                                    }
                                    trans.Commit();
                                }
                                FilteredElementCollector fecFamilies = new(doc);
                                fecFamilies.OfClass(typeof(Family));
                                FilteredElementCollector fecPanelTypes = new(docForTypes);
                                fecPanelTypes.OfCategory(BuiltInCategory.OST_DetailComponentTags);
                                fecPanelTypes.OfClass(typeof(IndependentTag));
                                IndependentTag tagOriginal = null;
                                foreach (Element tag in fecPanelTypes) {
                                    tagOriginal = tag as IndependentTag;
                                    if (tagOriginal != null) {
                                        FamilySymbol fsLabel =
                                            (FamilySymbol) docForTypes.GetElement(
                                                GetParamId(tagOriginal, BuiltInParameter.ELEM_TYPE_PARAM));
                                        FamilySymbol? fsNew = LoadFamily(doc, fsLabel.Family.Name, fsLabel.Name, "", false,
                                            true);
                                        if (fsNew != null) {
                                            using Transaction trans = new(doc, "Insert Single-Line Graphic");
                                            trans.Start();
                                            // Each tag keeps its offset from the graphic in the
                                            // source document. For example, a source graphic at
                                            // (0,0,0) with its tag head at (1,2,0), and equipment
                                            // at (10,5,0), place the new tag at (11,7,0).
                                            CreateTag(doc, view.Id, fiEquipment, fsNew.Id,
                                                (DMUtil.InsertionPoint(fiEquipment) +
                                                 (tagOriginal.TagHeadPosition - DMUtil.InsertionPoint(fiTag))), tagOriginal);
                                            trans.Commit();
                                        }
                                    }
                                }
                            }

                            // This closes the file early. The finally block checks IsValidObject
                            // and catches errors, so closing it a second time is harmless.
                            docForTypes?.Close(false);
                        }
                        
                        // This runs even when docForTypes is null, as long as the graphic loaded.
                        AfterAddModifyGraphic(doc, fiType);
                    }
                    finally {
                        if (docForTypes is not null && docForTypes.IsValidObject) {
                            try {
                                docForTypes.Close(false);
                            } catch { /* may already be closed */ }
                        }
                    }
                }


                tg.Assimilate();
            }
        }
        else if (fiFeederSegment is not null) {
            InsertSegmentGraphic(fiFeederSegment, CommandName);
        }
    }
    
    private static void SaveGraphicsToDevice(Document doc, GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings settings, FamilyInstance device, string olGraphic, string olType)
    {
        if (doc != null && device != null && !string.IsNullOrEmpty(olGraphic))
        {
            string sRiserFamily = olGraphic;
            // A null type is stored as an empty string.
            string sType = olType ?? "";

            bool bPanel = DistributionEquipment.IsFirePanel(device);
            DMElementInfo info;
            if (bPanel)
            {
                info = ElementInfo.GetPanelInfo(device);
            }
            else
            {
                info = ElementInfo.GetFamilyInstanceInfo(device);
            }

            int iValue = OneLineFieldValue.iCustom;

            using Transaction trans = new(doc, "Set " + device.Name + " one-line graphics");
            // The values are set whether or not this call started a transaction. Committing
            // happens only if it did.
            bool bTrans = trans.StartIfModifiable(doc);
            info.SetInt(OneLineFieldName.iRiserFamily0, iValue);
            info.SetString(OneLineFieldName.sRiserFamily0, sRiserFamily);
            info.SetString(OneLineFieldName.sRiserType0, sType);
            info.SaveDuringTransaction();

            if (bTrans)
            {
                trans.CommitIfStarted(doc, true);
            }
        }
    }
    
    private static void AfterAddModifyGraphic(Document doc, FamilyInstance fiDevice) {
        if (fiDevice is not { IsValidObject : true } || doc is null) return;

        // Devices without circuits return here, so neither loop runs.
        ISet<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuits = fiDevice.MEPModel.GetElectricalSystems();
        if (circuits == null || circuits.Count == 0) {
            return;
        }

        bool bTrans;
        using (Transaction trans = new Transaction(doc, "Update circuit after modifying riser graphic")) {
            bTrans = trans.StartIfModifiable(doc);
            // Circuit data is updated in one transaction before any one-line item is redrawn.
            foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem circuit in circuits) {
                DistributionEquipment.UpdateCircuit(circuit);
            }
            trans.CommitIfStarted(doc, bTrans);
        }

        // bTrans is shared by reference across all circuits, so each call can see what the
        // previous one did with it.
        bTrans = true;
        foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem circuit in circuits) {
            UpdateCircuitOnOneLine(doc.ActiveView, circuit, ref bTrans);
        }
    }

    internal static void RemoveFeederLinks(FamilyInstance fiFeederOneLine) {
        Document doc = fiFeederOneLine.Document;
        DMElementInfo infoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederOneLine);
        using var trans = new Transaction(doc, "RemovingFeverLinkData");
        trans.Start();
        var links = infoFeeder.GetIdList("Link_Feeder");
        // The feeder item is processed along with its linked items, so its own data is cleared
        // too.
        links.Add(fiFeederOneLine.Id);
        FamilyInstance? fiDeviceDownstream = DownStreamDeviceModelFromFeeder(fiFeederOneLine);
        DMElementInfo? infoDevice = null;
        if (fiDeviceDownstream is not null)
            infoDevice = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDeviceDownstream);

        DMElementInfo? infoDeviceDownstreamOneLine = null;
        if (infoFeeder.TryGetId("Link_Downstream", out ElementId idDeviceDownstreamOneLine)) {
            if (doc.GetElement(idDeviceDownstreamOneLine) is FamilyInstance fiDeviceDownstreamOneLine)
                infoDeviceDownstreamOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDeviceDownstreamOneLine);
        }

        var fiDeviceUpstream = UpStreamDeviceModelFromFeeder(fiFeederOneLine);
        DMElementInfo? infoDeviceUpstream = null;
        if (fiDeviceUpstream is not null) infoDeviceUpstream = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDeviceUpstream);

        DMElementInfo? infoDeviceUpstreamOneLine = null;
        if (infoFeeder.TryGetId("Link_Upstream", out ElementId idDeviceUpstreamOneLine)) {
            if (doc.GetElement(idDeviceUpstreamOneLine) is FamilyInstance fiDeviceUpstreamOneLine)
                infoDeviceUpstreamOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDeviceUpstreamOneLine);
        }

        var ckt = CircuitModelFromOneLine(fiFeederOneLine);
        DMElementInfo? infoCircuit = null;
        if (ckt is not null) infoCircuit = ElementInfo.GetCircuitInfo(ckt);

        foreach (var idLink in links) {
            // Ids that no longer resolve to a family instance are skipped, so they stay in the
            // other items' lists.
            if (doc.GetElement(idLink) is not FamilyInstance fiLink || !fiLink.IsValidObject) continue;

            // Each link id is removed from every related list: the model device, both one-line
            // neighbours, the upstream equipment and the circuit.
            infoDevice?.RemoveIdList("OL_Feeder", idLink);
            infoDevice?.SaveDuringTransaction();
            infoDeviceDownstreamOneLine?.RemoveIdList("Link_Feeder", idLink);
            infoDeviceDownstreamOneLine?.SaveDuringTransaction();
            infoDeviceUpstream?.RemoveIdList("OL_Feeder", idLink);
            infoDeviceUpstream?.SaveDuringTransaction();
            infoDeviceUpstreamOneLine?.RemoveIdList("Link_Feeder", idLink);
            infoDeviceUpstreamOneLine?.SaveDuringTransaction();
            infoCircuit?.RemoveIdList("OL_Feeder", idLink);
            infoCircuit?.SaveDuringTransaction();

            var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiLink);
            // The link's own record is emptied only after the references to it have been removed.
            info.Clear();
            info.SaveDuringTransaction();
        }

        trans.Commit();
    }

    public static void ChangeLink(ExternalCommandData commandData, string commandName) {
        ChangeLinkImpl(commandData, commandName);
    }

    private static void ChangeLinkImpl_DeleteCircuitOneLine(FamilyInstance fiCircuitOneLine) {
        Document doc = fiCircuitOneLine.Document;
        ElementId idView = fiCircuitOneLine.OwnerViewId;
        DMElementInfo infoFeederOneLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiCircuitOneLine);
        ElementId idCircuitOld = infoFeederOneLine.GetId("idCircuit");
        // If the stored circuit no longer exists, nothing is deleted.
        if (doc.GetElement(idCircuitOld) is not ElectricalSystem cktOld) return;
        
        var infoOldCircuit = ElementInfo.GetCircuitInfo(cktOld);
        // This gathers every one-line item the circuit records: feeders, branch circuits and
        // devices.
        var circuitOneLineIds = infoOldCircuit.GetIdList("OL_Feeder");
        circuitOneLineIds.AddRange(infoOldCircuit.GetIdList("OL_BranchCircuit"));
        circuitOneLineIds.AddRange(infoOldCircuit.GetIdList("OL_Device"));

        using Transaction transDelete = new Transaction(doc, "Delete circuit from riser diagram");
        bool bTransDelete = transDelete.StartIfModifiable(doc);
        foreach (var id in circuitOneLineIds) {
            if (doc.GetElement(id) is not FamilyInstance fiODevice)
            {
                continue;
            }

            // Only items in the same view as the given item are deleted. The circuit's items in
            // other views are kept.
            if (fiODevice.OwnerViewId != idView)
            {
                continue;
            }
            doc.Delete(id);
        }
        transDelete.CommitIfStarted(doc, bTransDelete);
    }

    public static void LinkCircuitUpstream(FamilyInstance? fiPanelUpstreamModel, FamilyInstance? fiFeederSegmentOneLine, ElectricalSystem circuitNew,
        ref DMElementInfo infoFeederOneLine, ref DMElementInfo infoPanelUpstreamModel, ref DMElementInfo infoCircuitModel) {
        // These calls change the info objects but never save them. The caller must save them
        // inside its transaction.
        if (fiPanelUpstreamModel is not null) {
            infoFeederOneLine.SetId("idPanelUpstream", fiPanelUpstreamModel.Id);
            // fiFeederSegmentOneLine must not be null whenever a panel or circuit is passed.
            infoPanelUpstreamModel.SetIdList("OL_Circuit", fiFeederSegmentOneLine.Id);
        }
        else {
            infoFeederOneLine.RemoveId("idPanelUpstream");
        }

        // A null circuit removes the stored circuit id, which unlinks the item.
        if (circuitNew is not null) {
            infoFeederOneLine.SetId("idCircuit", circuitNew.Id);
            infoCircuitModel.SetIdList("OL_Feeder", fiFeederSegmentOneLine.Id);
            TransferData(circuitNew, fiFeederSegmentOneLine, false);
        }
        else {
            infoFeederOneLine.RemoveId("idCircuit");
        }
    }
    
    public static void FindUpstreamCircuits(FamilyInstance fiModelOld, out ElectricalSystem? feeder1Old,
        out ElectricalSystem? feeder2Old) {
        feeder1Old = null;
        feeder2Old = null;
        // Both outputs stay null for a null element.
        if (fiModelOld is not null) {
            if (IsPanel(fiModelOld)) {
                var feeders = FindFeeders(fiModelOld);
                // For a panel, only the first two feeders are returned. Any further feeders are
                // ignored.
                if (feeders.Count > 0) {
                    feeder1Old = feeders[0];
                    if (feeders.Count > 1) {
                        feeder2Old = feeders[1];
                    }
                }
            }
            else {
                var circuits = fiModelOld.MEPModel;
                if (circuits is not null) {
                    foreach (var ckt in circuits.GetElectricalSystems()) {
                        // For a non-panel, the first circuit connected to base equipment is used.
                        // A second output is never set.
                        if (ckt.CircuitType == CircuitType.Circuit && ckt.BaseEquipment is not null) {
                            feeder1Old = ckt;
                            break;
                        }
                    }
                }
            }
        }
    }

    public static void FixUpstreamFeederLink(FamilyInstance linkUpstreamOld, FamilyInstance fiOneLineUpstreamNew, ref DMElementInfo infoOneLineUpstreamNew,
            ref DMElementInfo infoFeeder, ElementId idFeederUpstreamOneLine)
    {
        // The old upstream item is saved here. The new upstream item and the feeder are only
        // modified, so the caller must save them.
        if (linkUpstreamOld is not null) {
            DMElementInfo oneLineUpstreamInfoOld = ElementInfo.GetOneLineInstanceDeviceInfo(linkUpstreamOld);
            oneLineUpstreamInfoOld.RemoveIdList("Link_FeederDownstream", idFeederUpstreamOneLine);
            oneLineUpstreamInfoOld.SaveDuringTransaction();
        }

        // With no new upstream item, the feeder's upstream link is removed rather than left
        // pointing at the old one.
        if (fiOneLineUpstreamNew is not null) {
            infoOneLineUpstreamNew.SetIdList("Link_FeederDownstream", idFeederUpstreamOneLine);
            infoFeeder.SetId("Link_Upstream", fiOneLineUpstreamNew.Id);
        } else {
            infoFeeder.RemoveId("Link_Upstream");
        }
    }
}
