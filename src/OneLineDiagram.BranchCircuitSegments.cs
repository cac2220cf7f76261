/*
 * Draws and maintains the branch-circuit graphics on a one-line view. These are detail-component
 * family instances that join an upstream device to a downstream device. InsertBranchCircuitSegment
 * is the main path. It retypes a pair's existing segments to the chosen line symbol and, when the
 * devices moved, tries to shift those segments instead of redrawing them. Otherwise it deletes
 * them and inserts a new polyline, shaped by the devices' rows and their left/right order.
 * ClearFeederY and ObstructionLimitY move a run's horizontal leg away from the feeder runs found
 * by FindFeederRuns, using half of SegmentBoxWidth as clearance. DeleteUnusedBranchCircuitSegments
 * fills each pair's circuitSegments, the list InsertBranchCircuitSegment later retypes, moves or
 * deletes.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Windows.Media.Media3D;
using Autodesk.Revit.UI.Selection;
using System.Drawing.Text;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.GenerateBranchCircuit;
using static ZallaNix.OneLineDiagram;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Finds the end points of the feeder segments owned by the one-line view.
        /// </summary>
        public static List<XYZ[]> FindFeederRuns(View viewOneLine)
        {
            // The timer opened here is closed under the same name just before the single return,
            // so the two labels must stay in step.
            Clocks.ClockS("FindFeederRuns");

            List<XYZ[]> feederRuns = new List<XYZ[]>();
            // Scoping the collector to the view and then adding OwnedByView keeps only
            // view-specific detail graphics. Model elements that merely show in the view are left
            // out.
            FilteredElementCollector collectorOneLineGraphics = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
            collectorOneLineGraphics.OfCategory(BuiltInCategory.OST_DetailComponents);
            collectorOneLineGraphics.OfClass(typeof(FamilyInstance));
            collectorOneLineGraphics.OwnedByView(viewOneLine.Id);

            foreach (Element e in collectorOneLineGraphics)
            {
                FamilyInstance fi = e as FamilyInstance;
                // Stale instances are skipped so that reading their parameters or geometry below
                // does not fail.
                if (fi == null || !fi.IsValidObject) continue;
                // Only feeder-segment graphics count as runs; device symbols and other detail
                // components in the view are ignored.
                if (!IsFeederSegment(fi)) continue;

                XYZ p1, p2;
                bool bRes = GetFeederPoints(fi, out p1, out p2);
                // A segment whose endpoints cannot be read is dropped rather than stored with
                // nulls. ClearFeederY can therefore index run[0] and run[1] without checking them.
                if (!bRes || p1 == null || p2 == null) continue;

                // Each entry is a two-point array in the segment's own order. Consumers take
                // Min/Max themselves, so the direction does not matter.
                feederRuns.Add(new XYZ[] { p1, p2 });
            }

            Clocks.ClockE("FindFeederRuns");
            return feederRuns;
        }

        /// <summary>
        /// Width of a segment family symbol: the width parameter on the type, or measured from the family.
        /// Results are cached by symbol id.
        /// </summary>
        private static double SegmentBoxWidth(View view, FamilySymbol fs)
        {
            // A missing or stale symbol gives width 0. Half of 0 makes ClearFeederY return its
            // input unchanged, because it exits on clearance <= 0.
            if (fs == null || !fs.IsValidObject) return 0.0;

            Clocks.ClockS("SegmentBoxWidth");

            // The integer id is the cache key, so every instance of one symbol shares one measured
            // width.
            int id = fs.Id.GetIntValue();

            double width;
            // When the cache is null, every call computes the width again and nothing is stored.
            if (SegmentBoxWidthCache != null &&
                SegmentBoxWidthCache.TryGetValue(id, out width))
            {
                Clocks.ClockE("SegmentBoxWidth");
                return width;
            }

            // Fast path: parameter already on the loaded family symbol (no Edit Family).
            Parameter p = fs.LookupParameter(SymbolWidth);
            // Only a positive stored value is trusted. A missing, empty or zero parameter falls
            // back to measuring the family, the slower route timed separately below.
            if (p != null && p.HasValue && p.AsDouble() > 0)
            {
                width = p.AsDouble();
            }
            else
            {
                Clocks.ClockS("SegmentBoxWidth.EditFamily");
                // The measured width comes from FamilySymbolWidth, which is passed the view along
                // with the symbol.
                width = FamilySymbolWidth(view, fs);
                Clocks.ClockE("SegmentBoxWidth.EditFamily");
            }

            if (SegmentBoxWidthCache != null)
            {
                // Whatever width was found is cached, including 0 from a failed measurement. Later
                // calls for that symbol then skip the measuring route.
                SegmentBoxWidthCache[id] = width;
            }

            Clocks.ClockE("SegmentBoxWidth");
            return width;
        }

        /// <summary>
        /// Moves a horizontal run in the bUp direction until it is clear of nearby feeder runs,
        /// staying short of obstruction bounding boxes where there is room.
        /// </summary>
        private static double ClearFeederY(
            double yRun,
            double xA,
            double xB,
            bool bUp,
            List<XYZ[]> feederRuns,
            double clearance,
            double minClearance,
            List<BoundingBoxXYZ> obstructionBoxes)
        {
            // Without feeder runs, or with no positive clearance, the run keeps its Y.
            if (feederRuns == null || clearance <= 0.0)
                return yRun;

            // The run's span is normalized so that callers may pass the ends in either order.
            double xLo = Math.Min(xA, xB);
            double xHi = Math.Max(xA, xB);

            // Feeders that cross the horizontal run must stay on the correct side (up/down).
            double maxActiveFeederY = double.NaN;
            // maxActiveFeederY holds the extreme Y of nearby feeders in the move direction: the
            // highest top when moving up, the lowest bottom when moving down. NaN means no nearby
            // feeder has been seen yet.
            foreach (var run in feederRuns)
            {
                XYZ a = run[0];
                XYZ b = run[1];
                double fLo = Math.Min(a.X, b.X);
                double fHi = Math.Max(a.X, b.X);
                // A feeder whose X range does not overlap the run's span cannot be crossed by it
                // and is ignored.
                if (fHi < xLo || fLo > xHi) continue;

                double yFeedLo, yFeedHi;
                double dx = b.X - a.X;
                // A vertical feeder (X change under 1e-6) occupies its whole Y extent over the
                // overlap. This branch also avoids dividing by a near-zero dx.
                if (Math.Abs(dx) < 1e-06)
                {
                    yFeedLo = Math.Min(a.Y, b.Y);
                    yFeedHi = Math.Max(a.Y, b.Y);
                }
                else
                {
                    // A sloped or horizontal feeder is evaluated at both ends of the overlapping X
                    // interval. Example: a feeder from (0,0) to (10,5) with run span [4,20] has
                    // slope 0.5, y0 = 2 at x = 4 and y1 = 5 at x = 10, so its band is [2,5].
                    double slope = (b.Y - a.Y) / dx;
                    double y0 = a.Y + (Math.Max(fLo, xLo) - a.X) * slope;
                    double y1 = a.Y + (Math.Min(fHi, xHi) - a.X) * slope;
                    yFeedLo = Math.Min(y0, y1);
                    yFeedHi = Math.Max(y0, y1);
                }

                // dist is the gap between the run and the feeder's Y band, and 0 when the run lies
                // inside the band. With band [2,5], yRun 6 gives dist 1 and yRun 3 gives 0.
                double dist = yRun < yFeedLo
                    ? yFeedLo - yRun
                    : (yRun > yFeedHi ? yRun - yFeedHi : 0.0);
                // Only feeders within clearance of the run push it; farther ones are ignored.
                if (dist > clearance) continue;

                // The extreme is taken over all close feeders so that one final position clears
                // them all at once.
                double active = bUp ? yFeedHi : yFeedLo;
                if (double.IsNaN(maxActiveFeederY))
                    maxActiveFeederY = active;
                else
                    maxActiveFeederY = bUp
                        ? Math.Max(maxActiveFeederY, active)
                        : Math.Min(maxActiveFeederY, active);
            }

            // No feeder was close enough, so the run stays where it is.
            if (double.IsNaN(maxActiveFeederY))
                return yRun;

            // The candidate sits one clearance beyond the extreme feeder. Example: moving up with
            // the extreme at 5 and clearance 0.25 gives 5.25.
            double yFeederClear = bUp
                ? maxActiveFeederY + clearance
                : maxActiveFeederY - clearance;

            // This is the nearest obstruction edge beyond the run in the move direction, or NaN
            // when there is none.
            double obstructionLimit = ObstructionLimitY(yRun, xLo, xHi, bUp, obstructionBoxes);
            // The obstruction only matters when the candidate would come within minClearance of
            // its edge.
            if (!double.IsNaN(obstructionLimit)
                && (bUp ? yFeederClear > obstructionLimit - minClearance
                        : yFeederClear < obstructionLimit + minClearance))
            {
                // The allowed window lies between feeder + minClearance and obstruction −
                // minClearance. If the window is inverted there is no room, and the run keeps its
                // original Y.
                double preferredLo = bUp ? maxActiveFeederY + minClearance : maxActiveFeederY - minClearance;
                double preferredHi = bUp ? obstructionLimit - minClearance : obstructionLimit + minClearance;

                if (bUp ? preferredLo > preferredHi : preferredLo < preferredHi)
                    return yRun;

                // When there is room, the run goes midway between the feeder and the obstruction.
                // Example: feeder 5, obstruction 6, minClearance 0.2 gives the window [5.2, 5.8],
                // which is valid, so the result is 5.5.
                yFeederClear = (maxActiveFeederY + obstructionLimit) * 0.5;
            }

            // The result never lies behind yRun against the move direction. Moving up takes the
            // larger value, moving down the smaller.
            return bUp ? Math.Max(yRun, yFeederClear) : Math.Min(yRun, yFeederClear);
        }

        /// <summary>
        /// Among obstruction bounding boxes that overlap the horizontal run span [xLo, xHi],
        /// returns the nearest box edge beyond yRun in the bUp direction.
        /// Returns NaN if there is none.
        /// </summary>
        private static double ObstructionLimitY(
            double yRun,
            double xLo,
            double xHi,
            bool bUp,
            List<BoundingBoxXYZ> obstructionBoxes)
        {
            // A null list gives NaN, which callers read as "no obstruction limit".
            if (obstructionBoxes == null) return double.NaN;
            double limit = double.NaN;
            foreach (BoundingBoxXYZ bb in obstructionBoxes)
            {
                // Boxes with missing corners are skipped, so Min and Max can be read below.
                if (bb == null || bb.Min == null || bb.Max == null) continue;
                // Boxes with no X overlap with the run's span cannot block it.
                if (bb.Max.X < xLo || bb.Min.X > xHi) continue;

                double y = bUp ? bb.Min.Y : bb.Max.Y; // near edge of the box
                // Only boxes that are on the bUp side of the run.
                if (bUp ? (y <= yRun) : (y >= yRun)) continue;

                // The closest qualifying edge wins: the smallest Y when moving up, the largest
                // when moving down. Example: moving up from yRun 3, boxes with Min.Y 4 and 7 give
                // 4, and a box with Min.Y 2 is skipped.
                if (double.IsNaN(limit) || (bUp ? y < limit : y > limit))
                    limit = y;
            }
            return limit;
        }

        /// <summary>
        /// Builds the segments for one upstream/downstream pair of a circuit on the one-line view
        /// and reports them with row and side flags. Existing segments are first retyped to fsLine.
        /// If the devices moved, they are kept, translated or partly moved. Otherwise the old
        /// segments are deleted and a new path is inserted: a detour when a device has no row, a
        /// direct orthogonal link when the downstream lies in the input.bRight direction, or a
        /// five-segment run along a row's edge when it does not.
        /// </summary>
        public static BranchCircuitSegmentReturn InsertBranchCircuitSegment(
            GenerateBranchCircuit.BranchCircuitPair pair,
            List<GenerateBranchCircuit.BranchCircuitRowInfo> rows,
            Autodesk.Revit.DB.Electrical.ElectricalSystem circuit,
            GenerateBranchCircuit.Input input,
            View viewOneLine,
            List<BoundingBoxXYZ> obstructionBoxes,
            FamilySymbol fsLine,
            XYZ pStartUser = null,
            List<XYZ[]> feederRunsCached = null)
        {
            Clocks.ClockS("BCS.Total");
            BranchCircuitSegmentReturn returnValue = new BranchCircuitSegmentReturn();

            // Missing or stale devices or circuit return an empty result, and the document is not
            // touched.
            if (pair.upstream == null || !pair.upstream.IsValidObject
                || pair.downstream == null || !pair.downstream.IsValidObject
                || circuit == null || !circuit.IsValidObject)
            {
                Clocks.ClockE("BCS.Total");
                return returnValue;
            }

            Document doc = pair.upstream.Document;

            if (fsLine == null || !fsLine.IsValidObject)
            {
                // When no usable line symbol is passed, the circuit's default feeder segment
                // graphic is loaded.
                fsLine = LoadDefaultFeederSegmentGraphic(circuit, true);
            }

            if (fsLine == null || !fsLine.IsValidObject)
            {
                Clocks.ClockE("BCS.Total");
                return returnValue;
            }

            // The upstream connection is picked facing the downstream device.
            XYZ pUpstreamSegment = GetBranchCircuitConnection(
                pair.upstream, 
                pair.downstream.InsertionPoint());

            //always force the original user connection of the upstream node
            if (pStartUser != null)
                pUpstreamSegment = pStartUser;

            // The downstream connection is picked facing the final upstream point, which may be
            // the user's start, so it must be computed after that override.
            XYZ pDownStreamSegment = GetBranchCircuitConnection(
                pair.downstream, 
                pUpstreamSegment);

            //make sure the existing segments use the current feeder type
            using (Transaction trans = new Transaction(doc, "trans"))
            {
                // Reuse is only tried when both ends were drawn before and segments exist. The one
                // Transaction object is started and committed several times below, and each Start
                // is paired with its own Commit.
                if (pair.alreadyInsertedDownstream &&
                    pair.alreadyInsertedUpstream &&
                    pair.circuitSegments.Count > 0)
                {
                    trans.Start();

                    fsLine.Activate();

                    foreach (FamilyInstance feederSegment in pair.circuitSegments)
                    {
                        if (!feederSegment.CanModifyOrReport()) continue;

                        // Only segments of another type are swapped. Shared and family parameter
                        // values are saved before ChangeTypeId and written back afterwards, so the
                        // values held on the instance carry over to the new type.
                        if (feederSegment.Symbol.Id != fsLine.Id)
                        {
                            var inputParams = new List<DMUtil.ParameterInfo>();
                            inputParams = DMUtil.SaveSharedAndFamilyParameters(feederSegment);

                            feederSegment.ChangeTypeId(fsLine.Id);

                            DMUtil.RestoreSharedAndFamilyParameters(feederSegment, inputParams);
                        }
                    }

                    trans.Commit();

                    //don't need to delete and re-insert anything
                    if (!pair.UpstreamDeviceMoved() && !pair.DownstreamDeviceMoved())
                    {
                        // Neither device moved, so the retyped segments are the result as they
                        // stand.
                        returnValue.segments = pair.circuitSegments;
                        Clocks.ClockE("BCS.Total");
                        return returnValue;
                    }

                    // Both devices moved: every modifiable segment is first translated by the
                    // upstream device's displacement.
                    if (pair.UpstreamDeviceMoved() &&
                        pair.DownstreamDeviceMoved())
                    {
                        trans.Start();

                        foreach (FamilyInstance feederSegment in pair.circuitSegments)
                        {
                            if (!feederSegment.CanModifyOrReport()) continue;

                            DMUtil.Move(feederSegment, pair.upstream.InsertionPoint() - pair.originalInsertionUpstream, false);
                        }

                        trans.Commit();

                        //don't need to delete and re-insert anything, 
                        //but update the pair.originalInsertionUpstream for moving later
                        if (DMUtil.Eq(
                            pair.downstream.InsertionPoint() - pair.originalInsertionDownstream,
                            pair.upstream.InsertionPoint() - pair.originalInsertionUpstream))
                        {
                            // The downstream moved by the same vector, so the whole path moved
                            // rigidly and nothing needs redrawing.
                            returnValue.segments = pair.circuitSegments;
                            Clocks.ClockE("BCS.Total");
                            return returnValue;
                        }
                        else
                        {
                            // The segments now match the new upstream position, so that position
                            // becomes the upstream baseline before the code falls through.
                            pair.originalInsertionUpstream = pair.upstream.InsertionPoint();
                        }
                    }

                    //move just the upstream device and its segment?
                    bool bReversedOrder = pair.upstream.InsertionPoint().X
                        < pair.downstream.InsertionPoint().X
                        != input.bRight;

                    // bReversedOrder is true when "upstream left of downstream" disagrees with
                    // input.bRight. Example: bRight with upstream X 10 and downstream X 20 gives
                    // true != true, which is false, so the moving paths below are tried.
                    if (!bReversedOrder)
                    {
                        // Only the upstream moved. The feeder found from the upstream end moves
                        // with it by its displacement, and the method returns without assigning
                        // segments to returnValue.
                        if (pair.UpstreamDeviceMoved())
                        {
                            var info = new FeederToMoveInfo(
                                FindFirstFeeder(pair.circuitSegments, pair.upstream, null),
                                pair.circuitSegments,
                                false);

                            trans.Start();

                            // Move the feeder along the upstream device's move vector.
                            MoveFeederWithEquipment(
                                pair.upstream, 
                                info, 
                                pair.upstream.InsertionPoint() - pair.originalInsertionUpstream,
                                viewOneLine, 
                                trans);

                            trans.Commit();
                            Clocks.ClockE("BCS.Total");
                            return returnValue;
                        }
                        else if (pair.DownstreamDeviceMoved())
                        {
                            // Both flags test "upstream X < downstream X", before and after the
                            // move. When they agree, the downstream stayed on the same side, so
                            // only the last feeder is moved with it. When they differ, the code
                            // falls through to delete and redraw.
                            bool bFeederToLeft = pair.originalInsertionUpstream.X < pair.originalInsertionDownstream.X;
                            bool bFeederToRightNew = pair.upstream.InsertionPoint().X < pair.downstream.InsertionPoint().X;

                            if (bFeederToLeft == bFeederToRightNew)
                            {
                                var info = new FeederToMoveInfo(
                                    FindLastFeeder(pair.circuitSegments, pair.downstream, null),
                                    pair.circuitSegments,
                                    true);

                                trans.Start();

                                MoveFeederWithEquipment(
                                    pair.downstream,
                                    info,
                                    pair.downstream.InsertionPoint() - pair.originalInsertionDownstream,
                                    viewOneLine,
                                    trans);

                                trans.Commit();
                                Clocks.ClockE("BCS.Total");
                                return returnValue;
                            }
                        }
                    }
                }

                // Redraw path: each modifiable old segment is collected for deletion; any that
                // fail the check stay in place.
                List<ElementId> idsToBeDeleted = new List<ElementId>();
                foreach (FamilyInstance feederSegment in pair.circuitSegments)
                {
                    if (!feederSegment.CanModifyOrReport()) continue;

                    idsToBeDeleted.Add(feederSegment.Id);
                }

                // The transaction is opened only when there is something to delete.
                if (idsToBeDeleted.Count > 0)
                {
                    trans.Start();

                    doc.Delete(idsToBeDeleted);

                    trans.Commit();
                }

                // A freshly collected list is gathered after the deletion above, so it no longer
                // holds this pair's old segments. A cached list is used as given.
                List<XYZ[]> feederRuns = feederRunsCached ?? FindFeederRuns(viewOneLine);
                // Half the line symbol's width is the clearance ClearFeederY keeps between a run
                // and nearby feeders.
                double segmentHalfWidth = SegmentBoxWidth(viewOneLine, fsLine) * 0.5;

                //if either device has no row
                if (pair.downstreamRow == -1 || pair.upstreamRow == -1)
                {
                    // The row reported is whichever device has one. When both are -1, the result
                    // is -1.
                    if (pair.downstreamRow != -1)
                        returnValue.row = pair.downstreamRow;
                    else
                        returnValue.row = pair.upstreamRow;

                    // RUN_MULTIPLIER sets how far the probe points are pushed vertically when
                    // asking each device for a connection. xMultiplier keeps the side offsets at
                    // one FeederOffset.
                    double RUN_MULTIPLIER = 10.0;
                    double xMultiplier = 1.0;
                    // These flags make FindClearPath start or end vertically when a neighbour
                    // belongs to another primary circuit.
                    bool bStoleNextRow = false;
                    bool bAddedNextRow = false;

                    DMElementInfo deviceInfoUpstream = ElementInfo.GetOneLineInstanceDeviceInfo(pair.upstream);
                    DMElementInfo deviceInfoDownstream = ElementInfo.GetOneLineInstanceDeviceInfo(pair.downstream);

                    // translateX is -1 when the downstream connection lies left of the upstream
                    // one. translateY is -1 when the input draws downward.
                    double translateX = 1;
                    if (pUpstreamSegment.X > pDownStreamSegment.X)
                    {
                        translateX = -1;
                    }

                    double translateY = 1;
                    if (!input.bUp)
                    {
                        translateY = -1;
                    }

                    // Ends closer in Y than two FeederOffsets are both joined from the bUp side
                    // with a four-point U-shaped path. Example: with FeederOffset 0.1, Ys of 1.0
                    // and 1.15 differ by 0.15 < 0.2, so both probes are pushed 1.0 toward that
                    // side.
                    if (Math.Abs(pUpstreamSegment.Y - pDownStreamSegment.Y) < GenerateSingleLine.settings.FeederOffset * 2)
                    {
                        returnValue.toFromAbove = true;

                        pUpstreamSegment = new XYZ(pUpstreamSegment.X, pUpstreamSegment.Y + GenerateSingleLine.settings.FeederOffset * RUN_MULTIPLIER * translateY, 0);
                        pDownStreamSegment = new XYZ(pDownStreamSegment.X, pDownStreamSegment.Y + GenerateSingleLine.settings.FeederOffset * RUN_MULTIPLIER * translateY, 0);

                        // Each device is asked again for the connection facing its shifted probe
                        // point, so both leave from the same side.
                        pUpstreamSegment = GetBranchCircuitConnection(pair.upstream, pUpstreamSegment);
                        pDownStreamSegment = GetBranchCircuitConnection(pair.downstream, pDownStreamSegment);

                        // p1Extended steps one offset toward the downstream side and toward bUp.
                        // p2Extended steps one offset back toward the upstream side (X sign
                        // flipped) and also toward bUp.
                        XYZ p1Extended = pUpstreamSegment + new XYZ(GenerateSingleLine.settings.FeederOffset * xMultiplier * translateX, GenerateSingleLine.settings.FeederOffset * xMultiplier * translateY, 0);
                        XYZ p2Extended = pDownStreamSegment + new XYZ(GenerateSingleLine.settings.FeederOffset * xMultiplier * translateX * -1, GenerateSingleLine.settings.FeederOffset * xMultiplier * translateY, 0);

                        var points = new List<XYZ>();
                        points.Add(pUpstreamSegment);
                        points.Add(p1Extended);
                        points.Add(p2Extended);
                        points.Add(pDownStreamSegment);

                        // Inserting
                        List<FamilyInstance> newFeederSegments;
                        Clocks.ClockS("BCS.TransStart");

                        // Insertion, initialization and link ids happen in one transaction and
                        // commit together.
                        trans.Start();

                        Clocks.ClockE("BCS.TransStart");

                        newFeederSegments = InsertLines(
                            viewOneLine,
                            points,
                            fsLine,
                            trans);

                        // The new segments are initialized with the pair's devices and circuit
                        // before their link ids are added.
                        InitializeBranchCircuitLine(
                            newFeederSegments,
                            pair.upstream,
                            pair.downstream,
                            circuit,
                            viewOneLine);

                        AddFeederLinkIds(newFeederSegments, false);
                        Clocks.ClockS("BCS.TransCommit");

                        trans.Commit();

                        Clocks.ClockE("BCS.TransCommit");

                        returnValue.segments = newFeederSegments;
                    }
                    else
                    {
                        XYZ p1Extended;
                        XYZ p2Extended;

                        //upstream connection below the downstream one: run upward
                        if (pUpstreamSegment.Y < pDownStreamSegment.Y)
                        {
                            // The upstream is lower, so the path leaves upward and enters the
                            // downstream from below. The above/below flags then depend on which
                            // device lacks a row; for example, downstreamRow -1 sets toFromBelow.
                            returnValue.toFromAbove = pair.downstreamRow == -1 ? false : true;
                            returnValue.toFromBelow = pair.downstreamRow == -1 ? true : false;

                            pUpstreamSegment = GetBranchCircuitConnection(
                                pair.upstream, 
                                new XYZ(pUpstreamSegment.X, pUpstreamSegment.Y + GenerateSingleLine.settings.FeederOffset * RUN_MULTIPLIER, 0));

                            pDownStreamSegment = GetBranchCircuitConnection(
                                pair.downstream, 
                                new XYZ(pDownStreamSegment.X, pDownStreamSegment.Y - GenerateSingleLine.settings.FeederOffset * RUN_MULTIPLIER, 0));

                            // The path leaves one offset above the upstream connection and arrives
                            // one offset below the downstream one. Its first leg's Y is then
                            // pushed upward clear of feeders across the span p1Extended.X to
                            // p2Extended.X.
                            p1Extended = pUpstreamSegment + new XYZ(0, GenerateSingleLine.settings.FeederOffset * xMultiplier, 0);
                            p2Extended = pDownStreamSegment - new XYZ(0, GenerateSingleLine.settings.FeederOffset * 1.0, 0);

                            p1Extended = new XYZ(
                                p1Extended.X,
                                ClearFeederY(p1Extended.Y, p1Extended.X, p2Extended.X,
                                             bUp: true, feederRuns, segmentHalfWidth, GenerateSingleLine.settings.FeederOffset, obstructionBoxes),
                                0.0);
                        }
                        //otherwise run downward
                        else
                        {
                            // This mirrors the upward case: the path leaves downward and the
                            // above/below flags swap.
                            returnValue.toFromAbove = pair.downstreamRow == -1 ? true : false;
                            returnValue.toFromBelow = pair.downstreamRow == -1 ? false : true;

                            pUpstreamSegment = GetBranchCircuitConnection(pair.upstream, new XYZ(pUpstreamSegment.X, pUpstreamSegment.Y - GenerateSingleLine.settings.FeederOffset * RUN_MULTIPLIER, 0));
                            pDownStreamSegment = GetBranchCircuitConnection(pair.downstream, new XYZ(pDownStreamSegment.X, pDownStreamSegment.Y + GenerateSingleLine.settings.FeederOffset * RUN_MULTIPLIER, 0));

                            // The first leg starts one offset below the upstream connection and is
                            // pushed down clear of feeders.
                            p1Extended = pUpstreamSegment - new XYZ(0, GenerateSingleLine.settings.FeederOffset * 1.0, 0);
                            p2Extended = pDownStreamSegment + new XYZ(0, GenerateSingleLine.settings.FeederOffset * xMultiplier, 0);

                            p1Extended = new XYZ(
                                p1Extended.X,
                                ClearFeederY(p1Extended.Y, p1Extended.X, p2Extended.X,
                                             bUp: false, feederRuns, segmentHalfWidth, GenerateSingleLine.settings.FeederOffset, obstructionBoxes),
                                0.0);
                        }

                        //shift the start when the previous device is on another primary circuit
                        if (pair.previous != null && pair.previous.IsValidObject)
                        {
                            // The previous device is on another primary circuit. The start shifts
                            // one offset right when that device lies left of the downstream,
                            // otherwise left, and the path is told to start vertically.
                            DMElementInfo deviceInfoPrevious = ElementInfo.GetOneLineInstanceDeviceInfo(pair.previous);
                            if (deviceInfoPrevious.GetId("PrimaryCircuit") != deviceInfoUpstream.GetId("PrimaryCircuit"))
                            {
                                bStoleNextRow = true;
                                if (pair.previous.InsertionPoint().X < pair.downstream.InsertionPoint().X)
                                    p1Extended += new XYZ(GenerateSingleLine.settings.FeederOffset * xMultiplier, 0, 0);
                                else
                                    p1Extended -= new XYZ(GenerateSingleLine.settings.FeederOffset * xMultiplier, 0, 0);
                            }
                        }

                        //shift the end when the next device is on another primary circuit
                        if (pair.next != null && pair.next.IsValidObject)
                        {
                            DMElementInfo deviceInfoNext = ElementInfo.GetOneLineInstanceDeviceInfo(pair.next);
                            // The next device is on another primary circuit. The end shifts one
                            // offset left when the upstream lies left of that device, otherwise
                            // right, and the path is told to end vertically.
                            if (deviceInfoNext.GetId("PrimaryCircuit") != deviceInfoDownstream.GetId("PrimaryCircuit"))
                            {
                                bAddedNextRow = true;
                                if (pair.upstream.InsertionPoint().X < pair.next.InsertionPoint().X)
                                    p2Extended -= new XYZ(GenerateSingleLine.settings.FeederOffset * xMultiplier, 0, 0);
                                else
                                    p2Extended += new XYZ(GenerateSingleLine.settings.FeederOffset * xMultiplier, 0, 0);
                            }
                        }

                        // FindClearPath routes between the two extended points around the
                        // obstruction boxes, with both end directions set to None.
                        List<XYZ> points = FindClearPath(p1Extended, p2Extended, obstructionBoxes, GenerateSingleLine.settings.FeederOffset, bStoleNextRow, OneLineDiagram.EndSecondaryDirection.None, bAddedNextRow, OneLineDiagram.EndSecondaryDirection.None, true, 0);

                        // The device connections are added at both ends, so the final list runs
                        // upstream connection, routed points, downstream connection.
                        points.Insert(0, pUpstreamSegment);
                        points.Add(pDownStreamSegment);

                        // Inserting
                        List<FamilyInstance> newFeederSegments;
                        Clocks.ClockS("BCS.TransStart");

                        trans.Start();

                        Clocks.ClockE("BCS.TransStart");

                        newFeederSegments = InsertLines(
                            viewOneLine,
                            points,
                            fsLine,
                            trans);

                        InitializeBranchCircuitLine(
                            newFeederSegments,
                            pair.upstream,
                            pair.downstream,
                            circuit,
                            viewOneLine);

                        AddFeederLinkIds(newFeederSegments, false);
                        Clocks.ClockS("BCS.TransCommit");

                        trans.Commit();

                        Clocks.ClockE("BCS.TransCommit");

                        returnValue.segments = newFeederSegments;
                    }
                }
                else if (input.bRight && pUpstreamSegment.X < pDownStreamSegment.X ||
                    !input.bRight && pUpstreamSegment.X > pDownStreamSegment.X)
                {
                    // Both devices have rows and the downstream lies in the input.bRight
                    // direction. Example: bRight with upstream X 2 and downstream X 8 takes this
                    // branch.
                    Clocks.ClockS("BCS.TransStart");
                    trans.Start();
                    Clocks.ClockE("BCS.TransStart");

                    //otherwise, orthogonally connect the devices
                    List<FamilyInstance> newFeederSegments = new List<FamilyInstance>();
                    // Connections at equal Y are joined by a single segment.
                    if (DMUtil.EqualY(pUpstreamSegment, pDownStreamSegment))
                    {
                        FamilyInstance newFeederSegment = InsertLine(
                                viewOneLine,
                                pUpstreamSegment,
                                pDownStreamSegment,
                                fsLine,
                                trans);

                        newFeederSegments.Add(newFeederSegment);
                    }
                    else
                    {
                        // Otherwise the path is a Z shape: across to the mid X, vertical, then
                        // across. Example: from (0,0) to (10,4), pMiddle is (5,0) and pConnection2
                        // is (5,4).
                        XYZ pMiddle = new XYZ((pUpstreamSegment.X + pDownStreamSegment.X) * 0.5, pUpstreamSegment.Y, 0);
                        XYZ pConnection2 = new XYZ((pUpstreamSegment.X + pDownStreamSegment.X) * 0.5, pDownStreamSegment.Y, 0);

                        newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pUpstreamSegment,
                            pMiddle,
                            fsLine,
                            trans));

                        newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pMiddle,
                            pConnection2,
                            fsLine,
                            trans));

                        newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pConnection2,
                            pDownStreamSegment,
                            fsLine,
                            trans));
                    }

                    InitializeBranchCircuitLine(
                            newFeederSegments,
                            pair.upstream,
                            pair.downstream,
                            circuit,
                            viewOneLine);

                    AddFeederLinkIds(newFeederSegments, false);
                    Clocks.ClockS("BCS.TransCommit");
                    trans.Commit();
                    Clocks.ClockE("BCS.TransCommit");

                    returnValue.segments = newFeederSegments;
                }
                else
                {
                    // Both devices have rows but the downstream lies against the input.bRight
                    // direction. The path leaves the upstream on its far side, runs along a
                    // horizontal line past the row, and enters the downstream from its near side.
                    BoundingBoxXYZ obUpstream = pair.upstream.BoundingBoxNotNull(viewOneLine);
                    BoundingBoxXYZ obDown = pair.downstream.BoundingBoxNotNull(viewOneLine);

                    double yRun;
                    // The run starts at the recorded row's maxY when the upstream row index is
                    // inside rows. Otherwise it starts at the upstream box's top or bottom,
                    // depending on bUp.
                    if (pair.upstreamRow < rows.Count)
                    {
                        yRun = rows[pair.upstreamRow].maxY;
                    }
                    else
                    {
                        if (input.bUp)
                        {
                            yRun = obUpstream.Max.Y;
                        }
                        else
                        {
                            yRun = obUpstream.Min.Y;
                        }
                    }

                    // The run is moved one FeederOffset further in the bUp direction.
                    if (input.bUp)
                    {
                        yRun += GenerateSingleLine.settings.FeederOffset;
                    }
                    else
                    {
                        yRun -= GenerateSingleLine.settings.FeederOffset;
                    }

                    XYZ pFeeder1;
                    XYZ pFeeder2;
                    if (input.bRight)
                    {
                        // A probe two box widths beyond the upstream's right edge, at mid-height,
                        // picks its right-facing connection. The downstream probe sits two widths
                        // beyond its left edge. Example: a box spanning X 0..2 gives a probe at X
                        // 6.
                        pUpstreamSegment = GetBranchCircuitConnection(pair.upstream, new XYZ(obUpstream.Max.X + (obUpstream.Max.X - obUpstream.Min.X) * 2, (obUpstream.Min.Y + obUpstream.Max.Y) * 0.5, 0));
                        // A user-chosen start again overrides the computed upstream connection.
                        if (pStartUser != null)
                            pUpstreamSegment = pStartUser;
                        pDownStreamSegment = GetBranchCircuitConnection(pair.downstream, new XYZ(obDown.Min.X - (obDown.Max.X - obDown.Min.X) * 2, (obDown.Min.Y + obDown.Max.Y) * 0.5, 0));
                        // Each end steps one FeederOffset outward horizontally before turning
                        // toward the run.
                        pFeeder1 = pUpstreamSegment + new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                        pFeeder2 = pDownStreamSegment - new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                    }
                    else
                    {
                        pUpstreamSegment = GetBranchCircuitConnection(pair.upstream, new XYZ(obUpstream.Min.X - (obUpstream.Max.X - obUpstream.Min.X) * 2, (obUpstream.Min.Y + obUpstream.Max.Y) * 0.5, 0));
                        if (pStartUser != null)
                            pUpstreamSegment = pStartUser;
                        pDownStreamSegment = GetBranchCircuitConnection(pair.downstream, new XYZ(obDown.Max.X + (obDown.Max.X - obDown.Min.X) * 2, (obDown.Min.Y + obDown.Max.Y) * 0.5, 0));
                        pFeeder1 = pUpstreamSegment - new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                        pFeeder2 = pDownStreamSegment + new XYZ(GenerateSingleLine.settings.FeederOffset, 0, 0);
                    }

                    // Keep the run clear of nearby feeders and obstructions.
                    yRun = ClearFeederY(yRun, pFeeder1.X, pFeeder2.X, input.bUp,
                        feederRuns, segmentHalfWidth, GenerateSingleLine.settings.FeederOffset,
                        obstructionBoxes);

                    // These are the feeder points moved to the cleared run height, where the long
                    // horizontal leg lies.
                    XYZ pConnection1 = new XYZ(pFeeder1.X, yRun, 0);
                    XYZ pConnection2 = new XYZ(pFeeder2.X, yRun, 0);

                    Clocks.ClockS("BCS.TransStart");
                    trans.Start();
                    Clocks.ClockE("BCS.TransStart");

                    List<FamilyInstance> newFeederSegments = new List<FamilyInstance>();

                    // Five segments are inserted in path order: out from the upstream, vertical to
                    // the run, across, vertical back, into the downstream.
                    newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pUpstreamSegment,
                            pFeeder1,
                            fsLine,
                            trans));

                    newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pFeeder1,
                            pConnection1,
                            fsLine,
                            trans));

                    newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pConnection1,
                            pConnection2,
                            fsLine,
                            trans));

                    newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pConnection2,
                            pFeeder2,
                            fsLine,
                            trans));

                    newFeederSegments.Add(InsertLine(
                            viewOneLine,
                            pFeeder2,
                            pDownStreamSegment,
                            fsLine,
                            trans));

                    InitializeBranchCircuitLine(
                            newFeederSegments,
                            pair.upstream,
                            pair.downstream,
                            circuit,
                            viewOneLine);

                    AddFeederLinkIds(newFeederSegments, false);
                    Clocks.ClockS("BCS.TransCommit");
                    trans.Commit();
                    Clocks.ClockE("BCS.TransCommit");
                    returnValue.segments = newFeederSegments;
                }
            }

            // Every branch of the redraw ends here, with segments set by the branch taken.
            Clocks.ClockE("BCS.Total");
            return returnValue;
        }


        /// <summary>
        /// Matches the circuit's recorded branch graphics on this view to pairs by their upstream
        /// and downstream link ids. Matched instances are appended to that pair's circuitSegments,
        /// and unmatched modifiable ones are deleted. Each pair must have non-null upstream and
        /// downstream, as their Ids are read.
        /// </summary>
        public static void DeleteUnusedBranchCircuitSegments(
            Autodesk.Revit.DB.Electrical.ElectricalSystem circuit, 
            List<GenerateBranchCircuit.BranchCircuitPair> feederPairs,
            View viewOneLine)
        {
            Document doc = circuit.Document;

            //get the existing segments not deleted by the 
            //user that the circuit has
            DMElementInfo circInfo = ElementInfo.GetCircuitInfo(circuit);
            // Ids are stored under "OL_BranchCircuit". Elements the user already deleted come back
            // null from GetElement and are skipped.
            List<ElementId> graphics = circInfo.GetIdList("OL_BranchCircuit");

            List<ElementId> idsToDelete = new List<ElementId>();
            foreach(ElementId id in graphics)
            {
                Element e = doc.GetElement(id);
                if (e == null)
                    continue;

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null) continue;

                // Graphics owned by other views are neither matched nor deleted.
                if (fi.OwnerViewId != viewOneLine.Id) continue;

                DMElementInfo eleInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                ElementId upstreamId = eleInfo.GetId("Link_Upstream");
                ElementId downstreamId = eleInfo.GetId("Link_Downstream");

                bool bUsed = false;
                foreach (GenerateBranchCircuit.BranchCircuitPair pair in feederPairs)
                {
                    // The first pair whose two ids both match takes the segment, so a segment goes
                    // to one pair at most.
                    if (pair.upstream.Id == upstreamId &&
                        pair.downstream.Id == downstreamId)
                    {
                        bUsed = true;
                        pair.circuitSegments.Add(fi);
                        break;
                    }
                }

                // Unmatched segments that fail CanModifyOrReport are left in place.
                if (!bUsed && fi.CanModifyOrReport())
                    idsToDelete.Add(id);
            }

            using (Transaction trans = new Transaction(doc, "trans"))
            {
                // The flag returned by StartIfModifiable is passed to CommitIfStarted, so the
                // commit matches whether this call opened the transaction.
                bool bStarted = trans.StartIfModifiable(doc);

                doc.Delete(idsToDelete);

                trans.CommitIfStarted(doc, bStarted);
            }
        }

        /// <summary>
        /// Sums the distances between consecutive points; prev starts at the first point, so the
        /// first step adds 0. Example: (0,0), (3,0), (3,4) gives 0 + 3 + 4 = 7. A single point
        /// gives 0, and an empty list throws from First().
        /// </summary>
        public static double PathLength(List<XYZ> path)
        {
            double length = 0;
            XYZ prev = path.First();
            foreach (XYZ p in path)
            {
                length += prev.DistanceTo(p);
                prev = p;
            }

            return length;
        }

        /// <summary>
        /// Forwards to the overload with an out point and discards that point, for callers that
        /// only need the path; depth defaults to 0.
        /// </summary>
        public static List<XYZ> FindClearPath(
            XYZ p1,
            XYZ p2,
            List<BoundingBoxXYZ> boxes,
            double dFeederOffset,
            bool startVertical,
            EndSecondaryDirection startDirection,
            bool endVertical,
            EndSecondaryDirection endDirection,
            bool bForceEnd,
            int depth = 0)
        {
            return FindClearPath(
                p1,
                p2,
                boxes,
                dFeederOffset,
                startVertical,
                startDirection,
                endVertical,
                endDirection,
                bForceEnd,
                out XYZ dummy,
                depth);
        }
    }
}
