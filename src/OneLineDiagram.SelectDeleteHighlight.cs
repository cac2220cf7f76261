/*
 * Links diagram family instances in a drafting view (devices, feeders and branch-circuit segments)
 * to model circuits and equipment, and lets the user pick, delete and highlight them.
 * InitializeBranchCircuitLine writes forward ids onto the segment's info record and adds the
 * segment's id to id lists on the devices, panels and circuit it touches; DisconnectLine removes
 * such back-references. The Select helpers share one pattern: require a drafting view, prompt,
 * classify the pick by boolean flags in its info, and allow a single retry when the picker reports
 * a cancel. Delete and Highlight start from those helpers and follow the stored ids into the
 * model. SendToBack and the other document writes need an open Revit transaction, so
 * InitializeBranchCircuitLine and DisconnectLine rely on the caller to provide one, while Delete
 * opens its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Identifies links that need to be updated during synchonization and stores related infomor in DorleRa elements.
        /// </summary>
        /// <param name="fiBranchCircuitSegmentOneLine"></param>
        /// <param name="fiUpstreamDeviceOneLine"></param>
        /// <param name="fiDownstreamDeviceOneLine"></param>
        /// <param name="branchCircuitModel"></param>
        /// <param name="viewOneLine"></param>
        public static void InitializeBranchCircuitLine(FamilyInstance fiBranchCircuitSegmentOneLine, FamilyInstance fiUpstreamDeviceOneLine,
            FamilyInstance fiDownstreamDeviceOneLine, ElectricalSystem branchCircuitModel, View viewOneLine)
        {
            // The document is used only by SendToBack; every link below is written through element
            // info records.
            Document doc = fiBranchCircuitSegmentOneLine.Document;

            // ClockS and ClockE calls are paired by label and bracket the stages of this method;
            // IBCL.Total encloses all of them.
            Clocks.ClockS("IBCL.Total");

            //send one-line to back
            if(viewOneLine != null)
            {
                Clocks.ClockS("IBCL.SendToBack");
                DetailElementOrderUtils.SendToBack(doc, viewOneLine, fiBranchCircuitSegmentOneLine.Id);
                Clocks.ClockE("IBCL.SendToBack");
            }

            Clocks.ClockS("IBCL.ListWrites");
            
            //save "Feeder" property
            DMElementInfo einfoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiBranchCircuitSegmentOneLine);
            // The selection helpers read this flag to sort picks into the branch-circuit list.
            einfoFeeder.SetBool("bOneLineBranchCircuit", true);

            // With no model circuit, none of idCircuit, idPanelUpstream or Link_Circuit is written
            // and no data is transferred; only the device links below are recorded.
            if (branchCircuitModel != null)
            {
                einfoFeeder.SetId("idCircuit", branchCircuitModel.Id);

                if (branchCircuitModel.BaseEquipment != null)
                {
                    // This is the forward link; the panel also gets the segment id in its own list
                    // so the relation can be found from either end.
                    einfoFeeder.SetId("idPanelUpstream", branchCircuitModel.BaseEquipment.Id);

                    //save upstream panel feeder list property with new feeder
                    DMElementInfo einfoUpstreamPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(branchCircuitModel.BaseEquipment);
                    einfoUpstreamPanel.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                    // Each related record is saved as soon as it is changed. The segment's own
                    // record is saved only once, at the end.
                    einfoUpstreamPanel.SaveDuringTransaction();
                }
                else
                {
                    // A circuit without base equipment gets a null upstream panel id rather than
                    // leaving the key unset.
                    einfoFeeder.SetId("idPanelUpstream", null);
                }
            }

            // A downstream device is linked at two levels: the one-line device symbol
            // (Link_Downstream) and, when one exists, its model instance (idDeviceDownstream).
            // Each level also gets a back-reference to the segment.
            if (fiDownstreamDeviceOneLine != null)
            {
                //add link property to downstream device
                einfoFeeder.SetId("Link_Downstream", fiDownstreamDeviceOneLine.Id);

                //add FeederUpstream property to downstream device
                DMElementInfo einfoDownstreamDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstreamDeviceOneLine);
                einfoDownstreamDevice.SetIdList("Link_BranchCircuitUpstream", fiBranchCircuitSegmentOneLine.Id);
                einfoDownstreamDevice.SaveDuringTransaction();


                // This can be null for a diagram device with no model counterpart; in that case
                // only the one-line links above are stored.
                FamilyInstance fiDownstreamDeviceModel = DeviceModelFromOneLine(fiDownstreamDeviceOneLine);

                if (fiDownstreamDeviceModel != null)
                {
                    einfoFeeder.SetId("idDeviceDownstream", fiDownstreamDeviceModel.Id);

                    DMElementInfo einfoDownstreamPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstreamDeviceModel);
                    einfoDownstreamPanel.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                    einfoDownstreamPanel.SaveDuringTransaction();
                }
            }

            // Mirrors the downstream block, using the upstream keys and the
            // Link_BranchCircuitDownstream list on the upstream device.
            if (fiUpstreamDeviceOneLine != null)
            {
                einfoFeeder.SetId("Link_Upstream", fiUpstreamDeviceOneLine.Id);

                DMElementInfo einfoUpstreamDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiUpstreamDeviceOneLine);
                einfoUpstreamDevice.SetIdList("Link_BranchCircuitDownstream", fiBranchCircuitSegmentOneLine.Id);
                einfoUpstreamDevice.SaveDuringTransaction();

                FamilyInstance fiUpstreamDeviceModel = DeviceModelFromOneLine(fiUpstreamDeviceOneLine);

                if (fiUpstreamDeviceModel != null)
                {
                    einfoFeeder.SetId("idDeviceUpstream", fiUpstreamDeviceModel.Id);

                    DMElementInfo einfoUpstreamPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiUpstreamDeviceModel);
                    einfoUpstreamPanel.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                    einfoUpstreamPanel.SaveDuringTransaction();
                }
            }

            Clocks.ClockE("IBCL.ListWrites");

            // Link_Circuit stores the same id as idCircuit, under a second key.
            if (branchCircuitModel != null)
            {
                //store link property on one-line feeder FamilyInstance
                einfoFeeder.SetId("Link_Circuit", branchCircuitModel.Id);
                
                //transfer Company data
                Clocks.ClockS("IBCL.TransferData");
                // Copies data from the model circuit onto the diagram segment.
                TransferData(branchCircuitModel, fiBranchCircuitSegmentOneLine, false);
                Clocks.ClockE("IBCL.TransferData");
                
                //link a feeder to the global circuit list
                Clocks.ClockS("IBCL.CircuitListSave");
                DMElementInfo einfoCircuit = ElementInfo.GetCircuitInfo(branchCircuitModel);
                // Adds the segment to the circuit's list. Delete later reads this list to remove
                // every segment drawn for the circuit.
                einfoCircuit.SetIdList("OL_BranchCircuit", fiBranchCircuitSegmentOneLine.Id);
                einfoCircuit.SaveDuringTransaction();
                Clocks.ClockE("IBCL.CircuitListSave");
            }
            
            Clocks.ClockS("IBCL.FeederSave");
            // Saved after every SetId above, so all forward links on the segment are stored
            // together in one write.
            einfoFeeder.SaveDuringTransaction();
            Clocks.ClockE("IBCL.FeederSave");

            Clocks.ClockE("IBCL.Total");
        }

        /// <summary>
        /// Removes link data from many-to-many relational lists. Does not save or delete any elements.
        /// </summary>
        /// <param name="fi"></param>
        public static void DisconnectLine(FamilyInstance fi)
        {
            // Works from the ids stored on the segment, not from the current model topology.
            Document doc = fi.Document;

            //read link properties from the one-line feeder FamilyInstance
            DMElementInfo einfoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);

            //get ElectricalSystem link information - for bidirectional list cleanup
            ElectricalSystem es = doc.GetElement(einfoFeeder.GetId("idCircuit")) as ElectricalSystem;
            // If idCircuit no longer resolves to an ElectricalSystem, the panel and circuit lists
            // are left untouched.
            if (es != null)
            {
                if (es.BaseEquipment != null)
                {
                    //save upstream panel feeder list property
                    FamilyInstance fiUpstream = doc.GetElement(es.BaseEquipment.Id) as FamilyInstance;
                    if (fiUpstream != null)
                    {
                        DMElementInfo einfoUpstreamPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiUpstream);
                        einfoUpstreamPanel.RemoveIdList("OL_Circuit", fi.Id);
                        einfoUpstreamPanel.SaveDuringTransaction();
                    }
                }

                //unlink the feeder from the global circuit list
                DMElementInfo einfoCircuit = ElementInfo.GetCircuitInfo(es);
                einfoCircuit.RemoveIdList("OL_Feeder", fi.Id);
                einfoCircuit.SaveDuringTransaction();
            }

            // The downstream model device comes from the stored idDeviceDownstream. A missing or
            // deleted element yields null and is skipped.
            FamilyInstance fiDownstream = doc.GetElement(einfoFeeder.GetId("idDeviceDownstream")) as FamilyInstance;
            if (fiDownstream != null)
            {
                DMElementInfo einfoDownstreamPanel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDownstream);
                einfoDownstreamPanel.RemoveIdList("OL_Feeder", fi.Id);
                einfoDownstreamPanel.SaveDuringTransaction();
            }
        }

        /// <summary>
        /// All three out lists are created before any check, so callers get empty lists, never
        /// null, even when the result is false. An element whose info sets more than one flag is
        /// added to each matching list.
        /// </summary>
        public static bool SelectOneLineElements(string sPrompt, UIDocument uidoc, out List<FamilyInstance> fiDeviceList, 
            out List<FamilyInstance> fiFeederList, out List<FamilyInstance> fiBranchCircuitList)
        {
            Document doc = uidoc.Document;
            fiDeviceList = new List<FamilyInstance>();
            fiFeederList = new List<FamilyInstance>();
            fiBranchCircuitList = new List<FamilyInstance>();

            //make sure the active document is a drafting view
            if (!DMUtil.IsDraftingView(doc))
            {
                return false;
            }

            bool retryIfCanceled = true;
            bool retryAfterCancelClicked;

            while (true)
            {
                List<FamilyInstance> fiList = DMUtil.SelectFamilyInstances(sPrompt, uidoc, retryIfCanceled, out retryAfterCancelClicked);
                // A cancelled or empty pick, or any element in it that is no longer valid, ends
                // the call with false and no message.
                if (fiList == null || fiList.Count == 0 || !fiList.All(x => x.IsValidObject))
                {
                    return false;
                }

                foreach (FamilyInstance fi in fiList)
                {
                    DMElementInfo einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                    if (einfo.GetBool("bOneLineDevice"))
                    {
                        fiDeviceList.Add(fi);
                    }
                    
                    if (einfo.GetBool("bOneLineFeeder"))
                    {
                        fiFeederList.Add(fi);
                    }

                    if (einfo.GetBool("bOneLineBranchCircuit"))
                    {
                        fiBranchCircuitList.Add(fi);
                    }
                }

                // Success needs only one classified element; unclassified elements in the same
                // pick are ignored.
                if (fiDeviceList.Count > 0 || fiFeederList.Count > 0 || fiBranchCircuitList.Count > 0)
                {
                    return true;
                }

                // Only one retry is allowed: the second pass runs with retryIfCanceled false, so
                // this branch cannot repeat.
                if (retryAfterCancelClicked && retryIfCanceled)
                {
                    retryIfCanceled = false;
                    continue;
                }

                break;
            }

            // This message appears only after a pick that contained no diagram element, not after
            // a cancel.
            DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
            return false;
        }

        /// <summary>
        /// Returns false when a branch-circuit segment is picked, so callers of this overload only
        /// ever receive a device or a feeder. Both outs are null in that case.
        /// </summary>
        public static bool SelectOneLineElement(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, out FamilyInstance fiFeeder)
        {
            FamilyInstance fiBranchCircuit;
            bool selected = SelectOneLineElement(sPrompt, uidoc, out fiDevice, out fiFeeder, out fiBranchCircuit);
            if (fiBranchCircuit != null)
            {
                return false;
            }
            return selected;
        }        
 
        /// <summary>
        /// Checks run in a fixed order (device, feeder, branch circuit), so at most one out
        /// parameter is non-null, even if an element carries several flags.
        /// </summary>
        public static bool SelectOneLineElement(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, out FamilyInstance fiFeeder, out FamilyInstance fiBranchcircuit)
        {
            Document doc = uidoc.Document;
            fiDevice = null;
            fiFeeder = null;
            fiBranchcircuit = null;

            //make sure the active document is a drafting view
            if (!DMUtil.IsDraftingView(doc))
            {
                return false;
            }

            bool retryIfCanceled = true;
            bool retryAfterCancelClicked;

            while(true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, retryIfCanceled, out retryAfterCancelClicked);
                if (fi == null || !fi.IsValidObject)
                {
                    return false;
                }

                DMElementInfo einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                if(einfo.GetBool("bOneLineDevice"))
                {
                    fiDevice = fi;
                    return true;
                }

                einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                if (einfo.GetBool("bOneLineFeeder"))
                {
                    fiFeeder = fi;
                    return true;
                }

                if (einfo.GetBool("bOneLineBranchCircuit"))
                {
                    fiBranchcircuit = fi;
                    return true;
                }

                // This is the same single-retry rule as the list version: the first unclassified
                // pick may re-prompt once if the picker reports a cancel click.
                if (retryAfterCancelClicked && retryIfCanceled)
                {
                    retryIfCanceled = false;
                    continue;
                }

                break;
            }

            DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
            return false;
        }

        /// <summary>
        /// customError replaces only the final message. A cancel or a non-drafting view returns
        /// false silently.
        /// </summary>
        public static bool SelectOneLineDevice(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, string customError = null)
        {
            Document doc = uidoc.Document;
            fiDevice = null;

            //make sure the active document is a drafting view
            if (!DMUtil.IsDraftingView(doc))
            {
                return false;
            }

            bool retryIfCanceled = true;
            bool retryAfterCancelClicked;

            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, retryIfCanceled, out retryAfterCancelClicked);
                if (fi == null || !fi.IsValidObject)
                {
                    return false;
                }

                DMElementInfo einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                if (einfo.GetBool("bOneLineDevice"))
                {
                    fiDevice = fi;
                    return true;
                }

                if (retryAfterCancelClicked && retryIfCanceled)
                {
                    retryIfCanceled = false;
                    continue;
                }

                break;
            }
            
            // The concatenation is evaluated before ??, so the result is either customError or the
            // full default sentence.
            DMUtil.MessageBox(customError ?? "Selected element is not a " + ViewLabelName + " diagram device.");
            return false;
        }

        /// <summary>
        /// A device counts as a panel only if it has a model instance and IsPanel accepts that
        /// instance. fiDevice returns the diagram symbol, not the model element.
        /// </summary>
        public static bool SelectOneLinePanel(string sPrompt, UIDocument uidoc, out FamilyInstance fiDevice, string customError = null)
        {
            Document doc = uidoc.Document;
            fiDevice = null;

            //make sure the active document is a drafting view
            if (!DMUtil.IsDraftingView(doc))
            {
                return false;
            }

            bool retryIfCanceled = true;
            bool retryAfterCancelClicked;

            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, retryIfCanceled, out retryAfterCancelClicked);
                if (fi == null || !fi.IsValidObject)
                {
                    return false;
                }

                DMElementInfo einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                if (einfo.GetBool("bOneLineDevice"))
                {
                    //selected element is a drafting view element for a device, now make sure it's a panel
                    FamilyInstance fiDeviceModel = DeviceModelFromOneLine(fi);
                    // A device with no model instance falls through to the retry logic and ends
                    // with the "not a diagram device" message rather than "not a panel".
                    if(fiDeviceModel != null)
                    {
                        if(DistributionEquipment.IsPanel(fiDeviceModel))
                        {
                            fiDevice = fi;
                            return true;
                        }
                        else
                        {
                            // A device that is not a panel fails at once, with no retry.
                            DMUtil.MessageBox(customError ?? "Selected element is not a panel.");
                            return false;
                        }
                    }
                }

                if (retryAfterCancelClicked && retryIfCanceled)
                {
                    retryIfCanceled = false;
                    continue;
                }

                break;
            }

            DMUtil.MessageBox(customError ?? "Selected element is not a " + ViewLabelName + " diagram device.");
            return false;
        }

        /// <summary>
        /// Only the feeder flag is accepted, so branch-circuit segments are rejected here. The
        /// result is null on cancel, on a non-drafting view, or on a rejected pick.
        /// </summary>
        public static FamilyInstance SelectOneLineFeeder(string sPrompt, UIDocument uidoc)
        {
            Document doc = uidoc.Document;

            //make sure the active document is a drafting view
            if (!DMUtil.IsDraftingView(doc))
            {
                return null;
            }

            bool retryIfCanceled = true;
            bool retryAfterCancelClicked;

            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, retryIfCanceled, out retryAfterCancelClicked);
                if (fi == null || !fi.IsValidObject)
                {
                    return null;
                }

                DMElementInfo einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                if (einfo.GetBool("bOneLineFeeder"))
                {
                    return fi;
                }

                if (retryAfterCancelClicked && retryIfCanceled)
                {
                    retryIfCanceled = false;
                    continue;
                }

                break;
            }
            
            DMUtil.MessageBox("Selected element is not a circuit.");
            return null;
        }

        /// <summary>
        /// Accepts feeders as well as branch circuits. elementDesc only shapes the final message;
        /// the default gives "Selected element is not a feeder."
        /// </summary>
        public static FamilyInstance SelectOneLineBranchCircuit(string sPrompt, UIDocument uidoc, string elementDesc = "feeder")
        {
            Document doc = uidoc.Document;

            //make sure the active document is a drafting view
            if (!DMUtil.IsDraftingView(doc))
            {
                return null;
            }

            bool retryIfCanceled = true;
            bool retryAfterCancelClicked;

            while (true)
            {
                FamilyInstance fi = DMUtil.SelectFamilyInstance(sPrompt, uidoc, retryIfCanceled, out retryAfterCancelClicked);
                if (fi == null || !fi.IsValidObject)
                {
                    return null;
                }

                DMElementInfo einfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);

                if (einfo.GetBool("bOneLineFeeder") || einfo.GetBool("bOneLineBranchCircuit"))
                {
                    return fi;
                }

                if (retryAfterCancelClicked && retryIfCanceled)
                {
                    retryIfCanceled = false;
                    continue;
                }

                break;
            }

            DMUtil.MessageBox("Selected element is not a " + elementDesc + ".");
            return null;
        }

        /// <summary>
        /// If the selected element is a one-line element, the element and links are deleted from the one-line diagram and the drawing model.
        /// </summary>
        /// <param name="uidoc"></param>
        /// <param name="commandName"></param>
        public static void Delete(UIDocument uidoc, string commandName, DMProduct dmType = DMProduct.Elec)
        {
            //have the user select a one-line device, one-line feeder, or circuit
            if (!OneLineDiagram.SelectOneLineElement("Select " + ViewLabelName + " diagram element to delete:", uidoc, out FamilyInstance fiOneLineDevice,
                out FamilyInstance fiOneLineFeeder, out FamilyInstance fiOneLineBranchCircuit))
            {
                return;
            }

            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // Assimilate at the end merges the inner transactions into one undo entry named after
            // the group.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName + " (Grouped)"))
            {
                tg.Start();

                //when deleting a one-line device, update circuits, remove model instance, panel, and circuits in the panels list
                //when deleting a circuit, update panels and delete model instance
                if (fiOneLineDevice != null)
                {
                    DMElementInfo einfoDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiOneLineDevice);
                    // A device flag alone is not enough here; the record must also hold an
                    // idOneLineDevice id.
                    if (!einfoDevice.TryGetId("idOneLineDevice", out ElementId idOneLineDevice))
                    {
                        DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
                        return;
                    }

                    //get the circuit that feeds the device
                    ElementId idCircuit = einfoDevice.GetId("PrimaryCircuit");
                    ElectricalSystem esUpstream = doc.GetElement(idCircuit) as ElectricalSystem;

                    //get the model instance of the selected "device" one-line
                    FamilyInstance fiDeviceModel = DeviceModelFromOneLine(fiOneLineDevice);

                    /// check if the family can be deleted, warn the user if it cannot, give up if its nested (i.e. Hosted)
                    /// the reason devices cannot be deleted is that their instances are hosted by other devices
                    if (fiDeviceModel != null && !DocumentValidation.CanDeleteElement(doc, fiDeviceModel.Id))
                    {
                        DMUtil.MessageBox("The model element for this device cannot be deleted. It may be nested in another family or part of a group.\n\nUngroup or delete it in the model, then run the command again.");
                        return;
                    }

                    using (Transaction t = new Transaction(doc, commandName))
                    {
                        t.Start();

                        //delete the one-line drafting view FamilyInstance for the device
                        doc.Delete(fiOneLineDevice.Id);

                        //remove links on any one-line circuits
                        doc.Delete(einfoDevice.GetIdList("Link_FeederUpstream"));
                        doc.Delete(einfoDevice.GetIdList("Link_FeederDownstream"));

                        //if this device is a model element in the drawing model
                        if (fiDeviceModel != null)
                        {
                            // The model record is fetched before the instance is deleted, because
                            // its OL_ lists are read after the deletion.
                            DMElementInfo einfoDeviceModel = ElementInfo.GetPanelOrFamilyInstanceInfo(fiDeviceModel);

                            doc.Delete(fiDeviceModel.Id);

                            //if this is a panel, delete anything related to the panel
                            //  this also deletes any circuits fed by the panel in the model and on one-lines
                            doc.Delete(einfoDeviceModel.GetIdList("OL_Circuit"));
                            doc.Delete(einfoDeviceModel.GetIdList("OL_Device"));
                            doc.Delete(einfoDeviceModel.GetIdList("OL_Feeder"));
                        }

                        t.Commit();
                    }

                    // Runs after the device transaction has committed but inside the group, so the
                    // circuit refresh becomes part of the same undo step.
                    AfterDeviceDelete(doc, commandName, esUpstream);
                }

                //when deleting a one-line circuit, update panels and delete model instance
                else if (fiOneLineFeeder != null || fiOneLineBranchCircuit != null)
                {
                    // If both outs were set, the feeder would win; the single-element picker sets
                    // only one.
                    FamilyInstance fiCircuit = fiOneLineFeeder != null ? fiOneLineFeeder : fiOneLineBranchCircuit;

                    DMElementInfo einfoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiCircuit);

                    //get the ElectricalSystem that this feeder drafting view instance represents
                    ElectricalSystem esFeeder = CircuitModelFromOneLine(fiCircuit);

                    //get the circuit info from the model circuit this feeder represents
                    DMElementInfo einfoCircuit = ElementInfo.GetCircuitInfo(esFeeder);

                    using (Transaction tFeeder = new Transaction(doc, "Deleted circuit segements"))
                    {
                        tFeeder.Start();

                        // Without a model circuit the transaction commits with no changes. Segment
                        // ids come only from the circuit's OL_Feeder and OL_BranchCircuit lists,
                        // and they are deleted before the circuit itself.
                        if (esFeeder != null)
                        {
                            doc.Delete(einfoCircuit.GetIdList("OL_Feeder"));
                            doc.Delete(einfoCircuit.GetIdList("OL_BranchCircuit"));

                            //some circuits may be in "model space", others may be paper, limitor, or other type of view.
                            doc.Delete(esFeeder.Id);
                        }
                        tFeeder.Commit();
                    }
                }

                tg.Assimilate();
            }
        }

        /// <summary>
        /// Does nothing if the circuit was removed along with the device (no longer a valid object)
        /// or was never found.
        /// </summary>
        private static void AfterDeviceDelete(Document doc, string commandName, ElectricalSystem es)
        {
            if (es == null || !es.IsValidObject || doc == null)
            {
                return;
            }

            using (Transaction t = new Transaction(doc, commandName))
            {
                // UpdateCircuit runs inside this transaction only if one could be started, and the
                // commit uses the same flag. The one-line refresh is called after that commit.
                bool started = t.StartIfModifiable(doc);
                bool changed = false;
                DistributionEquipment.UpdateCircuit(es);
                t.CommitIfStarted(doc, started);
                UpdateCircuitOnOneLine(doc.ActiveView, es, ref changed);
            }
        }

        /// <summary>
        /// Highlight the selected element. If it is a model element, the one-line diagram element is highlighted. If it
        /// is a one-line diagram element, the model element is highlighted.
        /// </summary>
        /// <param name="uidoc"></param>
        /// <param name="commandName"></param>
        public static void Highlight(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;

            //if the current drafting view is a one-line, offer a selection between the three types of elements
            if(doc.ActiveView.ViewType == ViewType.DraftingView)
            {
                if (!OneLineDiagram.SelectOneLineElement("Select single-line element to highlight in model:", uidoc, out FamilyInstance fiOneLineDevice, out FamilyInstance fiOneLineFeeder, out FamilyInstance fiOneLineBranchCircuit))
                {
                    return;
                }

                //GET THE SELECTED ONE-LINE ELEMENT
                if (fiOneLineDevice != null)
                {
                    //check if this family instance is a one-line device
                    DMElementInfo einfoDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiOneLineDevice);
                    // This is the same idOneLineDevice check that Delete uses before it trusts a
                    // device symbol.
                    if (!einfoDevice.TryGetId("idOneLineDevice", out ElementId idOneLineDevice))
                    {
                        DMUtil.MessageBox("Selected element is not a " + ViewLabelName + " diagram element.");
                        return;
                    }

                    FamilyInstance fiDeviceModel = DeviceModelFromOneLine(fiOneLineDevice);
                    if (fiDeviceModel == null || !fiDeviceModel.IsValidObject)
                    {
                        DMUtil.MessageBox("Selected element is not linked to anything in the model.");
                        return;
                    }

                    //highlight the device element in the model
                    DMUtil.HighlightDevice(uidoc, fiDeviceModel.Id, fiDeviceModel.Name + " is highlighted in the model.");
                }

                //if either feeder or branch circuit are passed in
                else if (fiOneLineFeeder != null || fiOneLineBranchCircuit != null)
                {
                    FamilyInstance fiOneLineCircuit = fiOneLineFeeder != null ? fiOneLineFeeder : fiOneLineBranchCircuit;

                    DMElementInfo einfoCircuit = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiOneLineCircuit);

                    //GET THE ELECTRICALSYSTEM OF THE SELECTED ONE-LINE ELEMENT
                    ElectricalSystem esModel = doc.GetElement(einfoCircuit.GetId("idCircuit")) as ElectricalSystem;
                    // A segment with no valid model circuit returns without any message.
                    if(esModel == null || !esModel.IsValidObject) return;

                    //discover whether this is a feeder or branch circuit
                    if (Circuit.IsFeeder(esModel, out FamilyInstance fiDeviceUpstreamModel))
                    {
                        //Highlight the upstream panel element in the model.
                        DMUtil.HighlightDevice(uidoc, fiDeviceUpstreamModel.Id, fiDeviceUpstreamModel.Name + " is highlighted in the model.");
                    }
                    else
                    {
                        //Collects all the devices on the circuit or feeder
                        List<FamilyInstance> list = new List<FamilyInstance>();

                        foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(esModel))
                        {
                            list.Add(fi);
                        }

                        //Highlight the model devices in the model
                        DMUtil.HighlightDevice(uidoc, list, (esModel.BaseEquipment != null ? esModel.BaseEquipment.Name + "-" : "") + esModel.Name + " is highlighted in the model.");
                    }
                }
            }

            //if the current drafting view is NOT a one-line, highlight the corresponding one-line elements in the drafting view
            else
            {
                ElementId idElement;
                Element element;
                FamilyInstance fiElement;

                // PickObject signals Esc with OperationCanceledException and a view that does not
                // allow picking with InvalidOperationException; both are handled by returning
                // early.
                try
                {
                    Reference Ref = uidoc.Selection.PickObject(ObjectType.Element, "Select model element to highlight in " + ViewLabelName + " diagram:");
                    idElement = Ref.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    //user canceled
                    return;
                }
                catch(Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return;

                }

                element = uidoc.Document.GetElement(idElement);
                // Picked elements that do not resolve to a FamilyInstance end the command with no
                // message.
                fiElement = DMUtil.GetFamilyInstanceFromElement(element);
                if (fiElement != null)
                {
                    //check if this family instance is a device
                    DMElementInfo einfoElement = ElementInfo.GetElementInfoReadOnly(element);
                    // OL_Device on the model element lists its diagram symbols, one for each
                    // diagram that shows it.
                    List<ElementId> liOneLine = einfoElement.GetIdList("OL_Device");
                    if(liOneLine.Count == 0)
                    {
                        DMUtil.MessageBox("Selected element is not linked to anything on the " + ViewLabelName + " diagram.");
                        return;
                    }
                    if (liOneLine.Count == 1)
                    {
                        //get the one-line information of the selected device element
                        DMUtil.HighlightDevice(uidoc, liOneLine[0], fiElement.Name + " is highlighted on the " + ViewLabelName + " diagram.");
                        return;
                    }

                    //more than one diagram documents this element: let the user choose the view
                    List<string> viewNames = new List<string>();
                    Dictionary<string, ElementId> viewMap = new Dictionary<string, ElementId>();

                    // Entries that no longer resolve, that have no owner view, or whose view is
                    // already listed are skipped. The dialog can therefore list fewer views than
                    // the list holds, and if none remain, nothing is highlighted and no message is
                    // shown.
                    foreach (ElementId id in liOneLine)
                    {
                        Element candidate = doc.GetElement(id);
                        if (candidate != null)
                        {
                            View candidateView = doc.GetElement(candidate.OwnerViewId) as View;
                            if (candidateView != null && !viewMap.ContainsKey(candidateView.Name))
                            {
                                viewNames.Add(candidateView.Name);
                                viewMap.Add(candidateView.Name, id);
                            }
                        }
                    }

                    // A natural sort orders embedded numbers by value, so "Diagram 2" comes before
                    // "Diagram 10".
                    using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                    {
                        viewNames.Sort(comparer);
                    }

                    ElementId idElementOneLine = null;

                    string strTitle = "Device is on multiple " + ViewLabelName + " diagrams.";
                    string strInstructions = "Select the " + ViewLabelName + " diagram view to make active.";

                    // The dialog shows views in pages of three. For example, with 7 views: the
                    // first page offers views 1–3 and "Show more views" (choice 4). Choice 4 drops
                    // the first three, the next page offers views 4–6, and one view is left after
                    // that, shown with a single button.
                    while (viewNames.Count > 0)
                    {
                        int choice;
                        if (viewNames.Count == 1)
                        {
                            choice = DMUtil.DoTaskDialog(strTitle, strInstructions, "Highlight on " + viewNames[0], true);
                        }
                        else if (viewNames.Count == 2)
                        {
                            choice = DMUtil.DoTaskDialog(strTitle, strInstructions, "Highlight on " + viewNames[0], "Highlight on " + viewNames[1], 1, true);
                        }
                        else if (viewNames.Count == 3)
                        {
                            choice = DMUtil.DoTaskDialog(strTitle, strInstructions, "Highlight on " + viewNames[0], "Highlight on " + viewNames[1], "Highlight on " + viewNames[2], 1, true);
                        }
                        else
                        {
                            // With four or more views the buttons show bare view names, without
                            // the "Highlight on" prefix used in the smaller dialogs.
                            choice = DMUtil.DoTaskDialog(strTitle, strInstructions, viewNames[0], viewNames[1], viewNames[2], "Show more views", 1, true);
                        }

                        int offered = Math.Min(viewNames.Count, 3);
                        // Choices 1 to offered map to viewNames[choice - 1], so choice 2 picks the
                        // second name on the current page.
                        if (choice >= 1 && choice <= offered)
                        {
                            string chosenName = viewNames[choice - 1];
                            if (viewMap.ContainsKey(chosenName))
                            {
                                idElementOneLine = viewMap[chosenName];
                                break;
                            }
                        }
                        else if (viewNames.Count > 3 && choice == 4)
                        {
                            //drop the views already offered and show the next ones
                            viewNames.RemoveRange(0, 3);
                        }
                        else
                        {
                            // Any other result, such as closing the dialog, ends the command with
                            // nothing highlighted.
                            return;
                        }
                    }

                    if (idElementOneLine != null)
                    {
                        DMUtil.HighlightDevice(uidoc, idElementOneLine, fiElement.Name + " is highlighted on the " + ViewLabelName + " diagram.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns null unless the instance is flagged as a feeder, so branch-circuit segments give
        /// null even though they store idDeviceDownstream.
        /// </summary>
        public static FamilyInstance DownStreamDeviceModelFromFeeder(FamilyInstance fiFeeder)
        {
            if (fiFeeder == null || !fiFeeder.IsValidObject) { return null; }

            DMElementInfo einfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
            if (!einfo.GetBool("bOneLineFeeder")) { return null; }
            
            Element e = fiFeeder.Document.GetElement(einfo.GetId("idDeviceDownstream"));
            return e as FamilyInstance;
        }

        /// <summary>
        /// Reads idPanelUpstream, which InitializeBranchCircuitLine sets from the circuit's base
        /// equipment rather than from the upstream diagram device. Non-feeders give null.
        /// </summary>
        public static FamilyInstance UpStreamDeviceModelFromFeeder(FamilyInstance fiFeeder)
        {
            if (fiFeeder == null || !fiFeeder.IsValidObject) { return null; }

            DMElementInfo einfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiFeeder);
            if (!einfo.GetBool("bOneLineFeeder")) { return null; }

            Element e = fiFeeder.Document.GetElement(einfo.GetId("idPanelUpstream"));
            return e as FamilyInstance;
        }
    }
}
