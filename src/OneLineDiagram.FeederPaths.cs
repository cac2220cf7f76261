/*
 * Works out and redraws the route of a circuit's feeder on a one-line view. RepairDegenerateFeeder
 * is the entry point. It finds the circuit's first drawn device and its base equipment's one-line
 * device. If the circuit has a parent on the same riser, it routes beside the parent's vertical
 * drop through BuildParallelFeederPath. Otherwise, when re-routing is forced or the existing
 * feeder is degenerate, it builds a start, drop and end path through Build3SegmentPath, at a drop
 * X that WrapReturnColumnX can push outward. The chosen point list is then handed to InsertFeeder,
 * and each drop column is read back from drawn segments as the X of the first vertical one found.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Builds a feeder that starts at the upstream panel, steps one or more offsets out from
        /// the parent circuit's vertical column, drops below the branch connection, runs back
        /// horizontally, and ends with a 45-degree leg into the first device; returns null when any
        /// anchor or the parent's drop cannot be found or the run would fold back on itself.
        /// </summary>
        public static List<XYZ> BuildParallelFeederPath(
            FamilyInstance panelUpstream,
            FamilyInstance fiFirstDeviceOneLine,
            ElectricalSystem es,
            ElectricalSystem esParent,
            int N,
            bool bRight,
            View viewOneLine,
            List<BoundingBoxXYZ> obstructionBoxes)
        {
            // Null means no path; RepairDegenerateFeeder then returns without drawing.
            if (panelUpstream == null || fiFirstDeviceOneLine == null || es == null || esParent == null)
                return null;

            Document doc = viewOneLine.Document;
            DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(doc);
            // scale is the view-scaled OLD_feeder_offset_Fire document setting, with a fallback of
            // 0.3 scaled the same way when it comes out zero; every offset and clearance below is
            // a multiple of it.
            double scale = DMUtil.Dimscale(viewOneLine, documentInfo.GetDouble("OLD_feeder_offset_Fire"));
            if (scale == 0.0)
                scale = DMUtil.Dimscale(viewOneLine, 0.3);

            // --- Parent's drop X, by geometry. ---
            double parentDropX = double.NaN;
            foreach (FamilyInstance segment in FeederFromCircuit(esParent, viewOneLine.Id))
            {
                XYZ A, B;
                if (!GetFeederPoints(segment, out A, out B))
                    continue;
                // Only a segment with equal X and different Y at its ends is taken as the parent's
                // drop. The first such segment found is used.
                if (DMUtil.EqualX(A, B) && !DMUtil.EqualY(A, B))
                {
                    parentDropX = A.X;
                    break;
                }
            }
            // Without a vertical parent segment there is no column to run beside.
            if (double.IsNaN(parentDropX))
                return null;

            // --- Anchors. ---
            FamilyInstance firstDeviceModel;
            int firstDeviceConnectionNumber;
            string firstDeviceFrom;
            // Only firstDeviceFrom is used from the out values here, to decide whether the end
            // must be re-anchored.
            XYZ defaultEnd = GetDefaultFeederEnd(fiFirstDeviceOneLine, es, out firstDeviceModel,
                                                 out firstDeviceConnectionNumber, out firstDeviceFrom);
            if (defaultEnd == null)
                return null;

            // The start is computed from the end point, so the end has to be resolved first.
            XYZ defaultStart = GetDefaultFeederStart(
                panelUpstream, es, fiFirstDeviceOneLine, defaultEnd, viewOneLine,
                true, true, bRight, out string portOut);
            if (defaultStart == null)
                return null;

            // Re-anchor at a real pole when the from-device has no nameable pole connection.
            if (firstDeviceFrom == Connection_FromNotFound)
            {
                // The point passed to GetBranchCircuitConnection sits at the start's X on the
                // device's insertion height; its result replaces the end only when it is non-null
                // and differs from the default end.
                XYZ origin = new XYZ(defaultStart.X, DMUtil.InsertionPoint(fiFirstDeviceOneLine).Y, 0.0);
                XYZ branchEnd = GetBranchCircuitConnection(fiFirstDeviceOneLine, origin);
                if (branchEnd != null && !DMUtil.Eq(branchEnd, defaultEnd))
                {
                    defaultEnd = branchEnd;
                }
            }

            // --- Build the path. ---
            int dirSign = bRight ? 1 : -1;
            // dirOut flips the outward offset when the panel sits above the end. For example, with
            // bRight true and the panel at Y 20 over an end at Y 5, dirOut is -1, so the leg steps
            // left of the parent's drop.
            int dirOut = DMUtil.InsertionPoint(panelUpstream).Y > defaultEnd.Y ? -dirSign : dirSign;
            // levels is one more than N, so a circuit with N columns between it and its parent
            // steps out N+1 offsets and drops N+1 offsets below its end. For example, N = 2 and
            // scale = 1 put x1 three units from the parent's drop and y2 three units under the
            // end.
            int levels = N + 1;

            // LEG 1. Offset outward, off the parent's vertical bus.
            double x1 = parentDropX + dirOut * levels * scale;

            // LEG 2. Run down to the branch circuit's height.
            double y2 = defaultEnd.Y - levels * scale;

            // BYPASS.
            double clearance = scale * 0.1;
            // A box only counts if it overlaps the horizontal run between x1 and the end in X and
            // crosses the end's height, each within a tenth of scale. A box that holds the end
            // point itself is skipped. Each remaining box can only push y2 lower, never raise it.
            foreach (BoundingBoxXYZ box in (obstructionBoxes ?? new List<BoundingBoxXYZ>()))
            {
                if (box == null)
                    continue;
                double runMinX = Math.Min(x1, defaultEnd.X);
                double runMaxX = Math.Max(x1, defaultEnd.X);
                if (box.Max.X < runMinX - clearance || box.Min.X > runMaxX + clearance)
                    continue;
                if (box.Max.Y < defaultEnd.Y - clearance || box.Min.Y > defaultEnd.Y + clearance)
                    continue;
                if (defaultEnd.X >= box.Min.X - clearance && defaultEnd.X <= box.Max.X + clearance &&
                    defaultEnd.Y >= box.Min.Y - clearance && defaultEnd.Y <= box.Max.Y + clearance)
                    continue;

                // Puts the horizontal run one full offset below the lowest obstructing box.
                double barelyBelow = box.Min.Y - scale;
                if (barelyBelow < y2)
                    y2 = barelyBelow;
            }

            // LEG 3. RETURN: back from the branch circuit's connection toward the parent's bus.
            double returnReach = Math.Abs(defaultEnd.Y - y2);
            // The return point is offset back toward the parent by exactly the vertical distance
            // still to climb, so the last leg to the end is a 45-degree diagonal.
            double returnX = defaultEnd.X - dirSign * returnReach;

            // Dogleg guard: reject a run shorter than a tenth of the feeder offset.
            if (dirSign * (defaultEnd.X - x1) < scale * 0.1)
                return null;
            // Both the end and the return point must lie at least a tenth of scale beyond x1 in
            // the bRight direction. For example, with dirSign 1, x1 = 11 and returnX = 11.05 at
            // scale 1, the run is rejected.
            if (dirSign * (returnX - x1) < scale * 0.1)
                return null;

            // Trace with start (0, 30), x1 = 11, y2 = 4 and end (20, 5): the points are (0, 30),
            // (11, 30), (11, 4), (19, 4) and (20, 5). A corner equal to the point before it is
            // left out.
            var path = new List<XYZ>();
            path.Add(defaultStart);
            XYZ p1 = new XYZ(x1, defaultStart.Y, 0.0);
            if (!DMUtil.Eq(defaultStart, p1)) path.Add(p1);
            XYZ p2 = new XYZ(x1, y2, 0.0);
            if (!DMUtil.Eq(p1, p2)) path.Add(p2);
            XYZ p3 = new XYZ(returnX, y2, 0.0);
            if (!DMUtil.Eq(p2, p3)) path.Add(p3);
            path.Add(defaultEnd);
            return path;
        }

        /// <summary>
        /// Builds a start, drop and end path for a circuit with a known drop column: horizontal at
        /// the start's height to dDropX, vertical to the end's height, then into the end. Returns
        /// null when an input or anchor is missing.
        /// </summary>
        public static List<XYZ> Build3SegmentPath(
            FamilyInstance panelUpstream,
            FamilyInstance fiFirstDeviceOneLine,
            ElectricalSystem es,
            double dDropX,
            bool bRight,
            View viewOneLine)
        {
            if (panelUpstream == null || fiFirstDeviceOneLine == null || es == null)
                return null;

            FamilyInstance firstDeviceModel;
            int firstDeviceConnectionNumber;
            string firstDeviceFrom;
            XYZ defaultEnd = GetDefaultFeederEnd(fiFirstDeviceOneLine, es, out firstDeviceModel,
                                                 out firstDeviceConnectionNumber, out firstDeviceFrom);
            if (defaultEnd == null)
                return null;

            XYZ defaultStart = GetDefaultFeederStart(
                panelUpstream, es, fiFirstDeviceOneLine, defaultEnd, viewOneLine,
                true, true, bRight, out string portOut);
            if (defaultStart == null)
                return null;

            // Same re-anchoring as in BuildParallelFeederPath, for a from-device with no nameable
            // pole connection.
            if (firstDeviceFrom == Connection_FromNotFound)
            {
                XYZ origin = new XYZ(defaultStart.X, DMUtil.InsertionPoint(fiFirstDeviceOneLine).Y, 0.0);
                XYZ branchEnd = GetBranchCircuitConnection(fiFirstDeviceOneLine, origin);
                if (branchEnd != null && !DMUtil.Eq(branchEnd, defaultEnd))
                {
                    defaultEnd = branchEnd;
                }
            }

            // Trace with start (0, 30), dDropX = 8 and end (12, 5): the points are (0, 30), (8,
            // 30), (8, 5) and (12, 5). A corner equal to the point before it is skipped, so a
            // start already at the drop gives three points.
            var path = new List<XYZ>();
            path.Add(defaultStart);
            XYZ leg1 = new XYZ(dDropX, defaultStart.Y, 0.0);
            if (!DMUtil.Eq(defaultStart, leg1)) path.Add(leg1);
            XYZ leg2 = new XYZ(dDropX, defaultEnd.Y, 0.0);
            if (!DMUtil.Eq(leg1, leg2)) path.Add(leg2);
            path.Add(defaultEnd);
            return path;
        }

        /// <summary>
        /// The Revit X coordinate of this circuit's own vertical OL_Feeder column.
        /// </summary>
        public static double GetCircuitDropX(ElectricalSystem es, View viewOneLine)
        {
            // The X of the first segment with equal end X and differing end Y, in the order
            // FeederFromCircuit yields them; NaN when no segment qualifies or none can be read.
            foreach (FamilyInstance segment in FeederFromCircuit(es, viewOneLine.Id))
            {
                XYZ A, B;
                if (!GetFeederPoints(segment, out A, out B))
                    continue;
                if (DMUtil.EqualX(A, B) && !DMUtil.EqualY(A, B))
                    return A.X;
            }
            return double.NaN;
        }

        /// <summary>
        /// The first device of this circuit that is actually drawn on viewOneLine.
        /// </summary>
        private static FamilyInstance FirstDeviceOnView(ElectricalSystem circuit, View viewOneLine)
        {
            if (circuit == null || !circuit.IsValidObject || viewOneLine == null)
                return null;

            Document doc = circuit.Document;
            // Candidates come from the circuit's stored FirstDevice id list, and the first one
            // that passes every filter wins.
            foreach (ElementId id in ElementInfo.GetCircuitInfo(circuit).GetIdList("FirstDevice"))
            {
                FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
                if (fi == null || !fi.IsValidObject)
                    continue;
                if (fi.OwnerViewId != viewOneLine.Id)
                    continue;
                // A panel's one-line symbol is not accepted as the first device, so a panel at the
                // head of the list is passed over.
                if (DistributionEquipment.IsPanel(DeviceModelFromOneLine(fi)))
                    continue;
                return fi;
            }
            return null;
        }

        /// <summary>
        /// True if this parent circuit's already-drawn feeder contains a diagonal segment.
        /// </summary>
        private static bool HasDiagonalFeederLeg(List<FamilyInstance> segments)
        {
            if (segments == null)
                return false;
            foreach (FamilyInstance seg in segments)
            {
                if (seg == null || !seg.IsValidObject)
                    continue;
                XYZ A, B;
                if (!GetFeederPoints(seg, out A, out B))
                    continue;
                // A segment counts as diagonal only when both its X and its Y differ between its
                // ends; unreadable segments are ignored.
                if (!DMUtil.EqualX(A, B) && !DMUtil.EqualY(A, B))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rewrite this branch circuit's existing feeder segments into a non-degenerate path.
        /// </summary>
        public static void RepairDegenerateFeeder(View viewOneLine, ElectricalSystem circuit)
        {
            try
            {
                if (viewOneLine == null || circuit == null || !circuit.IsValidObject)
                    return;

                // The method returns here, without drawing anything, whenever the document reports
                // that it is modifiable.
                if (viewOneLine.Document.IsModifiable)
                    return;

                // The circuit's own path
                List<FamilyInstance> segments = FeederFromCircuit(circuit, viewOneLine.Id);
                if (segments == null || segments.Count == 0)
                    return;

                // The poles this rewrite draws from, resolved on viewOneLine.
                FamilyInstance fiFirstDeviceOneLine = FirstDeviceOnView(circuit, viewOneLine);
                if (fiFirstDeviceOneLine == null)
                    return;

                // The feeder starts at the base equipment's one-line device on this view, so
                // without it there is no start anchor.
                FamilyInstance baseEqFi = circuit.BaseEquipment == null
                    ? null
                    : DeviceFromModel(circuit.BaseEquipment, viewOneLine.Id);
                if (baseEqFi == null)
                    return;

                // The right-to-left decision, recorded for this branch circuit's own
                GenerateBranchCircuit.Input bcInput = GenerateBranchCircuit.CreateInput(viewOneLine, circuit);
                if (bcInput == null)
                    return;
                bool bRight = bcInput.bRight;

                // The just-saved feeder offset, and the same column of measured geometry.
                double feederOffset = new GenerateSingleLine.GenerateSettings(viewOneLine, true).FeederOffset;
                // NaN when the circuit has no vertical segment drawn yet; both branches below
                // check for this before using it.
                double thisDropX = GetCircuitDropX(circuit, viewOneLine);

                // A circuit fed from a parent on the same riser runs parallel to the parent's column.
                ElectricalSystem esParent = FindParentCircuitOnRiser(circuit, fiFirstDeviceOneLine, circuit.BaseEquipment, viewOneLine);
                if (esParent != null)
                {
                    // A parent whose drawn feeder already has a diagonal leg leaves this circuit
                    // as drawn.
                    if (HasDiagonalFeederLeg(FeederFromCircuit(esParent, viewOneLine.Id)))
                        return;

                    DMElementInfo documentInfo = ElementInfo.GetDocumentInfo(viewOneLine.Document);
                    double scale = DMUtil.Dimscale(viewOneLine, documentInfo.GetDouble("OLD_feeder_offset_Fire"));
                    if (scale == 0.0)
                        scale = DMUtil.Dimscale(viewOneLine, 0.3);

                    // Number of columns between this circuit's drop and the parent's.
                    int N = 0;
                    double parentDropX = GetCircuitDropX(esParent, viewOneLine);
                    if (scale > 0.0 && !double.IsNaN(thisDropX) && !double.IsNaN(parentDropX))
                    {
                        // columns counts whole offsets between the two drops. For example, drops
                        // at 13 and 10 with scale 1 give columns 3 and N = 2, so
                        // BuildParallelFeederPath's three levels put x1 back at 13. Here columns 0
                        // or 1 leave N at 0, which still gives one level.
                        int columns = (int)Math.Round(Math.Abs(thisDropX - parentDropX) / scale);
                        if (columns > 1)
                            N = columns - 1;
                    }

                    List<BoundingBoxXYZ> parallelObstructions = FindEquipmentDetailItems(viewOneLine);
                    // The same obstruction boxes go both into the path search and into
                    // InsertFeeder.
                    List<XYZ> parallelPath = BuildParallelFeederPath(baseEqFi, fiFirstDeviceOneLine, circuit, esParent,
                        N, bRight, viewOneLine, parallelObstructions);
                    if (parallelPath == null || parallelPath.Count < 2)
                        return;

                    // The parallel case always returns here and never falls through to the wrap
                    // logic.
                    InsertFeeder(
                        baseEqFi,
                        fiFirstDeviceOneLine,
                        true,
                        circuit,
                        true,    // bUseDropX
                        true,    // bUseChangeFeeder
                        bRight,
                        viewOneLine,
                        parallelObstructions,
                        null,    // insertFeederIdSegments
                        null,    // panelDisconnects
                        true,    // bIgnoreExistingElectricalSystems
                        parallelPath);
                    return;
                }

                // The column outside the wrapped device rows.
                double wrapX = WrapReturnColumnX(circuit, bRight, feederOffset, viewOneLine);
                // wrapX is already one offset outside the outermost connection, and this adds a
                // second. For example, with bRight, a connection at 50 and an offset of 2, wrapX
                // is 48 and wrapColumnX is 46.
                double wrapColumnX = double.IsNaN(wrapX) ? double.NaN : (bRight ? wrapX - feederOffset : wrapX + feederOffset);

                bool existing_path_degenerate = false;
                // Look for a degenerate leg.
                foreach (FamilyInstance segment in segments)
                {
                    if (segment == null || !segment.IsValidObject)
                        continue;

                    XYZ A, B;
                    if (!GetFeederPoints(segment, out A, out B))
                        continue;

                    // Any single segment shorter than one feeder offset marks the whole existing
                    // path as degenerate.
                    if (Math.Abs((A - B).GetLength()) < feederOffset)
                    {
                        existing_path_degenerate = true;
                        break;
                    }
                }

                // Look for a degenerate drop: the column lies inside the wrap column.
                bool existing_drop_degenerate = !double.IsNaN(wrapColumnX) && !double.IsNaN(thisDropX) &&
                    (bRight ? thisDropX > wrapColumnX : thisDropX < wrapColumnX);

                // A non-degenerate circuit is left untouched unless we are told to re-route.
                if (!bAlwaysRerouteFeederOnRedraw && !existing_path_degenerate && !existing_drop_degenerate)
                    return;

                // Move the drop out to the wrap column when needed.
                double movedDropX = thisDropX;
                // The drop moves only when it sits inside the wrap column or is unknown. A drop
                // already outside it keeps its X, so a circuit with no wrap column and no measured
                // drop cannot be rebuilt.
                if (!double.IsNaN(wrapColumnX) &&
                    (double.IsNaN(movedDropX) || (bRight ? movedDropX > wrapColumnX : movedDropX < wrapColumnX)))
                {
                    movedDropX = wrapColumnX;
                }

                if (double.IsNaN(movedDropX))
                    return;

                // Unlike the parallel route, this path has no obstruction bypass of its own; the
                // boxes go only to InsertFeeder.
                List<XYZ> circuitPath = Build3SegmentPath(baseEqFi, fiFirstDeviceOneLine, circuit, movedDropX, bRight, viewOneLine);
                if (circuitPath == null || circuitPath.Count < 2)
                    return;

                // Get the obstructions from this saved view.
                List<BoundingBoxXYZ> obstructionBoxes = FindEquipmentDetailItems(viewOneLine);

                // The point list is handed over with both the drop and change-feeder flags set,
                // the same as the parallel case.
                InsertFeeder(
                    baseEqFi,
                    fiFirstDeviceOneLine,
                    true,
                    circuit,
                    true,    // bUseDropX
                    true,    // bUseChangeFeeder
                    bRight,
                    viewOneLine,
                    obstructionBoxes,
                    null,    // insertFeederIdSegments
                    null,    // panelDisconnects
                    true,    // bIgnoreExistingElectricalSystems
                    circuitPath);
            }
            catch
            {
                // Never throw on the redraw path.
            }
        }

        /// <summary>
        /// The X of the outermost branch connection of this circuit's devices, moved out by one feeder offset,
        /// when the devices sit on at least two rows; otherwise NaN.
        /// </summary>
        public static double WrapReturnColumnX(ElectricalSystem es, bool bRight, double dFeederOffset, View viewOneLine)
        {
            if (es == null || !es.IsValidObject || viewOneLine == null)
                return double.NaN;

            Document doc = es.Document;
            // Every OL_Device id stored for the circuit is considered, but only those owned by
            // this view take part.
            List<ElementId> device_ids = ElementInfo.GetCircuitInfo(es).GetIdList("OL_Device");
            if (device_ids == null || device_ids.Count == 0)
                return double.NaN;

            List<double> device_ys = new List<double>();
            double returnX = double.NaN;

            foreach (ElementId id in device_ids)
            {
                FamilyInstance fiDev = doc.GetElement(id) as FamilyInstance;
                if (fiDev == null || !fiDev.IsValidObject || fiDev.OwnerViewId != viewOneLine.Id)
                    continue;

                BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(fiDev, viewOneLine);
                if (bb == null || bb.Min == null || bb.Max == null)
                    continue;

                // Probe past the device's OUTER plug so this connection is the one that wins.
                double halfWidth = bb.Max.X - bb.Min.X;
                // The probe is set at the device's mid-height, two bounding-box widths beyond the
                // side opposite the bRight direction.
                double cy = (bb.Min.Y + bb.Max.Y) * 0.5;
                XYZ probe = bRight
                    ? new XYZ(bb.Min.X - halfWidth * 2.0, cy, 0.0)
                    : new XYZ(bb.Max.X + halfWidth * 2.0, cy, 0.0);

                XYZ portX = GetBranchCircuitConnection(fiDev, probe);
                // Keeps the outermost connection over all devices: the smallest X when bRight, the
                // largest otherwise.
                if (portX != null && (double.IsNaN(returnX) || (bRight && portX.X < returnX) || (!bRight && portX.X > returnX)))
                {
                    returnX = portX.X;
                }

                // Two devices on one row do not wrap independently.
                XYZ ip = DMUtil.InsertionPoint(fiDev);
                if (ip == null)
                    continue;
                bool seen = false;
                foreach (double y in device_ys)
                {
                    // Insertion heights within 0.001 count as one row, so the list holds one entry
                    // per distinct row.
                    if (Math.Abs(y - ip.Y) < 0.001) { seen = true; break; }
                }
                if (!seen) device_ys.Add(ip.Y);
            }

            // With one row there is nothing to wrap around, and NaN tells the caller to keep its
            // measured drop.
            if (device_ys.Count < 2 || double.IsNaN(returnX))
                return double.NaN;

            // Moves one feeder offset past the outermost connection in the bRight direction. For
            // example, bRight with a connection at 50 and an offset of 2 returns 48.
            return bRight ? (returnX - dFeederOffset) : (returnX + dFeederOffset);
        }

        public static bool ReorderCircuitFeeders(FamilyInstance panelOneLine, View viewOneLine)
        {
            // Calls the three-argument overload with null as the third argument.
            return ReorderCircuitFeeders(panelOneLine, viewOneLine, null);
        }
    }
}
