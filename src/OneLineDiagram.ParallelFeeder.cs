using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System;
using System.Collections.Generic;
using ZallaNix;
using ZallaNix.Utilities.Extensions;
using System.Linq;
#if REVIT2022 || REVIT2024 || REVIT2025
#else
#endif

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public static InsertFeederReturn InsertParallelFeeder(FamilyInstance panelUpstream, FamilyInstance panelDownstream, ElectricalSystem feederCircuit, ElementId idPanelDownstream, FamilyInstance parallelSegmentEnd, FamilySymbol fsLine, double feederOffset, View viewOneLine, List<BoundingBoxXYZ> obstructionBoxes, double approachAngleRadians)
        {
            InsertFeederReturn returnObj = new InsertFeederReturn();
            returnObj.fsLine = fsLine;

            List<FamilyInstance> feeders = FeederFromFeederSegment(parallelSegmentEnd);
            FamilyInstance feeder = FindFirstFeeder(feeders, panelDownstream, feederCircuit.Id);
            if (feeder != null)
            {
                DMElementInfo elementInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feeder);
                ElementId idCircuit = elementInfo.GetId("idCircuit");
                bool isFirstSegmentFromUpstream = elementInfo.GetBool("IsFirstSegmentFromUpstream");
            }

            if (!GetFeederPoints(feeder, out XYZ pLeft, out XYZ pRight))
                return returnObj;

            double feederAngle = DMUtil.Angle(pLeft, pRight);
            double rotateBelow = DMUtil.RotateBelow(feederAngle);

            XYZ pOffsetLeft = DMUtil.Polar(pLeft, rotateBelow, feederOffset);
            XYZ pOffsetRight = DMUtil.Polar(pRight, rotateBelow, feederOffset);

            List<XYZ> newPoints = new List<XYZ>();
            newPoints.Add(pOffsetLeft);

            bool hitrightend = false;
            FamilyInstance lastFeeder = null;
            while (!hitrightend)
            {
                FamilyInstance feederLeft = FindNextFeeder(feeders, pLeft, feeder.Id);
                FamilyInstance feederRight = FindNextFeeder(feeders, pRight, feeder.Id);
                if (lastFeeder != null)
                {
                    if (feederLeft != null && feederLeft.Id == lastFeeder.Id)
                    {
                        feederLeft = null;
                    }
                    if (feederRight != null && feederRight.Id == lastFeeder.Id)
                    {
                        feederRight = null;
                    }
                }
                lastFeeder = feeder;

                FamilyInstance nextFeeder = feederLeft ?? feederRight;
                if (feeder.Id == parallelSegmentEnd.Id || nextFeeder == null)
                {
                    hitrightend = true;

                    bool isPerpendicularOrParallel = false;
                    if (newPoints.Count >= 2)
                    {
                        XYZ lastSegmentStart = newPoints[newPoints.Count - 2];
                        XYZ lastSegmentEnd = newPoints[newPoints.Count - 1];

                        if (!DMUtil.Eq(lastSegmentStart, lastSegmentEnd) && !DMUtil.Eq(pLeft, pRight))
                        {
                            XYZ lastSegmentVector = (lastSegmentEnd - lastSegmentStart).Normalize();
                            XYZ newSegmentVector = (pRight - pLeft).Normalize();

                            double dotProduct = Math.Abs(lastSegmentVector.DotProduct(newSegmentVector));
                            isPerpendicularOrParallel = dotProduct > 0.1 && dotProduct < 0.9;
                        }
                    }

                    if (isPerpendicularOrParallel && newPoints.Count >= 2)
                    {
                        XYZ P1 = newPoints[newPoints.Count - 1];
                        XYZ P0 = newPoints[newPoints.Count - 2];

                        XYZ u = (P1 - P0).Normalize();
                        XYZ v_desired = pRight - P1;

                        double projOnU = v_desired.DotProduct(u);
                        XYZ vpar = u * projOnU;
                        XYZ vperp = v_desired - vpar;
                        double d = vperp.GetLength();

                        XYZ pBisect = P1 + vpar;

                        XYZ pDesired = pBisect - u * (d / Math.Tan(approachAngleRadians));

                        if ((pRight - P0).DotProduct(pDesired - P0) > 0)
                        {
                            newPoints.RemoveAt(newPoints.Count - 1);
                            if (!DMUtil.Eq(P0, pDesired))
                            {
                                newPoints.Add(pDesired);
                            }
                        }

                        newPoints.Add(pRight);
                    }
                    else
                    {
                        double offsetAngle = DMUtil.Angle(pOffsetLeft, pOffsetRight);
                        XYZ p1 = DMUtil.Polar(pOffsetRight, offsetAngle, -feederOffset / Math.Tan(approachAngleRadians));

                        if ((pOffsetRight - pOffsetLeft).DotProduct(p1 - pOffsetLeft) > 0)
                        {
                            newPoints.Add(p1);
                        }

                        newPoints.Add(pRight);
                    }
                }
                else if (GetFeederPoints(nextFeeder, out XYZ pLeftNext, out XYZ pRightNext))
                {
                    double newAngle = DMUtil.Angle(pLeftNext, pRightNext);
                    double newRotateBelow = newAngle - Math.PI / 2.0;
                    double newRotateAbove = newAngle + Math.PI / 2.0;

                    XYZ newOffsetLeftAbove = DMUtil.Polar(pLeftNext, newRotateAbove, feederOffset);
                    XYZ newOffsetRightAbove = DMUtil.Polar(pRightNext, newRotateAbove, feederOffset);
                    XYZ newOffsetLeftBelow = DMUtil.Polar(pLeftNext, newRotateBelow, feederOffset);
                    XYZ newOffsetRightBelow = DMUtil.Polar(pRightNext, newRotateBelow, feederOffset);

                    bool pLeftCollide = DMUtil.Inters(pOffsetLeft, pOffsetRight, newOffsetLeftAbove, newOffsetRightAbove, out XYZ newPointLeftAbove);
                    bool pLeftCollide2 = DMUtil.Inters(pOffsetLeft, pOffsetRight, newOffsetLeftBelow, newOffsetRightBelow, out XYZ newPointLeftBelow);

                    XYZ pNextOffsetLeftDirection;
                    XYZ pNextOffsetRightDirection;

                    if (pLeftCollide && pLeftCollide2)
                    {
                        if (!DMUtil.SegmentInters(pOffsetLeft, newPointLeftAbove, pLeftNext, pRightNext, out XYZ newPoint) && !DMUtil.SegmentInters(newPointLeftAbove, newOffsetRightAbove, pLeft, pRight, out XYZ newPoint2) && (pOffsetRight - pOffsetLeft).DotProduct(newPointLeftAbove - pOffsetLeft) > 0)
                        {
                            pOffsetRight = newPointLeftAbove;

                            pNextOffsetLeftDirection = newPointLeftAbove;
                            pNextOffsetRightDirection = newOffsetRightAbove;
                        }
                        else
                        {
                            pOffsetRight = newPointLeftBelow;

                            pNextOffsetLeftDirection = newPointLeftBelow;
                            pNextOffsetRightDirection = newOffsetRightBelow;
                        }
                    }
                    else if (pLeftCollide)
                    {
                        pOffsetRight = newPointLeftAbove;

                        pNextOffsetLeftDirection = newPointLeftAbove;
                        pNextOffsetRightDirection = newOffsetRightAbove;

                    }
                    else if (pLeftCollide2)
                    {
                        pOffsetRight = newPointLeftBelow;

                        pNextOffsetLeftDirection = newPointLeftBelow;
                        pNextOffsetRightDirection = newOffsetRightBelow;
                    }
                    else
                    {
                        pNextOffsetLeftDirection = pOffsetRight;
                        pNextOffsetRightDirection = DMUtil.Polar(pNextOffsetLeftDirection, newAngle, pLeftNext.DistanceTo(pRightNext));
                    }

                    newPoints.Add(pOffsetRight);

                    pOffsetLeft = pOffsetRight;
                    pOffsetRight = pNextOffsetRightDirection;

                    pLeft = pLeftNext;
                    pRight = pRightNext;
                    feeder = nextFeeder;
                }
            }
            RemoveProblemPoints(ref newPoints);

            string logString = string.Join(" -> ", newPoints.ConvertAll((p) => $"({p.X:F2},{p.Y:F2})"));

            if (newPoints.Count < 2)
                return returnObj;

            List<FamilyInstance> panelSegments = new List<FamilyInstance>();
            using (Transaction t = new Transaction(panelUpstream.Document, "trans"))
            {
                bool didTransaction = DmExtensions.StartIfModifiable(t, panelUpstream.Document);
                panelSegments.AddRange(InsertLines(viewOneLine, newPoints, fsLine, t));

                foreach (var segment in panelSegments)
                {
                    InitializeLine(segment, panelDownstream, panelUpstream, feederCircuit, idPanelDownstream, 1, viewOneLine);
                }

                if (panelSegments.Count > 0)
                {
                    SetIsFirstSegmentFromUpstream(panelSegments[0], true);
                    returnObj.segments = panelSegments;
                }

                DmExtensions.CommitIfStarted(t, panelUpstream.Document, didTransaction);
            }
            AddFeederLinkIds(panelSegments, true);
            return returnObj;
        }
    }
}
