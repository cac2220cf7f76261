/*
 * Draws a feeder on a one-line view as a chain of line instances that runs from an upstream panel
 * symbol to a downstream panel symbol. It checks the inputs, resolves the offset spacing and the
 * line symbol, and computes the default end point with the side it enters from and the start point
 * with its exit direction. It then collects the last segment of each other circuit on the
 * downstream panel. When some of those siblings are fed from the same upstream equipment, it
 * deletes all but one of them and redraws them and this feeder as parallel feeders at evenly
 * spaced angles, returning early. Otherwise it may shift the end away from a sibling that ends at
 * the same point, then picks one of six routing branches from the start direction and the end side
 * and builds a point list with FindClearPath. Inside one transaction it reshapes that list around
 * sibling crossings, inserts the lines, replaces the old segments, initializes the new ones, and
 * finally records label info and the breaker label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Returns an InsertFeederReturn whose fsLine is the symbol actually used, whose segments
        /// are set only when lines were drawn, and whose ocpLabel comes from InsertBreakerLabel;
        /// pStart overrides the computed start, pListOverride with two or more points skips routing
        /// entirely, panelDownstreamFixed stops the straightening moves of the downstream panel,
        /// and bRiser, favorToAbove and favorToRight are only passed to GetDefaultFeederStart.
        /// </summary>
        public static InsertFeederReturn InsertFeeder(
            FamilyInstance panelUpstream,
            FamilyInstance panelDownstream,
            bool panelDownstreamFixed,
            ElectricalSystem feederCircuit,
            XYZ pStart,
            FamilySymbol fsLine,
            bool bRiser,
            bool favorToAbove,
            bool favorToRight,
            View viewOneLine,
            List<BoundingBoxXYZ> obstructionBoxes,
            List<InsertFeederIdSegmentInfo> feederIdInfoList,
            List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>> siblingFeederSegments = null,
            bool bForceSideConnection = false,
            List<XYZ> pListOverride = null)
        {
            // ret carries the incoming symbol from the start, so every early return below still
            // reports fsLine while leaving segments and ocpLabel at their initial values.
            var ret = new InsertFeederReturn();
            ret.fsLine = fsLine;
            // A null or deleted upstream panel, downstream panel or circuit ends the call with
            // nothing drawn and no transaction opened.
            if (panelUpstream == null || !panelUpstream.IsValidObject
                || panelDownstream == null || !panelDownstream.IsValidObject
                || feederCircuit == null || !feederCircuit.IsValidObject)
                return ret;

            // Default obstruction boxes if none provided
            if (obstructionBoxes == null)
                obstructionBoxes = FindEquipmentDetailItems(viewOneLine);

            // Every transaction, element lookup and info read below uses the downstream panel's
            // document.
            var doc = panelDownstream.Document;
            var infoProject = ElementInfo.GetDocumentInfo(doc);
            // feeder_offset_length is the one spacing unit for the whole routine: it sets how far
            // stubs stand off panel outlines, the gap between parallel feeders, the shift away
            // from a shared end point and the minimum leg length in the path clean-ups.
            double feeder_offset_length = DMUtil.Dimscale(viewOneLine,
                infoProject.GetDouble("OLD_feeder_offset_Fire"));
            // A stored project value of zero falls back to 0.3 scaled to the view, which keeps
            // every offset below nonzero and lets paths clear the panels.
            if (feeder_offset_length == 0)
                feeder_offset_length = DMUtil.Dimscale(viewOneLine, 0.3);

            //---------------1-Validate and prepare data----------//
            // Set up linetype
            if (fsLine == null || !fsLine.IsValidObject)
            {
                // A missing or deleted symbol is replaced with the circuit's default feeder
                // graphic, and ret.fsLine is updated so the caller learns the substitution.
                fsLine = LoadDefaultFeederSegmentGraphic(feederCircuit, true);
                ret.fsLine = fsLine;
            }
            // With no usable symbol even after the fallback, no line can be inserted, so the call
            // returns before touching the model.
            if (fsLine == null || !fsLine.IsValidObject)
                return ret;

            //---------------2-Choose the default connection point and detect the last existing feeder--//
            // Get the default end point on the downstream panel symbol
            FamilyInstance deviceDownstream;
            // connectionNumber identifies which connection on the downstream device this feeder
            // uses; it is passed later to DeleteFeeder and InitializeLine so only this feeder's
            // old segments are replaced.
            int connectionNumber;
            // indexConnection names the side of the downstream symbol the end point enters from
            // (FromLeft, FromRight, FromAbove, FromBelow or FromNotFound) and, with
            // connectionType, selects the routing branch.
            string indexConnection;
            // pEnd is provisional: the side lookup below, the shift away from a sibling end and
            // the panel straightening moves can each replace it.
            var pEnd = GetDefaultFeederEnd(panelDownstream, feederCircuit,
                out deviceDownstream, out connectionNumber, out indexConnection);

            // Find the default start point on the upstream panel symbol
            string connectionType = Connection_ToRightDown;
            // The default start is computed even when the caller supplies pStart, because its out
            // value connectionType, the exit direction at the upstream symbol, is needed for the
            // branch choice.
            var pStartDefault = GetDefaultFeederStart(panelUpstream, feederCircuit,
                panelDownstream, pEnd, viewOneLine, bRiser, favorToAbove, favorToRight, out connectionType);
            // A caller-supplied pStart wins; otherwise the default is used, and without either
            // there is no route to draw.
            if (pStart == null)
            {
                if (panelUpstream != null)
                {
                    pStart = pStartDefault;
                }
                if (pStart == null)
                    return ret;
            }

            // Consider "from" connection type
            if (indexConnection == Connection_FromNotFound)
            {
                // When no entry side is recorded, GetBranchCircuitConnection is asked for a point
                // on the downstream panel relative to p1.
                XYZ p1;
                // With bForceSideConnection the query point keeps the start's X but takes the
                // downstream insertion point's Y, so it lies level with the panel.
                if (bForceSideConnection)
                    p1 = new XYZ(pStart.X, DMUtil.InsertionPoint(panelDownstream).Y, 0);
                else
                    p1 = pStart;
                var p2 = GetBranchCircuitConnection(panelDownstream, p1);
                // The entry side is reclassified only when the returned point differs from pEnd;
                // otherwise indexConnection stays FromNotFound, which the vertical-to-side,
                // both-horizontal and U-turn branches treat as an approach from the left.
                if (!DMUtil.Eq(p2, pEnd))
                {
                    pEnd = p2;
                    XYZ pIns = DMUtil.InsertionPoint(panelDownstream);
                    // Side is decided by the dominant axis from the insertion point: with
                    // insertion (0,0) and pEnd (2,0.5), dx 2 beats dy 0.5 and X is positive,
                    // giving FromRight; pEnd (0.5,-2) gives FromBelow, and a tie of dx and dy
                    // falls to the vertical test.
                    double dDeltaX = Math.Abs(pIns.X - pEnd.X);
                    double dDeltaY = Math.Abs(pIns.Y - pEnd.Y);
                    if (dDeltaX > dDeltaY)
                    {
                        if (pEnd.X < pIns.X)
                            indexConnection = Connection_FromLeft;
                        else
                            indexConnection = Connection_FromRight;
                    }
                    else
                    {
                        if (pEnd.Y < pIns.Y)
                            indexConnection = Connection_FromBelow;
                        else
                            indexConnection = Connection_FromAbove;
                    }
                }
            }

            // Get the last feeder segment of each other circuit connected to the downstream panel
            var infosDd = ElementInfo.GetOneLineInstanceDeviceInfo(panelDownstream);
            // siblingFeederSet ends up holding at most one segment per other circuit on the
            // downstream panel, namely the one FindLastFeeder picks from that circuit's chain.
            var siblingFeederSet = new List<FamilyInstance>();
            // Circuit ids come from the downstream symbol's stored device info.
            foreach (var idFeederCircuit in infosDd.GetIdList("Circuit"))
            {
                var feederSiblingsFromOneLineCircuit = FeederFromDeviceOneLine(panelDownstream, idFeederCircuit);
                // The circuit being drawn is skipped so its own old segments are never treated as
                // a sibling to offset from or redraw.
                if (idFeederCircuit != feederCircuit.Id)
                {
                    var lastSibling = FindLastFeeder(feederSiblingsFromOneLineCircuit, panelDownstream, idFeederCircuit);
                    // Circuits whose chain yields no last segment contribute nothing.
                    if (lastSibling != null)
                        siblingFeederSet.Add(lastSibling);
                }
            }

            //---------------3-Detect the best connection point if the default connection is not empty-------//
            if (feederCircuit != null && feederCircuit.BaseEquipment != null)
            {
                // Each sameFrom entry holds a sibling segment, its circuit and the distance from
                // its FindFirstFeeder segment to pStart, for siblings whose upstream panel is this
                // circuit's base equipment.
                var sameFrom = new List<Tuple<FamilyInstance, ElectricalSystem, double>>();
                foreach (var feederSiblingGraphic in siblingFeederSet)
                {
                    var aSibling = ElementInfo.GetElementInfoReadOnly(feederSiblingGraphic);
                    // Siblings stored with another upstream panel are ignored here; they can still
                    // trigger the end shift in step 4.
                    if (aSibling.GetId("idPanelUpstream") != feederCircuit.BaseEquipment.Id)
                        continue;
                    var feederSiblingCircuitId = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feederSiblingGraphic).GetId("idCircuit");
                    var feederSiblingCircuit = doc.GetElement(feederSiblingCircuitId) as ElectricalSystem;
                    // A sibling whose stored circuit id no longer resolves to an ElectricalSystem
                    // cannot be redrawn, so it is left out of the angle fan.
                    if (feederSiblingCircuit == null)
                        continue;

                    // Calculate distance of segment to circuit
                    double dDist = double.MaxValue;
                    var sibs = FeederFromFeederSegment(feederSiblingGraphic);
                    // Distance is the nearer endpoint of that segment to pStart; when no segment
                    // or no endpoints are found it stays double.MaxValue, so the entry still takes
                    // part with the largest possible distance.
                    var segLast = FindFirstFeeder(sibs, panelDownstream, feederSiblingCircuitId);
                    if (segLast != null && GetFeederPoints(segLast, out var p0, out var p1))
                    {
                        dDist = Math.Min(p0.DistanceTo(pStart), p1.DistanceTo(pStart));
                    }

                    sameFrom.Add(Tuple.Create(feederSiblingGraphic, feederSiblingCircuit, dDist));
                }

                // Choose the closest segment
                if (sameFrom.Count > 0)
                {
                    // CompareCoordThenId breaks distance ties by element id, so the order, and
                    // with it which sibling stays put, does not depend on list order.
                    sameFrom.Sort((a, b) => CompareCoordThenId(a.Item3, b.Item3, false, a.Item1.Id, b.Item1.Id));
                    // The last entry after sorting is kept in place as the reference for the fan;
                    // its segments are not deleted.
                    var fromClosest = sameFrom[sameFrom.Count - 1].Item1;

                    // The remaining entries are taken from second-to-last back to first; this is
                    // the order they are redrawn in.
                    var fromOtherDistImp = new List<Tuple<FamilyInstance, ElectricalSystem>>();
                    for (int i = sameFrom.Count - 2; i >= 0; --i)
                        fromOtherDistImp.Add(Tuple.Create(sameFrom[i].Item1, sameFrom[i].Item2));

                    // The quarter turn is split into count+1 equal steps: with two siblings,
                    // iEqualAngle is 3 and dAngle is pi/6, so the loop redraws the one non-anchor
                    // sibling at 30 degrees and this feeder at 60 degrees; with one sibling, this
                    // feeder alone is drawn at 45 degrees.
                    int iEqualAngle = sameFrom.Count + 1;
                    double dAngle = (Math.PI / 2) / iEqualAngle;
                    FamilyInstance deviceOneLineClosest = null;
                    // The downstream device's symbol in this view is needed by DeleteFeeder to
                    // find the old segments; it stays null when no downstream device was found.
                    if (deviceDownstream != null)
                        deviceOneLineClosest = DeviceFromModel(deviceDownstream, viewOneLine.Id);

                    // Delete parallel feeders for re-draw
                    using (Transaction tx = new Transaction(doc, "Delete parallel feeders for angle-redraw"))
                    {
                        // The delete runs in its own transaction that is committed before any
                        // redraw, so InsertParallelFeeder never sees the segments it is replacing.
                        bool didTransaction = DmExtensions.StartIfModifiable(tx, doc);
                        foreach (var famCircuit in fromOtherDistImp)
                        {
                            // Each sibling's connection number is read from its segment info so
                            // DeleteFeeder removes only that connection's segments.
                            int iConnectionNumber = ElementInfo.GetOneLineInstanceElectricalSystemInfo(famCircuit.Item1).GetInt("iConnectionNumber");
                            DeleteFeeder(deviceOneLineClosest, deviceDownstream, viewOneLine.Id, iConnectionNumber, famCircuit.Item2);
                        }
                        DmExtensions.CommitIfStarted(tx, doc, didTransaction);
                    }

                    ElementId idClosest = null;
                    if (deviceDownstream != null)
                        idClosest = deviceDownstream.Id;
                    // prevClosestSibling is chained: each redrawn sibling's last segment becomes
                    // the reference for the next one, so the feeders fan out in sequence from the
                    // anchor.
                    FamilyInstance prevClosestSibling = fromClosest;
                    var retLast = new InsertFeederReturn();
                    retLast.fsLine = fsLine;
                    for (int i = 2; i <= iEqualAngle; ++i)
                    {
                        // Indices below iEqualAngle map to fromOtherDistImp[i-2]; the final pass
                        // draws the circuit this call was asked for.
                        var circuitToDraw = (i < iEqualAngle)
                            ? fromOtherDistImp[i - 2].Item2 : feederCircuit;
                        var angleToDraw = (i - 1) * dAngle;
                        var returnPar = InsertParallelFeeder(panelUpstream, panelDownstream, circuitToDraw,
                            idClosest, prevClosestSibling, fsLine, feeder_offset_length, viewOneLine, obstructionBoxes,
                            angleToDraw);
                        if (i < iEqualAngle)
                        {
                            // If a redraw produced no segments or no last segment can be found,
                            // the reference stays the previous one, so the next feeder is placed
                            // relative to it.
                            if (returnPar.segments != null && returnPar.segments.Count > 0)
                            {
                                var segLast = FindLastFeeder(returnPar.segments, panelDownstream, circuitToDraw.Id);
                                if (segLast != null)
                                    prevClosestSibling = segLast;
                            }
                        }
                        else
                        {
                            // Only the final pass, the circuit being inserted, feeds the return
                            // value; the siblings' results are discarded.
                            retLast = returnPar;
                        }
                    }
                    // This path returns before step 4, so this method itself adds nothing to
                    // feederIdInfoList, adds no link ids and places no breaker label here.
                    return retLast;
                }
            }

            //---------------4-Construct feeder and insert into the view-------//
            FamilyInstance deviceUpstreamFar = null;
            // Move pEnd away from the sibling feeder that ends at the same point, and set deviceUpstreamFar
            // to that feeder.
            var newEnd = pEnd;
            // Only the first sibling segment touching pEnd is handled (see the break below);
            // newEnd keeps the original end so the route can be finished on it after the offset
            // leg.
            foreach (var deviceDwnstrFeeder in siblingFeederSet)
            {
                if (GetFeederPoints(deviceDwnstrFeeder, out var p0, out var p1))
                {
                    if (DMUtil.Eq(p0, pEnd) || DMUtil.Eq(p1, pEnd))
                    {
                        // deviceUpstreamFar marks that a shared end was found; after routing, the
                        // path is extended to newEnd and made parallel to this sibling's chain.
                        deviceUpstreamFar = deviceDwnstrFeeder;
                        var angle = DMUtil.Angle(p0, p1);
                        // A negative distance moves pEnd one offset back along the sibling
                        // segment, opposite the p0-to-p1 direction.
                        pEnd = DMUtil.Polar(pEnd, angle, -feeder_offset_length);
                        var infoCirc = ElementInfo.GetOneLineInstanceElectricalSystemInfo(deviceDwnstrFeeder);
                        var feederSiblingCircuitId = infoCirc.GetId("idCircuit");
                        if (feederSiblingCircuitId != null && feederSiblingCircuitId != ElementId.InvalidElementId)
                        {
                            var feederSiblingsFromSegment = FeederFromDeviceOneLine(panelDownstream, feederSiblingCircuitId);
                            // The sibling chain's first segment decides which side of the shared
                            // run the new feeder should lie on.
                            var feederSibling = FindFirstFeeder(feederSiblingsFromSegment, panelDownstream, feederSiblingCircuitId);
                            if (feederSibling != null && GetFeederPoints(feederSibling, out var q0, out var q1))
                            {
                                XYZ sideEnd;
                                // If no other segment continues from q0, q0 is the chain's open
                                // end and becomes sideEnd; otherwise q1 is used.
                                if (FindNextFeeder(feederSiblingsFromSegment, q0, feederSibling.Id) == null)
                                {
                                    sideEnd = q0; // found last feeder
                                }
                                else
                                {
                                    sideEnd = q1;
                                }
                                // leftEnd and rightEnd are the two candidates one offset to each
                                // side of the sibling's line, at +90 and -90 degrees from its
                                // direction.
                                var leftEnd = DMUtil.Polar(pEnd, angle + Math.PI / 2, feeder_offset_length);
                                var rightEnd = DMUtil.Polar(pEnd, angle - Math.PI / 2, feeder_offset_length);
                                // Each value projects the left offset onto a unit direction from
                                // pEnd; a positive endSideLeft means the start lies on the left
                                // side, and a positive endSideMid means the sibling's open end
                                // does.
                                double endSideLeft = (leftEnd - pEnd).DotProduct((pStart - pEnd).Normalize());
                                double endSideMid = (leftEnd - pEnd).DotProduct((sideEnd - pEnd).Normalize());
                                // With both on the left, the left point is taken only when the
                                // start leans further left than the sibling end: left offset 0.3
                                // with projections 0.25 and 0.1 gives leftEnd, while 0.1 and 0.25
                                // gives rightEnd.
                                if (endSideMid > 0 && endSideLeft > 0)
                                {
                                    if (endSideLeft > endSideMid)
                                        pEnd = leftEnd;
                                    else
                                        pEnd = rightEnd;
                                }
                                else if (endSideMid < 0 && endSideLeft < 0)
                                {
                                    // With both on the right, the more negative start projection
                                    // sends the feeder right; otherwise it goes left.
                                    if (endSideLeft < endSideMid)
                                        pEnd = rightEnd;
                                    else
                                        pEnd = leftEnd;
                                }
                                else if (endSideMid < 0 && endSideLeft > 0)
                                {
                                    // When start and sibling end lie on opposite sides, the feeder
                                    // goes to the start's side.
                                    pEnd = leftEnd;
                                }
                                else if (endSideMid > 0 && endSideLeft < 0)
                                {
                                    pEnd = rightEnd;
                                }
                                else
                                {
                                    // A zero projection on either side (start or sibling end
                                    // exactly in line) matches none of the sign tests, so the end
                                    // moves one offset in the RotateBelow direction instead.
                                    pEnd = DMUtil.Polar(pEnd, DMUtil.RotateBelow(angle), feeder_offset_length);
                                }
                            }
                            else
                            {
                                // The same fallback applies when the sibling's first segment or
                                // its endpoints cannot be found.
                                pEnd = DMUtil.Polar(pEnd, DMUtil.RotateBelow(angle), feeder_offset_length);
                            }
                        }
                        else
                        {
                            pEnd = DMUtil.Polar(pEnd, DMUtil.RotateBelow(angle), feeder_offset_length);
                        }
                        // Stopping at the first match keeps pEnd from being shifted more than
                        // once.
                        break;
                    }
                }
            }

            var doGroup = true;
            var doSetDefaultSegment = true;
            // dOffset is the start-side stub length here, equal to the feeder offset; it is also
            // stored in the feeder id info at the end.
            var dOffset = feeder_offset_length;
            // lType is used only for the first segment drawn; the rest use fsLine.
            FamilySymbol lType = fsLine;
            FamilySymbol fsTransformer = null;
            FamilySymbol fsConductorTempReduction = null;
            var panelUpstreamInfo = ElementInfo.GetPanelInfo(panelUpstream);

            // Set family symbol for cases where different connection points will use different graphics
            fsLine = MatchFamilySymbolType(fsLine, lType);
            fsLine = MatchFamilySymbolType(fsLine, fsConductorTempReduction);

            // These outlines are pushed out by one offset to place the stub points pStart2 and
            // pEnd2 clear of each panel.
            var bbPanelUpstream = DMUtil.BoundingBoxNotNull(panelUpstream, viewOneLine);
            var bbPanelDwnstr = DMUtil.BoundingBoxNotNull(panelDownstream, viewOneLine);

            // lastSegment ends up holding the first segment drawn, from pList[0] to pList[1],
            // which is marked as the default and first-from-upstream segment.
            FamilyInstance lastSegment = null;
            var segments = new List<FamilyInstance>();
            // A single transaction covers routing, any panel move, line insertion, deletion of the
            // old segments and initialization, and is committed only if this call started it.
            using (Transaction tx = new Transaction(doc, "Group"))
            {
                // Start if not started already and then commit it at the end if we started it
                bool didTransaction = DmExtensions.StartIfModifiable(tx, doc);
                // pList is the polyline from pStart to pEnd; each branch below fills it and most
                // add pStart and pEnd around a FindClearPath result that runs between the stub
                // points.
                var pList = new List<XYZ>();

                // Connect feeder to panel
                if (pListOverride != null && pListOverride.Count >= 2)
                {
                    // Use pre-computed path
                    pList = new List<XYZ>(pListOverride);
                }
                else if ((connectionType == Connection_ToAboveLeft || connectionType == Connection_ToAboveRight
                    || connectionType == Connection_ToAboveCentered || connectionType == Connection_ToAboveFromSegment) && indexConnection == Connection_FromBelow
                    || ((connectionType == Connection_ToBelowLeft || connectionType == Connection_ToBelowRight
                    || connectionType == Connection_ToBelowCentered || connectionType == Connection_ToBelowFromSegment) && indexConnection == Connection_FromAbove))
                {
                    // This branch covers a start leaving upward to an end entered from below (eDir
                    // 1) or leaving downward to an end entered from above (eDir -1).
                    int eDir = 1;
                    var eType = EndSecondaryDirection.Up;
                    var eType2 = EndSecondaryDirection.Up;
                    if ((connectionType == Connection_ToBelowLeft || connectionType == Connection_ToBelowRight || connectionType == Connection_ToBelowCentered || connectionType == Connection_ToBelowFromSegment)
                        && indexConnection == Connection_FromAbove)
                    {
                        eDir = -1;
                        eType = EndSecondaryDirection.Down;
                        eType2 = EndSecondaryDirection.Down;
                    }

                    // pStart2 is the start stub: for a FromSegment start it is one offset straight
                    // out; otherwise it also clears the upstream outline, e.g. pStart.Y 10, offset
                    // 0.3 and outline top 10.5 give Max(10.3, 10.8) = 10.8.
                    XYZ pStart2;
                    if (connectionType == Connection_ToAboveFromSegment || connectionType == Connection_ToBelowFromSegment)
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X, pStart.Y + dOffset * eDir, 0);
                        else
                            pStart2 = new XYZ(pStart.X, pStart.Y + dOffset * eDir, 0);
                    }
                    else
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X, Math.Max(pStart.Y + dOffset * eDir, bbPanelUpstream.Max.Y + feeder_offset_length), 0);
                        else
                            pStart2 = new XYZ(pStart.X, Math.Min(pStart.Y + dOffset * eDir, bbPanelUpstream.Min.Y - feeder_offset_length), 0);
                    }
                    // second point side panel
                    XYZ pEnd2;
                    // pEnd2 is the end stub, one offset back from pEnd against the travel
                    // direction and at least one offset outside the downstream outline.
                    if (eDir == 1)
                        pEnd2 = new XYZ(pEnd.X, Math.Min(pEnd.Y - feeder_offset_length * eDir, bbPanelDwnstr.Min.Y - feeder_offset_length), 0);
                    else
                        pEnd2 = new XYZ(pEnd.X, Math.Max(pEnd.Y - feeder_offset_length * eDir, bbPanelDwnstr.Max.Y + feeder_offset_length), 0);

                    // only 3 main cases as below.
                    if (DMUtil.EqualX(pStart, pEnd) &&
                        ((pStart.Y < pEnd.Y && eDir == 1) || (pStart.Y > pEnd.Y && eDir == -1)))
                    {
                        // Same X with the end ahead in the travel direction allows a straight run,
                        // so the path goes from the start stub to pEnd with pStart put in front.
                        pList = FindClearPath(pStart2, pEnd, obstructionBoxes, feeder_offset_length, true,
                            EndSecondaryDirection.None, true,
                            EndSecondaryDirection.None, true);
                        pList.Insert(0, pStart);
                    }
                    else if (Math.Abs(pStart.X - pEnd.X) < feeder_offset_length)
                    {
                        // Within one offset of alignment, a panel feeding more than one feeder
                        // keeps its place and the start X is snapped to the end; otherwise the
                        // downstream panel is moved sideways so the run is straight.
                        var panelDwnstr = DeviceModelFromOneLine(panelDownstream);
                        if (panelDwnstr != null && DistributionEquipment.IsPanel(panelDwnstr) && DistributionEquipment.FindFeeders(panelDwnstr).Count > 1)
                        {
                            // Adjust starting point if there are multiple feeders
                            pStart = new XYZ(pEnd.X, pStart.Y, pStart.Z);
                        }
                        else
                        {
                            // Move the panels so there is a straight line
                            if (!panelDownstreamFixed && panelDownstream.CanModifyOrReport())
                            {
                                DMUtil.Move(panelDownstream, new XYZ(pStart.X - pEnd.X, 0, 0), false);
                                // The moved panel's connection cache entry is dropped so no stale
                                // connection data for it remains after its points moved.
                                PanelConnectionCache?.Remove(panelDownstream.Id.GetIntValue());
                                pEnd = new XYZ(pStart.X, pEnd.Y, pEnd.Z);
                            }
                        }
                        // Now that the panel has moved, see if a straight shot is now available
                        pList = FindClearPath(pStart, pEnd, obstructionBoxes, feeder_offset_length, true,
                            EndSecondaryDirection.None, true,
                            EndSecondaryDirection.None, true);
                    }
                    else if ((pStart2.Y < pEnd2.Y && eDir == 1) || (pStart2.Y > pEnd2.Y && eDir == -1))
                    {
                        // With the start stub still short of the end stub, a direct path is tried
                        // first; if its second point does not get past pStart2, the path turns
                        // before clearing the upstream panel and is rerouted from pStart2.
                        pList = FindClearPath(pStart, pEnd, obstructionBoxes, feeder_offset_length, true,
                            EndSecondaryDirection.None, true,
                            EndSecondaryDirection.None, true);
                        if (pList.Count > 1 && ((pList[1].Y < pStart2.Y && eDir == 1) || (pList[1].Y > pStart2.Y && eDir == -1)))
                        {
                            pList = FindClearPath(pStart2, pEnd, obstructionBoxes, feeder_offset_length, false,
                                EndSecondaryDirection.None, true,
                                EndSecondaryDirection.None, true);
                            pList.Insert(0, pStart);
                        }
                    }
                    else
                    {
                        // Here the end lies behind the start; stubs less than one offset apart are
                        // spread by half the shortfall each: offset 0.3 with stubs at 5.1 and 5.0
                        // gives buf 0.1, moving them to 5.2 and 4.9.
                        if (Math.Abs(pStart2.Y - pEnd2.Y) < feeder_offset_length)
                        {
                            double buf = ((feeder_offset_length - Math.Abs(pStart2.Y - pEnd2.Y)) * 0.5);
                            pStart2 = new XYZ(pStart2.X, pStart2.Y + buf * eDir, 0);
                            pEnd2 = new XYZ(pEnd2.X, pEnd2.Y - buf * eDir, 0);
                        }
                        // The loop route runs between the stubs with end-direction hints, and
                        // pStart and pEnd are attached at both ends.
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            eType, false,
                            eType2, true);
                        pList.Insert(0, pStart);
                        pList.Add(pEnd);
                    }
                }

                // Vertical to Right/Left
                else if ((connectionType == Connection_ToAboveLeft || connectionType == Connection_ToAboveRight
                    || connectionType == Connection_ToAboveCentered || connectionType == Connection_ToAboveFromSegment
                    || connectionType == Connection_ToBelowLeft || connectionType == Connection_ToBelowRight
                    || connectionType == Connection_ToBelowCentered || connectionType == Connection_ToBelowFromSegment)
                    && (indexConnection == Connection_FromLeft || indexConnection == Connection_FromRight || indexConnection == Connection_FromNotFound))
                {
                    // This branch covers a vertical start and an end entered from the left, the
                    // right or an unknown side; eDir gives up or down, and eDir2 is -1 only for
                    // FromRight.
                    int eDir = 1;
                    var eType = EndSecondaryDirection.Up;
                    if ((connectionType == Connection_ToBelowLeft || connectionType == Connection_ToBelowRight
                        || connectionType == Connection_ToBelowCentered || connectionType == Connection_ToBelowFromSegment))
                    {
                        eType = EndSecondaryDirection.Down;
                        eDir = -1;
                    }
                    int eDir2 = 1;
                    var eType2 = EndSecondaryDirection.Right;
                    if (indexConnection == Connection_FromRight)
                    {
                        eDir2 = -1;
                        eType2 = EndSecondaryDirection.Left;
                    }

                    // The start stub follows the same rule as in the opposite-vertical branch.
                    XYZ pStart2;
                    if (connectionType == Connection_ToBelowFromSegment || connectionType == Connection_ToAboveFromSegment)
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X, pStart.Y + dOffset * eDir, 0);
                        else
                            pStart2 = new XYZ(pStart.X, pStart.Y + dOffset * eDir, 0);
                    }
                    else
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X, Math.Max(pStart.Y + dOffset * eDir, bbPanelUpstream.Max.Y + feeder_offset_length), 0);
                        else
                            pStart2 = new XYZ(pStart.X, Math.Min(pStart.Y + dOffset * eDir, bbPanelUpstream.Min.Y - feeder_offset_length), 0);
                    }

                    // pEnd2 sits one offset outside the downstream outline on the entry side, at
                    // pEnd's height.
                    XYZ pEnd2;
                    if (eDir2 == 1)
                        pEnd2 = new XYZ(Math.Min(pEnd.X - feeder_offset_length * eDir2, bbPanelDwnstr.Min.X - feeder_offset_length), pEnd.Y, 0);
                    else
                        pEnd2 = new XYZ(Math.Max(pEnd.X - feeder_offset_length * eDir2, bbPanelDwnstr.Max.X + feeder_offset_length), pEnd.Y, 0);
                    // only 3 main cases as below.
                    if ((pStart2.Y > pEnd.Y && eDir == 1) || (pStart2.Y < pEnd.Y && eDir == -1))
                    {
                        // When the stub has already passed the end's height but by less than one
                        // offset, it is pushed to one offset beyond pEnd2's Y so the horizontal
                        // leg keeps clear of the entry line.
                        if (Math.Abs(pStart2.Y - pEnd.Y) < feeder_offset_length)
                            pStart2 = new XYZ(pStart2.X, pEnd2.Y + feeder_offset_length * eDir, 0);
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            eType, true,
                            eType2, true);
                        pList.Insert(0, pStart);
                        pList.Add(pEnd);
                    }
                    else if ((pStart.X > pEnd2.X && eDir2 == 1) || (pStart.X < pEnd2.X && eDir2 == -1))
                    {
                        // When the start already lies past the end stub in X, the route runs from
                        // pStart itself to pEnd2.
                        pList = FindClearPath(pStart, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            EndSecondaryDirection.None, true,
                            eType2, true);
                        // Adjust path as necessary
                        if (pList.Count > 4 && pList.Last().DistanceTo(pList[pList.Count - 2]) < feeder_offset_length)
                        {
                            // A route of more than four points whose last leg is shorter than one
                            // offset is rebuilt through pMiddle, one offset above or below pEnd2,
                            // then through pEnd2 and pEnd.
                            var pMiddle = new XYZ(pEnd2.X, pEnd2.Y + feeder_offset_length * eDir, 0);
                            pList = FindClearPath(pStart, pMiddle, obstructionBoxes, feeder_offset_length, true,
                                EndSecondaryDirection.None, false,
                                EndSecondaryDirection.None, true);
                            pList.Add(pEnd2);
                            pList.Add(pEnd);
                        }
                        // A four-point route with a short middle leg keeps pStart and the first
                        // corner and then steps one offset sideways, vertically to pEnd's height,
                        // and into pEnd: [pStart, a, b, pEnd2] becomes [pStart, a, a shifted by
                        // offset, that X at pEnd's Y, pEnd].
                        if (pList.Count == 4 && pList[1].DistanceTo(pList[2]) < feeder_offset_length)
                        {
                            pList.RemoveAt(2);
                            pList.RemoveAt(2);
                            pList.Add(new XYZ(pList[1].X - feeder_offset_length * eDir2, pList[1].Y,
                                pList[1].Z));
                            pList.Add(new XYZ(pList[2].X, pEnd.Y,
                                    pEnd.Z));
                            pList.Add(pEnd);
                        }
                        else
                        {
                            // Otherwise the route only needs pEnd appended after pEnd2.
                            pList.Add(pEnd);
                        }
                    }
                    else
                    {
                        // In the remaining case the route runs between the two stubs, with pStart
                        // and pEnd attached.
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            EndSecondaryDirection.None, false,
                            EndSecondaryDirection.None, true);
                        pList.Insert(0, pStart);
                        pList.Add(pEnd);
                    }
                }

                // Right/Left to Vertical
                else if ((connectionType == Connection_ToRightDown || connectionType == Connection_ToRightUp
                    || connectionType == Connection_ToRightCentered || connectionType == Connection_ToRightFromSegment
                    || connectionType == Connection_ToLeftDown || connectionType == Connection_ToLeftUp
                    || connectionType == Connection_ToLeftCentered || connectionType == Connection_ToLeftFromSegment)
                    && (indexConnection == Connection_FromAbove || indexConnection == Connection_FromBelow))
                {
                    // This branch covers a horizontal start (eDir 1 right, -1 left) to an end
                    // entered from above (eDir2 -1) or below (eDir2 1).
                    int eDir = 1; // In ToRight case
                    var eType = EndSecondaryDirection.Right;
                    if (connectionType == Connection_ToLeftDown || connectionType == Connection_ToLeftUp
                        || connectionType == Connection_ToLeftCentered || connectionType == Connection_ToLeftFromSegment)
                    {
                        eType = EndSecondaryDirection.Left;
                        eDir = -1;
                    }
                    int eDir2 = -1; // In FromAbove case
                    var eType2 = EndSecondaryDirection.Down;
                    if (indexConnection == Connection_FromBelow)
                    {
                        eDir2 = 1;
                        eType2 = EndSecondaryDirection.Up;
                    }

                    // The start stub is one offset out in X; for a panel start it must also clear
                    // the upstream outline's side.
                    XYZ pStart2;
                    if (connectionType == Connection_ToRightFromSegment || connectionType == Connection_ToLeftFromSegment)
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X + dOffset * eDir, pStart.Y, 0);
                        else
                            pStart2 = new XYZ(pStart.X + dOffset * eDir, pStart.Y, 0);
                    }
                    else
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(Math.Max(pStart.X + dOffset * eDir, bbPanelUpstream.Max.X + feeder_offset_length), pStart.Y, 0);
                        else
                            pStart2 = new XYZ(Math.Min(pStart.X + dOffset * eDir, bbPanelUpstream.Min.X - feeder_offset_length), pStart.Y, 0);
                    }
                    // pEnd2 sits one offset above or below the end and outside the downstream
                    // outline.
                    XYZ pEnd2;
                    if (eDir2 == -1)
                        pEnd2 = new XYZ(pEnd.X, Math.Max(pEnd.Y - feeder_offset_length * eDir2, bbPanelDwnstr.Max.Y + feeder_offset_length), 0);
                    else
                        pEnd2 = new XYZ(pEnd.X, Math.Min(pEnd.Y - feeder_offset_length * eDir2, bbPanelDwnstr.Min.Y - feeder_offset_length), 0);

                    // only 3 main cases as below.
                    if ((pStart2.X > pEnd.X && eDir == 1) || (pStart2.X < pEnd.X && eDir == -1))
                    {
                        // A stub already past the end's X but by less than one offset is moved to
                        // one offset beyond pEnd2's X.
                        if (Math.Abs(pStart2.X - pEnd.X) < feeder_offset_length)
                            pStart2 = new XYZ(pEnd2.X + feeder_offset_length * eDir, pStart2.Y, 0);
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            eType, false,
                            eType2, true);
                        pList.Insert(0, pStart);
                        pList.Add(pEnd);
                    }
                    else if ((pEnd2.Y > pStart.Y && eDir2 == -1) || (pEnd2.Y < pStart.Y && eDir2 == 1))
                    {
                        // When the end stub is on the far side of the start's height, the route
                        // starts at pStart itself.
                        pList = FindClearPath(pStart, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            EndSecondaryDirection.None, false,
                            eType2, true);
                        // Adjust path as necessary
                        if (pList.Count > 4 && pList.Last().DistanceTo(pList[pList.Count - 2]) < feeder_offset_length)
                        {
                            var pMiddle = new XYZ(pEnd2.X + feeder_offset_length * eDir, pEnd2.Y, 0);
                            pList = FindClearPath(pStart, pMiddle, obstructionBoxes, feeder_offset_length, false,
                                EndSecondaryDirection.None, true,
                                EndSecondaryDirection.None, true);
                            pList.Add(pEnd2);
                            pList.Add(pEnd);
                        }
                        // Mirror of the vertical-start clean-up: [pStart, a, b, pEnd2] with a
                        // short middle leg becomes [pStart, a, a moved one offset vertically,
                        // pEnd's X at that height, pEnd]; with FromAbove (eDir2 -1) the step goes
                        // up.
                        if (pList.Count == 4 && pList[1].DistanceTo(pList[2]) < feeder_offset_length)
                        {
                            pList.RemoveAt(2);
                            pList.RemoveAt(2);
                            pList.Add(new XYZ(pList[1].X, pList[1].Y - feeder_offset_length * eDir2,
                                pList[1].Z));
                            pList.Add(new XYZ(pEnd.X, pList[2].Y,
                                    pEnd.Z));
                            pList.Add(pEnd);
                        }
                        else
                        {
                            pList.Add(pEnd);
                        }
                    }
                    else
                    {
                        // In the remaining case the route runs between the two stubs, with pStart
                        // and pEnd attached.
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            EndSecondaryDirection.None, true,
                            EndSecondaryDirection.None, true);
                        pList.Insert(0, pStart);
                        pList.Add(pEnd);
                    }
                }

                // Both vertical
                else if (((connectionType == Connection_ToAboveLeft || connectionType == Connection_ToAboveRight
                    || connectionType == Connection_ToAboveCentered || connectionType == Connection_ToAboveFromSegment)
                    && indexConnection == Connection_FromAbove)
                    || ((connectionType == Connection_ToBelowLeft || connectionType == Connection_ToBelowRight
                    || connectionType == Connection_ToBelowCentered || connectionType == Connection_ToBelowFromSegment)
                    && indexConnection == Connection_FromBelow))
                {
                    // Both ends face the same vertical side, giving a U-shape over the top (eDir
                    // 1) or under the bottom (eDir -1).
                    int eDir = 1;
                    var eType = EndSecondaryDirection.Up;
                    var eType2 = EndSecondaryDirection.Down;
                    if ((connectionType == Connection_ToBelowLeft || connectionType == Connection_ToBelowRight
                        || connectionType == Connection_ToBelowCentered || connectionType == Connection_ToBelowFromSegment))
                    {
                        eDir = -1;
                        eType = EndSecondaryDirection.Down;
                        eType2 = EndSecondaryDirection.Up;
                    }

                    // A FromSegment start stub clears the farther of the start and the downstream
                    // outline by one offset; a panel start stub is dOffset beyond the upstream
                    // outline.
                    XYZ pStart2;
                    if (connectionType == Connection_ToAboveFromSegment || connectionType == Connection_ToBelowFromSegment)
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X, Math.Max(pStart.Y, bbPanelDwnstr.Max.Y) + feeder_offset_length, 0);
                        else
                            pStart2 = new XYZ(pStart.X, Math.Min(pStart.Y, bbPanelDwnstr.Min.Y) - feeder_offset_length, 0);
                    }
                    else
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X, bbPanelUpstream.Max.Y + dOffset, 0);
                        else
                            pStart2 = new XYZ(pStart.X, bbPanelUpstream.Min.Y - dOffset, 0);
                    }

                    XYZ pEnd2;
                    if (eDir == 1)
                        pEnd2 = new XYZ(pEnd.X, bbPanelDwnstr.Max.Y + feeder_offset_length, 0);
                    else
                        pEnd2 = new XYZ(pEnd.X, bbPanelDwnstr.Min.Y - feeder_offset_length, 0);

                    // only 3 main cases as below.
                    if ((eDir == 1 && pStart2.Y > pEnd2.Y) || (eDir == -1 && pStart2.Y < pEnd2.Y))
                    {
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            eType, true,
                            EndSecondaryDirection.None, true);
                    }
                    else if ((eDir == 1 && pStart2.Y < pEnd2.Y) || (eDir == -1 && pStart2.Y > pEnd2.Y))
                    {
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            EndSecondaryDirection.None, false,
                            eType2, true);
                    }
                    else
                    {
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            eType, false,
                            eType2, true);
                    }
                    // pStart and pEnd are attached on both sides in all three cases.
                    pList.Insert(0, pStart);
                    pList.Add(pEnd);
                }

                // Both horizontal
                else if (((connectionType == Connection_ToLeftUp || connectionType == Connection_ToLeftDown
                    || connectionType == Connection_ToLeftCentered || connectionType == Connection_ToLeftFromSegment)
                    && (indexConnection == Connection_FromLeft || indexConnection == Connection_FromNotFound))
                    || ((connectionType == Connection_ToRightUp || connectionType == Connection_ToRightDown
                    || connectionType == Connection_ToRightCentered || connectionType == Connection_ToRightFromSegment)
                    && indexConnection == Connection_FromRight))
                {
                    // Both ends face the same horizontal side, giving a U-shape around the left
                    // (eDir -1) or right (eDir 1); an unknown end side pairs with a leftward
                    // start.
                    int eDir = 1;
                    var eType = EndSecondaryDirection.Right;
                    var eType2 = EndSecondaryDirection.Left;
                    if ((
                        connectionType == Connection_ToLeftUp || connectionType == Connection_ToLeftDown
                        || connectionType == Connection_ToLeftCentered || connectionType == Connection_ToLeftFromSegment))
                    {
                        eDir = -1;
                        eType = EndSecondaryDirection.Left;
                        eType2 = EndSecondaryDirection.Right;
                    }

                    // The stubs mirror the both-vertical branch in X.
                    XYZ pStart2;
                    if (connectionType == Connection_ToLeftFromSegment || connectionType == Connection_ToRightFromSegment)
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(Math.Max(pStart.X, bbPanelDwnstr.Max.X) + feeder_offset_length, pStart.Y, 0);
                        else
                            pStart2 = new XYZ(Math.Min(pStart.X, bbPanelDwnstr.Min.X) - feeder_offset_length, pStart.Y, 0);
                    }
                    else
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(bbPanelUpstream.Max.X + dOffset, pStart.Y, 0);
                        else
                            pStart2 = new XYZ(bbPanelUpstream.Min.X - dOffset, pStart.Y, 0);
                    }
                    XYZ pEnd2;
                    if (eDir == 1)
                        pEnd2 = new XYZ(bbPanelDwnstr.Max.X + feeder_offset_length, pEnd.Y, 0);
                    else
                        pEnd2 = new XYZ(bbPanelDwnstr.Min.X - feeder_offset_length, pEnd.Y, 0);

                    // only 3 main cases as below.
                    if ((eDir == 1 && pStart2.X > pEnd2.X) || (eDir == -1 && pStart2.X < pEnd2.X))
                    {
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            eType, false,
                            EndSecondaryDirection.None, true);
                    }
                    else if ((eDir == 1 && pStart2.X < pEnd2.X) || (eDir == -1 && pStart2.X > pEnd2.X))
                    {
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, false,
                            EndSecondaryDirection.None, true,
                            eType2, true);
                    }
                    else
                    {
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            eType, true,
                            eType2, true);
                    }
                    pList.Insert(0, pStart);
                    pList.Add(pEnd);
                }

                // Both U-Turn
                else
                {
                    // All other pairings land here, such as a rightward start with an end from the
                    // left, a leftward start with an end from the right, or an unknown end side
                    // with a rightward start; eDir is -1 only for an end from the right.
                    int eDir = 1;
                    var eType = EndSecondaryDirection.Right;
                    var eType2 = EndSecondaryDirection.Right;
                    if ((
                        indexConnection == Connection_FromRight))
                    {
                        eDir = -1;
                        eType = EndSecondaryDirection.Left;
                        eType2 = EndSecondaryDirection.Left;
                    }

                    // The stubs are offset horizontally and clear the panel outlines as in the
                    // right/left-to-vertical branch.
                    XYZ pStart2;
                    if (connectionType == Connection_ToRightFromSegment || connectionType == Connection_ToLeftFromSegment)
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(pStart.X + dOffset * eDir, pStart.Y, 0);
                        else
                            pStart2 = new XYZ(pStart.X + dOffset * eDir, pStart.Y, 0);
                    }
                    else
                    {
                        if (eDir == 1)
                            pStart2 = new XYZ(Math.Max(pStart.X + dOffset * eDir, bbPanelUpstream.Max.X + feeder_offset_length), pStart.Y, 0);
                        else
                            pStart2 = new XYZ(Math.Min(pStart.X + dOffset * eDir, bbPanelUpstream.Min.X - feeder_offset_length), pStart.Y, 0);
                    }
                    XYZ pEnd2;
                    if (eDir == 1)
                        pEnd2 = new XYZ(Math.Min(pEnd.X - feeder_offset_length * eDir, bbPanelDwnstr.Min.X - feeder_offset_length), pEnd.Y, 0);
                    else
                        pEnd2 = new XYZ(Math.Max(pEnd.X - feeder_offset_length * eDir, bbPanelDwnstr.Max.X + feeder_offset_length), pEnd.Y, 0);

                    // only 3 main cases as below.
                    if (DMUtil.EqualY(pStart, pEnd) && ((pStart.X < pEnd.X && eDir == 1) || (pStart.X > pEnd.X && eDir == -1)))
                    {
                        // Same Y with the end ahead in travel direction gives a straight run from
                        // the start stub to pEnd, with pStart put in front.
                        pList = FindClearPath(pStart2, pEnd, obstructionBoxes, feeder_offset_length, false,
                            EndSecondaryDirection.None, false,
                            EndSecondaryDirection.None, true);
                        pList.Insert(0, pStart);
                    }
                    else if (Math.Abs(pStart.Y - pEnd.Y) < feeder_offset_length)
                    {
                        // Within one offset of level, a panel feeding more than one feeder keeps
                        // its place and the start Y is snapped; otherwise the downstream panel
                        // moves vertically to line up.
                        var panelDwnstr = DeviceModelFromOneLine(panelDownstream);
                        if (panelDwnstr != null && DistributionEquipment.IsPanel(panelDwnstr) && DistributionEquipment.FindFeeders(panelDwnstr).Count > 1)
                        {
                            pStart = new XYZ(pStart.X, pEnd.Y, pStart.Z);
                        }
                        else
                        {
                            // Move the panel so there is a straight line
                            if (!panelDownstreamFixed && panelDownstream.CanModifyOrReport())
                            {
                                DMUtil.Move(panelDownstream, new XYZ(0, pStart.Y - pEnd.Y, 0), false);
                                PanelConnectionCache?.Remove(panelDownstream.Id.GetIntValue());
                                pEnd = new XYZ(pEnd.X, pStart.Y, pEnd.Z);
                            }
                        }
                        // Now that the panel has moved, see if a straight shot is now available
                        pList = FindClearPath(pStart, pEnd, obstructionBoxes, feeder_offset_length, false,
                            EndSecondaryDirection.None, false,
                            EndSecondaryDirection.None, true);
                    }
                    else if ((pStart2.X < pEnd2.X && eDir == 1) || (pStart2.X > pEnd2.X && eDir == -1))
                    {
                        // With stubs in travel order, the route runs straight from pStart to pEnd
                        // with no stubs added.
                        pList = FindClearPath(pStart, pEnd, obstructionBoxes, feeder_offset_length, false,
                            EndSecondaryDirection.None, false,
                            EndSecondaryDirection.None, true);
                    }
                    else
                    {
                        // With the stubs crossed, they are spread to at least one offset apart by
                        // half the shortfall each, and the route loops between them with hints.
                        if (Math.Abs(pStart2.X - pEnd2.X) < feeder_offset_length)
                        {
                            double buf = ((feeder_offset_length - Math.Abs(pStart2.X - pEnd2.X)) * 0.5);
                            pStart2 = new XYZ(pStart2.X + buf * eDir, pStart2.Y, 0);
                            pEnd2 = new XYZ(pEnd2.X - buf * eDir, pEnd2.Y, 0);
                        }
                        pList = FindClearPath(pStart2, pEnd2, obstructionBoxes, feeder_offset_length, true,
                            eType, true,
                            eType2, true);
                        pList.Insert(0, pStart);
                        pList.Add(pEnd);
                    }
                }


                // A null route ends the call inside the using block before the commit, so nothing
                // is drawn and the transaction is left uncommitted, including any panel move made
                // above.
                if (pList == null)
                    return ret;


                // Add the final straight line
                if (deviceUpstreamFar != null)
                {
                    // Now that there is an offset, add the final straight line that has been stored.
                    pList.Add(newEnd);
                    // Having stopped one offset short, the route now continues to the original end
                    // and is adjusted against the sibling chain so the two run side by side.
                    var sibs = FeederFromFeederSegment(deviceUpstreamFar);
                    pList = IntersectFeederAndMakeParallel(pList, sibs, panelDownstream, feederCircuit.Id, feeder_offset_length);
                }

                // Only the first item of each tuple, a list of sibling segments, is used; the
                // first interior crossing per group replaces the whole route with a simple offset
                // dogleg.
                if (siblingFeederSegments != null)
                {
                    // Exclude splitting at the last point because it should be connected to the panel
                    XYZ pLast = pList.First();
                    // pLast holds the route's first point and pEndLast its last; both are kept
                    // whatever the rewrite does.
                    XYZ pEndLast = pList.Last();
                    foreach (var (siblings, _, _) in siblingFeederSegments)
                    {
                        bool madeIntersection = false;
                        foreach (FamilyInstance aFeeder in siblings)
                        {
                            if (madeIntersection)
                                break;
                            if (!GetFeederPoints(aFeeder, out var a0, out var a1))
                                continue;
                            for (int i = 0; i < pList.Count - 1; ++i)
                            {
                                if (DMUtil.SegmentInters(pList[i], pList[i + 1], a0, a1, out XYZ pInter))
                                {
                                    // A crossing exactly at the route's first or final point is
                                    // skipped, since those points attach to the panels.
                                    if (i == 0 && DMUtil.Eq(pList[i], pInter)
                                        || i == pList.Count - 2 && DMUtil.Eq(pList[i + 1], pInter))
                                    {
                                        continue; // intersection doesn't need split
                                    }
                                    // Example with offset 0.3: pLast (0,0), pEndLast (5,4) and a
                                    // crossing at X 2 rise in both axes, so the new corner is
                                    // (2.3,0) and the route becomes (0,0), (2.3,0), (2.3,4),
                                    // (5,4).
                                    bool isEndGreaterX = pEndLast.X > pLast.X;
                                    bool isEndGreaterY = pEndLast.Y > pLast.Y;
                                    XYZ pNewOffsetStart;
                                    if (isEndGreaterX == isEndGreaterY)
                                        pNewOffsetStart = new XYZ(pInter.X + feeder_offset_length, pLast.Y, 0.0);
                                    else
                                        pNewOffsetStart = new XYZ(pInter.X - feeder_offset_length, pLast.Y, 0.0);

                                    var pLastNew = new XYZ(pNewOffsetStart.X, pEndLast.Y, 0.0);

                                    pList = new List<XYZ>();
                                    pList.Add(pLast);
                                    // Equal consecutive points are skipped so no zero-length
                                    // segment is built.
                                    if (!DMUtil.Eq(pLast, pNewOffsetStart))
                                        pList.Add(pNewOffsetStart);
                                    if (!DMUtil.Eq(pNewOffsetStart, pLastNew))
                                        pList.Add(pLastNew);
                                    pList.Add(pEndLast);
                                    // madeIntersection stops the scan of this group's other
                                    // segments; the next group then tests the rewritten route.
                                    madeIntersection = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                // don't allow line where from and to are the same
                RemoveProblemPoints(ref pList);
                // After clean-up, fewer than two points leaves nothing to draw, and the call
                // returns without committing.
                if (pList.Count < 2)
                    return ret;

                // The first segment is drawn on its own with lType; InsertLines then gets the list
                // without its first point, so points A, B, C, D give A-B here and B-C and C-D
                // there.
                lastSegment = InsertLine(viewOneLine, pList[0], pList[1], lType,
                    true, tx);
                if (pList.Count > 2)
                {
                    pList.RemoveAt(0);
                    segments.AddRange(InsertLines(viewOneLine, pList, fsLine, tx));
                }

                ElementId idParent = null;
                FamilyInstance deviceOneLine = null;
                // Without a downstream device, idParent and deviceOneLine stay null and are passed
                // on that way.
                if (deviceDownstream != null)
                {
                    idParent = deviceDownstream.Id;
                    deviceOneLine = DeviceFromModel(deviceDownstream, viewOneLine.Id);
                }

                // Delete existing one-line api view Segments
                DeleteFeeder(deviceOneLine, deviceDownstream, viewOneLine.Id,
                    connectionNumber, feederCircuit);

                if (lastSegment != null)
                {
                    // Putting the first segment at the head keeps segments in path order from
                    // upstream to downstream.
                    segments.Insert(0, lastSegment);
                    if (doSetDefaultSegment)
                    {
                        // This is the very first line drawn, so make it default
                        SetIsDefaultSegment(lastSegment, doGroup,
                            "", 0);
                        SetIsFirstSegmentFromUpstream(lastSegment, true);
                    }
                }

                // Get the id of the panel symbol to set the connection later
                FamilyInstance deviceUpstream = null;
                // The upstream symbol is looked up from the circuit's BaseEquipment rather than
                // from the panelUpstream argument.
                if (feederCircuit != null && feederCircuit.BaseEquipment != null)
                    deviceUpstream = DeviceFromModel(feederCircuit.BaseEquipment, viewOneLine.Id);

                // Initialize the new line
                foreach (var segment in segments)
                {
                    // Each new segment is tied to both symbols, the circuit, the parent device id
                    // and the connection number.
                    InitializeLine(segment, deviceOneLine, deviceUpstream, feederCircuit, idParent,
                        connectionNumber, viewOneLine);
                }
                // The commit is skipped when the transaction was not started by this call.
                DmExtensions.CommitIfStarted(tx, doc, didTransaction);
            }

            // Add to info that tells one-line api view feeders where from text must be (or at least where the path information
            // is so the text can reside on the longest mid-object line segment)
            if (feederIdInfoList == null)
            {
                // Without a caller list, the feeder id segment info is added straight away; with
                // one, it is queued and left for the caller that owns the list.
                AddFeederIdSegment(feederCircuit, viewOneLine, fsConductorTempReduction, "", 0, dOffset);
            }
            else
            {
                feederIdInfoList.Add(new InsertFeederIdSegmentInfo(segments, feederCircuit, fsConductorTempReduction, "", 0, dOffset));
            }

            // Link ids are added across the new segments, and ret.segments is set only when at
            // least one segment was drawn.
            AddFeederLinkIds(segments, true);
            if (segments.Count > 0)
                ret.segments = segments;
            // The breaker label is placed from the first drawn segment; lastSegment can be null
            // here when no line was inserted.
            ret.ocpLabel = InsertBreakerLabel(lastSegment, fsTransformer, viewOneLine.Id);
            return ret;
        }
    }
}
