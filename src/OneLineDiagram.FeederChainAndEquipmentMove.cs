/*
 * Keeps one-line diagram feeder lines attached to electrical equipment when the equipment or its
 * segments move. A feeder is handled as a chain of line-based family instances joined end to end.
 * FindNextFeeder, FindEndFeeder and SortFeederSegments find and order segments by matching
 * endpoints with DMUtil.Eq, and FindNextFeederNotParallel walks past runs of parallel segments.
 * MoveEquipment reads the upstream and downstream links stored on the equipment and gathers each
 * feeder's segments along with the segment touching the equipment. Then, in one transaction,
 * MoveFeederWithEquipment reshapes each chain, and only after that is the equipment itself moved.
 * DoSwap trades two segments across their perpendicular distance, and the remaining public
 * commands forward to implementation methods.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.ExtensibleStorage;
using ArrayByte = System.Collections.Generic.List<byte>;




#endregion Namespaces

namespace ZallaNix
{
 #region OneLineDiagram Class
    public static partial class OneLineDiagram
    {

        #region Parallel lines bug

        
        #region sortedFeederList

        /// <summary>
        /// Overload that wraps the single id in a new list, which the other overload then extends
        /// as it steps past parallel segments.
        /// </summary>
        public static FamilyInstance FindNextFeederNotParallel(List<FamilyInstance> feederSegmentList, XYZ pCheck, XYZ p2, ElementId idIgnore)
        {
            return FindNextFeederNotParallel(feederSegmentList, pCheck, p2, new List<ElementId>() { idIgnore });
        }

        /// <summary>
        /// Returns the segment touching pCheck whose line is not parallel to the line pCheck-p2,
        /// following any chain of parallel segments on the way. Each parallel segment found is
        /// appended to idIgnore, and the search recurses from that segment's far end, so idIgnore
        /// is changed in place. The recursion ends at a non-parallel segment, at a segment whose
        /// points can't be read, or when nothing is found. idIgnore must hold at least one id,
        /// because its first id is passed to FindNextFeeder through First.
        /// </summary>
        public static FamilyInstance FindNextFeederNotParallel(List<FamilyInstance> feederSegmentList, XYZ pCheck, XYZ p2, List<ElementId> idIgnore)
        {
            // Every listed id is skipped during the search.
            FamilyInstance fi = FindNextFeeder(feederSegmentList.Where(f => f == null || !f.IsValidObject || !idIgnore.Contains(f.Id)).ToList(), pCheck, idIgnore.First());
            // Null and invalid entries pass the filter; FindNextFeeder skips them itself.
            if (fi == null)
                return null;
            if (idIgnore.Contains(fi.Id))
                return null;
            XYZ pLoc0, pLoc1;
            // A segment whose endpoints can't be read is returned as found, because parallelism
            // can't be tested on it.
            if (!GetFeederPoints(fi, out pLoc0, out pLoc1))
            {
                return fi;
            }
            // Example: from pCheck (0,0) with p2 (5,0), a neighbor (0,0)-(-3,0) is parallel, so
            // its id is added to idIgnore and the search continues from (-3,0).
            if (DMUtil.LinesParallel(pLoc0, pLoc1, pCheck, p2))
            {
                idIgnore.Add(fi.Id);
                // The endpoint equal to pCheck is the shared joint, so the other endpoint becomes
                // the next search point and the joint becomes the direction point.
                if (DMUtil.Eq(pCheck, pLoc0))
                    return FindNextFeederNotParallel(feederSegmentList, pLoc1, pLoc0, idIgnore);
                else
                    return FindNextFeederNotParallel(feederSegmentList, pLoc0, pLoc1, idIgnore);
            }
            else
            {
                return fi;
            }
        }

        /// <summary>
        /// Linear scan that returns the first valid segment, in list order, with either endpoint
        /// equal to pCheck under DMUtil.Eq. When several segments meet at pCheck, only the earliest
        /// one is returned. Null comes back when none matches, and segments whose points can't be
        /// read are skipped.
        /// </summary>
        public static FamilyInstance FindNextFeeder(List<FamilyInstance> feederSegmentList, XYZ pCheck, ElementId idIgnore)
        {
            foreach (FamilyInstance curr in feederSegmentList)
            {
                if (curr == null || !curr.IsValidObject || curr.Id == idIgnore)
                    continue;

                XYZ pLoc0, pLoc1;
                if (!GetFeederPoints(curr, out pLoc0, out pLoc1))
                    continue;

                if (DMUtil.Eq(pLoc0, pCheck))
                {
                    return curr;
                }

                if (DMUtil.Eq(pLoc1, pCheck))
                {
                    return curr;
                }
            }
            return null;
        }

        /// <summary>
        /// Orders a feeder's segments into a chain that starts from the end chosen by
        /// FindFirstFeeder. At each step both ends of the current segment are searched, the segment
        /// just left is discarded, and the neighbor at the pLoc0 end is preferred. Example: A
        /// (0,0)-(1,0), B (1,0)-(1,1), C (1,1)-(2,1) with A first. From A only B touches. From B, A
        /// is dropped as the previous segment and C is added. From C, only B touches and it is
        /// dropped, so the result is A, B, C.
        /// </summary>
        public static List<FamilyInstance> SortFeederSegments(List<FamilyInstance> feederInstances, FamilyInstance connectedDevice, ElementId idCircuit)
        {
            List<FamilyInstance> sortedFeederList = new List<FamilyInstance>();

            FamilyInstance fiThis = FindFirstFeeder(feederInstances, connectedDevice, idCircuit);
            sortedFeederList.Add(fiThis);

            bool bDone = false;
            FamilyInstance idLast = null;
            while (!bDone)
            {
                XYZ pLoc0, pLoc1;
                // If the current segment's points can't be read, the chain built so far is
                // returned.
                if (!GetFeederPoints(fiThis, out pLoc0, out pLoc1))
                    return sortedFeederList;

                FamilyInstance fiSeg0 = FindNextFeeder(feederInstances, pLoc0, fiThis.Id);
                FamilyInstance fiSeg1 = FindNextFeeder(feederInstances, pLoc1, fiThis.Id);

                // FindNextFeeder returns one segment per point, so discarding the previous segment
                // here leaves that end empty even if another segment also touches it.
                if (idLast != null)
                {
                    if (fiSeg0 != null && fiSeg0.Id == idLast.Id)
                        fiSeg0 = null;
                    if (fiSeg1 != null && fiSeg1.Id == idLast.Id)
                        fiSeg1 = null;
                }
                idLast = fiThis;
                FamilyInstance fiAdd = fiSeg0 ?? fiSeg1;
                if (fiAdd == null)
                {
                    bDone = true;
                }
                else
                {
                    if (sortedFeederList.Contains(fiAdd))
                    {
                        return sortedFeederList; // avoid infinite loop
                    }
                    sortedFeederList.Add(fiAdd);
                    fiThis = fiAdd;
                }
            }

            return sortedFeederList;
        }


        /// <summary>
        /// Chain start: honors the IsFirstSegmentFromUpstream flag before falling back to the
        /// geometric test.
        /// </summary>
        public static FamilyInstance FindFirstFeeder(List<FamilyInstance> feederSegmentList, FamilyInstance connectedDevice, ElementId idCircuit)
        {
            return FindEndFeeder(feederSegmentList, connectedDevice, idCircuit, true);
        }

        /// <summary>
        /// Chain end: uses only the geometric test nearest the device, with no flag check.
        /// </summary>
        public static FamilyInstance FindLastFeeder(List<FamilyInstance> feederSegmentList, FamilyInstance connectedDevice, ElementId idCircuit)
        {
            return FindEndFeeder(feederSegmentList, connectedDevice, idCircuit, false);
        }

        /// <summary>
        /// Picks a chain-end segment. When bFirst is set, the first segment flagged
        /// IsFirstSegmentFromUpstream wins outright, and this check covers the whole list whatever
        /// idCircuit is. Otherwise, segments are kept only if their Link_Circuit matches idCircuit;
        /// all are kept when idCircuit is null. Among kept segments with at least one endpoint
        /// shared with no other kept segment, the one with an endpoint nearest the device center is
        /// returned. The result is null when none qualifies.
        /// </summary>
        public static FamilyInstance FindEndFeeder(List<FamilyInstance> feederSegmentList, FamilyInstance connectedDevice, ElementId idCircuit, bool bFirst)
        {
            if (bFirst)
            {
                foreach (FamilyInstance curr in feederSegmentList)
                {
                    // find segment that has "isFirstSegmentFromUpstream" checked
                    // if this is found, we assume we've created lines in an already defined order
                    // from pulling from the OneLineDiagram
                    DMElementInfo segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(curr);
                    if (segmentInfo.GetBool("IsFirstSegmentFromUpstream"))
                        return curr;
                }
            }

            List<Tuple<XYZ, XYZ, FamilyInstance>> listFeederInfo = new List<Tuple<XYZ, XYZ, FamilyInstance>>();
            foreach (FamilyInstance curr in feederSegmentList)
            {
                // if idCircuit is null then attempt to see if there's a "Connected Circuit" value
                if (idCircuit != null)
                {
                    DMElementInfo deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(curr);
                    ElementId id = deviceInfo.GetId("Link_Circuit");
                    // Segments linked to another circuit take no part in the endpoint test, so
                    // they neither qualify nor make another segment's end shared.
                    if (id != idCircuit)
                        continue;
                }

                XYZ pLoc1, pLoc2;
                if (GetFeederPoints(curr, out pLoc1, out pLoc2))
                {
                    listFeederInfo.Add(new Tuple<XYZ, XYZ, FamilyInstance>(pLoc1, pLoc2, curr));
                }
            }

            XYZ pDevice = DMUtil.CenterPoint(connectedDevice);
            FamilyInstance fiReturnFeeder = null;
            double dDist = 0;
            foreach (Tuple<XYZ, XYZ, FamilyInstance> tup1 in listFeederInfo)
            {
                // Each endpoint starts out unique and is cleared when any other kept segment has
                // an equal endpoint; the inner loop stops early once both are cleared. A lone
                // segment keeps both ends unique and qualifies.
                bool bEndPt1Unique = true;
                bool bEndPt2Unique = true;
                foreach (Tuple<XYZ, XYZ, FamilyInstance> tup2 in listFeederInfo)
                {
                    if (tup1.Item3.Id != tup2.Item3.Id)
                    {
                        if (DMUtil.Eq(tup1.Item1, tup2.Item1) || DMUtil.Eq(tup1.Item1, tup2.Item2))
                        {
                            bEndPt1Unique = false;
                        }
                        if (DMUtil.Eq(tup1.Item2, tup2.Item1) || DMUtil.Eq(tup1.Item2, tup2.Item2))
                        {
                            bEndPt2Unique = false;
                        }
                        if (bEndPt1Unique == false && bEndPt2Unique == false)
                        {
                            break;
                        }
                    }
                }
                if (bEndPt1Unique || bEndPt2Unique) // there are 2 unique points, the correct point is the other one
                {
                    // The distance test uses either endpoint, not only the free one. Example: E1
                    // with endpoints 5 and 8 from the device is taken first with dDist 5. E2 at 2
                    // and 6 then wins because 2 < 5, leaving dDist 2.
                    if ((fiReturnFeeder == null) ||
                        (pDevice.DistanceTo(tup1.Item1) < dDist) ||
                        (pDevice.DistanceTo(tup1.Item2) < dDist))
                    {
                        fiReturnFeeder = tup1.Item3;
                        dDist = Math.Min(pDevice.DistanceTo(tup1.Item1), pDevice.DistanceTo(tup1.Item2));
                    }
                }
            }
            return fiReturnFeeder;
        }
        #endregion sortedFeederList



        #region offset and main routines

        /// <summary>
        /// Command entry that hands the document and command name unchanged to
        /// FeederSegmentAlignImpl.
        /// </summary>
        public static void FeederSegmentAlign(UIDocument uidoc, string commandName)
        {
            FeederSegmentAlignImpl(uidoc, commandName);
        }

        public static void FeederSegmentOffset(UIDocument uidoc, string commandName)
        {
            FeederSegmentOffsetImpl(uidoc, commandName);
        }

        public static void FeederSegmentSwap(UIDocument uidoc, string commandName)
        {
            FeederSegmentSwapImpl(uidoc, commandName);
        }

        /// <summary>
        /// Exchanges the positions of two segments by offsetting each one toward the other's line.
        /// Nothing happens if either segment's endpoints can't be read.
        /// </summary>
        public static void DoSwap(FamilyInstance segment1, FamilyInstance segment2, View viewOneLine)
        {
            XYZ pS1, pE1, pS2, pE2;
            if (GetFeederPoints(segment1, out pS1, out pE1) == false)
                return;
            if (GetFeederPoints(segment2, out pS2, out pE2) == false)
                return;

            // Polar gives the point one unit from pS1 at segment1's angle plus 90 degrees;
            // subtracting pS1 leaves a unit direction perpendicular to segment1.
            XYZ pOffset = DMUtil.Polar(pS1, (DMUtil.Angle(pS1, pE1) + (Math.PI / 2)), 1) - pS1;
            // The dot product is the signed perpendicular distance from segment1's line to
            // segment2's start. Example: segment1 (0,0)-(10,0) and segment2 starting at (0,3) give
            // direction (0,1), dL1 3 and offset (0,3). Segment1 then moves up to y 3 and segment2
            // down to y 0.
            double dL1 = (pS2 - pS1).DotProduct(pOffset);
            pOffset = pOffset * dL1;

            // Both offsets share this single transaction; bTrans carries the result of
            // StartIfModifiable to CommitIfStarted.
            using (Transaction t = new Transaction(segment1.Document, "DoSwap"))
            {
                bool bTrans = t.StartIfModifiable(segment1.Document);
                FeederOffset(segment1, pS1, pE1, pOffset, viewOneLine, false, t);
                FeederOffset(segment2, pS2, pE2, pOffset * -1, viewOneLine, false, t);
                t.CommitIfStarted(segment1.Document, bTrans);
            }
        }

        public static void FeederSegmentBreak(UIDocument uidoc, string commandName)
        {
            FeederSegmentBreakImpl(uidoc, commandName);
        }
        
        public static void FeederSegmentDelete(UIDocument uidoc, string commandName)
        {
            FeederSegmentDeleteImpl(uidoc, commandName);
        }

        /// <summary>
        /// Interactive move: the user picks a start point and an end point, and the equipment and
        /// its feeders are moved by the difference. All work runs inside a transaction group named
        /// after the command. Esc on the first pick, or a false return from GetSecondPoint, rolls
        /// the group back. Assimilate merges the inner transactions into one undo step.
        /// </summary>
        public static void SingleLineEquipmentMove(UIDocument uidoc, string commandName, FamilyInstance fiEquipment)
        {
            Document doc = uidoc.Document;
            // The active view serves as the one-line view for bounding boxes and inserted lines.
            View view = doc.ActiveView;
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                XYZ p1;
                try
                {
                    //pick move start point
                    p1 = uidoc.Selection.PickPoint("Specify move start point:");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // The user pressed the Esc key.
                    tg.RollBack();
                    return;
                }
                XYZ p2;
                if (!DMUtil.GetSecondPoint(uidoc, p1, out p2, "Specify move end point:", false, true))
                {
                    tg.RollBack();
                    return;
                }

                XYZ mp = p2 - p1;

                MoveEquipment(fiEquipment, mp, view);

                tg.Assimilate();
            }
        }

        /// <summary>
        /// Moves the equipment by moveOffset and drags each linked feeder along with it. Feeders
        /// are gathered before the transaction starts. Every feeder is then reshaped, and only
        /// afterwards is the equipment moved. This order matters because MoveFeederWithEquipment
        /// reads the equipment's bounding box to decide which segment end is near it, and that box
        /// must still be at the old position.
        /// </summary>
        public static void MoveEquipment(FamilyInstance fiEquipment, XYZ moveOffset, View viewOneLine)
        {
            if (!fiEquipment.IsEditable()) return;
            #region FilterOut Null Input
            // Offsets shorter than 0.001 in internal units count as no move and change nothing.
            if (moveOffset.GetLength() < 0.001)
            {
                return;
            }
            #endregion FilterOut Null Input

            #region Declare variables

            Document doc = fiEquipment.Document;
            
            #endregion Declare variables

            using (Transaction t1 = new Transaction(doc, "trans"))
            {
                #region Get and save upstream & downstream feeders

                // collect start/upstream and end/downstream feeder segments
                // that went to the equipment *before* moving it

                List<FeederToMoveInfo> listFeeders = new List<FeederToMoveInfo>();

                DMElementInfo deviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiEquipment);

                List<ElementId> idUpstreamList = new List<ElementId>();
                // Each segment id in Link_FeederUpstream leads, through its Link_Upstream value,
                // to an upstream device. The whole feeder between that device and this equipment
                // is then collected.
                foreach (ElementId idSeg in deviceInfo.GetIdList("Link_FeederUpstream"))
                {
                    FamilyInstance fiSeg = doc.GetElement(idSeg) as FamilyInstance;
                    if (fiSeg == null)
                        continue;
                    DMElementInfo segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSeg);
                    // Upstream or Start should always be filled in, via routine that creates feeders,
                    // but may not always be for legacy one-line drawings
                    ElementId idUpstream = segmentInfo.GetId("Link_Upstream");
                    if (!idUpstreamList.Contains(idUpstream))
                    {
                        // only try one time per upstream device
                        idUpstreamList.Add(idUpstream);
                        FamilyInstance fiUpstream = doc.GetElement(idUpstream) as FamilyInstance;
                        if (fiUpstream != null)
                        {
                            List<FamilyInstance> feederUpstreamToMove = FeederFromDeviceOneLine(fiEquipment, fiUpstream); // equipment is 'start' here

                            // With a null circuit, FindLastFeeder skips both the flag check and
                            // the circuit filter, so the segment is chosen only by free endpoint
                            // and distance to the equipment.
                            FamilyInstance fiLast = FindLastFeeder(feederUpstreamToMove, fiEquipment, null);
                            if (fiLast != null)
                            {
                                // true marks an upstream feeder, which enables the reconnecting
                                // step at the end of MoveFeederWithEquipment.
                                listFeeders.Add(new FeederToMoveInfo(fiLast, feederUpstreamToMove, true));
                            }
                        }
                    }
                }

                List<ElementId> idDownstreamList = new List<ElementId>();
                foreach (ElementId idSeg in deviceInfo.GetIdList("Link_FeederDownstream"))
                {
                    FamilyInstance fiSeg = doc.GetElement(idSeg) as FamilyInstance;
                    if (fiSeg == null)
                        continue;
                    DMElementInfo segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSeg);
                    // Downstream  or End should always be filled in, via routine that creates feeders,
                    // but may not always be for legacy one-line drawings
                    ElementId idDo0wnstream = segmentInfo.GetId("Link_Downstream");
                    if (!idDownstreamList.Contains(idDo0wnstream))
                    {
                        // only try one time per downstream device
                        idDownstreamList.Add(idDo0wnstream);
                        FamilyInstance fiDownstream = doc.GetElement(idDo0wnstream) as FamilyInstance;
                        if (fiDownstream != null)
                        {
                            List<FamilyInstance> feederDownstreamToMove = FeederFromDeviceOneLine(fiDownstream, fiEquipment); // equipment is 'end' here

                            // Unlike the upstream case, FindFirstFeeder returns a segment flagged
                            // IsFirstSegmentFromUpstream before any distance test.
                            FamilyInstance fiFirst = FindFirstFeeder(feederDownstreamToMove, fiEquipment, null);
                            if (fiFirst != null)
                            {
                                listFeeders.Add(new FeederToMoveInfo(fiFirst, feederDownstreamToMove, false));
                            }
                        }
                    }
                } 
                #endregion Get and save upstream & downstream feeders


                // Reading links and chains needs no open transaction, so it starts only now, just
                // before the edits.
                bool bTrans = t1.StartIfModifiable(doc);

                #region move start and end feeders, along with equipment

                // now move 'start/upstream' and 'start/downstream' feeders along 
                // with equipment movement (if it's manually placed and exists on each around feeder/equipment line)
                foreach (FeederToMoveInfo feederInfo in listFeeders) // moving list of upstream and downstream feeders sorted
                {
                    MoveFeederWithEquipment(fiEquipment, feederInfo, moveOffset, viewOneLine, t1);
                }


                DMUtil.Move(fiEquipment, moveOffset);

                #endregion move start and end feeders, along with equipment

                t1.CommitIfStarted(doc, bTrans);
            }

        }

        /// <summary>
        /// True only for a valid segment whose electrical system info flags it as an OCP or feeder
        /// id graphic.
        /// </summary>
        private static bool IsSpecialGraphicSegment(FamilyInstance fiSegment)
        {
            if (fiSegment == null || !fiSegment.IsValidObject)
                return false;
            DMElementInfo segmentInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);
            return segmentInfo.GetBool("IsOCPSegment") || segmentInfo.GetBool("IsFeederIdSegment");
        }

        /// <summary>
        /// Picks the family symbol for a new segment in fallback order. First comes the segment's
        /// own symbol when it is an ordinary segment, then the symbol of the first ordinary segment
        /// on the same feeder, then DefaultFeederSegmentSymbol, and finally
        /// LoadDefaultFeederSegmentGraphic. A null or invalid input, or an ordinary segment without
        /// a valid symbol, goes straight to the last fallback.
        /// </summary>
        public static FamilySymbol SegmentGraphicToMatch(FamilyInstance fiSegmentToMatch, Document doc)
        {
            if (fiSegmentToMatch != null && fiSegmentToMatch.IsValidObject)
            {
                if (!IsSpecialGraphicSegment(fiSegmentToMatch))
                {
                    // use symbol for the existing segment
                    FamilySymbol fsMatchingSymbol = fiSegmentToMatch.Symbol;
                    if (fsMatchingSymbol != null && fsMatchingSymbol.IsValidObject)
                    {
                        return fsMatchingSymbol;
                    }
                }
                else
                {
                    // special case, existing segment is OCP or FeederID graphic, which must be saved from deletion
                    // get a segment from other feeders downstream from upstream if possible
                    List<FamilyInstance> feederList = FeederFromFeederSegment(fiSegmentToMatch);
                    foreach (FamilyInstance fiSegment in feederList)
                    {
                        if (fiSegment == null || !fiSegment.IsValidObject)
                            continue;
                        if (fiSegment.Id == fiSegmentToMatch.Id)
                            continue;
                        if (IsSpecialGraphicSegment(fiSegment))
                            continue;
                        FamilySymbol fsMatchingSymbol = fiSegment.Symbol;
                        if (fsMatchingSymbol != null && fsMatchingSymbol.IsValidObject)
                        {
                            return fsMatchingSymbol;
                        }
                    }
                    // no simple solution, see if the graphic for the first feeder is a good match
                    // else get new default
                    FamilySymbol fsDefault = DefaultFeederSegmentSymbol(fiSegmentToMatch, doc);
                    if (fsDefault != null && fsDefault.IsValidObject)
                    {
                        return fsDefault;
                    }
                }
            }

            // lastly get new default for feeder segments
            return LoadDefaultFeederSegmentGraphic(doc, true);
        }

        /// <summary>
        /// Reshapes one feeder so it stays attached to equipment moving by moveOffset. The
        /// equipment center comes from its bounding box in the view, read before the equipment
        /// moves, and it decides which end of the starting segment is attached. A single-segment
        /// feeder is stretched or bent into three right-angle pieces. A longer chain is shifted
        /// segment by segment until a moved segment can meet an unmoved neighbor at an
        /// intersection.
        /// </summary>
        public static void MoveFeederWithEquipment(FamilyInstance fiEquipment, FeederToMoveInfo feederInfo, XYZ moveOffset, View viewOneLine, Transaction trans)
        {
            if (!fiEquipment.IsEditable()) return;
            XYZ pStart, pEnd;
            BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(fiEquipment, viewOneLine);
            XYZ pCenter = (bb.Min + bb.Max) * 0.5;

            Document doc = feederInfo.startingFeederSegment.Document;

            if (GetFeederPoints(feederInfo.startingFeederSegment, out pStart, out pEnd))
            {
                // Neighbors are searched only in this feeder's own segment list, so segments of
                // other feeders meeting at the same point are ignored.
                FamilyInstance fiStart = FindNextFeeder(feederInfo.feederSegments, pStart, feederInfo.startingFeederSegment.Id);
                FamilyInstance fiEnd = FindNextFeeder(feederInfo.feederSegments, pEnd, feederInfo.startingFeederSegment.Id);
                // No neighbor at either end, so this segment alone joins the equipment to the
                // other device.
                if (fiStart == null && fiEnd == null)
                {
                    // there no other feeders hooked to the moved feeder, split the feeder at the mid point and insert a new feeder
                    // get a new feeder graphic to match, use existing graphics if possible
                    FamilySymbol fsMatchingSymbol = SegmentGraphicToMatch(feederInfo.startingFeederSegment, doc);

                    if ((DMUtil.EqualX(pStart, pEnd) || DMUtil.EqualY(pStart, pEnd)) &&
                        fsMatchingSymbol != null && fsMatchingSymbol.IsValidObject)
                    {
                        // Current Active OK segment is horizontal or vertical; both methods work with the line segment :)


                        XYZ pStartMove, pStartFixed, pEndFixed, pEndMove;
                        // The endpoint nearer the equipment center follows the move, and the other
                        // stays in place.
                        if (pStart.DistanceTo(pCenter) < pEnd.DistanceTo(pCenter))
                        {
                            // (pStartMove/pFixed--pEndFixed)
                            pStartMove = pStart + moveOffset;
                            pEndMove = pEnd;
                        }
                        else
                        {
                            pStartMove = pStart;
                            pEndMove = pEnd + moveOffset;
                        }

                        // Example: a vertical segment (0,0)-(0,10) with the equipment at (0,0) and
                        // offset (4,0). pStartMove is (4,0) and pEndMove (0,10), and the jog sits
                        // at half height, giving pStartFixed (4,5) and pEndFixed (0,5). The feeder
                        // becomes (4,0)-(4,5), (4,5)-(0,5) and (0,5)-(0,10). Z is forced to 0.
                        if (DMUtil.EqualX(pStart, pEnd))
                        {
                            pStartFixed = new XYZ(pStartMove.X, (pStartMove.Y + pEndMove.Y) * 0.5, 0);
                            pEndFixed = new XYZ(pEndMove.X, pStartFixed.Y, 0);
                        }
                        else //if Y's are equal
                        {
                            pStartFixed = new XYZ((pStartMove.X + pEndMove.X) * 0.5, pStartMove.Y, 0);
                            pEndFixed = new XYZ(pStartFixed.X, pEndMove.Y, 0);
                        }

                        // we were using: pStartMove/pStartFixed--pStartFixed/pEndFixed--pEndFixed/pEndMove
                        if (DMUtil.Eq(pStartMove, pStartFixed) || DMUtil.Eq(pStartFixed, pEndFixed) || DMUtil.Eq(pEndFixed, pEndMove))
                        {
                            // fix position issues when one of the 3 points is too close to another
                            SetSegmentPoints(feederInfo.startingFeederSegment, pStartMove, pEndMove, trans);
                        }
                        else
                        {
                            // Reached only when all three pieces have length. For example, offset
                            // (0,4) on the vertical segment above puts pStartFixed and pEndFixed
                            // both at (0,7), so that case only stretches the segment.
                            SetSegmentPoints(feederInfo.startingFeederSegment, pStartMove, pStartFixed, trans);
                            List<FamilyInstance> newLines = new List<FamilyInstance>();
                            // The original segment stays as the first piece. The two new pieces
                            // use the matching symbol and are passed to InitializeLinesToMatch
                            // with the original segment.
                            FamilyInstance fiPr = InsertLine(viewOneLine, pStartFixed, pEndFixed, fsMatchingSymbol, trans);

                            newLines.Add(fiPr);

                            FamilyInstance fiLastSegment = InsertLine(viewOneLine, pEndFixed, pEndMove, fsMatchingSymbol, trans);
                            newLines.Add(fiLastSegment);

                            InitializeLinesToMatch(newLines, feederInfo.startingFeederSegment, viewOneLine);
                        }
                    }
                    else
                    {

                        // A diagonal segment, or one without a usable symbol, is only stretched:
                        // its end nearer the equipment moves and the other end stays.
                        if (pStart.DistanceTo(pCenter) < pEnd.DistanceTo(pCenter))
                        {
                            // move start point, recognize equipment, changing old start point
                            SetSegmentStart(feederInfo.startingFeederSegment, pStart + moveOffset, trans);
                        }
                        else
                        {
                            // move end point, changing old end point
                            SetSegmentEnd(feederInfo.startingFeederSegment, pEnd + moveOffset, trans);
                        }
                    }
                }
                else
                {
                    // The segment at the equipment moves rigidly. pStartMove then holds its old
                    // joint with the rest of the chain, preferring the pStart end when both ends
                    // have neighbors.
                    if (feederInfo.startingFeederSegment.CanModifyOrReport())
                        DMUtil.Move(feederInfo.startingFeederSegment, moveOffset);

                    XYZ pStartMove = null;

                    if (fiStart != null)
                    {
                        pStartMove = pStart;
                    }
                    else if (fiEnd != null)
                    {
                        pStartMove = pEnd;
                    }

                    FamilyInstance fiLast = feederInfo.startingFeederSegment;

                    FamilyInstance fiNeighborPrev = null;

                    // idsMoved records every shifted segment, so a chain that loops back ends the
                    // walk.
                    List<ElementId> idsMoved = new List<ElementId>();
                    idsMoved.Add(feederInfo.startingFeederSegment.Id);
                    while (pStartMove != null)
                    {
                        XYZ pEndOther;
                        // Lookups use the joint's pre-move coordinates, which the neighbor that
                        // has not moved yet still touches.
                        FamilyInstance fiAdjacent = FindNextFeeder(feederInfo.feederSegments, pStartMove, fiLast.Id);
                        if (fiAdjacent != null)
                        {
                            XYZ pStartOther;
                            if (GetFeederPoints(fiAdjacent, out pStartOther, out pEndOther))
                            {
                                // Offset them all to find intersection points away from equipment
                                XYZ pIntersect;
                                // The moved line of fiLast, built from its pre-move points plus
                                // the offset, is intersected with the neighbor's unmoved line.
                                // Example: A (0,0)-(5,0) with the equipment at (0,0), neighbor B
                                // (5,0)-(5,10) and offset (0,2) give intersection (5,2). A becomes
                                // (0,2)-(5,2), B becomes (5,2)-(5,10), and the walk stops.
                                if (DMUtil.Inters(pStart + moveOffset, pEnd + moveOffset, pStartOther, pEndOther, out pIntersect))
                                {
                                    // Whichever end of each segment sat at the joint is replaced
                                    // by the intersection; the other end keeps its moved or
                                    // unmoved position.
                                    if (DMUtil.Eq(pStart, pStartMove))
                                    {
                                        SetSegmentPoints(fiLast, pIntersect, pEnd + moveOffset, trans);
                                    }
                                    else
                                    {
                                        SetSegmentPoints(fiLast, pStart + moveOffset, pIntersect, trans);
                                    }

                                    if (DMUtil.Eq(pStartOther, pStartMove))
                                    {
                                        SetSegmentPoints(fiAdjacent, pIntersect, pEndOther, trans);
                                    }
                                    else
                                    {
                                        SetSegmentPoints(fiAdjacent, pStartOther, pIntersect, trans);
                                    }

                                    break;
                                }
                                else
                                {
                                    // When Inters finds no intersection, the neighbor is shifted
                                    // as well and the walk continues from its far end.
                                    if (fiAdjacent.CanModifyOrReport())
                                        DMUtil.Move(fiAdjacent, moveOffset);

                                    // pStart and pEnd still hold fiLast's pre-move points. The
                                    // neighbor end matching either one is the shared joint, and
                                    // the other end becomes the next joint.
                                    if (DMUtil.Eq(pStart, pStartOther) || DMUtil.Eq(pEnd, pStartOther))
                                    {
                                        pStartMove = pEndOther;
                                    }
                                    else
                                    {
                                        pStartMove = pStartOther;
                                    }
                                    fiNeighborPrev = fiLast;
                                    fiLast = fiAdjacent;
                                    // The neighbor's pre-move points become the reference line for
                                    // the next intersection test.
                                    pStart = pStartOther;
                                    pEnd = pEndOther;
                                    if (idsMoved.Contains(fiLast.Id))
                                    {
                                        // Serious case: line cannot be broken without altering other lines
                                        // This really shouldn't happen, but just in case!
                                        break;
                                    }
                                    else
                                    {
                                        idsMoved.Add(fiLast.Id);
                                    }
                                }
                            }
                            else
                            {
                                // A neighbor whose points can't be read is shifted whole, and the
                                // walk ends.
                                if (fiAdjacent.CanModifyOrReport())
                                    DMUtil.Move(fiAdjacent, moveOffset);
                                break;
                            }
                        }
                        else
                        {

                            // all segments have been moved (?)
                            // if the last one moved is parallel to the previous one and part of "upstream" feeder segments, we
                            // insert a segment (right angle) to rejoin the moved feeder segment with the existing circuit
                            if (feederInfo.isUpstreamFeeder)
                            {
                                // pS1 and pE1 are the last segment's moved points, and pS2 and pE2
                                // are those of its already moved predecessor. Nothing is done
                                // without a predecessor.
                                XYZ pS1, pE1, pS2, pE2;
                                if (GetFeederPoints(fiLast, out pS1, out pE1) &&
                                    fiNeighborPrev != null && GetFeederPoints(fiNeighborPrev, out pS2, out pE2))
                                {
                                    bool bDone = false;
                                    if (DMUtil.LinesParallel(pS1, pE1, pS2, pE2))
                                    {
                                        // get a new feeder graphic to match, use existing graphics if possible
                                        FamilySymbol fsMatchingSymbol = SegmentGraphicToMatch(fiLast, doc);
                                        if (fsMatchingSymbol != null && fsMatchingSymbol.IsValidObject)
                                        {
                                            if (fiLast.CanModifyOrReport())
                                                DMUtil.Move(fiLast, -moveOffset); // undo point changes on last segment!
                                            // Pre-move points of the last segment, since pS1 and
                                            // pE1 were read after it moved.
                                            XYZ pS1_Old = pS1 - moveOffset;
                                            XYZ pE1_Old = pE1 - moveOffset;
                                            XYZ pIntersect;
                                            // find active neighbor matches to any previous segment point
                                            if (DMUtil.Eq(pS2, pS1) || DMUtil.Eq(pS2, pE1))
                                            {
                                                // S2 point matched to active S1/E1 point
                                                // check intersection of S1/E1 to perpendicular line from active S2 to E2 (not moved)
                                                if (DMUtil.Inters(pS1_Old, pE1_Old, pS2, DMUtil.Polar(pS2, (DMUtil.Angle(pS2, pE2) + (Math.PI / 2)), 1), out pIntersect))
                                                {
                                                    // The intersection lies on the last segment's
                                                    // original line, on the perpendicular through the
                                                    // predecessor's moved joint. The matching end of the
                                                    // last segment is pulled to it, and a new connector
                                                    // from there to the joint restores a right-angle
                                                    // link.
                                                    if (DMUtil.Eq(pS1, pS2))
                                                    {
                                                        SetSegmentStart(fiLast, pIntersect, trans);
                                                    }
                                                    else
                                                    {
                                                        SetSegmentEnd(fiLast, pIntersect, trans);
                                                    }
                                                    // insert segment from S1 to S2
                                                    FamilyInstance fiNewLast = InsertLine(viewOneLine, pIntersect, pS2, fsMatchingSymbol, trans);
                                                    InitializeLineToMatch(fiNewLast, fiLast, viewOneLine);
                                                    bDone = true;
                                                }
                                            }
                                            else
                                            {
                                                // S1/E1 to E2 for last segment
                                                if (DMUtil.Inters(pS1_Old, pE1_Old, pE2, DMUtil.Polar(pE2, (DMUtil.Angle(pS2, pE2) + (Math.PI / 2)), 1), out pIntersect))
                                                {
                                                    // Example: the predecessor has moved to (0,2)-(5,2),
                                                    // and the last segment was originally (5,0)-(10,0),
                                                    // so its moved form is (5,2)-(10,2). The
                                                    // perpendicular at (5,2) meets y 0 at (5,0), so the
                                                    // last segment becomes (5,0)-(10,0) and the
                                                    // connector runs (5,0)-(5,2).
                                                    if (DMUtil.Eq(pS1, pE2))
                                                    {
                                                        SetSegmentStart(fiLast, pIntersect, trans);
                                                    }
                                                    else
                                                    {
                                                        SetSegmentEnd(fiLast, pIntersect, trans);
                                                    }
                                                    // insert segment from S1 to S2
                                                    FamilyInstance fiNewLast = InsertLine(viewOneLine, pIntersect, pE2, fsMatchingSymbol, trans);
                                                    InitializeLineToMatch(fiNewLast, fiLast, viewOneLine);
                                                    bDone = true;
                                                }
                                            }
                                        }
                                    }
                                    // Reached when the segments aren't parallel, no symbol was
                                    // found or no intersection exists. The end of the last segment
                                    // away from its predecessor is set to pE1 or pS1 minus
                                    // moveOffset, which is its pre-move position, since those
                                    // points were read after the move.
                                    if (!bDone)
                                    {
                                        if (DMUtil.Eq(pS1, pS2) || DMUtil.Eq(pS1, pE2))
                                        {
                                            SetSegmentEnd(fiLast, pE1 - moveOffset, trans);
                                        }
                                        else
                                        {
                                            SetSegmentStart(fiLast, pS1 - moveOffset, trans);
                                        }
                                    }
                                }
                            }
                            // Downstream feeders stop here with every segment shifted; no
                            // reconnecting segment is added for them.
                            break;
                        }
                    }

                }

            }


        }
        #endregion offset and main routines

        #region add method
        /// <summary>
        /// Command entry that hands the document and command name unchanged to
        /// FeederSegmentAddImpl.
        /// </summary>
        public static void FeederSegmentAdd(UIDocument uidoc, string commandName)
        {
            FeederSegmentAddImpl(uidoc, commandName);
        }

        #endregion add method

        #endregion Parallel lines bug
    }
    #endregion OneLineDiagram
}
