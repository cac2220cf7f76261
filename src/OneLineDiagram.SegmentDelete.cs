/*
 * Deletes a picked feeder segment from a one-line diagram and reconnects the segments on either
 * side so the feeder path stays joined. The segment's two endpoints are read, and the neighbouring
 * segment at each end is looked up in the same feeder list. The number of neighbours found (none,
 * one or two) picks one of three branches. With two neighbours, more checks decide which segments
 * are extended, moved sideways, re-angled or merged: parallel tests, the neighbours' own far
 * neighbours, line intersections and user dialogs. When the picked segment is not a default
 * segment, a dialog decides whether it is removed or kept and reused as a piece of the rebuilt
 * path. All edits run in one transaction inside a transaction group that is assimilated at the
 * end.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Naming used throughout: fr and to are the selected segment's start and end, fa is the
        /// neighbour at fr and fb the neighbour at to, and fa0 and fb3 are the neighbours at the
        /// far ends of fa and fb. After the orientation swaps in the two-neighbour branch, the path
        /// reads fa1, fa2 (at fr), the selected segment, fb1 (at to), fb2. Dialog results decide
        /// between cancelling, keeping and reusing the segment, and how parallel leftovers are
        /// joined.
        /// </summary>
        public static void FeederSegmentDeleteImpl(UIDocument uidoc, string commandName)
        {
            var doc = uidoc.Document;
            // The view is used only for its id when labels are copied and when segments are offset
            // sideways.
            var view = doc.ActiveView;

            // Select circuit segment to alter.
            var feederSegment = SelectOneLineBranchCircuit("Select circuit segment to delete:", uidoc, "feeder");
            // Nothing usable was picked, so the method exits before any transaction is opened and
            // the document is untouched.
            if (feederSegment == null || !feederSegment.IsValidObject)
                return;

            // fr receives the start point and to the end point of the selected segment; if they
            // cannot be read, the method exits without changes.
            if (!GetFeederPoints(feederSegment, out var fr, out var to))
                return;

            // This list is the pool that every FindNextFeeder lookup below searches, including the
            // later lookups for fa0 and fb3.
            var feederList = FeederFromFeederSegment(feederSegment);

            // fa is searched for at fr and fb at to, each time passing the selected segment's id.
            // A null result is what the branches below treat as having no neighbour at that end.
            var fa = FindNextFeeder(feederList, fr, feederSegment.Id);
            var fb = FindNextFeeder(feederList, to, feederSegment.Id);

            // Both are declared with using, so they are disposed when the method leaves. Any
            // return before the Commit at the end therefore keeps nothing this method changed.
            using var transGroup = new TransactionGroup(doc, commandName);
            using var trans = new Transaction(doc, "trans");

            // The group is started before the transaction so that the transaction belongs to it
            // and can be merged by Assimilate at the end.
            transGroup.Start();
            trans.Start();

            // Read before any deletion, since the selected segment may be removed below. It is
            // only consulted for its IsFirstSegmentFromUpstream flag in the one-neighbour branch.
            var oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feederSegment);

            // An isolated segment has nothing to reconnect, so it is simply deleted.
            if (fa == null && fb == null)
            {
                // No other branches, delete circuit segment.
                doc.Delete(feederSegment.Id);
            }
            else if (fa == null || fb == null)
            {
                // Insert new segment(s) between first/last point of selected circuit segment.

                bool deleteGraphic = false;

                // A segment that GetIsDefaultSegment reports as not default is the one the dialog
                // describes as containing a graphic. A result of 0 returns before anything has
                // been deleted or moved. A result of 1 sets deleteGraphic, which keeps the
                // selected segment and reuses it as a shortened piece. Any other result removes
                // it.
                if (!GetIsDefaultSegment(feederSegment))
                {
                    int res = DMUtil.DoTaskDialog("Selected segment contains a graphic.", "", "Keep graphic", "Delete graphic", 1, true);
                    if (res == 0) return;
                    if (res == 1) deleteGraphic = true;
                }

                // In the removal path, the upstream marker is passed to the one surviving
                // neighbour before the selected segment is deleted, so the path still has a
                // segment flagged as first from upstream.
                if (!deleteGraphic)
                {
                    //alter the info on the element graphic
                    if (oneLineInfo.GetBool("IsFirstSegmentFromUpstream"))
                    {
                        DMElementInfo graphicInfo;

                        // In this branch exactly one of fa and fb is set, so the flag goes to
                        // whichever neighbour exists.
                        if (fa != null) graphicInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fa);
                        else if (fb != null) graphicInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fb);
                        else return;

                        graphicInfo.SetBool("IsFirstSegmentFromUpstream", true);
                        graphicInfo.SaveDuringTransaction();
                    }

                    // Deleted only in the removal path. When deleteGraphic is set, the segment
                    // stays and is shrunk below to share the span with its neighbour.
                    doc.Delete(feederSegment.Id);
                }

                // fa meets the selected segment at fr. fa is stretched over the freed span towards
                // to, or, when reusing, the two split that span at a midpoint.
                if (fa != null)
                {
                    if (GetFeederPoints(fa, out var pta, out var ptb))
                    {
                        // Equality with fr means fa's end touches the selected start, so fa's end
                        // is what moves. Otherwise fa's start lies at fr, its far end is ptb, and
                        // its start is moved instead.
                        if (DMUtil.Eq(ptb, fr))
                        {
                            var newPoint = to;
                            if (deleteGraphic)
                            {
                                // Create a new point midway between first and last points.
                                var mid = (pta + to) * 0.5; // mid-point
                                // Example: with pta at (0,0) and to at (10,0), mid is (5,0). The
                                // selected segment then runs from (5,0) to to and fa ends at
                                // (5,0), so the two halve the span from fa's far end to to.
                                SetSegmentStart(feederSegment, mid, trans);
                                newPoint = mid;
                            }
                            SetSegmentEnd(fa, newPoint, trans);
                        }
                        else
                        {
                            var newPoint = to;
                            if (deleteGraphic)
                            {
                                // Create a new point midway between first and last points.
                                var mid = (ptb + to) * 0.5; // mid-point
                                SetSegmentStart(feederSegment, mid, trans);
                                newPoint = mid;
                            }
                            // Here fa's far end is ptb, so the midpoint is taken between ptb and
                            // to, and fa's start is moved to it or all the way to to.
                            SetSegmentStart(fa, newPoint, trans);
                        }
                    }
                }
                else if (fb != null)
                {
                    // fb meets the selected segment at to, and it is stretched back towards fr or
                    // shares that span at a midpoint when reusing.
                    if (GetFeederPoints(fb, out var pta, out var ptb))
                    {
                        // Equality with to means fb's end touches the selected end, so fb's end
                        // moves. Otherwise fb's start lies at to and is moved instead.
                        if (DMUtil.Eq(ptb, to))
                        {
                            var newPoint = fr;
                            if (deleteGraphic)
                            {
                                // Create a new point midway between first and last points.
                                var mid = (pta + fr) * 0.5; // mid-point
                                // The selected segment keeps fr as its start and ends at mid,
                                // while fb is cut so that it meets it at mid.
                                SetSegmentEnd(feederSegment, mid, trans);
                                newPoint = mid;
                            }
                            SetSegmentEnd(fb, newPoint, trans);
                        }
                        else
                        {
                            var newPoint = fr;
                            if (deleteGraphic)
                            {
                                // Create a new point midway between first and last points.
                                var mid = (ptb + fr) * 0.5; // mid-point
                                // With fb's far end at ptb, the midpoint lies between ptb and fr.
                                SetSegmentEnd(feederSegment, mid, trans);
                                newPoint = mid;
                            }
                            SetSegmentStart(fb, newPoint, trans);
                        }
                    }
                }
            }
            else
            {
                // Make any necessary changes to remaining circuit(s) and delete circuit segment.

                if (GetFeederPoints(fa, out var fa1, out var fa2)
                    && GetFeederPoints(fb, out var fb1, out var fb2))
                {
                    // After this swap, fa2 is the end of fa that touches fr and fa1 is its far
                    // end. Example: fa read as (4,0),(0,0) with fr at (4,0) becomes fa1 (0,0), fa2
                    // (4,0).
                    if (DMUtil.Eq(fa1, fr)) { var t = fa1; fa1 = fa2; fa2 = t; }
                    // After this swap, fb1 is the end of fb that touches to and fb2 is its far
                    // end, so the path runs fa1, fa2, to, fb2.
                    if (DMUtil.Eq(fb2, to)) { var t = fb1; fb1 = fb2; fb2 = t; }

                    // When the selected segment is parallel to fa, fa is stretched from its far
                    // end to to, absorbing the selected span. This path asks nothing about a
                    // graphic and always deletes the selected segment.
                    if (DMUtil.LinesParallel(fr, to, fa1, fa2))
                    {
                        SetSegmentPoints(fa, fa1, to, trans);
                        doc.Delete(feederSegment.Id);
                    }
                    else if (DMUtil.LinesParallel(fr, to, fb1, fb2))
                    {
                        // The same for fb: its start moves back to fr and fb covers the selected
                        // span.
                        SetSegmentPoints(fb, fr, fb2, trans);
                        doc.Delete(feederSegment.Id);
                    }
                    else
                    {
                        // Neither neighbour lines up with the selected segment, so the corner must
                        // be rebuilt. Only now is the graphic question asked; cancelling returns
                        // before any change.
                        bool deleteGraphic = false;

                        if (!GetIsDefaultSegment(feederSegment))
                        {
                            int res = DMUtil.DoTaskDialog("Selected segment contains a graphic.", "", "Keep graphic", "Delete graphic", 1, true);
                            if (res == 0) return;
                            if (res == 1) deleteGraphic = true;
                        }

                        // fa0 is looked up at fa's far end fa1 and fb3 at fb's far end fb2. The id
                        // passed is the segment being searched from.
                        var fa0 = FindNextFeeder(feederList, fa1, fa.Id);
                        var fb3 = FindNextFeeder(feederList, fb2, fb.Id);

                        // In the removal path, the segment goes now. In the reuse path, every
                        // branch below repositions it instead.
                        if (!deleteGraphic)
                            doc.Delete(feederSegment.Id);

                        // fa0 exists and fa is a default segment. fa is dropped, and fa0 is
                        // extended to meet the line of fb so the corner moves to their crossing.
                        if (fa0 != null && GetIsDefaultSegment(fa))
                        {
                            if (GetFeederPoints(fa0, out var fa01, out var fa02))
                            {
                                // Orient fa0 so that fa02 is its end at fa1 and fa01 is its far
                                // end.
                                if (DMUtil.Eq(fa01, fa1)) { var t = fa01; fa01 = fa02; fa02 = t; }
                                // fx is where the line through fa0 meets the line through fb. A
                                // false result is handled as parallel lines in the dialog branch.
                                if (DMUtil.Inters(fa01, fa02, fb1, fb2, out var fx))
                                {
                                    // Move start of fa0, unless it will be zero length then delete it
                                    if (!fa01.IsAlmostEqualTo(fx))
                                    {
                                        SetSegmentPoints(fa0, fa01, fx, trans);
                                    }
                                    else
                                    {
                                        doc.Delete(fa0.Id);
                                    }

                                    // Reuse path: the selected segment takes the stretch from fx
                                    // towards fb2.
                                    if (deleteGraphic)
                                    {
                                        // Set fa end
                                        if (GetIsDefaultSegment(fb))
                                        {
                                            // A default fb is replaced completely by the selected
                                            // segment, which inherits fb's labels. Otherwise the
                                            // two split fx to fb2 at its midpoint; for example, fx
                                            // (10,0) and fb2 (10,6) give (10,3).
                                            SetSegmentPoints(feederSegment, fx, fb2, trans);
                                            CopySegmentLabels(fb, feederSegment, view.Id);
                                            doc.Delete(fb.Id);
                                        }
                                        else
                                        {
                                            var mid = (fx + fb2) * 0.5; // mid-point
                                            SetSegmentPoints(feederSegment, fx, mid, trans); // set end of fa
                                            SetSegmentPoints(fb, mid, fb2, trans); // set start of fb
                                        }
                                    }
                                    else
                                    {
                                        // Move start of fb, unless it will be zero length then delete fb
                                        if (!fb2.IsAlmostEqualTo(fx))
                                        {
                                            SetSegmentPoints(fb, fx, fb2, trans);
                                        }
                                        else
                                        {
                                            doc.Delete(fb.Id);
                                        }
                                    }

                                    // fa's labels move to fa0, which now carries fa's former run,
                                    // and then fa is deleted.
                                    CopySegmentLabels(fa, fa0, view.Id);
                                    doc.Delete(fa.Id);
                                }
                                else
                                {
                                    // Raised when fa0 and fb lie on parallel lines and no crossing
                                    // exists. The branches below handle results 1, 2 and 3; any
                                    // other result adds no further change here.
                                    int r = DMUtil.DoTaskDialog("Remaining segments are parallel.",
                                        "What do you want to do to adjust?\n1. Move first segment.\n2. Move last segment.",
                                        "Move first segment",
                                        "Move last segment",
                                        "Change segment angle",
                                        3, true);

                                    if (r == 1)
                                    {
                                        // Result 1 keeps fb in place and moves fa0. fa is removed
                                        // first, with its labels copied to fa0.
                                        CopySegmentLabels(fa, fa0, view.Id);
                                        doc.Delete(fa.Id);
                                        // pt is the offset from fa01 to a point one unit away at a
                                        // quarter turn from fa0's direction. move is the part of
                                        // fb1 - fa2 along pt. Example: pt (0,1) and fb1 - fa2 of
                                        // (3,4) give move (0,4), so fa0 shifts only sideways.
                                        var pt = DMUtil.Polar(fa01, DMUtil.Angle(fa01, fa02) + Math.PI * 0.5, 1.0) - fa01;
                                        var move = pt * pt.DotProduct(fb1 - fa2);
                                        FeederOffset(fa0, fa01, fa02, move, view, true, trans);
                                        // After the sideways shift, fa0's end is pulled to fb1 so
                                        // it joins fb directly.
                                        SetSegmentEnd(fa0, fb1, trans);

                                        if (deleteGraphic)
                                        {
                                            // Set fa end
                                            if (GetIsDefaultSegment(fb))
                                            {
                                                // Reuse path: a default fb is replaced by the
                                                // selected segment; otherwise the two share fb's
                                                // span split at its midpoint.
                                                SetSegmentPoints(feederSegment, fb1, fb2, trans);
                                                CopySegmentLabels(fb, feederSegment, view.Id);
                                                doc.Delete(fb.Id);
                                            }
                                            else
                                            {
                                                var mid = (fb1 + fb2) * 0.5; // mid-point
                                                SetSegmentPoints(feederSegment, fb1, mid, trans); // set end of fa
                                                SetSegmentPoints(fb, mid, fb2, trans); // set start of fb
                                            }
                                        }
                                    }
                                    else if (r == 2)
                                    {
                                        // Result 2 keeps fa0 in place and shifts fb sideways
                                        // instead. fa is still removed, with its labels copied to
                                        // fa0.
                                        CopySegmentLabels(fa, fa0, view.Id);
                                        doc.Delete(fa.Id);
                                        var pt = DMUtil.Polar(fb1, DMUtil.Angle(fb1, fb2) + Math.PI * 0.5, 1.0) - fb1;
                                        // The projection uses fa02 - fb1 and fb's quarter-turn
                                        // vector, so fb moves across its own line to reach fa0's
                                        // end.
                                        var move = pt * pt.DotProduct(fa02 - fb1);
                                        FeederOffset(fb, fb1, fb2, move, view, true, trans);

                                        if (deleteGraphic)
                                        {
                                            // Set fa end
                                            if (GetIsDefaultSegment(fb))
                                            {
                                                // These positions are fb's points read before the
                                                // offset plus move, which is where fb sits after
                                                // FeederOffset.
                                                SetSegmentPoints(feederSegment, fb1 + move, fb2 + move, trans);
                                                CopySegmentLabels(fb, feederSegment, view.Id);
                                                doc.Delete(fb.Id);
                                            }
                                            else
                                            {
                                                var mid = (fb1 + fb2) * 0.5 + move; // mid-point
                                                SetSegmentPoints(feederSegment, fb1 + move, mid, trans); // set end of fa
                                                SetSegmentPoints(fb, mid, fb2 + move, trans); // set start of fb
                                            }
                                        }
                                        else
                                        {
                                            // Removal path: fb's start is pulled to fa02 so it
                                            // meets the end of fa0.
                                            SetSegmentStart(fb, fa02, trans);
                                        }
                                    }
                                    else if (r == 3)
                                    {
                                        // Result 3 leaves fa0 and fb in place and re-aims fa from
                                        // its far end fa1 to to, bridging the gap at a new angle.
                                        if (deleteGraphic)
                                        {
                                            // Set fa end
                                            if (GetIsDefaultSegment(fb))
                                            {
                                                SetSegmentPoints(feederSegment, fb1, fb2, trans);
                                                CopySegmentLabels(fb, feederSegment, view.Id);
                                                doc.Delete(fb.Id);
                                            }
                                            else
                                            {
                                                var mid = (fb1 + fb2) * 0.5; // mid-point
                                                SetSegmentPoints(feederSegment, fb1, mid, trans); // set end of fa
                                                SetSegmentPoints(fb, mid, fb2, trans); // set start of fb
                                            }
                                        }
                                        // fa now ends exactly where fb (or the reused segment)
                                        // begins.
                                        SetSegmentPoints(fa, fa1, to, trans);
                                    }
                                }
                            }
                        }
                        else if (fb3 != null && GetIsDefaultSegment(fb))
                        {
                            if (GetFeederPoints(fb3, out var fb31, out var fb32))
                            {
                                // Orient fb3 so that fb31 is its end at fb2 and fb32 is its far
                                // end.
                                if (DMUtil.Eq(fb32, fb2)) { var t = fb31; fb31 = fb32; fb32 = t; }
                                // fx is where the line through fa meets the line through fb3.
                                if (DMUtil.Inters(fa1, fa2, fb31, fb32, out var fx))
                                {
                                    // Move start of fb3, unless it will be zero length then delete fb3
                                    if (!fb32.IsAlmostEqualTo(fx))
                                    {
                                        SetSegmentPoints(fb3, fx, fb32, trans);
                                    }
                                    else
                                    {
                                        doc.Delete(fb3.Id);
                                    }

                                    // Reuse path: the selected segment takes the stretch between
                                    // fa1 and fx, or shares it with fa.
                                    if (deleteGraphic)
                                    {
                                        // Set fa end
                                        if (GetIsDefaultSegment(fa))
                                        {
                                            // A default fa is replaced by the selected segment
                                            // running fa1 to fx, with fa's labels. Otherwise fa
                                            // keeps the first half and the selected segment the
                                            // second.
                                            SetSegmentPoints(feederSegment, fa1, fx, trans);
                                            CopySegmentLabels(fa, feederSegment, view.Id);
                                            doc.Delete(fa.Id);
                                        }
                                        else
                                        {
                                            var mid = (fa1 + fx) * 0.5; // mid-point
                                            SetSegmentPoints(fa, fa1, mid, trans); // set end of fa
                                            SetSegmentPoints(feederSegment, mid, fx, trans); // set start of fb
                                        }
                                    }
                                    else
                                    {
                                        // Move start of fb, unless it will be zero length then delete fb
                                        if (!fa1.IsAlmostEqualTo(fx))
                                        {
                                            // fa keeps its far end fa1 and now ends at fx. If fa1
                                            // already equals fx, fa would have zero length and is
                                            // deleted instead.
                                            SetSegmentPoints(fa, fa1, fx, trans);
                                        }
                                        else
                                        {
                                            doc.Delete(fa.Id);
                                        }
                                    }
                                    // fb's labels are copied onto fa before fb is removed, since
                                    // fb3 now covers fb's former run up to fx.
                                    CopySegmentLabels(fb, fa, view.Id);
                                    doc.Delete(fb.Id);
                                }
                                else
                                {
                                    // Raised when fa and fb3 are parallel; results 1 to 3 are
                                    // handled below.
                                    int r = DMUtil.DoTaskDialog("Remaining segments are parallel.",
                                        "What do you want to do to adjust?\n1. Move first segment.\n2. Move last segment.",
                                        "Move first segment",
                                        "Move last segment",
                                        "Change segment angle",
                                        3, true);

                                    if (r == 1)
                                    {
                                        // Result 1 removes fb, with its labels copied to fa, then
                                        // shifts fa sideways towards fb3.
                                        CopySegmentLabels(fb, fa, view.Id);
                                        doc.Delete(fb.Id);
                                        var pt = DMUtil.Polar(fa1, DMUtil.Angle(fa1, fa2) + Math.PI * 0.5, 1.0) - fa1;
                                        // This uses the same projection as the upstream case. Only
                                        // the part of fb31 - fa2 along the quarter-turn vector of
                                        // fa is kept, so fa shifts sideways and does not slide
                                        // along its own line.
                                        var move = pt * pt.DotProduct(fb31 - fa2);
                                        FeederOffset(fa, fa1, fa2, move, view, true, trans);

                                        if (deleteGraphic)
                                        {
                                            if (GetIsDefaultSegment(fa))
                                            {
                                                // These positions are fa's points before the offset
                                                // plus move, matching fa after FeederOffset.
                                                SetSegmentPoints(feederSegment, fa1 + move, fa2 + move, trans);
                                                CopySegmentLabels(fa, feederSegment, view.Id);
                                                doc.Delete(fa.Id);
                                            }
                                            else
                                            {
                                                var mid = (fa1 + fa2) * 0.5 + move; // mid-point
                                                SetSegmentPoints(fa, fa1 + move, mid, trans); // set end of fa
                                                SetSegmentPoints(feederSegment, mid, fa2 + move, trans); // set start of fb
                                            }
                                        }
                                        else
                                        {
                                            // Removal path: fa's end is pulled to fb31 so it meets
                                            // fb3.
                                            SetSegmentEnd(fa, fb31, trans);
                                        }
                                    }
                                    else if (r == 2)
                                    {
                                        // Result 2 removes fb and keeps fa in place; fb3 is
                                        // shifted sideways instead.
                                        CopySegmentLabels(fb, fa, view.Id);
                                        doc.Delete(fb.Id);
                                        var pt = DMUtil.Polar(fb31, DMUtil.Angle(fb31, fb32) + Math.PI * 0.5, 1.0) - fb31;
                                        // Only the part of fa2 - fb31 across fb3's direction is
                                        // applied, so fb3 moves onto fa's end without sliding
                                        // along itself.
                                        var move = pt * pt.DotProduct(fa2 - fb31);
                                        FeederOffset(fb3, fb31, fb32, move, view, true, trans);
                                        // After the shift, fb3's start is set to fa2 so the path
                                        // joins at fa's end.
                                        SetSegmentStart(fb3, fa2, trans);
                                        if (deleteGraphic)
                                        {
                                            // Set fa end
                                            if (GetIsDefaultSegment(fa))
                                            {
                                                // Reuse path: a default fa is replaced by the
                                                // selected segment over the same span; otherwise the
                                                // two split fa's span at its midpoint.
                                                SetSegmentPoints(feederSegment, fa1, fa2, trans);
                                                CopySegmentLabels(fa, feederSegment, view.Id);
                                                doc.Delete(fa.Id);
                                            }
                                            else
                                            {
                                                var mid = (fa1 + fa2) * 0.5; // mid-point
                                                SetSegmentPoints(fa, fa1, mid, trans); // set end of fa
                                                SetSegmentPoints(feederSegment, mid, fa2, trans); // set start of fb
                                            }
                                        }
                                    }
                                    else if (r == 3)
                                    {
                                        // Result 3 keeps fa and fb3 in place and re-aims fb from
                                        // fr to its far end fb2.
                                        if (deleteGraphic)
                                        {
                                            // Set fa end
                                            if (GetIsDefaultSegment(fa))
                                            {
                                                SetSegmentPoints(feederSegment, fa1, fa2, trans);
                                                CopySegmentLabels(fa, feederSegment, view.Id);
                                                doc.Delete(fa.Id);
                                            }
                                            else
                                            {
                                                var mid = (fa1 + fa2) * 0.5; // mid-point
                                                SetSegmentPoints(fa, fa1, mid, trans); // set end of fa
                                                SetSegmentPoints(feederSegment, mid, fa2, trans); // set start of fb
                                            }
                                        }
                                        // fb now starts at fr, where fa (or the reused segment)
                                        // ends.
                                        SetSegmentPoints(fb, fr, fb2, trans);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when neither earlier test held. With fa0 set, fa was not a
                            // default segment in the first test. Here fa0 is default, so fa takes
                            // over fa0's line and fa0 is removed.
                            if (fa0 != null && GetIsDefaultSegment(fa0))
                            {
                                if (GetFeederPoints(fa0, out var fa01, out var fa02))
                                {
                                    if (DMUtil.Eq(fa01, fa1)) { var t = fa01; fa01 = fa02; fa02 = t; }
                                    if (DMUtil.Inters(fa01, fa02, fb1, fb2, out var fx))
                                    {
                                        // fa now runs from fa0's far end fa01 to the crossing fx,
                                        // and fb starts at fx.
                                        SetSegmentPoints(fa, fa01, fx, trans);
                                        if (deleteGraphic)
                                        {
                                            // Reuse path: the selected segment and fb split fx to
                                            // fb2 at its midpoint.
                                            var mid = (fx + fb2) * 0.5; // mid-point
                                            SetSegmentPoints(feederSegment, fx, mid, trans);
                                            SetSegmentPoints(fb, mid, fb2, trans);
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fb, fx, fb2, trans);
                                        }
                                        // fa0's labels move to fa, which now carries fa0's run,
                                        // and then fa0 is deleted.
                                        CopySegmentLabels(fa0, fa, view.Id);
                                        doc.Delete(fa0.Id);
                                    }
                                    else
                                    {
                                        // Parallel lines: no dialog here; fa is re-aimed from fa1
                                        // to to, and the reuse path splits fb at its midpoint.
                                        SetSegmentPoints(fa, fa1, to, trans);
                                        if (deleteGraphic)
                                        {
                                            var mid = (fb1 + fb2) * 0.5; // mid-point
                                            SetSegmentPoints(feederSegment, fb1, mid, trans);
                                            SetSegmentPoints(fb, mid, fb2, trans);
                                        }
                                    }
                                }
                            }
                            else if (fb3 != null && GetIsDefaultSegment(fb3))
                            {
                                if (GetFeederPoints(fb3, out var fb31, out var fb32))
                                {
                                    if (DMUtil.Eq(fb32, fb2)) { var t = fb31; fb31 = fb32; fb32 = t; }
                                    if (DMUtil.Inters(fa1, fa2, fb31, fb32, out var fx))
                                    {
                                        if (deleteGraphic)
                                        {
                                            // Reuse path: fa and the selected segment split fa1 to
                                            // fx at its midpoint.
                                            var mid = (fa1 + fx) * 0.5; // mid-point
                                            SetSegmentPoints(fa, fa1, mid, trans);
                                            SetSegmentPoints(feederSegment, mid, fx, trans);
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fa, fa1, fx, trans);
                                        }
                                        // fb runs from the crossing fx to fb3's far end,
                                        // inheriting fb3's labels before fb3 is deleted.
                                        SetSegmentPoints(fb, fx, fb32, trans);
                                        CopySegmentLabels(fb3, fb, view.Id);
                                        doc.Delete(fb3.Id);
                                    }
                                    else
                                    {
                                        // Parallel lines: fb is stretched back to fr; the reuse
                                        // path first splits fa at its midpoint.
                                        if (deleteGraphic)
                                        {
                                            var mid = (fa1 + fa2) * 0.5; // mid-point
                                            SetSegmentPoints(fa, fa1, mid, trans);
                                            SetSegmentPoints(feederSegment, mid, fa2, trans);
                                        }
                                        SetSegmentPoints(fb, fr, fb2, trans); // Extend fb
                                    }
                                }
                            }
                            else
                            {
                                // Adjust upstream
                                if (fa0 != null && GetFeederPoints(fa0, out var fa01, out var fa02))
                                {
                                    if (DMUtil.Eq(fa01, fa1)) { var t = fa01; fa01 = fa02; fa02 = t; }
                                    if (DMUtil.Inters(fa01, fa02, fb1, fb2, out var fx))
                                    {
                                        // fm is halfway between the crossing and fb's far end. fa
                                        // moves onto the first half of fb's line. Example: fx
                                        // (10,0) and fb2 (10,6) give fm (10,3), so fa runs (10,0)
                                        // to (10,3) and fb (10,3) to (10,6).
                                        var fm = (fx + fb2) * 0.5;
                                        if (deleteGraphic)
                                        {
                                            // Reuse path: fa0 is also halved, so fa fills the
                                            // second half of fa0's line and the selected segment
                                            // the first half of fb's line.
                                            var fm0 = (fa01 + fx) * 0.5;
                                            SetSegmentPoints(fa0, fa01, fm0, trans);
                                            SetSegmentPoints(fa, fm0, fx, trans);
                                            SetSegmentPoints(feederSegment, fx, fm, trans);
                                            SetSegmentPoints(fb, fm, fb2, trans);
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fa0, fa01, fx, trans);
                                            SetSegmentPoints(fa, fx, fm, trans);
                                            SetSegmentPoints(fb, fm, fb2, trans);
                                        }
                                    }
                                    else
                                    {
                                        // Parallel lines: fa is re-aimed to to, or split with the
                                        // selected segment at the midpoint of fa1 and to.
                                        if (deleteGraphic)
                                        {
                                            var fm = (fa1 + to) * 0.5;
                                            SetSegmentPoints(fa, fa1, fm, trans);
                                            SetSegmentPoints(feederSegment, fm, to, trans);
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fa, fa1, to, trans);
                                        }
                                    }
                                }
                                else if (fb3 != null && GetFeederPoints(fb3, out var fb31, out var fb32))
                                {
                                    // Mirror of the upstream adjustment, orienting fb3 so fb31 is
                                    // its end at fb2.
                                    if (DMUtil.Eq(fb32, fb2)) { var t = fb31; fb31 = fb32; fb32 = t; }
                                    if (DMUtil.Inters(fa1, fa2, fb31, fb32, out var fx))
                                    {
                                        // fm is halfway between fa's far end and the crossing. fb
                                        // moves onto the second half of fa's line, and fb3 is
                                        // extended back to fx.
                                        var fm = (fa1 + fx) * 0.5;
                                        if (deleteGraphic)
                                        {
                                            var fm3 = (fx + fb32) * 0.5;
                                            SetSegmentPoints(fa, fa1, fm, trans);
                                            SetSegmentPoints(feederSegment, fm, fx, trans);
                                            SetSegmentPoints(fb, fx, fm3, trans);
                                            SetSegmentPoints(fb3, fm3, fb32, trans);
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fa, fa1, fm, trans);
                                            SetSegmentPoints(fb, fm, fx, trans);
                                            SetSegmentPoints(fb3, fx, fb32, trans);
                                        }
                                    }
                                    else
                                    {
                                        // Parallel lines: fb is re-aimed from fr, or split with
                                        // the selected segment at the midpoint of fr and fb2.
                                        if (deleteGraphic)
                                        {
                                            var fm = (fr + fb2) * 0.5;
                                            SetSegmentPoints(feederSegment, fr, fm, trans);
                                            SetSegmentPoints(fb, fm, fb2, trans);
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fb, fr, fb2, trans);
                                        }
                                    }
                                }
                                else
                                {
                                    // With no usable fa0 or fb3, fa and fb are cut or extended to
                                    // meet where their own lines cross.
                                    if (DMUtil.Inters(fa1, fa2, fb1, fb2, out var fx))
                                    {
                                        if (deleteGraphic)
                                        {
                                            // The reused segment is carved out of the longer side.
                                            // Example: fa1 to fx of 8 and fx to fb2 of 4 put it on
                                            // fa's side, from fa1 plus 4 to fx.
                                            if (fa1.DistanceTo(fx) > fx.DistanceTo(fb2))
                                            {
                                                var mid = (fa1 + fx) * 0.5; // mid-point
                                                SetSegmentPoints(fa, fa1, mid, trans);
                                                SetSegmentPoints(feederSegment, mid, fx, trans);
                                                SetSegmentPoints(fb, fx, fb2, trans);
                                            }
                                            else
                                            {
                                                var mid = (fx + fb2) * 0.5; // mid-point
                                                SetSegmentPoints(fa, fa1, fx, trans);
                                                SetSegmentPoints(feederSegment, fx, mid, trans);
                                                SetSegmentPoints(fb, mid, fb2, trans);
                                            }
                                        }
                                        else
                                        {
                                            SetSegmentPoints(fa, fa1, fx, trans);
                                            SetSegmentPoints(fb, fx, fb2, trans);
                                        }
                                    }
                                    else
                                    {
                                        // Raised when fa and fb are parallel; results 1 to 3 move
                                        // or re-aim them, and anything else returns.
                                        int r = DMUtil.DoTaskDialog("Remaining segments are parallel.",
                                            "What do you want to do to adjust?\n1. Move first segment.\n2. Move last segment.",
                                            "Move first segment",
                                            "Move last segment",
                                            "Change segment angle",
                                            3, true);

                                        if (r == 1)
                                        {
                                            // fa is translated by fb1 - fa2, which lands its end
                                            // fa2 on fb1.
                                            DMUtil.Move(fa, fb1 - fa2, false);
                                        }
                                        else if (r == 2)
                                        {
                                            // fb is translated by fa2 - fb1, which lands its start
                                            // fb1 on fa2.
                                            DMUtil.Move(fb, fa2 - fb1, false);
                                        }
                                        else if (r == 3)
                                        {
                                            // Both are re-aimed to meet halfway between fa1 and
                                            // fb2. Example: fa1 (0,0) and fb2 (10,4) meet at
                                            // (5,2).
                                            var mid = (fa1 + fb2) * 0.5; // mid-point
                                            SetSegmentPoints(fa, fa1, mid, trans);
                                            SetSegmentPoints(fb, mid, fb2, trans);
                                        }
                                        else
                                        {
                                            // Returning here skips Commit and Assimilate, so
                                            // nothing this command changed is kept, including the
                                            // earlier deletion.
                                            return;
                                        }

                                        if (deleteGraphic)
                                        {
                                            // Points are read again because the moves above
                                            // changed them. The selected segment is then carved
                                            // from the longer of fa and fb at its midpoint.
                                            if (GetFeederPoints(fa, out fa1, out fa2) && GetFeederPoints(fb, out fb1, out fb2))
                                            {
                                                if (fa1.DistanceTo(fa2) > fb1.DistanceTo(fb2))
                                                {
                                                    var mid = (fa1 + fa2) * 0.5; // mid-point
                                                    SetSegmentPoints(fa, fa1, mid, trans);
                                                    SetSegmentPoints(feederSegment, mid, fa2, trans);
                                                }
                                                else
                                                {
                                                    var mid = (fb1 + fb2) * 0.5; // mid-point
                                                    SetSegmentPoints(feederSegment, fb1, mid, trans);
                                                    SetSegmentPoints(fb, mid, fb2, trans);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // When a neighbour's points cannot be read, only the selected segment is
                    // removed and the neighbours are left as they are.
                    doc.Delete(feederSegment.Id);
                }
            }

            // Commit keeps every change made in this method, and Assimilate merges the group into
            // one undo step named after commandName.
            trans.Commit();
            transGroup.Assimilate();
        }

        public static void RemoveGraphicSegmentImpl(UIDocument uidoc, string commandName)
        {
        }
    }
}
