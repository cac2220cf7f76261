/*
 * Redraws the feeder lines from a panel to its branch circuits on a one-line diagram view when
 * they do not follow the order of the circuits' first devices, or when riser nesting or uneven
 * drop spacing suggests the current layout is off. The reorder method compares two orderings and,
 * if needed, checks drop-X positions to decide whether to act. It then deletes the existing feeder
 * segments in one transaction and reinserts each feeder: parallel to a parent circuit on a riser,
 * as a staircase offset from the first drop it drew, or by default insertion. A small overload
 * splits a segment and discards the model it finds.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Returns false without changing anything when the panel is invalid, when fewer than two
        /// circuits qualify, or when the feeders already follow first-device order with no riser
        /// nesting and even spacing. Otherwise it deletes and reinserts the feeders and returns
        /// true. A null affectedSideRight works on both sides; true or false limits the work to
        /// circuits known to leave on that side.
        /// </summary>
        public static bool ReorderCircuitFeeders(FamilyInstance panelOneLine, View viewOneLine, bool? affectedSideRight)
        {
            if (panelOneLine == null || !panelOneLine.IsValidObject) return false;
            Document doc = panelOneLine.Document;
            List<CircuitFeederOrderInfo> feederOrder = GetCircuitFeederOrder(panelOneLine, viewOneLine);
            List<CircuitFeederOrderInfo> firstDeviceOrder = GetCircuitFirstDeviceOrder(panelOneLine, viewOneLine);
            // With fewer than two circuits there is no order to change.
            if (firstDeviceOrder.Count < 2) return false;

            var allOrdered = new List<Tuple<ElectricalSystem, FamilyInstance, List<ElementId>, bool>>();
            var sideUnknownCircuits = new HashSet<ElementId>();
            foreach (var fo in firstDeviceOrder)
            {
                ElectricalSystem c = doc.GetElement(fo.idCircuit) as ElectricalSystem;
                if (c == null || !c.IsValidObject) continue;
                if (fo.fiFirstDevice == null || !fo.fiFirstDevice.IsValidObject) continue;
                GenerateBranchCircuit.Input inp = GenerateBranchCircuit.CreateInput(viewOneLine, c);
                bool bRight = true;
                // When no input can be built the side falls back to right, but the circuit is
                // recorded so a side filter leaves it out instead of trusting the fallback.
                if (inp != null) bRight = inp.bRight;
                else sideUnknownCircuits.Add(c.Id);
                // The feeder ids are captured here, before anything is deleted, so the delete step
                // later removes exactly these segments.
                List<ElementId> feederIds = FeederFromCircuit(c, viewOneLine.Id)
                    .Select(fi => fi.Id).ToList();
                allOrdered.Add(Tuple.Create(c, fo.fiFirstDevice, feederIds, bRight));
            }

            List<Tuple<ElectricalSystem, FamilyInstance, List<ElementId>, bool>> circuitsToRedraw;
            if (affectedSideRight.HasValue)
            {
                circuitsToRedraw = allOrdered
                    .Where(t => !sideUnknownCircuits.Contains(t.Item1.Id) && t.Item4 == affectedSideRight.Value)
                    .ToList();
            }
            else
            {
                circuitsToRedraw = allOrdered;
            }

            if (circuitsToRedraw.Count < 2) return false;

            // Keeps the feeder order's sequence, restricted to the circuits being redrawn, for a
            // position-by-position comparison with the first-device sequence. For example, feeders
            // A,C,B against devices A,B,C differ at index 1, so sameOrder becomes false.
            List<ElementId> originalFeederIds = feederOrder
                .Where(fo => circuitsToRedraw.Any(c => c.Item1.Id == fo.idCircuit))
                .Select(fo => fo.idCircuit).ToList();
            List<ElementId> firstDeviceIds = circuitsToRedraw.Select(c => c.Item1.Id).ToList();
            // A count mismatch means some redrawn circuit has no feeder-order entry, so the order
            // is treated as different.
            bool sameOrder = (originalFeederIds.Count == firstDeviceIds.Count);
            if (sameOrder)
            {
                for (int i = 0; i < originalFeederIds.Count; i++)
                {
                    if (originalFeederIds[i] != firstDeviceIds[i]) { sameOrder = false; break; }
                }
            }

            FamilyInstance fiEditedModel = DeviceModelFromOneLine(panelOneLine);
            bool topOverlapLikely = false;
            bool yPreferredStaircaseLikely = false;
            // Even when the order matches, the layout can still need a redraw; the two flags below
            // detect that case.
            if (sameOrder)
            {
                double panelY = DMUtil.InsertionPoint(panelOneLine).Y;
                List<Tuple<ElectricalSystem, double, double, double>> topGroup = new List<Tuple<ElectricalSystem, double, double, double>>();
                List<Tuple<ElectricalSystem, double, double, double>> bottomGroup = new List<Tuple<ElectricalSystem, double, double, double>>();
                foreach (var c in circuitsToRedraw)
                {
                    // Any circuit nested under a parent on the riser is enough to force a redraw,
                    // because such circuits get parallel paths in the redraw pass.
                    if (!topOverlapLikely && FindParentCircuitOnRiser(c.Item1, c.Item2, fiEditedModel, viewOneLine) != null)
                        topOverlapLikely = true;

                    FamilyInstance tmpModel;
                    int tmpBiasBranch;
                    string tmpErr;
                    XYZ pEnd = GetDefaultFeederEnd(c.Item2, c.Item1, out tmpModel, out tmpBiasBranch, out tmpErr);
                    // Circuits whose default feeder end or start cannot be computed are left out
                    // of the spacing checks, just as the redraw pass skips them.
                    if (pEnd == null) continue;
                    string tmpErr2;
                    XYZ pStart = GetDefaultFeederStart(panelOneLine, c.Item1, c.Item2, pEnd, viewOneLine, true, true, c.Item4, out tmpErr2);
                    if (pStart == null) continue;

                    double x = GetCircuitDropX(c.Item1, viewOneLine);
                    XYZ ip = DMUtil.InsertionPoint(c.Item2);
                    var item = Tuple.Create(c.Item1, ip.Y, x, ip.X);
                    // A device level with the panel's Y counts as bottom.
                    if (ip.Y > panelY) topGroup.Add(item); else bottomGroup.Add(item);
                }
                topGroup.Sort((a, b) => CompareCoordThenId(a.Item2, b.Item2, true, a.Item4, b.Item4, a.Item1.Id, b.Item1.Id));
                bottomGroup.Sort((a, b) => CompareCoordThenId(a.Item2, b.Item2, true, a.Item4, b.Item4, a.Item1.Id, b.Item1.Id));

                // Pairs the first top circuit with the last bottom circuit and works inward. With
                // top drops [5.0, 5.3] and bottom drops [4.7, 5.0], the first pair (5.0, 5.0)
                // matches and the second (5.3, 4.7) differs by more than 0.001, which sets the
                // flag.
                int n = Math.Min(topGroup.Count, bottomGroup.Count);
                for (int i = 0; i < n && !yPreferredStaircaseLikely; i++)
                {
                    double bx = bottomGroup[bottomGroup.Count - 1 - i].Item3;
                    double tx = topGroup[i].Item3;
                    // Circuits with no readable drop X take no part in the comparison.
                    if (double.IsNaN(bx) || double.IsNaN(tx)) continue;
                    if (Math.Abs(bx - tx) > 0.001) yPreferredStaircaseLikely = true;
                }

                if (!yPreferredStaircaseLikely && topGroup.Count >= 2)
                {
                    DMElementInfo docInfo = ElementInfo.GetDocumentInfo(doc);
                    // The ideal gap is the document's feeder offset setting scaled to the view. A
                    // zero value is treated as unset and replaced by 0.3 scaled the same way.
                    double idealGap = DMUtil.Dimscale(viewOneLine, docInfo.GetDouble("OLD_feeder_offset_Fire"));
                    if (idealGap == 0) idealGap = DMUtil.Dimscale(viewOneLine, 0.3);
                    for (int i = 1; i < topGroup.Count && !yPreferredStaircaseLikely; i++)
                    {
                        double x0 = topGroup[i - 1].Item3;
                        double x1 = topGroup[i].Item3;
                        if (double.IsNaN(x0) || double.IsNaN(x1)) continue;
                        double ix = Math.Abs(x0 - x1);
                        // With a gap of 0.3, drops at 5.0 and 5.3 give ix = 0.3 and pass. Drops at
                        // 5.0 and 5.5 give 0.5, which is 0.2 off, so the layout is flagged.
                        if (Math.Abs(ix - idealGap) > 0.001) yPreferredStaircaseLikely = true;
                    }
                }
            }

            // Nothing to do: the order is right, nothing is nested under a riser parent, and the
            // spacing is even.
            if (sameOrder && !topOverlapLikely && !yPreferredStaircaseLikely) return false;

            using (Transaction t = new Transaction(doc, "Delete feeders for reorder"))
            {
                bool start = t.StartIfModifiable(doc);
                foreach (var c in circuitsToRedraw)
                {
                    // Ids whose elements no longer exist are filtered out, so Delete only receives
                    // segments still in the document.
                    List<ElementId> segments = c.Item3.Where(id => doc.GetElement(id) != null).ToList();
                    if (segments.Count > 0)
                    {
                        doc.Delete(segments);
                    }
                }
                t.CommitIfStarted(doc, start);
            }

            // The model is fetched again after the delete transaction and used for every
            // riser-parent lookup in the redraw.
            FamilyInstance model = DeviceModelFromOneLine(panelOneLine);
            List<BoundingBoxXYZ> equipDetails = FindEquipmentDetailItems(viewOneLine);
            Dictionary<ElementId, int> parentBranchCounter = new Dictionary<ElementId, int>();
            double panelYGlobal = DMUtil.InsertionPoint(panelOneLine).Y;
            List<Tuple<ElectricalSystem, FamilyInstance, double, bool, double>> topSorted = new List<Tuple<ElectricalSystem, FamilyInstance, double, bool, double>>();
            List<Tuple<ElectricalSystem, FamilyInstance, double, bool, double>> bottomSorted = new List<Tuple<ElectricalSystem, FamilyInstance, double, bool, double>>();
            foreach (var c in circuitsToRedraw)
            {
                ElectricalSystem ec = c.Item1;
                FamilyInstance fi = c.Item2;
                bool bRight = c.Item4;
                FamilyInstance offeederFi;
                int offBiasBranch;
                string offErr;
                XYZ pEnd = GetDefaultFeederEnd(fi, ec, out offeederFi, out offBiasBranch, out offErr);
                if (pEnd == null) continue;
                string skipErr2;
                XYZ pStart = GetDefaultFeederStart(panelOneLine, ec, fi, pEnd, viewOneLine, true, true, bRight, out skipErr2);
                if (pStart == null) continue;
                // This uses the same top/bottom split and the same skips as the spacing check, so
                // only circuits that can actually be drawn get a rank.
                bool top = DMUtil.InsertionPoint(fi).Y > panelYGlobal;
                XYZ ip = DMUtil.InsertionPoint(fi);
                double y = ip.Y;
                if (top) topSorted.Add(Tuple.Create(ec, fi, y, bRight, ip.X));
                else bottomSorted.Add(Tuple.Create(ec, fi, y, bRight, ip.X));
            }
            topSorted.Sort((a, b) => CompareCoordThenId(a.Item3, b.Item3, true, a.Item5, b.Item5, a.Item1.Id, b.Item1.Id));
            bottomSorted.Sort((a, b) => CompareCoordThenId(a.Item3, b.Item3, true, a.Item5, b.Item5, a.Item1.Id, b.Item1.Id));
            Dictionary<ElementId, int> insertTopOrder = new Dictionary<ElementId, int>();
            // Top circuits are ranked in sorted order, and bottom circuits in reverse. With three
            // bottom circuits, sorted indices 0,1,2 get ranks 2,1,0, so the end nearest the top
            // group shares low ranks with the first top circuits.
            for (int ti = 0; ti < topSorted.Count; ti++) insertTopOrder[topSorted[ti].Item1.Id] = ti;
            int bottomCount = bottomSorted.Count;
            for (int bi = 0; bi < bottomSorted.Count; bi++)
                insertTopOrder[bottomSorted[bi].Item1.Id] = bottomCount - 1 - bi;

            Dictionary<ElementId, double> newDropX = new Dictionary<ElementId, double>();
            // Stays NaN until the first circuit drawn without a riser parent yields a valid drop
            // X. That circuit becomes the anchor for the staircase offsets of the later circuits.
            double firstTopDropX = double.NaN;
            int firstTopOrder = 0;

            DMElementInfo di = ElementInfo.GetDocumentInfo(doc);
            double offsetGap = DMUtil.Dimscale(viewOneLine, di.GetDouble("OLD_feeder_offset_Fire"));
            if (offsetGap == 0) offsetGap = DMUtil.Dimscale(viewOneLine, 0.3);

            foreach (var c in circuitsToRedraw)
            {
                ElectricalSystem ec = c.Item1;
                FamilyInstance fi = c.Item2;
                bool bRight = c.Item4;
                List<XYZ> parallelPath = null;
                ElectricalSystem parentCircuit = FindParentCircuitOnRiser(ec, fi, model, viewOneLine);
                if (parentCircuit != null)
                {
                    // Counts the parallel paths already built under the same parent, so siblings
                    // get successive branch indices. The count only advances when a path was
                    // actually built.
                    int branchIndex = parentBranchCounter.ContainsKey(parentCircuit.Id) ? parentBranchCounter[parentCircuit.Id] : 0;
                    parallelPath = BuildParallelFeederPath(panelOneLine, fi, ec, parentCircuit, branchIndex, bRight, viewOneLine, equipDetails);
                    if (parallelPath != null)
                    {
                        parentBranchCounter[parentCircuit.Id] = branchIndex + 1;
                    }
                }
                else if (!double.IsNaN(firstTopDropX) && insertTopOrder.ContainsKey(ec.Id))
                {
                    int dirSign = bRight ? 1 : -1;
                    int thisOrder = insertTopOrder[ec.Id];
                    // Example: anchor drop 10.0 at rank 0, this rank 2, gap 0.3, right side: 10.0
                    // + 2 × 0.3 = 10.6. On the left side the sign flips, giving 9.4.
                    double staircaseDropX = firstTopDropX + (thisOrder - firstTopOrder) * offsetGap * dirSign;
                    double desiredDropX = staircaseDropX;
                    double returnLineX = WrapReturnColumnX(ec, bRight, offsetGap, viewOneLine);
                    if (!double.IsNaN(returnLineX))
                    {
                        // The drop must stay one gap short of the return column. With returnLineX
                        // 10.5 and gap 0.3 on the right, the limit is 10.2, so a desired 10.6 is
                        // pulled back to 10.2.
                        double maxReturnNearDropX = bRight ? returnLineX - offsetGap : returnLineX + offsetGap;
                        if ((bRight && desiredDropX > maxReturnNearDropX) || (!bRight && desiredDropX < maxReturnNearDropX))
                        {
                            desiredDropX = maxReturnNearDropX;
                        }
                    }
                    parallelPath = Build3SegmentPath(panelOneLine, fi, ec, desiredDropX, bRight, viewOneLine);
                }

                List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>> remainingFeederGroups = null;
                // When no prepared path exists, other circuits on this panel with a known side
                // equal to this one and with existing feeders are collected and handed to
                // InsertFeeder. Circuits with no input, and this circuit itself, are excluded.
                if (parallelPath == null && panelOneLine != null)
                {
                    MEPModel panelMEP = model.MEPModel;
                    if (panelMEP != null)
                    {
                        remainingFeederGroups = new List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>>();
                        foreach (ElectricalSystem c2 in panelMEP.GetAssignedElectricalSystems())
                        {
                            if (c2.Id == ec.Id) continue;
                            GenerateBranchCircuit.Input inp = GenerateBranchCircuit.CreateInput(viewOneLine, c2);
                            if (inp == null || inp.bRight != bRight) continue;
                            List<FamilyInstance> fl = FeederFromCircuit(c2, viewOneLine.Id);
                            if (fl.Count > 0)
                            {
                                remainingFeederGroups.Add(Tuple.Create(fl, panelOneLine, c2.Id));
                            }
                        }
                    }
                }

                OneLineDiagram.InsertFeederReturn drawn = InsertFeeder(panelOneLine, fi, true, ec, true, true, bRight, viewOneLine, equipDetails, null, remainingFeederGroups, true, parallelPath);
                // The drop X is read back from the drawn feeder rather than from the requested
                // path, so the anchor reflects where the feeder actually landed.
                double dx = GetCircuitDropX(ec, viewOneLine);
                newDropX[ec.Id] = dx;
                // Only a circuit without a riser parent, with a valid drop X and a rank, can
                // become the anchor, and only the first such circuit does.
                if (parentCircuit == null && double.IsNaN(firstTopDropX) && !double.IsNaN(dx) && insertTopOrder.ContainsKey(ec.Id))
                {
                    firstTopDropX = dx;
                    firstTopOrder = insertTopOrder[ec.Id];
                }
                // Refreshed after every insertion so the next circuit's routing works from what
                // the view now contains.
                equipDetails = FindEquipmentDetailItems(viewOneLine);
            }
            return true;
        }

        /// <summary>
        /// Delegates to the fuller overload and drops the model it returns through its out
        /// parameter. pSplit is passed by reference, so whatever that overload sets reaches the
        /// caller.
        /// </summary>
        public static bool SplitSegment(FamilyInstance fiSegment, View viewOneLine, ref XYZ pSplit)
        {
            FamilyInstance fiModel;
            return SplitSegment(fiSegment, viewOneLine, ref pSplit, out fiModel);
        }
    }
}
