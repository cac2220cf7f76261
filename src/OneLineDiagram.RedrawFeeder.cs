/*
 * Lets a user rebuild the line segments of one circuit on a one-line diagram view, either by
 * picking a new path point by point or by regenerating the path automatically, and also wraps the
 * segment-move and panel-move commands. Both redraw methods run inside a TransactionGroup named
 * after the command. Each one reads the circuit's stored editor info (circuit id, upstream and
 * downstream device ids, wire count), finds the devices drawn on the view and hides the old
 * segments. It then creates the new segments before deleting the old ones. Any cancel or failed
 * check rolls the whole group back. A successful run is assimilated into a single undo step.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Manual redraw. The user picks one segment of a circuit, and all segments of that circuit
        /// are hidden. The user then clicks a chain of points, and each leg becomes a new segment.
        /// Original segments that carried a non-default graphic are re-placed on new segments the
        /// user picks. Tags are copied from the old segments to the new ones, and the old segments
        /// are deleted.
        /// </summary>
        public static void RedrawFeederFreeImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            // Every Transaction committed inside this group can be undone by tg.RollBack on a
            // cancel path, or merged into one undo entry by tg.Assimilate at the end.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                // load the segment family
                FamilySymbol fsGraphic = LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(doc, true);
                // Aborts before any user prompt if the project's default segment family cannot be
                // loaded. fsGraphic is also the symbol used for every segment after the first one
                // drawn.
                if (fsGraphic == null || !fsGraphic.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                // select the analysis circuit and from this the various lines in the underlay
                FamilyInstance circuitToRedraw = SelectOneLineBranchCircuit("Select circuit to redraw:", uidoc, "circuit");
                if (circuitToRedraw == null)
                {
                    tg.RollBack();
                    return;
                }
                // Segments are view-specific, so the view that owns the picked segment is used for
                // every device lookup, hide and tag below, rather than doc.ActiveView.
                ElementId activeViewId = circuitToRedraw.OwnerViewId;

                List<FamilyInstance> originalSegements = null;
                ElectricalSystem eSystem = null;
                ElementId deviceIdDownstream = null;
                ElementId deviceIdUpstream = null;
                ElementId deviceIdNeutralUpstream = null;
                bool isPanelFeeder = false;
                int numWires = 1;
                bool isFuse = false;
                FamilyInstance oneLineUpstreamDevice = null;
                if (circuitToRedraw != null)
                {
                    // The circuit id, device ids and wire count are read from info stored on the
                    // picked diagram segment, not from the model circuit.
                    DMElementInfo prEditorInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitToRedraw);
                    ElementId idCircuit = prEditorInfo.GetId("idCircuit");
                    numWires = prEditorInfo.GetInt("iConnectionNumber");
                    eSystem = doc.GetElement(idCircuit) as ElectricalSystem;
                    if (eSystem != null)
                    {
                        deviceIdDownstream = prEditorInfo.GetId("idDeviceDownstream");
                        deviceIdUpstream = prEditorInfo.GetId("idDeviceUpstream");
                        // An invalid upstream device id marks the circuit as a panel feeder. Its
                        // upstream end is then resolved through idPanelUpstream instead.
                        if (deviceIdUpstream == ElementId.InvalidElementId) { isPanelFeeder = true; }
                        deviceIdNeutralUpstream = prEditorInfo.GetId("idPanelUpstream");
                        numWires = prEditorInfo.GetInt("iConnectionNumber");
                    }
                    // This list drives everything that follows: which segments are hidden, which
                    // ones hand over their graphics and tags, and which ones are deleted at the
                    // end.
                    originalSegements = FeederFromFeederSegment(circuitToRedraw);
                }
                else
                {
                    tg.RollBack();
                    return;
                }
                View viewActive = doc.GetElement(activeViewId) as View;
                if ((viewActive == null) || (!viewActive.IsValidObject))
                {
                    DMUtil.MessageBox("Error finding view.");
                    return;
                }

                // For a panel feeder the upstream diagram device is found from the upstream
                // panel's model element. Otherwise it is found from the upstream device id in this
                // view.
                if (isPanelFeeder && deviceIdNeutralUpstream != null && deviceIdNeutralUpstream != ElementId.InvalidElementId)
                {
                    FamilyInstance fi = doc.GetElement(deviceIdNeutralUpstream) as FamilyInstance;
                    oneLineUpstreamDevice = DeviceFromModel(fi, activeViewId);
                }
                else
                {
                    oneLineUpstreamDevice = DeviceFromModel(doc, deviceIdUpstream, activeViewId);
                }
                FamilyInstance oneLineDownstreamDevice = DeviceFromModel(doc, deviceIdDownstream, activeViewId);
                // When the downstream device has no counterpart in this view, the element id
                // stored under Link_Downstream on the segment is used as the downstream end
                // instead.
                if (oneLineDownstreamDevice == null)
                {
                    DMElementInfo pe = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitToRedraw);
                    ElementId idLinkDown = pe.GetId("Link_Downstream");
                    if (idLinkDown != null && idLinkDown != ElementId.InvalidElementId)
                    {
                        oneLineDownstreamDevice = doc.GetElement(idLinkDown) as FamilyInstance;
                    }
                }

                // Only the first new segment uses the circuit's default graphic. Later segments
                // use fsGraphic, which the loop below may replace with the symbol of an original
                // default segment.
                FamilySymbol defaultSegmentGraphic = GetDefaultFeederSegmentGraphic(eSystem);

                // add the new ones
                List<FamilyInstance> createdSegments = new List<FamilyInstance>();
                // One Transaction object is opened and committed several times. Each
                // StartIfModifiable returns a flag that is passed to its matching CommitIfStarted.
                using (Transaction tx = new Transaction(doc, "Group"))
                {
                    // hide the original segements
                    List<ElementId> segmentIds = originalSegements.Select(fi => new ElementId(fi.Id.GetIntValue())).ToList();
                    FamilyInstance firstSegment = null;
                    if (segmentIds.Count > 0)
                    {
                        // Scans the originals for the symbol of a default segment and for the
                        // segment flagged IsFirstSegmentFromUpstream. If several match, the last
                        // one in the list wins.
                        foreach (FamilyInstance fi in originalSegements)
                        {
                            DMElementInfo pe = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                            if (GetIsDefaultSegment(fi))
                            {
                                fsGraphic = fi.Symbol;
                            }
                            bool isFirstSegment = pe.GetBool("IsFirstSegmentFromUpstream");
                            if (isFirstSegment)
                            {
                                firstSegment = fi;
                            }
                        }

                        bool started = tx.StartIfModifiable(doc);
                        // The originals are only hidden here, so the user draws on a clear view.
                        // They can be unhidden on cancel and are still available later for their
                        // graphics and tags.
                        viewActive.HideElements(segmentIds);
                        tx.CommitIfStarted(doc, started);
                    }
                    
                    XYZ ptStart = null;
                    // Finds the free (upstream) end of the flagged first segment by checking which
                    // of its two ends another segment touches. Example: first segment ends
                    // Lt=(10,0) and Rb=(0,0), and a neighbour with an end at (10,0); Lt is shared,
                    // so ptStart becomes (0,0).
                    if (firstSegment != null)
                    {
                        XYZ firstSegmentLt;
                        XYZ firstSegmentRb = null;
                        if (GetFeederPoints(firstSegment, out firstSegmentLt, out firstSegmentRb))
                        {
                            foreach (FamilyInstance fi in originalSegements)
                            {
                                if (fi.Id == firstSegment.Id)
                                {
                                    continue;
                                }
                                XYZ lt;
                                XYZ rb = null;
                                if (GetFeederPoints(fi, out lt, out rb))
                                {
                                    if (DMUtil.Eq(lt, firstSegmentLt) ||
                                        DMUtil.Eq(rb, firstSegmentLt))
                                    {
                                        ptStart = firstSegmentRb;
                                        break;
                                    }
                                    else if (DMUtil.Eq(lt, firstSegmentRb) ||
                                        DMUtil.Eq(rb, firstSegmentRb))
                                    {
                                        ptStart = firstSegmentLt;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // With no computed start, the user picks one. Esc raises
                    // OperationCanceledException, which unhides the originals and rolls back the
                    // whole group.
                    if (ptStart == null)
                    {
                        try
                        {
                            ptStart = uidoc.Selection.PickPoint("Specify starting point of circuit:");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            if (segmentIds.Count > 0)
                            {
                                // show the original segements
                                bool started = tx.StartIfModifiable(doc);
                                viewActive.UnhideElements(segmentIds);
                                tx.CommitIfStarted(doc, started);
                            }
                            tg.RollBack();
                            return;
                        }
                    }
                    else
                    {
                        XYZ pt = ptStart;
                        // The computed free end is passed as the base point to GetSecondPoint,
                        // which returns the start actually used. A false return is handled like a
                        // cancel.
                        if (!DMUtil.GetSecondPoint(uidoc, pt, out ptStart, "Specify starting point of circuit:"))
                        {
                            if (segmentIds.Count > 0)
                            {
                                // show the original segements
                                bool started = tx.StartIfModifiable(doc);
                                viewActive.UnhideElements(segmentIds);
                                tx.CommitIfStarted(doc, started);
                            }
                            tg.RollBack();
                            return;
                        }
                    }

                    XYZ ptEnd;
                    // At least one leg is required. Cancelling at the second point aborts the
                    // whole redraw.
                    if (!DMUtil.GetSecondPoint(uidoc, ptStart, out ptEnd, "Specify next point of circuit:"))
                    {
                        if (segmentIds.Count > 0)
                        {
                            // show the original segements
                            bool started = tx.StartIfModifiable(doc);
                            viewActive.UnhideElements(segmentIds);
                            tx.CommitIfStarted(doc, started);
                        }
                        tg.RollBack();
                        return;
                    }
                    // The transaction stays open while the user keeps clicking, so every drawn
                    // segment is created in one commit at the end of the loop.
                    bool started2 = tx.StartIfModifiable(doc);
                    FamilyInstance ifiSegment = InsertLine(viewActive, ptStart, ptEnd, defaultSegmentGraphic, tx);
                    SetIsDefaultSegmentTrue(ifiSegment);
                    // Only the first drawn segment gets the IsFirstSegmentFromUpstream flag. A
                    // later redraw reads that flag to find the upstream end again.
                    SetIsFirstSegmentFromUpstream(ifiSegment, true);
                    // Panel feeders and branch circuits are initialised by different routines. The
                    // device arguments are in opposite order: downstream first for InitializeLine,
                    // upstream first for InitializeBranchCircuitLine.
                    if (isPanelFeeder)
                        InitializeLine(ifiSegment, oneLineDownstreamDevice, oneLineUpstreamDevice, eSystem, deviceIdDownstream, numWires, viewActive);
                    else
                        InitializeBranchCircuitLine(ifiSegment, oneLineUpstreamDevice, oneLineDownstreamDevice, eSystem, viewActive);

                    FamilyInstance firstCreatedSegment = ifiSegment;

                    createdSegments.Add(ifiSegment);

                    // Each leg starts where the previous one ended. Here a false return from
                    // GetSecondPoint (called with the extra true argument) just ends the drawing
                    // and keeps the segments made so far.
                    while (true)
                    {
                        ptStart = ptEnd;
                        if (!DMUtil.GetSecondPoint(uidoc, ptStart, out ptEnd, "Specify next point of circuit:", true)) { break; }

                        ifiSegment = InsertLine(viewActive, ptStart, ptEnd, fsGraphic, tx);
                        if (isPanelFeeder)
                            InitializeLine(ifiSegment, oneLineDownstreamDevice, oneLineUpstreamDevice, eSystem, deviceIdDownstream, numWires, viewActive);
                        else
                            InitializeBranchCircuitLine(ifiSegment, oneLineUpstreamDevice, oneLineDownstreamDevice, eSystem, viewActive);
                        SetIsDefaultSegmentTrue(ifiSegment);
                        createdSegments.Add(ifiSegment);
                    }
                    tx.CommitIfStarted(doc, started2);

                    // Maps each original segment that carried a special graphic to the new segment
                    // that takes it over, so its tags follow it in the tag pass below.
                    IDictionary<ElementId,ElementId> oldIdNewId = new Dictionary<ElementId,ElementId>();
                    foreach (FamilyInstance fi in originalSegements)
                    {
                        DMElementInfo pe = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                        // Default segments need no re-placement. Their tags move to the first
                        // created segment unless mapped.
                        if (GetIsDefaultSegment(fi))
                        {
                            continue;
                        }
                        else
                        {
                            // handles a changed default segment type
                            if (fi.Symbol.Id != fsGraphic.Id)
                            {
                                FamilySymbol graphic = fi.Symbol;
                                string graphicFile = pe.GetString("Graphic_File");
                                int graphicGroup = pe.GetInt("Graphic_GroupdId");
                                bool retryGuts = true;
                                FamilyInstance segment = null;
                                int findIndex = 0;
                                // Keeps prompting until the user picks one of the newly created
                                // segments. A cancelled pick returns null, which ends the loop and
                                // skips this graphic.
                                while (retryGuts)
                                {
                                    segment = SelectOneLineBranchCircuit("Select segment to insert " + graphic.FamilyName + " : " + graphic.Name + " on:", uidoc, "feeder");
                                    if (segment != null)
                                    {
                                        findIndex = 0;
                                        for (; findIndex < createdSegments.Count; findIndex++)
                                        {
                                            FamilyInstance fiCreated = createdSegments[findIndex];
                                            if (fiCreated.Id == segment.Id)
                                            {
                                                retryGuts = false;
                                                break;
                                            }
                                        }
                                        if (retryGuts)
                                        {
                                            DMUtil.MessageBox("Select a segment on the circuit you just inserted.");
                                        }
                                    }
                                    else
                                    {
                                        retryGuts = false;
                                    }
                                }
                                if (segment != null)
                                {
                                    // need to make sure this is a single segment, not regrouped
                                    if (!GetIsDefaultSegment(segment))
                                    {
                                        XYZ ptRemoved = null;
                                        FamilyInstance splitSegment;
                                        if (SplitSegment(segment, viewActive, ref ptRemoved, out splitSegment) && splitSegment != null)
                                        {
                                            segment = splitSegment;
                                            createdSegments.Add(segment);
                                        }
                                    }
                                    // Falls back to a length of 1 if the segment has no length
                                    // parameter. The symbol is placed at half the length, for
                                    // example 4 on a segment of length 8.
                                    double seglen = 1;
                                    Parameter lenParam = segment.LookupParameter(OneLineDiagram.SegmentLength);
                                    if (lenParam != null)
                                    {
                                        seglen = lenParam.AsDouble(); ;
                                    }
                                    oldIdNewId[fi.Id] = segment.Id;
                                    bool started3 = tx.StartIfModifiable(doc);
                                    segment.Symbol = graphic;
                                    DMUtil.SetParam(segment, OneLineDiagram.SegmentLength, seglen);
                                    InitSymbolLocation(segment, seglen * 0.5, tx);
                                    // firstCreatedSegment is the fallback tag host in the tag
                                    // pass. It is re-pointed when the segment that takes the
                                    // graphic is the first one drawn.
                                    bool wasFirstSegment = firstCreatedSegment.Id == segment.Id;
                                    SetVertical(segment, tx);
                                    if (isPanelFeeder)
                                        InitializeLine(segment, oneLineDownstreamDevice, oneLineUpstreamDevice, eSystem, deviceIdDownstream, numWires, viewActive);
                                    else
                                        InitializeBranchCircuitLine(segment, oneLineUpstreamDevice, oneLineDownstreamDevice, eSystem, viewActive);
                                    if (wasFirstSegment)
                                    {
                                        firstCreatedSegment = segment;
                                    }
                                    // Marks the segment as non-default and stores the original
                                    // graphic file and group id. A later redraw reads these back
                                    // when it carries the graphic over again.
                                    SetIsDefaultSegment(segment, false, graphicFile, graphicGroup); // this the address to the graphic file
                                    tx.CommitIfStarted(doc, started3);
                                }
                            }
                        }
                    }

                    // handle tags and delete the original segments
                    started2 = tx.StartIfModifiable(doc);
                    // Originals are still in the document here, so their dependent tags can be
                    // found and recreated on the new host before the delete removes them.
                    foreach (ElementId id in segmentIds)
                    {
                        Element e = doc.GetElement(id);
                        if (e != null && e.IsValidObject)
                        {
                            FamilyInstance fiOrig = e as FamilyInstance;
                            // An original that was not mapped hands its tags to the first created
                            // segment.
                            FamilyInstance fiNew = firstCreatedSegment;
                            if (oldIdNewId.ContainsKey(fiOrig.Id))
                            {
                                ElementId eidNew = oldIdNewId[fiOrig.Id];
                                Element e2 = doc.GetElement(eidNew);
                                if (e2 != null)
                                    fiNew = e2 as FamilyInstance;
                            }
                            // The new tag head is the old head moved by DMUtil.Polar, using the
                            // angle and distance from the old segment's insertion point to the new
                            // host's. If the old insertion point is null, the head stays where it
                            // was.
                            XYZ ip1 = DMUtil.InsertionPoint(fiOrig);
                            foreach (ElementId idInd in e.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                            {
                                IndependentTag oldTag = doc.GetElement(idInd) as IndependentTag;
                                if (oldTag != null)
                                {
                                    XYZ ptTagHead = oldTag.TagHeadPosition;
                                    if (ip1 != null)
                                    {
                                        double toHead = DMUtil.Angle(ip1, DMUtil.InsertionPoint(fiNew));
                                        ptTagHead = DMUtil.Polar(oldTag.TagHeadPosition, toHead, ip1.DistanceTo(DMUtil.InsertionPoint(fiNew)));
                                    }
                                    CreateTag(doc, activeViewId, fiNew, oldTag.GetTypeId(), ptTagHead, oldTag);
                                }
                            }
                        }
                    }
                    // The originals, together with tags that depend on them, are removed in the
                    // same transaction that created the replacement tags.
                    doc.Delete(segmentIds);
                    tx.CommitIfStarted(doc, started2);
                }
                // Runs on the full list of created segments, including pieces split off for
                // graphics, after this block's transactions have been committed.
                AddFeederLinkIds(createdSegments, true);
                tg.Assimilate();
            }
        }


        /// <summary>
        /// Returns the diagram branch-circuit element listed under OL_BranchCircuit on the circuit
        /// that lies in the same view as the given segment and is one of that segment's siblings.
        /// The first match in the stored list is returned. It returns null if the circuit cannot be
        /// found or nothing matches.
        /// </summary>
        public static FamilyInstance FirstBranchCircuitSegment(FamilyInstance fiBranchCircuit)
        {
            List<ElementId> segmentIds = FeederFromFeederSegment(fiBranchCircuit).Select(x => x.Id).ToList();
            ElementId idActiveView = fiBranchCircuit.OwnerViewId;
            Document doc = fiBranchCircuit.Document;

            DMElementInfo oEE = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiBranchCircuit);
            ElementId circuitId = oEE.GetId("idCircuit");
            ElectricalSystem circuit = doc.GetElement(circuitId) as ElectricalSystem;
            if (circuit == null) return null;

            DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
            foreach (ElementId subsiteId in circuitInfo.GetIdList("OL_BranchCircuit"))
            {
                FamilyInstance OLCircuit = doc.GetElement(subsiteId) as FamilyInstance;
                if (OLCircuit == null)
                {
                    continue;
                }

                if (idActiveView != OLCircuit.OwnerViewId) { continue; }

                if (segmentIds.Contains(OLCircuit.Id))
                {
                    return OLCircuit;
                }
            }

            return null;
        }

        /// <summary>
        /// Automatic redraw. It hides the circuit's segments and works out where the new path
        /// should start. It checks that both end devices exist in the model and on the active view,
        /// then deletes the old segments and regenerates the path through the feeder or
        /// branch-circuit generator.
        /// </summary>
        public static void RedrawFeederAutomaticImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View view = doc.ActiveView;
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                // load the default segment family
                FamilySymbol fsGraphic = LoadDefaultFeederSegmentGraphicImpl_ProjectDefault(doc, true);
                if (fsGraphic == null || !fsGraphic.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }

                // select the home run or branch circuit line in the underlay
                FamilyInstance fiCircuit = SelectOneLineBranchCircuit("Select circuit to reset:", uidoc, "feeder");
                if (fiCircuit == null)
                {
                    tg.RollBack();
                    return;
                }

                // get all the segments of the branch circuit
                List<FamilyInstance> fiSegments = null;
                ElectricalSystem eSystem = null;
                ElementId deviceIdDownstream = null;
                ElementId deviceIdUpstream = null;
                ElementId deviceIdNeutralUpstream = null;
                bool isPanelFeeder = false;
                int numWires = 1;
                bool isFuse = false;
                if (fiCircuit != null)
                {
                    DMElementInfo prEditorInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiCircuit);
                    ElementId idCircuit = prEditorInfo.GetId("idCircuit");
                    eSystem = doc.GetElement(idCircuit) as ElectricalSystem;
                    if (eSystem != null)
                    {
                        deviceIdDownstream = prEditorInfo.GetId("idDeviceDownstream");
                        deviceIdUpstream = prEditorInfo.GetId("idDeviceUpstream");
                        if (deviceIdUpstream == ElementId.InvalidElementId) { isPanelFeeder = true; }
                        deviceIdNeutralUpstream = prEditorInfo.GetId("idPanelUpstream");
                        numWires = prEditorInfo.GetInt("iConnectionNumber");
                    }
                    fiSegments = FeederFromFeederSegment(fiCircuit);
                }
                else
                {
                    tg.RollBack();
                    return;
                }

                // Unlike the manual command, a segment with no resolvable model circuit stops here
                // with a message.
                if (eSystem == null || !eSystem.IsValidObject)
                {
                    DMUtil.MessageBox("The \"" + commandName + "\" command cannot be used on this circuit.");
                    tg.RollBack();
                    return;
                }

                if (GetDevicesOnCircuitInOneLine(eSystem, view.Id).Count > 1)
                {
                    // get all segments for the circuit in the underlay
                    fiSegments = FeederFromFeederSegment(fiCircuit);
                }

                // delete the old segements and add new
                using (Transaction tx = new Transaction(doc, "Group"))
                {
                    // delete the current feeder segments
                    List<ElementId> segmentIds = fiSegments.Select(fi => new ElementId(fi.Id.GetIntValue())).ToList();
                    FamilyInstance upstreamSegment = null;
                    XYZ connectionPoint = null;
                    if (segmentIds.Count > 0)
                    {
                        // The proposed start point comes from the circuit's end devices, using the
                        // upstream panel id for panel feeders.
                        connectionPoint = DefaultFeederConnectionPoint(isPanelFeeder ? deviceIdNeutralUpstream : deviceIdUpstream, deviceIdDownstream, eSystem, view);

                        // Do not change connection point if user removed home run from device, which is normal for ground symbols and loads
                        if (connectionPoint == null && (deviceIdDownstream == null || deviceIdDownstream == ElementId.InvalidElementId))
                        {
                            // Fallback start point: a branch connection on the upstream device,
                            // chosen with the end-of-line device's insertion point, or failing
                            // that the insertion point of the end-of-line device itself.
                            FamilyInstance eol = GetEOLDevice(eSystem, view.Id);
                            if (eol != null)
                            {
                                ElementId deviceIdNull = isPanelFeeder ? deviceIdNeutralUpstream : deviceIdUpstream;
                                if (deviceIdNull != null && deviceIdNull != ElementId.InvalidElementId)
                                {
                                    FamilyInstance fiConnectedDevice = doc.GetElement(deviceIdNull) as FamilyInstance;
                                    if (fiConnectedDevice != null)
                                    {
                                        FamilyInstance ofiDown = DeviceFromModel(fiConnectedDevice, view.Id);
                                        if (ofiDown != null)
                                        {
                                            connectionPoint = GetBranchCircuitConnection(ofiDown, DMUtil.InsertionPoint(eol));
                                        }
                                    }
                                }
                                if (connectionPoint == null)
                                {
                                    connectionPoint = DMUtil.InsertionPoint(eol);
                                }
                            }
                        }

                        foreach (FamilyInstance fi in fiSegments)
                        {
                            DMElementInfo pe = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                            bool isFirstSegment = pe.GetBool("IsFirstSegmentFromUpstream");
                            if (isFirstSegment)
                            {
                                upstreamSegment = fi;
                            }
                        }

                        // The hide is committed right away. Every later early return calls
                        // tg.RollBack, which makes the hidden segments visible again.
                        tx.Start();
                        view.HideElements(segmentIds);
                        tx.Commit();
                    }

                    // get the default segment graphic from last time
                    fsGraphic = LoadDefaultFeederSegmentGraphic(eSystem, true);

                    XYZ ptConnection = null;
                    // If no segment carries the first-segment flag, the circuit's stored
                    // branch-circuit element for this view is used as the upstream segment.
                    if (upstreamSegment == null)
                    {
                        upstreamSegment = FirstBranchCircuitSegment(fiCircuit);
                    }
                    if (upstreamSegment != null)
                    {
                        XYZ firstSegmentLt;
                        XYZ firstSegmentRb = null;
                        if (GetFeederPoints(upstreamSegment, out firstSegmentLt, out firstSegmentRb))
                        {
                            // A lone segment has no neighbour to compare with, so the end nearer
                            // connectionPoint is taken. Example: connectionPoint (0,0), Lt (1,0),
                            // Rb (9,0); 1 is not greater than 9, so Lt is used. If connectionPoint
                            // is null, no point is proposed.
                            if (fiSegments.Count == 1)
                            {
                                if (connectionPoint != null)
                                {
                                    if (connectionPoint.DistanceTo(firstSegmentLt) > connectionPoint.DistanceTo(firstSegmentRb))
                                    {
                                        ptConnection = firstSegmentRb;
                                    }
                                    else
                                    {
                                        ptConnection = firstSegmentLt;
                                    }
                                }
                            }
                            else
                            {
                                foreach (FamilyInstance fi in fiSegments)
                                {
                                    if (fi.Id == upstreamSegment.Id)
                                    {
                                        continue;
                                    }
                                    XYZ lt;
                                    XYZ rb = null;
                                    if (GetFeederPoints(fi, out lt, out rb))
                                    {
                                        if (DMUtil.Eq(lt, firstSegmentLt) ||
                                            DMUtil.Eq(rb, firstSegmentLt))
                                        {
                                            ptConnection = firstSegmentRb;
                                            break;
                                        }
                                        else if (DMUtil.Eq(lt, firstSegmentRb) ||
                                            DMUtil.Eq(rb, firstSegmentRb))
                                        {
                                            ptConnection = firstSegmentLt;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Esc is not an abort here. ptConnection stays null and is passed on, so the
                    // generator chooses the default location.
                    if (ptConnection == null)
                    {
                        try
                        {
                            ptConnection = uidoc.Selection.PickPoint("Specify starting point of circuit or press ESC for the default location:");
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // leave it null
                        }
                    }
                    else
                    {
                        XYZ pt = ptConnection;
                        if (!DMUtil.GetSecondPoint(uidoc, pt, out ptConnection, "Specify starting point of circuit or press ESC for the default location:"))
                        {
                            ptConnection = null;
                        }
                    }
                    FamilyInstance fiUpstreamDevice = null;
                    FamilyInstance OFIUp = null;
                    // For panel feeders only a null check is made on the panel id. An id that
                    // resolves to no FamilyInstance ends up at the "does not exist" message.
                    if (isPanelFeeder ? (deviceIdNeutralUpstream != null) : (deviceIdUpstream != null))
                    {
                        fiUpstreamDevice = doc.GetElement(isPanelFeeder ? deviceIdNeutralUpstream : deviceIdUpstream) as FamilyInstance;
                        if (fiUpstreamDevice == null || !fiUpstreamDevice.IsValidObject)
                        {
                            DMUtil.MessageBox("Upstream device does not exist in the model.");
                            tg.RollBack();
                            return;
                        }
                        // The model device must also be drawn on the active view. Otherwise the
                        // command stops without having deleted anything.
                        OFIUp = DeviceFromModel(fiUpstreamDevice, view.Id);
                        if (OFIUp == null || !OFIUp.IsValidObject)
                        {
                            DMUtil.MessageBox("Could not find upstream device " + fiUpstreamDevice.Name + " on the " + ViewLabelName + " diagram.");
                            tg.RollBack();
                            return;
                        }
                    }
                    else
                    {
                        DMUtil.MessageBox("Circuit is not connected to anything upstream.");
                        tg.RollBack();
                        return;
                    }
                    FamilyInstance fiDownstreamDevice = null;
                    FamilyInstance OFIDown = null;
                    if (deviceIdDownstream != null && deviceIdDownstream != ElementId.InvalidElementId)
                    {
                        fiDownstreamDevice = doc.GetElement(deviceIdDownstream) as FamilyInstance;
                        if (fiDownstreamDevice == null || !fiDownstreamDevice.IsValidObject)
                        {
                            DMUtil.MessageBox("Downstream device does not exist in the model.");
                            tg.RollBack();
                            return;
                        }
                        OFIDown = DeviceFromModel(fiDownstreamDevice, view.Id);
                        if (OFIDown == null || !OFIDown.IsValidObject)
                        {
                            DMUtil.MessageBox("Could not find downstream device " + fiDownstreamDevice.Name + " on the " + ViewLabelName + " diagram.");
                            tg.RollBack();
                            return;
                        }
                    }
                    else
                    {
                        // Without a downstream device id, the Link_Downstream element stored on
                        // the picked segment is used. If there is none, the redraw is abandoned.
                        DMElementInfo pe = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiCircuit);
                        ElementId idLinkDown = pe.GetId("Link_Downstream");
                        if (idLinkDown != null && idLinkDown != ElementId.InvalidElementId)
                        {
                            OFIDown = doc.GetElement(idLinkDown) as FamilyInstance;
                        }

                        if (OFIDown == null)
                        {
                            DMUtil.MessageBox("Circuit is not connected to anything downstream.");
                            tg.RollBack();
                            return;
                        }
                    }

                    // when here, all the information is there to create a new feeder.
                    // delete the current feeder
                    tx.Start();
                    // The old segments are deleted only after every check has passed, so each
                    // abort path above leaves them in place.
                    doc.Delete(segmentIds);
                    tx.Commit();
                    // refresh the connection information for generator use
                    GenerateSingleLine.settings = new GenerateSingleLine.GenerateSettings(view, true);
                    // insert the feeder
                    List<BoundingBoxXYZ> oDetailItems = FindEquipmentDetailItems(view);

                    // Panel feeders are rebuilt by InsertFeeder between the two diagram devices.
                    // Branch circuits get a BranchCircuitPair built from both devices' insertion
                    // points, with an empty row list. Both routines receive the circuit's graphic
                    // and ptConnection, which may be null.
                    if (isPanelFeeder)
                    {
                        InsertFeederReturn ireturn = InsertFeeder(OFIUp, OFIDown, true, eSystem, ptConnection,
                            fsGraphic, false, false, true, view, oDetailItems, null, null , false, null);
                    }
                    else
                    {
                        // recreate branch circuit
                        GenerateBranchCircuit.Input input = GenerateBranchCircuit.CreateInput(view, eSystem);
                        GenerateBranchCircuit.BranchCircuitPair branchCircuitPair = new GenerateBranchCircuit.BranchCircuitPair(null, OFIUp, true, DMUtil.InsertionPoint(OFIUp), 0, OFIDown, true, DMUtil.InsertionPoint(OFIDown), 0);
                        InsertBranchCircuitSegment(branchCircuitPair, new List<GenerateBranchCircuit.BranchCircuitRowInfo>(), eSystem, input, view, oDetailItems, fsGraphic, ptConnection, null);
                    }
                }
                // Merges the hide, delete and regeneration into a single undo step.
                tg.Assimilate();
            }
        }

        /// <summary>
        /// Nothing happens if the segment pick is cancelled. Otherwise the move is handed to
        /// FeederSegmentMove with the command name.
        /// </summary>
        public static void SegmentMoveCommandImpl(UIDocument uidoc, string commandName)
        {
            FamilyInstance segment = SelectOneLineBranchCircuit("Select circuit segment to move:", uidoc, "feeder");
            if (segment != null)
            {
                FeederSegmentMove(uidoc, commandName, segment);
            }
        }
        /// <summary>
        /// Stops if no panel is selected. Otherwise it hands the selected panel to
        /// SingleLineEquipmentMove.
        /// </summary>
        public static void EquipmentMoveCommandImpl(UIDocument uidoc, string commandName)
        {
            FamilyInstance fiPanel;
            if (!SelectOneLinePanel("Select panel to move:", uidoc, out fiPanel))
            {
                return;
            }
            SingleLineEquipmentMove(uidoc, commandName, fiPanel);
        }
    }
}
