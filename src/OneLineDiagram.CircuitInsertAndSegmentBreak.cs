/*
 * Inserts branch circuits onto a one-line diagram view, keeps neighboring circuits clear of a
 * redrawn circuit, and edits feeder segment graphics on the active view. InsertCircuit picks a
 * panel, runs the insert dialog, sets aside fire alarm panel feeders, and generates only circuits
 * not yet drawn, inside one transaction group that ends by reordering the panel's feeders.
 * ShiftNeighborsClearOfRedraw uses GetCircuitRowExtents to find the vertical strip each circuit
 * occupies, and moves neighbors in a cascade through MoveCircuitOnView, which commits its own
 * transaction per circuit. FeederSegmentBreakImpl projects a picked point onto a segment and
 * splits it into a jog made of new lines, re-pointing tags as needed. FeederSegmentAddImpl chains
 * new segments from picked points until the user stops picking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities.Extensions;

using SW = System.Windows;
using SWF = System.Windows.Forms;

namespace ZallaNix
{
   public static partial class OneLineDiagram
   {
      /// <summary>
      /// Builds the model, view model and view in that order. The model is saved only when the
      /// dialog returns true, so a cancel or a close (false or null) discards the edits.
      /// </summary>
      private static void RunUserOptionsImpl()
      {
         var model = new UserOptionsFireModel();
         var viewModel = new UserOptionsFireViewModel (model);
         var view = new UserOptionsFireView (viewModel);
         if (view.ShowDialog() == true)
         {
            model.Save();
         }
      }

      public static void InstanceEditImpl(Autodesk.Revit.UI.ExternalCommandData commandData, string commandName)
      {
         UIForm.EditInstance.InstanceEditCommand(commandData, commandName);
      }

      public static void PanelEditImpl(Autodesk.Revit.UI.UIDocument uidoc, System.Collections.Generic.List<int> panel_id_list)
      {
         UIForm.EditPanelDeviceViewModel.EditPanelCommandFromOther(uidoc, panel_id_list);
      }

      /// <summary>
      /// True if <paramref name="es"/> is a feeder to a fire alarm panel and tracing the
      /// circuit finds no devices on it.
      /// </summary>
      private static bool IsPanelOnlyFireAlarmCircuit(Autodesk.Revit.DB.Electrical.ElectricalSystem es)
      {
         // The trace runs only for a feeder whose fed instance exists and is a fire panel. Any
         // other circuit returns false at once.
         if (!Circuit.IsFeeder(es, out Autodesk.Revit.DB.FamilyInstance fi) || fi == null || !DistributionEquipment.IsFirePanel(fi)) return false;
         // The trace needs this dictionary by ref, but its contents are not used here.
         Dictionary<int, int> pathDict = new Dictionary<int, int>();
         List<Autodesk.Revit.DB.FamilyInstance> list = Circuit.TraceDevicesOnCircuitSingleList(es, ref pathDict);
         // An empty trace result means nothing hangs off the panel feeder, so it counts as a
         // panel-only circuit.
         return list.Count == 0;
      }

      /// <summary>
      /// Gets the row extents (horizontal strip) of a circuit: the min and max Y of its devices on the given one-line.
      /// OL_Device only, limited to devices on this view whose primary circuit is this circuit.
      /// </summary>
      public static bool GetCircuitRowExtents(Autodesk.Revit.DB.Electrical.ElectricalSystem circuit, Autodesk.Revit.DB.View viewOneLine, out double rowMin, out double rowMax)
      {
         // The out values are zeroed first, so a caller that ignores the false result sees 0 and
         // 0.
         rowMin = 0;
         rowMax = 0;
         bool bFound = false;
         Autodesk.Revit.DB.Document doc = ((Autodesk.Revit.DB.Element)circuit).Document;
         DMElementInfo eleInfo = ElementInfo.GetCircuitInfo(circuit);
         // Candidates come from the circuit's stored OL_Device list. The filters below drop stale
         // ids, devices on other views, and devices whose primary circuit is a different one.
         foreach (Autodesk.Revit.DB.ElementId idDevice in eleInfo.GetIdList("OL_Device"))
         {
            if (!(doc.GetElement(idDevice) is Autodesk.Revit.DB.FamilyInstance fiDevice) || !((Autodesk.Revit.DB.Element)fiDevice).IsValidObject) continue;
            // Devices owned by any other view are skipped, so the extents describe this one-line
            // view only.
            if (((Autodesk.Revit.DB.Element)fiDevice).OwnerViewId != ((Autodesk.Revit.DB.Element)viewOneLine).Id) continue;
            DMElementInfo eleInfoDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
            // A device can be listed under this circuit while its primary circuit is another one.
            // Such shared devices are left out so they do not widen this row.
            if (eleInfoDevice.GetId("PrimaryCircuit") != ((Autodesk.Revit.DB.Element)circuit).Id) continue;
            // Only the insertion point's Y is used, so the extent spans insertion points rather
            // than full graphics. For example, devices at Y 2, 5 and 3 give rowMin 2 and rowMax 5.
            double y = DMUtil.InsertionPoint(fiDevice).Y;
            if (!bFound)
            {
               rowMin = y; rowMax = y; bFound = true;
            }
            else
            {
               rowMin = System.Math.Min(rowMin, y);
               rowMax = System.Math.Max(rowMax, y);
            }
         }
         // Returns false when no device passed the filters, and callers then skip the circuit.
         return bFound;
      }

      /// <summary>
      /// After generating a circuit at a given Y on a one-line, moves the circuits at/beyond
      /// that Y away from the inserted circuit based on user-selected direction (up/down).
      ///
      /// When bUp is TRUE (Feeds UP):
      ///   - Search upward: circuits above are shifted up
      ///   - Inserted circuit stays below the neighboring circuits
      ///
      /// When bUp is FALSE (Feeds DOWN):
      ///   - Search downward: circuits below are shifted down
      ///   - Inserted circuit stays above the neighboring circuits
      ///
      /// All circuits are processed in a cascade to ensure proper spacing clearance throughout the layout.
      /// </summary>
      public static void ShiftNeighborsClearOfRedraw(Autodesk.Revit.DB.View viewOneLine, Autodesk.Revit.DB.Electrical.ElectricalSystem circuit)
      {
        // Any exception ends the shift quietly. Neighbors already moved stay moved, because each
        // MoveCircuitOnView call commits its own transaction.
        try
        {
          // A shared flag lets callers turn off neighbor shifting during their own redraws.
          if (bSuppressShiftNeighborsOnRedraw) return;
          if (viewOneLine == null || circuit == null || !((Autodesk.Revit.DB.Element)circuit).IsValidObject) return;

         // A null input means the circuit cannot be laid out on this view, so there is nothing to
         // keep clear.
         GenerateBranchCircuit.Input input = GenerateBranchCircuit.CreateInput (viewOneLine, circuit);
         if (input == null) return;
         Autodesk.Revit.DB.FamilyInstance equipment = circuit.BaseEquipment;
         if (equipment == null || !((Autodesk.Revit.DB.Element)equipment).IsValidObject) return;
         Autodesk.Revit.DB.MEPModel modelPanel = equipment.MEPModel;
         if (modelPanel == null) return;

         // The inserted circuit must have at least one of its own devices on the view, or there is
         // no edge to measure from.
         if (!GetCircuitRowExtents(circuit, viewOneLine, out double rowMin, out double rowMax)) return;

         GenerateSingleLine.GenerateSettings settings = new GenerateSingleLine.GenerateSettings(viewOneLine, true);
         // The vertical spacing setting is the required gap between rows. A zero or negative value
         // turns shifting off.
         double minSpacing = settings.CircuitVerticalSpacing;
         if (minSpacing <= 0) return;

         // iSign turns every distance into "how far in the shift direction". It is +1 for up and
         // -1 for down, so one formula covers both cases.
         int iSign = input.bUp ? 1 : -1;
         double y0 = input.pInsertion.Y;
         // The clearance starts at the inserted circuit's edge that faces the shift direction: its
         // top row when going up, its bottom row when going down.
         double clearEdge = input.bUp ? rowMax : rowMin;

         // Collect same-panel neighbors.
         List<System.Tuple<Autodesk.Revit.DB.Electrical.ElectricalSystem, double, double>> neighbors = new List<System.Tuple<Autodesk.Revit.DB.Electrical.ElectricalSystem, double, double>> ();
         // Only circuits fed from the same base equipment count as neighbors.
         foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem circuitNeighbor in modelPanel.GetAssignedElectricalSystems ())
         {
            if (circuitNeighbor == null || !((Autodesk.Revit.DB.Element)circuitNeighbor).IsValidObject) continue;
            if (((Autodesk.Revit.DB.Element)circuitNeighbor).Id == ((Autodesk.Revit.DB.Element)circuit).Id) continue;
            GenerateBranchCircuit.Input inputNeighbor = GenerateBranchCircuit.CreateInput (viewOneLine, circuitNeighbor);
            if (inputNeighbor == null) continue;
            // Circuits drawn on the other side of the panel (a different bRight) never collide
            // with this row and are ignored.
            if (inputNeighbor.bRight != input.bRight) continue;

            if (!GetCircuitRowExtents(circuitNeighbor, viewOneLine, out double minOtherMinY, out double minOtherMaxY)) continue;

            // The facing edge is the side of the neighbor nearest the inserted circuit. Neighbors
            // whose facing edge is not beyond the insertion Y by more than 0.0001 in the shift
            // direction are skipped. For example, going up with y0 = 10, a neighbor whose bottom
            // is at 9 gives (9 - 10) * 1 = -1 and is skipped.
            double neighborFacing = input.bUp ? minOtherMinY : minOtherMaxY;
            if ((neighborFacing - y0) * iSign <= 0.0001) continue;

            neighbors.Add(new System.Tuple<Autodesk.Revit.DB.Electrical.ElectricalSystem, double, double> (circuitNeighbor, minOtherMinY, minOtherMaxY));
         }
         
         // Sort neighbors by their facing edge, measured in the shift direction.
         neighbors.Sort((a, b) => CompareCoordThenId ((input.bUp ? a.Item2 : a.Item3) * iSign, (input.bUp ? b.Item2 : b.Item3) * iSign, false,
                                                     ((Autodesk.Revit.DB.Element)a.Item1).Id, ((Autodesk.Revit.DB.Element)b.Item1).Id));

         // Cascade the clearance requirement
         foreach (System.Tuple<Autodesk.Revit.DB.Electrical.ElectricalSystem, double, double> n in neighbors)
         {
            // Local copies are moved along with a successful shift so the cascade edge below
            // reflects the neighbor's new position.
            double rangeMin = n.Item2;
            double rangeMax = n.Item3;

            double neighborFacing = input.bUp ? rangeMin : rangeMax;

            // Required = this circuit's vertical bound + gap in the direction away from inserted circuit
            double required = (clearEdge + minSpacing * iSign - neighborFacing) * iSign;
            
            // Apply shift if neighbor needs to move away
            if (required > 0.0001)
            {
               // The tracked range is updated only if the move succeeded. A refused move, for
               // example when a pinned element is involved, leaves the neighbor's old range to
               // form the next clear edge.
               if (MoveCircuitOnView (n.Item1, new Autodesk.Revit.DB.XYZ (0.0, required * iSign, 0.0), viewOneLine))
               {
                  rangeMin += required * iSign;
                  rangeMax += required * iSign;
               }
            }
            
            // Update clearEdge for next neighbor in cascade: expand ONLY in neighbor's own direction
            // UP cascade: clearEdge only grows upward (max Y)
            // DOWN cascade: clearEdge only grows downward (min Y)
            clearEdge = input.bUp ? System.Math.Max (clearEdge, rangeMax) : System.Math.Min (clearEdge, rangeMin);
         }
        }
        catch { }
      }

      /// <summary>
      /// Moves a circuit's one-line graphics on the view by the given offset.
      /// </summary>
      public static bool MoveCircuitOnView(Autodesk.Revit.DB.Electrical.ElectricalSystem es, Autodesk.Revit.DB.XYZ moveOffset, Autodesk.Revit.DB.View viewOneLine)
      {
         // Returns false when there is nothing valid to move. In that case the caller keeps the
         // neighbor's old range.
         if (es == null || !((Autodesk.Revit.DB.Element)es).IsValidObject || viewOneLine == null) return false;

         Autodesk.Revit.DB.Document doc = ((Autodesk.Revit.DB.Element)es).Document;
         DMElementInfo eleInfo = ElementInfo.GetCircuitInfo(es);
          // The first device on the view is the anchor. If it is missing, not editable or pinned,
          // the whole circuit stays put.
          Autodesk.Revit.DB.FamilyInstance fiPanel = FirstDeviceOnView (es, viewOneLine);
         if (fiPanel == null) return false;
         if (!((Autodesk.Revit.DB.Element)fiPanel).IsEditable() || ((Autodesk.Revit.DB.Element)fiPanel).Pinned) return false;

         // Gather targets: devices, EOLs, branch circuit segments. The devices and EOLs
         // are checked against their primary circuit below.
         List<Autodesk.Revit.DB.ElementId> ids = eleInfo.GetIdList("OL_Device");
         ids.AddRange(eleInfo.GetIdList("OL_EOL"));
         // primaryIdCount marks where devices and EOLs end in the combined list. Only entries
         // before it are checked against their primary circuit; branch circuit segments after it
         // are not.
         int primaryIdCount = ids.Count;
         ids.AddRange(eleInfo.GetIdList("OL_BranchCircuit"));

         List<Autodesk.Revit.DB.FamilyInstance> fiToMove = new List<Autodesk.Revit.DB.FamilyInstance>();
         List<Autodesk.Revit.DB.ElementId> moveIds = new List<Autodesk.Revit.DB.ElementId>();
         for (int index = 0; index < ids.Count; index++)
         {
            Autodesk.Revit.DB.ElementId idFi = ids[index];
            // Duplicate ids are skipped. moveIds records every id seen, including ones later
            // dropped for being invalid or on another view.
            if (moveIds.Contains (idFi)) continue;
            moveIds.Add (idFi);
            if (!(doc.GetElement (idFi) is Autodesk.Revit.DB.FamilyInstance fi) || !((Autodesk.Revit.DB.Element)fi).IsValidObject) continue;
            if (((Autodesk.Revit.DB.Element)fi).OwnerViewId != ((Autodesk.Revit.DB.Element)viewOneLine).Id) continue;
            if (index < primaryIdCount)
            {
               Autodesk.Revit.DB.ElementId idPrimaryCircuit = ElementInfo.GetOneLineInstanceDeviceInfo (fi).GetId ("PrimaryCircuit");
               // A device or EOL whose primary circuit is another circuit aborts the entire move
               // before any transaction starts, so shared devices are never dragged with this
               // circuit. A device with no primary circuit recorded passes.
               if (idPrimaryCircuit != Autodesk.Revit.DB.ElementId.InvalidElementId && idPrimaryCircuit != ((Autodesk.Revit.DB.Element)es).Id) return false;
            }
            // One pinned or non-editable element on the view aborts the whole move, rather than
            // moving only part of the circuit.
            if (!((Autodesk.Revit.DB.Element)fi).IsEditable() || ((Autodesk.Revit.DB.Element)fi).Pinned) return false;
            fiToMove.Add (fi);
         }
         // Returns false when nothing on this view belongs to the circuit.
         if (fiToMove.Count == 0) return false;

         using (Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction (doc, "Shift circuit clear of redraw"))
         {
            bool b = t.StartIfModifiable (doc);
            foreach (Autodesk.Revit.DB.FamilyInstance fi in fiToMove)
            {
               // The anchor is skipped inside the transaction. MoveEquipment moves it after the
               // commit, using the same offset.
               if (((Autodesk.Revit.DB.Element)fi).Id == ((Autodesk.Revit.DB.Element)fiPanel).Id)
               {
                  continue;
               }
               DMUtil.Move (fi, moveOffset, false);
            }
            t.CommitIfStarted (doc, b);
         }
         
         // Move the first device on the view after the transaction commits
         MoveEquipment(fiPanel, moveOffset, viewOneLine);
         return true;
      }

      public static bool InsertCircuit(Autodesk.Revit.UI.UIDocument uidoc, string commandName)
      {
         Autodesk.Revit.DB.Document doc = uidoc.Document;
         Autodesk.Revit.DB.View view = doc.ActiveView;
         // Returns false if the user cancels the selection.
         if (!SelectOneLineDevice("Select panel to insert circuit from:", uidoc, out var fiOneLine))
         {
            return false;
         }

         // The picked one-line graphic is mapped to its model element. Only a panel is accepted.
         Autodesk.Revit.DB.FamilyInstance fiPanel = DeviceModelFromOneLine(fiOneLine);
         if (!DistributionEquipment.IsPanel(fiPanel))
         {
            DMUtil.MessageBox("Selected device is not a panel.");
            return false;
         }

         ZallaNix.UIForm.InsertCircuitModel model = new ZallaNix.UIForm.InsertCircuitModel(fiPanel);
         ZallaNix.UIForm.InsertCircuitViewModel viewModel = new ZallaNix.UIForm.InsertCircuitViewModel();
         viewModel.Init(model, doc);
         var view2 = new ZallaNix.UIForm.InsertCircuit(viewModel);
         // A dialog result of null or false is treated as a cancel.
         if (!view2.ShowDialog().GetValueOrDefault())
         {
            return false;
         }

         List<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuitsToGenerate = model.SelectedCircuits;
         // When no circuits are multi-selected, the dialog's single circuit is used. With neither,
         // the command ends.
         if (circuitsToGenerate == null || circuitsToGenerate.Count == 0)
         {
            if (model.Circuit != null)
               circuitsToGenerate = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem>() { model.Circuit };
            else
               return false;
         }

         // Separate fire alarm panel circuits, which have no devices to insert
         List<Autodesk.Revit.DB.Electrical.ElectricalSystem> panelCircuits = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem> ();
         List<Autodesk.Revit.DB.Electrical.ElectricalSystem> generatableCircuits = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem> ();
         foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem es in circuitsToGenerate)
         {
            // Fire alarm panel feeders with no traced devices go to panelCircuits. Every other
            // circuit is generatable.
            if (IsPanelOnlyFireAlarmCircuit(es))
               panelCircuits.Add(es);
            else
               generatableCircuits.Add(es);
         }

         if (panelCircuits.Count > 0)
         {
            // A single selected panel-only circuit is passed on to InsertDevice with the fed
            // panel's id, or null when no panel is found. No circuit is generated in that case.
            if (circuitsToGenerate.Count == 1)
            {
               Circuit.IsFeeder (panelCircuits[0], out Autodesk.Revit.DB.FamilyInstance fiPanel2);
               InsertDevice(uidoc, commandName, fiPanel2?.Id);
               return true;
            }
            // Several circuits that are all panel-only leave nothing to generate.
            if (generatableCircuits.Count == 0)
            {
               DMUtil.MessageBox("The selected circuits are panel circuits. Use the Panel Insert command to insert the panels individually.");
               return false;
            }
            // With a mix, the panel circuits are listed by callout in one message, and the rest
            // continue.
            string panelNames = "";
            foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem es in panelCircuits)
               panelNames += "\n  • " + Circuit.GetCircuitCallout(es);
            DMUtil.MessageBox("The following selected circuits are panel circuits and will not be inserted. Use the Panel Insert command to insert the panels individually." + panelNames);
            circuitsToGenerate = generatableCircuits;
         }

         // Circuit type services are loaded for this document before any input is built or
         // generated.
         Circuit.CircuitTypeServices.Load(doc);

         List<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuitsNew = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem> ();
         List<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuitsExisting = new List<Autodesk.Revit.DB.Electrical.ElectricalSystem> ();

         foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem circuit in circuitsToGenerate)
         {
            // A non-null input means the circuit already has graphics on this view. Such circuits
            // are counted as existing and are not generated again.
            GenerateBranchCircuit.Input inputTest = GenerateBranchCircuit.CreateInput (view, circuit);
            if (inputTest == null)
            {
               circuitsNew.Add (circuit);
            }
            else
            {
               circuitsExisting.Add (circuit);
            }
         }

         // If all selected circuits are already inserted, just highlight them
         if (circuitsNew.Count == 0 && circuitsExisting.Count > 0)
         {
            string calloutList = "";
            List<Tuple<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.FamilyInstance>> fisTest2 = new List<Tuple<Autodesk.Revit.DB.FamilyInstance, Autodesk.Revit.DB.FamilyInstance>>();
            foreach (Autodesk.Revit.DB.Electrical.ElectricalSystem circuitTest in circuitsExisting)
            {
               fisTest2.AddRange (GetDevicesOnCircuitInOneLine (circuitTest, view.Id));
               calloutList += "\n" + Circuit.GetCircuitCallout (circuitTest);
            }
            // Only the second element of each device tuple is highlighted. When at least one new
            // circuit exists, existing circuits are dropped without a message and only the new
            // ones go on.
            DMUtil.HighlightDevice(uidoc, fisTest2.Select (t => t.Item2).ToList (), string.Concat ("The following circuits are already inserted:", calloutList));
            return true;
         }

         // model.bUp carries the dialog's up or down choice into the automatic layout.
         List<InsertCircuitHelper> circuits = InsertCircuitHelper.AutoCircuit (circuitsNew, fiPanel, model.bUp, uidoc);
         if (circuits == null || circuits.Count == 0)
            return false;

         using TransactionGroup tg = new TransactionGroup(doc, commandName);
         // Generation and feeder reordering both run inside this group, and Assimilate merges them
         // into a single undo step.
         tg.Start();
         InsertCircuitHelper.GenerateAll (view, fiPanel, circuits);

         // Reorder the panel's circuit feeders after inserting the new circuits.
         FamilyInstance fiPanelOL = DeviceFromModel (model.Panel, view.Id);
         // Feeders are reordered on the side used by the first generated circuit. The null default
         // is kept for an empty list.
         System.Nullable<bool> bRightForReorder = null;
         if (circuits.Count > 0)
         {
            // Use the first circuit's direction as reference for reordering
            bRightForReorder = circuits[0].input.bRight;
         }
         ReorderCircuitFeeders (fiPanelOL, view, bRightForReorder);
         tg.Assimilate();

         return true;
      }

      #region feeder segment editing

      public static void FeederSegmentBreakImpl(Autodesk.Revit.UI.UIDocument uidoc, string commandName)
      {
         Autodesk.Revit.DB.Document doc = uidoc.Document;
         Autodesk.Revit.DB.View view = doc.ActiveView;

         // Only feeder segment graphics can be picked.
         Autodesk.Revit.DB.FamilyInstance fi = SelectOneLineBranchCircuit("Select circuit segment to break:", uidoc, "feeder");
         if (fi == null || !((Autodesk.Revit.DB.Element)fi).IsValidObject)
            return;

         Autodesk.Revit.DB.XYZ p2;
         try
         {
            // A cancel here returns before any transaction exists.
            p2 = uidoc.Selection.PickPoint("Specify break point on segment:");
         }
         catch (Autodesk.Revit.Exceptions.OperationCanceledException)
         {
            return;
         }

         using TransactionGroup tg = new TransactionGroup(doc);
         using Transaction t = new Transaction(doc, commandName);
         // Returns below this point leave the group and transaction uncommitted. Disposing them
         // through using rolls the changes back.
         tg.Start(commandName);
         t.Start();

         Autodesk.Revit.DB.XYZ p3;
         // p3 sets both the jog's offset distance and which side of the break gets offset.
         if (!DMUtil.GetSecondPoint(uidoc, p2, out p3, "Specify location for new segment:", true, false))
            return;

         Autodesk.Revit.DB.XYZ seg_start, seg_end;
         if (!GetFeederPoints(fi, out seg_start, out seg_end))
            return;

         // Projects the picked point onto the segment's line without clamping it to the ends. For
         // example, a segment from (0,0) to (10,0) with p2 at (4,3) gives unit (1,0), dot 4 and
         // p2Prime (4,0).
         Autodesk.Revit.DB.XYZ p2Prime = seg_start + (seg_end - seg_start).Normalize() * (seg_end - seg_start).Normalize ().DotProduct (p2 - seg_start);

         Autodesk.Revit.DB.FamilySymbol symbol = DefaultFeederSegmentSymbol (fi, doc);
         if (symbol == null || !((Autodesk.Revit.DB.Element)symbol).IsValidObject)
            return;

         // Builds a point one unit from seg_start along the left-hand normal (+90°). Subtracting
         // seg_start from it gives the unit normal.
         Autodesk.Revit.DB.XYZ direction = DMUtil.Polar(seg_start, DMUtil.Angle(seg_start, seg_end) + Math.PI / 2, 1);
         // Keeps only the part of p3 - seg_start that lies along the normal, so the offset is
         // perpendicular to the segment. For the segment above, p3 at (6,2) gives direction (0,2).
         direction = (p3 - seg_start).DotProduct (direction - seg_start) * (direction - seg_start);

         Autodesk.Revit.DB.XYZ p2Offset;
         bool insertOnStart;
         int segmentshifted = 0;


         // A p3 on the segment's line gives no offset. The document's OLD_feeder_offset_Fire
         // value, scaled to the view, is used instead, or 0.3 scaled when that value is zero,
         // always on the left-hand normal.
         if (direction.IsZeroLength ())
         {
            DMElementInfo settings = ElementInfo.GetDocumentInfo(doc);
            double offset = DMUtil.Dimscale(view, settings.GetDouble("OLD_feeder_offset_Fire"));
            if (offset == 0)
               offset = DMUtil.Dimscale(view, 0.3);
            direction = DMUtil.Polar(seg_start, DMUtil.Angle(seg_start, seg_end) + Math.PI / 2, offset) - seg_start;
         }

         // p2Offset is the far end of the jog, perpendicular to the segment at the break point.
         p2Offset = p2Prime + direction;

         // Positive when p3 lies toward seg_start from the break. For example, p2Prime (4,0),
         // seg_start (0,0) and p3 (1,2) give (-3,2)·(-4,0) = 12, so the start side is the one
         // offset.
         insertOnStart = (p3 - p2Prime).DotProduct (seg_start - p2Prime) > 0;

         Autodesk.Revit.DB.FamilyInstance newFeeder, newFeeder2;
         // The symbol location is carried over only when the original uses a different family from
         // the default segment symbol and has a nonzero SymbolLocation. loc_x is then compared
         // with distances from seg_start.
         bool breaksegmenttemp = (fi.Symbol.Family.Id != symbol.Family.Id);
         double loc_x = 0;
         if (breaksegmenttemp)
         {
            double sloc = DMUtil.GetParamDouble(fi, SymbolLocation);
            loc_x = sloc;
            if (sloc == 0)
               breaksegmenttemp = false;
         }
         List<Tuple<IndependentTag, XYZ>> tagsList = new List<Tuple<IndependentTag, XYZ>>();
         // Tags and their head positions are captured before any geometry changes, so later moves
         // can be measured against the original layout.
         foreach (Autodesk.Revit.DB.ElementId id in fi.GetDependentElements(new Autodesk.Revit.DB.ElementClassFilter(typeof(Autodesk.Revit.DB.IndependentTag))))
         {
            Autodesk.Revit.DB.IndependentTag tag = doc.GetElement(id) as Autodesk.Revit.DB.IndependentTag;
            if (tag == null) continue;
            var tagPos = tag.TagHeadPosition;
            tagsList.Add(new Tuple<IndependentTag, XYZ>(tag, tagPos));
         }

         Autodesk.Revit.DB.XYZ directionFeeder = (seg_end - seg_start).Normalize();

         if (insertOnStart)
         {
            // The original is trimmed to end at the break, and its start-side piece is offset by
            // direction. FeederOffset's return value decides the upstream flag handoff further
            // down.
            SetSegmentEnd(fi, p2Prime, t);
            segmentshifted = FeederOffset(fi, seg_start, p2Prime, direction, view, true, t);

            // newFeeder is the jog from the offset point back to the break. newFeeder2 continues
            // from the break to the old end.
            newFeeder = InsertLine(view, p2Offset, p2Prime, symbol, t);
            newFeeder2 = InsertLine(view, p2Prime, seg_end, symbol, t);

            // Both new lines copy their settings from the original segment.
            InitializeLinesToMatch (new List<Autodesk.Revit.DB.FamilyInstance> { newFeeder2, newFeeder }, fi, view);

            double splitDistance = seg_start.DistanceTo(p2Prime);
            if (breaksegmenttemp)
            {
               // A symbol beyond the split now lies on newFeeder2. Its location is re-based from
               // the break. For example, split at 4 and loc_x 7 give 3.
               if (splitDistance < loc_x)
               {
                  SwapSegments(fi, newFeeder2, false, view, t);
                  SetSymbolLocation (newFeeder2, loc_x - seg_start.DistanceTo (p2Prime), t);
               }
            }
            foreach (Tuple<IndependentTag, XYZ> ele in tagsList)
            {
               // Tags are sorted by their distance along the original direction. Those past the
               // split move to newFeeder2 and keep their place. The rest follow the offset piece
               // by adding direction.
               double projectedDistance = (ele.Item2 - seg_start).DotProduct (directionFeeder);
               if (projectedDistance > splitDistance)
               {
                  ele.Item1.AddReferences (new List<Reference> { new Reference(newFeeder2) });
                  ele.Item1.RemoveReferences (new List<Reference> { new Reference(fi) });
                  ele.Item1.TagHeadPosition = ele.Item2;
               }
               else
               {
                  ele.Item1.TagHeadPosition = ele.Item2 + direction;
               }
            }
         }
         else
         {
            // Here the original keeps the end side, from the break to seg_end, and that side is
            // the part offset.
            SetSegmentStart(fi, p2Prime, t);
            SetSegmentEnd(fi, seg_end, t);
            segmentshifted = FeederOffset(fi, p2Prime, seg_end, direction, view, true, t);

            // newFeeder keeps the unshifted start piece. newFeeder2 is the jog from the break out
            // to the offset point.
            newFeeder = InsertLine(view, seg_start, p2Prime, symbol, t);
            newFeeder2 = InsertLine(view, p2Prime, p2Offset, symbol, t);
            InitializeLinesToMatch (new List<Autodesk.Revit.DB.FamilyInstance> { newFeeder, newFeeder2 }, fi, view);

            double splitDistance = seg_start.DistanceTo(p2Prime);
            if (breaksegmenttemp)
            {
               // A symbol before the split now lies on newFeeder at the same distance. Otherwise
               // the original keeps it, re-based from the break: loc_x 7 with a split at 4 gives
               // 3.
               if (loc_x < splitDistance)
               {
                  SwapSegments(fi, newFeeder, false, view, t);
                  SetSymbolLocation (newFeeder, loc_x, t);
               }
               else
               {
                  SetSymbolLocation (fi, loc_x - seg_start.DistanceTo (p2Prime), t);
               }
            }
            foreach (Tuple<IndependentTag, XYZ> ele in tagsList)
            {
               double projectedDistance = (ele.Item2 - seg_start).DotProduct (directionFeeder);
               // Tags before the split move to newFeeder unchanged. Tags after it shift with the
               // offset original.
               if (projectedDistance < splitDistance)
               {
                  ele.Item1.AddReferences (new List<Reference> { new Reference(newFeeder) });
                  ele.Item1.RemoveReferences (new List<Reference> { new Reference(fi) });
                  ele.Item1.TagHeadPosition = ele.Item2;
               }
               else
               {
                  ele.Item1.TagHeadPosition = ele.Item2 + direction;
               }
            }
         }

         DMElementInfo eleInfo1Old = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
         // The second info belongs to the piece that runs from the break to seg_end when the start
         // side was offset, and to the start piece otherwise.
         DMElementInfo eleInfo2Old = ElementInfo.GetOneLineInstanceElectricalSystemInfo(insertOnStart ? newFeeder2 : newFeeder);

         // Only when FeederOffset reports shifted segments does the IsFirstSegmentFromUpstream
         // flag move from the original to that other piece.
         if (segmentshifted > 0)
         {
            if (eleInfo1Old.GetBool("IsFirstSegmentFromUpstream"))
            {
               eleInfo1Old.SetBool("IsFirstSegmentFromUpstream", false);
               eleInfo1Old.SaveDuringTransaction();
               eleInfo2Old.SetBool("IsFirstSegmentFromUpstream", true);
               eleInfo2Old.SaveDuringTransaction();
            }
         }
         // The commit and Assimilate make the whole break one undo step.
         t.Commit();
         tg.Assimilate();
      }

      public static void FeederSegmentAddImpl(Autodesk.Revit.UI.UIDocument uidoc, string commandName)
      {
         Autodesk.Revit.DB.Document doc = uidoc.Document;
         Autodesk.Revit.DB.View view = doc.ActiveView;

         using TransactionGroup tg = new TransactionGroup(doc, commandName);
         using Transaction t = new Transaction(doc);
         tg.Start();

         // The default segment symbol is loaded inside the group. Failure rolls the group back so
         // the load is undone.
         Autodesk.Revit.DB.FamilySymbol defaultSymbol = LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(doc, true);
         if (defaultSymbol == null || !((Autodesk.Revit.DB.Element)defaultSymbol).IsValidObject) { tg.RollBack(); return; }

         Autodesk.Revit.DB.FamilyInstance fiSeg = SelectOneLineBranchCircuit ("Select circuit segment to add to:", uidoc, "feeder");
         // Every early exit below rolls back the group, which also discards the symbol load.
         if (fiSeg == null || !((Autodesk.Revit.DB.Element)fiSeg).IsValidObject) { tg.RollBack(); return; }

         Autodesk.Revit.DB.XYZ p1 = null;
         Autodesk.Revit.DB.XYZ p2 = null;
         Autodesk.Revit.DB.XYZ p1Temp, p2Temp;
         // Other segments of the same feeder are used to find which end of the picked segment is
         // free.
         List<Autodesk.Revit.DB.FamilyInstance> fisFeeder = FeederFromFeederSegment (fiSeg);
         if (GetFeederPoints(fiSeg, out p1Temp, out p2Temp))
         {
            Autodesk.Revit.DB.FamilyInstance fiFeeder1 = FindNextFeeder(fisFeeder, p1Temp, ((Autodesk.Revit.DB.Element)fiSeg).Id);
            Autodesk.Revit.DB.FamilyInstance fiFeeder2 = FindNextFeeder(fisFeeder, p2Temp, ((Autodesk.Revit.DB.Element)fiSeg).Id);
            // If exactly one end touches another segment, drawing starts at the other, free end.
            // For example, a neighbor at p1Temp makes p1 = p2Temp. If both or neither end is
            // connected, the user picks the start point.
            if (fiFeeder1 != null && fiFeeder2 == null)
            {
               p1 = p2Temp;
            }
            else if (fiFeeder1 == null && fiFeeder2 != null)
            {
               p1 = p1Temp;
            }
         }

         if (p1 == null)
         {
            try
            {
               p1 = uidoc.Selection.PickPoint("Specify starting point of circuit segment:");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
               tg.RollBack();
               return;
            }
         }

         // The first next point must be picked. A cancel here abandons the command before any line
         // exists.
         if (!DMUtil.GetSecondPoint(uidoc, p1, out p2, "Specify next point of circuit:", false))
         {
            tg.RollBack();
            return;
         }

         // The transaction opens only after two points exist, so earlier cancels leave nothing to
         // undo.
         t.Start("trans");
         Autodesk.Revit.DB.FamilyInstance newFeeder;
         newFeeder = InsertLine(view, p1, p2, defaultSymbol, t);

         // Each new line copies its settings from the picked segment.
         InitializeLineToMatch (newFeeder, fiSeg, view);

         // Each pass starts at the previous end, so the lines form a connected chain. It stops
         // when GetSecondPoint returns false, and all lines are committed together.
         while (true)
         {
            p1 = p2;
            if (!DMUtil.GetSecondPoint(uidoc, p1, out p2, "Specify next point of circuit:"))
               break;
            newFeeder = InsertLine(view, p1, p2, defaultSymbol, t);
            InitializeLineToMatch (newFeeder, fiSeg, view);
         }
         t.Commit();
         tg.Assimilate();
      }



      #endregion

      #region LinkNewGraphicImpl
      public static void LinkNewGraphicToDistributionEquipmentImpl(Autodesk.Revit.DB.FamilyInstance fiModel)
      {
         // Only panels get their panel and feeder parameters refreshed. Other equipment is left as
         // is.
         if (DistributionEquipment.IsPanel(fiModel))
         {
            DistributionEquipment.UpdatePanelAndFeederParameters(fiModel);
         }
      }
      #endregion

      public static void InitOneLineInstanceImpl(Autodesk.Revit.DB.FamilyInstance fiOneLine, Autodesk.Revit.DB.FamilyInstance fiModel, int Graphic_GroupId, string Graphic_File, bool bCalculate)
      {

      }

      public static bool TransferDataImpl_Equipment(Autodesk.Revit.DB.FamilyInstance fiModel, Autodesk.Revit.DB.Element oneLineDetail, Autodesk.Revit.DB.InternalDefinition internalD, ref Autodesk.Revit.DB.Parameter pOneLine)
      {
         return false;
      }


   }
}
