/*
 * Four interactive commands edit one-line diagram feeder segments, where each segment is a family
 * instance whose endpoints come from its placement, rotation and a length parameter. A swap
 * exchanges two parallel segments on different circuits, then walks each circuit forward and
 * backward, swapping neighbouring pairs while the two chains still cross. A fillet trims or
 * extends two selected segments to their intersection and then puts the symbol location and the
 * dependent tag heads back in place. An align command and an offset command move repeatedly picked
 * segments perpendicular to a reference segment, either onto its line or at growing distances from
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;

using ZallaNix.Utilities.Extensions;


namespace ZallaNix
{
    static public partial class OneLineDiagram
    {
        /// <summary>
        /// Every edit is made inside one transaction group named by commandName. Both selections
        /// must yield readable endpoints; otherwise the command ends without a message.
        /// </summary>
        public static void FeederSegmentSwapImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            FamilyInstance fi0 = SelectOneLineBranchCircuit("Select first circuit segment to swap:", uidoc, "feeder");

            XYZ p00, p01;

            if(fi0 == null || fi0.IsValidObject == false || !GetFeederPoints(fi0, out p00, out p01))
                return;

            FamilyInstance fi1 = SelectOneLineBranchCircuit("Select second circuit segment to swap:", uidoc, "feeder");

            XYZ p10, p11;

            if (fi1 == null || fi1.IsValidObject == false || !GetFeederPoints(fi1, out p10, out p11))
                return;

            XYZ dir0 = p01 - p00;
            XYZ dir1 = p11 - p10;

            if (!DMUtil.VectorParallel(dir0, dir1))
            {
                DMUtil.MessageBox("Circuit segments are not parallel.");
                return;
            }

            // When the segments point in opposite directions (negative dot product), the second
            // segment's endpoints are exchanged so that p10→p11 runs the same way as p00→p01. The
            // neighbour lookups below pass the points of both circuits in the same order. Example:
            // dir0=(1,0,0) and dir1=(-1,0,0) give a dot product of −1, so p10 and p11 trade
            // places.
            if (dir0.DotProduct(dir1) < 0)
            {
                XYZ tem = p10;
                p10 = p11;
                p11 = tem;
            }

            // Each list holds the segments of one circuit. The neighbour lookups search these
            // lists, and the lists are not rebuilt after the swaps.
            List<FamilyInstance> circuit0 = FeederFromFeederSegment(fi0);
            List<FamilyInstance> circuit1 = FeederFromFeederSegment(fi1);

            // Membership is tested by element id against the first circuit only.
            foreach (FamilyInstance fi in circuit0)
            {
                if (fi.Id == fi1.Id)
                {
                    DMUtil.MessageBox("Segments are on the same circuit.\n\nThey cannot be swapped.");
                    return;
                }
            }


            using (var tg = new TransactionGroup(doc, commandName))
            {
                tg.StartIfModifiable(doc);

                // Neighbours are looked up from the original endpoints before any swap. The first
                // pair of lookups passes the points in p0→p1 order and the second pair passes them
                // reversed, which gives the starting candidates for the forward walk and the
                // backward walk.
                FamilyInstance neq0 = FindNextFeederNotParallel(circuit0, p00, p01, fi0.Id);
                FamilyInstance neq1 = FindNextFeederNotParallel(circuit1, p10, p11, fi1.Id);

                FamilyInstance pneq0 = FindNextFeederNotParallel(circuit0, p01, p00, fi0.Id);
                FamilyInstance pneq1 = FindNextFeederNotParallel(circuit1, p11, p10, fi1.Id);


                // In the forward walk, prev0 and prev1 hold the last pair that was swapped, and
                // neq0 and neq1 hold the candidates for the next swap.
                FamilyInstance prev0 = fi0;
                FamilyInstance prev1 = fi1;

                DoSwap(fi0, fi1, view);



                // Forward walk: each pass re-reads all endpoints because the previous DoSwap has
                // changed the elements. It then swaps the candidate pair and steps one segment
                // further along each circuit. The walk ends when either circuit runs out of
                // candidates or one of the checks below fails.
                while (neq0 != null && neq1 != null)
                {
                    XYZ prev0P0;
                    XYZ prev0P1;
                    XYZ prev1P0;
                    XYZ prev1P1;
                    XYZ next0P0;
                    XYZ next0P1;
                    XYZ next1P0;
                    XYZ next1P1;

                    if ( !GetFeederPoints(prev0, out prev0P0, out prev0P1) || !GetFeederPoints(prev1, out prev1P0, out prev1P1) 
                    || !GetFeederPoints(neq0, out next0P0, out next0P1) || !GetFeederPoints(neq1, out next1P0, out next1P1))
                    {
                        break;
                    }

                    XYZ dummy0;
                    XYZ dummy1;

                    // The walk continues only while at least one swapped segment meets the other
                    // circuit's candidate according to DMUtil.Inters. If neither pair meets, no
                    // more swaps are made in this direction.
                    if (!DMUtil.Inters(prev0P0, prev0P1, next1P0, next1P1, out dummy0)
                    && !DMUtil.Inters(prev1P0, prev1P1, next0P0, next0P1, out dummy1))
                    {
                        break;
                    }

                    FamilyInstance fi00;
                    FamilyInstance fi11;

                    // The candidate touches the previous segment at one end, and the following
                    // segment is searched from its other end. If next0P1 equals prev0P0, the
                    // shared end is next0P1, so the search starts at next0P0; otherwise it starts
                    // at next0P1.
                    if (DMUtil.Eq(next0P1, prev0P0))
                    {
                        fi00 = FindNextFeeder(circuit0, next0P0, neq0.Id);
                    }
                    else
                    {
                        fi00 = FindNextFeeder(circuit0, next0P1, neq0.Id);
                    }

                    if (DMUtil.Eq(next1P1, prev1P0))
                    {
                        fi11 = FindNextFeeder(circuit1, next1P0, neq1.Id);
                    }
                    else
                    {
                        fi11 = FindNextFeeder(circuit1, next1P1, neq1.Id);
                    }

                    DMElementInfo fii0 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(neq0);
                    DMElementInfo fii1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(neq1);

                    // Both circuits are checked together, so a failure on either side stops the
                    // walk for both circuits.
                    if ((fi00 == null && !fii0.GetBool("IsFirstSegmentFromUpstream")) || (fi11 == null && !fii1.GetBool("IsFirstSegmentFromUpstream")))
                    {
                        break;
                    }

                    DoSwap(neq0, neq1, view);

                    prev0 = neq0;
                    prev1 = neq1;

                    neq0 = fi00;
                    neq1 = fi11;
                }

                // Backward walk: the originally selected pair becomes the already-swapped
                // reference, and the segments before it, found earlier as pneq0 and pneq1, become
                // the first candidates. Here prev holds the candidates and neq holds the last
                // swapped pair, which is the reverse of the forward loop.
                neq0 = fi0;
                neq1 = fi1;

                prev0 = pneq0;
                prev1 = pneq1;



                while (prev0 != null && prev1 != null)
                {
                    XYZ prev0P0;
                    XYZ prev0P1;
                    XYZ prev1P0;
                    XYZ prev1P1;
                    XYZ next0P0;
                    XYZ next0P1;
                    XYZ next1P0;
                    XYZ next1P1;

                    if (!GetFeederPoints(prev0, out prev0P0, out prev0P1) || !GetFeederPoints(prev1, out prev1P0, out prev1P1) 
                        || !GetFeederPoints(neq0, out next0P0, out next0P1) || !GetFeederPoints(neq1, out next1P0, out next1P1))
                    {
                        break;
                    }

                    XYZ dummy0;
                    XYZ dummy1;

                    // This is the same crossing test as in the forward walk. Here each unswapped
                    // candidate in prev is tested against the other circuit's last swapped segment
                    // in neq.
                    if (!DMUtil.Inters(prev0P0, prev0P1, next1P0, next1P1, out dummy0)
                    && !DMUtil.Inters(prev1P0, prev1P1, next0P0, next0P1, out dummy1))
                    {
                        break;
                    }

                    // The earlier segment is searched from the candidate's end that is not shared
                    // with the last swapped segment. If next0P0 equals prev0P1, the search starts
                    // at prev0P0; otherwise it starts at prev0P1.
                    if (DMUtil.Eq(next0P0, prev0P1))
                    {
                        pneq0 = FindNextFeeder(circuit0, prev0P0, prev0.Id);
                    }
                    else
                    {
                        pneq0 = FindNextFeeder(circuit0, prev0P1, prev0.Id);
                    }

                    if (DMUtil.Eq(next1P0, prev1P1))
                    {
                        pneq1 = FindNextFeeder(circuit1, prev1P0, prev1.Id);
                    }
                    else
                    {
                        pneq1 = FindNextFeeder(circuit1, prev1P1, prev1.Id);
                    }

                    // A missing earlier segment ends the walk, unless the segment about to be
                    // swapped is the first one from upstream. In that case it is still swapped and
                    // the loop then stops on the null.
                    DMElementInfo fii0 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(prev0);
                    DMElementInfo fii1 = ElementInfo.GetOneLineInstanceElectricalSystemInfo(prev1);

                    if ((pneq0 == null && !fii0.GetBool("IsFirstSegmentFromUpstream")) || (pneq1 == null && !fii1.GetBool("IsFirstSegmentFromUpstream")))
                    {
                        break;
                    }

                    DoSwap(prev0, prev1, view);

                    neq0 = prev0;
                    neq1 = prev1;

                    prev0 = pneq0;
                    prev1 = pneq1;
                }

                tg.AssimilateIfStarted();
            }


            return;
        }

        /// <summary>
        /// Handles one pair of segments per round, each round in its own transaction group, until a
        /// selection or the point pick is cancelled. A missing length parameter or a missing
        /// intersection shows a message and restarts the round from the first selection.
        /// </summary>
        public static void FilletFeederImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            bool alive = true;

            while (alive)
            {
                FamilyInstance fi0 = SelectOneLineBranchCircuit("Select the first circuit segment to trim or extend:", uidoc, "feeder");

                if (fi0 == null || fi0.IsValidObject == false)
                    return;

                // The endpoints are rebuilt from the placement: p01 lies length0 along the
                // rotation from the insertion point p00. Example: p00=(0,0), rotation 0 and length
                // 10 give p01=(10,0).
                XYZ p00 = DMUtil.InsertionPoint(fi0);

                Parameter param = fi0.LookupParameter(SegmentLength);

                if (param == null)
                {
                    DMUtil.MessageBox("Error reading length of the first selected circuit from the Revit model.");
                    continue;
                }

                double length0 = param.AsDouble();
                double rot0 = DMUtil.GetRotation(fi0);
                XYZ p01 = DMUtil.Polar(p00, rot0, length0);

                // symd0 is the absolute position of the symbol along the segment. It is kept so
                // the symbol can be put back at the same spot after the start point moves, and it
                // stays null when the parameter is absent.
                Parameter sdparam = fi0.LookupParameter(SymbolLocation);

                XYZ symd0 = null;

                if (sdparam != null)
                    symd0 = DMUtil.Polar(p00, rot0, sdparam.AsDouble());

                // Tag heads are recorded before any change so they can be written back, or shifted
                // by a known amount, after the segment is moved or resized.
                List<Tuple<IndependentTag, XYZ>> tagd0 = new List<Tuple<IndependentTag, XYZ>>();
                {
                    ICollection<ElementId> dps = fi0.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)));

                    foreach (var dp in dps)
                    {
                        IndependentTag itag = doc.GetElement(dp) as IndependentTag;

                        if (itag != null)
                        {
                            tagd0.Add(new Tuple<IndependentTag, XYZ>(itag, itag.TagHeadPosition));
                        }
                    }
                }

                uidoc.Selection.SetElementIds(new List<ElementId>());

                FamilyInstance fi1 = SelectOneLineBranchCircuit("Select the second circuit segment to trim or extend:", uidoc, "feeder");
                
                if (fi1 == null || fi1.IsValidObject == false)
                    return;

                XYZ p10 = DMUtil.InsertionPoint(fi1);

                param = fi1.LookupParameter(SegmentLength);
    
                if (param == null)
                {
                    DMUtil.MessageBox("Error reading length of the second selected circuit from the Revit model.");
                    continue;
                }

                double length1 = param.AsDouble();
                double rot1 = DMUtil.GetRotation(fi1);
                XYZ p11 = DMUtil.Polar(p10, rot1, length1);

                XYZ symd1 = null;

                Parameter sdparam1 = fi1.LookupParameter(SymbolLocation);

                if (sdparam1 != null)
                    symd1 = DMUtil.Polar(p10, rot1, sdparam1.AsDouble());

                List<Tuple<IndependentTag, XYZ>> tagd1 = new List<Tuple<IndependentTag, XYZ>>();
                {
                    ICollection<ElementId> dps = fi1.GetDependentElements(new ElementClassFilter(typeof(IndependentTag)));

                    foreach (var dp in dps)
                    {
                        IndependentTag itag = doc.GetElement(dp) as IndependentTag;

                        if (itag != null)
                        {
                            tagd1.Add(new Tuple<IndependentTag, XYZ>(itag, itag.TagHeadPosition));
                        }
                    }
                }

                XYZ intrp;

                // The intersection is taken between the two lines. DMUtil.OnLine below then
                // decides whether it falls inside a segment (trim) or beyond it (extend).
                if (!DMUtil.Inters(p00, p01, p10, p11, out intrp))
                {
                    DMUtil.MessageBox("Selected circuit segments do not intersect.");
                    continue;
                }

                using (var trg = new TransactionGroup(doc, commandName))
                {
                    trg.Start();

                    using (var trn = new Transaction(doc, commandName))
                    {
                        trn.Start();

                        bool trim0 = false;
                        bool trim1 = false;

                        // The intersection lies beyond segment 0, so the nearer end is extended to
                        // it. If p00 is nearer, the element is moved so its insertion point lands
                        // on intrp, the length becomes the distance from p01, and the symbol
                        // offset is re-measured from the new start so the symbol stays where it
                        // was. Example: p00=(2,0), p01=(10,0), intrp=(0,0) give a move of (−2,0)
                        // and a length of 10.
                        if (!DMUtil.OnLine(p00, p01, intrp))
                        {
                            if (p00.DistanceTo(intrp) < p01.DistanceTo(intrp))
                            {
                                ElementTransformUtils.MoveElement(doc, fi0.Id, intrp - p00);
                                DMUtil.SetParam(fi0, SegmentLength, p01.DistanceTo(intrp));

                                if (sdparam != null && symd0 != null)
                                {
                                    SetSymbolLocation(fi0, intrp.DistanceTo(symd0), trn);
                                }
                            }
                            else
                            {
                                DMUtil.SetParam(fi0, SegmentLength, p00.DistanceTo(intrp));
                            }

                            // The move and resize are committed first, so the saved tag heads are
                            // written back in a separate, later transaction.
                            trn.Commit();
                            trn.Start();

                            foreach (var tag in tagd0)
                            {
                                tag.Item1.TagHeadPosition = tag.Item2;
                            }
                        }
                        else
                        {
                            // An intersection at an endpoint needs no change. One strictly inside
                            // the segment means a trim, and the side to keep is asked for after
                            // both segments are checked.
                            if (DMUtil.Eq(p00, intrp) || DMUtil.Eq(p01, intrp))
                            { } 
                            else
                            {
                                trim0 = true;
                            }
                        }

                        if (DMUtil.OnLine(p10, p11, intrp) == false)
                        {
                            if (p10.DistanceTo(intrp) < p11.DistanceTo(intrp))
                            {
                                ElementTransformUtils.MoveElement(doc, fi1.Id, intrp - p10);
                                DMUtil.SetParam(fi1, SegmentLength, p11.DistanceTo(intrp));

                                if (sdparam1 != null && symd1 != null)
                                {
                                    SetSymbolLocation(fi1, intrp.DistanceTo(symd1), trn);
                                }

                            }
                            else
                            {
                                DMUtil.SetParam(fi1, SegmentLength, p10.DistanceTo(intrp));
                            }

                            trn.Commit();
                            trn.Start();

                            foreach (var tag in tagd1)
                            {
                                tag.Item1.TagHeadPosition = tag.Item2;
                            }
                        }
                        else
                        {
                            if (DMUtil.Eq(p10, intrp) || DMUtil.Eq(p11, intrp))
                            { }
                            else
                            {
                                trim1 = true;
                            }
                        }

                        // Extensions are complete at this point; trims still need the user's
                        // point.
                        trn.Commit();

                        if (trim0 || trim1)
                        {
                            XYZ p2 = null;

                            try
                            {
                                // Cancelling here rolls back the whole group, including any
                                // extension made above, and leaves the outer loop, which ends the
                                // command.
                                p2 = uidoc.Selection.PickPoint("Specify point on inside of corner made by circuit segments:");
                            }
                            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                            {
                                trg.RollBack();
                                break;
                            }

                            trn.Start();

                            if (trim0)
                            {
                                // A positive dot product means the picked point lies on the p00
                                // side of the intersection, so the p00→intrp part is kept and the
                                // length becomes p00 to intrp. Example: p00=(0,0), p01=(10,0),
                                // intrp=(4,0), p2=(2,1): (−2,1)·(−4,0)=8>0, so the new length is
                                // 4.
                                var dotProd0a = (p2 - intrp).DotProduct(p00 - intrp);

                                if (dotProd0a > 0)
                                {
                                    DMUtil.SetParam(fi0, SegmentLength, p00.DistanceTo(intrp));

                                    if (sdparam != null && symd0 != null)
                                    {
                                        // A symbol on the kept side stays put. A symbol on the
                                        // cut-off side is moved back toward p00 by the removed
                                        // length, p01 to intrp, and goes to the midpoint of the
                                        // new length if that lands off the segment. Example
                                        // continued: a symbol at 7 moves back 6 to position 1, so
                                        // the offset is 1.
                                        var dotProd0b = (symd0 - intrp).DotProduct(p00 - intrp);

                                        if (dotProd0b > 0)
                                        {
                                            // do nothing
                                        }
                                        else
                                        {
                                            XYZ point = DMUtil.Polar(symd0, rot0 + Math.PI, p01.DistanceTo(intrp));

                                            if (DMUtil.OnLine(p00, p01, point))
                                            {
                                                SetSymbolLocation(fi0, p00.DistanceTo(point), trn);
                                            }
                                            else
                                            {
                                                SetSymbolLocation(fi0, p00.DistanceTo(intrp) * .5, trn);
                                            }
                                        }
                                    }

                                    trn.Commit();
                                    trn.Start();

                                    foreach (var tag in tagd0)
                                    {
                                        // Tags on the kept side return to their saved heads, and
                                        // the others move toward p00 by the removed length.
                                        if ((tag.Item2 - intrp).DotProduct(p00 - intrp) > 0)
                                        {
                                            tag.Item1.TagHeadPosition = tag.Item2;
                                        }
                                        else
                                        {
                                            tag.Item1.TagHeadPosition = DMUtil.Polar(tag.Item2, rot0 + Math.PI, p01.DistanceTo(intrp));
                                        }
                                    }
                                }
                                else
                                {
                                    // Otherwise the intrp→p01 part is kept: the element is moved
                                    // so its start is at intrp, and the length becomes p01 to
                                    // intrp. Example: intrp=(4,0) and p01=(10,0) give a move of
                                    // (4,0) and a length of 6.
                                    ElementTransformUtils.MoveElement(doc, fi0.Id, intrp - p00);
                                    DMUtil.SetParam(fi0, SegmentLength, p01.DistanceTo(intrp));

                                    if (sdparam != null && symd0 != null)
                                    {
                                        // A symbol on the cut-off p00 side is shifted forward by
                                        // the removed length, p00 to intrp, and falls back to the
                                        // midpoint if that leaves the segment. A symbol on the
                                        // kept side keeps its absolute position, so its offset is
                                        // re-measured from intrp.
                                        var dotProd0b = (symd0 - intrp).DotProduct(p00 - intrp);

                                        if (dotProd0b > 0)
                                        {
                                            XYZ point = DMUtil.Polar(symd0, rot0, p00.DistanceTo(intrp));

                                            if (DMUtil.OnLine(p00, p01, point))
                                            {
                                                SetSymbolLocation(fi0, intrp.DistanceTo(point), trn);
                                            }
                                            else
                                            {
                                                SetSymbolLocation(fi0, p01.DistanceTo(intrp) * .5, trn);
                                            }
                                        }
                                        else
                                        {
                                            SetSymbolLocation(fi0, intrp.DistanceTo(symd0), trn);
                                        }
                                    }

                                    trn.Commit();
                                    trn.Start();

                                    foreach (var tag in tagd0)
                                    {
                                        // Tags on the removed side shift forward by the same
                                        // amount as the symbol, and the rest return to their saved
                                        // heads.
                                        if ((tag.Item2 - intrp).DotProduct(p00 - intrp) > 0)
                                        {
                                            tag.Item1.TagHeadPosition = DMUtil.Polar(tag.Item2, rot0, p00.DistanceTo(intrp));
                                        }
                                        else
                                        {
                                            tag.Item1.TagHeadPosition = tag.Item2;
                                        }
                                    }
                                }
                            }

                            // The second segment follows the same rules, measured against p10,
                            // p11, rot1 and tagd1.
                            if (trim1)
                            {
                                var dotProd1a = (p2 - intrp).DotProduct(p10 - intrp);

                                if (dotProd1a > 0)
                                {
                                    DMUtil.SetParam(fi1, SegmentLength, p10.DistanceTo(intrp));

                                    if (sdparam1 != null && symd1 != null)
                                    {
                                        var dotProd1b = (symd1 - intrp).DotProduct(p10 - intrp);

                                        if (dotProd1b > 0)
                                        {
                                            // do nothing
                                        }
                                        else
                                        {
                                            XYZ point = DMUtil.Polar(symd1, rot1 + Math.PI, p11.DistanceTo(intrp));

                                            if (DMUtil.OnLine(p10, p11, point))
                                            {
                                                SetSymbolLocation(fi1, p10.DistanceTo(point), trn);
                                            }
                                            else
                                            {
                                                SetSymbolLocation(fi1, p10.DistanceTo(intrp) * .5, trn);
                                            }
                                        }
                                    }

                                    trn.Commit();
                                    trn.Start();

                                    foreach (var tag in tagd1)
                                    {
                                        if ((tag.Item2 - intrp).DotProduct(p10 - intrp) > 0)
                                        {
                                            tag.Item1.TagHeadPosition = tag.Item2;
                                        }
                                        else
                                        {
                                            tag.Item1.TagHeadPosition = DMUtil.Polar(tag.Item2, rot1 + Math.PI, p11.DistanceTo(intrp));
                                        }
                                    }
                                }
                                else
                                {
                                    ElementTransformUtils.MoveElement(doc, fi1.Id, intrp - p10);
                                    DMUtil.SetParam(fi1, SegmentLength, p11.DistanceTo(intrp));

                                    if (sdparam1 != null && symd1 != null)
                                    {
                                        var dotProd1b = (symd1 - intrp).DotProduct(p10 - intrp);

                                        if (dotProd1b > 0)
                                        {
                                            XYZ point = DMUtil.Polar(symd1, rot1, p10.DistanceTo(intrp));

                                            if (DMUtil.OnLine(p10, p11, point))
                                            {
                                                SetSymbolLocation(fi1, intrp.DistanceTo(point), trn);
                                            }
                                            else
                                            {
                                                SetSymbolLocation(fi1, p11.DistanceTo(intrp) * .5, trn);
                                            }
                                        }
                                        else
                                        {
                                            SetSymbolLocation(fi1, intrp.DistanceTo(symd1), trn);
                                        }
                                    }

                                    trn.Commit();
                                    trn.Start();

                                    foreach (var tag in tagd1)
                                    {
                                        if ((tag.Item2 - intrp).DotProduct(p10 - intrp) > 0)
                                        {
                                            tag.Item1.TagHeadPosition = DMUtil.Polar(tag.Item2, rot1, p10.DistanceTo(intrp));
                                        }
                                        else
                                        {
                                            tag.Item1.TagHeadPosition = tag.Item2;
                                        }
                                    }
                                }
                            }

                            trn.Commit();

                        }
                    }

                    // Each round's changes are merged into one undo entry.
                    trg.Assimilate();
                }
            }

            return;
        }

        /// <summary>
        /// Moves every segment picked after the reference perpendicularly onto the reference's
        /// line, one transaction group per move, until a selection is cancelled.
        /// </summary>
        public static void FeederSegmentAlignImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            FamilyInstance fi0 = SelectOneLineBranchCircuit("Select circuit segment in correct location:", uidoc, "feeder");

            if (fi0 == null || fi0.IsValidObject == false)
                return;

            if (!GetFeederPoints(fi0, out XYZ point00, out XYZ point01))
            {
                return;
            }

            while (true)
            {
                FamilyInstance fi1 = SelectOneLineBranchCircuit("Select circuit segment to align with first segment:", uidoc, "feeder");

                if (fi1 == null || fi1.IsValidObject == false)
                    return;

                if (!GetFeederPoints(fi1, out XYZ point10, out XYZ point11))
                {
                    continue;
                }

                // Only parallel segments are aligned. A non-parallel pick shows a message, and the
                // prompt repeats with the same reference.
                if (!DMUtil.LinesParallel(point00, point01, point10, point11))
                {
                    DMUtil.MessageBox("Circuit segments are not parallel.");
                    continue;
                }

                // cut intersect1 with perpendicular to "00 -> 01" at "10"

                if (!DMUtil.Inters(point00, point01, point10, DMUtil.Polar(point10, DMUtil.Angle(point00, point01) + .5 * Math.PI, 12.0), out XYZ cut))
                {
                    // The perpendicular is a 12-unit line from point10 at the reference angle plus
                    // a quarter turn, and only its direction affects the line intersection. cut −
                    // point10 is then the perpendicular move; if the lines do not meet, the prompt
                    // repeats silently. Example: a reference along x at y=0 and point10=(5,3) give
                    // cut=(5,0) and a move of (0,−3).
                    continue;
                }

                using (var trg = new TransactionGroup(doc, commandName))
                {
                    using (var trn = new Transaction(doc, "trans"))
                    {
                        trg.Start();
                        trn.Start();

                        // The move vector is passed together with the segment's current endpoints.
                        FeederOffset(fi1, point10, point11, cut - point10, view, true, trn);

                        trn.Commit();

                        trg.Assimilate();
                    }
                }
            }
        }

        /// <summary>
        /// Places each picked segment on a line parallel to the base segment: the first at one
        /// increment, the next at two, and so on. Cancelling any selection or the side pick ends
        /// the command.
        /// </summary>
        public static void FeederSegmentOffsetImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            // --get base cir

            FamilyInstance fi0 = SelectOneLineBranchCircuit("Select circuit segment in correct location:", uidoc, "feeder");

            if (fi0 == null || fi0.IsValidObject == false || !GetFeederPoints(fi0, out XYZ basepoint0, out XYZ basepoint1))
            {
                return;
            }

            DMElementInfo docinfo = ElementInfo.GetDocumentInfo(doc);

            // The step comes from the document setting, scaled for the view. A zero result falls
            // back to 0.3, scaled the same way.
            double increment = DMUtil.Dimscale(view, docinfo.GetDouble("OLD_feeder_offset_Fire"));

            if (increment == 0.0)
            {
                increment = DMUtil.Dimscale(view, 0.3);
            }
            
            double offset = increment;
            XYZ base_normalized_vector = new XYZ();

             // direction to offset (normal to base cir)
            double ang = DMUtil.Angle(basepoint0, basepoint1) + (.5 * Math.PI);
      
            // select which side to offset
            bool init = false;
            // The side is asked for once, after the first segment to offset has been picked, and
            // all later segments go to the same side.
            XYZ inside_point = new XYZ();

            while (true)
            {
                FamilyInstance fi1 = SelectOneLineBranchCircuit("Select circuit segment to offset from first segment:", uidoc, "feeder");

                if (fi1 == null || fi1.IsValidObject == false)
                    return;

                if (init == false)
                {
                    try
                    {
                        inside_point = uidoc.Selection.PickPoint("Specify point on side of first segment to offset:");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        return;
                    }

                    // adjust ang
                    if ((inside_point - basepoint0).DotProduct(DMUtil.Polar(basepoint0, ang, 12.0) - basepoint0) < 0)
                    {
                        // A negative dot product means the picked point is on the other side of
                        // the base, so the normal is turned by half a turn.
                        ang -= Math.PI;
                    }

                    init = true;
                    // This is the unit normal pointing to the chosen side, built with Polar at a
                    // distance of 1.
                    base_normalized_vector = (DMUtil.Polar(basepoint0, ang, 1) - basepoint0);
                }

                // A segment without readable endpoints is skipped without a message and does not
                // use up an offset step.
                if(!GetFeederPoints(fi1, out XYZ test_curve_0, out XYZ test_curve_1))
                {
                    continue;
                }

                if (!DMUtil.LinesParallel(basepoint0, basepoint1, test_curve_0, test_curve_1))
                {
                    DMUtil.MessageBox("Circuit segments are not parallel.");
                    continue;
                }

                using (var trg = new TransactionGroup(doc, commandName))
                {
                    using (var trn = new Transaction(doc, "trans"))
                    {
                        trg.Start();
                        trn.Start();

                        // The move is the projection onto the unit normal of (the target point on
                        // the offset line minus test_curve_0), so the segment moves only across
                        // the base line and never along it. Example: a base along x from (0,0),
                        // normal (0,1), offset 0.5 and test_curve_0=(3,2) give
                        // (−3,−1.5)·(0,1)=−1.5, a move of (0,−1.5), and a new line at y=0.5.
                        FeederOffset (fi1, test_curve_0, test_curve_1, base_normalized_vector * ((DMUtil.Polar(basepoint0, ang, offset) - test_curve_0).DotProduct(base_normalized_vector)), view, true, trn);

                        trn.Commit();

                        trg.Assimilate();
                    }
                }

                // The step grows only after a completed move, so skipped or rejected picks keep
                // the current distance.
                offset += increment;
            };
        }
    }
}
