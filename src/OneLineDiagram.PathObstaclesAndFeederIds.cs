/*
 * Geometry and Revit helpers for laying out a one-line electrical diagram. They find the device
 * boxes a wire runs through and reroute a point path so that it runs alongside an existing feeder
 * at a fixed offset. They tidy redundant path points, turn the longest feeder segment into a
 * feeder ID symbol and place breaker label tags. They also copy or reset parameter data between
 * elements. IDWidthCache is static state shared across calls that stores each feeder ID family's
 * symbol size. Several methods open their own Transaction, while ResetData and CopyData set
 * parameters and so need the caller's open transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using Line = Autodesk.Revit.DB.Line;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        // Splitting this off from FindDevicesInWay() because that function uses a
        //  lot of lists, and I found that it doesn't always allow for easy
        //  debugging when I need to see what happened with XYZs. May also
        //  provide a slight speed boost
        public static DevicesInWay FindDevicesInTheWay(List<BoundingBoxXYZ> boxes,
                                                       XYZ p1,
                                                       XYZ p2)
        {
            // Each accumulator stays null until a matching box is found, then grows by union with
            // every later match. The three kinds are boxes the wire passes through, boxes holding
            // only p1, and boxes holding only p2.
            BoundingBoxXYZ boxOverlap = null,
                           boxContainP1 = null,
                           boxContainP2 = null;

            // The extents make the tests independent of wire direction; for example p1=(5,0) and
            // p2=(1,0) give minX=1 and maxX=5.
            double minX = Math.Min(p1.X, p2.X),
                   maxX = Math.Max(p1.X, p2.X),
                   minY = Math.Min(p1.Y, p2.Y),
                   maxY = Math.Max(p1.Y, p2.Y);

            // The boxes must be sorted by ascending Min.X, or the early break skips boxes that lie
            // further on. Only the first matching branch counts for a box, so a crossed box is
            // never also taken as a terminal box. A wire counts as vertical when its X ends agree
            // within 0.01, and then a box must lie strictly inside its Y span. A horizontal wire
            // needs a box strictly inside its X span that straddles its Y. A box holding both
            // endpoints matches no branch and is ignored, and a diagonal wire can only collect
            // terminal boxes.
            foreach (BoundingBoxXYZ box in boxes)
            {
                // Small with for float accuracy issues
                if (box.Min.X > maxX)
                {
                    break;  // boxes are sorted, so this means no more need to check (optimization)
                }
                else if (box.Max.X < minX)
                {
                    continue;   // continue (have to search until reaching that break optimization)
                }
                else if (minX.Eq(maxX, 0.01) &&
                         box.Max.Y < maxY &&
                         box.Min.Y > minY)
                {
                    // Vertical wire, find which families it's going through
                    if (boxOverlap == null)
                        boxOverlap = DMUtil.Copy(box);
                    else
                        DMUtil.Union(boxOverlap, box);
                }
                else if (minY.Eq(maxY, 0.01) &&
                         box.Max.X < maxX &&
                         box.Min.X > minX &&
                         box.Max.Y > maxY &&
                         box.Min.Y < minY )
                {
                    // Horizontal wire, find which families it's going through
                    if (boxOverlap == null)
                        boxOverlap = DMUtil.Copy(box);
                    else
                        DMUtil.Union(boxOverlap, box);
                }
                else if (DMUtil.Contains(box, p1) &&
                         !DMUtil.Contains(box, p2))
                {
                    // Has terminal
                    if (boxContainP1 == null)
                        boxContainP1 = DMUtil.Copy(box);
                    else
                        DMUtil.Union(boxContainP1, box);
                }
                else if (DMUtil.Contains(box, p2) &&
                         !DMUtil.Contains(box, p1))
                {
                    // Has terminal
                    if (boxContainP2 == null)
                        boxContainP2 = DMUtil.Copy(box);
                    else
                        DMUtil.Union(boxContainP2, box);
                }
            }

            DevicesInWay result = new DevicesInWay();

            // Any of the three boxes may still be null here when nothing of that kind was found.
            result.SetOverlaps(boxOverlap, boxContainP1, boxContainP2);

            return result;
        }

        /// <summary>
        /// The result keeps pList up to the first segment that crosses the feeder path. From there
        /// it follows the feeder polyline at feederOffset to one side and ends on the feeder's last
        /// point. pList comes back unchanged when there are no feeder points, no crossing, or a
        /// crossing only at pList's first or last point.
        /// </summary>
        public static List<XYZ> IntersectFeederAndMakeParallel(List<XYZ> pList,
                                                               List<FamilyInstance> feederInstances,
                                                               FamilyInstance connectedDevice,
                                                               ElementId idCircuit,
                                                               double feederOffset)
        {
            // The sorted order is what lets the feeder ends be chained into a single polyline
            // below.
            List<FamilyInstance> feeders = OneLineDiagram.SortFeederSegments(feederInstances, connectedDevice, idCircuit);

            List<XYZ> feederPointsInDown2Up = new List<XYZ>();
            foreach (FamilyInstance fi in feeders)
            {
                // Only feeders whose end points can be read add to the polyline, so unreadable
                // ones are left out of the chain.
                if (GetFeederPoints(fi, out XYZ pUp, out XYZ pUp2))
                {
                    if (feederPointsInDown2Up.Count == 0)
                    {
                        // We don't need pDown and pDown2 for the result, so just add the pUp
                        // The pDown and pUp is going to be duplicated all the time,
                        //  so we don't account for that in the below calculation for points
                        feederPointsInDown2Up.Add(pUp);
                    }
                    // Each feeder adds its far point, so N readable feeders give N+1 polyline
                    // points.
                    feederPointsInDown2Up.Add(pUp2);
                }
            }

            // With no readable feeder there is nothing to run parallel to.
            if (feederPointsInDown2Up.Count == 0) return pList;

            List<XYZ> result = new List<XYZ>();

            // pDown is the start of the current pList segment and pUp its end.
            XYZ pDown = pList.First();

            // Skip first point (it has been processed)
            for (int idxPList = 1; idxPList < pList.Count; idxPList++)
            {
                // The start of every pList segment before the crossing is kept unchanged.
                result.Add(pDown);
                XYZ pUp = pList[idxPList];
                // The feeder walk restarts from the polyline's first point for each pList segment.
                XYZ pDown2 = feederPointsInDown2Up.First();

                bool insertXYZ = false;
                // Skip first point (it has been processed)
                for (int idxFeeder = 1; idxFeeder < feederPointsInDown2Up.Count; idxFeeder++)
                {
                    XYZ pUp2 = feederPointsInDown2Up[idxFeeder];
                    // Should intersect
                    if (DMUtil.SegmentInters(pDown, pUp, pDown2, pUp2, out XYZ xyz))
                    {
                        // && binds tighter than ||, so this is true for a crossing at pList's very
                        // first point on its first segment, or at its very last point on its last
                        // segment. The path only touches the feeder there, so it is left as is.
                        if (idxPList == 1 &&
                            pDown.Eq(xyz) ||
                            idxPList == pList.Count - 1 &&
                            pUp.Eq(xyz))
                        {
                            return pList;
                        }

                        // start/end of segment
                        idxFeeder--;

                        // pDownPrev to pUpPrev is the previous leg of the new path, and each
                        // feeder segment's corner is found where that leg meets an offset copy of
                        // the segment.
                        XYZ pDownPrev = pDown;
                        XYZ pUpPrev = pUp;
                        // On the first pass pDown and pUp describe a zero-length segment at the
                        // start of the crossed pList segment. Later passes set them to the
                        // previous feeder segment.
                        pUp = pDown;
                        // idxFeeder was stepped back by one, so this walk starts with the feeder
                        // segment that was crossed and runs to the polyline's end.
                        for (; idxFeeder < feederPointsInDown2Up.Count - 1; idxFeeder++)
                        {
                            pDown2 = feederPointsInDown2Up[idxFeeder];
                            pUp2 = feederPointsInDown2Up[idxFeeder + 1];
                            // Offset copies are built on both sides of the segment. For a segment
                            // from (0,0) to (10,0) with offset 0.5, a is 0 and the a2 copy runs
                            // from (0,0.5) to (10,0.5), while the a1 copy runs from (0,-0.5) to
                            // (10,-0.5).
                            double a = DMUtil.Angle(pDown2, pUp2);
                            double a1 = a - DMConstant.ANGLE_90_DEGREE_IN_RADIAN;
                            double a2 = a + DMConstant.ANGLE_90_DEGREE_IN_RADIAN;
                            XYZ pDownNew2 = DMUtil.Polar(pDown2, a2, feederOffset);
                            XYZ pUpNew2 = DMUtil.Polar(pUp2, a2, feederOffset);
                            XYZ pDownNew1 = DMUtil.Polar(pDown2, a1, feederOffset);
                            XYZ pUpNew1 = DMUtil.Polar(pUp2, a1, feederOffset);

                            // Inters is used on both offset copies, and each one that reports a
                            // point gives a possible corner for the previous leg.
                            bool pDownNew2HasInter = DMUtil.Inters(pDownPrev, pUpPrev, pDownNew2, pUpNew2, out XYZ pDown2New2);
                            bool pDownNew1HasInter = DMUtil.Inters(pDownPrev, pUpPrev, pDownNew1, pUpNew1, out XYZ pDown2New1);
                            XYZ pUpNew2New;
                            XYZ pDownNew2New;
                            if (pDownNew2HasInter && pDownNew1HasInter)
                            {
                                // The a2 side is kept only if three things hold. The corner must
                                // not make the previous leg cross the feeder segment. The new leg
                                // must not cross the pDown–pUp segment. The corner must also lie
                                // ahead of pDownPrev along the previous leg, which is a positive
                                // dot product. Otherwise the a1 side is used.
                                if (!DMUtil.SegmentInters(pDownPrev, pDown2New2, pDown2, pUp2, out _) &&
                                    !DMUtil.SegmentInters(pDown2New2, pUpNew2, pDown, pUp, out _) &&
                                    (pUpPrev - pDownPrev).DotProduct(pDown2New2 - pDownPrev) > 0)
                                {
                                    pUpPrev = pDown2New2;
                                    pUpNew2New = pDown2New2;
                                    pDownNew2New = pUpNew2;
                                }
                                else
                                {
                                    pUpPrev = pDown2New1;
                                    pUpNew2New = pDown2New1;
                                    pDownNew2New = pUpNew1;
                                }
                            }
                            else if (pDownNew2HasInter)
                            {
                                pUpPrev = pDown2New2;
                                pUpNew2New = pDown2New2;
                                pDownNew2New = pUpNew2;
                            }
                            else if (pDownNew1HasInter)
                            {
                                pUpPrev = pDown2New1;
                                pUpNew2New = pDown2New1;
                                pDownNew2New = pUpNew1;
                            }
                            else
                            {
                                // With no corner on either side, the path keeps its current point
                                // and runs in the feeder segment's direction for that segment's
                                // length.
                                pUpNew2New = pUpPrev;
                                pDownNew2New = pUpNew2New.Polar(a, pDown2.DistanceTo(pUp2));
                            }

                            // The corner is kept and becomes the start of the next leg. pUpPrev
                            // then becomes the far end of the offset leg.
                            result.Add(pUpPrev);
                            pDownPrev = pUpPrev;
                            pUpPrev = pDownNew2New;
                            pDown = pDown2;
                            pUp = pUp2;
                        }

                        // After the last feeder segment, the offset leg is cut short by
                        // feederOffset so that the final step back onto the feeder end is square.
                        // The cut point is kept only if it still lies ahead of the leg's start.
                        double a3 = DMUtil.Angle(pDownPrev, pUpPrev);
                        XYZ p1 = DMUtil.Polar(pUpPrev, a3, -feederOffset);
                        // Can't do this outside of here because of pDownNew2New or other variables don't exist
                        if ((pUpPrev - pDownPrev).DotProduct(p1 - pDownPrev) > 0) result.Add(p1);
                        // The path ends on the feeder polyline's last point, and the rest of pList
                        // after the crossing is dropped.
                        result.Add(pUp);

                        // Corner building can leave repeated or collinear points, which are pruned
                        // before returning.
                        OneLineDiagram.RemoveProblemPoints(ref result);

                        return result;
                    }

                    pDown2 = pUp2;
                }

                // No crossing on this segment, so the walk moves on to the next pList segment.
                pDown = pUp;
            }

            // No pList segment crossed the feeder path.
            return pList;
        }
        // Sometimes, following the process to line up circuits will output
        //  sets of points that aren't a straight line, thus breaking the code
        //  that assumes this. Solution is to scan thru and delete pointless points
        public static void RemoveProblemPoints(ref List<XYZ> pList)
        {
            // Lists of zero or one point are left untouched.
            if (pList.Count < 2) return;

            // p1 is always the last point that was kept, and p2 is the candidate being checked.
            XYZ p1 = pList[0];
            int i = 1;

            while (i < pList.Count)
            {
                XYZ p2 = pList[i];

                // A point that equals the last kept point is removed. i stays the same, so the
                // next point is then checked against the same p1.
                if (DMUtil.Eq(p1, p2))
                {
                    // Points too close together
                    pList.RemoveAt(i);
                    continue;
                }

                // The last point is never dropped as a middle point, because it has no following
                // p3.
                if (i + 1 < pList.Count)
                {
                    XYZ p3 = pList[i + 1];
                    // The middle of three points on one vertical or horizontal line is dropped.
                    if ((p1.EqualX(p2) && p1.EqualX(p3)) ||
                         (p1.EqualY(p2) && p1.EqualY(p3)))
                    {
                        // i-- cancels the i++ below, so the same index, which now holds the old
                        // p3, is checked next. For example, (0,0),(0,5),(0,10),(4,10) loses (0,5)
                        // and becomes (0,0),(0,10),(4,10).
                        pList.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        p1 = p2;
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Same as the symbol overload, using the instance's current type.
        /// </summary>
        public static FamilySymbol MatchFamilySymbolType(FamilySymbol fsBase, FamilyInstance fiToMatch)
        {
            return MatchFamilySymbolType(fsBase, fiToMatch.Symbol);
        }
        /// <summary>
        /// The method looks in fsBase's family for a type whose name equals fsToMatch's name and
        /// returns the first one found. Names are compared with string equality, so the match is
        /// case-sensitive. If an argument is null or invalid, the names already agree, or no type
        /// matches, fsBase itself is returned.
        /// </summary>
        public static FamilySymbol MatchFamilySymbolType(FamilySymbol fsBase, FamilySymbol fsToMatch)
        {
            if (fsBase == null ||
                fsBase.IsValidObject == false ||
                fsToMatch == null ||
                fsToMatch.IsValidObject == false)
            {
                return fsBase;
            }

            if (fsToMatch.Name != fsBase.Name)
            {
                foreach (ElementId idFS in fsBase.Family.GetFamilySymbolIds())
                {
                    if (fsBase.Document.GetElement(idFS) is FamilySymbol fs)
                    {
                        if (fs.Name == fsToMatch.Name) return fs;
                    }
                }
            }

            return fsBase;
        }

        /// <summary>
        /// Only feeder instances of the circuit that are owned by the given view are passed on, so
        /// feeders drawn in other views are not touched.
        /// </summary>
        public static void AddFeederIdSegment(ElectricalSystem es,
                                              View view,
                                              FamilySymbol fsFeederId,
                                              string sFeederIdFile,
                                              int iFeederIdGroup,
                                              double dOCPLength)
        {
            // The circuit's info lists its diagram feeders under "OL_Feeder". Ids that no longer
            // resolve to a family instance are skipped.
            var info = ElementInfo.GetCircuitInfo(es);
            List<FamilyInstance> feeders = new List<FamilyInstance>();
            foreach (ElementId id in info.GetIdList("OL_Feeder"))
            {
                if (view.Document.GetElement(id) is FamilyInstance fi)
                {
                    if (fi.OwnerViewId == view.Id)
                    {
                        feeders.Add(fi);
                    }
                }
            }

            if (feeders.Count > 0)
                AddFeederIdSegment(feeders, fsFeederId, sFeederIdFile, iFeederIdGroup, dOCPLength);
        }
        /// <summary>
        /// The method turns at most one feeder segment into the feeder ID symbol: the one with the
        /// most free length after the symbol and any OCP length are taken off. It returns without
        /// change if any segment already carries the IsFeederIdSegment flag. It may add a split
        /// piece to the caller's feeders list.
        /// </summary>
        public static void AddFeederIdSegment(List<FamilyInstance> feeders,
                                              FamilySymbol fsFeederId,
                                              string sFeederIdFile,
                                              int iFeederIdGroup,
                                              double dOCPLength)
        {
            if (fsFeederId == null ||
                fsFeederId.IsValidObject == false)
            {
                return;
            }

            // Only leading invalid instances are removed here, so that feeders[0] can provide the
            // document. Later invalid ones are skipped in the loop.
            while (feeders.Count > 0 && !feeders[0].IsValidObject)
                feeders.RemoveAt(0);

            if (feeders.Count == 0) return;

            Document doc = feeders[0].Document;

            double symbolWidth = 0, symbolHeight = 0;

            // The symbol size is cached per family id, so each family document is opened at most
            // once while the cache exists.
            if (IDWidthCache != null &&
                IDWidthCache.TryGetValue(fsFeederId.Family.Id.GetIntValue(), out Tuple<double, double> value))
            {
                symbolWidth = value.Item1;
                symbolHeight = value.Item2;
            }
            else
            {
                using (Document famdoc = DMUtil.EditFamilyWithoutWarnings(doc, fsFeederId.Family))
                {
                    // The 1.1 factor adds a 10% margin. A missing or zero width stays zero after
                    // scaling, so the family's SegmentLength value is used instead. If the height
                    // is also zero, it falls back to the width.
                    symbolWidth = DMUtil.GetParamDouble(famdoc, "DME_SymbolWidth") * 1.1;
                    if (symbolWidth == 0)
                    {
                        symbolWidth = DMUtil.GetParamDouble(famdoc, SegmentLength);
                    }

                    symbolHeight = DMUtil.GetParamDouble(famdoc, "DME_SymbolHeight") * 1.1;
                    if (symbolHeight == 0)
                    {
                        symbolHeight = symbolWidth;
                    }

                    // The family document is closed without saving, so reading the sizes leaves
                    // the family unchanged.
                    famdoc.Close(false);
                }

                if (IDWidthCache != null)
                {
                    value = new Tuple<double, double>(symbolWidth, symbolHeight);
                    IDWidthCache.Add(fsFeederId.Family.Id.GetIntValue(), value);
                }
            }
            // Find longest segment
            FamilyInstance fiLongest = feeders[0];
            double lengthLongest = 0;
            Parameter para = fiLongest.LookupParameter(SegmentLength);
            if (para != null)
            {
                // Free length is the segment length minus the symbol's extent along the segment,
                // less dOCPLength for an OCP segment. For example, length 3, width 1.1 and OCP 0.5
                // give 1.4.
                lengthLongest = para.AsDouble() - (IsSegmentVertical(fiLongest) ? symbolHeight : symbolWidth);
                var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiLongest);
                if (info.GetBool("IsOCPSegment"))
                {
                    lengthLongest -= dOCPLength;
                }
            }
            foreach (FamilyInstance fi in feeders)
            {
                if (!fi.IsValidObject)
                {
                    continue;
                }

                bool bVertical = IsSegmentVertical(fi);
                para = fi.LookupParameter(SegmentLength);
                if (para != null)
                {
                    double curLen = para.AsDouble() - (IsSegmentVertical(fi) ? symbolHeight : symbolWidth);
                    var info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                    if (info.GetBool("IsFeederIdSegment"))
                    {
                        // One segment already carries the feeder ID, so the method returns without
                        // changing anything.
                        return;
                    }

                    if (info.GetBool("IsOCPSegment"))
                    {
                        curLen -= dOCPLength;
                    }

                    if (curLen > lengthLongest)
                    {
                        lengthLongest = curLen;
                        fiLongest = fi;
                    }
                }
            }

            // An OCP segment also has to hold the OCP symbol, so the method tries to split it
            // dOCPLength from its insertion point and use the new piece instead.
            var longestInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiLongest);
            if (longestInfo.GetBool("IsOCPSegment"))
            {
                //Check if length can accommodate feeder ID and split if it's long
                if (doc.GetElement(fiLongest.OwnerViewId) is View view)
                {
                    XYZ p3 = DMUtil.Polar(DMUtil.InsertionPoint(fiLongest), DMUtil.GetRotation(fiLongest), dOCPLength);
                    FamilyInstance fiSplit = null;
                    if (SplitSegment(fiLongest, view, ref p3, out fiSplit))
                    {
                        fiLongest = fiSplit;
                        // The split piece is appended to the caller's list, so the caller sees the
                        // extra instance.
                        feeders.Add(fiLongest);
                        longestInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiLongest);
                    }
                }
            }
            if (fiLongest == null || fiLongest.IsValidObject == false) return;

            // The default of 1 is used only when the segment has no SegmentLength parameter.
            double segLen = 1;
            para = fiLongest.LookupParameter(SegmentLength);
            if (para != null)
            {
                segLen = para.AsDouble();
            }
            // The type swap, the flag and the symbol position are changed in one transaction, so
            // they are committed together.
            using (Transaction t = new Transaction(doc, "trans"))
            {
                t.Start();
                fiLongest.Symbol = fsFeederId;
                longestInfo.SetBool("IsFeederIdSegment", true);
                longestInfo.SaveDuringTransaction();
                // SetIsDefaultSegment is called with false, and SetVertical's result decides which
                // symbol size is compared below.
                SetIsDefaultSegment(fiLongest, false, sFeederIdFile, iFeederIdGroup);
                bool bVertical = SetVertical(fiLongest, t);
                if (segLen > 0)
                {
                    // The length read before the type swap is written back to the segment.
                    DMUtil.SetParam(fiLongest, SegmentLength, segLen);

                    // The symbol is centred when the segment is longer than the symbol. Otherwise
                    // it sits one symbol size in. For example, length 4 with width 1.1 gives a
                    // position of 2.0, while length 1 gives 1.1.
                    if (bVertical && segLen > symbolHeight ||
                        !bVertical && segLen > symbolWidth)
                    {
                        SetSymbolLocation(fiLongest, segLen * 0.5, t);
                    }
                    else
                    {
                        if (bVertical)
                            SetSymbolLocation(fiLongest, symbolHeight, t);
                        else
                            SetSymbolLocation(fiLongest, symbolWidth, t);
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// The method returns null for null or invalid inputs or when the owner view cannot be
        /// found. Otherwise it creates the tag in its own transaction and places it beside the
        /// breaker line according to the line's rotation. It also marks the tag's label info with
        /// bOCPLabel.
        /// </summary>
        public static IndependentTag InsertBreakerLabel(FamilyInstance lineOCP,
                                                        FamilySymbol fsLabel,
                                                        ElementId idViewOneLine)
        {
            if (lineOCP == null ||
                lineOCP.IsValidObject == false ||
                fsLabel == null ||
                fsLabel.IsValidObject == false)
            {
                return null;
            }

            Document doc = lineOCP.Document;
            if (doc.GetElement(lineOCP.OwnerViewId) is View view == false ||
                view.IsValidObject == false)
            {
                return null;
            }

            XYZ pInsert = lineOCP.InsertionPoint();
            Parameter para = lineOCP.LookupParameter(OneLineDiagram.SymbolLocation);
            double labelLocation = 0;
            if (para != null)
            {
                labelLocation = para.AsDouble();
            }

            double rotation = lineOCP.GetRotation();
            // The label starts at the symbol's position along the line, which is the
            // SymbolLocation distance from the insertion point in the line's direction, or 0 if
            // the parameter is missing.
            XYZ pInsertLabel = pInsert.Polar(rotation, labelLocation);
            BoundingBoxXYZ bb = lineOCP.BoundingBoxNotNull(view);
            // The tag text height is multiplied by the view scale to express it in model length.
            double feederTagHeight = fsLabel.TagTextHeight() * view.Scale;
            bool isUpright = true;
            bool isInverted = false;

            // The rotation bands assume radians in 0 to 2π. Lines within 9° of vertical put the
            // label half a text height to the right of the line's box, and these labels count as
            // upright.
            if (rotation > 81 * Math.PI / 180 && rotation < 99 * Math.PI / 180 ||
                rotation > 261 * Math.PI / 180 && rotation < 279 * Math.PI / 180)
            {
                pInsertLabel = new XYZ(bb.Max.X + feederTagHeight * 0.5, pInsertLabel.Y, 0);
            }
            else if (rotation < 9 * Math.PI / 180 ||
                    (rotation > 171 * Math.PI / 180 && rotation < 189 * Math.PI / 180) ||
                     rotation > 351 * Math.PI / 180)
            {
                isUpright = false;
                isInverted = true;
                pInsertLabel = new XYZ(pInsertLabel.X, bb.Min.Y - feederTagHeight * 0.5, 0);
            }
            else
            {
                isUpright = false;
                if (rotation < 0.5 * Math.PI || rotation > 1.5 * Math.PI)
                {
                    pInsertLabel = pInsertLabel.Polar(rotation - 0.5 * Math.PI, feederTagHeight);
                }
                else
                {
                    pInsertLabel = pInsertLabel.Polar(rotation + 0.5 * Math.PI, feederTagHeight);
                }
            }

            using (Transaction t = new Transaction(doc))
            {
                t.Start("InsertBreakerLabel");

                IndependentTag tag = CreateTag(doc, idViewOneLine, lineOCP, fsLabel.Id, pInsertLabel, null);
                if (tag != null)
                {
                    // Regenerate updates the new tag, so its bounding box reflects where it was
                    // actually placed.
                    doc.Regenerate();
                    BoundingBoxXYZ bbox = tag.get_BoundingBox(view);

                    if (bbox != null)
                    {
                        XYZ pMid = null;
                        // The anchor on the tag's box is moved onto pInsertLabel. Upright labels
                        // use the left middle and inverted labels the top centre. For example, a
                        // box from (9,3) to (12,4) with target (10,5) gives anchor (10.5,4) and a
                        // move of (-0.5,1).
                        if (isUpright == true)
                        {
                            pMid = new XYZ(bbox.Min.X, (bbox.Min.Y + bbox.Max.Y) * 0.5, 0);
                        }
                        else if (isInverted == true)
                        {
                            pMid = new XYZ((bbox.Min.X + bbox.Max.X) * 0.5, bbox.Max.Y, 0);
                        }
                        else
                        {
                            // Diagonal labels use a top corner of the tag's box: the left one in
                            // the first and third quadrants, the right one in the second and
                            // fourth.
                            if (rotation < Math.PI / 2) // 0-90 deg
                            {
                                pMid = new XYZ(bbox.Min.X, bbox.Max.Y, 0);
                            }
                            else if (rotation < Math.PI) // 90-180 deg
                            {
                                pMid = new XYZ(bbox.Max.X, bbox.Max.Y, 0);
                            }
                            else if (rotation < Math.PI * 3 / 2) // 180-270 deg
                            {
                                pMid = new XYZ(bbox.Min.X, bbox.Max.Y, 0);
                            }
                            else
                            {
                                pMid = new XYZ(bbox.Max.X, bbox.Max.Y, 0);
                            }
                        }
                        ElementTransformUtils.MoveElement(tag.Document, tag.Id, pInsertLabel - pMid);
                    }
                }

                // The label info is marked with bOCPLabel and saved inside the same transaction as
                // the tag.
                var info = ElementInfo.GetOneLineLabelInfo(tag);
                info.SetBool("bOCPLabel", true);
                info.SaveDuringTransaction();
                t.Commit();
                return tag;
            }
        }

        /// <summary>
        /// The method returns null for a null or invalid model instance. Otherwise it returns every
        /// valid family instance listed under "OL_Device" in the element's info, from all views,
        /// which may be an empty list.
        /// </summary>
        private static List<FamilyInstance> GetDownStreamOLD_AllView(FamilyInstance fiDownstreamModel)
        {
            if (fiDownstreamModel == null ||
                fiDownstreamModel.IsValidObject == false) return null;
            Document doc = fiDownstreamModel.Document;
            var info = ElementInfo.GetElementInfoReadOnly(fiDownstreamModel);
            List<FamilyInstance> result = new List<FamilyInstance>();
            foreach (ElementId id in info.GetIdList("OL_Device"))
            {
                if (doc.GetElement(id) is FamilyInstance fiDown == false ||
                    fiDown.IsValidObject == false) continue;
                result.Add(fiDown);
            }

            return result;
        }

        /// <summary>
        /// Both diagram instances are traced back to their model devices. Each model device's
        /// "OL_Device" entries are grouped by owner view, keeping only the first valid instance per
        /// view. The result pairs upstream and downstream instances only for views that contain
        /// both. The method returns null for null or invalid input.
        /// </summary>
        private static List<Tuple<FamilyInstance, FamilyInstance>> GetUpstream_DownstreamOLDPair_AllView(FamilyInstance fiUpstreamOLD,
                                                                                                          FamilyInstance fiDownstreamOLD)
        {
            if (fiUpstreamOLD == null ||
                fiUpstreamOLD.IsValidObject == false ||
                fiDownstreamOLD == null ||
                fiDownstreamOLD.IsValidObject == false) return null;

            Document doc = fiUpstreamOLD.Document;

            FamilyInstance fiUpstreamModel = DeviceModelFromOneLine(fiUpstreamOLD);
            var infoUpModel = ElementInfo.GetElementInfoReadOnly(fiUpstreamModel);
            IDictionary<ElementId, FamilyInstance> upstreamDic = new Dictionary<ElementId, FamilyInstance>();
            foreach (ElementId id in infoUpModel.GetIdList("OL_Device"))
            {
                if (doc.GetElement(id) is FamilyInstance fi == false ||
                    fi.IsValidObject == false) continue;
                // Only the first instance found in each view is kept, and later ones in the same
                // view are ignored.
                if (upstreamDic.ContainsKey(fi.OwnerViewId)) continue;
                upstreamDic[fi.OwnerViewId] = fi;
            }

            FamilyInstance fiDownstreamModel = DeviceModelFromOneLine(fiDownstreamOLD);
            var infoDownModel = ElementInfo.GetElementInfoReadOnly(fiDownstreamModel);
            IDictionary<ElementId, FamilyInstance> downstreamDic = new Dictionary<ElementId, FamilyInstance>();
            foreach (ElementId id in infoDownModel.GetIdList("OL_Device"))
            {
                if (doc.GetElement(id) is FamilyInstance fi == false ||
                    fi.IsValidObject == false) continue;
                if (downstreamDic.ContainsKey(fi.OwnerViewId)) continue;
                downstreamDic[fi.OwnerViewId] = fi;
            }

            List<Tuple<FamilyInstance, FamilyInstance>> result = new List<Tuple<FamilyInstance, FamilyInstance>>();
            foreach (var item in upstreamDic)
            {
                ElementId idView = item.Key;
                if (downstreamDic.ContainsKey(idView) == false) continue;
                Tuple<FamilyInstance, FamilyInstance> syncpair = new Tuple<FamilyInstance, FamilyInstance>(upstreamDic[idView], downstreamDic[idView]);
                result.Add(syncpair);
            }

            return result;
        }

        public static void ConnectUI(UIDocument uidoc,
                                     string commandName)
        {
            ConnectUI_Impl(uidoc, commandName);
        }

        /// <summary>
        /// Every writable parameter whose GUID is in DMP.all_Guid_List is cleared by storage type:
        /// integers and doubles to zero and strings to empty. ElementId parameters are left as they
        /// are, and Parameter.Set needs an open transaction.
        /// </summary>
        public static void ResetData(Element oneLineDetail)
        {
            foreach (Guid id in DMP.all_Guid_List)
            {
                Parameter p = null;
                p = oneLineDetail.get_Parameter(id);
                if (p != null && !p.IsReadOnly)
                {
                    if (p.StorageType == StorageType.Integer)
                    {
                        p.Set(0);
                    }
                    else if (p.StorageType == StorageType.Double)
                    {
                        p.Set(0.0);
                    }
                    else if (p.StorageType == StorageType.String)
                    {
                        p.Set("");
                    }
                }
            }
        }

        /// <summary>
        /// Writable parameters are matched on the copy in different ways. Shared ones are matched
        /// by GUID, other non-built-in ones by definition and then by name, and built-in ones by
        /// BuiltInParameter. Each value is read from the source according to the target's storage
        /// type, and targets that are missing or read-only are skipped. Parameter.Set needs an open
        /// transaction.
        /// </summary>
        public static void CopyData(FamilyInstance original,
                                    FamilyInstance copy)
        {
            foreach (Parameter p1 in original.Parameters)
            {
                if (!p1.IsReadOnly)
                {
                    Definition definition = p1.Definition;
                    if (definition is InternalDefinition internalDefinition)
                    {
                        Parameter p2 = null;
                        if (internalDefinition.BuiltInParameter == BuiltInParameter.INVALID)
                        {
                            if (p1.IsShared)
                            {
                                p2 = copy.get_Parameter(p1.GUID);
                            }
                            else
                            {
                                p2 = copy.get_Parameter(definition);
                                if (p2 == null)
                                {
                                    if (copy.ParametersMap.Contains(definition.Name))
                                    {
                                        p2 = copy.ParametersMap[definition.Name];
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (internalDefinition.BuiltInParameter == BuiltInParameter.ELEM_PARTITION_PARAM
                                || internalDefinition.BuiltInParameter == BuiltInParameter.ELEM_TYPE_PARAM)
                            {
                                // If this is ELEM_PARTITION_PARAM, we shouldn't update it, as it is a system parameter that is handled differently.
                                // If this is ELEM_TYPE_PARAM, FamilyInstance is not actually the instance, it is the type. We shouldn't update it.
                                continue;
                            }
                            p2 = copy.get_Parameter(internalDefinition.BuiltInParameter);
                        }

                        if (p2 != null && !p2.IsReadOnly)
                        {
                            if (p2.StorageType == StorageType.Integer)
                            {
                                p2.Set(p1.AsInteger());
                            }
                            else if (p2.StorageType == StorageType.Double)
                            {
                                p2.Set(p1.AsDouble());
                            }
                            else if (p2.StorageType == StorageType.String)
                            {
                                p2.Set(p1.AsString());
                            }
                            else if (p2.StorageType == StorageType.ElementId)
                            {
                                p2.Set(p1.AsElementId());
                            }
                        }
                    }
                }
            }

            // Phases and the stored element info are copied after the parameters.
            copy.CreatedPhaseId = original.CreatedPhaseId;
            copy.DemolishedPhaseId = original.DemolishedPhaseId;
            ElementInfo.Copy(original, copy);
        }

        public static void TransferDataFromEquipment(FamilyInstance fiModel)
        {
            TransferDataFromEquipmentImpl(fiModel);
        }

        /// <summary>
        /// Panels are handled in the order that OrderPanels returns. Each panel's own data is
        /// transferred before its transaction opens. Then every non-panel family instance on the
        /// panel's assigned circuits pushes its data to each diagram device listed under
        /// "OL_Device", in one transaction per panel.
        /// </summary>
        public static void UpdatePanelAndConnectedDeviceData(FamilyInstance fiStartingPanel)
        {
            List<FamilyInstance> panels = DistributionEquipmentShared.OrderPanels(fiStartingPanel);
            foreach (FamilyInstance fiPanel in panels)
            {
                TransferDataFromEquipment(fiPanel);

                using (Transaction t = new Transaction(fiStartingPanel.Document, "trans"))
                {
                    t.Start();
                    MEPModel model = fiPanel.MEPModel;
                    if (model != null)
                    {
                        foreach (ElectricalSystem es in model.GetAssignedElectricalSystems())
                        {
                            foreach (Element e in Circuit.ElectricalSystem_Elements(es))
                            {
                                // The panel itself and any other panels on the circuit are
                                // skipped, so only connected load devices are updated here.
                                if (e is FamilyInstance fi &&
                                    fi.Id != fiPanel.Id &&
                                    DistributionEquipment.IsPanel(fi) == false)
                                {
                                    var info = ElementInfo.GetFamilyInstanceInfo(fi);
                                    foreach (ElementId id in info.GetIdList("OL_Device"))
                                    {
                                        Element oldev = fiPanel.Document.GetElement(id);
                                        if (oldev is FamilyInstance fiDev)
                                        {
                                            OneLineDiagram.TransferData(fi, oldev, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    t.Commit();
                }
            }
        }
    }
}
