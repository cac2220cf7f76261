/*
 * Lays out one branch circuit of a one-line diagram view. It traces the circuit's devices, inserts
 * or reuses a one-line instance for each, and places them in a row from a stored insertion point.
 * When the row width is exceeded, the pending devices wrap into a new row. It then draws the panel
 * feeder and the segments between consecutive devices, and repairs overlaps and crossings within a
 * row. CreateInput rebuilds the layout Input that DoGenerate consumes.
 * GenerateSingleLine.settings, assigned at the start of DoGenerate, is read by the wrap and
 * overlap code. DevicesAlreadyInserted is filled by GetInsertedDevices before PrepForOverlaps
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using Document = Autodesk.Revit.DB.Document;
using XYZ = Autodesk.Revit.DB.XYZ;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix {
/// <summary>
/// Static entry points for branch circuit layout. The public nested types carry the layout input,
/// consecutive device pairs and per-row spans between DoGenerate and the OneLineDiagram segment and
/// feeder routines.
/// </summary>
public static class GenerateBranchCircuit
{
    /// <summary>
    /// Keyed by the integer element id of each detail component family instance owned by the view.
    /// It is null until GetInsertedDevices first runs, and each call replaces it with a fresh
    /// dictionary.
    /// </summary>
    public static Dictionary<int, FamilyInstance> DevicesAlreadyInserted;

    /// <summary>
    /// Wraps DMUtil.BoundingBoxNotNull between ClockS/ClockE markers labelled "DL.BoundingBox" and
    /// returns its box unchanged. The device loop calls it after every move, so the box it sees
    /// always reflects the latest position.
    /// </summary>
    static BoundingBoxXYZ BBN_Timed(Element ele, View view) {
        Clocks.ClockS("DL.BoundingBox");
        BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(ele, view);
        Clocks.ClockE("DL.BoundingBox");
        return bb;
    }
    /// <summary>
    /// Returns without doing anything when IsEditable is false, so such devices keep their position
    /// and the following bounding box reads see them unmoved. Otherwise it forwards noSnap to
    /// DMUtil.Move inside "DL.Move" clock markers.
    /// </summary>
    static void Move_Timed(FamilyInstance fi, XYZ offset, bool noSnap) {
        if (!fi.IsEditable()) return;
        Clocks.ClockS("DL.Move");
        DMUtil.Move(fi, offset, noSnap);
        Clocks.ClockE("DL.Move");
    }
    /// <summary>
    /// Computes the layout start for a circuit that owns its first device. X is the device's
    /// leading edge: bb.Min.X when laying out rightwards, bb.Max.X when leftwards. Y is the
    /// insertion point Y. Example: bb from (2,5) to (4,6), insertion Y 5.5, bRight gives (2, 5.5,
    /// 0). Returns null on an invalid element, a missing box or a missing insertion point;
    /// CreateInput then keeps the stored insertion.
    /// </summary>
    static XYZ FirstDeviceAnchor(FamilyInstance fiFirstOneLine, bool bRight, View viewOneLine) {
        if (fiFirstOneLine == null || !fiFirstOneLine.IsValidObject) return null;
        BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(fiFirstOneLine, viewOneLine);
        if (bb == null || bb.Min == null || bb.Max == null) return null;
        XYZ pIns = DMUtil.InsertionPoint(fiFirstOneLine);
        if (pIns == null) return null;
        return new XYZ(bRight ? bb.Min.X : bb.Max.X, pIns.Y, 0);
    }

    /// <summary>
    /// Finds the layout start from the devices this circuit owns when its first device belongs to
    /// another circuit. The first pass keeps devices from the "OL_Device" list that are valid,
    /// owned by this view and have PrimaryCircuit equal to this circuit. It also tracks their
    /// extreme Y: the lowest when bUp, since WrapNextDevices stacks rows upward then, and the
    /// highest otherwise. The second pass picks the leading edge X among devices on that Y.
    /// </summary>
    static XYZ OwnedRowAnchor(ElectricalSystem circuit, bool bRight, bool bUp, View viewOneLine) {
        Document doc = circuit.Document;
        DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(circuit);
        List<FamilyInstance> tied = new List<FamilyInstance>();
        // Starts at 0 only as a placeholder; the tied.Count == 0 test makes the first qualifying
        // device overwrite it before any comparison uses it.
        double yExtreme = 0;
        foreach (ElementId idDevice in infoCircuit.GetIdList("OL_Device")) {
            FamilyInstance fiDevice = doc.GetElement(idDevice) as FamilyInstance;
            if (fiDevice == null || !fiDevice.IsValidObject) continue;
            if (fiDevice.OwnerViewId != viewOneLine.Id) continue;
            if (ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice).GetId("PrimaryCircuit") != circuit.Id) continue;
            XYZ pIns = DMUtil.InsertionPoint(fiDevice);
            if (pIns == null) continue;
            // Example with bUp and device Y values 10, 4, 7 in that order: yExtreme becomes 10,
            // then 4, and stays 4. Every qualifying device is added to tied regardless, and the
            // second pass filters by Y.
            if (tied.Count == 0 || (bUp ? pIns.Y < yExtreme : pIns.Y > yExtreme)) {
                yExtreme = pIns.Y;
            }
            tied.Add(fiDevice);
        }
        double xExtreme = 0;
        bool found = false;
        foreach (FamilyInstance fiDevice in tied) {
            // The 0.01 tolerance lets devices whose insertion Y differs only by rounding count as
            // the same row. Devices on other rows are ignored for the X search.
            if (!DMUtil.InsertionPoint(fiDevice).Y.Eq(yExtreme, 0.01)) continue;
            BoundingBoxXYZ bb = DMUtil.BoundingBoxNotNull(fiDevice, viewOneLine);
            if (bb == null || bb.Min == null || bb.Max == null) continue;
            // Leading edge of this device in the layout direction. With bRight the smallest Min.X
            // wins, otherwise the largest Max.X. Example bRight with Min.X values 6 and 3:
            // xExtreme ends at 3.
            double xCandidate = bRight ? bb.Min.X : bb.Max.X;
            if (!found || (bRight ? xCandidate < xExtreme : xCandidate > xExtreme)) {
                xExtreme = xCandidate;
                found = true;
            }
        }
        // Returns null when tied is empty or none of the devices on the extreme row yielded a
        // usable bounding box.
        if (!found) return null;
        return new XYZ(xExtreme, yExtreme, 0);
    }

    /// <summary>
    /// Walks the circuit's "FirstDevice" list and uses the first entry that is a family instance
    /// owned by this view and whose model device is not a panel. It builds an Input from the values
    /// stored on that device by Input.Save, then replaces pInsertion with a freshly measured anchor
    /// when one can be computed. Returns null when no entry qualifies;
    /// ReconcileNeighborBranchSegments handles that by falling back to the caller's input.
    /// </summary>
    public static Input CreateInput(View viewOneLine, ElectricalSystem circuit) {
        Document doc = circuit.Document;
        DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(circuit);
        foreach (ElementId idDevice in infoCircuit.GetIdList("FirstDevice")) {
            FamilyInstance fiDevice = doc.GetElement(idDevice) as FamilyInstance;
            if (fiDevice == null) continue;
            FamilyInstance fiDeviceModel = OneLineDiagram.DeviceModelFromOneLine(fiDevice);
            if (fiDevice.OwnerViewId == viewOneLine.Id && !DistributionEquipment.IsPanel(fiDeviceModel)) {
                Input input = new Input(fiDevice, circuit);
                ElementId idDeviceCircuit = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice).GetId("PrimaryCircuit");
                // When the first device belongs to another circuit, anchor to this circuit's own row
                XYZ pAnchor;
                // InvalidElementId counts as not owned by another circuit, so a device without a
                // PrimaryCircuit entry is anchored on its own bounding box.
                bool isOwnedByOtherCircuit = idDeviceCircuit != ElementId.InvalidElementId && idDeviceCircuit != circuit.Id;
                if (isOwnedByOtherCircuit) {
                    pAnchor = OwnedRowAnchor(circuit, input.bRight, input.bUp, viewOneLine);
                }
                else {
                    pAnchor = FirstDeviceAnchor(fiDevice, input.bRight, viewOneLine);
                }
                // When the anchor cannot be measured, the insertion point read from the stored
                // values is kept.
                if (pAnchor != null) {
                    input.pInsertion = pAnchor;
                }
                return input;
            }
        }
        return null;
    }

    /// <summary>
    /// Main layout routine. It removes stale one-line devices, then places each traced device at a
    /// cursor that advances along the row, wrapping pending devices into new rows. Meanwhile it
    /// builds BranchCircuitPair and BranchCircuitRowInfo lists, and after the loop draws the panel
    /// feeder and the segments from those lists. The last steps resolve overlaps, crossings and
    /// neighbor segments on moved devices. bDisplayError is passed by reference to the insert
    /// calls, which may set it. input must be non-null; its pInsertion is read immediately.
    /// </summary>
    public static void DoGenerate(View viewOneLine, ElectricalSystem circuit, Input input, ref bool bDisplayError)
    {
        Clocks.ClockS("DoGenerate.Total");
        // Both cache scopes close at the brace before RepairDegenerateFeeder, so the two final
        // OneLineDiagram calls run outside them.
        using (new OneLineDiagram.Caches())
        using (new DMUtil.WorkeshareCaches()) {
        Document doc = circuit.Document;

        // Get graphical settings
        GenerateSingleLine.settings = new GenerateSingleLine.GenerateSettings(viewOneLine, true);

        // Calculate circuit address
        Circuit.CircuitAddress.CalculateCircuitAddress(circuit);

        // pOriginalInsertion is the moving cursor. After each placed device it jumps to that
        // device's trailing edge plus FeederOffset, while input.pInsertion stays at the row start
        // that WrapNextDevices aligns wrapped rows to.
        XYZ pOriginalInsertion = input.pInsertion;
        double dRight = 0;
        double dLeft = 0;

        // Only the limit for the layout direction is set here; the opposite one is set at the
        // first overflow. Example: bRight, pInsertion.X 0, dMaxWidth 20, FeederOffset 0.5 gives
        // dRight 19.5, so a device whose bb.Max.X exceeds 19.5 overflows the row.
        if (input.bRight)
        {
            dRight = input.pInsertion.X + input.dMaxWidth - GenerateSingleLine.settings.FeederOffset;
        }
        else
        {
            dLeft = input.pInsertion.X - input.dMaxWidth + GenerateSingleLine.settings.FeederOffset;
        }

        // Trace the branch circuit in downstream direction
        Dictionary<int, int> dChildCount = new Dictionary<int,int>();

        Clocks.ClockS("DoGenerate.TraceDevices");

        // Returns model devices in downstream order and fills dChildCount, keyed by model device
        // integer id. Those counts are read below as the number of other circuits on a device and
        // widen the gap between rows.
        List<FamilyInstance> iDevices = Circuit.TraceDevicesOnCircuitSingleList(circuit, ref dChildCount);

        Clocks.ClockE("DoGenerate.TraceDevices");

        // circuitSegments gets one BranchCircuitPair per consecutive pair of inserted devices.
        // rowInfo gets one BranchCircuitRowInfo per row with its Y span and connected circuit
        // count; both lists feed InsertBranchCircuitSegment.
        List<BranchCircuitPair> circuitSegments = new List<BranchCircuitPair>();
        List<BranchCircuitRowInfo> rowInfo = new List<BranchCircuitRowInfo>();

        // bFirstInOurs decides whether the panel feeder is deleted and redrawn after the loop.
        // fiFirst and bFirst refer to the first device actually inserted, not to the first traced
        // device.
        bool bFirstInOurs = false;
        FamilyInstance fiFirst = null;
        bool bFirst = true;
        XYZ pPrevious = null;

        // Despite its name, dMinY holds the far Y edge of the current row: its highest Max.Y when
        // bUp, its lowest Min.Y otherwise. WrapNextDevices receives it as thisRowMaxY.
        double dMinY = 0;
        int otherConnectedCircuits = 0;

        // These accumulate the Y span and connected circuit count of the devices waiting in
        // nextRowDevices. nextRowMinY is the near edge and nextRowMaxY the far edge; when laying
        // out downward they therefore hold a Max.Y and a Min.Y respectively.
        double nextRowMaxY = 0;
        double nextRowMinY = 0;
        int nextRowOtherConnectedCircuits = 0;

        // bNewRow becomes true at the first overflow and never resets. From then on every placed
        // device is queued in nextRowDevices until the next wrap moves the queue.
        bool bNewRow = false;
        // rowNum counts row breaks. prevRowNum changes only at a wrap, to the row number before
        // the increment. Each new pair records these two as its upstream and downstream rows.
        int rowNum = 0;
        int prevRowNum = 0;

        List<FamilyInstance> nextRowDevices = new List<FamilyInstance>();

        // Feeders drawn for this circuit by a previous run
        List<ElementId> idFeedersPrevious = OneLineDiagram.FeederFromCircuit(circuit, viewOneLine.Id)
            .Select(fi => new ElementId(fi.Id.GetIntValue())).ToList();
        // Collects the "FirstDevice", "OL_Device" and "OL_EOL" id lists during the loop; they are
        // persisted by the single infoCircuit.Save after it.
        DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(circuit);
        FamilyInstance fiFirstInserted = null;

        // Capture the positions of the circuit's one-line devices before anything moves.
        // FixSharedBranchCircuitSegments uses these to find the devices that moved.
        Dictionary<ElementId, XYZ> devicePositionsAtEntry = new Dictionary<ElementId, XYZ>();
        // Keyed by one-line instance id. When two model devices map to the same instance, the
        // first captured position is kept. Positions are read before cleanup or placement moves
        // anything.
        foreach (FamilyInstance fiOther in iDevices) {
            if (fiOther == null) continue;
            FamilyInstance fiOLOther = OneLineDiagram.DeviceFromModel(fiOther, viewOneLine.Id);
            if (fiOLOther != null && fiOLOther.IsValidObject && !devicePositionsAtEntry.ContainsKey(fiOLOther.Id))
                devicePositionsAtEntry[fiOLOther.Id] = DMUtil.InsertionPoint(fiOLOther);
        }

        string keyCDS, keyCDSE;
        // An empty keyCDS makes doEOL false below and allows stale end-of-line graphics to be
        // deleted in the cleanup loop.
        OneLineDiagram.GetEndOfLineGraphicType(circuit, out keyCDS, out keyCDSE);

        Clocks.ClockS("DoGenerate.Cleanup");

        // Remove one-line devices of this circuit that are no longer shown
        foreach (ElementId idDevice in infoCircuit.GetIdList("OL_Device")) {
            // Three deletion cases for this circuit's one-line devices in this view. An
            // end-of-line graphic is deleted only when no end-of-line key exists. A device with no
            // "idOneLineDevice" link is always deleted. Any other device is deleted when its model
            // device is missing or no longer displayed. Each case requires CanModifyOrReport
            // first.
            FamilyInstance fiDevice = doc.GetElement(idDevice) as FamilyInstance;
            if (fiDevice == null) continue;
            if (fiDevice.OwnerViewId != viewOneLine.Id) continue;
            DMElementInfo infoOLDevice = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
            if (infoOLDevice.GetBool("bEOL"))
            {
                if (keyCDS == "" && fiDevice.CanModifyOrReport())
                {
                    using (Transaction transaction = new Transaction(doc, "trans")) {
                        // The StartIfModifiable result is handed to CommitIfStarted, so the commit
                        // matches whether this call actually started the transaction.
                        bool bTransactionStarted = transaction.StartIfModifiable(doc);
                        doc.Delete(fiDevice.Id);
                        transaction.CommitIfStarted(doc, bTransactionStarted);
                    }
                }
            }
            else if (infoOLDevice.GetId("idOneLineDevice") == ElementId.InvalidElementId)
            {
                if (fiDevice.CanModifyOrReport())
                {
                    using (Transaction transaction = new Transaction(doc, "trans")) {
                        bool bTransactionStarted = transaction.StartIfModifiable(doc);
                        doc.Delete(fiDevice.Id);
                        transaction.CommitIfStarted(doc, bTransactionStarted);
                    }
                }
            }
            else
            {
                FamilyInstance fiDeviceModel = OneLineDiagram.DeviceModelFromOneLine(fiDevice);
                if ((fiDeviceModel == null || !DisplayDeviceOnRiser(fiDeviceModel)) && fiDevice.CanModifyOrReport())
                {
                    using (Transaction transaction = new Transaction(doc, "trans")) {
                        bool bTransactionStarted = transaction.StartIfModifiable(doc);
                        doc.Delete(fiDevice.Id);
                        transaction.CommitIfStarted(doc, bTransactionStarted);
                    }
                }
            }
        }

        Clocks.ClockE("DoGenerate.Cleanup");

        // These keep the previously inserted device and the one before it, with its inserted flag,
        // original position and ownership. Each iteration can then form a BranchCircuitPair from
        // the previous, upstream and current device.
        FamilyInstance fiUpstreamPrev = null;
        FamilyInstance fiUpstream = null;
        bool bAlreadyInsertedUp = false;
        XYZ originalUp = null;
        bool bUpstreamPrimary = false;

        bool doEOL = (keyCDS != "");
        // A null entry appended to the traced list stands for the end-of-line graphic. The loop
        // inserts it through InsertEndOfLineGraphic after the last real device, so it is placed
        // and wrapped like any other.
        if (doEOL) iDevices.Add(null);

        Clocks.ClockS("DoGenerate.DeviceLoop");

        foreach (FamilyInstance fiDevice in iDevices) {
            // Devices not displayed are skipped entirely. They get no one-line instance and no
            // pair, so the devices on both sides of them become direct neighbors. The null
            // end-of-line entry always passes this check.
            if (fiDevice != null && !DisplayDeviceOnRiser(fiDevice)) continue;

            bool bAlreadyInserted;
            FamilyInstance fiDeviceInserted;
            if (fiDevice != null) {
                // bAlreadyInserted reports whether an existing one-line instance was returned. The
                // branch below then decides whether to reposition it or leave it where it is.
                fiDeviceInserted = GenerateSingleLine.InsertDevice(fiDevice, pOriginalInsertion, 0, viewOneLine, true, out bAlreadyInserted, ref bDisplayError);
            } else {
                fiDeviceInserted = GenerateSingleLine.InsertEndOfLineGraphic(circuit, pOriginalInsertion, viewOneLine, out bAlreadyInserted, ref bDisplayError);
            }

            if (fiDeviceInserted != null) {
                // The first inserted instance is the target of the panel feeder and of the default
                // feeder segment update after the loop.
                if (fiFirstInserted == null) fiFirstInserted = fiDeviceInserted;

                Clocks.ClockS("DL.InfoIO.Early");
                XYZ originalInsertion = null;
                DMElementInfo infoDeviceOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDeviceInserted);
                // Whether this circuit owns the device's placement. Already-inserted devices owned
                // by another circuit are neither moved nor wrapped; they are only linked by
                // segments.
                bool bPrimaryCircuit = infoDeviceOneLine.GetId("PrimaryCircuit") == circuit.Id;
                // The value returned by SetIdList becomes the suffix for the per-circuit keys,
                // such as "FirstDevice" and the Input values. The Input constructor reads those
                // same keys with the suffix from GetIdKey.
                string strCircuitId = infoDeviceOneLine.SetIdList("Circuit", circuit.Id).ToString();
                // fiUpstream is null only on the first inserted device, so the layout input is
                // stored just on that device. That device is the one CreateInput later reads it
                // from.
                if (fiUpstream == null) input.Save(infoDeviceOneLine, strCircuitId);
                Clocks.ClockE("DL.InfoIO.Early");

                // The feeder is redrawn when the first device is newly inserted, when it is not
                // recorded as this circuit's first device, or when no feeder existed. Otherwise
                // the existing panel feeder is kept.
                if (bFirst) {
                    fiFirst = fiDeviceInserted;
                    if ((!bAlreadyInserted || infoDeviceOneLine.GetId("FirstDevice" + strCircuitId) != fiDeviceInserted.Id) || idFeedersPrevious.Count == 0)
                        bFirstInOurs = true;
                }

                // Position this device at the layout position
                BoundingBoxXYZ bb = BBN_Timed(fiDeviceInserted, viewOneLine);

                // Existing devices of this circuit are pulled onto the cursor. Existing devices of
                // another circuit keep their position and leave the cursor unchanged, though they
                // still join the pair chain.
                if (bAlreadyInserted) {
                    // Device was already on the diagram
                    originalInsertion = DMUtil.InsertionPoint(fiDeviceInserted);

                    // If this device is in our circuit then we have to make 100% sure that we do not overlap with the previous
                    if (bPrimaryCircuit)
                    {
                        // The leading edge at the device's current insertion Y; it becomes the
                        // reference point that is moved onto the cursor.
                        XYZ pCorrection;
                        if (input.bRight)
                        {
                            pCorrection = new XYZ(bb.Min.X, originalInsertion.Y, 0);
                        }
                        else
                        {
                            pCorrection = new XYZ(bb.Max.X, originalInsertion.Y, 0);
                        }

                        // Unlike the new-device branch, this offset has a Y part of
                        // pOriginalInsertion.Y minus the insertion Y. An existing device is
                        // therefore also moved onto the cursor's row.
                        XYZ offset = pOriginalInsertion - pCorrection;

                        // The first device is moved through OneLineDiagram.MoveEquipment. Every
                        // later one uses Move_Timed with noSnap true.
                        if (bFirst)
                        {
                            OneLineDiagram.MoveEquipment(fiDeviceInserted, offset, viewOneLine);
                        }
                        else
                        {
                            Move_Timed(fiDeviceInserted, offset, true);
                        }

                        // Recalculate bb
                        bb = BBN_Timed(fiDeviceInserted, viewOneLine);

                        // pMove is the leading edge after the move. It is compared with pPrevious,
                        // the leading edge of the last placed device.
                        XYZ pMove;
                        if (input.bRight)
                        {
                            pMove = bb.Min;
                        }
                        else
                        {
                            pMove = bb.Max;
                        }

                        // Keep the spacing to the previous device
                        if (!bFirst && pPrevious != null && Math.Abs((pMove.X - pPrevious.X)) < GenerateSingleLine.settings.DeviceSpacing)
                        {
                            // Enforces a minimum distance between leading edges, not between
                            // boxes. Example: bRight, DeviceSpacing 1, previous leading edge X 10,
                            // this one at 10.4. The distance 0.4 is below 1, so pNewMove.X becomes
                            // 11 and the device shifts 0.6 right.
                            XYZ pNewMove;
                            if (input.bRight)
                            {
                                pNewMove = (pPrevious + new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0));
                            }
                            else
                            {
                                pNewMove = (pPrevious - new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0));
                            }

                            Move_Timed(fiDeviceInserted, new XYZ(pNewMove.X - pMove.X, 0, 0), true);
                            bb = BBN_Timed(fiDeviceInserted, viewOneLine);
                            pPrevious = pNewMove;
                        }
                        else
                        {
                            // When spacing is already enough, the device stays, and its own
                            // leading edge becomes the reference for the next device.
                            pPrevious = pMove;
                        }

                        if (input.bRight)
                        {
                            // Advances the cursor past the trailing edge. Example: bb.Max.X 12 and
                            // FeederOffset 0.5 put the next device's leading edge at 12.5. Y is
                            // unchanged.
                            pOriginalInsertion = new XYZ(bb.Max.X + GenerateSingleLine.settings.FeederOffset, pOriginalInsertion.Y, 0);
                        }
                        else
                        {
                            pOriginalInsertion = new XYZ(bb.Min.X - GenerateSingleLine.settings.FeederOffset, pOriginalInsertion.Y, 0);
                        }
                    }
                } else {
                    // Align the edge of the new device with the insertion point
                    XYZ offset;
                    // New devices were inserted at the cursor, so only an X correction is needed
                    // to bring their leading edge onto it. Their Y is kept.
                    if (input.bRight)
                    {
                        offset = new XYZ(pOriginalInsertion.X - bb.Min.X, 0, 0);
                    }
                    else
                    {
                        offset = new XYZ(pOriginalInsertion.X - bb.Max.X, 0, 0);
                    }

                    // As in the existing-device branch, only the first device goes through
                    // MoveEquipment.
                    if (bFirst)
                    {
                        OneLineDiagram.MoveEquipment(fiDeviceInserted, offset, viewOneLine);
                    }
                    else
                    {
                        Move_Timed(fiDeviceInserted, offset, true);
                    }
                    bb = BBN_Timed(fiDeviceInserted, viewOneLine);

                    XYZ pMove;
                    if (input.bRight)
                    {
                        pMove = bb.Min;
                    }
                    else
                    {
                        pMove = bb.Max;
                    }

                    // Same leading-edge spacing rule as for existing devices of this circuit.
                    if (!bFirst && pPrevious != null && Math.Abs((pMove.X - pPrevious.X)) < GenerateSingleLine.settings.DeviceSpacing)
                    {
                        XYZ pNewMove;
                        if (input.bRight)
                        {
                            pNewMove = (pPrevious + new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0));
                        }
                        else
                        {
                            pNewMove = (pPrevious - new XYZ(GenerateSingleLine.settings.DeviceSpacing, 0, 0));
                        }

                        Move_Timed(fiDeviceInserted, new XYZ(pNewMove.X - pMove.X, 0, 0), true);
                        bb = BBN_Timed(fiDeviceInserted, viewOneLine);
                        pPrevious = pNewMove;
                    }
                    else
                    {
                        pPrevious = pMove;
                    }

                    // Same cursor advance as for existing devices: trailing edge plus
                    // FeederOffset.
                    if (input.bRight)
                    {
                        pOriginalInsertion = new XYZ(bb.Max.X + GenerateSingleLine.settings.FeederOffset, pOriginalInsertion.Y, 0);
                    }
                    else
                    {
                        pOriginalInsertion = new XYZ(bb.Min.X - GenerateSingleLine.settings.FeederOffset, pOriginalInsertion.Y, 0);
                    }
                    // Only newly inserted devices are claimed for this circuit. An existing device
                    // keeps whatever PrimaryCircuit it already had.
                    infoDeviceOneLine.SetId("PrimaryCircuit", circuit.Id);
                }

                Clocks.ClockS("DL.InfoIO.PerDevice");
                // Device info
                if (bFirst) infoCircuit.SetIdList("FirstDevice", fiFirst.Id);
                infoDeviceOneLine.SetId("FirstDevice" + strCircuitId, fiFirst.Id);
                infoDeviceOneLine.SetBool("LastCircuitRow", false); // We'll update these values with the correct data at the end of this method.
                infoDeviceOneLine.Save();
                Clocks.ClockE("DL.InfoIO.PerDevice");

                // Extend circuits
                if (!bAlreadyInserted || bPrimaryCircuit)
                {
                    // Check whether the device we inserted went past the row width
                    if (input.bRight) {
                        // Only devices this circuit placed, whether new or owned, are checked
                        // against the row limit. Example: dRight 19.5 and bb.Max.X 20.1 overflow,
                        // so this device starts queuing for the next row.
                        if(bb.Max.X > dRight) {
                            // The device is to the right past 'dRight'
                            // Move to the next line

                            if (!bNewRow) {
                                // At the first overflow, dLeft is reused as the limit of the
                                // pending row, measured from this device's Min.X. The finished
                                // first row is recorded with a zero-height span at dMinY.
                                dLeft = bb.Min.X + input.dMaxWidth - GenerateSingleLine.settings.FeederOffset;

                                rowNum++;
                                rowInfo.Add(new BranchCircuitRowInfo(dMinY, dMinY, otherConnectedCircuits));
                            }
                            bNewRow = true;

                            // This goes after the bNewRow loop to avoid double moving a device that jumps exactly one line, because bb.Max.X can be > dLeft but < dRight from the previous
                            // iteration, and then moved to dRight+NewDeviceSpacing.
                            // If we break at each line as soon as dLeft is hit, we avoid this.
                            if (bNewRow && bb.Max.X > dLeft)
                            {
                                // The new row is full as well
                                // Add this 'device' to the list of devices to wrap and move down

                                nextRowDevices.Add(fiDeviceInserted);

                                // Wrap the devices to the next row
                                XYZ pWrap = WrapNextDevices(nextRowDevices, dMinY, nextRowMinY, otherConnectedCircuits, nextRowOtherConnectedCircuits, viewOneLine, input);
                                // The cursor shifts by the same vector as the wrapped devices, so
                                // the next device continues right after them.
                                pOriginalInsertion = pOriginalInsertion + pWrap;

                                // The wrapped row's far edge, moved by the wrap, becomes the
                                // current row edge that the next wrap stacks against.
                                dMinY = nextRowMaxY + pWrap.Y;
                                otherConnectedCircuits = nextRowOtherConnectedCircuits;
                                bb = BBN_Timed(fiDeviceInserted, viewOneLine);

                                if (input.bRight)
                                {
                                    // The spacing reference restarts at this device's new leading
                                    // edge on the wrapped row.
                                    pPrevious = bb.Min;
                                }
                                else
                                {
                                    pPrevious = bb.Max;
                                }

                                // The limit for the new pending row is measured from this device
                                // after the wrap.
                                dLeft = bb.Min.X + input.dMaxWidth - GenerateSingleLine.settings.FeederOffset;

                                nextRowDevices.Clear();

                                // prevRowNum and rowNum now differ by one. Pairs formed from here
                                // on record both, until the next wrap updates them again.
                                prevRowNum = rowNum;
                                rowNum++;
                                rowInfo.Add(new BranchCircuitRowInfo(nextRowMinY + pWrap.Y, dMinY, otherConnectedCircuits)); // We are about to start a new row, so save the old one
                            }

                            // Moved to new circuit row
                            if (input.bUp) {
                                // Each overflowing device restarts the pending row's Y span from
                                // its own box; the bNewRow block below then widens it for later
                                // devices. When laying out downward, the near edge is Max.Y, hence
                                // the swapped assignment.
                                nextRowMinY = bb.Min.Y;
                                nextRowMaxY = bb.Max.Y;
                            } else {
                                nextRowMinY = bb.Max.Y;
                                nextRowMaxY = bb.Min.Y;
                            }
                        }
                    }
                    else
                    {
                        // Mirror of the rightward case: overflow is a Min.X below dLeft, and
                        // dRight is reused as the pending row's limit.
                        if (bb.Min.X < dLeft)
                        {
                            // The device is to the left past 'dLeft'
                            // Move to the next line

                            if (!bNewRow)
                            {
                                // Example: bb.Max.X -20, dMaxWidth 20, FeederOffset 0.5 gives
                                // dRight -39.5 for the pending row.
                                dRight = bb.Max.X - input.dMaxWidth + GenerateSingleLine.settings.FeederOffset;

                                rowNum++;
                                rowInfo.Add(new BranchCircuitRowInfo(dMinY, dMinY, otherConnectedCircuits));
                            }
                            bNewRow = true;

                            // This goes after the bNewRow loop to avoid double moving a device that jumps exactly one line, because bb.Min.X can be < dRight but < dLeft from the previous
                            // iteration, and then moved to dLeft+NewDeviceSpacing.
                            // If we break at each line as soon as dRight is hit, we avoid this.
                            if (bb.Min.X < dRight)
                            {
                                // The new row is full as well
                                // Add this 'device' to the list of devices to wrap and move down

                                nextRowDevices.Add(fiDeviceInserted);

                                // Same wrap as in the rightward case: the queue moves, the cursor
                                // follows, and the spans and limits restart from this device.
                                XYZ pWrap = WrapNextDevices(nextRowDevices, dMinY, nextRowMinY, otherConnectedCircuits, nextRowOtherConnectedCircuits, viewOneLine, input);
                                pOriginalInsertion = pOriginalInsertion + pWrap;

                                dMinY = nextRowMaxY + pWrap.Y;
                                otherConnectedCircuits = nextRowOtherConnectedCircuits;
                                bb = BBN_Timed(fiDeviceInserted, viewOneLine);
                                if (input.bRight)
                                {
                                    pPrevious = bb.Min;
                                }
                                else
                                {
                                    pPrevious = bb.Max;
                                }

                                dRight = bb.Max.X - input.dMaxWidth + GenerateSingleLine.settings.FeederOffset;

                                nextRowDevices.Clear();

                                prevRowNum = rowNum;
                                rowNum++;
                                rowInfo.Add(new BranchCircuitRowInfo(nextRowMinY + pWrap.Y, dMinY, otherConnectedCircuits)); // We are about to start a new row, so save the old one
                            }

                            // Moved to new circuit row
                            if (input.bUp)
                            {
                                nextRowMinY = bb.Min.Y;
                                nextRowMaxY = bb.Max.Y;
                            }
                            else
                            {
                                nextRowMinY = bb.Max.Y;
                                nextRowMaxY = bb.Min.Y;
                            }
                        }
                    }
                }

                // Y bookkeeping for every placed or skipped device. While a row is pending, its
                // span widens; otherwise dMinY tracks the far edge of the current row. Example
                // when laying out downward: boxes with Min.Y 2 and then 1.5 leave dMinY at 1.5.
                if (bNewRow)
                {
                    if (input.bUp)
                    {
                        nextRowMinY = Math.Min(nextRowMinY, bb.Min.Y);
                        nextRowMaxY = Math.Max(nextRowMaxY, bb.Max.Y);
                    }
                    else
                    {
                        nextRowMinY = Math.Max(nextRowMinY, bb.Max.Y);
                        nextRowMaxY = Math.Min(nextRowMaxY, bb.Min.Y);
                    }
                }
                else
                {
                    // The first device seeds dMinY, since the 0 it starts with is no real
                    // coordinate.
                    if (bFirst)
                    {
                        if (input.bUp)
                        {
                            dMinY = bb.Max.Y;
                        }
                        else
                        {
                            dMinY = bb.Min.Y;
                        }
                    }
                    else
                    {
                        if (input.bUp)
                        {
                            dMinY = Math.Max(dMinY, bb.Max.Y);
                        }
                        else
                        {
                            dMinY = Math.Min(dMinY, bb.Min.Y);
                        }
                    }
                }

                // Looked up by model device id, so the null end-of-line entry contributes nothing.
                // The largest count on a row is what WrapNextDevices uses to widen the gap below
                // it.
                int circuitsOnDevice = 0;
                if (fiDevice != null && dChildCount.TryGetValue(fiDevice.Id.GetIntValue(), out circuitsOnDevice))
                {
                    if (bNewRow)
                    {
                        nextRowOtherConnectedCircuits = Math.Max(nextRowOtherConnectedCircuits, circuitsOnDevice);
                    }
                    else
                    {
                        otherConnectedCircuits = Math.Max(otherConnectedCircuits, circuitsOnDevice);
                    }
                }

                // After a wrap this re-adds the device cleared from the queue above, making it the
                // first queued device. WrapNextDevices aligns that first device's leading edge to
                // input.pInsertion.X.
                if (bNewRow) nextRowDevices.Add(fiDeviceInserted);

                // Gives the previous pair a look-ahead to the device after its downstream end.
                if (circuitSegments.Count > 0) circuitSegments.Last().next = fiDeviceInserted; //For shared segments tracking

                // Pairs start with the second inserted device. A row of -1 marks an end that is an
                // existing device owned by another circuit, which the last-row marking below
                // skips.
                if (fiUpstream != null)
                {
                    int rowPrev = prevRowNum;
                    int rowNow = rowNum;
                    if (bAlreadyInsertedUp && !bUpstreamPrimary) rowPrev = -1;
                    if (bAlreadyInserted && !bPrimaryCircuit) rowNow = -1;
                    circuitSegments.Add(new BranchCircuitPair(fiUpstreamPrev, fiUpstream, bAlreadyInsertedUp, originalUp, rowPrev, fiDeviceInserted, bAlreadyInserted, originalInsertion, rowNow));
                }

                // Slides the window so the current device becomes the upstream end of the next
                // pair.
                fiUpstreamPrev = fiUpstream;
                fiUpstream = fiDeviceInserted;
                bAlreadyInsertedUp = bAlreadyInserted;
                originalUp = originalInsertion;
                bUpstreamPrimary = bPrimaryCircuit;
                bFirst = false;

                // Save the inserted devices for subsequent circuits
                Clocks.ClockS("DL.OL_DeviceSave");
                // Records every inserted instance in "OL_Device", which the next run's cleanup and
                // OwnedRowAnchor read. The end-of-line instance is also listed under "OL_EOL".
                infoCircuit.SetIdList("OL_Device", fiDeviceInserted.Id);
                if (fiDevice == null) {
                    infoCircuit.SetIdList("OL_EOL", fiDeviceInserted.Id);
                }
                Clocks.ClockE("DL.OL_DeviceSave");
            }
        }

        Clocks.ClockE("DoGenerate.DeviceLoop");

        Clocks.ClockS("DoGenerate.PostLoop");

        // Update circuit info
        infoCircuit.Save();

        // The last pending row is moved into place like any other wrap, and its shifted span is
        // recorded. Its devices, and only those, are flagged LastCircuitRow.
        if (bNewRow && nextRowDevices.Count > 0) {
            // Last row, no need to move to next one, but we save what the y span is
            XYZ pWrap = WrapNextDevices(nextRowDevices, dMinY, nextRowMinY, otherConnectedCircuits, nextRowOtherConnectedCircuits, viewOneLine, input);
            rowInfo.Add(new BranchCircuitRowInfo(nextRowMinY + pWrap.Y, nextRowMaxY + pWrap.Y, nextRowOtherConnectedCircuits));
            foreach (FamilyInstance fiDeviceLastRow in nextRowDevices) {
                DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fiDeviceLastRow);
                infoOneLine.SetBool("LastCircuitRow", true);
                infoOneLine.Save();
            }
        } else {
            // Single-row circuit
            if (circuitSegments.Count > 0) {
                DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(circuitSegments.First().upstream);
                infoOneLine.SetBool("LastCircuitRow", true);
                infoOneLine.Save();

                foreach(BranchCircuitPair bcp in circuitSegments) {
                    if(bcp.upstreamRow == -1) continue;
                    infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(bcp.downstream);
                    infoOneLine.SetBool("LastCircuitRow", true);
                    infoOneLine.Save();
                }
            }
        }

        // Make sure we have an entry to rowInfo
        if (rowInfo.Count == 0)
            rowInfo.Add(new BranchCircuitRowInfo(dMinY, dMinY, otherConnectedCircuits));

        // Draw the feeder from the panel to the first device
        FamilyInstance fiPanel = circuit.BaseEquipment;
        FamilySymbol fsLine = null;
        bool useDefaultFeederSegment = true;
        // The feeder is handled only when the circuit has base equipment and at least one device
        // was inserted, and it is redrawn only when bFirstInOurs.
        if (fiPanel != null && fiFirstInserted != null)
        {
            FamilyInstance fiPanelOL = OneLineDiagram.DeviceFromModel(fiPanel, viewOneLine.Id);
            if (bFirstInOurs)
            {
                // Delete the feeders drawn by a previous run
                List<ElementId> idFeedersToDelete = new List<ElementId>();
                // Only feeders that still exist and pass CanModifyOrReport are deleted, all in one
                // transaction.
                foreach (ElementId idFeeder in idFeedersPrevious) {
                    Element eFeeder = doc.GetElement(idFeeder);
                    if (eFeeder != null && eFeeder.CanModifyOrReport()) idFeedersToDelete.Add(idFeeder);
                }
                if (idFeedersToDelete.Count > 0) {
                    using (Transaction transaction = new Transaction(doc, "trans")) {
                        bool bTransactionStarted = transaction.StartIfModifiable(doc);
                        doc.Delete(idFeedersToDelete);
                        transaction.CommitIfStarted(doc, bTransactionStarted);
                    }
                }

                // Feeders of the panel's other circuits
                List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>> otherFeeders = null;
                if (fiPanelOL != null) {
                    MEPModel mepPanel = fiPanel.MEPModel;
                    if (mepPanel != null) {
                        otherFeeders = new List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>>();
                        foreach (ElectricalSystem esOther in mepPanel.GetAssignedElectricalSystems()) {
                            if (esOther.Id == circuit.Id) continue;
                            List<FamilyInstance> feedersOther = OneLineDiagram.FeederFromCircuit(esOther, viewOneLine.Id);
                            if (feedersOther.Count > 0)
                                otherFeeders.Add(new Tuple<List<FamilyInstance>, FamilyInstance, ElementId>(feedersOther, fiPanelOL, esOther.Id));
                        }
                    }
                }

                // The fsLine from the result is reused as the segment type for every branch
                // circuit segment drawn below.
                OneLineDiagram.InsertFeederReturn ifr = OneLineDiagram.InsertFeeder(fiPanelOL, fiFirstInserted, true, circuit, true, true, input.bRight, viewOneLine, null, null, otherFeeders, input.bAutoInsert, null);
                fsLine = ifr.fsLine;
                useDefaultFeederSegment = false;
            }
        }

        // If we didn't draw the first feeder, set the existing feeders of the first device to the default feeder segment type
        if (useDefaultFeederSegment)
        {
            if (fsLine == null) {
                fsLine = OneLineDiagram.LoadDefaultFeederSegmentGraphic(circuit, true);
            }

            if (fsLine != null && fsLine.IsValidObject && fiFirstInserted != null) {
                using (Transaction transaction = new Transaction(doc, "trans")) {
                    bool bTransactionStarted = transaction.StartIfModifiable(doc);
                    // Revit requires a FamilySymbol to be active before instances use it, so
                    // Activate runs inside the transaction before any ChangeTypeId.
                    fsLine.Activate();
                    foreach(FamilyInstance fiFeeder in OneLineDiagram.FeederFromDeviceOneLine(fiFirstInserted, circuit.Id)) {
                        if (!fiFeeder.IsEditable()) continue;
                        if (fiFeeder.Symbol.Id != fsLine.Id) {
                            // Preserve parameter values across the type change
                            List<DMUtil.ParameterInfo> parms = new List<DMUtil.ParameterInfo>();
                            // ChangeTypeId can reset values, so shared and family parameters are
                            // captured first and written back after the type change.
                            parms = DMUtil.SaveSharedAndFamilyParameters(fiFeeder);
                            fiFeeder.ChangeTypeId(fsLine.Id);
                            DMUtil.RestoreSharedAndFamilyParameters(fiFeeder, parms);
                        }
                        // Circuit data is transferred to every editable feeder of the first
                        // device, including those already of the right type.
                        OneLineDiagram.TransferData(circuit, fiFeeder, false);
                    }
                    transaction.CommitIfStarted(doc, bTransactionStarted);
                }
            }
        }

        // Delete unused segments
        OneLineDiagram.DeleteUnusedBranchCircuitSegments(circuit, circuitSegments, viewOneLine);

        // Equipment detail item boxes act as obstructions for segment routing, both here and in
        // FixSharedBranchCircuitSegments.
        List<BoundingBoxXYZ> gearBoxes = OneLineDiagram.FindEquipmentDetailItems(viewOneLine);

        List<OneLineDiagram.BranchCircuitSegmentReturn> segmentReturnList = new List<OneLineDiagram.BranchCircuitSegmentReturn>();

        Clocks.ClockS("DoGenerate.BranchSegments");

        // Feeder runs are collected once and shared by all segment insertions of this call.
        List<XYZ[]> feederRuns = OneLineDiagram.FindFeederRuns(viewOneLine);
        foreach(BranchCircuitPair bcp in circuitSegments)
            segmentReturnList.Add(OneLineDiagram.InsertBranchCircuitSegment(bcp, rowInfo, circuit, input, viewOneLine, gearBoxes, fsLine, null, feederRuns));

        Clocks.ClockE("DoGenerate.BranchSegments");

        Clocks.ClockS("DoGenerate.FixOverlapsAndIntersections");
        // Overlaps are separated first and crossings swapped second, both only among this
        // circuit's new segment returns. Neighbor circuits touching moved devices are redrawn
        // last, against positions captured at entry.
        FixOverlapsBetweenRows(viewOneLine, segmentReturnList);
        FixIntersectionsBetweenRows(viewOneLine, segmentReturnList);
        FixSharedBranchCircuitSegments(circuit, input, viewOneLine, devicePositionsAtEntry, gearBoxes);
        Clocks.ClockE("DoGenerate.FixOverlapsAndIntersections");

        Clocks.ClockE("DoGenerate.PostLoop");
        }

        // Both run after the caches are disposed, on the final state of the view.
        OneLineDiagram.RepairDegenerateFeeder(viewOneLine, circuit);
        OneLineDiagram.ShiftNeighborsClearOfRedraw(viewOneLine, circuit);
        Clocks.ClockE("DoGenerate.Total");
    }

    // Redraws the branch circuit segments of other circuits that connect to devices moved by this generation.
    public static void FixSharedBranchCircuitSegments(ElectricalSystem circuit, Input input, View viewOneLine,
        Dictionary<ElementId, XYZ> preMovePositions, List<BoundingBoxXYZ> obstructionBoxes)
    {
        // Without captured positions nothing can be detected as moved, so the method returns at
        // once.
        if (preMovePositions == null || preMovePositions.Count == 0) return;

        Document doc = circuit.Document;

        // Devices that moved since their positions were captured
        Dictionary<ElementId, XYZ> movedIds = new Dictionary<ElementId, XYZ>();
        // A device counts as moved when DMUtil.Eq rejects its captured and current insertion
        // points. The value kept is the position before the move, which
        // ReconcileNeighborBranchSegments uses as the pair's original position.
        foreach (KeyValuePair<ElementId, XYZ> pair in preMovePositions) {
            Element elem = doc.GetElement(pair.Key);
            FamilyInstance fi = elem as FamilyInstance;
            if (fi == null || !fi.IsValidObject) continue;
            if (!DMUtil.Eq(pair.Value, DMUtil.InsertionPoint(fi))) movedIds[pair.Key] = pair.Value;
        }

        if (movedIds.Count == 0) return; // No movement at all — nothing to repair

        // Other circuits on the moved devices
        HashSet<ElementId> otherCircuitIds = new HashSet<ElementId>();
        // Collects every other circuit listed under "Circuit" on a moved device. The HashSet
        // ensures each neighbor circuit is reconciled once even when several of its devices moved.
        foreach (ElementId idObstruction in movedIds.Keys) {
            Element elem = doc.GetElement(idObstruction);
            FamilyInstance fi = elem as FamilyInstance;
            if (fi == null || !fi.IsValidObject) continue;
            DMElementInfo infoOL = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
            foreach(ElementId idCircuit in infoOL.GetIdList("Circuit")) {
                if(idCircuit == circuit.Id) continue;
                otherCircuitIds.Add(idCircuit);
            }
        }

        // Deleted or invalid circuits are skipped. Each neighbor is redrawn with the same
        // obstruction boxes.
        foreach (ElementId idOtherCircuit in otherCircuitIds) {
            ElectricalSystem esOtherCircuit = doc.GetElement(idOtherCircuit) as ElectricalSystem;
            if (esOtherCircuit == null || !esOtherCircuit.IsValidObject) continue;
            ReconcileNeighborBranchSegments(esOtherCircuit, input, viewOneLine, movedIds, obstructionBoxes);
        }
    }

    /// <summary>
    /// Redraws a neighbor circuit's segments in this view whose upstream or downstream device
    /// moved. Segments are grouped by their linked device pair so one InsertBranchCircuitSegment
    /// call handles each pair. Every pair is built as already inserted with row 0. The original
    /// position of a moved end is its pre-move point, and that of an unmoved end is its current
    /// point, so only true moves show through UpstreamDeviceMoved and DownstreamDeviceMoved.
    /// </summary>
    static void ReconcileNeighborBranchSegments(ElectricalSystem esNeighbor, Input inputUpdated,
        View viewOneLine, Dictionary<ElementId, XYZ> movedDeviceOriginal, List<BoundingBoxXYZ> obstructionBoxes)
    {
        Document doc = esNeighbor.Document;

        DMElementInfo infoNeighbor = ElementInfo.GetCircuitInfo(esNeighbor);

        // Group segment instances by (upstream, downstream) pair: we're only interested in the segments
        // that touch at least one moved device
        Dictionary<string, BranchCircuitPair> pairs = new Dictionary<string, BranchCircuitPair>();
        foreach(ElementId idSegment in infoNeighbor.GetIdList("OL_BranchCircuit")) {
            FamilyInstance fiSegmentModel = doc.GetElement(idSegment) as FamilyInstance;
            if (fiSegmentModel == null || !fiSegmentModel.IsValidObject) continue;
            if (fiSegmentModel.OwnerViewId != viewOneLine.Id) continue;
            DMElementInfo infoExisting = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fiSegmentModel);
            ElementId idUpstream = infoExisting.GetId("Link_Upstream");
            ElementId idDownstream = infoExisting.GetId("Link_Downstream");
            // Segments lacking either link cannot be matched to a device pair and are left as they
            // are.
            if (idUpstream == ElementId.InvalidElementId || idDownstream == ElementId.InvalidElementId) continue;
            if (!movedDeviceOriginal.ContainsKey(idUpstream) && !movedDeviceOriginal.ContainsKey(idDownstream)) continue;
            // Example: upstream id 12 and downstream id 34 give the key "12_34". All segment
            // instances of that pair collect in one BranchCircuitPair.
            string key = idUpstream.ToString() + "_" + idDownstream.ToString();
            if (!pairs.TryGetValue(key, out BranchCircuitPair pair)) {
                FamilyInstance fiUp = doc.GetElement(idUpstream) as FamilyInstance;
                FamilyInstance fiDn = doc.GetElement(idDownstream) as FamilyInstance;
                // When either linked device no longer exists, no pair is created and the segment
                // is not redrawn.
                if (fiUp == null || !fiUp.IsValidObject || fiDn == null || !fiDn.IsValidObject) continue;

                XYZ originalUp = movedDeviceOriginal.TryGetValue(idUpstream, out XYZ pUpOriginal) ? pUpOriginal : DMUtil.InsertionPoint(fiUp);
                XYZ originalDn = movedDeviceOriginal.TryGetValue(idDownstream, out XYZ pDnOriginal) ? pDnOriginal : DMUtil.InsertionPoint(fiDn);

                pair = new BranchCircuitPair(null, fiUp, true, originalUp, 0, fiDn, true, originalDn, 0);
                pairs[key] = pair;
            }
            pair.circuitSegments.Add(fiSegmentModel);
        }

        if (pairs.Count == 0) return;

        // Use the neighbor circuit's own layout input; fall back to the caller's
        Input inputSrc = CreateInput(viewOneLine, esNeighbor);
        if (inputSrc == null) { inputSrc = inputUpdated; }
        FamilySymbol fsLine = OneLineDiagram.LoadDefaultFeederSegmentGraphic(esNeighbor, true);
        // Passed empty, since these pairs carry row 0 and no row spans are measured for the
        // neighbor.
        List<BranchCircuitRowInfo> rowInfo = new List<BranchCircuitRowInfo>();

        List<XYZ[]> feederRunsRecon = OneLineDiagram.FindFeederRuns(viewOneLine);
        foreach (BranchCircuitPair bcp in pairs.Values) {
            OneLineDiagram.InsertBranchCircuitSegment(bcp, rowInfo, esNeighbor, inputSrc, viewOneLine, obstructionBoxes, fsLine, null, feederRunsRecon);
        }
    }

    /// <summary>
    /// Delegates to OneLineDiagram.DisplayDeviceOnRiserImpl. DoGenerate uses it both to skip traced
    /// devices and to delete one-line devices whose model is no longer shown.
    /// </summary>
    public static bool DisplayDeviceOnRiser(FamilyInstance fi) {
        return OneLineDiagram.DisplayDeviceOnRiserImpl(fi);
    }

    /// <summary>
    /// Layout parameters of one circuit. pInsertion is the row start, bRight the direction along a
    /// row, bUp the direction in which rows stack, dMaxWidth the row width, and bAutoInsert is
    /// forwarded to InsertFeeder.
    /// </summary>
    public class Input
    {
        public XYZ pInsertion;
        public bool bRight;
        public bool bUp;
        public double dMaxWidth;
        public bool bAutoInsert;

        /// <summary>
        /// Defaults to rightward rows stacking upward with zero width. Under that width, dRight
        /// equals the insertion X minus FeederOffset in DoGenerate.
        /// </summary>
        public Input(XYZ _insertion)
        {
            pInsertion = _insertion;
            bRight = true;
            bUp = true;
            dMaxWidth = 0;
            bAutoInsert = false;
        }

        /// <summary>
        /// Reads the values Save stored on a one-line device under the circuit's key suffix.
        /// bAutoInsert is not read and keeps the field default false.
        /// </summary>
        public Input(FamilyInstance deviceOneLine, ElectricalSystem circuit)
        {
            DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(deviceOneLine);
            // The suffix identifies this circuit's entry in the device's "Circuit" id list, so one
            // device can hold inputs for several circuits.
            int o = infoOneLine.GetIdKey("Circuit", circuit.Id);
            pInsertion = new XYZ(infoOneLine.GetDouble("InsertionX" + o), infoOneLine.GetDouble("InsertionY" + o), 0);
            bRight = infoOneLine.GetBool("Right" + o);
            bUp = infoOneLine.GetBool("Up" + o);
            dMaxWidth = infoOneLine.GetDouble("MaxWidth" + o);
        }

        /// <summary>
        /// Writes all fields except bAutoInsert under the given suffix. It does not call
        /// infoOneLine.Save; DoGenerate persists the values with its later per-device Save.
        /// </summary>
        public void Save(DMElementInfo infoOneLine, string circuitKey)
        {
            infoOneLine.SetDouble("InsertionX" + circuitKey, pInsertion.X);
            infoOneLine.SetDouble("InsertionY" + circuitKey, pInsertion.Y);
            infoOneLine.SetBool("Right" + circuitKey, bRight);
            infoOneLine.SetBool("Up" + circuitKey, bUp);
            infoOneLine.SetDouble("MaxWidth" + circuitKey, dMaxWidth);
        }
    }

    /// <summary>
    /// One drawn link between two consecutive devices. Row numbers of -1 mark ends owned by another
    /// circuit. next is set when the following pair is formed, and circuitSegments holds the
    /// existing segment instances gathered by ReconcileNeighborBranchSegments.
    /// </summary>
    public class BranchCircuitPair
    {
        public FamilyInstance previous;
        public FamilyInstance upstream;
        public int upstreamRow;
        public FamilyInstance downstream;
        public int downstreamRow;
        public FamilyInstance next;
        public XYZ originalInsertionUpstream;
        public XYZ originalInsertionDownstream;
        public bool alreadyInsertedUpstream;
        public bool alreadyInsertedDownstream;
        public List<FamilyInstance> circuitSegments;

        /// <summary>
        /// next always starts null and circuitSegments empty; DoGenerate and
        /// ReconcileNeighborBranchSegments fill them afterwards.
        /// </summary>
        public BranchCircuitPair(FamilyInstance prev, FamilyInstance up, bool alreadyInsertedUp, XYZ originalUp, int upRow, FamilyInstance down, bool alreadyInsertedDown, XYZ originalDown, int downRow)
        {
            upstream = up;
            this.upstreamRow = upRow;
            downstream = down;
            this.downstreamRow = downRow;
            next = null;
            this.previous = prev;

            originalInsertionUpstream = originalUp;
            originalInsertionDownstream = originalDown;
            this.alreadyInsertedUpstream = alreadyInsertedUp;
            this.alreadyInsertedDownstream = alreadyInsertedDown;

            circuitSegments = new List<FamilyInstance>();
        }

        /// <summary>
        /// Each compares the stored original insertion with the device's current one through
        /// DMUtil.Eq.
        /// </summary>
        public bool UpstreamDeviceMoved() { return !DMUtil.Eq(originalInsertionUpstream, DMUtil.InsertionPoint(upstream)); }
        public bool DownstreamDeviceMoved() { return !DMUtil.Eq(originalInsertionDownstream, DMUtil.InsertionPoint(downstream)); }
    }

    /// <summary>
    /// Y extent of one row and the largest number of other circuits on its devices. Both DoGenerate
    /// and the neighbor reconciliation hand a list of these to InsertBranchCircuitSegment.
    /// </summary>
    public class BranchCircuitRowInfo
    {
        public double minY;
        public double maxY;
        public int otherConnectedCircuits;

        public BranchCircuitRowInfo(double _minY, double _maxY, int _otherConnectedCircuits)
        {
            minY = _minY;
            maxY = _maxY;
            otherConnectedCircuits = _otherConnectedCircuits;
        }
    }

    /// <summary>
    /// Separates overlapping segments of different circuits on the same row. For each overlap, it
    /// shifts one middle segment sideways by FeederOffset, trying the negative normal first and
    /// then the positive. A side is used only when the shifted copy would not cross the adjacent
    /// segments of the other circuit. End segments of a circuit never move. Every ordered pair of
    /// returns is visited, so each pair of circuits is checked from both sides.
    /// </summary>
    public static void FixOverlapsBetweenRows(View viewOneLine, List<OneLineDiagram.BranchCircuitSegmentReturn> segmentReturnList)
    {
        Dictionary<int, (XYZ, XYZ, bool)> endpointCache = new Dictionary<int, (XYZ, XYZ, bool)>();
        using (Transaction transaction = new Transaction(viewOneLine.Document, "trans"))
        {
            foreach (OneLineDiagram.BranchCircuitSegmentReturn bcsr1 in segmentReturnList)
            {
                foreach (OneLineDiagram.BranchCircuitSegmentReturn bcsr2 in segmentReturnList)
                {
                    // Only compare different circuits in the same row
                    if (bcsr1.row != bcsr2.row) continue;
                    if (bcsr1.segments == null) continue;
                    if (bcsr2.segments == null) continue;
                    if (bcsr1.segments.Count == 0) continue;
                    if (bcsr2.segments.Count == 0) continue;
                    if (bcsr1.segments[0] == null) continue;
                    if (!bcsr1.segments[0].IsValidObject) continue;
                    if (bcsr2.segments[0] == null) continue;
                    if (!bcsr2.segments[0].IsValidObject) continue;

                    // Equal first segment ids mean bcsr1 and bcsr2 are the same return, which the
                    // nested loop always meets once.
                    if (bcsr1.segments[0].Id.GetIntValue() == bcsr2.segments[0].Id.GetIntValue()) continue;

                    for (int A = 0;A < bcsr1.segments.Count;A++)
                    {
                        FamilyInstance fiSegA = bcsr1.segments[A];
                        bool bOkA = OneLineDiagram.GetFeederPointsCached(fiSegA, endpointCache, out XYZ ptA1, out XYZ ptA2);
                        if (!bOkA) continue;

                        for (int B = 0;B < bcsr2.segments.Count;B++)
                        {
                            FamilyInstance fiSegB = bcsr2.segments[B];
                            bool bOkB = OneLineDiagram.GetFeederPointsCached(fiSegB, endpointCache, out XYZ ptB1, out XYZ ptB2);
                            if (!bOkB) continue;

                            if (DMUtil.SegmentOverlap(ptA1, ptA2, ptB1, ptB2))
                            {
                                bool bMoveFirst = true;
                                bool bMoveSecond = true;

                                // The end segments of a circuit are not moved
                                if (A == 0 || A == bcsr1.segments.Count - 1)
                                {
                                    bMoveFirst = false;
                                }
                                if (B == 0 || B == bcsr2.segments.Count - 1)
                                {
                                    bMoveSecond = false;
                                }

                                if (!bMoveFirst && !bMoveSecond) continue;

                                // B is tried first. Only when neither side of B is acceptable does
                                // control fall through to moving A.
                                if (bMoveSecond)
                                {
                                    XYZ ptAprev1 = new XYZ();
                                    XYZ ptAprev2 = new XYZ();
                                    XYZ ptAnext1 = new XYZ();
                                    XYZ ptAnext2 = new XYZ();

                                    bool bAprevOk = false, bAnextOk = false;
                                    if (A > 0)
                                    {
                                        FamilyInstance fiA = bcsr1.segments[A - 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiA, endpointCache, out ptAprev1, out ptAprev2)) { bAprevOk = true; }
                                    }
                                    if (A < bcsr1.segments.Count - 1)
                                    {
                                        FamilyInstance fiA = bcsr1.segments[A + 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiA, endpointCache, out ptAnext1, out ptAnext2)) { bAnextOk = true; }
                                    }

                                    // Get orientation
                                    double dOrientationB = DMUtil.Angle(ptB1, ptB2);

                                    // Move in the negative normal direction
                                    XYZ ptPos1 = DMUtil.Polar(ptB1, dOrientationB - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    // Polar at orientation minus π/2 places both ends FeederOffset
                                    // away on one side of B, and the plus π/2 pair below gives the
                                    // other side. The shift vector is the offset of the first end.
                                    XYZ ptPos2 = DMUtil.Polar(ptB2, dOrientationB - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);

                                    XYZ pntTest;
                                    // A missing neighbor counts as no crossing, so a segment at
                                    // either end of A's list only has to clear the neighbor it
                                    // has.
                                    if ((!bAprevOk || !DMUtil.SegmentInters(ptPos1, ptPos2, ptAprev1, ptAprev2, out pntTest)) && (!bAnextOk || !DMUtil.SegmentInters(ptPos1, ptPos2, ptAnext1, ptAnext2, out pntTest)))
                                    {
                                        bool bTr = transaction.StartIfModifiable(viewOneLine.Document);
                                        OneLineDiagram.FeederOffset(fiSegB, ptB1, ptB2, ptPos1 - ptB1, viewOneLine, true, transaction);
                                        transaction.CommitIfStarted(viewOneLine.Document, bTr);
                                        // The moved segment's cached endpoints are stale; evicting
                                        // them makes later comparisons read the new points.
                                        OneLineDiagram.EvictFromPointsCache(endpointCache, bcsr2.segments, B);
                                        // After one successful move, the remaining segments of B
                                        // are not checked against this A; the scan continues with
                                        // the next A.
                                        break;
                                    }

                                    // If the previous or next intersects, move it in the other direction
                                    XYZ ptPos3 = DMUtil.Polar(ptB1, dOrientationB + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ ptPos4 = DMUtil.Polar(ptB2, dOrientationB + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);

                                    if (!DMUtil.SegmentInters(ptPos3, ptPos4, ptAprev1, ptAprev2, out pntTest) && !DMUtil.SegmentInters(ptPos3, ptPos4, ptAnext1, ptAnext2, out pntTest))
                                    {
                                        bool bTr = transaction.StartIfModifiable(viewOneLine.Document);
                                        OneLineDiagram.FeederOffset(fiSegB, ptB1, ptB2, ptPos3 - ptB1, viewOneLine, true, transaction);
                                        transaction.CommitIfStarted(viewOneLine.Document, bTr);
                                        OneLineDiagram.EvictFromPointsCache(endpointCache, bcsr2.segments, B);
                                        break;
                                    }
                                }

                                // Mirror of the B case: A is shifted, and the adjacent segments of
                                // circuit B are the ones it must not cross.
                                if (bMoveFirst)
                                {
                                    XYZ ptBprev1 = new XYZ();
                                    XYZ ptBprev2 = new XYZ();
                                    XYZ ptBnext1 = new XYZ();
                                    XYZ ptBnext2 = new XYZ();

                                    bool bBprevOk = false, bBnextOk = false;
                                    if (B > 0)
                                    {
                                        FamilyInstance fiB = bcsr2.segments[B - 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiB, endpointCache, out ptBprev1, out ptBprev2)) { bBprevOk = true; }
                                    }
                                    if (B < bcsr2.segments.Count - 1)
                                    {
                                        FamilyInstance fiB = bcsr2.segments[B + 1];
                                        if (OneLineDiagram.GetFeederPointsCached(fiB, endpointCache, out ptBnext1, out ptBnext2)) { bBnextOk = true; }
                                    }

                                    // Get orientation
                                    double dOrientationA = DMUtil.Angle(ptA1, ptA2);

                                    // Move in the negative normal direction
                                    XYZ ptPos1 = DMUtil.Polar(ptA1, dOrientationA - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ ptPos2 = DMUtil.Polar(ptA2, dOrientationA - Math.PI / 2, GenerateSingleLine.settings.FeederOffset);

                                    XYZ pntTest;
                                    if ((!bBprevOk || !DMUtil.SegmentInters(ptPos1, ptPos2, ptBprev1, ptBprev2, out pntTest)) && (!bBnextOk || !DMUtil.SegmentInters(ptPos1, ptPos2, ptBnext1, ptBnext2, out pntTest)))
                                    {
                                        bool bTr = transaction.StartIfModifiable(viewOneLine.Document);
                                        OneLineDiagram.FeederOffset(fiSegA, ptA1, ptA2, ptPos1 - ptA1, viewOneLine, true, transaction);
                                        transaction.CommitIfStarted(viewOneLine.Document, bTr);
                                        // Evicts A's stale endpoints before the scan moves on to
                                        // the next A.
                                        OneLineDiagram.EvictFromPointsCache(endpointCache, bcsr1.segments, A);
                                        break;
                                    }

                                    // If the previous or next intersects, move it in the other direction
                                    XYZ ptPos3 = DMUtil.Polar(ptA1, dOrientationA + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);
                                    XYZ ptPos4 = DMUtil.Polar(ptA2, dOrientationA + Math.PI / 2, GenerateSingleLine.settings.FeederOffset);

                                    if (!DMUtil.SegmentInters(ptPos3, ptPos4, ptBprev1, ptBprev2, out pntTest) && !DMUtil.SegmentInters(ptPos3, ptPos4, ptBnext1, ptBnext2, out pntTest))
                                    {
                                        bool bTr = transaction.StartIfModifiable(viewOneLine.Document);
                                        OneLineDiagram.FeederOffset(fiSegA, ptA1, ptA2, ptPos3 - ptA1, viewOneLine, true, transaction);
                                        transaction.CommitIfStarted(viewOneLine.Document, bTr);
                                        OneLineDiagram.EvictFromPointsCache(endpointCache, bcsr1.segments, A);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves crossings between interior segments of different circuits on the same row. For each
    /// crossing it swaps one of the two segments, or a neighbor of it, with a parallel segment of
    /// the other circuit. After each swap the cache is cleared and the scan of that circuit pair
    /// restarts from the beginning. Unlike FixOverlapsBetweenRows, no transaction is opened here.
    /// </summary>
    public static void FixIntersectionsBetweenRows(View viewOneLine, List<OneLineDiagram.BranchCircuitSegmentReturn> segmentReturnList)
    {
        Dictionary<int, (XYZ, XYZ, bool)> endpointCache = new Dictionary<int, (XYZ, XYZ, bool)>();
        foreach (OneLineDiagram.BranchCircuitSegmentReturn bcsr1 in segmentReturnList) // For each circuit
        {
            foreach (OneLineDiagram.BranchCircuitSegmentReturn bcsr2 in segmentReturnList) // Against each other circuit
            {
                // Only compare different circuits in the same row
                if (bcsr1.row != bcsr2.row) continue;
                if (bcsr1.segments == null) continue;
                if (bcsr2.segments == null) continue;
                if (bcsr1.segments.Count == 0) continue;
                if (bcsr2.segments.Count == 0) continue;
                if (bcsr1.segments[0] == null) continue;
                if (!bcsr1.segments[0].IsValidObject) continue;
                if (bcsr2.segments[0] == null) continue;
                if (!bcsr2.segments[0].IsValidObject) continue;

                if (bcsr1.segments[0].Id.GetIntValue() == bcsr2.segments[0].Id.GetIntValue()) continue;

                int nRepeat = 0;
                bool bRepeat = true;
                while (bRepeat)
                {
                    bRepeat = false;
                    nRepeat++;
                    // More than 20 passes on one circuit pair ends the whole method, so any
                    // remaining circuit pairs are not examined.
                    if (nRepeat > 20)
                    {
                        return;
                    }

                    // Start at 1 and end at Count-1 because we don't want to fix intersections on the upstream or downstream ends of the circuit
                    for (int A = 1;A < bcsr1.segments.Count - 1;A++)
                    {
                        FamilyInstance fiSegA = bcsr1.segments[A];
                        bool bOkA = OneLineDiagram.GetFeederPointsCached(fiSegA, endpointCache, out XYZ ptA1, out XYZ ptA2);
                        if (!bOkA) continue;

                        // Start at 1 and end at Count-1 because we don't want to fix intersections on the upstream or downstream ends of the circuit
                        for (int B = 1;B < bcsr2.segments.Count - 1;B++)
                        {
                            FamilyInstance fiSegB = bcsr2.segments[B];
                            bool bOkB = OneLineDiagram.GetFeederPointsCached(fiSegB, endpointCache, out XYZ ptB1, out XYZ ptB2);
                            if (!bOkB) continue;

                            if (DMUtil.SegmentInters(ptA1, ptA2, ptB1, ptB2, out XYZ pntIntersection))
                            {
                                // Lines A and B intersect
                                // Find the best two to swap, and swap them

                                FamilyInstance fiSegNextA = null;
                                FamilyInstance fiSegPrevA = null;
                                FamilyInstance fiSegNextB = null;
                                FamilyInstance fiSegPrevB = null;

                                XYZ ptNext1A = null, ptNext2A = null, ptPrev1A = null, ptPrev2A = null;
                                XYZ ptNext1B = null, ptNext2B = null, ptPrev1B = null, ptPrev2B = null;

                                // A next
                                if (A < bcsr1.segments.Count - 2)
                                {
                                    fiSegNextA = bcsr1.segments[A + 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiSegNextA, endpointCache, out ptNext1A, out ptNext2A)) { fiSegNextA = null; }
                                }

                                // A prev
                                if (A > 1)
                                {
                                    fiSegPrevA = bcsr1.segments[A - 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiSegPrevA, endpointCache, out ptPrev1A, out ptPrev2A)) { fiSegPrevA = null; }
                                }

                                // B next
                                if (B < bcsr2.segments.Count - 2)
                                {
                                    fiSegNextB = bcsr2.segments[B + 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiSegNextB, endpointCache, out ptNext1B, out ptNext2B)) { fiSegNextB = null; }
                                }

                                // B prev
                                if (B > 1)
                                {
                                    fiSegPrevB = bcsr2.segments[B - 1];
                                    if (!OneLineDiagram.GetFeederPointsCached(fiSegPrevB, endpointCache, out ptPrev1B, out ptPrev2B)) { fiSegPrevB = null; }
                                }

                                // Six candidate swaps: 1 is A with B's next, 2 is A's next with B,
                                // 3 is both nexts, and 4 to 6 are the same with previous segments.
                                // Each candidate needs the two segments concerned to be parallel.
                                bool bParallel1 = false, bParallel2 = false, bParallel3 = false, bParallel4 = false, bParallel5 = false, bParallel6 = false;

                                if (fiSegNextB != null)
                                    bParallel1 = DMUtil.LinesParallel(ptA1, ptA2, ptNext1B, ptNext2B);

                                if (fiSegNextA != null)
                                    bParallel2 = DMUtil.LinesParallel(ptB1, ptB2, ptNext1A, ptNext2A);

                                if (fiSegNextA != null && fiSegNextB != null)
                                    bParallel3 = DMUtil.LinesParallel(ptNext1A, ptNext2A, ptNext1B, ptNext2B);

                                if (fiSegPrevB != null)
                                    bParallel4 = DMUtil.LinesParallel(ptA1, ptA2, ptPrev1B, ptPrev2B);

                                if (fiSegPrevA != null)
                                    bParallel5 = DMUtil.LinesParallel(ptB1, ptB2, ptPrev1A, ptPrev2A);

                                if (fiSegPrevA != null && fiSegPrevB != null)
                                    bParallel6 = DMUtil.LinesParallel(ptPrev1A, ptPrev2A, ptPrev1B, ptPrev2B);

                                // When two next-based candidates hold, the shorter
                                // DistanceFromLine decides which one survives. Example: a distance
                                // of 0.3 against 0.8 keeps candidate 1 and drops 2. Next-based
                                // candidates always take precedence over previous-based ones.
                                if (bParallel1 && bParallel2)
                                {
                                    bParallel3 = false;
                                    bParallel4 = false;
                                    bParallel5 = false;
                                    bParallel6 = false;

                                    double dDistance1 = DMUtil.DistanceFromLine(ptNext1A, ptNext2A, ptB1);
                                    double dDistance2 = DMUtil.DistanceFromLine(ptNext1B, ptNext2B, ptA1);

                                    if (dDistance1 < dDistance2)
                                    {
                                        bParallel2 = false;
                                    }
                                    else
                                    {
                                        bParallel1 = false;
                                    }
                                }
                                else if (bParallel1 && bParallel3)
                                {
                                    bParallel2 = false;
                                    bParallel4 = false;
                                    bParallel5 = false;
                                    bParallel6 = false;

                                    double dDistance1 = DMUtil.DistanceFromLine(ptNext1A, ptNext2A, ptB1);
                                    double dDistance2 = DMUtil.DistanceFromLine(ptNext1A, ptNext2A, ptNext1B);

                                    if (dDistance1 < dDistance2)
                                    {
                                        bParallel3 = false;
                                    }
                                    else
                                    {
                                        bParallel1 = false;
                                    }
                                }
                                else if (bParallel2 && bParallel3)
                                {
                                    bParallel1 = false;
                                    bParallel4 = false;
                                    bParallel5 = false;
                                    bParallel6 = false;

                                    double dDistance1 = DMUtil.DistanceFromLine(ptNext1B, ptNext2B, ptA1);
                                    double dDistance2 = DMUtil.DistanceFromLine(ptNext1A, ptNext2A, ptNext1B);

                                    if (dDistance1 < dDistance2)
                                    {
                                        bParallel3 = false;
                                    }
                                    else
                                    {
                                        bParallel2 = false;
                                    }
                                }
                                else if (bParallel1)
                                {
                                    bParallel2 = false;
                                    bParallel3 = false;
                                    bParallel4 = false;
                                    bParallel5 = false;
                                    bParallel6 = false;
                                }
                                else if (bParallel2)
                                {
                                    bParallel1 = false;
                                    bParallel3 = false;
                                    bParallel4 = false;
                                    bParallel5 = false;
                                    bParallel6 = false;
                                }
                                else if (bParallel3)
                                {
                                    bParallel1 = false;
                                    bParallel2 = false;
                                    bParallel4 = false;
                                    bParallel5 = false;
                                    bParallel6 = false;
                                }
                                else if (bParallel4 && bParallel5)
                                {
                                    bParallel6 = false;
                                    double dDistance1 = DMUtil.DistanceFromLine(ptPrev1A, ptPrev2A, ptB1);
                                    double dDistance2 = DMUtil.DistanceFromLine(ptPrev1B, ptPrev2B, ptA1);

                                    if (dDistance1 < dDistance2)
                                    {
                                        bParallel5 = false;
                                    }
                                    else
                                    {
                                        bParallel4 = false;
                                    }
                                }
                                else if (bParallel4 && bParallel6)
                                {
                                    bParallel5 = false;

                                    double dDistance1 = DMUtil.DistanceFromLine(ptPrev1A, ptPrev2A, ptB1);
                                    double dDistance2 = DMUtil.DistanceFromLine(ptPrev1A, ptPrev2A, ptPrev1B);

                                    if (dDistance1 < dDistance2)
                                    {
                                        bParallel6 = false;
                                    }
                                    else
                                    {
                                        bParallel4 = false;
                                    }
                                }
                                else if (bParallel5 && bParallel6)
                                {
                                    bParallel4 = false;

                                    double dDistance1 = DMUtil.DistanceFromLine(ptPrev1B, ptPrev2B, ptA1);
                                    double dDistance2 = DMUtil.DistanceFromLine(ptPrev1A, ptPrev2A, ptPrev1B);

                                    if (dDistance1 < dDistance2)
                                    {
                                        bParallel6 = false;
                                    }
                                    else
                                    {
                                        bParallel5 = false;
                                    }
                                }

                                // At most one flag is left set, and its swap runs. The else branch
                                // ends the whole method when no parallel candidate exists.
                                if (bParallel1)
                                    OneLineDiagram.DoSwap(fiSegA, fiSegNextB, viewOneLine);
                                else if (bParallel2)
                                    OneLineDiagram.DoSwap(fiSegNextA, fiSegB, viewOneLine);
                                else if (bParallel3)
                                    OneLineDiagram.DoSwap(fiSegNextA, fiSegNextB, viewOneLine);
                                else if (bParallel4)
                                    OneLineDiagram.DoSwap(fiSegA, fiSegPrevB, viewOneLine);
                                else if (bParallel5)
                                    OneLineDiagram.DoSwap(fiSegPrevA, fiSegB, viewOneLine);
                                else if (bParallel6)
                                    OneLineDiagram.DoSwap(fiSegPrevA, fiSegPrevB, viewOneLine);
                                else return;

                                // The swap changed segment points; drop the cached endpoints before re-scanning.
                                endpointCache.Clear();

                                // Any swap restarts the while loop, because the swapped segments
                                // may now cross others.
                                bRepeat = true;
                                break;
                            }
                        }

                        // Leaves the A loop too, so the next pass starts from A = 1.
                        if (bRepeat) break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the vector that moves the queued devices to the start of a new row, after moving
    /// them. X aligns the first queued device's leading edge with input.pInsertion.X. Y brings the
    /// row's near edge onto the previous row's far edge, then adds or subtracts the larger of
    /// CircuitVerticalSpacing and FeederOffset × (2 + connected circuits). Example bRight, bUp:
    /// Min.X 21, pInsertion.X 0, edges 3 and 1, spacing 2, offset 0.5, three circuits give (-21,
    /// 4.5, 0).
    /// </summary>
    static XYZ WrapNextDevices(List<FamilyInstance> nextRowDevices, double thisRowMaxY, double nextRowMinY, int thisRowConnectedCircuits, int nextRowConnectedCircuits, View viewOneLine, Input input)
    {
        Clocks.ClockS("WrapNextDevices");
        // The larger circuit count of the two rows sets the gap, leaving room for the feeders of
        // both.
        int maxConnectedCircuits = Math.Max(thisRowConnectedCircuits, nextRowConnectedCircuits);

        // Indexes element 0, so the list must not be empty; each caller adds a device before
        // calling.
        BoundingBoxXYZ bbFirst = DMUtil.BoundingBoxNotNull(nextRowDevices[0], viewOneLine);
        XYZ pVector = new XYZ();

        if (input.bRight && input.bUp)
        {
            // Right w/ up
            pVector = new XYZ(input.pInsertion.X - bbFirst.Min.X, (thisRowMaxY - nextRowMinY) + Math.Max(GenerateSingleLine.settings.CircuitVerticalSpacing, GenerateSingleLine.settings.FeederOffset * (2 + maxConnectedCircuits)), 0);
        }
        else if (input.bRight && !input.bUp)
        {
            // Right w/ down
            pVector = new XYZ(input.pInsertion.X - bbFirst.Min.X, (thisRowMaxY - nextRowMinY) - Math.Max(GenerateSingleLine.settings.CircuitVerticalSpacing, GenerateSingleLine.settings.FeederOffset * (2 + maxConnectedCircuits)), 0);
        }
        else if (!input.bRight && input.bUp)
        {
            // Left w/ up
            pVector = new XYZ(input.pInsertion.X - bbFirst.Max.X, (thisRowMaxY - nextRowMinY) + Math.Max(GenerateSingleLine.settings.CircuitVerticalSpacing, GenerateSingleLine.settings.FeederOffset * (2 + maxConnectedCircuits)), 0);
        }
        else if (!input.bRight && !input.bUp)
        {
            // Left w/ down
            pVector = new XYZ(input.pInsertion.X - bbFirst.Max.X, (thisRowMaxY - nextRowMinY) - Math.Max(GenerateSingleLine.settings.CircuitVerticalSpacing, GenerateSingleLine.settings.FeederOffset * (2 + maxConnectedCircuits)), 0);
        }

        // Opens its own transaction with plain Start and Commit. Devices failing CanModifyOrReport
        // stay put, although the caller still shifts the cursor by the full vector.
        using (Transaction transaction = new Transaction(viewOneLine.Document, "trans"))
        {
            transaction.Start();
            foreach (FamilyInstance fiDevice in nextRowDevices)
            {
                if (!fiDevice.CanModifyOrReport()) continue;
                // Moves with snapping allowed, unlike the noSnap moves in DoGenerate's placement.
                DMUtil.Move(fiDevice, pVector, false);
            }
            transaction.Commit();
        }

        Clocks.ClockE("WrapNextDevices");
        return pVector;
    }

    /// <summary>
    /// Rebuilds DevicesAlreadyInserted, then returns label-inclusive boxes of every detail
    /// component whose PrimaryCircuit is not circuitToIgnore, sorted with BoundingBoxComparer.
    /// Since GetInsertedDevices as shown always returns true, the false path is not reached.
    /// </summary>
    public static bool PrepForOverlaps(View viewOneLine, ElectricalSystem circuitToIgnore, out List<BoundingBoxXYZ> boxes)
    {
        boxes = new List<BoundingBoxXYZ>();
        if (!GetInsertedDevices(viewOneLine)) return false;

        foreach (KeyValuePair<int, FamilyInstance> kvp in DevicesAlreadyInserted) {
            FamilyInstance fi = kvp.Value;
            DMElementInfo infoOneLine = ElementInfo.GetOneLineInstanceDeviceInfo(fi);
            // Devices owned by the circuit being laid out are excluded, so that circuit does not
            // treat its own devices as obstructions.
            if (infoOneLine.GetId("PrimaryCircuit") != circuitToIgnore.Id) {
                boxes.Add(DMUtil.BoundingBoxWithLabels(fi, viewOneLine, true));
            }
        }

        boxes.Sort(new OneLineDiagram.BoundingBoxComparer());
        return true;
    }

    /// <summary>
    /// Replaces DevicesAlreadyInserted with every valid detail component family instance owned by
    /// the view. Dictionary.Add would throw on a repeated key, but element ids in one collector are
    /// distinct.
    /// </summary>
    public static bool GetInsertedDevices(View viewOneLine)
    {
        DevicesAlreadyInserted = new Dictionary<int, FamilyInstance>();
        FilteredElementCollector collector = new FilteredElementCollector(viewOneLine.Document, viewOneLine.Id);
        collector.OfCategory(BuiltInCategory.OST_DetailComponents);
        collector.OfClass(typeof(FamilyInstance));
        // The collector is built on the view and also filtered by ownership, so only view-specific
        // detail items are kept.
        collector.OwnedByView(viewOneLine.Id);

        foreach (Element e in collector) {
            if (e is FamilyInstance fi && fi.IsValidObject) DevicesAlreadyInserted.Add(fi.Id.GetIntValue(), fi);
        }

        return true;
    }
}
}
