/*
 * Finds one-line feeder instances by following id lists stored in element info records:
 * Link_FeederUpstream on a one-line device, OL_Feeder on a model element or circuit, and
 * Link_Feeder on a feeder segment. It filters them by connection number, circuit id, upstream
 * device or owner view. Those lookups serve deletion, redraw and move commands.
 * InsertSegmentGraphic prompts for a graphic, optionally splits the segment, loads symbols through
 * a keyed cache and swaps the instance's symbol inside one transaction group. FeederOffset moves a
 * segment and drags or bridges connected segments by matching endpoints, committing and restarting
 * the caller's transaction as it goes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Deletes feeder graphics for one connection of a downstream device, reaching them from
        /// the one-line device, the model element, or both when both are given. A null circuit
        /// matches any circuit. Document.Delete needs an open transaction, so the caller must
        /// supply one.
        /// </summary>
        public static void DeleteFeeder(FamilyInstance fiDownstreamOneLine, FamilyInstance fiDownstreamModel, ElementId idViewOneLine, int iConnectionNumber, ElectricalSystem circuit = null)
        {
            // One-line side: feeders are read from the device's Link_FeederUpstream list, and ids
            // that no longer resolve to a FamilyInstance are skipped.
            if (fiDownstreamOneLine != null)    // from oneline to model
            {
                Document doc = fiDownstreamOneLine.Document;
                DMElementInfo di = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
                List<ElementId> idFeederList = di.GetIdList("Link_FeederUpstream");
                foreach (ElementId idFeeder in idFeederList)
                {
                    FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                    if (fi != null)
                    {
                        DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        // A feeder is removed only when its stored connection number matches and,
                        // if a circuit is given, its stored idCircuit matches too. For example,
                        // connection 2 with a null circuit removes every connection-2 feeder in
                        // the list, whatever its circuit.
                        if (diFeeder.GetInt("iConnectionNumber") == iConnectionNumber)
                        {
                            if (circuit == null || diFeeder.GetId("idCircuit") == circuit.Id)
                            {
                                doc.Delete(idFeeder);
                            }
                        }
                    }
                }
            }
            // Model side: runs independently of the branch above, so a feeder reachable both ways
            // is looked up twice.
            if (fiDownstreamModel != null)
            {
                Document doc = fiDownstreamModel.Document;
                DMElementInfo di = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamModel);
                List<ElementId> idFeederList = di.GetIdList("OL_Feeder");
                foreach (ElementId idFeeder in idFeederList)
                {
                    FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                    // The model element's OL_Feeder list is checked against owner view, so only
                    // graphics drawn in idViewOneLine are touched and feeders in other views stay.
                    if (fi != null && fi.OwnerViewId != null && fi.OwnerViewId == idViewOneLine)
                    {
                        DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        if (diFeeder.GetInt("iConnectionNumber") == iConnectionNumber)
                        {
                            if (circuit == null || diFeeder.GetId("idCircuit") == circuit.Id)
                            {
                                doc.Delete(idFeeder);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the feeders in the device's Link_FeederUpstream list whose stored idCircuit
        /// equals idCircuit. The result is empty when none match. fiDownstreamOneLine is
        /// dereferenced and must not be null.
        /// </summary>
        public static List<FamilyInstance> FeederFromDeviceOneLine(FamilyInstance fiDownstreamOneLine, ElementId idCircuit)
        {
            Document doc = fiDownstreamOneLine.Document;
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            DMElementInfo di = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
            List<ElementId> idFeederList = di.GetIdList("Link_FeederUpstream");
            foreach (ElementId idFeeder in idFeederList)
            {
                FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                if (fi != null)
                {
                    DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    // Comparison is on ElementId, so a feeder whose record holds no circuit id
                    // only matches when idCircuit compares equal to that stored value.
                    if (diFeeder.GetId("idCircuit") == idCircuit)
                    {
                        feeders.Add(fi);
                    }
                }
            }
            return feeders;
        }

        /// <summary>
        /// Same walk as the circuit overload, but the filter is the stored iConnectionNumber, so
        /// feeders of every circuit on that connection are returned.
        /// </summary>
        public static List<FamilyInstance> FeederFromDeviceOneLine(FamilyInstance fiDownstreamOneLine, int iConnectionNumber)
        {
            Document doc = fiDownstreamOneLine.Document;
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            DMElementInfo di = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
            List<ElementId> idFeederList = di.GetIdList("Link_FeederUpstream");
            foreach (ElementId idFeeder in idFeederList)
            {
                FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                if (fi != null)
                {
                    DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    if (diFeeder.GetInt("iConnectionNumber") == iConnectionNumber)
                    {
                        feeders.Add(fi);
                    }
                }
            }
            return feeders;
        }

        /// <summary>
        /// Same walk again, keeping the feeders whose stored Link_Upstream id equals the given
        /// upstream device, so the result is the feeder graphics drawn between these two devices.
        /// </summary>
        public static List<FamilyInstance> FeederFromDeviceOneLine(FamilyInstance fiDownstreamOneLine, FamilyInstance fiUpstreamOneLine)
        {
            Document doc = fiDownstreamOneLine.Document;
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            DMElementInfo di = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamOneLine);
            List<ElementId> idFeederList = di.GetIdList("Link_FeederUpstream");
            foreach (ElementId idFeeder in idFeederList)
            {
                FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                if (fi != null)
                {
                    DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    // fiUpstreamOneLine is dereferenced for each resolved feeder, so a null
                    // upstream device fails only once the list holds a live feeder.
                    if (diFeeder.GetId("Link_Upstream") == fiUpstreamOneLine.Id)
                    {
                        feeders.Add(fi);
                    }
                }
            }
            return feeders;
        }

        /// <summary>
        /// Resolves the id and delegates. An id that is not a FamilyInstance becomes null, and the
        /// overload below then returns an empty list.
        /// </summary>
        public static List<FamilyInstance> FeederFromDeviceModel(Document doc, ElementId idDownstreamModel, int iConnectionNumber, ElementId idViewToCheckOn)
        {
            FamilyInstance fi = doc.GetElement(idDownstreamModel) as FamilyInstance;
            return FeederFromDeviceModel(fi, iConnectionNumber, idViewToCheckOn);
        }

        /// <summary>
        /// Null-tolerant: a null model element yields an empty list. Otherwise it keeps OL_Feeder
        /// entries owned by idViewToCheckOn that carry the given connection number.
        /// </summary>
        public static List<FamilyInstance> FeederFromDeviceModel(FamilyInstance fiDownstreamModel, int iConnectionNumber, ElementId idViewToCheckOn)
        {
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            if (fiDownstreamModel != null)
            {
                Document doc = fiDownstreamModel.Document;
                DMElementInfo di = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamModel);
                List<ElementId> idFeederList = di.GetIdList("OL_Feeder");
                foreach (ElementId idFeeder in idFeederList)
                {
                    FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                    // Unlike FeederFromCircuit, there is no null shortcut for the view here: a
                    // feeder is kept only when its owner view equals idViewToCheckOn.
                    if (fi != null && fi.OwnerViewId != null && fi.OwnerViewId == idViewToCheckOn)
                    {
                        DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        if (diFeeder.GetInt("iConnectionNumber") == iConnectionNumber)
                        {
                            feeders.Add(fi);
                        }
                    }
                }
            }
            return feeders;
        }

        /// <summary>
        /// Reads the circuit's own OL_Feeder list rather than a device's, so it finds every feeder
        /// graphic drawn for that circuit.
        /// </summary>
        public static List<FamilyInstance> FeederFromCircuit(ElectricalSystem esCircuit, ElementId idViewToCheckOn)
        {
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            if (esCircuit != null)
            {
                Document doc = esCircuit.Document;
                DMElementInfo di = ElementInfo.GetCircuitInfo(esCircuit);
                List<ElementId> idFeederList = di.GetIdList("OL_Feeder");
                foreach (ElementId idFeeder in idFeederList)
                {
                    FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                    if (fi != null)
                    {
                        // A null idViewToCheckOn disables the view filter, and feeders from every
                        // view are returned.
                        if (idViewToCheckOn == null || fi.OwnerViewId == idViewToCheckOn)
                        {
                            feeders.Add(fi);
                        }
                    }
                }
            }
            return feeders;
        }

        /// <summary>
        /// Returns the FeederGraphicSegment's feederInstance, along with all of 
        /// its connected upstream and downstream segments.
        /// </summary>
        public static List<FamilyInstance> FeederFromFeederSegment(FamilyInstance fiFeederSegment)
        {
            // The segment must be non-null, since its Document and info are read before any check.
            Document doc = fiFeederSegment.Document;
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            // The segment itself is always the first entry; callers such as FeederOffset skip it
            // by comparing ids.
            feeders.Add(fiFeederSegment);
            DMElementInfo di = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeederSegment);
            // Link_Feeder ids are added without filtering by view or circuit, and only ids that
            // still resolve to a FamilyInstance are included.
            List<ElementId> idFeederList = di.GetIdList("Link_Feeder");
            foreach (ElementId idFeeder in idFeederList)
            {
                FamilyInstance fi = doc.GetElement(idFeeder) as FamilyInstance;
                if (fi != null)
                {
                    feeders.Add(fi);
                }
            }
            return feeders;
        }

        /// <summary>
        /// Shows the change-family dialog for a feeder segment and reports the chosen graphic file,
        /// type and group id. It returns true only when the model loads, the dialog is accepted and
        /// a graphic is selected.
        /// </summary>
        public static bool SelectFeederGraphic(Document doc, FamilyInstance fiSegment, out string sFamily, out string sType, out int iGroupId)
        {
            using (Caches c = new Caches())
            {
                // The outs are reset first so they hold defined values on every return path,
                // including the early false returns.
                sFamily = "";
                sType = "";
                iGroupId = 0;
                FeederChangeFamilyModel model = new FeederChangeFamilyModel(doc);
                model.SetFamily(fiSegment);
                // If the family model cannot load, the method returns false before any dialog is
                // shown.
                if (!model.Load())
                {
                    return false;
                }

                ChangeFamilyViewModel viewmodel = new ChangeFamilyViewModel(model);

                OLD_ChangeFamily form = new OLD_ChangeFamily(viewmodel);

                // ShowDialog returns a nullable bool; comparing with true treats both false and a
                // null result as a cancel.
                if (form.ShowDialog() != true)
                {
                    return false;
                }

                // An accepted dialog with no selected graphic still returns false, leaving the
                // empty defaults in the outs.
                if (model.SelectedGraphic != null)
                {
                    sFamily = model.SelectedGraphic.File;
                    sType = model.SelectedType;
                    iGroupId = model.SelectedGraphic.GroupId;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Lets the user replace or add a graphic on a feeder segment. It chooses the graphic,
        /// optionally splits the segment, loads the label and breaker symbols, and swaps the symbol
        /// while keeping the segment length and symbol location. All of this runs in one
        /// transaction group named after the command, so it forms a single undoable step.
        /// </summary>
        public static void InsertSegmentGraphic(FamilyInstance fiGraphic, string commandName)
        {
            Document doc = fiGraphic.Document;
            Autodesk.Revit.DB.View view = doc.ActiveView;
            string origFamilyName = fiGraphic.Symbol.FamilyName;
            string origTypeName = fiGraphic.Symbol.Name;
            FeederGraphicSegment feederSegment = new FeederGraphicSegment(fiGraphic);
            bool bSplit = false;
            string file = "";
            string type = "";
            // -1 marks that no graphic group has been chosen; it feeds the symbol-location
            // decision further down.
            int iGroupId = -1;
            // The early returns below leave the using block without Assimilate or RollBack, so the
            // group is only disposed.
            using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
            {
                transGroup.Start();
                // see if we need to override
                #region Check if the selected segment is default

                if (feederSegment.IsDefaultSegment)
                {
                    // A default segment goes straight to the picker, and a cancelled pick ends the
                    // command. A successful pick clears the default flag and records the chosen
                    // file and group.
                    if (!SelectFeederGraphic(doc, fiGraphic, out file, out type, out iGroupId))
                        return;
                    else
                    {
                        feederSegment.IsDefaultSegment = false;
                        feederSegment.UpdateIsDefaultSegment(file, iGroupId);
                    }
                }
                else
                {
                    // asked user to overwrite existing or create new segment
                    int index = DMUtil.DoTaskDialog("Selected segment already has a graphic.", fiGraphic.Symbol.FamilyName + " : " + fiGraphic.Symbol.Name, "Replace existing graphic", "Add an additional graphic", 1, true);
                    // The dialog's second option, adding a graphic, sets bSplit so the segment is
                    // split before the symbol change. The first option replaces the graphic in
                    // place, and any other result, such as closing the dialog, ends the command.
                    if (index == 2)
                    {
                        bSplit = true;
                        if (!SelectFeederGraphic(doc, fiGraphic, out file, out type, out iGroupId))
                            return;
                        else
                        {
                            feederSegment.IsDefaultSegment = false;
                            feederSegment.UpdateIsDefaultSegment(file, iGroupId);
                        }
                    }
                    else if (index == 1)
                    {
                        if (!SelectFeederGraphic(doc, fiGraphic, out file, out type, out iGroupId))
                            return;
                        else
                        {
                            feederSegment.IsDefaultSegment = false;
                            feederSegment.UpdateIsDefaultSegment(file, iGroupId);
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                #endregion
                // if the line needs to split (new family is multi element and selected instance is already assigned and has a graphic)
                if (bSplit)
                {
                    XYZ v = null;
                    FamilyInstance node;
                    // When the split yields a new node instance, the graphic is applied to that
                    // piece instead of the selected one, so the existing graphic stays on the
                    // remainder.
                    if (SplitSegment(fiGraphic, view, ref v, out node))
                    {
                        if (node != null)
                        {
                            fiGraphic = node;
                        }
                    }
                }
                FamilySymbol fsOCP = null;
                // The variable named dSymbolLocation actually holds the SegmentLength parameter,
                // defaulting to 1.0 when absent. It is written back around the symbol swap so the
                // length read here survives the type change.
                double dSymbolLocation = 1.0;
                Parameter p = fiGraphic.LookupParameter(SegmentLength);
                if (p != null)
                {
                    dSymbolLocation = p.AsDouble();
                }
                // The current SymbolLocation is captured before the swap so an existing symbol
                // position can be restored afterwards.
                double dSym = 0;
                Parameter param = fiGraphic.LookupParameter(SymbolLocation);
                if (param != null)
                {
                    dSym = param.AsDouble();
                }
                bool bLoadedDefault = false;
                FamilySymbol fsLabel;
                // Choosing the NoneFile entry loads the default segment graphic. That symbol is
                // later matched to the current instance's type, and no breaker symbol is loaded.
                if (file == FeederGraphics.NoneFile)
                {
                    fsLabel = LoadDefaultFeederSegmentGraphic(doc, true);
                    bLoadedDefault = true;
                }
                else
                {
                    LoadFeederSegmentGraphic(file, type, doc, out fsLabel, out fsOCP, true);
                }
                // replace current feeder graphic with new one

                if (fsLabel != null)
                {
                    // This transaction runs only when a label symbol was obtained; otherwise the
                    // else branch rolls back the whole group, discarding the default-flag update
                    // and any split.
                    using (Transaction transNew = new Transaction(doc))
                    {
                        transNew.Start("Grouped");
                        DMUtil.SetParam(fiGraphic, SegmentLength, dSymbolLocation);

                        if (bLoadedDefault)
                        {
                            // A default symbol is first matched to the instance's existing type
                            // before being assigned.
                            fsLabel = MatchFamilySymbolType(fsLabel, fiGraphic);

                        }
                        fiGraphic.Symbol = fsLabel;
                        DMUtil.SetParam(fiGraphic, SegmentLength, dSymbolLocation);
                        // Location rule: a non-zero previous location is reapplied. Otherwise, on
                        // a split, with no group (-1), or with a group index past the end of
                        // FeederGraphics.GroupList, the symbol is centred at half the length read
                        // above. For example, a length of 4.0, dSym 0 and bSplit true gives
                        // InitSymbolLocation(…, 2.0), which only moves the symbol forward.
                        if (dSym != 0)
                        {
                            InitSymbolLocation(fiGraphic, dSym, transNew);
                        }
                        else if (bSplit || iGroupId == -1 || FeederGraphics.GroupList.Count < iGroupId + 1)
                        {
                            InitSymbolLocation(fiGraphic, dSymbolLocation / 2, transNew);
                        }
                        SetVertical(fiGraphic, transNew);
                        SetIsDefaultSegment(fiGraphic, bLoadedDefault, file, iGroupId);
                        transNew.Commit();
                        // The breaker label is inserted after this transaction commits, still
                        // inside the transaction group, using the fsOCP returned by the loader.
                        InsertBreakerLabel(fiGraphic, fsOCP, view.Id);
                    }
                    // Assimilate merges every transaction started under the group into one undo
                    // entry named commandName.
                    transGroup.Assimilate();
                }
                else
                {
                    transGroup.RollBack();
                }
            }
        }

        /// <summary>
        /// Loads a feeder segment graphic's breaker symbol and label symbol into doc, returning
        /// nulls when sGraphic is empty. Results are cached under the key "graphic:type", so later
        /// calls with the same pair skip opening the file.
        /// </summary>
        public static void LoadFeederSegmentGraphic(string sGraphic, string sOCPType, Document doc, out FamilySymbol fsOCP, out FamilySymbol fsLabel, bool bDisplayWarning)
        {
            fsOCP = null;
            fsLabel = null;
            if (sGraphic == "") { return; }
            // A cache hit returns the stored pair directly, including pairs whose entries were
            // stored as null.
            if (FeederSegmentGraphicCache != null && FeederSegmentGraphicCache.TryGetValue(sGraphic + ":" + sOCPType, out Tuple<FamilySymbol, FamilySymbol> c))
            {
                fsOCP = c.Item1;
                fsLabel = c.Item2;
            }
            else
            {
                // On a miss the graphic's project file is opened as a separate document.
                // LoadGraphic brings in the breaker symbol, and the label family is copied by name
                // from the first tag found.
                Document docThis = OpenProjectFile(sGraphic, doc);
                try
                {
                    fsOCP = LoadGraphic(docThis, sGraphic, doc, sOCPType, bDisplayWarning);
                    if (docThis != null)
                    {
                        FilteredElementCollector lc = new FilteredElementCollector(docThis);
                        // The collector is restricted to a category given by its numeric id and to
                        // IndependentTag elements; only the first match is used.
                        lc.OfCategory((BuiltInCategory)(-2005028));
                        lc.OfClass(typeof(IndependentTag));
                        if (lc.Count() != 0)
                        {
                            Element ele = lc.First();
                            IndependentTag label = ele as IndependentTag;


                            if (label != null)
                            {
                                FamilySymbol fs = docThis.GetElement(DMUtil.GetParamId(label, BuiltInParameter.SYMBOL_ID_PARAM)) as FamilySymbol;
                                if (fs != null)
                                {
                                    // The tag's symbol is loaded into the target document by
                                    // family and type name, so fsLabel refers to an element of doc
                                    // rather than of the opened file.
                                    fsLabel = LoadFamily(doc, fs.Family.Name, fs.Name, "", false, true);
                                }
                            }
                        }
                        docThis.Close(false);
                    }
                    // The pair is cached even when one or both symbols are null, so a graphic that
                    // yielded nothing is not reopened while the cache exists.
                    if (FeederSegmentGraphicCache != null)
                    {
                        FeederSegmentGraphicCache.Add(sGraphic + ":" + sOCPType, new Tuple<FamilySymbol, FamilySymbol>(fsOCP, fsLabel));
                    }
                }
                finally
                {
                    // The finally block closes the opened document if it is still valid, for
                    // example when LoadGraphic throws. Errors on close are swallowed so they do
                    // not hide the original exception.
                    if (docThis != null && docThis.IsValidObject)
                    {
                        try { docThis.Close(false); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the segment's SymbolLocation only forward. The value is applied when it is non-zero
        /// and greater than the current one; for example, a current 1.5 with a request of 2.0
        /// updates it, while a request of 1.0 leaves it unchanged.
        /// </summary>
        public static void InitSymbolLocation(this FamilyInstance fiFeederSegment, double dSymbolLocation, Transaction trans)
        {
            // The current value is read through DMUtil.GetParamDouble before the comparison, so
            // the passed transaction is only used when a change is made.
            if (dSymbolLocation != 0 && dSymbolLocation > DMUtil.GetParamDouble(fiFeederSegment, SymbolLocation))
            {
                SetSymbolLocation(fiFeederSegment, dSymbolLocation, trans);
            }
        }

        /// <summary>
        /// Pairs each model element on the circuit with each of its one-line devices in idView. A
        /// null or invalid circuit returns an empty list.
        /// </summary>
        public static List<Tuple<FamilyInstance, FamilyInstance>> GetDevicesOnCircuitInOneLine(ElectricalSystem es, ElementId idView)
        {
            List<Tuple<FamilyInstance, FamilyInstance>> devices = new List<Tuple<FamilyInstance, FamilyInstance>>();
            if (es == null || !es.IsValidObject)
            {
                return devices;
            }
            Document doc = es.Document;
            foreach (Element ele in Circuit.ElectricalSystem_Elements(es))
            {
                FamilyInstance fi = ele as FamilyInstance;
                if (fi != null)
                {
                    DMElementInfo di = ElementInfo.GetPanelOrFamilyInstanceInfo(fi);
                    // A model element with two devices in the view yields two tuples, one for each
                    // device.
                    foreach (ElementId idDevice in di.GetIdList("OL_Device"))
                    {
                        FamilyInstance fi2 = doc.GetElement(idDevice) as FamilyInstance;
                        if (fi2 != null)
                        {
                            // Devices owned by other views are ignored, so the result describes
                            // only the requested one-line view.
                            if (fi2.OwnerViewId == idView)
                            {
                                devices.Add(new Tuple<FamilyInstance, FamilyInstance>(fi, fi2));
                            }
                        }
                    }
                }
            }
            return devices;
        }

        /// <summary>
        /// Thin public entry point that forwards to the free-form redraw implementation.
        /// </summary>
        public static void RedrawFeederFree(UIDocument uidoc, string commandName)
        {
            RedrawFeederFreeImpl(uidoc, commandName);
        }

        /// <summary>
        /// Decides whether a feeder graphic may be redrawn. It returns true only when the feeder
        /// resolves to a valid circuit that is not itself a feeder circuit.
        /// </summary>
        public static bool RedrawFeeder_GetFamilyTypeFromFeeder(FamilyInstance fiFeeder, out string sFamily, out string sType)
        {
            sFamily = "";
            sType = "";
            if (fiFeeder == null || !fiFeeder.IsValidObject) { return false; }
            DMElementInfo diFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
            // The circuit is resolved through the feeder record's idCircuit; an id that does not
            // resolve to an ElectricalSystem returns false.
            ElectricalSystem esCircuit = fiFeeder.Document.GetElement(diFeeder.GetId("idCircuit")) as ElectricalSystem;
            if (esCircuit == null || !esCircuit.IsValidObject) { return false; }
            // we chose not to redraw feeders of feeders
            if (Circuit.IsFeeder(esCircuit)) { return false; }
            return true;
        }

        /// <summary>
        /// Thin public entry point that forwards to the automatic redraw implementation.
        /// </summary>
        public static void RedrawFeederAutomatic(UIDocument uidoc, string commandName)
        {
            RedrawFeederAutomaticImpl(uidoc, commandName);
        }

        /// <summary>
        /// Collects bounding boxes, labels included, of the detail-component instances owned by the
        /// one-line view that are not flagged as feeder graphics, then sorts them with
        /// BoundingBoxComparer.
        /// </summary>
        public static List<BoundingBoxXYZ> FindEquipmentDetailItems(View viewOneLine)
        {
            List<BoundingBoxXYZ> bboxes = new List<BoundingBoxXYZ>();
            // The collector is scoped to the view and also filtered by OwnedByView, so elements
            // that are visible in the view but owned elsewhere are excluded.
            FilteredElementCollector lc = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
            lc.OfCategory(BuiltInCategory.OST_DetailComponents);
            lc.OfClass(typeof(FamilyInstance));
            lc.OwnedByView(viewOneLine.Id);
            foreach (Element ele in lc)
            {
                FamilyInstance fi = ele as FamilyInstance;
                if (fi != null)
                {
                    DMElementInfo di = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                    // Instances whose info has bOneLineFeeder set are feeder graphics and are
                    // skipped, leaving the equipment items.
                    if (!di.GetBool("bOneLineFeeder"))
                    {
                        bboxes.Add(DMUtil.BoundingBoxWithLabels(ele, viewOneLine, true));
                    }
                }
            }
            // Sorting gives callers a deterministic order as defined by BoundingBoxComparer.
            bboxes.Sort(new BoundingBoxComparer());
            return bboxes;
        }

        /// <summary>
        /// Single move command: the user picks one diagram item, and it is routed to the equipment
        /// move or the feeder segment move.
        /// </summary>
        public static void SingleLineMove(UIDocument uidoc, string commandName)
        {
            // A failed or cancelled pick hits the empty block and does nothing. When both outs are
            // set, the equipment takes precedence over the segment.
            if (!SelectOneLineElement("Select " + ViewLabelName + " diagram item to move:", uidoc, out FamilyInstance fiEquipment, out FamilyInstance fiSegment)) { }
            else if (fiEquipment != null)
            {
                SingleLineEquipmentMove(uidoc, commandName, fiEquipment);
            }
            else if (fiSegment != null)
            {
                FeederSegmentMove(uidoc, commandName, fiSegment);
            }
        }

        public static void EquipmentMoveCommand(UIDocument uidoc, string commandName)
        {
            EquipmentMoveCommandImpl(uidoc, commandName);
        }

        public static void SegmentMoveCommand(UIDocument uidoc, string commandName)
        {
            SegmentMoveCommandImpl(uidoc, commandName);
        }

        /// <summary>
        /// Moves a feeder segment sideways to a picked point while keeping its direction. The
        /// neighbouring segments are adjusted by FeederOffset.
        /// </summary>
        public static void FeederSegmentMove(UIDocument uidoc, string commandName, FamilyInstance fiSegment)
        {
            Document doc = uidoc.Document;
            Autodesk.Revit.DB.View view = doc.ActiveView;
            if (fiSegment == null || !fiSegment.IsValidObject) { return; }
            // Nothing happens when the segment's endpoints cannot be read.
            if (GetFeederPoints(fiSegment, out XYZ p1Feeder, out XYZ p2Feeder))
            {
                XYZ p;
                try
                {
                    p = uidoc.Selection.PickPoint("Specify new location for feeder segment:");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return;
                }
                if (DMUtil.Inters(p1Feeder, p2Feeder, p, DMUtil.Polar(p, DMUtil.Angle(p1Feeder, p2Feeder) + Math.PI / 2, 12), out XYZ pInter))
                {
                    using (TransactionGroup transGroup = new TransactionGroup(doc, commandName))
                    {
                        // The transaction is started inside the group and handed to FeederOffset,
                        // which commits and restarts it. The final commit and Assimilate turn
                        // those several commits into one undo step.
                        using (Transaction trans = new Transaction(doc, "trans"))
                        {
                            transGroup.Start();
                            trans.Start();
                            FeederOffset(fiSegment, p1Feeder, p2Feeder, p - pInter, view, false, trans);
                            trans.Commit();
                            transGroup.Assimilate();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a segment by offset and then fixes every linked segment that shared one of its
        /// original endpoints. A bent neighbour has its shared end stretched. A collinear neighbour
        /// is either bridged with a new connector line or moved recursively. The return value is 0,
        /// 1 or 2 from two flags, b1 and b2, which are set by different endpoint cases.
        /// </summary>
        public static int FeederOffset(FamilyInstance fiSegment, XYZ p1Feeder, XYZ p2Feeder, XYZ offset, Autodesk.Revit.DB.View viewOneLine, bool moveLooseEnd, Transaction trans)
        {
            bool b1 = false;
            bool b2 = false;
            // The segment itself is moved only when CanModifyOrReport allows it; neighbours are
            // still processed either way.
            if (fiSegment.CanModifyOrReport())
            {
                DMUtil.Move(fiSegment, offset, false);
            }
            // The caller's transaction is committed and restarted here, so the caller must pass a
            // started transaction and gets it back started.
            trans.Commit();
            trans.Start();
            // The neighbour list includes the segment itself, which is skipped by id. The same
            // list is used by FindNextFeeder to check whether a neighbour continues further.
            List<FamilyInstance> fi = FeederFromFeederSegment(fiSegment);
            foreach (FamilyInstance fi2 in fi)
            {
                if (fi2.Id != fiSegment.Id)
                {
                    if (GetFeederPoints(fi2, out XYZ p1Feeder2, out XYZ p2Feeder2))
                    {
                        bool linesParallel = DMUtil.LinesParallel(p1Feeder, p2Feeder, p1Feeder2, p2Feeder2);
                        // Endpoints are compared with the pre-move p1Feeder and p2Feeder that were
                        // passed in, so the match finds the joints as they were before this move.
                        if (DMUtil.Eq(p1Feeder2, p1Feeder))
                        {
                            // Parallel case: unless moveLooseEnd is set, a collinear neighbour
                            // with no further segment at its far end stays put and is joined by a
                            // new line. Otherwise the whole neighbour is shifted by the same
                            // offset through recursion.
                            if (linesParallel)
                            {
                                // Example: a moved segment (0,0)-(10,0) with offset (0,3) and a
                                // free collinear neighbour starting at its old point joins them
                                // with a short line from the shifted point to the neighbour's
                                // unchanged start.
                                if (!moveLooseEnd && FindNextFeeder(fi, p2Feeder2, fi2.Id) == null)
                                {
                                    b1 = true;
                                    FamilySymbol fsOcp = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                                    if (fsOcp != null && fsOcp.IsValidObject)
                                    {
                                        // The bridging line uses the segment's default symbol and
                                        // is initialised to match the moved segment, so it is a
                                        // copy of the same kind of feeder.
                                        FamilyInstance fiLine = InsertLine(viewOneLine, p1Feeder + offset, p1Feeder2, fsOcp, trans);
                                        InitializeLineToMatch(fiLine, fiSegment, viewOneLine);
                                    }
                                    else
                                    {
                                        // Without a usable default symbol, the neighbour's start
                                        // is stretched by the offset instead of a line being
                                        // drawn.
                                        SetSegmentStart(fi2, p1Feeder2 + offset, trans);
                                    }
                                }
                                else
                                {
                                    int ct = FeederOffset(fi2, p1Feeder2, p2Feeder2, offset, viewOneLine, moveLooseEnd, trans);
                                    if (ct > 0)
                                    {
                                        b1 = true;
                                    }
                                }
                            }
                            else
                            {
                                // A non-parallel neighbour is a bend, and only its shared end
                                // moves. For example, a neighbour (10,0)-(10,-5) with offset (0,3)
                                // becomes (10,3)-(10,-5).
                                b1 = true;
                                SetSegmentStart(fi2, p1Feeder2 + offset, trans);
                            }
                        }
                        else if (DMUtil.Eq(p1Feeder2, p2Feeder))
                        {
                            if (linesParallel)
                            {
                                if (!moveLooseEnd && FindNextFeeder(fi, p2Feeder2, fi2.Id) == null)
                                {
                                    b2 = true;
                                    FamilySymbol fsOcp = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                                    if (fsOcp != null && fsOcp.IsValidObject)
                                    {
                                        FamilyInstance fiLine = InsertLine(viewOneLine, p2Feeder + offset, p1Feeder2, fsOcp, trans);
                                        InitializeLineToMatch(fiLine, fiSegment, viewOneLine);
                                    }
                                    else
                                    {
                                        SetSegmentStart(fi2, p1Feeder2 + offset, trans);
                                    }
                                }
                                else
                                {
                                    int ct = FeederOffset(fi2, p1Feeder2, p2Feeder2, offset, viewOneLine, moveLooseEnd, trans);
                                    if (ct > 0)
                                    {
                                        b2 = true;
                                    }
                                }
                            }
                            else
                            {
                                b2 = true;
                                SetSegmentStart(fi2, p1Feeder2 + offset, trans);
                            }
                        }
                        else if (DMUtil.Eq(p2Feeder2, p1Feeder))
                        {
                            if (linesParallel)
                            {
                                if (!moveLooseEnd && FindNextFeeder(fi, p1Feeder2, fi2.Id) == null)
                                {
                                    b1 = true;
                                    // draw a line
                                    FamilySymbol fsOcp = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                                    if (fsOcp != null && fsOcp.IsValidObject)
                                    {
                                        FamilyInstance fiLine = InsertLine(viewOneLine, p1Feeder + offset, p2Feeder2, fsOcp, trans);
                                        InitializeLineToMatch(fiLine, fiSegment, viewOneLine);
                                    }
                                    else
                                    {
                                        SetSegmentEnd(fi2, p2Feeder2 + offset, trans);
                                    }
                                }
                                else
                                {
                                    int ct = FeederOffset(fi2, p1Feeder2, p2Feeder2, offset, viewOneLine, moveLooseEnd, trans);
                                    if (ct > 0)
                                    {
                                        b1 = true;
                                    }
                                }
                            }
                            else
                            {
                                b1 = true;
                                SetSegmentEnd(fi2, p2Feeder2 + offset, trans);
                            }
                        }
                        else if (DMUtil.Eq(p2Feeder2, p2Feeder))
                        {

                            if (linesParallel)
                            {
                                if (!moveLooseEnd && FindNextFeeder(fi, p1Feeder2, fi2.Id) == null)
                                {
                                    // last segment in line
                                    b1 = true;
                                    // draw a line
                                    FamilySymbol fsOcp = DefaultFeederSegmentSymbol(fiSegment, fiSegment.Document);
                                    if (fsOcp != null && fsOcp.IsValidObject)
                                    {
                                        FamilyInstance fiLine = InsertLine(viewOneLine, p2Feeder + offset, p2Feeder2, fsOcp, trans);
                                        InitializeLineToMatch(fiLine, fiSegment, viewOneLine);
                                    }
                                    else
                                    {
                                        SetSegmentEnd(fi2, p2Feeder2 + offset, trans);
                                    }
                                }
                                else
                                {
                                    int ct = FeederOffset(fi2, p1Feeder2, p2Feeder2, offset, viewOneLine, moveLooseEnd, trans);
                                    if (ct > 0)
                                    {
                                        b2 = true;
                                    }
                                }
                            }
                            else
                            {
                                b2 = true;
                                SetSegmentEnd(fi2, p2Feeder2 + offset, trans);
                            }
                        }
                    }
                }
            }
            // The flags collapse to 2 when both were set, 1 when either was, and 0 when no
            // neighbour was stretched, bridged or reported a positive recursive count.
            if (b1 && b2)
            {
                return 2;
            }
            else if (b1 || b2)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }
}
