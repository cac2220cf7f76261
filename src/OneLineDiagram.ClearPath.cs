/*
 * Routes an orthogonal feeder line between two points so that it steers around device bounding
 * boxes, and returns the corner points in order. A single recursive method handles three shapes.
 * The first is a straight run that jogs sideways past an obstacle. The second is a Z with a middle
 * run halfway between the ends. The third is an L with one corner. Each shape asks
 * FindDevicesInTheWay for the box blocking a leg, places corners one dFeederOffset outside that
 * box, and calls FindClearPath again for the pieces before joining the lists; a depth counter
 * bounds the nesting.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Builds the corner list from p1 toward p2, with detours that keep dFeederOffset clear of
        /// blocking boxes. startVertical and endVertical say whether the first and last runs are
        /// vertical. startDirection and endDirection choose which way a terminal is slid when its
        /// own box swallows the run. When bForceEnd is false, a straight run may stop early, and
        /// newP2 then reports where it stopped. Every point built here has Z = 0.
        /// </summary>
        public static List<XYZ> FindClearPath(XYZ p1, XYZ p2, List<BoundingBoxXYZ> boxes, double dFeederOffset, bool startVertical, EndSecondaryDirection startDirection, bool endVertical, EndSecondaryDirection endDirection, bool bForceEnd, out XYZ newP2, int depth)
        {
            List<XYZ> path = new List<XYZ>();
            path.Add(p1);
            newP2 = p2;
            // Coincident ends give a one-point route holding only p1, and newP2 stays p2.
            if (DMUtil.Eq(p1, p2)) return path;

            // Every nested call below passes depth + 1. Once depth reaches 10, the rest of the
            // span becomes one straight segment from p1 to p2, even through boxes, so the
            // recursion always ends.
            if (depth >= 10)
            {
                path.Add(p2);
                return path;
            }

            // Straight vertical run, where p1 and p2 share X. If a box lies on the line, the route
            // leaves the line just before the box, runs parallel beside it at xout, and rejoins
            // the line just after it.
            if (DMUtil.EqualX(p1, p2))
            {
                // Down here means travel toward larger Y (p1.Y < p2.Y). s1 is always the point
                // before the obstacle in travel order and s2 the point after it.
                bool bDirectionIsDown = (p1.Y < p2.Y) ? true : false;
                OneLineDiagram.DevicesInWay dw = FindDevicesInTheWay(boxes, p1, p2); // The connection is straight
                // With nothing in the way, the result is the two-point segment p1, p2.
                if (dw.GetOverlap() == null)
                {
                    path.Add(p2);
                    return path;
                }
                double xout;
                // Jog to whichever vertical edge of the overlap box is nearer p1.X, plus one
                // offset of clearance. Example: Min.X = 2, Max.X = 10, p1.X = 4, offset 1. Since 4
                // - 2 = 2 is less than 10 - 4 = 6, xout = 1. On a tie the Max.X side is used.
                if ((p1.X - dw.GetOverlap().Min.X) < (dw.GetOverlap().Max.X - p1.X)) xout = dw.GetOverlap().Min.X - dFeederOffset;
                else xout = dw.GetOverlap().Max.X + dFeederOffset;
                XYZ s1, s2;
                // s1 and s2 stay on the original column, one offset before the overlap's near edge
                // and one offset after its far edge. Example going down with Min.Y = 5, Max.Y = 9
                // and offset 1: s1.Y = 4 and s2.Y = 10.
                if (bDirectionIsDown)
                {
                    s1 = new XYZ(p1.X, dw.GetOverlap().Min.Y - dFeederOffset, 0.0);
                    s2 = new XYZ(p2.X, dw.GetOverlap().Max.Y + dFeederOffset, 0.0);
                }
                else
                {
                    s1 = new XYZ(p1.X, dw.GetOverlap().Max.Y + dFeederOffset, 0.0);
                    s2 = new XYZ(p2.X, dw.GetOverlap().Min.Y - dFeederOffset, 0.0);
                }
                // Start capture: the overlap begins less than two offsets past p1, or behind it,
                // so there is no room to leave p1 before the jog. Example going down with p1.Y =
                // 0, offset 1 and Min.Y = 1.5: s1.Y = 0.5, and 0.5 - 1 < 0, so the start counts as
                // captured.
                if ((bDirectionIsDown && s1.Y - dFeederOffset < p1.Y) || (!bDirectionIsDown && s1.Y + dFeederOffset > p1.Y))
                {
                    // The strat device is capturing the connection
                    if (startDirection == EndSecondaryDirection.Right)
                    {
                        // Slide p1 along its row to one offset past the right edge of the overlap
                        // and rebuild the whole route from there, with every other argument
                        // unchanged. The caller's p1 is not added back here.
                        p1 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                        path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        return path;
                    }
                    else if (startDirection == EndSecondaryDirection.Left)
                    {
                        // The Left side works the same way, sliding p1 to one offset before the
                        // overlap's left edge.
                        p1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                        path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        return path;
                    }
                    else
                    {
                        // With no side given, a captured start just gets a straight segment to p2,
                        // through the box.
                        path.Add(p2);
                    }
                    return path;
                }
                // End capture, the mirror of the start test: the overlap ends less than two
                // offsets before p2, or past it, so the line cannot rejoin before reaching p2.
                if ((bDirectionIsDown && s2.Y + dFeederOffset > p2.Y) || (!bDirectionIsDown && s2.Y - dFeederOffset < p2.Y))
                {
                    // The end device is capturing the connection
                    if (endDirection == EndSecondaryDirection.Right)
                    {
                        // For Right, the run stops on p2's row one offset left of the overlap. If
                        // forced, a direct segment along that row finishes at p2. If not forced,
                        // the route ends at the shifted point, and newP2 tells the caller where to
                        // continue.
                        XYZ end = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p2.Y, 0.0);
                        path = FindClearPath(p1, end, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        if (bForceEnd)
                        {
                            path.Add(p2);
                            return path;
                        }
                        newP2 = end;
                        return path;
                    }
                    else if (endDirection == EndSecondaryDirection.Left)
                    {
                        // For Left, the stop point is one offset right of the overlap instead.
                        // Forced and unforced endings behave as for Right.
                        XYZ end = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p2.Y, 0.0);
                        path = FindClearPath(p1, end, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        if (bForceEnd)
                        {
                            path.Add(p2);
                            return path;
                        }
                        newP2 = end;
                        return path;
                    }
                    else if (bForceEnd)
                    {
                        // Forced with no side given, the route is simply p1 straight to p2. Not
                        // forced with no side given, control falls through to the ordinary
                        // sideways detour below.
                        path.Add(p2);
                        return path;
                    }
                }
                XYZ o, oe;
                // o and oe are s1 and s2 moved over to the xout column. The detour reads s1, o, …,
                // oe, s2, so both jogs are horizontal and the run between them is parallel to the
                // original line.
                o = new XYZ(xout, s1.Y, 0.0);
                oe = new XYZ(xout, s2.Y, 0.0);
                // When p1 already sits at s1, the lone p1 is removed instead of adding s1. The
                // returned route then begins at o, not at p1.
                if (DMUtil.Eq(p1, s1))
                {
                    path.RemoveAt(0);
                    p1 = o;
                }
                else
                {
                    path.Add(s1);
                }
                // The parallel run from o to oe is forced and vertical. A box in that column
                // therefore triggers a further detour one level deeper.
                List<XYZ> wayout = OneLineDiagram.FindClearPath(o, oe, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, EndSecondaryDirection.None, true, depth + 1); // Find a path swaying out
                path.AddRange(wayout);
                // If forced, the route comes back to the line at s2 (skipped when p2 is s2) and
                // ends at p2. If not forced, the route stops at oe and newP2 reports it, leaving
                // the rest to the caller.
                if (bForceEnd)
                {
                    if (!DMUtil.Eq(p2, s2)) path.Add(s2);
                    path.Add(p2);
                }
                else
                {
                    newP2 = oe;
                }
                return path;
            }
            else if (DMUtil.EqualY(p1, p2))
            {
                // Straight horizontal run, mirroring the vertical case. Right means p1.X < p2.X.
                // The jog goes to row yout beside the overlap, and s1 and s2 sit on the row just
                // before and after it.
                bool bDirectionIsRight = (p1.X < p2.X) ? true : false;
                OneLineDiagram.DevicesInWay dw = FindDevicesInTheWay(boxes, p1, p2); // The connection is straight
                if (dw.GetOverlap() == null)
                {
                    path.Add(p2);
                    return path;
                }
                double yout;
                // Pick the overlap's horizontal edge nearer p1.Y. Example: Min.Y = 3, Max.Y = 11,
                // p1.Y = 8, offset 1. Since 8 - 3 = 5 is not less than 11 - 8 = 3, yout = 12. Ties
                // go to the Max.Y side.
                if ((p1.Y - dw.GetOverlap().Min.Y) < (dw.GetOverlap().Max.Y - p1.Y)) yout = dw.GetOverlap().Min.Y - dFeederOffset;
                else yout = dw.GetOverlap().Max.Y + dFeederOffset;
                XYZ s1, s2;
                if (bDirectionIsRight)
                {
                    // Going right, s1 is one offset left of the overlap and s2 one offset right of
                    // it. Going left, the two are swapped.
                    s1 = new XYZ(dw.GetOverlap().Min.X - dFeederOffset, p1.Y, 0.0);
                    s2 = new XYZ(dw.GetOverlap().Max.X + dFeederOffset, p2.Y, 0.0);
                }
                else
                {
                    s1 = new XYZ(dw.GetOverlap().Max.X + dFeederOffset, p1.Y, 0.0);
                    s2 = new XYZ(dw.GetOverlap().Min.X - dFeederOffset, p2.Y, 0.0);
                }
                // Start capture for a horizontal run: the overlap starts less than two offsets
                // past p1 along X, or behind it.
                if ((bDirectionIsRight && s1.X - dFeederOffset < p1.X) || (!bDirectionIsRight && s1.X + dFeederOffset > p1.X))
                {
                    // The strat device is capturing the connection
                    if (startDirection == EndSecondaryDirection.Up)
                    {
                        // Up slides p1 along its column to one offset past the overlap's Max.Y.
                        // Down slides it to one offset before Min.Y. Either way the whole route is
                        // rebuilt from the new p1, and with no side given p1 runs straight to p2.
                        p1 = new XYZ(p1.X, dw.GetOverlap().Max.Y + dFeederOffset, 0.0);
                        path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        return path;
                    }
                    else if (startDirection == EndSecondaryDirection.Down)
                    {
                        p1 = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                        path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        return path;
                    }
                    else
                    {
                        path.Add(p2);
                    }
                    return path;
                }
                // End capture for a horizontal run: the overlap ends less than two offsets before
                // p2 along X, or past it.
                if ((bDirectionIsRight && s2.X + dFeederOffset > p2.X) || (!bDirectionIsRight && s2.X - dFeederOffset < p2.X))
                {
                    // The end device is capturing the connection
                    if (endDirection == EndSecondaryDirection.Up)
                    {
                        // Up stops on p2's column one offset before the overlap's Min.Y, and Down
                        // stops one offset past Max.Y. Forced and unforced endings then follow the
                        // vertical case: either finish at p2, or stop and report the point through
                        // newP2.
                        XYZ end = new XYZ(p2.X, dw.GetOverlap().Min.Y - dFeederOffset, 0.0);
                        path = FindClearPath(p1, end, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        if (bForceEnd)
                        {
                            path.Add(p2);
                            return path;
                        }
                        newP2 = end;
                        return path;
                    }
                    else if (endDirection == EndSecondaryDirection.Down)
                    {
                        XYZ end = new XYZ(p2.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                        path = FindClearPath(p1, end, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                        if (bForceEnd)
                        {
                            path.Add(p2);
                            return path;
                        }
                        newP2 = end;
                        return path;
                    }
                    else if (bForceEnd)
                    {
                        path.Add(p2);
                        return path;
                    }
                }
                // o and oe lie on row yout above or below the overlap. The detour is s1, o, …, oe,
                // s2, with vertical jogs at both ends.
                XYZ o, oe;
                o = new XYZ(s1.X, yout, 0.0);
                oe = new XYZ(s2.X, yout, 0.0);
                if (DMUtil.Eq(p1, s1))
                {
                    path.RemoveAt(0);
                    p1 = o;
                }
                else
                {
                    path.Add(s1);
                }
                // The parallel run is routed forced and horizontal, so further boxes on row yout
                // get their own detour.
                List<XYZ> wayout = OneLineDiagram.FindClearPath(o, oe, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, EndSecondaryDirection.None, true, depth + 1); // Find a path swaying out
                path.AddRange(wayout);
                // The forced and unforced endings match the vertical case. Not forced, oe is
                // handed back through newP2.
                if (bForceEnd)
                {
                    if (!DMUtil.Eq(p2, s2)) path.Add(s2);
                    path.Add(p2);
                }
                else
                {
                    newP2 = oe;
                }
                return path;
            }
            else // The connection has a turn
            {
                // Both ends vertical: build a Z whose horizontal middle run sits at middleY,
                // halfway between the two rows to start with. qMid1 and qMid2 are the corners
                // below or above p1 and p2. The first leg (p1 to qMid1) and the last leg (qMid2 to
                // p2) are checked for boxes before the middle run.
                if (startVertical & endVertical)
                {
                    bool bDirectionIsDown = (p1.Y < p2.Y) ? true : false;
                    double middleY;
                    // Example: p1 = (0, 0) and p2 = (10, 20) give middleY = 10, qMid1 = (0, 10)
                    // and qMid2 = (10, 10).
                    middleY = (p1.Y + p2.Y) * 0.5;
                    XYZ qMid1 = new XYZ(p1.X, middleY, 0.0);
                    XYZ qMid2 = new XYZ(p2.X, middleY, 0.0);
                    OneLineDiagram.DevicesInWay dw = FindDevicesInTheWay(boxes, p1, qMid1);
                    OneLineDiagram.DevicesInWay dw2 = FindDevicesInTheWay(boxes, qMid2, p2);
                    // Legs leaving p1 are always tested with GetOverlap(false, true), and legs
                    // reaching p2 with GetOverlap(true, false). The same pairing is used
                    // throughout the turned cases.
                    if (dw.GetOverlap(false, true) == null && dw2.GetOverlap(true, false) == null)
                    {
                        // Devices are not in the way. Continue to next candidate.
                        OneLineDiagram.DevicesInWay dw3 = FindDevicesInTheWay(boxes, qMid1, qMid2); // Find out if the middle path has device in the way
                        // Both legs are clear but the middle run hits a box. yo is one offset
                        // before that box's top edge and yoe one offset after its bottom edge,
                        // each a candidate row for the middle run.
                        if (dw3.GetOverlap() != null) // Path in the middle has devices
                        {
                            double yo = dw3.GetOverlap().Min.Y - dFeederOffset;
                            double yoe = dw3.GetOverlap().Max.Y + dFeederOffset;
                            XYZ s1 = new XYZ(p1.X, yo, 0.0);
                            XYZ s2 = new XYZ(p2.X, yo, 0.0);
                            XYZ s1e = new XYZ(p1.X, yoe, 0.0);
                            XYZ s2e = new XYZ(p2.X, yoe, 0.0);
                            OneLineDiagram.DevicesInWay dw4 = FindDevicesInTheWay(boxes, s1, s2);
                            OneLineDiagram.DevicesInWay dw5 = FindDevicesInTheWay(boxes, s1e, s2e);
                            // A candidate row is used only if it stays more than two offsets from
                            // the end on its side, and if the run along it (dw4 or dw5) is clear.
                            // The first match in this order wins. If none matches, middleY stays
                            // at the halfway value. Example with rows 0 and 20, offset 1 and a box
                            // spanning Y 8 to 12: yo = 7 > 2, so middleY = 7 if row 7 is clear.
                            if (bDirectionIsDown && yo > p1.Y + dFeederOffset * 2.0 && dw4.GetOverlap(false, true) == null)
                            {
                                middleY = yo;
                            }
                            else if (bDirectionIsDown && yoe < p2.Y - dFeederOffset * 2.0 && dw5.GetOverlap(false, true) == null)
                            {
                                middleY = yoe;
                            }
                            else if (!bDirectionIsDown && yoe < p1.Y - dFeederOffset * 2.0 && dw5.GetOverlap(false, true) == null)
                            {
                                middleY = yoe;
                            }
                            else if (!bDirectionIsDown && yo > p2.Y + dFeederOffset * 2.0 && dw4.GetOverlap(false, true) == null)
                            {
                                middleY = yo;
                            }
                            qMid1 = new XYZ(p1.X, middleY, 0.0);
                            qMid2 = new XYZ(p2.X, middleY, 0.0);
                        }
                        List<XYZ> nextpath;
                        XYZ subPathEnd;
                        // Not forced, so a middle run that must detour stops at subPathEnd. From
                        // there the rest of the way to p2 is routed separately with a vertical
                        // finish.
                        nextpath = FindClearPath(qMid1, qMid2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, EndSecondaryDirection.None, false, out subPathEnd, depth + 1);
                        path.AddRange(nextpath);
                        // The middle run is routed unforced. If it reached qMid2, the last leg is
                        // appended straight to p2. If it stopped early, the remainder is routed
                        // from subPathEnd, forced and ending vertically. The last leg was checked
                        // only for the halfway row, not for a moved middleY.
                        if (DMUtil.Eq(qMid2, subPathEnd))
                        {
                            path.Add(p2);

                        }
                        else
                        {
                            nextpath = FindClearPath(subPathEnd, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, true, depth + 1);
                            path.AddRange(nextpath);
                        }
                    }
                    else if (dw.GetOverlap(false, true) != null)
                    {
                        // The strat device is in the way. Get out of the way
                        if (bDirectionIsDown) middleY = dw.GetOverlap(false, true).Min.Y - dFeederOffset;
                        else middleY = dw.GetOverlap(false, true).Max.Y + dFeederOffset;

                        // Here the start leg is blocked, and middleY moves to one offset before
                        // that box. If this lands less than two offsets past p1, or behind it, the
                        // box is around p1 itself. Example going down with p1.Y = 0, box Min.Y = 1
                        // and offset 1: middleY = 0 < 2, so it counts as captured.
                        if (bDirectionIsDown && middleY < p1.Y + dFeederOffset * 2.0 || !bDirectionIsDown && middleY > p1.Y - dFeederOffset * 2.0)
                        {
                            // With a side given, p1 slides along its row to one offset past the
                            // box's right edge, or before its left edge. The whole route is then
                            // rebuilt from there.
                            if (startDirection == EndSecondaryDirection.Right)
                            {
                                p1 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (startDirection == EndSecondaryDirection.Left)
                            {
                                p1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            // With no side given, fall back to the halfway row, so the first leg
                            // runs straight through the start box.
                            middleY = (p1.Y + p2.Y) * 0.5;
                        }
                        qMid1 = new XYZ(p1.X, middleY, 0.0);
                        qMid2 = new XYZ(p2.X, middleY, 0.0);

                        // The last leg is checked again against the new qMid2, because middleY may
                        // have moved.
                        dw2 = FindDevicesInTheWay(boxes, qMid2, p2);
                        if (dw2.GetOverlap(true, false) == null)
                        {
                            XYZ subPathEnd;
                            List<XYZ> nextpath = FindClearPath(qMid1, qMid2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, EndSecondaryDirection.None, false, out subPathEnd, depth + 1);
                            path.AddRange(nextpath);
                            if (DMUtil.Eq(qMid2, subPathEnd))
                            {
                                path.Add(p2);

                            }
                            else
                            {
                                nextpath = FindClearPath(subPathEnd, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, true, depth + 1);
                                path.AddRange(nextpath);
                            }
                        }
                        else
                        {
                            // The last leg is blocked too. Two candidates are tried from the
                            // middle row: z1, one offset left of the start box, and z2, one offset
                            // right of it. Each is routed to p2 with vertical ends and the
                            // caller's endDirection and bForceEnd. qMid1 is put in front of each,
                            // so the route reads p1, qMid1, then across to z1 or z2.
                            XYZ z1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, middleY, 0.0);
                            List<XYZ> path2 = OneLineDiagram.FindClearPath(z1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            path2.Insert(0, qMid1);

                            XYZ z2 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, middleY, 0.0);
                            List<XYZ> path3 = OneLineDiagram.FindClearPath(z2, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            path3.Insert(0, qMid1);

                            // Keep the candidate that PathLength rates shorter. When the lengths
                            // are equal, the right-hand route (path3) is used.
                            if (PathLength(path2) < PathLength(path3))
                            {
                                path.AddRange(path2);
                            }
                            else
                            {
                                path.AddRange(path3);
                            }
                        }
                    }
                    else
                    {
                        // Non of this is true, the that means the end device is in the way. 
                        if (bDirectionIsDown) middleY = dw2.GetOverlap(true, false).Max.Y + dFeederOffset;
                        else middleY = dw2.GetOverlap(true, false).Min.Y - dFeederOffset;
                        // Here the end leg is blocked, and middleY moves to one offset past that
                        // box in travel direction. Landing less than two offsets before p2, or
                        // past it, means the box is around p2.
                        if (bDirectionIsDown && middleY > p2.Y - dFeederOffset * 2.0 || !bDirectionIsDown && middleY < p2.Y + dFeederOffset * 2.0)
                        {
                            if (endDirection == EndSecondaryDirection.Right)
                            {
                                // Right slides p2 along its row to one offset left of the end box,
                                // and Left to one offset right of it. The route is rebuilt to the
                                // shifted p2, so it ends there rather than at the caller's p2.
                                p2 = new XYZ(dw2.GetOverlap(true, false).Min.X - dFeederOffset, p2.Y, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == EndSecondaryDirection.Left)
                            {
                                p2 = new XYZ(dw2.GetOverlap(true, false).Max.X + dFeederOffset, p2.Y, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            // With no side given, the halfway row is used again.
                            middleY = (p1.Y + p2.Y) * 0.5;
                        }
                        qMid1 = new XYZ(p1.X, middleY, 0.0);
                        qMid2 = new XYZ(p2.X, middleY, 0.0);

                        // The first leg is checked again, down to the new middle row.
                        dw = FindDevicesInTheWay(boxes, p1, qMid1);
                        if (dw.GetOverlap(false, true) == null)
                        {
                            // This call is not forced. If it stops short of qMid2, the rest of
                            // the way to p2 is routed from its stopping point.
                            XYZ subPathEnd;
                            List<XYZ> getoutOfRightTriangle = OneLineDiagram.FindClearPath(qMid1, qMid2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, EndSecondaryDirection.None, false, out subPathEnd, depth + 1);
                            path.AddRange(getoutOfRightTriangle);
                            if (DMUtil.Eq(qMid2, subPathEnd)) path.Add(p2);
                            else path.AddRange(FindClearPath(subPathEnd, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, true, depth + 1));
                        }
                        else
                        {
                            // Both legs are blocked. The middle row moves to one offset before the
                            // start box, and the same left and right candidates around that box
                            // are compared. As before, equal lengths favour path3.
                            if (bDirectionIsDown) middleY = dw.GetOverlap(false, true).Min.Y - dFeederOffset;
                            else middleY = dw.GetOverlap(false, true).Max.Y + dFeederOffset;
                            qMid1 = new XYZ(p1.X, middleY, 0.0);
                            qMid2 = new XYZ(p2.X, middleY, 0.0);

                            XYZ z1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, middleY, 0.0);
                            List<XYZ> path2 = OneLineDiagram.FindClearPath(z1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            path2.Insert(0, qMid1);

                            XYZ z2 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, middleY, 0.0);
                            List<XYZ> path3 = OneLineDiagram.FindClearPath(z2, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            path3.Insert(0, qMid1);

                            if (PathLength(path2) < PathLength(path3))
                            {
                                path.AddRange(path2);
                            }
                            else
                            {
                                path.AddRange(path3);
                            }
                        }
                    }
                }
                else if (startVertical == false && endVertical == false)
                {
                    // Both ends horizontal: the mirror image, a Z whose vertical middle run sits
                    // at middleX, halfway between the two columns to start with. Right means p1.X
                    // < p2.X, and qMid1 and qMid2 are on the rows of p1 and p2.
                    bool bDirectionIsRight = (p1.X < p2.X) ? true : false;
                    double middleX;
                    middleX = (p1.X + p2.X) * 0.5;
                    XYZ qMid1 = new XYZ(middleX, p1.Y, 0.0);
                    XYZ qMid2 = new XYZ(middleX, p2.Y, 0.0);
                    OneLineDiagram.DevicesInWay dw = FindDevicesInTheWay(boxes, p1, qMid1);
                    OneLineDiagram.DevicesInWay dw2 = FindDevicesInTheWay(boxes, qMid2, p2);
                    if (dw.GetOverlap(false, true) == null && dw2.GetOverlap(true, false) == null)
                    {
                        // Devices are not in the way. Continue to next candidate.
                        OneLineDiagram.DevicesInWay dw3 = FindDevicesInTheWay(boxes, qMid1, qMid2); // Find out if the middle path has device in the way
                        if (dw3.GetOverlap() != null) // Path in the middle has devices
                        {
                            // Despite their names, yo and yoe hold X values here: one offset left
                            // and one offset right of the box blocking the middle run.
                            double yo = dw3.GetOverlap().Min.X - dFeederOffset;
                            double yoe = dw3.GetOverlap().Max.X + dFeederOffset;
                            XYZ s1 = new XYZ(yo, p1.Y, 0.0);
                            XYZ s2 = new XYZ(yo, p2.Y, 0.0);
                            XYZ s1e = new XYZ(yoe, p1.Y, 0.0);
                            XYZ s2e = new XYZ(yoe, p2.Y, 0.0);
                            OneLineDiagram.DevicesInWay dw4 = FindDevicesInTheWay(boxes, s1, s2);
                            OneLineDiagram.DevicesInWay dw5 = FindDevicesInTheWay(boxes, s1e, s2e);
                            // Same selection rule as the vertical Z, compared along X. Example
                            // with columns 0 and 30, offset 2 and a box spanning X 10 to 14: yo =
                            // 8 > 4, so middleX = 8 if the column at 8 is clear.
                            if (bDirectionIsRight && yo > p1.X + dFeederOffset * 2.0 && dw4.GetOverlap(false, true) == null)
                            {
                                middleX = yo;
                            }
                            else if (bDirectionIsRight && yoe < p2.X - dFeederOffset * 2.0 && dw5.GetOverlap(false, true) == null)
                            {
                                middleX = yoe;
                            }
                            else if (!bDirectionIsRight && yoe < p1.X - dFeederOffset * 2.0 && dw5.GetOverlap(false, true) == null)
                            {
                                middleX = yoe;
                            }
                            else if (!bDirectionIsRight && yo > p2.X + dFeederOffset * 2.0 && dw4.GetOverlap(false, true) == null)
                            {
                                middleX = yo;
                            }
                            qMid1 = new XYZ(middleX, p1.Y, 0.0);
                            qMid2 = new XYZ(middleX, p2.Y, 0.0);
                        }
                        List<XYZ> nextpath;
                        XYZ subPathEnd;
                        // The middle run is vertical, so any remaining part from subPathEnd is routed
                        // with a vertical start and a horizontal finish.
                        nextpath = FindClearPath(qMid1, qMid2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, EndSecondaryDirection.None, false, out subPathEnd, depth + 1);
                        path.AddRange(nextpath);
                        // If the middle run reached qMid2, the last horizontal leg goes straight
                        // to p2. Otherwise routing resumes from subPathEnd.
                        if (DMUtil.Eq(qMid2, subPathEnd))
                        {
                            path.Add(p2);

                        }
                        else
                        {
                            nextpath = FindClearPath(subPathEnd, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, true, depth + 1);
                            path.AddRange(nextpath);
                        }
                    }
                    else if (dw.GetOverlap(false, true) != null)
                    {
                        // The strat device is in the way. Get out of the way
                        if (bDirectionIsRight) middleX = dw.GetOverlap(false, true).Min.X - dFeederOffset;
                        else middleX = dw.GetOverlap(false, true).Max.X + dFeederOffset;

                        // Start capture for the horizontal Z. Up slides p1 along its column to one
                        // offset past the start box's Max.Y, and Down to one offset before its
                        // Min.Y. The whole route is then rebuilt from there.
                        if (bDirectionIsRight && middleX < p1.X + dFeederOffset * 2.0 || !bDirectionIsRight && middleX > p1.X - dFeederOffset * 2.0)
                        {
                            if (startDirection == EndSecondaryDirection.Up)
                            {
                                p1 = new XYZ(p1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (startDirection == EndSecondaryDirection.Down)
                            {
                                p1 = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            // With no side given, fall back to the halfway column, through the
                            // start box.
                            middleX = (p1.X + p2.X) * 0.5;
                        }
                        qMid1 = new XYZ(middleX, p1.Y, 0.0);
                        qMid2 = new XYZ(middleX, p2.Y, 0.0);

                        // The last leg is checked again against the new qMid2 on the moved column.
                        dw2 = FindDevicesInTheWay(boxes, qMid2, p2);
                        if (dw2.GetOverlap(true, false) == null)
                        {
                            XYZ subPathEnd;
                            List<XYZ> nextpath = FindClearPath(qMid1, qMid2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, EndSecondaryDirection.None, false, out subPathEnd, depth + 1);
                            path.AddRange(nextpath);
                            if (DMUtil.Eq(qMid2, subPathEnd))
                            {
                                path.Add(p2);

                            }
                            else
                            {
                                nextpath = FindClearPath(subPathEnd, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, true, depth + 1);
                                path.AddRange(nextpath);
                            }
                        }
                        else
                        {
                            // The last leg is blocked too. Two candidates are tried on the middle
                            // column: z1, one offset above the start box, and z2, one offset below
                            // it. Each is routed to p2 with horizontal ends, with qMid1 put in
                            // front. The shorter is kept, and ties go to path3.
                            XYZ z1 = new XYZ(middleX, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                            List<XYZ> path2 = OneLineDiagram.FindClearPath(z1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            path2.Insert(0, qMid1);

                            XYZ z2 = new XYZ(middleX, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                            List<XYZ> path3 = OneLineDiagram.FindClearPath(z2, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            path3.Insert(0, qMid1);

                            if (PathLength(path2) < PathLength(path3))
                            {
                                path.AddRange(path2);
                            }
                            else
                            {
                                path.AddRange(path3);
                            }
                        }
                    }
                    else
                    {
                        // Non of this is true, the that means the end device is in the way. 
                        if (bDirectionIsRight) middleX = dw2.GetOverlap(true, false).Max.X + dFeederOffset;
                        else middleX = dw2.GetOverlap(true, false).Min.X - dFeederOffset;
                        // End capture for the horizontal Z. Down slides p2 along its column to one
                        // offset past the end box's Max.Y, and Up to one offset before its Min.Y.
                        // The route then ends at the shifted p2.
                        if (bDirectionIsRight && middleX > p2.X - dFeederOffset * 2.0 || !bDirectionIsRight && middleX < p2.X + dFeederOffset * 2.0)
                        {
                            if (endDirection == EndSecondaryDirection.Down)
                            {
                                p2 = new XYZ(p2.X, dw2.GetOverlap(true, false).Max.Y + dFeederOffset, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == EndSecondaryDirection.Up)
                            {
                                p2 = new XYZ(p2.X, dw2.GetOverlap(true, false).Min.Y - dFeederOffset, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            // With no side given, the halfway column is used again.
                            middleX = (p1.X + p2.X) * 0.5;
                        }
                        qMid1 = new XYZ(middleX, p1.Y, 0.0);
                        qMid2 = new XYZ(middleX, p2.Y, 0.0);

                        // The first leg is checked again, out to the new middle column.
                        dw = FindDevicesInTheWay(boxes, p1, qMid1);
                        if (dw.GetOverlap(false, true) == null)
                        {
                            // Not forced. If it stops short of qMid2, the rest of the way to p2 is
                            // routed from its stopping point.
                            XYZ subPathEnd;
                            List<XYZ> getoutOfRightTriangle = OneLineDiagram.FindClearPath(qMid1, qMid2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, EndSecondaryDirection.None, false, out subPathEnd, depth + 1);
                            path.AddRange(getoutOfRightTriangle);
                            if (DMUtil.Eq(qMid2, subPathEnd)) path.Add(p2);
                            else path.AddRange(FindClearPath(subPathEnd, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, true, depth + 1));
                        }
                        else
                        {
                            // Both legs are blocked. The middle column moves to one offset before
                            // the start box, and the above and below candidates around that box
                            // are compared as before.
                            if (bDirectionIsRight) middleX = dw.GetOverlap(false, true).Min.X - dFeederOffset;
                            else middleX = dw.GetOverlap(false, true).Max.X + dFeederOffset;
                            qMid1 = new XYZ(middleX, p1.Y, 0.0);
                            qMid2 = new XYZ(middleX, p2.Y, 0.0);

                            XYZ z1 = new XYZ(middleX, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                            List<XYZ> path2 = OneLineDiagram.FindClearPath(z1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            path2.Insert(0, qMid1);

                            XYZ z2 = new XYZ(middleX, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                            List<XYZ> path3 = OneLineDiagram.FindClearPath(z2, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            path3.Insert(0, qMid1);

                            if (PathLength(path2) < PathLength(path3))
                            {
                                path.AddRange(path2);
                            }
                            else
                            {
                                path.AddRange(path3);
                            }
                        }
                    }
                }
                else if (startVertical && !endVertical) // Start vertical, then horizontal
                {
                    // Vertical start, horizontal finish: an L whose corner middle1 is on p1's
                    // column and p2's row.
                    XYZ middle1 = new XYZ(p1.X, p2.Y, 0.0);
                    OneLineDiagram.DevicesInWay dw = FindDevicesInTheWay(boxes, p1, middle1);
                    OneLineDiagram.DevicesInWay dw2 = FindDevicesInTheWay(boxes, middle1, p2);
                    bool bDirectionIsDown = (p1.Y < p2.Y) ? true : false;
                    // With both legs clear, the route is just p1, middle1, p2.
                    if (dw.GetOverlap(false, true) == null && dw2.GetOverlap(true, false) == null)
                    {
                        path.Add(middle1);
                        path.Add(p2);
                        return path;
                    }
                    else if (dw.GetOverlap(false, true) != null)
                    {
                        // The strat device is in the way. Get out of the way
                        if (bDirectionIsDown) middle1 = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                        else middle1 = new XYZ(p1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                        // The start leg is blocked, so the corner moves to one offset before that
                        // box. Landing less than two offsets past p1, or behind it, means the box
                        // is around p1.
                        if (bDirectionIsDown && middle1.Y < p1.Y + dFeederOffset * 2.0 || !bDirectionIsDown && middle1.Y > p1.Y - dFeederOffset * 2.0)
                        {
                            if (startDirection == EndSecondaryDirection.Right)
                            {
                                // Right slides p1 to one offset right of the start box. The corner
                                // then becomes the point on the new column one offset past the
                                // box's far Y edge. The rest is routed horizontally from that
                                // corner, and the shifted p1 is put in front, so the caller's p1
                                // is not in the result.
                                p1 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                                if (bDirectionIsDown) middle1 = new XYZ(p1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                                else middle1 = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                                path = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            else if (startDirection == EndSecondaryDirection.Left)
                            {
                                // Left works the same way, sliding p1 to one offset left of the
                                // start box.
                                p1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                                if (bDirectionIsDown) middle1 = new XYZ(p1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                                else middle1 = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                                path = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            // With no side given, check ptest, which in this branch is the same
                            // point as middle1. If it lies past p1 in travel direction, the route
                            // runs from ptest to the corner and on to p2, and p1 is put in front.
                            if (bDirectionIsDown)
                            {
                                XYZ ptest = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                                if (ptest.Y > p1.Y)
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            else
                            {
                                XYZ ptest = new XYZ(p1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                                if (ptest.Y < p1.Y)
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            // Otherwise the original corner is kept. The vertical leg from p1 to
                            // middle1 goes in as it is, with no further box check, and only the
                            // horizontal remainder is routed.
                            middle1 = new XYZ(p1.X, p2.Y, 0.0);
                            path = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            path.Insert(0, p1);
                            return path;
                        }
                        // The start box is not around p1, so middle1 stops one offset short of it
                        // on p1's column. The route then steps sideways to z1, left of the box, or
                        // z2, right of it. From there it routes to p2 with a vertical start, and
                        // the shorter result is kept, with ties going to path3.
                        XYZ z1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, middle1.Y, 0.0);
                        List<XYZ> path2 = OneLineDiagram.FindClearPath(z1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                        path2.Insert(0, middle1);

                        XYZ z2 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, middle1.Y, 0.0);
                        List<XYZ> path3 = OneLineDiagram.FindClearPath(z2, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                        path3.Insert(0, middle1);

                        if (PathLength(path2) < PathLength(path3))
                        {
                            path.AddRange(path2);
                        }
                        else
                        {
                            path.AddRange(path3);
                        }
                    }
                    else
                    {
                        // Non of this is true, the that means the end device is in the way. 
                        bool bDirectionIsRight = (middle1.X < p2.X) ? true : false;
                        // The end leg is blocked. Right is measured from the corner to p2. The
                        // corner slides along p2's row to one offset past the end box's far X
                        // edge.
                        if (bDirectionIsRight) middle1 = new XYZ(dw2.GetOverlap(true, false).Max.X + dFeederOffset, p2.Y, 0.0);
                        else middle1 = new XYZ(dw2.GetOverlap(true, false).Min.X - dFeederOffset, p2.Y, 0.0);
                        // The shifted corner lying less than two offsets before p2, or past it,
                        // means the box is around p2. Up slides p2 to one offset before the box's
                        // Min.Y, and Down to one offset past its Max.Y, and the whole route is
                        // rebuilt.
                        if (bDirectionIsRight && middle1.X > p2.X - dFeederOffset * 2.0 || !bDirectionIsRight && middle1.X < p2.X + dFeederOffset * 2.0)
                        {
                            if (endDirection == EndSecondaryDirection.Up)
                            {
                                p2 = new XYZ(p2.X, dw2.GetOverlap(true, false).Min.Y - dFeederOffset, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == EndSecondaryDirection.Down)
                            {
                                p2 = new XYZ(p2.X, dw2.GetOverlap(true, false).Max.Y + dFeederOffset, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            // With no side given, ptest is on p1's column, one offset before the
                            // end box's near Y edge in travel direction. If it lies past p1, the
                            // route runs from ptest to the corner and on to p2, and p1 is put in
                            // front.
                            if (bDirectionIsDown)
                            {
                                XYZ ptest = new XYZ(p1.X, dw2.GetOverlap(true, false).Min.Y - dFeederOffset, 0.0);
                                if (ptest.Y > p1.Y)
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            else
                            {
                                XYZ ptest = new XYZ(p1.X, dw2.GetOverlap(true, false).Max.Y + dFeederOffset, 0.0);
                                if (ptest.Y < p1.Y)
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            // Otherwise the original corner is kept. The vertical leg is added
                            // without a check, and the horizontal finish is routed.
                            middle1 = new XYZ(p1.X, p2.Y, 0.0);
                            path = FindClearPath(middle1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                            path.Insert(0, p1);
                            return path;
                        }
                        // Not captured: the route from p1 to the shifted corner is built as an
                        // unforced Z with vertical ends, carrying the caller's startDirection. A
                        // straight run along p2's row then finishes at p2.
                        path = FindClearPath(p1, middle1, boxes, dFeederOffset, true, startDirection, true, EndSecondaryDirection.None, false, depth + 1);
                        path.Add(p2);
                    }
                }
                else // Start horizontal, then vertical
                {
                    // Horizontal start, vertical finish: the mirrored L, with its corner middle1
                    // on p1's row and p2's column.
                    XYZ middle1 = new XYZ(p2.X, p1.Y, 0.0);
                    OneLineDiagram.DevicesInWay dw = FindDevicesInTheWay(boxes, p1, middle1);
                    OneLineDiagram.DevicesInWay dw2 = FindDevicesInTheWay(boxes, middle1, p2);
                    bool bDirectionIsRight = (p1.X < p2.X) ? true : false;
                    // With both legs clear, the route is just p1, middle1, p2.
                    if (dw.GetOverlap(false, true) == null && dw2.GetOverlap(true, false) == null)
                    {
                        path.Add(middle1);
                        path.Add(p2);
                        return path;
                    }
                    else if (dw.GetOverlap(false, true) != null)
                    {
                        // The strat device is in the way. Get out of the way
                        if (bDirectionIsRight) middle1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                        else middle1 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                        // The start leg is blocked, so the corner moves to one offset before that
                        // box along p1's row. Landing less than two offsets past p1, or behind it,
                        // means the box is around p1.
                        if (!bDirectionIsRight && middle1.X > p1.X - dFeederOffset * 2.0 || bDirectionIsRight && middle1.X < p1.X + dFeederOffset * 2.0)
                        {
                            if (startDirection == EndSecondaryDirection.Up)
                            {
                                // Up slides p1 to one offset past the box's Max.Y, and Down to one
                                // offset before its Min.Y. The corner moves along the new row to
                                // one offset past the box's far X edge. The rest is routed with
                                // vertical ends, and the shifted p1 is put in front.
                                p1 = new XYZ(p1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                                if (bDirectionIsRight) middle1 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                                else middle1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                                path = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            else if (startDirection == EndSecondaryDirection.Down)
                            {
                                p1 = new XYZ(p1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                                if (bDirectionIsRight) middle1 = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                                else middle1 = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                                path = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                path.Insert(0, p1);
                                return path;
                            }
                            // With no side given, ptest is the same point as middle1 in this
                            // branch. If it lies past p1 along X, the route runs from it to the
                            // corner and on to p2, and p1 is put in front.
                            if (bDirectionIsRight)
                            {
                                XYZ ptest = new XYZ(dw.GetOverlap(false, true).Min.X - dFeederOffset, p1.Y, 0.0);
                                if (ptest.X > p1.X)
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            else
                            {
                                XYZ ptest = new XYZ(dw.GetOverlap(false, true).Max.X + dFeederOffset, p1.Y, 0.0);
                                if (ptest.X < p1.X)
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            // Otherwise the original corner is kept. The horizontal leg is added
                            // without a check, and only the vertical finish is routed.
                            middle1 = new XYZ(p2.X, p1.Y, 0.0);
                            path = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            path.Insert(0, p1);
                            return path;
                        }
                        // Not captured: the route stops one offset before the start box on p1's
                        // row. It then steps up to z1 or down to z2, one offset beyond the box,
                        // and routes to p2 with a horizontal start and a vertical finish. The
                        // shorter result is kept, with ties going to path3.
                        XYZ z1 = new XYZ(middle1.X, dw.GetOverlap(false, true).Min.Y - dFeederOffset, 0.0);
                        List<XYZ> path2 = OneLineDiagram.FindClearPath(z1, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                        path2.Insert(0, middle1);

                        XYZ z2 = new XYZ(middle1.X, dw.GetOverlap(false, true).Max.Y + dFeederOffset, 0.0);
                        List<XYZ> path3 = OneLineDiagram.FindClearPath(z2, p2, boxes, dFeederOffset, false, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                        path3.Insert(0, middle1);

                        if (PathLength(path2) < PathLength(path3))
                        {
                            path.AddRange(path2);
                        }
                        else
                        {
                            path.AddRange(path3);
                        }
                    }
                    else
                    {
                        // Non of this is true, the that means the end device is in the way. 
                        bool bMoveIsDown = (p1.Y < p2.Y) ? true : false;
                        // The end leg is blocked. bMoveIsDown is the vertical sense of the final
                        // leg. The corner slides along p2's column to one offset past the end
                        // box's far Y edge.
                        if (bMoveIsDown) middle1 = new XYZ(p2.X, dw2.GetOverlap(true, false).Max.Y + dFeederOffset, 0.0);
                        else middle1 = new XYZ(p2.X, dw2.GetOverlap(true, false).Min.Y - dFeederOffset, 0.0);
                        // The shifted corner lying less than two offsets before p2, or past it,
                        // means the box is around p2. Right slides p2 to one offset left of the
                        // box, and Left to one offset right of it, and the whole route is rebuilt.
                        if (bMoveIsDown && middle1.Y > p2.Y - dFeederOffset * 2.0 || !bMoveIsDown && middle1.Y < p2.Y + dFeederOffset * 2.0)
                        {
                            if (endDirection == EndSecondaryDirection.Right)
                            {
                                p2 = new XYZ(dw2.GetOverlap(true, false).Min.X - dFeederOffset, p2.Y, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            else if (endDirection == EndSecondaryDirection.Left)
                            {
                                p2 = new XYZ(dw2.GetOverlap(true, false).Max.X + dFeederOffset, p2.Y, 0.0);
                                path = FindClearPath(p1, p2, boxes, dFeederOffset, startVertical, startDirection, endVertical, endDirection, bForceEnd, depth + 1);
                                return path;
                            }
                            // With no side given, ptest is on p1's row, one offset before the end
                            // box's near X edge. If it lies past p1, the route runs from there to
                            // the corner and then to p2, and p1 is put in front.
                            if (bDirectionIsRight)
                            {
                                XYZ ptest = new XYZ(dw2.GetOverlap(true, false).Min.X - dFeederOffset, p1.Y, 0.0);
                                if (ptest.X > p1.X) // View source when the deviice overlapping the start device, moving the the RIGHT
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            else
                            {
                                XYZ ptest = new XYZ(dw2.GetOverlap(true, false).Max.X + dFeederOffset, p1.Y, 0.0);
                                if (ptest.X < p1.X) // View source when the deviice overlapping the start device, moving the the LEFT
                                {
                                    path = FindClearPath(ptest, middle1, boxes, dFeederOffset, true, EndSecondaryDirection.None, false, EndSecondaryDirection.None, bForceEnd, depth + 1);
                                    List<XYZ> patha = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                                    path.AddRange(patha);
                                    path.Insert(0, p1);
                                    return path;
                                }
                            }
                            // Otherwise the original corner is kept. The horizontal leg is added
                            // without a check, and the vertical finish is routed.
                            middle1 = new XYZ(p2.X, p1.Y, 0.0);
                            path = FindClearPath(middle1, p2, boxes, dFeederOffset, true, EndSecondaryDirection.None, true, endDirection, bForceEnd, depth + 1);
                            path.Insert(0, p1);
                            return path;
                        }

                        // Not captured: the route from p1 to the shifted corner is built as an
                        // unforced Z with horizontal ends. A straight run down p2's column then
                        // finishes at p2.
                        path = FindClearPath(p1, middle1, boxes, dFeederOffset, false, startDirection, false, EndSecondaryDirection.None, false, depth + 1);
                        path.Add(p2);
                    }
                }
                // None of the turned shapes assigns newP2, so it keeps the p2 given by the caller
                // even when p2 itself was shifted.
                return path;
            }
        }
    }
}
