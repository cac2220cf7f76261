/*
 * Keeps single-line diagram graphics (detail family instances) in step with the electrical model
 * in Revit. It offers to delete diagram items that have lost their model link and copies tags
 * between graphics. It relinks a feeder graphic to a circuit and resizes, moves and turns feeder
 * segments while keeping their tags and symbol in place. It also adds the feeder and circuit
 * graphics for a piece of equipment during a sync. The segment editors share the caller's
 * Transaction. SetSegmentLength and SetSymbolLocation commit it and start it again part-way
 * through, so a transaction passed in ends up as several separate commits rather than one undoable
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// Collects a display name for each item, shows one task dialog that highlights all of
        /// them, and deletes the whole list in one transaction only when the dialog returns 1. An
        /// empty list does nothing. If no item yields a name, no dialog is shown and nothing is
        /// deleted.
        /// </summary>
        public static void DeleteUnlinkedItems(UIDocument uidoc, List<FamilyInstance> unlinkedItems)
        {
            if (unlinkedItems.Count > 0)
            {
                Document doc = uidoc.Document;
                // Create prompt
                List<string> lstEquipmentNames = new List<string>();
                List<string> lstCircuitNames = new List<string>();
                foreach (FamilyInstance fi in unlinkedItems)
                {
                    // Null or already-deleted elements are skipped for naming only; they stay in
                    // the list handed to the dialog and to the delete.
                    if (fi == null || !fi.IsValidObject) continue;
                    string panel = DMUtil.GetParamString(fi, DMP.Panel);
                    string circuitNumber = DMUtil.GetParamString(fi, DMP.Circuit_Number);
                    string name;
                    // An item with both a panel and a circuit number is listed as a circuit; any
                    // other item is listed as equipment by its Panel_Name value.
                    if (panel != "" && circuitNumber != "")
                    {
                        // The "? " and " ?" markers are stripped before naming. For example, panel
                        // "? LP-1" with circuit "12" gives the name "LP-1-12".
                        panel = panel.Replace("? ", "");
                        panel = panel.Replace(" ?", "");
                        circuitNumber = circuitNumber.Replace("? ", "");
                        circuitNumber = circuitNumber.Replace(" ?", "");
                        // If stripping leaves the panel empty, the circuit number alone is shown,
                        // and the placeholder "<unnamed>" becomes "Unlinked Circuit".
                        if (panel == "")
                        {
                            if (circuitNumber == "<unnamed>")
                                name = "Unlinked Circuit";
                            else
                                name = circuitNumber;
                        }
                        else
                        {
                            name = panel + "-" + circuitNumber;
                        }
                        // Several items can share a name, so each name is listed once.
                        if (!lstCircuitNames.Contains(name))
                        {
                            lstCircuitNames.Add(name);
                        }
                    }
                    else
                    {
                        // The GUID list holds a single parameter here, but the loop would add a
                        // name for each non-empty parameter added to it.
                        List<Guid> paramGuids = new List<Guid>();
                        paramGuids.Add(DMP.Panel_Name);
                        foreach (Guid guid in paramGuids)
                        {
                            name = DMUtil.GetParamString(fi, guid);
                            if (name != "")
                            {
                                name = name.Replace("? ", "");
                                name = name.Replace(" ?", "");
                                // A value made only of markers would otherwise vanish, so it is
                                // shown as "?".
                                if (name == "")
                                    name = "?";
                                if (!lstEquipmentNames.Contains(name))
                                {
                                    lstEquipmentNames.Add(name);
                                }                                
                            }
                        }
                    }

                    
                }
                // NaturalComparer is disposable, so both sorts run inside one using block. A
                // natural sort places "LP-2" before "LP-10".
                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    lstEquipmentNames.Sort(nc);
                    lstCircuitNames.Sort(nc);
                }
                // Both lists may be empty when every item was invalid or had no name; in that case
                // the user is not prompted at all.
                if (lstEquipmentNames.Count > 0 || lstCircuitNames.Count > 0)
                {
                    string str = "";
                    if (lstEquipmentNames.Count > 0)
                    {
                        if (lstCircuitNames.Count > 0)
                        {
                            // Section headers are only needed when both groups are present.
                            str += "-----Equipment-----";
                        }
                        // Up to seven names are listed in full. Longer lists show the first three,
                        // an ellipsis and the last three. For example, A1..A10 gives A1, A2, A3, .
                        // . ., A8, A9, A10.
                        if (lstEquipmentNames.Count < 8)
                        {
                            foreach (string s in lstEquipmentNames)
                            {
                                // A newline goes before every name except the very first text in
                                // the message.
                                if (str != "")
                                {
                                    str += "\n";
                                }
                                str += s;
                            }
                        }
                        else
                        {
                            str += "\n" + lstEquipmentNames[0] + "\n" + lstEquipmentNames[1] + "\n" + lstEquipmentNames[2] + "\n  . . .";
                            // After Reverse, indexes 2, 1, 0 are the third-to-last, second-to-last
                            // and last names, so the tail still reads in ascending order.
                            lstEquipmentNames.Reverse();
                            str += "\n" + lstEquipmentNames[2] + "\n" + lstEquipmentNames[1] + "\n" + lstEquipmentNames[0];
                        }
                    }
                    if (lstCircuitNames.Count > 0)
                    {
                        if (str != "")
                        {
                            // The blank line and header only appear when equipment text already
                            // precedes the circuits.
                            str += "\n\n-----Circuits-----";
                        }
                        if (lstCircuitNames.Count < 8)
                        {
                            foreach (string s in lstCircuitNames)
                            {
                                if (str != "")
                                {
                                    str += "\n";
                                }
                                str += s;
                            }
                        }
                        else
                        {
                            str += "\n" + lstCircuitNames[0] + "\n" + lstCircuitNames[1] + "\n" + lstCircuitNames[2] + "\n  . . .";
                            lstCircuitNames.Reverse();
                            str += "\n" + lstCircuitNames[2] + "\n" + lstCircuitNames[1] + "\n" + lstCircuitNames[0];
                        }
                    }
                    // The message and both button labels include the diagram's view label names.
                    // The dialog highlights the unlinked items in the model while the user
                    // chooses.
                    int jig = (DMUtil.HighlightDeviceTaskDialog(uidoc, DMUtil.ListToElementSet(unlinkedItems), "Items exist on " + ViewLabelName + " diagram that are no longer linked to the model.\n\nFor items that should not exist, delete them.\n\nFor items that should exist, use the \"Change Link\" command to point them to a new device.", str, "Delete from " + ViewLabelNameTitle + " diagram", "Leave on " + ViewLabelNameTitle + " diagram"));
                    if (jig == 1)
                    {
                        using (Transaction trans = new Transaction(doc, "trans"))
                        {
                            trans.Start();
                            // All ids are deleted in one call, so the whole removal commits or
                            // fails as a single transaction.
                            doc.Delete(unlinkedItems.Select(x => x.Id).ToList());
                            trans.Commit();
                        }
                    }
                }
            }
        }
        #region MatchLabels
        public static void MatchLabelsCommand(UIDocument uidoc, string commandName)
        {
            // Public entry that passes the UI document and command name straight to the
            // implementation.
            MatchLabelsCommandImpl(uidoc, commandName);
        }
        /// <summary>
        /// Replaces the destination's tags with copies of the source's tags. Each copy keeps the
        /// source tag's type, leader flag and orientation, and its head is shifted by the distance
        /// between the two insertion points. For example, with source at (0,0,0), destination at
        /// (10,0,0) and a source tag head at (1,2,0), the new head lands at (11,2,0).
        /// </summary>
        internal static void MatchLabels(FamilyInstance fiSource, FamilyInstance fiDest)
        {
            Document doc = fiSource.Document;
            using (Transaction trans = new Transaction(doc, "MatchLabels"))
            {
                trans.Start();
                // Tags are found as elements that depend on the instance, filtered to
                // IndependentTag.
                foreach (ElementId id in fiDest.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    Element e = doc.GetElement(id);
                    IndependentTag tag = e as IndependentTag;
                    if (tag != null)
                    {
                        // An ArgumentException from one delete is swallowed so the remaining tags
                        // are still removed.
                        try
                        {
                            doc.Delete(id);
                        }
                        catch (ArgumentException)
                        {
                        }
                    }
                }
                // The offset is taken while the first transaction is still open, before any new
                // tags exist.
                XYZ offset = DMUtil.InsertionPoint(fiDest) - DMUtil.InsertionPoint(fiSource);
                // The deletions are committed first. The same Transaction object is then started
                // again for each copied tag, so a failing tag only loses its own changes.
                trans.Commit();

                foreach (ElementId id in fiSource.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    trans.Start();
                    try
                    {
                        IndependentTag tag = doc.GetElement(id) as IndependentTag;
                        if (tag != null)
                        {
                            // The tag is created at the origin in the destination's owner view;
                            // its type and head position are set only after it exists.
                            IndependentTag tagNew = IndependentTag.Create(doc, fiDest.OwnerViewId, new Reference(fiDest), tag.HasLeader, TagMode.TM_ADDBY_CATEGORY, tag.TagOrientation, new XYZ(0, 0, 0));

                            DMUtil.MarkEditable(tagNew);

                            tagNew.ChangeTypeId(tag.GetTypeId());
                            tagNew.TagHeadPosition = tag.TagHeadPosition + offset;
                        }
                        trans.Commit();
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and only this tag's transaction is rolled back; the
                        // loop continues with the next source tag.
                        DMCommand.LogHandledException("MatchLabels", ex, null);
                        trans.RollBack();
                    }
                }
            }
        }
        #endregion MatchLabels
        #region CheckUnlinkedFeeder
        /// <summary>
        /// Tries to relink a feeder graphic to a circuit on its downstream device. It returns false
        /// once relinked and true when the feeder is still unlinked. No transaction is started
        /// here, so the info saves and the data transfer run inside whatever transaction the caller
        /// holds.
        /// </summary>
        public static bool CheckUnlinkedFeeder(FamilyInstance feederOneLine, DMElementInfo infoFeederOneLine)
        {
            FamilyInstance deviceDownstream = feederOneLine.Document.GetElement(infoFeederOneLine.GetId("idDeviceDownstream")) as FamilyInstance;

            if (deviceDownstream != null)
            {
                List<ElectricalSystem> feederCheck = DistributionEquipment.FindFeeders(deviceDownstream);
                ElectricalSystem eSys = null;
                // Connection number 1 selects the device's first feeder and 2 its second. Any
                // other number, or too few feeders, leaves eSys null and the method returns true.
                if (infoFeederOneLine.GetInt("iConnectionNumber") == 1 && feederCheck.Count > 0)
                {
                    eSys = feederCheck[0];
                }
                else if (infoFeederOneLine.GetInt("iConnectionNumber") == 2 && feederCheck.Count > 1)
                {
                    eSys = feederCheck[1];
                }
                if (eSys != null)
                {
                    // The link is recorded both ways: the graphic stores the circuit id, and the
                    // circuit's OL_Feeder list is given the graphic's id.
                    infoFeederOneLine.SetId("idCircuit", eSys.Id);
                    infoFeederOneLine.SaveDuringTransaction();

                    DMElementInfo infoCircuit = ElementInfo.GetCircuitInfo(eSys);
                    infoCircuit.SetIdList("OL_Feeder", feederOneLine.Id);
                    infoCircuit.SaveDuringTransaction();
                    TransferData(eSys, feederOneLine, false);
                    return false;
                }
            }
            return true;
        }
        #endregion CheckUnlinkedFeeder
        #region CopySegmentLabels
        public static bool IsDeviceOnOneLine(FamilyInstance device)
        {
            if (device != null)
            {
                // A null device counts as not on the diagram.
                return IsDeviceOnOneLine(ElementInfo.GetElementInfoReadOnly(device));
            }
            return false;
        }
        public static bool IsDeviceOnOneLine(DMElementInfo infoDevice)
        {
            // A device is on the diagram only when its OL_Device id list exists and holds at least
            // one id.
            List<ElementId> idList = infoDevice.GetIdList("OL_Device");
            if (idList != null)
            {
                return (idList.Count > 0);
            }
            return false;
        }
        /// <summary>
        /// Recreates each tag of the source segment on the destination in the given view. The copy
        /// keeps the source tag's type and its exact head position, with no offset, and the source
        /// tag itself is also passed to CreateTag.
        /// </summary>
        public static void CopySegmentLabels(FamilyInstance segmentSource, FamilyInstance segmentDestination, ElementId idView)
        {
            Document doc = segmentSource.Document;
            foreach (ElementId id in segmentSource.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
            {
                IndependentTag tag = doc.GetElement(id) as IndependentTag;
                if (tag != null)
                {
                    CreateTag(doc, idView, segmentDestination, tag.GetTypeId(), tag.TagHeadPosition, tag);
                }
            }
        }
        #endregion CopySegmentLabels
        #region SetSegmentX
        /// <summary>
        /// The caller's transaction, when given, is committed and restarted here (without one the
        /// document is regenerated), so the length change is regenerated before the label heads
        /// are put back at their recorded positions. Without this the labels would follow the
        /// resized segment.
        /// </summary>
        public static void SetSegmentLength(FamilyInstance fiFeederSegment, double dLength, Transaction trans = null)
        {
            // Non-editable segments are left untouched, including their tags.
            if (fiFeederSegment.IsEditable())
            {
                Document doc = fiFeederSegment.Document;

                //Move tags from set parameter
                List<Tuple<IndependentTag, XYZ>> tupleTags = new List<Tuple<IndependentTag, XYZ>>();
                // Tag heads are recorded before the length changes, because the regenerate below
                // would move them along with the resized segment.
                foreach (ElementId id in fiFeederSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                {
                    IndependentTag tag = doc.GetElement(id) as IndependentTag;
                    if (tag != null)
                    {
                        tupleTags.Add(new Tuple<IndependentTag, XYZ>(tag, tag.TagHeadPosition));
                    }
                }
                DMUtil.SetParam(fiFeederSegment, SegmentLength, dLength);

                if (trans != null)
                {
                    trans.Commit();
                    trans.Start();
                }
                else
                {
                    doc.Regenerate();
                }
                foreach (Tuple<IndependentTag, XYZ> tuple in tupleTags)
                {
                    // Each head is put back at its recorded point, so the labels stay where they
                    // were while the segment changes length.
                    tuple.Item1.TagHeadPosition = tuple.Item2;
                }
            }
        }
        /// <summary>
        /// Reshapes a segment to the two new points, moving as little as possible. If one current
        /// endpoint already matches either new point, only the other end is moved. For example,
        /// with p1=(0,0), p2=(10,0) and new points (0,0) and (0,5), p1 matches and only the end
        /// moves to (0,5). If nothing matches, the whole segment is moved onto p1New and then the
        /// end is set. Nothing happens when the segment's points cannot be read.
        /// </summary>
        public static void SetSegmentPoints(FamilyInstance fiFeederSegment, XYZ p1New, XYZ p2New, Transaction trans = null)
        {
            if (fiFeederSegment.IsEditable())
            {
                if (GetFeederPoints(fiFeederSegment, out XYZ p1, out XYZ p2))
                {
                    if (DMUtil.Eq(p1, p1New))
                    {
                        SetSegmentEnd(fiFeederSegment, p2New, trans);
                    }
                    else if (DMUtil.Eq(p1, p2New))
                    {
                        // When p1 matches p2New, the start stays put and the end moves to p1New,
                        // so the new pair is applied in reverse order.
                        SetSegmentEnd(fiFeederSegment, p1New, trans);
                    }
                    else if (DMUtil.Eq(p2, p1New))
                    {
                        SetSegmentStart(fiFeederSegment, p2New, trans);
                    }
                    else if (DMUtil.Eq(p2, p2New))
                    {
                        SetSegmentStart(fiFeederSegment, p1New, trans);
                    }
                    else
                    {
                        // SetSegmentEnd reads the points again after this move, so it sees the
                        // start already at p1New.
                        DMUtil.Move(fiFeederSegment, p1, p1New);
                        SetSegmentEnd(fiFeederSegment, p2New, trans);
                    }
                }
            }
        }
        /// <summary>
        /// Moves the start of a segment while keeping its end fixed. An unchanged start does
        /// nothing. A new start equal to the end would give zero length, so the segment is deleted
        /// instead.
        /// </summary>
        public static void SetSegmentStart(FamilyInstance fiFeederSegment, XYZ p1New, Transaction trans = null)
        {
            if (fiFeederSegment.IsEditable())
            {
                if (GetFeederPoints(fiFeederSegment, out XYZ p1, out XYZ p2))
                {
                    if (!DMUtil.Eq(p1, p1New))
                    {
                        if (DMUtil.Eq(p1New, p2))
                        {
                            fiFeederSegment.Document.Delete(fiFeederSegment.Id);
                        }
                        else
                        {
                            //get symbol location value
                            double dSymbol = 0;
                            // The symbol location is read before any change, so the symbol can be
                            // placed again relative to its old absolute position.
                            Parameter paramSymbol = fiFeederSegment.LookupParameter(SymbolLocation);
                            if (paramSymbol != null)
                            {
                                dSymbol = paramSymbol.AsDouble();
                            }

                            //move first
                            DMUtil.Move(fiFeederSegment, p1, p1New);
                            // SetSegmentLength commits and restarts the caller's transaction, so
                            // the move above is committed before the angles below are used.
                            SetSegmentLength(fiFeederSegment, p1New.DistanceTo(p2), trans);

                            double angle1 = DMUtil.Angle(p1, p2);
                            double angle2 = DMUtil.Angle(p1New, p2);

                            XYZ pSymbol = DMUtil.Polar(p1New, angle1, p1New.DistanceTo(p2));

                            // Directions within 0.01 count as unchanged. For example, start (0,0)
                            // moved to (2,0) with end (10,0) keeps the direction, but moving it to
                            // (0,-5) turns the segment.
                            if (!angle1.Eq(angle2, 0.01))
                            {
                                //rotate tags and symbol
                                List<Tuple<IndependentTag, XYZ>> tupleTags = new List<Tuple<IndependentTag, XYZ>>();
                                foreach (ElementId id in fiFeederSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                                {
                                    IndependentTag tag = fiFeederSegment.Document.GetElement(id) as IndependentTag;
                                    if (tag != null)
                                    {
                                        // The segment was already moved, so each tag is given the
                                        // same translation, and its head is recorded after that
                                        // move.
                                        DMUtil.Move(tag, p1, p1New);
                                        tupleTags.Add(new Tuple<IndependentTag, XYZ>(tag, tag.TagHeadPosition));
                                    }
                                }
                                // Revit rotates about a bound line, so a vertical line through the
                                // new start is used as the axis. The turn is the difference
                                // between the old and new directions.
                                ElementTransformUtils.RotateElement(fiFeederSegment.Document, fiFeederSegment.Id, Line.CreateBound(p1New, new XYZ(p1New.X, p1New.Y, 10)), angle2 - angle1);
                                foreach (Tuple<IndependentTag, XYZ> tuple in tupleTags)
                                {
                                    IndependentTag tag = tuple.Item1;
                                    XYZ head = tuple.Item2;
                                    // Rotating the segment can drag its tags, so each tag is first
                                    // put back at its recorded head and then turned once about the
                                    // same axis.
                                    DMUtil.Move(tag, head - tag.TagHeadPosition);
                                    ElementTransformUtils.RotateElement(fiFeederSegment.Document, tag.Id, Line.CreateBound(p1New, new XYZ(p1New.X, p1New.Y, 10)), angle2 - angle1);
                                }
                                SetVertical(fiFeederSegment, trans);
                            }
                            else
                            {
                                if (paramSymbol != null)
                                {
                                    // The old symbol point lies dSymbol along the old direction
                                    // from the old start. For example, with p1 (0,0) along +X and
                                    // dSymbol 4, it is (4,0).
                                    XYZ pOldSym = DMUtil.Polar(p1, angle1, dSymbol);
                                    trans?.Commit(); // commit transaction to insure SetSymbolLocation is a discrete step, if angle is same
                                    // If the old symbol point still lies ahead of the new start,
                                    // the symbol keeps its absolute place. With a new start (2,0)
                                    // the location becomes 2. With a new start (6,0) the point is
                                    // behind it, so the symbol goes to mid-length; for end (10,0)
                                    // that is 2.
                                    if (DMUtil.Angle(p1New, pOldSym).Eq(angle1, 0.01))
                                    {
                                        SetSymbolLocation(fiFeederSegment, p1New.DistanceTo(pOldSym), trans);
                                    }
                                    else
                                    {
                                        SetSymbolLocation(fiFeederSegment, p1New.DistanceTo(p2) * 0.5, trans);
                                    }
                                    trans?.Start();
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the symbol location in its own transaction. If the caller's transaction is open, it
        /// is committed first and started again at the end. The parameter is only set when it
        /// exists, but the caller's transaction is still started again when this method committed
        /// it.
        /// </summary>
        public static void SetSymbolLocation(this FamilyInstance segment, double locationValue, Transaction trans)
        {
            bool trans_restarted = false;   // recording if transaction has been restarted, need to restart it back. Sometimes trans cannot be left open for the below codes to run properly

            // restart transaction
            if (trans != null)
            {
                if (trans.HasStarted())
                {
                    trans_restarted = true;
                    // Revit cannot start a second transaction while another is open, so the
                    // caller's transaction must be closed first.
                    trans.Commit();

                }
            }
            Parameter paramSymbolLocation = segment.LookupParameter(SymbolLocation);
            if (paramSymbolLocation != null)
            {
                using (Transaction trans_SetSymbolLocation = new Transaction(segment.Document, "trans"))
                {
                    FailureHandlingOptions option = trans_SetSymbolLocation.GetFailureHandlingOptions();
                    RollbackOnWarning failuresPreprocessor = new RollbackOnWarning();
                    option.SetFailuresPreprocessor(failuresPreprocessor);   // set option to rollback warning
                    option.SetClearAfterRollback(true);
                    trans_SetSymbolLocation.SetFailureHandlingOptions(option);
                    trans_SetSymbolLocation.Start();
                    paramSymbolLocation.Set(locationValue);
                    // Commit reports RolledBack when the failure handling set above discards the
                    // change.
                    TransactionStatus ts = trans_SetSymbolLocation.Commit();
                    if (ts == TransactionStatus.RolledBack)
                    {
                        // On rollback, the same transaction is started again and the segment's
                        // midpoint is used. For example, a segment (0,0)-(8,0) gets 4. If the
                        // points cannot be read, the earlier value is kept.
                        if (GetFeederPoints(segment, out XYZ segment_p1, out XYZ segment_p2))
                        {
                            trans_SetSymbolLocation.Start();
                            // The failure handling options are applied again before the retry.
                            trans_SetSymbolLocation.SetFailureHandlingOptions(option);
                            paramSymbolLocation.Set(segment_p1.DistanceTo(segment_p2) * 0.5);
                            trans_SetSymbolLocation.Commit();
                        }
                    }

                }
            }
            if (trans != null && trans_restarted)
            {
                // The caller's transaction is started again under the name "trans"; a transaction
                // that was not open on entry is left closed.
                trans.Start("trans");
            }
        }

        /// <summary>
        /// Moves the end of a segment while keeping its start fixed. An unchanged end does nothing.
        /// A new end equal to the start would give zero length, so the segment is deleted.
        /// </summary>
        public static void SetSegmentEnd(FamilyInstance fiFeederSegment, XYZ p2New, Transaction trans = null)
        {
            if (fiFeederSegment.IsEditable())
            {
                if (GetFeederPoints(fiFeederSegment, out XYZ p1, out XYZ p2))
                {
                    if (!DMUtil.Eq(p2, p2New))
                    {
                        if (DMUtil.Eq(p1, p2New))
                        {
                            fiFeederSegment.Document.Delete(fiFeederSegment.Id);
                        }
                        else
                        {
                            //get symbol location value
                            double dSymbol = 0;
                            Parameter paramSymbol = fiFeederSegment.LookupParameter(SymbolLocation);
                            if (paramSymbol != null)
                            {
                                dSymbol = paramSymbol.AsDouble();
                            }
                            // The length is set first. This commits and restarts any transaction
                            // passed in, and keeps tag heads where they were.
                            SetSegmentLength(fiFeederSegment, p1.DistanceTo(p2New), trans);

                            double angle1 = DMUtil.Angle(p1, p2);
                            double angle2 = DMUtil.Angle(p1, p2New);

                            // Unlike SetSegmentStart, the tags are rotated directly with the
                            // segment about the fixed start, without first being put back at
                            // recorded heads.
                            if (!angle1.Eq(angle2, 0.01))
                            {
                                //rotate symbol and tags
                                ElementTransformUtils.RotateElement(fiFeederSegment.Document, fiFeederSegment.Id, Line.CreateBound(p1, new XYZ(p1.X, p1.Y, 10)), angle2 - angle1);
                                foreach (ElementId id in fiFeederSegment.GetDependentElements(new ElementClassFilter(typeof(IndependentTag))))
                                {
                                    IndependentTag tag = fiFeederSegment.Document.GetElement(id) as IndependentTag;
                                    if (tag != null)
                                    {
                                        ElementTransformUtils.RotateElement(fiFeederSegment.Document, tag.Id, Line.CreateBound(p1, new XYZ(p1.X, p1.Y, 10)), angle2 - angle1);
                                    }
                                }
                                SetVertical(fiFeederSegment, trans);
                            }

                            if (paramSymbol != null)
                            {
                                // A symbol that would fall beyond the new end goes to mid-length.
                                // For example, length 10 cut to 5 with the symbol at 7 gives 2.5,
                                // while a symbol at 3 stays at 3.
                                if (dSymbol > p1.DistanceTo(p2New))
                                {
                                    SetSymbolLocation(fiFeederSegment, p1.DistanceTo(p2New) * 0.5, trans);
                                }
                                else
                                {
                                    SetSymbolLocation(fiFeederSegment, dSymbol, trans);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion SetSegmentX
        #region InsertFeeder
        #region InsertDevice
        #region Insert from Syncing Model
        /// <summary>
        /// In one transaction, links the model equipment, sets up the diagram instance with its
        /// group id and file, and then copies model data onto the graphic. All three steps commit
        /// or roll back together.
        /// </summary>
        public static void LinkNewGraphicToDistributionEquipment(FamilyInstance fiModel, FamilyInstance fiOneLineDiagram, int GroupId, string File)
        {
            Document doc = fiModel.Document;
            using (Transaction trans = new Transaction(doc, "LinkNewGraphicToDistributionEquipment"))
            {
                trans.Start();
                LinkNewGraphicToDistributionEquipmentImpl(fiModel);

                InitOneLineInstance(fiOneLineDiagram, fiModel, GroupId, File, true);

                TransferData(fiModel, fiOneLineDiagram, true);
                trans.Commit();
            }
        }

        /// <summary>
        /// For each feeder of the equipment, deletes that feeder's graphics in the view. A graphic
        /// is deleted when its downstream device is this equipment or when it records no downstream
        /// device. Each feeder that has graphics gets its own transaction.
        /// </summary>
        public static void EraseCircuitsAndFeeders(FamilyInstance fiModel, View view)
        {
            Document doc = fiModel.Document;

            //first erase existing feeders and circuits
            foreach (ElectricalSystem feeder in DistributionEquipment.FindFeeders(fiModel))
            {
                List<FamilyInstance> feederList = FeederFromCircuit(feeder, view.Id);
                if (feederList.Count > 0)
                {
                    using (Transaction trans = new Transaction(doc, "Erasing existing feeder"))
                    {
                        trans.Start();
                        foreach (FamilyInstance fi in feederList)
                        {
                            DMElementInfo infoFeeder = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                            ElementId id = null;
                            if (infoFeeder.TryGetId("idDeviceDownstream", out id))
                            {
                                if (id == fiModel.Id)
                                { doc.Delete(fi.Id); }
                            }
                            else
                            { doc.Delete(fi.Id); }

                        }
                        trans.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the diagram connections for one piece of equipment. The bounding boxes of equipment
        /// graphics in the view are gathered once and passed to every InsertFeeder call. Panels get
        /// three passes: their own feeders, feeders to downstream panels, and branch circuits to
        /// non-panel devices already shown in the view. Other devices get their branch circuits and
        /// then a data transfer onto the graphic.
        /// </summary>
        public static void InsertCircuitsAndFeeders(FamilyInstance fiModel, FamilyInstance fiOneLineDiagram, View view)
        {
            Document doc = fiModel.Document;

            List<BoundingBoxXYZ> bBoxes = FindEquipmentDetailItems(view);

            if (DistributionEquipment.IsPanel(fiModel))
            {
                //insert feeders

                foreach (ElectricalSystem feeder in DistributionEquipment.FindFeeders(fiModel))
                {
                    // A feeder is drawn only when its base equipment exists and already has a
                    // graphic in this view. That graphic is passed first and this diagram instance
                    // second.
                    FamilyInstance eqUpstream = feeder.BaseEquipment;
                    if (eqUpstream != null)
                    {
                        FamilyInstance diDownstream = DeviceFromModel(eqUpstream, view.Id);
                        if (diDownstream != null)
                        {
                            InsertFeeder(diDownstream, fiOneLineDiagram, false, feeder, false, false, false, view, bBoxes);
                        }
                    }
                }

                //insert downstream feeders
                foreach (FamilyInstance downPanel in DistributionEquipment.FindDownstreamPanels(fiModel))
                {
                    foreach (ElectricalSystem feeder in DistributionEquipment.FindFeeders(downPanel))
                    {

                        // Only the first feeder of each downstream panel that is fed by this panel
                        // is handled. The loop stops there even when that panel has no graphic in
                        // the view.
                        if (feeder.BaseEquipment.Id == fiModel.Id)
                        {
                            FamilyInstance diUpstream = DeviceFromModel(downPanel, view.Id);
                            if (diUpstream != null)
                            {
                                InsertFeeder(fiOneLineDiagram, diUpstream, false, feeder, false, false, false, view, bBoxes);
                            }
                            break;
                        }
                    }
                }

                //branch circuits not connected to equipment
                FilteredElementCollector fecUnconnected = new FilteredElementCollector(doc, view.Id);
                fecUnconnected.OfCategory(BuiltInCategory.OST_DetailComponents);
                fecUnconnected.OfClass(typeof(FamilyInstance));
                foreach (FamilyInstance fiOl in fecUnconnected.ToElements())
                {
                    FamilyInstance feDevice = DeviceModelFromOneLine(fiOl);
                    if (feDevice != null)
                    {
                        if (!DistributionEquipment.IsPanel(feDevice))
                        {
                            MEPModel mepBase = feDevice.MEPModel;
                            if (mepBase != null)
                            {
                                foreach (ElectricalSystem eSys in mepBase.GetElectricalSystems())
                                {
                                    if (eSys.CircuitType == CircuitType.Circuit)
                                    {
                                        if (eSys.BaseEquipment != null)
                                        {
                                            // Only circuits whose base equipment is this panel are
                                            // drawn, from this panel's graphic to the device's
                                            // graphic.
                                            if (eSys.BaseEquipment.Id == fiModel.Id)
                                            {
                                                InsertFeeder(fiOneLineDiagram, fiOl, false, eSys, false, false, false, view, bBoxes); // base equipment connected to fiOneLineDiagram
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else  //insert circuits from device with no downstream devices
            {
                
                MEPModel mp = fiModel.MEPModel;
                if (mp != null)
                {
                    foreach (ElectricalSystem e in mp.GetElectricalSystems())
                    {
                        if (e.CircuitType == CircuitType.Circuit)
                        {
                            if (e.BaseEquipment != null)
                            {
                                // Each circuit is updated and committed in its own transaction
                                // before its graphic is inserted.
                                using (Transaction t = new Transaction(doc, "Trans"))
                                {
                                    t.Start();
                                    DistributionEquipment.UpdateCircuit(e);
                                    t.Commit();
                                }
                                FamilyInstance fiMF = DeviceFromModel(e.BaseEquipment, view.Id);  // base equipment of the circuit
                                if (fiMF != null)
                                {
                                    InsertFeeder(fiMF, fiOneLineDiagram, false, e, false, false, false, view, bBoxes); // base equipment connected to fiOneLineDiagram
                                }
                            }
                        }
                    }
                }

                using (Transaction trans2 = new Transaction(doc, "trans"))
                {
                    trans2.Start();
                    // Model data is copied onto the graphic only in this non-panel branch, after
                    // all circuits are inserted.
                    TransferData(fiModel, fiOneLineDiagram, true);
                    trans2.Commit();
                }
            }

        }
        /// <summary>
        /// Returns "None" first, followed by the drafting views as text. The views are wrapped in
        /// ViewWrapper and naturally sorted before ToString is taken. With no drafting views, the
        /// list holds only "None".
        /// </summary>
        public static List<string> DraftingViewsWithPrompt(Document doc)
        {
            //Collect all drafting views in the model
            List<string> views = new List<string>();
            views.Add("None");
            List<object> list = new List<object>();

            FilteredElementCollector fecViews = new FilteredElementCollector(doc);
            fecViews.OfClass(typeof(ViewDrafting));

            foreach (Element e in fecViews)
            {
                ViewDrafting view = e as ViewDrafting;
                if (view != null)
                {
                    list.Add(new ViewWrapper(view));
                }
            }

            if (list.Count > 0)
            {
                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    list.Sort(nc);
                }

                foreach (object wrapper in list)
                {
                    views.Add(wrapper.ToString());
                }
            }
            return views;
        }

        #endregion Insert from Syncing Model
        public static void InsertDevice(ExternalCommandData commandData, string commandName)
        {
            // Uses the active document of the running command and passes null as the third
            // argument to the overload.
            InsertDevice(commandData.Application.ActiveUIDocument, commandName, null);
        }
        #endregion InsertDevice 
        #endregion InsertFeeder
    }
}
