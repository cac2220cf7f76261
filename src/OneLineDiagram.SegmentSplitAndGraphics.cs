/*
 * Edits feeder segments on a Revit one-line diagram view: it splits a segment in two, moves, swaps
 * or flips the graphic a segment carries, removes a whole feeder, and reads a symbol's width from
 * its family document. Each segment keeps its state in a DMElementInfo record (IsDefaultSegment,
 * Graphic_File, Graphic_GroupId, IsFirstSegmentFromUpstream, circuit and device ids, feeder
 * links), and the setters write that record with SaveDuringTransaction. The commands prompt for a
 * selection first and then make their changes inside a Transaction or TransactionGroup, rolling
 * the group back when the user cancels. MoveGraphicSegment can call SplitSegment to make room for
 * a graphic and then hands both segments to SwapSegments, which exchanges symbols, symbol
 * locations, labels and stored flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region Public functions

        /// <summary>
        /// Splits a feeder segment in two and returns the new piece in fiNewSegment. pSplit is both
        /// input and output: null or a point at or beyond the far end means the midpoint, and on
        /// return it holds the split point actually used. The method starts and commits its own
        /// transaction, so callers must not have one open, although a TransactionGroup is fine. It
        /// returns false if the endpoints can't be read or the commit fails.
        /// </summary>
        public static bool SplitSegment(FamilyInstance fiSegment, View viewOneLine, ref XYZ pSplit, out FamilyInstance fiNewSegment)
        {
            fiNewSegment = null;
            XYZ p1;
            XYZ p2;
            // When the endpoints can't be read, pSplit is reset to the origin and nothing in the
            // document changes.
            if (!GetFeederPoints(fiSegment, out p1, out p2))
            {
                pSplit = new XYZ();
                return false;
            }
            Document doc = fiSegment.Document;
            DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);
            ElectricalSystem circuit = null;
            // Read before the split, because the first-from-upstream role may move to the new
            // piece later on.
            bool bFirstSegmentFromUpstream = oneLineInfo.GetBool("IsFirstSegmentFromUpstream");
            FamilySymbol newSegmentSymbol = null;
            // A default segment gives its own symbol to the new piece. Otherwise the symbol comes
            // from another default segment of the same feeder or from the loaded default graphic,
            // and falls back to this segment's symbol if neither is valid.
            if (GetIsDefaultSegment(fiSegment))
            {
                newSegmentSymbol = fiSegment.Symbol;
            }
            else
            {
                newSegmentSymbol = DefaultFeederSegmentSymbol(fiSegment, doc);
                if (newSegmentSymbol == null || !newSegmentSymbol.IsValidObject)
                {
                    newSegmentSymbol = fiSegment.Symbol;
                }
            }
            // Both widths are read here, before the transaction starts, because FamilySymbolWidth
            // opens and closes family documents.
            double defaultSegmentWidth = FamilySymbolWidth(viewOneLine, fiSegment.Symbol);
            double newSegmentWidth = FamilySymbolWidth(viewOneLine, newSegmentSymbol);
            using (Transaction transaction = new Transaction(doc, "t"))
            {
                transaction.Start();
                // l is the distance from p1 along p1→p2. For a segment 10 long: a null pSplit
                // gives 5, a pSplit 12 from p1 also gives 5, and a pSplit 3 from p1 gives 3.
                // pSplit need not lie on the segment, because only its distance from p1 is used
                // and Polar puts the result on the line.
                double l = 0;
                if (pSplit == null)
                {
                    l = p1.DistanceTo(p2) * 0.5;
                }
                else
                {
                    l = p1.DistanceTo(pSplit);
                    if (l.EqGreater(p1.DistanceTo(p2)))
                    {
                        l = p1.DistanceTo(p2) * 0.5;
                    }
                }
                pSplit = DMUtil.Polar(p1, DMUtil.Angle(p1, p2), l);
                ElementId idCircuit = oneLineInfo.GetId("idCircuit");
                ElementId idDeviceDownstream = null;
                ElementId idPanelUpstream = null;
                // inCon stays 1 and both device ids stay null unless the segment stores a valid
                // circuit id.
                int inCon = 1;
                if (idCircuit != ElementId.InvalidElementId)
                {
                    circuit = doc.GetElement(idCircuit) as ElectricalSystem;
                    idDeviceDownstream = oneLineInfo.GetId("idDeviceDownstream");
                    idPanelUpstream = oneLineInfo.GetId("idPanelUpstream");
                    inCon = oneLineInfo.GetInt("iConnectionNumber");
                }
                // Whether the segment has a SymbolLocation parameter selects the branch. With one,
                // the split steers around the graphic and the graphic stays on the original
                // instance. Without one, the original simply keeps the upstream part.
                Parameter ocpLocParam = fiSegment.LookupParameter(SymbolLocation);
                FamilyInstance panelUpstreamDevice = DeviceFromModel(doc, idPanelUpstream, viewOneLine.Id);
                FamilyInstance deviceDownstreamDevice = DeviceFromModel(doc, idDeviceDownstream, viewOneLine.Id);
                if (ocpLocParam != null)
                {
                    // The insertion point and the tag head positions are recorded before any
                    // geometry changes, so the tags can be put back relative to the graphic
                    // afterwards.
                    XYZ ipInsertion = DMUtil.InsertionPoint(fiSegment);
                    IDictionary<ElementId, XYZ> labelLocations = new Dictionary<ElementId, XYZ>();
                    foreach (ElementId id in fiSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    {
                        IndependentTag tm = doc.GetElement(id) as IndependentTag;
                        if (tm != null)
                        {
                            labelLocations[id] = tm.TagHeadPosition;
                        }
                    }
                    // The graphic lies before the split point, so the original keeps p1 and is
                    // shortened. With location 2 and width 1, an l of 2.5 is pushed to 3 so the
                    // cut falls past the end of the graphic.
                    if (ocpLocParam.AsDouble() < l)
                    {
                        if (l < (ocpLocParam.AsDouble() + defaultSegmentWidth))
                        {
                            l = (ocpLocParam.AsDouble() + defaultSegmentWidth);
                            pSplit = DMUtil.Polar(p1, DMUtil.Angle(p1, p2), l);
                        }
                        DMUtil.SetParam(fiSegment, SegmentLength, l);
                        // The new default segment covers the downstream remainder, from pSplit to
                        // p2.
                        fiNewSegment = InsertLine(viewOneLine, pSplit, p2, newSegmentSymbol, transaction);
                        InitializeLine(fiNewSegment, deviceDownstreamDevice, panelUpstreamDevice, circuit, idDeviceDownstream,
                            inCon, viewOneLine);
                        // Marking the piece as default also clears its Graphic_File and sets its
                        // Graphic_GroupId to 0.
                        SetIsDefaultSegment(fiNewSegment, true, "", 0);
                    }
                    else
                    {
                        double OCPLoc = ocpLocParam.AsDouble();
                        // The graphic lies at or after the split point, so the cut is pulled back
                        // in front of it. With location 8 and width 1, an l of 7.5 becomes 7. With
                        // location 0.5 and width 1 there is no room in front of the graphic (0.5 −
                        // 1 < 0), so l is halved instead.
                        if (l > (ocpLocParam.AsDouble() - defaultSegmentWidth))
                        {
                            double dLocation = ocpLocParam.AsDouble() - defaultSegmentWidth;
                            if (dLocation > 0)
                            {
                                l = dLocation;
                            }
                            else
                            {
                                //no sense leaving new feeder width based label offset location in this case because split goes behind
                                l = l * 0.5;
                            }
                            pSplit = DMUtil.Polar(p1, DMUtil.Angle(p1, p2), l);
                        }
                        // The original will be moved forward by l, so its graphic must sit l
                        // nearer to its new start. For example, location 8 with l of 7 gives 1.
                        double dOCPNewLoc = ocpLocParam.AsDouble() - l;
                        // A temporary instance of the original symbol is placed from pSplit to p2
                        // only to read the SymbolLocation it carries, which then serves as a lower
                        // bound, and it is deleted right after.
                        FamilyInstance fiTemp = InsertLine(viewOneLine, pSplit, p2, fiSegment.Symbol, transaction);
                        Parameter paramTemp = fiTemp.LookupParameter(SymbolLocation);
                        if (paramTemp != null)
                        {
                            dOCPNewLoc = Math.Max(dOCPNewLoc, paramTemp.AsDouble());
                        }
                        // A location within 0.01 of zero is not written, so the segment keeps its
                        // existing value.
                        if (!dOCPNewLoc.Eq(0, 0.01))
                        {
                            SetSymbolLocation(fiSegment, dOCPNewLoc, transaction);
                        }
                        doc.Delete(fiTemp.Id);
                        // The original is shortened to the remainder and then moved by pSplit − p1
                        // so that it starts at the split point and still ends at p2.
                        DMUtil.SetParam(fiSegment, SegmentLength, p1.DistanceTo(p2) - l);
                        ElementTransformUtils.MoveElement(doc, fiSegment.Id, (pSplit - p1));
                        // The new default piece fills the upstream gap from p1 to pSplit.
                        fiNewSegment = InsertLine(viewOneLine, p1, pSplit, newSegmentSymbol, transaction);
                        InitializeLine(fiNewSegment, deviceDownstreamDevice, panelUpstreamDevice, circuit, idDeviceDownstream,
                            inCon, viewOneLine);
                        SetIsDefaultSegment(fiNewSegment, true, "", 0);
                        // The new piece now starts at p1, so the first-from-upstream flag moves to
                        // it and is cleared on the original.
                        if (bFirstSegmentFromUpstream)
                        {
                            SetIsFirstSegmentFromUpstream(fiSegment, !bFirstSegmentFromUpstream);
                            SetIsFirstSegmentFromUpstream(fiNewSegment, bFirstSegmentFromUpstream);
                            SetIsDefaultSegment(fiNewSegment, true, "", 0);
                        }

                    }
                    // Only tags whose positions were recorded before the edit are rebuilt. Each
                    // one is re-created on fiSegment and the old tag is removed.
                    foreach (ElementId id in fiSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                    {
                        IndependentTag oldLabel = doc.GetElement(id) as IndependentTag;
                        if (oldLabel != null)
                        {
                            if (labelLocations.ContainsKey(id))
                            {
                                XYZ oldTagHeadPosition = labelLocations[id];
                                XYZ newTagHeadPosition = oldLabel.TagHeadPosition;
                                // When there is no insertion point, the tag keeps its current head
                                // position. Otherwise it keeps the same angle and distance from
                                // the graphic's moved insertion point.
                                if (ipInsertion != null)
                                {
                                    // set tags on new segment so that tag location same relative position to
                                    // ocp symbol relative to the original segment's symbol insertion pt

                                    double angle = DMUtil.Angle(ipInsertion, oldTagHeadPosition);
                                    newTagHeadPosition = DMUtil.Polar(DMUtil.InsertionPoint(fiSegment), angle,
                                        ipInsertion.DistanceTo(oldTagHeadPosition));
                                }
                                // The old tag is deleted only after a replacement has been
                                // created, and an ArgumentException during that delete is ignored.
                                IndependentTag newLabel = CreateTag(doc, viewOneLine.Id, fiSegment,
                                    oldLabel.GetTypeId(), newTagHeadPosition, oldLabel);
                                if (newLabel != null)
                                {
                                    try
                                    {
                                        doc.Delete(id);
                                    }
                                    catch (ArgumentException)
                                    {

                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No symbol location: the original keeps p1→pSplit and the new default piece
                    // covers pSplit→p2.
                    DMUtil.SetParam(fiSegment, SegmentLength, l);
                    fiNewSegment = InsertLine(viewOneLine, pSplit, p2, newSegmentSymbol, transaction);
                    InitializeLine(fiNewSegment, deviceDownstreamDevice, panelUpstreamDevice, circuit, idDeviceDownstream,
                        inCon, viewOneLine);
                    SetIsDefaultSegment(fiNewSegment, true, "", 0);
                }
                // A commit that does not succeed returns false before any feeder links are
                // updated.
                TransactionStatus transactionStatus = transaction.Commit();
                if (transactionStatus != TransactionStatus.Committed)
                {
                    return false;
                }
            }
            // After the commit, the segments in the original's Link_Feeder list plus both halves
            // are passed together to AddFeederLinkIds, so the new piece joins the same link group.
            List<FamilyInstance> linkedSegments = oneLineInfo.GetIdList("Link_Feeder")
                .Select(x => doc.GetElement(x) as FamilyInstance).ToList();
            linkedSegments.Add(fiSegment);
            linkedSegments.Add(fiNewSegment);
            AddFeederLinkIds(linkedSegments, true);
            // Success also requires that the new piece still exists as a valid element.
            return fiNewSegment != null && fiNewSegment.IsValidObject;
        }

        /// <summary>
        /// Opens the symbol's family for editing to read a width. It first looks for the
        /// SymbolWidth value of the family type whose name matches the symbol. If none is found, it
        /// takes SegmentLength from the first type that has a value, and it returns 0 when neither
        /// parameter yields a value. The family document is always closed without saving.
        /// </summary>
        public static double FamilySymbolWidth(View viewToCreateOn, FamilySymbol fs)
        {
            Document famDoc = fs.Document;
            Family fam = fs.Family;
            Document feederDoc = DMUtil.EditFamilyWithoutWarnings(famDoc, fam);
            double width = 0;
            bool bFamTypeLookupFail = false;
            try
            {
                //check if doc has SymbolWidth param
                FamilyParameter fpWidth = feederDoc.FamilyManager.get_Parameter(SymbolWidth);
                if (fpWidth != null)
                {
                    foreach (FamilyType type in feederDoc.FamilyManager.Types)
                    {
                        if (type.Name != fs.Name || !type.AsDouble(fpWidth).HasValue)
                            continue;
                        width = type.AsDouble(fpWidth).Value;
                        // The flag is set once a matching width has been found, which skips the
                        // SegmentLength fallback.
                        bFamTypeLookupFail = true;
                        break;
                    }
                }
                //else check if doc has feederlength param
                if (!bFamTypeLookupFail)
                {
                    FamilyParameter fpLength = feederDoc.FamilyManager.get_Parameter(SegmentLength);
                    if (fpLength != null)
                    {
                        // The fallback ignores type names and takes the first type that has a
                        // value.
                        foreach (FamilyType type in feederDoc.FamilyManager.Types)
                        {
                            if (!type.AsDouble(fpLength).HasValue)
                                continue;
                            width = type.AsDouble(fpLength).Value;
                            break;
                        }
                    }
                }
            }
            finally
            {
                // Closing with false discards the edit session, and any exception thrown by Close
                // is swallowed so the width found is still returned.
                if (feederDoc != null && feederDoc.IsValidObject)
                {
                    try
                    {
                        feederDoc.Close(false);
                    }
                    catch
                    {
                    }
                }
            }
            return width;
        }

        public static void FilletFeeder(UIDocument uidoc, string commandName)
        {
            FilletFeederImpl(uidoc, commandName);
        }

        /// <summary>
        /// Remove a feeder.
        /// </summary>
        /// <remarks>If the selected element has multiple feeders going to it, the feeder signified by the pick 
        /// point is removed. If neither a feeder or downstream device was selected, we do nothing.  As a 
        /// feeder has two ends, selecting a feeder will always remove the feeder.</remarks>
        public static void RemoveFeeder(UIDocument uidoc, string commandName)
        {
            // The user picks either a one-line device or a feeder segment, the segments of the
            // chosen feeder are collected, and they are all deleted in one transaction. Cancelling
            // the pick or picking neither kind of element does nothing.
            Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;

            FamilyInstance fiDownstream;
            FamilyInstance fiSegment;
            if (!SelectOneLineElement("Select feeder or downstream equipment being fed by feeder to remove:", uidoc, out fiDownstream, out fiSegment))
                return;
            List<FamilyInstance> segments = null;
            if (fiDownstream != null)
            {
                DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDownstream);
                ElementId idDevice = oneLineInfo.GetId("idOneLineDevice");
                // The device path works on the model equipment behind the one-line symbol, because
                // feeders are found from the model's circuits.
                FamilyInstance fiDevice = DeviceModelFromOneLine(fiDownstream);
                if (fiDevice == null || !fiDevice.IsValidObject)
                    return;
                List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(fiDevice);
                int iFeeder = 1;
                if (feeders.Count == 0)
                {
                    DMUtil.MessageBox("Selected electrical equipment is not connected to anything else.");
                    return;
                }

                // A single feeder is removed without asking. With more feeders, only the first two
                // are offered in the dialog.
                if (feeders.Count == 1)
                {
                    segments = FeederFromDeviceModel(fiDevice, 1, viewOneLine.Id);
                    DMElementInfo oneLineInfo2 =
                        ElementInfo.GetOneLineInstanceDeviceInfo(feeders[0].BaseEquipment);
                }
                else
                {
                    int iResult = DMUtil.DoTaskDialog("Which feeder do you want to remove?", ""
                        , "Feeder 1 (From " + feeders[0].BaseEquipment.Name + "-" + feeders[0].CircuitNumber + ")"
                        , "Feeder 2 (From " + feeders[1].BaseEquipment.Name + "-" + feeders[1].CircuitNumber + ")", 1, true);
                    // The dialog result 0 cancels, 2 chooses the second feeder, and any other
                    // value keeps the first.
                    if (iResult == 0)
                        return;
                    if (iResult == 2)
                        iFeeder = 2;
                    // FeederFromDeviceModel is given a one-based feeder index here.
                    segments = FeederFromDeviceModel(fiDevice, iFeeder, viewOneLine.Id);
                }
            }
            else if (fiSegment != null)
            {
                segments = FeederFromFeederSegment(fiSegment);
            }
            else
            {
                return;
            }

            // remove feeder
            using (Transaction trans = new Transaction(doc, commandName))
            {
                trans.Start();
                // Every collected segment is deleted in one call, which also makes it a single
                // undo step.
                List<ElementId> deleteIdSet = segments.Select(fi => (new ElementId(fi.Id.GetIntValue()))).ToList();
                doc.Delete(deleteIdSet);
                trans.Commit();
            }
        }



        /// <summary>
        /// Graphically flip a feeder
        /// </summary>
        public static void GraphicFlip(UIDocument uidoc, string commandName)
        {
            // Toggles the vertical setting of a picked segment's graphic and redraws the line
            // against its upstream and downstream devices. The work is wrapped in a
            // TransactionGroup that is assimilated into one undo entry.
            Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;

            FamilyInstance fiSegment = SelectOneLineFeeder("Select feeder segment with graphic to flip:", uidoc);
            if (fiSegment == null || !fiSegment.IsValidObject)
                return;
            DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment);
            ElementId idCircuit = oneLineInfo.GetId("idCircuit");
            ElementId idDeviceDownstream = null;
            int inCon = 1;
            // When no circuit resolves, the downstream id stays null, inCon stays 1 and no
            // upstream equipment is looked up.
            ElectricalSystem circuit = (doc.GetElement(idCircuit) as ElectricalSystem);
            if (circuit != null)
            {
                idDeviceDownstream = oneLineInfo.GetId("idDeviceDownstream");
                inCon = oneLineInfo.GetInt("iConnectionNumber");
            }
            FamilyInstance fiEquipmentUpstream = null;
            if (circuit != null && circuit.BaseEquipment != null)
            {
                fiEquipmentUpstream = DeviceFromModel(circuit.BaseEquipment, viewOneLine.Id);
            }
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();
                using (Transaction trans = new Transaction(doc, commandName))
                {
                    trans.Start();
                    SetVertical(fiSegment, trans);
                    InitializeLine(fiSegment, DeviceFromModel(doc, idDeviceDownstream, viewOneLine.Id),
                        fiEquipmentUpstream, circuit, idDeviceDownstream, inCon, viewOneLine);
                    trans.Commit();
                }
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Moves the graphic from one segment to another segment of the same feeder. Everything
        /// runs inside one TransactionGroup, which is rolled back on any cancel or mismatch and
        /// otherwise assimilated into a single undo entry.
        /// </summary>
        public static void MoveGraphicSegment(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View viewOneLine = doc.ActiveView;
            using (TransactionGroup tgMain = new TransactionGroup(doc, commandName))
            {
                tgMain.Start();

                // The default segment graphic is loaded first, and the command stops if it can't
                // be loaded.
                FamilySymbol feederGraphic = LoadDefaultFeederSegmentGraphic(doc, true);
                if (feederGraphic == null || !feederGraphic.IsValidObject)
                {
                    tgMain.RollBack();
                    return;
                }

                FamilyInstance fiSegment1 = SelectOneLineFeeder("Select feeder segment with graphic to move:", uidoc);
                if (fiSegment1 == null || !fiSegment1.IsValidObject)
                {
                    tgMain.RollBack();
                    return;
                }
                FamilyInstance fiSegment2 =
                    SelectOneLineFeeder("Select new location for graphic:", uidoc);
                if (fiSegment2 == null || !fiSegment2.IsValidObject)
                {
                    tgMain.RollBack();
                    return;
                }

                DMElementInfo oneLineSeg1Info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment1);
                DMElementInfo oneLineSeg2Info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment2);
                // Both segments must carry the same stored circuit id.
                if (oneLineSeg1Info.GetId("idCircuit") != oneLineSeg2Info.GetId("idCircuit"))
                {
                    DMUtil.MessageBox("Selected segments are on different feeders.");
                    tgMain.RollBack();
                    return;
                }
                // A target that already has a graphic prompts the user: cancel, swap the two
                // graphics, or split the target and drop the graphic on the new plain half.
                if (!oneLineSeg2Info.GetBool("IsDefaultSegment"))
                {
                    int iResult = DMUtil.DoTaskDialog("Both segments contain a graphic.", "", "Swap graphics",
                        "Insert graphic on second segment", 1, true);
                    switch (iResult)
                    {
                        case 0:
                            tgMain.RollBack();
                            return;
                        case 2:
                            XYZ pSplit = null;
                            FamilyInstance fiNewSegment;
                            // A null pSplit splits the target at its midpoint, and SplitSegment
                            // commits its own transaction inside the group.
                            if (SplitSegment(fiSegment2, viewOneLine, ref pSplit, out fiNewSegment))
                            {
                                // The new half is a default segment, so the swap below moves the
                                // graphic onto it and leaves the source as a plain default
                                // segment.
                                fiSegment2 = fiNewSegment;
                            }
                            else
                            {
                                DMUtil.MessageBox("Error splitting segment.\n\nGraphics will be swapped instead.");
                            }
                            break;
                    }
                }
                using (Transaction trans = new Transaction(doc))
                {
                    trans.Start(commandName);
                    SwapSegments(fiSegment1, fiSegment2, true, viewOneLine, trans);
                    trans.Commit();
                }

                tgMain.Assimilate();
            }
        }

        
        /// <summary>
        /// Exchanges the graphics of two segments while each segment keeps its own length. The
        /// caller must have trans open, because parameters, symbols and stored records are all
        /// written directly. Symbols, symbol locations, OCP labels (when swapLabels is set) and the
        /// stored default, OCP, feeder-id and graphic fields all change sides.
        /// </summary>
        public static void SwapSegments(FamilyInstance fiSegment1, FamilyInstance fiSegment2, bool swapLabels, View commandView, Transaction trans)
        {
            Document doc = fiSegment1.Document;

            // A segment without a SegmentLength parameter is treated as length 1.
            double len1 = 1;
            Parameter len1Param = fiSegment1.LookupParameter(SegmentLength);
            if(len1Param != null)
            {
                len1 = len1Param.AsDouble();
            }

            double len2 = 1;
            Parameter len2Param = fiSegment2.LookupParameter(SegmentLength);
            if(len2Param != null)
            {
                len2 = len2Param.AsDouble();
            }

            FamilySymbol type1 = fiSegment1.Symbol;
            FamilySymbol type2 = fiSegment2.Symbol;


            double temp1 = DMUtil.GetParamDouble(fiSegment1, SymbolLocation);
            double temp2 = DMUtil.GetParamDouble(fiSegment2, SymbolLocation);
            // A location of 0 borrows the other segment's value, and a location beyond the
            // segment's length is clamped to its middle. For example, temp1 = 0, temp2 = 3 and
            // len1 = 2 give temp1 = 3, which then becomes 1.
            if(temp1 == 0) { temp1 = temp2; }
            if(temp2 == 0) { temp2 = temp1; }
            if(temp1 > len1) { temp1 = len1 * 0.5; }
            if(temp2 > len2) { temp2 = len2 * 0.5; }

            // Each length is written again after the symbol change so that every segment keeps its
            // own geometry.
            fiSegment1.Symbol = type2;
            DMUtil.SetParam(fiSegment1, SegmentLength, len1);
            InitSymbolLocation(fiSegment1, temp1, trans);
            SetVertical(fiSegment1, trans);

            fiSegment2.Symbol = type1;
            DMUtil.SetParam(fiSegment2, SegmentLength, len2);
            InitSymbolLocation(fiSegment2, temp2, trans);
            SetVertical(fiSegment2, trans);

            if (swapLabels)
            {
                // Only labels flagged bOCPLabel are moved. Each keeps its distance from the
                // insertion point and its angle relative to the segment rotation. For example, if
                // segment 1 is unrotated, segment 2 is a quarter turn, and the label sits at angle
                // a from ins1, the new label sits at a plus a quarter turn from ins2.
                foreach (ElementId id in fiSegment1.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    IndependentTag label = doc.GetElement(id) as IndependentTag;
                    if(label != null)
                    {
                        DMElementInfo labelInfo = ElementInfo.GetOneLineLabelInfo(label);
                        if(labelInfo.GetBool("bOCPLabel"))
                        {
                            XYZ labelPos = label.TagHeadPosition;

                            XYZ ins1 = DMUtil.InsertionPoint(fiSegment1);
                            XYZ ins2 = DMUtil.InsertionPoint(fiSegment2);

                            double dRot1 = DMUtil.GetRotation(fiSegment1);
                            double dAng2 = DMUtil.Angle(ins1, label.TagHeadPosition);
                            double dRot2 = DMUtil.GetRotation(fiSegment2);
                            double dDist1 = ins1.DistanceTo(label.TagHeadPosition);

                            labelPos = DMUtil.Polar(ins2, (dRot2 + (dAng2 - dRot1)), dDist1);

                            // The new label gets the old label's type and the bOCPLabel flag, and
                            // the old label is deleted only when the new one was created.
                            IndependentTag newLabel = CreateTag(doc, commandView.Id, fiSegment2, label.GetTypeId(), labelPos, label);
                            if(newLabel != null)
                            {
                                newLabel.ChangeTypeId(label.GetTypeId());
                                DMElementInfo newLabelInfo = ElementInfo.GetOneLineLabelInfo(newLabel);
                                newLabelInfo.SetBool("bOCPLabel", true);
                                newLabelInfo.SaveDuringTransaction();

                                doc.Delete(id);

                            }
                        }
                    }


                }
            }
            // The stored record is swapped so that it follows the graphic: the IsDefaultSegment,
            // IsOCPSegment and IsFeederIdSegment flags, the group id and the file name all change
            // sides.
            DMElementInfo oneLseg1Info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment1);
            DMElementInfo oneLseg2Info = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegment2);

            bool bFlag;

            bFlag = oneLseg1Info.GetBool("IsDefaultSegment");
            oneLseg1Info.SetBool("IsDefaultSegment", oneLseg2Info.GetBool("IsDefaultSegment"));
            oneLseg2Info.SetBool("IsDefaultSegment", bFlag);

            bFlag = oneLseg1Info.GetBool("IsOCPSegment");
            oneLseg1Info.SetBool("IsOCPSegment", oneLseg2Info.GetBool("IsOCPSegment"));
            oneLseg2Info.SetBool("IsOCPSegment", bFlag);

            bFlag = oneLseg1Info.GetBool("IsFeederIdSegment");
            oneLseg1Info.SetBool("IsFeederIdSegment", oneLseg2Info.GetBool("IsFeederIdSegment"));
            oneLseg2Info.SetBool("IsFeederIdSegment", bFlag);

            int iCarryFile = oneLseg1Info.GetInt("Graphic_GroupId");
            int iCarryID = oneLseg2Info.GetInt("Graphic_GroupId");
            oneLseg1Info.SetInt("Graphic_GroupId", iCarryID);
            oneLseg2Info.SetInt("Graphic_GroupId", iCarryFile);

            String sCarryFile = oneLseg1Info.GetString("Graphic_File");
            String sCarryFile2 = oneLseg2Info.GetString("Graphic_File");
            oneLseg1Info.SetString("Graphic_File", sCarryFile2);
            oneLseg2Info.SetString("Graphic_File", sCarryFile);

            // Both records are saved within the caller's open transaction.
            oneLseg1Info.SaveDuringTransaction();
            oneLseg2Info.SaveDuringTransaction();
        }

        public static void RemoveGraphicSegment(UIDocument uidoc, string commandName)
        {
            RemoveGraphicSegmentImpl(uidoc, commandName);
        }

        #endregion

        #region Support functions

        /// <summary>
        /// Marks a segment as default or not. Marking it default clears Graphic_File and sets
        /// Graphic_GroupId to 0, ignoring File and FileID. The save needs an open transaction.
        /// </summary>
        internal static void SetIsDefaultSegment(FamilyInstance fi, bool isDefault, string File, int FileID)
        {
            DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            oneLineInfo.SetBool("IsDefaultSegment", isDefault);
            if (isDefault)
            {
                oneLineInfo.SetString("Graphic_File", "");
                oneLineInfo.SetInt("Graphic_GroupId", 0);
            }
            else
            {
                oneLineInfo.SetString("Graphic_File", File);
                oneLineInfo.SetInt("Graphic_GroupId", FileID);
            }
            oneLineInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// Same effect as SetIsDefaultSegment with isDefault true.
        /// </summary>
        private static void SetIsDefaultSegmentTrue(FamilyInstance fi)
        {
            DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            oneLineInfo.SetBool("IsDefaultSegment", true);
            oneLineInfo.SetString("Graphic_File", "");
            oneLineInfo.SetInt("Graphic_GroupId", 0);
            oneLineInfo.SaveDuringTransaction();
        }

        public static bool GetIsDefaultSegment(FamilyInstance fi)
        {
            DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            return oneLineInfo.GetBool("IsDefaultSegment");
        }

        internal static void SetIsFirstSegmentFromUpstream(FamilyInstance fi, bool bIsFirstSegmentFromUpstream)
        {
            DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
            oneLineInfo.SetBool("IsFirstSegmentFromUpstream", bIsFirstSegmentFromUpstream);
            oneLineInfo.SaveDuringTransaction();
        }

        /// <summary>
        /// Picks the symbol for a plain segment. It prefers the symbol of the first other segment
        /// on the same feeder that is marked default. Otherwise it loads the default segment
        /// graphic and matches its type to fi. A null or invalid loaded symbol is returned as is,
        /// for the caller to handle.
        /// </summary>
        internal static FamilySymbol DefaultFeederSegmentSymbol(FamilyInstance fi, Document doc)
        {
            foreach (FamilyInstance fi1 in FeederFromFeederSegment(fi))
            {
                if (fi1.Id == fi.Id) { continue; }
                DMElementInfo oneLineInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi1);
                if (oneLineInfo.GetBool("IsDefaultSegment"))
                    return fi1.Symbol;
            }
            FamilySymbol fsTemp = LoadDefaultFeederSegmentGraphic(doc, true);
            if (fsTemp == null || !fsTemp.IsValidObject)
                return fsTemp;
            fsTemp = MatchFamilySymbolType(fsTemp, fi);
            return fsTemp;
        }

        #region Insert Graphic Family

        public static FamilyInstance InsertGraphicFamilyPrompt(string sGraphic, string sType, UIApplication uiapp)
        {
            bool bDisplayError = true;
            // The prompting variant passes no insertion point or view and always shows errors.
            return InsertGraphicFamily(sGraphic, sType, uiapp, null, null, ref bDisplayError);
        }

        public static FamilyInstance InsertGraphicFamilyAtPoint(string sGraphic, string sType, XYZ pInsertion, View viewToCreateOn, ref bool bDisplayError)
        {
            // Placement at a given point in a given view, where the caller controls error display
            // through bDisplayError.
            return InsertGraphicFamily(sGraphic, sType, null, pInsertion, viewToCreateOn, ref bDisplayError);
        }

        #endregion

        /// <summary>
        ///     Inserts a feeder in the drawing.
        /// </summary>
        /// <param name="panelUpstream">The panel or equipment upstream.</param>
        /// <param name="panelDownstream">The panel or equipment downstream.</param>
        /// <param name="panelDownstreamFixed">
        ///     <c>true</c> if the panelDownstream is non-sortable; <c>false</c> if sortable.
        /// </param>
        /// <param name="feederCircuit">The feeder circuit. If it is <c>null</c>, one will be created</param>
        /// <param name="bRiser">if set to <c>true</c> the feeder is a riser.</param>
        /// <param name="viewOneLine">The view one line.</param>
        /// <param name="feederIdInfoList">List of ElectricalSystems used to determine position of feeder id.</param>
        /// <returns>The InsertFeederReturn struct will be the return value.</returns>
        public static InsertFeederReturn InsertFeeder(FamilyInstance panelUpstream, FamilyInstance panelDownstream,
            bool panelDownstreamFixed, ElectricalSystem feederCircuit, bool bRiser, bool favorToAbove,
            bool favorToRight, View viewOneLine, List<BoundingBoxXYZ> overlapBoxes = null, List<InsertFeederIdSegmentInfo> feederIdInfoList = null)
        {
            // Forwards the call with no sibling feeder segments.
            return InsertFeeder(panelUpstream, panelDownstream, panelDownstreamFixed, feederCircuit, bRiser, favorToAbove,
                favorToRight, viewOneLine, overlapBoxes, feederIdInfoList, null);
        }

        /// <summary>
        ///     Inserts a feeder in the drawing.
        /// </summary>
        /// <param name="panelUpstream">The panel or equipment upstream.</param>
        /// <param name="panelDownstream">The panel or equipment downstream.</param>
        /// <param name="panelDownstreamFixed">
        ///     <c>true</c> if the panelDownstream is non-sortable; <c>false</c> if sortable.
        /// </param>
        /// <param name="feederCircuit">The feeder circuit. If it is <c>null</c>, one will be created</param>
        /// <param name="bRiser">if set to <c>true</c> the feeder is a riser.</param>
        /// <param name="viewOneLine">The view one line.</param>
        /// <param name="feederIdInfoList">List of ElectricalSystems used to determine position of feeder id.</param>
        /// <param name="siblingFeederSegments">Feeder Segments of other circuits that we're connected to</param>
        /// <returns>The InsertFeederReturn struct will be the return value.</returns>
        public static InsertFeederReturn InsertFeeder(FamilyInstance panelUpstream, FamilyInstance panelDownstream,
            bool panelDownstreamFixed, ElectricalSystem feederCircuit, bool bRiser, bool favorToAbove,
            bool favorToRight, View viewOneLine, List<BoundingBoxXYZ> overlapBoxes, List<InsertFeederIdSegmentInfo> feederIdInfoList,
            List<Tuple<List<FamilyInstance>, FamilyInstance /* p1 */, ElementId>> siblingFeederSegments,
            bool bForceSideConnection = false, List<XYZ> pListOverride = null)
        {
            // No specific segment symbol is requested, and null is passed in the argument slot
            // after feederCircuit.
            FamilySymbol specifiedSegmentSymbol = null;

            return InsertFeeder(panelUpstream, panelDownstream, panelDownstreamFixed, feederCircuit, null, specifiedSegmentSymbol, bRiser, favorToAbove,
                favorToRight, viewOneLine, overlapBoxes, feederIdInfoList, siblingFeederSegments, bForceSideConnection, pListOverride);

        }
        #endregion
    }
}
