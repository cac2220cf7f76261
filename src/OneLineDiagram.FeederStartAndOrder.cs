/*
 * Works out where a new one-line feeder should start, and in what order the feeders leaving a
 * panel are listed, in a Revit one-line drafting view. GetDefaultFeederStart first tries to branch
 * off an existing segment of the same circuit near the end point. Failing that, it picks one of
 * the upstream panel's outlet points and shifts that point off the padded boxes of the panel's
 * other first feeder segments. GetCircuitFeederOrder sorts those first segments by their
 * panel-side end, and GetCircuitFirstDeviceOrder re-sorts the same list by downstream device
 * location; both break ties through the CompareCoordThenId overloads. FindParentCircuitOnRiser
 * looks through the panel's other assigned circuits for one whose one-line devices include a given
 * device.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using ZallaNix.Utilities.Extensions;
using System.Linq;
using System.Windows.Controls;
using System;
using Autodesk.Revit.DB.Electrical;
using System.Windows;
using ZallaNix.Utilities;

using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using ADWindows = Autodesk.Revit.UI;



namespace ZallaNix
{
public static partial class OneLineDiagram
{
	/// <summary>
	/// Returns the feeder start point and, through sUpstreamOutName, one of the Connection_ names
	/// for how the feeder leaves it. The circuit's own segments are tried first, then the panel
	/// outlets. The result is null when neither path yields a point, for example when es gives no
	/// usable segment and panelUpstream is null.
	/// </summary>
	public static XYZ GetDefaultFeederStart(FamilyInstance panelUpstream, ElectricalSystem es, FamilyInstance deviceDownstream, XYZ pEnd, View viewOneLine, bool bRiser, bool favorToAbove, bool favorToRight, out string sUpstreamOutName)
	{
		// This default stands whenever no later branch sets a name, including the riser and
		// scoring paths when the panel has no outlets at all.
		sUpstreamOutName = Connection_ToRightDown;
		XYZ pStart = null;
		Document doc = viewOneLine.Document;
		
		if (es != null)
		{
			XYZ pBend1 = null;
			XYZ pBend2 = null;
			XYZ pBend2b = null;

			FamilyInstance fiFoundBend = null;
			FamilyInstance fiFoundBendB = null;

			// -1 marks that no candidate segment has been seen yet; real distances are never
			// negative.
			double closestToEnd = -1;
			// Set when a second segment has an end within the 0.01 tolerance of the best distance,
			// so that two segments meet at pBend1. In that case pBend2b holds the far end of the
			// second segment.
			bool foundBendsBothCloseToEnd = false;

			// Caches, per downstream id, whether GetElement returned a FamilyInstance, so repeated
			// segments leading to the same device do not look it up again.
			Dictionary<ElementId, bool> map_FeederIdToIsFamilyInstance = new Dictionary<ElementId,bool>();

			// Only segments leading to a device other than deviceDownstream are branch candidates.
			// Segments with no Link_Downstream id are ignored.
			foreach (FamilyInstance fi in FeederFromCircuit(es, viewOneLine.Id))
			{
				DMElementInfo fiInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
				ElementId otherDevice;
				if (fiInfo.TryGetId("Link_Downstream", out otherDevice))
				{
					if (otherDevice != deviceDownstream.Id)
					{
						bool bIsOtherDeviceFamilyInstance = false;

						if (map_FeederIdToIsFamilyInstance.TryGetValue(otherDevice, out bIsOtherDeviceFamilyInstance))
						{
							if (!bIsOtherDeviceFamilyInstance)
							{ continue; }
						}
						else
						{
							FamilyInstance fiOtherDevice = doc.GetElement(otherDevice) as FamilyInstance;

							map_FeederIdToIsFamilyInstance.Add(otherDevice, fiOtherDevice != null);

							if (fiOtherDevice == null || !fiOtherDevice.IsValidObject)
							{	continue; }
						}

						XYZ pEnd1;
						XYZ pEnd2;
						// Segments whose end points cannot be read are skipped without affecting
						// the running best.
						if (GetFeederPoints(fi, out pEnd1, out pEnd2))
						{
							// For the first candidate, the ends are ordered so that pBend1 is
							// always the end nearer pEnd and pBend2 the far end.
							if (closestToEnd < 0)
							{
								if (pEnd1.DistanceTo(pEnd) < pEnd2.DistanceTo(pEnd))
								{
									closestToEnd = pEnd1.DistanceTo(pEnd);
									pBend1 = pEnd1;
									pBend2 = pEnd2;
									fiFoundBend = fi;
								}
								else
								{
									closestToEnd = pEnd2.DistanceTo(pEnd);
									pBend1 = pEnd2;
									pBend2 = pEnd1;
									fiFoundBend = fi;
								}
							}
							else
							{
								// When the end is within 0.01 of the current best, it is treated
								// as a second segment at the same junction: pBend1 stays as it is
								// and only the B fields change. When it is clearly nearer, it
								// becomes the new best and the tie flag is cleared. For example,
								// with a best of 5.0, an end at 3.0 replaces it.
								if (pEnd1.DistanceTo(pEnd).EqLess(closestToEnd))
								{
									if (pEnd1.DistanceTo(pEnd).Eq(closestToEnd, 0.01))
									{
										foundBendsBothCloseToEnd = true;
										fiFoundBendB = fi;
										pBend2b = pEnd2;
									}
									else
									{
										foundBendsBothCloseToEnd = false;
										closestToEnd = pEnd1.DistanceTo(pEnd);
										pBend1 = pEnd1;
										pBend2 = pEnd2;
										fiFoundBend = fi;
									}
								}

								// The other end of the same segment is then tested against
								// closestToEnd, which the check above may already have lowered.
								if (pEnd2.DistanceTo(pEnd).EqLess(closestToEnd))
								{
									if (pEnd2.DistanceTo(pEnd).Eq(closestToEnd, 0.01))
									{
										foundBendsBothCloseToEnd = true;
										fiFoundBendB = fi;
										pBend2b = pEnd1;
									}
									else
									{
										foundBendsBothCloseToEnd = false;
										closestToEnd = pEnd2.DistanceTo(pEnd);
										pBend1 = pEnd2;
										pBend2 = pEnd1;
										fiFoundBend = fi;
									}
								}

							}
						}
					}
				}
			}

			if (pBend1 != null)
			{
				// Junction case: the start is the shared point pBend1 itself, and only the outlet
				// name varies. pBendA and pBendB point from each segment's far end toward the
				// junction.
				if (foundBendsBothCloseToEnd)
				{
					double xDistance = pEnd.X - pBend1.X;
					double yDistance = pEnd.Y - pBend1.Y;

					XYZ pBendA = (pBend1 - pBend2).Normalize();
					XYZ pBendB = (pBend1 - pBend2b).Normalize();

					XYZ pEndNormal = (pEnd - pBend1).Normalize();

					// pEnd lies mostly sideways from the junction. A dot product below 0.9 (about
					// 26 degrees apart) means the two segments are not nearly parallel.
					if (Math.Abs(xDistance) > Math.Abs(yDistance))
					{
						if (pBendA.DotProduct(pBendB) < 0.9)
						{
							if (pEnd.X < pBend1.X)
							{
								// When pEnd lies off the forward direction of both segments, the
								// name follows the side pEnd is on. When pEnd lies along one of
								// them, the opposite side is named.
								if (pEndNormal.DotProduct(pBendA) < 0.9 &&
									pEndNormal.DotProduct(pBendB) < 0.9)
								{
									sUpstreamOutName = Connection_ToLeftFromSegment;
									return pBend1;
								}
								else
								{
									sUpstreamOutName = Connection_ToRightFromSegment;
									return pBend1;
								}
							}
							else
							{
								if (pEndNormal.DotProduct(pBendA) < 0.9 &&
									pEndNormal.DotProduct(pBendB) < 0.9)
								{
									sUpstreamOutName = Connection_ToRightFromSegment;
									return pBend1;
								}
								else
								{
									sUpstreamOutName = Connection_ToLeftFromSegment;
									return pBend1;
								}
							}
						}
						else
						{
							// With the two segments nearly parallel, the name is chosen above or
							// below by pEnd.Y, even though pEnd lies mostly sideways.
							if (pEnd.Y < pBend1.Y)
							{
								sUpstreamOutName = Connection_ToBelowFromSegment;
								return pBend1;
							}
							else
							{
								sUpstreamOutName = Connection_ToAboveFromSegment;
								return pBend1;
							}
						}
					}
					else
					{
						// Same parallel test as pBendA·pBendB, here for the case where pEnd lies
						// mostly above or below the junction; the branches mirror the horizontal
						// case with the axes swapped.
						if ((pBend1 - pBend2).Normalize().DotProduct((pBend1 - pBend2b).Normalize()) < 0.9)
						{
							if (pEnd.Y < pBend1.Y)
							{
								if (pEndNormal.DotProduct(pBendA) < 0.9 &&
									pEndNormal.DotProduct(pBendB) < 0.9)
								{
									sUpstreamOutName = Connection_ToBelowFromSegment;
									return pBend1;
								}
								else
								{
									sUpstreamOutName = Connection_ToAboveFromSegment;
									return pBend1;
								}

							}
							else
							{
								if (pEndNormal.DotProduct(pBendA) < 0.9 &&
									pEndNormal.DotProduct(pBendB) < 0.9)
								{
									sUpstreamOutName = Connection_ToAboveFromSegment;
									return pBend1;
								}
								else
								{
									sUpstreamOutName = Connection_ToBelowFromSegment;
									return pBend1;
								}
							}
						}
						else
						{
							if (pEnd.X < pBend1.X)
							{
								sUpstreamOutName = Connection_ToLeftFromSegment;
								return pBend1;
							}
							else
							{
								sUpstreamOutName = Connection_ToRightFromSegment;
								return pBend1;
							}
						}
					}
				}
				else
				{
					// Single-segment case: SplitSegment fills pSnap, and that point is returned.
					// If SplitSegment returns false, control falls through to the panel outlets
					// below.
					if (fiFoundBend != null)
					{
						XYZ pSnap = null;

						if (SplitSegment(fiFoundBend, viewOneLine, ref pSnap))
						{
							double width = Math.Abs(pBend2.X - pBend1.X);
							double height = Math.Abs(pBend2.Y - pBend1.Y);

							// A vertical segment branches left or right by pEnd.X, and a
							// horizontal one branches below or above by pEnd.Y. For example, a
							// segment (0,0)-(0,10) with pEnd (-3,5) gives width 0 < height 10, so
							// the result is ToLeftFromSegment.
							if (width < height)
							{
								if (pEnd.X - pBend1.X < 0)
								{
									sUpstreamOutName = Connection_ToLeftFromSegment;
								}
								else
								{
									sUpstreamOutName = Connection_ToRightFromSegment;
								}
							}
							else
							{
								if (pEnd.Y - pBend1.Y < 0)
								{
									sUpstreamOutName = Connection_ToBelowFromSegment;
								}
								else
								{
									sUpstreamOutName = Connection_ToAboveFromSegment;
								}
							}

							return pSnap;
						}
					}
				}
			}
		}

		// Panel path, reached when es is null or no branch point was returned above.
		if (panelUpstream != null)
		{
			PanelConnectionInfo connections = GetPanelConnectionInfo(panelUpstream, es, true);

			XYZ pClosestOut = null;
			// With exactly one outlet there is no choice; its name and location are taken as they
			// are.
			if (connections.UpstreamConnections.Count == 1)
			{
				sUpstreamOutName = connections.UpstreamConnections.First().sUpstreamOutName;
				pClosestOut = connections.UpstreamConnections.First().pUpstreamOutLocation;
			}
			else if (connections.UpstreamConnections.Count > 1)
			{
				// Used only as a flag: 0 means no outlet has been chosen yet, and -1 means a rule
				// below has chosen one.
				double primary = 0;

				// Risers use a fixed preference: right (when favored or no left exists), left
				// (unless right is favored), below (unless above is favored and exists), above,
				// then left.
				if (bRiser)
				{
					if (connections.ToRight != null && (favorToRight || connections.ToLeft == null))
					{
						primary = -1;
						sUpstreamOutName = Connection_ToRightDown;
						pClosestOut = connections.ToRight.p1;
					}
					else if (connections.ToLeft != null && !favorToRight)
					{
						primary = -1;
						sUpstreamOutName = Connection_ToLeftDown;
						pClosestOut = connections.ToLeft.p1;
					}
					else if (connections.ToBelow != null && (!favorToAbove || connections.ToAbove == null))
					{
						primary = -1;
						sUpstreamOutName = Connection_ToBelowRight;
						pClosestOut = connections.ToBelow.p1;
					}
					else if (connections.ToAbove != null)
					{
						primary = -1;
						sUpstreamOutName = Connection_ToAboveRight;
						pClosestOut = connections.ToAbove.p1;
					}
					else if (connections.ToLeft != null)
					{
						primary = -1;
						sUpstreamOutName = Connection_ToLeftDown;
						pClosestOut = connections.ToLeft.p1;
					}	
				}

				// Checks whether pEnd lies squarely in front of an outlet, within its p1-p2 span
				// and on its outward side; if so, it projects pEnd onto that outlet. These blocks
				// are not chained with else, so a later match overrides an earlier one. For
				// example, an above outlet p1 (0,10), p2 (4,10) with pEnd (2,15) gives
				// ToAboveCentered at (2,10,0).
				if (primary == 0)
				{
					if (connections.ToAbove != null)
					{
						if (connections.ToAbove.p1.X < pEnd.X && pEnd.X < connections.ToAbove.p2.X && pEnd.Y > connections.ToAbove.p1.Y)
						{
							primary = -1;
							sUpstreamOutName = Connection_ToAboveCentered;
							pClosestOut = new XYZ(pEnd.X, connections.ToAbove.p1.Y, 0);
						}
						else if (bRiser && (connections.ToBelow == null || connections.ToAbove.p1.Y < pEnd.Y))
						{
							primary = -1;
							sUpstreamOutName = Connection_ToAboveRight;
							pClosestOut = connections.ToAbove.p1;
						}
					}
					if (connections.ToBelow != null)
					{
						if (connections.ToBelow.p1.X < pEnd.X && pEnd.X < connections.ToBelow.p2.X && pEnd.Y < connections.ToBelow.p1.Y)
						{
							primary = -1;
							sUpstreamOutName = Connection_ToBelowCentered;
							pClosestOut = new XYZ(pEnd.X, connections.ToBelow.p1.Y, 0);
						}
						else if (bRiser)
						{
							primary = -1;
							sUpstreamOutName = Connection_ToBelowRight;
							pClosestOut = connections.ToBelow.p1;
						}
					}
					if (connections.ToLeft != null)
					{
						if (connections.ToLeft.p2.Y < pEnd.Y && pEnd.Y < connections.ToLeft.p1.Y && pEnd.X < connections.ToLeft.p1.X)
						{
							primary = -1;
							sUpstreamOutName = Connection_ToLeftCentered;
							pClosestOut = new XYZ(connections.ToLeft.p1.X, pEnd.Y, 0);
						}
						else if (bRiser && (connections.ToRight == null || connections.ToLeft.p1.X > pEnd.X))
						{
							primary = -1;
							sUpstreamOutName = Connection_ToLeftDown;
							pClosestOut = connections.ToLeft.p1;
						}
					}
					if (connections.ToRight != null)
					{
						if (connections.ToRight.p2.Y < pEnd.Y && pEnd.Y < connections.ToRight.p1.Y && pEnd.X > connections.ToRight.p1.X)
						{
							primary = -1;
							sUpstreamOutName = Connection_ToRightCentered;
							pClosestOut = new XYZ(connections.ToRight.p1.X, pEnd.Y, 0);
						}
						else if (bRiser)
						{
							primary = -1;
							sUpstreamOutName = Connection_ToRightDown;
							pClosestOut = connections.ToRight.p1;
						}
					}
				}

				// Scoring pass: primary is how far pEnd lies out past the outlet in its outward
				// direction, and secondary is the sideways offset. The largest primary wins, and
				// ties within 0.01 go to the smaller secondary. For example, with pEnd.X 20, a
				// right outlet at X 10 scores 10 and a left outlet at X 0 scores -20.
				if (primary == 0)
				{
					double primaryOld = 0;
					double secondary = 0;
					bool preferToRight = false;

					foreach (UpstreamConnectionInfo info in connections.UpstreamConnections)
					{
						double primaryNew = 0;
						double secondaryNew = 0;

						bool connectionIsToRight = false;

						// Outlets whose names fall in none of these groups keep primary and
						// secondary at 0.
						if (info.sUpstreamOutName == Connection_ToAboveCentered ||
							info.sUpstreamOutName == Connection_ToAboveLeft ||
							info.sUpstreamOutName == Connection_ToAboveRight)
						{
							primaryNew = pEnd.Y - info.pUpstreamOutLocation.Y;
							secondaryNew = Math.Abs(pEnd.X - info.pUpstreamOutLocation.X);
						}
						else if (info.sUpstreamOutName == Connection_ToBelowCentered ||
							info.sUpstreamOutName == Connection_ToBelowLeft ||
							info.sUpstreamOutName == Connection_ToBelowRight)
						{
							primaryNew = info.pUpstreamOutLocation.Y - pEnd.Y;
							secondaryNew = Math.Abs(pEnd.X - info.pUpstreamOutLocation.X);
						}
						else if (info.sUpstreamOutName == Connection_ToLeftCentered ||
							info.sUpstreamOutName == Connection_ToLeftUp ||
							info.sUpstreamOutName == Connection_ToLeftDown)
						{
							primaryNew = info.pUpstreamOutLocation.X - pEnd.X;
							secondaryNew = Math.Abs(pEnd.Y - info.pUpstreamOutLocation.Y);
						}
						else if (info.sUpstreamOutName == Connection_ToRightCentered ||
							info.sUpstreamOutName == Connection_ToRightUp ||
							info.sUpstreamOutName == Connection_ToRightDown)
						{
							connectionIsToRight = true;
							primaryNew = pEnd.X - info.pUpstreamOutLocation.X;
							secondaryNew = Math.Abs(pEnd.Y - info.pUpstreamOutLocation.Y);
						}

						// pClosestOut is still null on the first outlet, so the first one is
						// always taken as the baseline.
						if (pClosestOut == null || primaryNew > primaryOld || 
							(primaryNew.Eq(primaryOld, 0.01) && secondaryNew < secondary))
						{
							// When favorToRight is set and a right outlet has already been chosen,
							// no later outlet can replace it.
							if (favorToRight && preferToRight)
							{
								continue;
							}

							preferToRight = connectionIsToRight;
							primaryOld = primaryNew;
							secondary = secondaryNew;

							sUpstreamOutName = info.sUpstreamOutName;
							pClosestOut = info.pUpstreamOutLocation;
						}
					}
				}
			}

			// Falls back to the panel's insertion point when no outlet was chosen, for example
			// when the panel reports no outlets.
			pStart = DMUtil.InsertionPoint(panelUpstream);

			if (pClosestOut != null)
			{
				pStart = pClosestOut;
			}

			// pStartB is the start shifted by the regular rule and pStartSafe an alternative
			// shifted to the opposite edge; pStartC keeps the unshifted start for the final
			// tie-break.
			XYZ pStartB = pStart;
			XYZ pStartC = pStartB;
			XYZ pStartSafe = pStartB;

			// After any shift the scan restarts from the first feeder, so a point moved into
			// another feeder's box is caught on the next pass. The loop ends only after a full
			// pass finds no overlap.
			bool foundAnother = true;

			// Padded boxes keyed by integer element id, built the first time each feeder is seen
			// in this call.
			Dictionary<int, BoundingBoxXYZ> map_SkipIdToBoundingBox = new Dictionary<int, BoundingBoxXYZ>();

			DMElementInfo panelInfo = ElementInfo.GetOneLineInstanceDeviceInfo(panelUpstream);
			while (foundAnother)
			{
				foundAnother = false;

				// Candidates are the first segments of one-line feeders from this panel that
				// belong to other circuits.
				foreach (ElementId idOthers in panelInfo.GetIdList("Link_FeederDownstream"))
				{
					FamilyInstance fiOthers = doc.GetElement(idOthers) as FamilyInstance;
					if (fiOthers == null) continue;

					DMElementInfo fiInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiOthers);
					if (!fiInfo.GetBool("bOneLineFeeder")) continue;
					if (!fiInfo.GetBool("IsFirstSegmentFromUpstream")) continue;
					if (es != null && fiInfo.GetId("idCircuit") == es.Id) continue;

					BoundingBoxXYZ bbFeeder;
					if (!map_SkipIdToBoundingBox.TryGetValue(fiOthers.Id.GetIntValue(), out bbFeeder))
					{
						// The feeder's view box is widened to cover every tag that depends on it.
						// Tags without a box in this view are ignored.
						bbFeeder = fiOthers.get_BoundingBox(viewOneLine);
						double xMin;
						double yMin;
						double xMax;
						double yMax;
						if (bbFeeder != null)
						{
							xMin = bbFeeder.Min.X;
							yMin = bbFeeder.Min.Y;
							xMax = bbFeeder.Max.X;
							yMax = bbFeeder.Max.Y;
							foreach (ElementId idTag in fiOthers.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
							{
								IndependentTag tagFeeder = doc.GetElement(idTag) as IndependentTag;

								if (tagFeeder != null)
								{
									bbFeeder = tagFeeder.get_BoundingBox(viewOneLine);
									if (bbFeeder != null)
									{
										xMin = Math.Min(xMin, bbFeeder.Min.X);
										yMin = Math.Min(yMin, bbFeeder.Min.Y);
										xMax = Math.Max(xMax, bbFeeder.Max.X);
										yMax = Math.Max(yMax, bbFeeder.Max.Y);
									}

								}
							}
						}
						else
						{
							// less efficient, but probably fine since this happens infrequently
							XYZ pFiLocation = DMUtil.InsertionPoint(fiOthers);
							xMin = pFiLocation.X;
							yMin = pFiLocation.Y;
							xMax = pFiLocation.X;
							yMax = pFiLocation.Y;
						}

						// This info is *SO COSTLY* -- we can have dozens of panels each checking 1000+ feeders
						//  each of which has upstream + downstream
						// Cache which IDs are in it once and use that to find in the following loop
						// In addition, cache the bounding box for the feeder + the tags associated with
						//  it so that we're not re-calculating it if another board is running this calc
						DMElementInfo panelGenInfo = ElementInfo.GetDocumentInfo(doc);
						double dRoomForFeederEdit;
						dRoomForFeederEdit = DMUtil.Dimscale(viewOneLine, panelGenInfo.GetDouble("OLD_feeder_offset_Fire"));
						// A stored offset of 0 is replaced by a fixed 0.3, scaled for the view in
						// the same way.
						if (dRoomForFeederEdit == 0) dRoomForFeederEdit = DMUtil.Dimscale(viewOneLine, 0.3 /* feet */);

						// Padding is added across the outlet direction: left and right outlets
						// widen the box in Y, and above and below outlets widen it in X. For
						// example, a pad of 0.3 turns a Y range of 2..4 into 1.7..4.3.
						if (sUpstreamOutName == Connection_ToRightDown ||
							sUpstreamOutName == Connection_ToRightUp ||
							sUpstreamOutName == Connection_ToRightCentered ||
							sUpstreamOutName == Connection_ToLeftDown ||
							sUpstreamOutName == Connection_ToLeftUp ||
							sUpstreamOutName == Connection_ToLeftCentered)
						{
							yMin -= dRoomForFeederEdit;
							yMax += dRoomForFeederEdit;
						}

						if (sUpstreamOutName == Connection_ToAboveRight ||
							sUpstreamOutName == Connection_ToAboveLeft ||
							sUpstreamOutName == Connection_ToAboveCentered ||
							sUpstreamOutName == Connection_ToBelowRight ||
							sUpstreamOutName == Connection_ToBelowLeft ||
							sUpstreamOutName == Connection_ToBelowCentered)
						{
							xMin -= dRoomForFeederEdit;
							xMax += dRoomForFeederEdit;
						}

						XYZ pFeedStart;
						XYZ pFeedEnd;
						// A straight feeder running the same way as the outlet gets a further 10%
						// of the pad along the other axis. For example, a vertical feeder running
						// upward with an above outlet gets this extra in Y.
						if (GetFeederPoints(fiOthers, out pFeedStart, out pFeedEnd))
						{
							if (DMUtil.EqualX(pFeedStart, pFeedEnd))
							{
								if (pFeedStart.Y < pFeedEnd.Y)
								{
									if (sUpstreamOutName == Connection_ToAboveRight ||
										sUpstreamOutName == Connection_ToAboveLeft ||
										sUpstreamOutName == Connection_ToAboveCentered)
									{
										yMin -= dRoomForFeederEdit * 0.1;
										yMax += dRoomForFeederEdit * 0.1;
									}
								}
								else
								{
									if (sUpstreamOutName == Connection_ToBelowRight ||
										sUpstreamOutName == Connection_ToBelowLeft ||
										sUpstreamOutName == Connection_ToBelowCentered)
									{
										yMin -= dRoomForFeederEdit * 0.1;
										yMax += dRoomForFeederEdit * 0.1;
									}
								}
							}
							else if (DMUtil.EqualY(pFeedStart, pFeedEnd))
							{
								if (pFeedStart.X < pFeedEnd.X)
								{
									if (sUpstreamOutName == Connection_ToRightDown ||
										sUpstreamOutName == Connection_ToRightUp ||
										sUpstreamOutName == Connection_ToRightCentered)
									{
										xMin -= dRoomForFeederEdit * 0.1;
										xMax += dRoomForFeederEdit * 0.1;
									}
								}
								else
								{
									if (sUpstreamOutName == Connection_ToLeftDown ||
										sUpstreamOutName == Connection_ToLeftUp ||
										sUpstreamOutName == Connection_ToLeftCentered)
									{
										xMin -= dRoomForFeederEdit * 0.1;
										xMax += dRoomForFeederEdit * 0.1;
									}
								}
							}
						}

						// The cached box is flat at Z 0 and holds all the padding above, so later
						// passes compare against the same rectangle.
						bbFeeder = new BoundingBoxXYZ();
						bbFeeder.Min = new XYZ(xMin, yMin, 0);
						bbFeeder.Max = new XYZ(xMax, yMax, 0);

						map_SkipIdToBoundingBox.Add(fiOthers.Id.GetIntValue(), bbFeeder);
					}
					
					bool bFoundOverlap = false;

					// The inequalities are strict, so a point moved exactly onto Min or Max no
					// longer counts as inside this box, and the same box cannot trigger again.
					if (pStartB.X > bbFeeder.Min.X && pStartB.X < bbFeeder.Max.X &&
						pStartB.Y > bbFeeder.Min.Y && pStartB.Y < bbFeeder.Max.Y)
					{
						// Down outlets move to the box bottom, Up outlets to the top, Right
						// outlets of the above and below kind to the right edge, and Left ones to
						// the left edge; each keeps the original pStart value on the other axis.
						// Centered names move only pStartB and leave pStartSafe for the check
						// below.
						if (sUpstreamOutName == Connection_ToRightDown || sUpstreamOutName == Connection_ToLeftDown)
						{
							pStartB = new XYZ(pStart.X, bbFeeder.Min.Y, 0);
							pStartSafe = pStartB;
						}
						else if (sUpstreamOutName == Connection_ToRightUp || sUpstreamOutName == Connection_ToLeftUp)
						{
							pStartB = new XYZ(pStart.X, bbFeeder.Max.Y, 0);
							pStartSafe = pStartB;
						}
						else if (sUpstreamOutName == Connection_ToRightCentered || sUpstreamOutName == Connection_ToLeftCentered)
						{
							pStartB = new XYZ(pStart.X, bbFeeder.Min.Y, 0);
						}
						else if (sUpstreamOutName == Connection_ToAboveRight || sUpstreamOutName == Connection_ToBelowRight)
						{
							pStartB = new XYZ(bbFeeder.Max.X, pStart.Y, 0);
							pStartSafe = pStartB;
						}
						else if (sUpstreamOutName == Connection_ToAboveLeft || sUpstreamOutName == Connection_ToBelowLeft)
						{
							pStartB = new XYZ(bbFeeder.Min.X, pStart.Y, 0);
							pStartSafe = pStartB;
						}
						else
						{
							pStartB = new XYZ(bbFeeder.Min.X, pStart.Y, 0);
						}
						foundAnother = true;
						bFoundOverlap = true;
					}

					// For centered names pStartSafe goes to the opposite edge (Max.Y, or Max.X),
					// which gives a second candidate on the other side of the same box.
					if (pStartSafe.X > bbFeeder.Min.X && pStartSafe.X < bbFeeder.Max.X &&
						pStartSafe.Y > bbFeeder.Min.Y && pStartSafe.Y < bbFeeder.Max.Y)
					{
						if (sUpstreamOutName == Connection_ToRightCentered || sUpstreamOutName == Connection_ToLeftCentered)
						{
							pStartSafe = new XYZ(pStart.X, bbFeeder.Max.Y, 0);
							foundAnother = true;
							bFoundOverlap = true;
						}
						else if (sUpstreamOutName == Connection_ToAboveCentered || sUpstreamOutName == Connection_ToBelowCentered)
						{
							pStartSafe = new XYZ(bbFeeder.Max.X, pStart.Y, 0);
							foundAnother = true;
							bFoundOverlap = true;
						}
					}
					// Stops this pass at the first shift so that the rescan above starts from the
					// new position.
					if (bFoundOverlap) break;
				}
			}

			// If both the 'regular' StartB and the 'safe' StartSafe are equidistant from the end, pick the one
			// closest to the original start. Otherwise, pick the one closest to the end.
			if (pEnd.DistanceTo(pStartB).Eq(pEnd.DistanceTo(pStartSafe), 0.01))
			{
				// For example, with both candidates 5.0 from pEnd, the one that moved less from
				// pStartC is kept.
				if (pStartC.DistanceTo(pStartB) < pStartC.DistanceTo(pStartSafe))
				{
					pStart = pStartB;
				}
				else
				{
					pStart = pStartSafe;
				}
			}
			else
			{
				if (pEnd.DistanceTo(pStartB) < pEnd.DistanceTo(pStartSafe))
				{
					pStart = pStartB;
				}
				else
				{
					pStart = pStartSafe;
				}
			}
		}
		// Still null only when es gave no branch point and there is no upstream panel.
		return pStart;
	}

	// Sort helper to avoid unstable ordering on equal positions
	private static int CompareCoordThenId(double dPrimaryLeft, double dPrimaryRight, bool bDescending, double dSecondaryLeft, double dSecondaryRight, ElementId idLeft, ElementId idRight)
	{
		// Descending reverses only the primary comparison; the secondary value is always
		// ascending. The double CompareTo applies no tolerance, so 1.0000001 and 1.0 are ordered
		// rather than tied.
		int nCompare = bDescending
			? dPrimaryRight.CompareTo(dPrimaryLeft)
			: dPrimaryLeft.CompareTo(dPrimaryRight);
		if (nCompare != 0)
			return nCompare;

		nCompare = dSecondaryLeft.CompareTo(dSecondaryRight);
		if (nCompare != 0)
			return nCompare;

		return CompareIdOnly(idLeft, idRight);
	}

	/// <summary>
	/// Same ordering without a secondary key: primary coordinate, then element id.
	/// </summary>
	private static int CompareCoordThenId(double dPrimaryLeft, double dPrimaryRight, bool bDescending, ElementId idLeft, ElementId idRight)
	{
		int nCompare = bDescending
			? dPrimaryRight.CompareTo(dPrimaryLeft)
			: dPrimaryLeft.CompareTo(dPrimaryRight);
		if (nCompare != 0)
			return nCompare;

		return CompareIdOnly(idLeft, idRight);
	}

	private static int CompareIdOnly(ElementId idLeft, ElementId idRight)
	{
		// A null id maps to long.MinValue, so entries without an id sort before all others.
		long lLeft = idLeft == null ? long.MinValue : idLeft.GetIdValue();
		long lRight = idRight == null ? long.MinValue : idRight.GetIdValue();
		return lLeft.CompareTo(lRight);
	}

	/// <summary>
	/// Returns the panel's first feeder segments with their panel-side and far ends, and an empty
	/// list for a null or deleted panel. The axis and direction are overwritten for each accepted
	/// feeder, so the last one processed decides the sort for the whole list.
	/// </summary>
	public static List<CircuitFeederOrderInfo> GetCircuitFeederOrder(FamilyInstance panelOneLine, View viewOneLine)
	{
		List<CircuitFeederOrderInfo> feederOrder = new List<CircuitFeederOrderInfo>();

		if (panelOneLine == null || !panelOneLine.IsValidObject) { return feederOrder; }

		Document doc = panelOneLine.Document;
		DMElementInfo panelDeviceInfo = ElementInfo.GetOneLineInstanceDeviceInfo(panelOneLine);

		bool bSortByY = true;
		bool bSortAscending = true;

		foreach (ElementId idFeed in panelDeviceInfo.GetIdList("Link_FeederDownstream"))
		{
			FamilyInstance f = doc.GetElement(idFeed) as FamilyInstance; if (f == null) { continue; }
			DMElementInfo feederInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(f);
			if (!feederInfo.GetBool("bOneLineFeeder") || !feederInfo.GetBool("IsFirstSegmentFromUpstream"))
			{
				continue;
			}

			ElementId idCircuit = feederInfo.GetId("idCircuit");
			XYZ pEnd1, pEnd2;

			if (!GetFeederPoints(f, out pEnd1, out pEnd2)) { continue; }

			double width = Math.Abs(pEnd2.X - pEnd1.X);
			double height = Math.Abs(pEnd2.Y - pEnd1.Y);

			// Width equal to height counts as horizontal, so a zero-length feeder sorts by Y,
			// descending.
			if (width >= height)
			{
				// Horizontal feeder, top circuits first, left to right
				bSortByY = true;
				bSortAscending = false;
			}
			else
			{
				// Vertical feeder, left circuits first, bottom to top
				bSortByY = false;
				bSortAscending = true;
			}

			XYZ pollocation = DMUtil.InsertionPoint(panelOneLine);
			// The end nearer the panel's insertion point becomes the start; on an exact tie the
			// strict < picks pEnd2.
			XYZ pStartTemp = pEnd1.DistanceTo(pollocation) < pEnd2.DistanceTo(pollocation) ? pEnd1 : pEnd2; // pstarttemp from xy of panel
			// pStartTemp is one of the two point objects, so this selects the other one as the far
			// end.
			XYZ pEndTemp = (pStartTemp == pEnd1) ? pEnd2 : pEnd1;

			double sortKey = bSortByY ? pStartTemp.Y : pStartTemp.X;
            FamilyInstance fiDownstreamDevice = null;
            XYZ pDownstreamDevice = null;
            // A missing, invalid or non-FamilyInstance downstream id leaves the device and its
            // point null; GetCircuitFirstDeviceOrder drops such entries.
            ElementId idDownstreamDevice = feederInfo.GetId("Link_Downstream");
            if (idDownstreamDevice != null && idDownstreamDevice != ElementId.InvalidElementId)
            {
                fiDownstreamDevice = doc.GetElement(idDownstreamDevice) as FamilyInstance;
                if (fiDownstreamDevice != null)
				{
                    pDownstreamDevice = DMUtil.InsertionPoint(fiDownstreamDevice);
				}
			}

			feederOrder.Add(new CircuitFeederOrderInfo(idCircuit, f, fiDownstreamDevice, pStartTemp, pEndTemp, pDownstreamDevice, sortKey));
		}

		// FEEDERS ARE IN CORRECT ORDER, ASC OR DESC, AS REQUIRED
		// Use stable sort with ElementId tiebreaker to ensure consistent ordering
		feederOrder.Sort(delegate(CircuitFeederOrderInfo a, CircuitFeederOrderInfo b)
		{
			// The secondary key is the other coordinate of the panel-side end. For example,
			// horizontal feeders at Y 10, 10 and 5 come out as the two Y 10 feeders, left to right
			// by X, then the one at Y 5.
			return CompareCoordThenId(a.sortPosition, b.sortPosition, !bSortAscending, bSortByY ? a.pFeederStart.X : a.pFeederStart.Y, bSortByY ? b.pFeederStart.X : b.pFeederStart.Y, a.idCircuit, b.idCircuit);
		});

		return feederOrder;
	}

    /// <summary>
    /// Get circuits connected to device on feeder and ordered appropriately
    /// </summary>
    /// <param name="panelOneLine"></param>
    /// <returns></returns>
    public static List<CircuitFeederOrderInfo> GetCircuitFirstDeviceOrder(FamilyInstance panelOneLine, View viewOneLine)
    {
        // Starts from the feeder-end order, then replaces each sortPosition with the downstream
        // device's coordinate on the chosen axis. This changes the entries in place.
        List<CircuitFeederOrderInfo> feederOrder = GetCircuitFeederOrder(panelOneLine, viewOneLine);

		// Removing the items from the lists here in order to prevent null onspects if we don't get a firstdevice or device point
		// is going to be referenced
        feederOrder.RemoveAll(info => info.fiFirstDevice == null || info.pFirstDevice == null);

        if (feederOrder.Count == 0) { return feederOrder; }

        var RePositionTest = feederOrder[0];

        // Only the first remaining entry's feeder shape decides the axis for every entry.
        var dWidth = Math.Abs(RePositionTest.pFeederEnd.X - RePositionTest.pFeederStart.X);
        var dHeight = Math.Abs(RePositionTest.pFeederEnd.Y - RePositionTest.pFeederStart.Y);

        bool bSortByY = dWidth >= dHeight;

        foreach (CircuitFeederOrderInfo info in feederOrder)
        {
            info.sortPosition = bSortByY ? info.pFirstDevice.Y : info.pFirstDevice.X;
        }

        feederOrder.Sort(delegate(CircuitFeederOrderInfo a, CircuitFeederOrderInfo b)
        {
            // The descending flag is bSortByY. For horizontal feeders this orders devices top
            // first by Y, then left to right by X. For vertical feeders it orders them left to
            // right by X, then bottom to top by Y.
            return CompareCoordThenId(a.sortPosition, b.sortPosition, bSortByY, bSortByY ? a.pFirstDevice.X : a.pFirstDevice.Y, bSortByY ? b.pFirstDevice.X : b.pFirstDevice.Y, a.idCircuit, b.idCircuit);
        });

        return feederOrder;
	}
	
	// Find the parent circuit on the riser feeding this downstream device
	// By testing against which model the riser feeder terminates on
	public static ElectricalSystem FindParentCircuitOnRiser(ElectricalSystem es, FamilyInstance fiFirstDeviceOneLine, FamilyInstance fiPanelModel, View viewOneLine)
	{
		// Returns the first other circuit on the panel model whose one-line devices include
		// fiFirstDeviceOneLine, or null when any input is missing.
		if (es == null || fiFirstDeviceOneLine == null || fiPanelModel == null) return null;
		
		MEPModel panelMEPModel = fiPanelModel.MEPModel;
		if (panelMEPModel == null) return null;
		
		// Check key devices on other circuits on this panel model to see if they are backchained to the
		// device on the systems we're looking for.  If they are, this is the parent circuit
		foreach (ElectricalSystem esBackchainFeeder in panelMEPModel.GetAssignedElectricalSystems())
		{
			// The circuit being traced is skipped, so it can never be reported as its own parent.
			if (esBackchainFeeder.Id != es.Id)
			{
				// Key off the devices on each other circuit the device we're starting from is connected to via the ...Link_Downstream parameter 
				// i.e., because we're close to connected leg of the feeder.
				List<Tuple<FamilyInstance, FamilyInstance>> devices = GetDevicesOnCircuitInOneLine(esBackchainFeeder, viewOneLine.Id);
				foreach (var deviceTuple in devices)
				{
					// Item2 is the downstream member of each pair. The match is by element id, and
					// the first match in the panel's circuit order wins.
					FamilyInstance fiDownstream = deviceTuple.Item2;
					if (fiDownstream != null && fiDownstream.Id == fiFirstDeviceOneLine.Id)
					{	
						// Found the parent circuit
						return esBackchainFeeder;
					}
				}
			}
		}
		
		// No other circuit on the panel leads to this device in the view.
		return null;
	}
}
}
