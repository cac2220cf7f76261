/*
 * Keeps a Revit one-line diagram's circuit graphics in step with the model. It places circuits
 * without user input, regenerates or erases their graphics on a view, picks feeder-segment and
 * end-of-line families through fallback chains, and copies data from model equipment onto its
 * one-line instances. Much of this reads element id lists kept in ElementInfo under keys such as
 * "OL_Feeder", "OL_Device" and "FirstDevice". Commands wrap their per-step transactions in a
 * TransactionGroup and end with Assimilate, so each command leaves a single undo entry.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>Places the given circuits on a one-line view without user interaction,
        /// generates their graphics, reorders the panel's feeders, and reports the inserted
        /// circuit element ids.
        /// </summary>
        public static bool InsertCircuitHeadless(UIDocument uidoc, View view, FamilyInstance fiPanel,
            List<ElectricalSystem> circuitsToInsert, bool bUp, XYZ insertion, XYZ wrapPoint,
            out int insertedCount, out List<long> insertedCircuitIds, out string error)
        {
            // The out parameters are set before the first return because C# requires it, so every
            // failure path reports zero, an empty id list and, where given, a message.
            insertedCount = 0;
            insertedCircuitIds = new List<long>();
            error = null;
            Document doc = uidoc.Document;
            var circuits = new List<ElectricalSystem>();
            // Circuits for which IsPanelOnlyFireAlarmCircuit is true are dropped here, so only the
            // remaining circuits reach placement.
            foreach (var circuit in circuitsToInsert)
                if (!IsPanelOnlyFireAlarmCircuit(circuit)) circuits.Add(circuit);
            // The call fails, with a pointer to panel insertion, only when every input circuit was
            // filtered out. An empty input list also lands here.
            if (circuits.Count == 0)
            {
                error = "All selected circuits are panel/feeder circuits — use edit_riser op insert_panel to place those panels.";
                return false;
            }

            // Circuit type data is loaded for this document before any placement or generation
            // below. UpdateCircuitOnOneLine for a list does the same before it generates.
            Circuit.CircuitTypeServices.Load(doc);

            // Circuits already on the view can't be placed twice.
            var activeViewOnlyCircuits = new List<ElectricalSystem>();
            // CreateInput returns null when the circuit's first device has no graphic on this
            // view, so only those circuits are kept for placement.
            foreach (var circuit in circuits)
                if (GenerateBranchCircuit.CreateInput(view, circuit) == null)
                    activeViewOnlyCircuits.Add(circuit);
            // An empty list means every remaining circuit already has graphics on this view, so
            // nothing is placed.
            if (activeViewOnlyCircuits.Count == 0)
            {
                error = "The selected circuit(s) are already inserted on this view.";
                return false;
            }

            // Auto-position mode only.
            var oLH_L = OneLineDiagram.InsertCircuitHelper.AutoCircuit(activeViewOnlyCircuits, fiPanel, bUp, uidoc, insertion, wrapPoint);
            if (oLH_L == null || oLH_L.Count == 0)
            {
                error = "Could not compute a placement for the circuit(s).";
                return false;
            }

            // Transactions run by GenerateAll and the feeder reorder are merged by Assimilate into
            // one undo step. If an exception leaves the group unfinished, disposing it rolls the
            // group back.
            using (TransactionGroup TGroup = new TransactionGroup(doc, "Insert Circuit (MCP)"))
            {
                TGroup.Start();
                OneLineDiagram.InsertCircuitHelper.GenerateAll(view, fiPanel, oLH_L);
                foreach (OneLineDiagram.InsertCircuitHelper oLH in oLH_L)
                    insertedCircuitIds.Add(((Element)oLH.circuit).Id.GetIdValue());
                // The reorder works on the panel's instance on this view, which DeviceFromModel
                // resolves from the model panel and the view id, not on the model panel itself.
                FamilyInstance fi = DeviceFromModel(fiPanel, ((Element)view).Id);
                // The first helper's input.bRight decides the reorder direction for every inserted
                // circuit.
                ReorderCircuitFeeders(fi, view, oLH_L.Count <= 0 ? new bool?() : new bool?(oLH_L[0].input.bRight));
                TGroup.Assimilate();
            }
            // The count is the number of placement helpers, the same length as insertedCircuitIds.
            insertedCount = oLH_L.Count;
            return true;
        }

        #region Public Static Methods - Independent of UI

        public static bool EditCircuit(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            var view = doc.ActiveView;

            return true;
        }

        /// <summary>
        /// Regenerates the circuits picked on the one-line. It returns true even when nothing was
        /// picked, in which case no transaction group is opened.
        /// </summary>
        public static bool UpdateCircuit(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            List<ElectricalSystem> list_of_circuits = null;
            if (OneLineDiagram.GetMultiCircuitFromOneLine(uidoc, out list_of_circuits))
            {
                // The flag is passed by ref through every circuit in the list, so the callee can
                // change it once and later circuits see the new value.
                bool displayError = true;
                using (TransactionGroup TGroup = new TransactionGroup(doc, commandName))
                {
                    TGroup.Start();
                    OneLineDiagram.UpdateCircuitOnOneLine(view, list_of_circuits, ref displayError);
                    TGroup.Assimilate();
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes the feeder, branch, device and end-of-line graphics of each selected circuit,
        /// but only those on the active view. It returns false when nothing was selected or when no
        /// selected circuit has graphics here.
        /// </summary>
        public static bool EraseCircuit(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            List<ElectricalSystem> list_of_circuits = null;
            if (!OneLineDiagram.GetMultiCircuitFromOneLine(uidoc, out list_of_circuits)) return false;

            using (TransactionGroup TGroup = new TransactionGroup(doc, commandName))
            {
                TGroup.Start();
                var erased = 0;
                foreach (ElectricalSystem circuit in list_of_circuits)
                {
                    DMElementInfo info = ElementInfo.GetCircuitInfo(circuit);

                    // Only delete graphics that live on this view.
                    List<ElementId> list_of_element_id = info.GetIdList("OL_Feeder");
                    list_of_element_id.AddRange(info.GetIdList("OL_BranchCircuit"));
                    list_of_element_id.AddRange(info.GetIdList("OL_Device"));
                    list_of_element_id.AddRange(info.GetIdList("OL_EOL"));

                    List<ElementId> onThisView = new();
                    foreach (ElementId id in list_of_element_id)
                    {
                        // Ids whose element is gone or is not a FamilyInstance are skipped rather
                        // than passed to Delete.
                        if (!(doc.GetElement(id) is FamilyInstance fi)) continue;
                        if (fi.OwnerViewId != view.Id) continue;   // drawn on another view — not ours to delete
                        onThisView.Add(id);
                    }
                    // A circuit with nothing on this view is not counted in erased. Its graphics
                    // on other views stay untouched.
                    if (onThisView.Count == 0) continue;           // nothing of this circuit drawn here

                    // Each circuit gets its own transaction inside the group, and the counter only
                    // rises after its delete commits.
                    using (Transaction trans = new Transaction(doc, "Erase circuit"))
                    {
                        trans.Start();
                        doc.Delete(onThisView);
                        trans.Commit();
                    }
                    erased++;
                }

                // With zero erased circuits the group is rolled back, so no empty undo entry is
                // left, and the user is told the circuit is not on this view.
                if (erased == 0)
                {
                    TGroup.RollBack();
                    DMUtil.MessageBox(
                        $"The selected circuit is not present in the current {OneLineDiagram.ViewLabelName} diagram view.");
                    return false;
                }

                TGroup.Assimilate();
            }
            return true;
        }

        /// <summary>
        /// Finds every view that shows this circuit and regenerates it there. Feeders are located
        /// through their "OL_Feeder" segment instances, and branch circuits through their
        /// "FirstDevice" instances.
        /// </summary>
        public static void UpdateCircuitOnOneLine(ElectricalSystem es, ref bool bDisplayError)
        {
            Document doc = es.Document;
            List<ElementId> viewIds = new List<ElementId>();
            List<int> list = new List<int>();
            DMElementInfo info = ElementInfo.GetCircuitInfo(es);
            if (Circuit.IsFeeder(es))
            {
                foreach (ElementId id in info.GetIdList("OL_Feeder"))
                {
                    if (!(doc.GetElement(id) is FamilyInstance fi)) continue;
                    // The int list tracks owner view ids already added, so a feeder with several
                    // segments on one view puts that view in viewIds only once.
                    if (list.Contains(fi.OwnerViewId.GetIntValue())) continue;
                    viewIds.Add(fi.OwnerViewId);
                    list.Add(fi.OwnerViewId.GetIntValue());
                }
            }
            else
            {
                // For branch circuits, the owner view of each first-device instance is added as it
                // is found, without the duplicate check used for feeders.
                foreach (ElementId id in info.GetIdList("FirstDevice"))
                {
                    if (!(doc.GetElement(id) is FamilyInstance fi)) continue;
                    viewIds.Add(fi.OwnerViewId);
                }
            }
            foreach (ElementId id in viewIds)
            {
                // Ids that do not resolve to a View are skipped.
                if (doc.GetElement(id) is View view)
                {
                    OneLineDiagram.UpdateCircuitOnOneLine(view, es, ref bDisplayError);
                }
            }
        }

        /// <summary>
        /// When CreateInput finds the circuit on this view, the circuit is fully regenerated.
        /// Otherwise only feeders are handled: their segments on this view are switched to the
        /// default segment type and refreshed. A non-feeder with no input, or a null circuit, is
        /// left alone.
        /// </summary>
        public static void UpdateCircuitOnOneLine(View oneLineView, ElectricalSystem es, ref bool bDisplayError)
        {
            var input = GenerateBranchCircuit.CreateInput(oneLineView, es);
            if (input != null)
            {
                GenerateBranchCircuit.DoGenerate(oneLineView, es, input, ref bDisplayError);
            }
            else
            {
                if (es != null)
                {
                    if (Circuit.IsFeeder(es))
                    {
                        // The default segment type is resolved before the transaction starts. The
                        // true argument is passed straight to LoadDefaultFeederSegmentGraphic.
                        FamilySymbol feederSegmentSymbol = OneLineDiagram.LoadDefaultFeederSegmentGraphic(es, true);
                        using (Transaction trans = new Transaction(es.Document, "trans"))
                        {
                            // The started flag goes to CommitIfStarted below, so the commit
                            // matches whether this call actually started the transaction.
                            bool startedTrans = trans.StartIfModifiable(((Element)es.BaseEquipment).Document);
                            // The symbol is activated before any segment is switched to it.
                            feederSegmentSymbol.Activate();
                            IEnumerable<FamilyInstance> source = OneLineDiagram.FeederFromCircuit(es, oneLineView.Id);
                            foreach (FamilyInstance fi in source)
                            {
                                // Segments that are not editable keep their type and data.
                                if (!fi.IsEditable()) continue;
                                // Only segments of a different type are swapped. Segments that
                                // already use the default symbol skip the save and restore.
                                if (fi.Symbol.Id != feederSegmentSymbol.Id)
                                {
                                    // Keep the segment's parameters across the type swap.
                                    List<DMUtil.ParameterInfo> savedParams = new List<DMUtil.ParameterInfo>();
                                    savedParams = DMUtil.SaveSharedAndFamilyParameters(fi);
                                    fi.ChangeTypeId(feederSegmentSymbol.Id);
                                    DMUtil.RestoreSharedAndFamilyParameters(fi, savedParams);
                                }
                                // Every editable segment gets the circuit's data, whether or not
                                // its type was swapped.
                                TransferData(es, fi, false);
                            }
                            trans.CommitIfStarted(((Element)es.BaseEquipment).Document, startedTrans);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads circuit types once, then for each circuit sets the device info on it before
        /// updating that circuit on the given view.
        /// </summary>
        public static void UpdateCircuitOnOneLine(View commandView, List<ElectricalSystem> es_list, ref bool bDisplayError)
        {
            var doc = commandView.Document;
            Circuit.CircuitTypeServices.Load(doc);
            foreach (ElectricalSystem es in es_list)
            {
                Device.SetDeviceInfoOnCircuit(es);
                OneLineDiagram.UpdateCircuitOnOneLine(commandView, es, ref bDisplayError);
            }
        }

        /// <summary>
        /// Always resolves the segment family with warnings turned on.
        /// </summary>
        public static FamilySymbol GetDefaultFeederSegmentGraphic(ElectricalSystem es)
        {
            return OneLineDiagram.LoadDefaultFeederSegmentGraphicImpl(es, true);
        }

        /// <summary>
        /// Resolves the feeder-segment symbol in this order: the circuit's own segment family, the
        /// circuit's circuit type, the panel's circuit type, the panel family type's circuit type,
        /// the document's circuit type, and finally the project default. A value of -1 moves the
        /// search on to the next level. When a circuit type is set but
        /// GetFeederSegmentFamilyAndType fails, the search jumps straight to the project default.
        /// For example, a circuit with type "X" and no segment mapping for "X" gets the project
        /// default, and the panel is never consulted.
        /// </summary>
        public static FamilySymbol LoadDefaultFeederSegmentGraphicImpl(
          ElectricalSystem es,
          bool bDisplayWarning)
        {
            var doc = ((Element)es).Document;

            string errorMessage = "\n\nTrying to load the default circuit segment.\n\n" +
                "Run the \"Project Options\" command.\n" +
                "Check the \"Default circuit segment graphic\" option.\n" +
                "Check the \"Default circuit segment type\" option.";

            string feederSegmentFamily = "";
            string feederSegmentType = "";

            DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
            // An explicit segment family on the circuit wins outright, and the family and type
            // names stored with it are loaded.
            if (circuitInfo.GetInt(CircuitFields.iFeederSegmentFamily) != -1)
            {
                feederSegmentFamily = circuitInfo.GetString(CircuitFields.sFeederSegmentFamily);
                feederSegmentType = circuitInfo.GetString(CircuitFields.sFeederSegmentType);

                return LoadFamily(
                    doc,
                    feederSegmentFamily,
                    feederSegmentType,
                    errorMessage,
                    bDisplayWarning,
                    true);
            }

            if (circuitInfo.GetInt(CircuitFields.iCircuitType) != -1)
            {
                var CircuitTypeName = circuitInfo.GetString(CircuitFields.sCircuitType);

                if (Circuit.CircuitTypeServices.GetFeederSegmentFamilyAndType(
                        CircuitTypeName,
                        out feederSegmentFamily,
                        out feederSegmentType,
                        doc))
                {
                    return LoadFamily(
                        doc,
                        feederSegmentFamily,
                        feederSegmentType,
                        errorMessage,
                        bDisplayWarning,
                        true);
                }

                return LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(
                    doc,
                    bDisplayWarning);
            }

            DMElementInfo panelInfo = ElementInfo.GetPanelInfo(((MEPSystem)es).BaseEquipment);
            if (panelInfo.GetInt(PanelFields.iCircuitType) != -1)
            {
                // A panel circuit-type value of 4 goes straight to the project default without
                // looking up a circuit type name.
                if (panelInfo.GetInt(PanelFields.iCircuitType) == 4)
                {
                    return LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(
                        doc,
                        bDisplayWarning);
                }

                var CircuitTypeName = panelInfo.GetString(PanelFields.sCircuitType);

                if (Circuit.CircuitTypeServices.GetFeederSegmentFamilyAndType(
                        CircuitTypeName,
                        out feederSegmentFamily,
                        out feederSegmentType,
                        doc))
                {
                    return LoadFamily(
                        doc,
                        feederSegmentFamily,
                        feederSegmentType,
                        errorMessage,
                        bDisplayWarning,
                        true);
                }

                return LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(
                    doc,
                    bDisplayWarning);
            }

            DMElementInfo familyInfo = ElementInfo.GetFamilyInfo(((MEPSystem)es).BaseEquipment);
            // The family info is indexed by an entry derived from the base equipment symbol's
            // name. This level compares against FamilyFields.Values.iDefault rather than -1.
            int P_Index = familyInfo.GetInt(ElementInfo.DMFamily.TypeName(((Element)((MEPSystem)es).BaseEquipment.Symbol).Name));
            if (familyInfo.GetInt(P_Index, FamilyFields.iCircuitType) != FamilyFields.Values.iDefault)
            {
                var CircuitTypeName = familyInfo.GetString(P_Index, FamilyFields.sCircuitType);
                if (Circuit.CircuitTypeServices.GetFeederSegmentFamilyAndType(
                        CircuitTypeName,
                        out feederSegmentFamily,
                        out feederSegmentType,
                        doc))
                {
                    return LoadFamily(
                        doc,
                        feederSegmentFamily,
                        feederSegmentType,
                        errorMessage,
                        bDisplayWarning,
                        true);
                }

                return LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(
                    doc,
                    bDisplayWarning);
            }

            // The document-wide circuit type name is the last lookup before the project default.
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);
            string CircuitTypeName2 = documentInfo.GetString("sCircuitType");

            if (Circuit.CircuitTypeServices.GetFeederSegmentFamilyAndType(
                    CircuitTypeName2,
                    out feederSegmentFamily,
                    out feederSegmentType,
                    doc))
            {
                return LoadFamily(
                    doc,
                    feederSegmentFamily,
                    feederSegmentType,
                    errorMessage,
                    bDisplayWarning,
                    true);
            }

            return LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(
                doc,
                bDisplayWarning);
        }

        /// <summary>
        /// Loads the segment family and type named by the two project default keys of the document
        /// info, with the same guidance message shown by the chain above.
        /// </summary>
        public static FamilySymbol LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(Document doc, bool bDisplayWarning)
        {
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);

            string errorMessage = "\n\nTrying to load the default circuit segment.\n\n" +
                "Run the \"Project Options\" command.\n" +
                "Check the \"Default circuit segment graphic\" option.\n" +
                "Check the \"Default circuit segment type\" option.";

            string feederSegmentFamily = documentInfo.GetString("OLD_feeder_default_Fire");
            string feederSegmentType = documentInfo.GetString("OLD_feederType_default_Fire");

            return LoadFamily(doc,
                              feederSegmentFamily,
                              feederSegmentType,
                              errorMessage,
                              bDisplayWarning,
                              true);
        }
        #endregion

        public static string InsertCircuit_WrapDirection_RegName => "FireWrapDirection";

        /// <summary>
        /// Chooses the end-of-line family and type by class A or class B. The circuit's stored
        /// setting is used first, then its circuit type's mapping, then the project default. A
        /// value of 3 yields two empty strings, and 4 forces the project default.
        /// </summary>
        public static void GetEndOfLineGraphicType(
          ElectricalSystem es,
          out string sEndOfLineGraphic,
          out string sEndOfLineType)
        {
            var classA = Circuit.EndOfLine.IsClassA(es);

            DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
            // Without circuit info, the project default for the computed class is used.
            if (circuitInfo == null)
            {
                OneLineDiagram.GetEndOfLineGraphicType_ProjectDefault(es, classA, out sEndOfLineGraphic, out sEndOfLineType);
            }
            else
            {
                var iGraphicType = classA ? circuitInfo.GetInt(CircuitFields.iClassAEndOfLineGraphic) : circuitInfo.GetInt(CircuitFields.iClassBEndOfLineGraphic);
                // With -1, the circuit's circuit type supplies the family and type. When no
                // circuit type model is found, the project default is used instead.
                if (iGraphicType == -1)
                {
                    CircuitTypeModel circuitTypeModel = Circuit.CircuitTypeServices.GetCircuitTypeFromCircuit(es, ((Element)es).Document);
                    if (circuitTypeModel == null)
                    {
                        OneLineDiagram.GetEndOfLineGraphicType_ProjectDefault(es, classA, out sEndOfLineGraphic, out sEndOfLineType);
                    }
                    else Circuit.CircuitTypeServices.GetEndOfLineFamilyAndType(circuitTypeModel.Name, out sEndOfLineGraphic, out sEndOfLineType, ((Element)es).Document, classA);
                }
                else if (iGraphicType == 4)
                {
                    OneLineDiagram.GetEndOfLineGraphicType_ProjectDefault(es, classA, out sEndOfLineGraphic, out sEndOfLineType);
                }
                else if (iGraphicType == 3)
                {
                    sEndOfLineGraphic = "";
                    sEndOfLineType = "";
                }
                else
                {
                    // Any other value uses the circuit's own family and type strings for the
                    // computed class.
                    sEndOfLineGraphic = classA ? circuitInfo.GetString(CircuitFields.sClassAEndOfLineGraphic) : circuitInfo.GetString(CircuitFields.sClassBEndOfLineGraphic);
                    sEndOfLineType = classA ? circuitInfo.GetString(CircuitFields.sClassAEndOfLineType) : circuitInfo.GetString(CircuitFields.sClassBEndOfLineType);
                }
            }
        }

        /// <summary>
        /// Reads the document's default end-of-line family and type keys for the given class. Both
        /// outputs are empty when the document has no info.
        /// </summary>
        public static void GetEndOfLineGraphicType_ProjectDefault(
          ElectricalSystem es,
          bool isClassA,
          out string sEndOfLineGraphic,
          out string sEndOfLineType)
        {
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(((Element)es).Document);
            if (documentInfo == null)
            {
                sEndOfLineGraphic = "";
                sEndOfLineType = "";
            }
            else
            {
                string eolGraphicClass = isClassA ? "Generate_Riser_defaultEndOfLineGraphicClassA" : "Generate_Riser_defaultEndOfLineGraphicClassB";
                string eolTypeClass = isClassA ? "Generate_Riser_defaultEndOfLineTypeClassA" : "Generate_Riser_defaultEndOfLineTypeClassB";

                sEndOfLineGraphic = documentInfo.GetString(eolGraphicClass);
                sEndOfLineType = documentInfo.GetString(eolTypeClass);
            }
        }

        /// <summary>
        /// Pushes a model element's data onto its one-line graphics in three passes: device
        /// instances, then feeder segments, then circuit instances. Instances rejected by
        /// SpecialCheck or not editable are skipped in every pass.
        /// </summary>
        public static void TransferDataFromEquipmentImpl(FamilyInstance fiModel)
        {
            Document doc = fiModel.Document;

            DMElementInfo info = ElementInfo.GetPanelOrFamilyInstanceInfo(fiModel);
            // All device instances are updated inside one transaction, with the model element as
            // the data source and true as the flag.
            using (Transaction trans = new Transaction(doc, "UpdateOneLine"))
            {
                trans.Start();
                foreach (ElementId ids in info.GetIdList("OL_Device"))
                {
                    if (!(doc.GetElement(ids) is FamilyInstance fi)) continue;
                    if (NotModifiableSingleton.Instance.SpecialCheck(fi)) continue;
                    if (!fi.IsEditable()) continue;
                    TransferData(fiModel, doc.GetElement(ids), true);
                }
                trans.Commit();
            }

            List<ElementId> list_of_circuits = info.GetIdList("OL_Feeder");
            // A non-panel element with no feeder ids of its own falls back to its electrical
            // systems. The loop reassigns the list for each system whose type is Circuit and whose
            // base equipment is set, so the last such system's feeder ids are the ones used.
            if (!DistributionEquipment.IsPanel(fiModel) && list_of_circuits.Count() == 0)
            {
                MEPModel pm = fiModel.MEPModel;
                if (pm != null)
                {
                    foreach (ElectricalSystem es in pm.GetElectricalSystems())
                    {
                        // Feeder Check
                        if (es.CircuitType == CircuitType.Circuit)
                        {
                            if (es.BaseEquipment != null)
                            {
                                DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(es);
                                list_of_circuits = circuitInfo.GetIdList("OL_Feeder");
                            }
                        }
                    }
                }
            }

            foreach (ElementId ids in list_of_circuits)
            {
                if (!(doc.GetElement(ids) is FamilyInstance fi)) continue;
                if (NotModifiableSingleton.Instance.SpecialCheck(fi)) continue;
                if (!fi.IsEditable()) continue;
                DMElementInfo deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                // Only instances whose info marks them as one-line feeders, and whose stored
                // circuit id resolves to an ElectricalSystem, get data. That data comes from the
                // circuit, not from the model element.
                if (!deviceInfo.GetBool("bOneLineFeeder")) continue;
                if (deviceInfo.TryGetId("idCircuit", out ElementId id1))
                {
                    if (doc.GetElement(id1) is ElectricalSystem es)
                    {
                        // Each feeder segment is updated in its own transaction.
                        using (Transaction trans = new Transaction(doc, "UpdatingOneLine"))
                        {
                            trans.Start();
                            TransferData(es, fi, false);
                            trans.Commit();
                        }
                    }
                }
            }

            // The "OL_Circuit" pass repeats the feeder checks, so its instances also need the
            // feeder flag and a resolvable circuit id.
            foreach (ElementId ids in info.GetIdList("OL_Circuit"))
            {
                if (!(doc.GetElement(ids) is FamilyInstance fi)) continue;
                if (NotModifiableSingleton.Instance.SpecialCheck(fi)) continue;
                if (!fi.IsEditable()) continue;
                DMElementInfo deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
                if (!deviceInfo.GetBool("bOneLineFeeder")) continue;
                if (deviceInfo.TryGetId("idCircuit", out ElementId id2))
                {
                    if (doc.GetElement(id2) is ElectricalSystem es)
                    {
                        using (Transaction trans = new Transaction(doc, "UpdatingOneLine"))
                        {
                            trans.Start();
                            TransferData(es, fi, false);
                            trans.Commit();
                        }
                    }
                }
            }
        }
    }
}
