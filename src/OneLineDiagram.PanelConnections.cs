/*
 * Redraws one-line feeder segments from user picks and works out where feeders and branch circuits
 * attach to panel graphics. RedrawFeederSegmentUI hides a picked segment and collects points. It
 * then inserts replacement segments that carry the old segment's circuit data and tags, deletes
 * the original and relinks the feeder, all inside one transaction group. Connection points come
 * from GetPanelConnectionInfo. That method reads marker positions from the panel's family through
 * GetOrBuildPanelConnectionFamilyExtract and offsets them by the placed instance's insertion
 * point. Two static caches, keyed by family id and by panel element id, are shared by these calls;
 * when either is null, its result is rebuilt on every call.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using ZallaNix.Utilities.Extensions;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region Public Methods

        /// <summary>
        /// Prompts for a segment, then for a chain of points, and replaces the segment with one new
        /// segment per picked leg. Every exit before the final commit rolls back the group, so a
        /// cancelled pick leaves the model unchanged. On success, Assimilate folds the inner
        /// transactions into a single undo step named by commandName.
        /// </summary>
        public static void RedrawFeederSegmentUI( UIDocument uidoc, string commandName )
        {
            Autodesk.Revit.DB.Document doc = uidoc.Document;
            // The active view is taken as the one-line view, and all hiding, insertion and tag
            // creation below happen in it.
            Autodesk.Revit.DB.View viewOneLine = doc.ActiveView;
            // The group wraps the separate hide, insert and delete transactions so they are undone
            // or rolled back together.
            using ( TransactionGroup trans = new TransactionGroup( doc, commandName ) )
            {
                trans.Start();

                // Stops before any prompt if the default segment symbol cannot be loaded, since
                // every segment after the first is drawn with a base symbol.
                FamilySymbol symbolBaseSegment = LoadDefaultFeederSegmentGraphic( doc, true );
                if ( symbolBaseSegment == null || !symbolBaseSegment.IsValidObject )
                {
                    trans.RollBack();
                    return;
                }

                FamilyInstance fi = SelectOneLineFeeder( "Select feeder segment to redraw:", uidoc );
                if ( fi == null || !fi.IsValidObject )
                {
                    trans.RollBack();
                    return;
                }

                Autodesk.Revit.DB.Electrical.ElectricalSystem circuit = null;
                ElementId idDeviceDownstream = null, idPanelUpstream = null;
                int iConnectionNumber = 1;
                DMElementInfo dmEinfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo( fi );

                // A default segment keeps its own symbol as base. Otherwise the default symbol
                // tied to this segment replaces the loaded one when it is found; if not, the
                // loaded symbol stays.
                bool isDefaultSegment = GetIsDefaultSegment( fi );
                if ( isDefaultSegment )
                {
                    symbolBaseSegment = fi.Symbol;
                }
                else
                {
                    FamilySymbol defaultSymbol = DefaultFeederSegmentSymbol( fi, doc );
                    if ( defaultSymbol != null )
                    {
                        symbolBaseSegment = defaultSymbol;
                    }
                }
                // Circuit data is read only when the segment stores a circuit id. Without it, the
                // circuit and both ids stay null and the connection number stays 1, and those
                // values are passed to every new segment.
                var idCircuit = dmEinfo.GetId( "idCircuit" );
                if ( idCircuit != ElementId.InvalidElementId )
                {
                    circuit = doc.GetElement( idCircuit ) as Autodesk.Revit.DB.Electrical.ElectricalSystem;
                    idDeviceDownstream = dmEinfo.GetId( "idDeviceDownstream" );
                    idPanelUpstream = dmEinfo.GetId( "idPanelUpstream" );
                    iConnectionNumber = dmEinfo.GetInt( "iConnectionNumber" );
                }

                // The picked segment is dropped from its feeder's segment list because it will be
                // deleted. New segments are appended later, and the whole list is relinked at the
                // end.
                List<FamilyInstance> lFeeders = FeederFromFeederSegment( fi );
                lFeeders.Remove( fi );

                using ( Transaction t = new Transaction( doc ) )
                {

                    // The old segment is hidden in its own committed transaction while the user
                    // picks points; each cancel path below unhides it before rolling back.
                    List<ElementId> lHiddenIds = new List<ElementId>();

                    lHiddenIds.Add( fi.Id );

                    if ( lHiddenIds.Count > 0 )
                    {
                        t.Start( "Hid feeder" );
                        viewOneLine.HideElements( lHiddenIds );
                        t.Commit();
                    }

                    FamilySymbol symbolFirst = symbolBaseSegment;

                    // When the picked segment's symbol name differs from the default feeder
                    // segment family name, the first new segment reuses that symbol, is set
                    // vertical and inherits the graphic settings copied below.
                    bool bInferFeeder = false;
                    if ( fi.Symbol.Name != DefaultFeederSegmentFamily( doc ) )
                    {
                        symbolFirst = fi.Symbol;
                        bInferFeeder = true;
                    }

                    // Cancelling the first pick throws OperationCanceledException instead of
                    // returning, so it is caught here and handled like the other cancel paths.
                    XYZ pStart;
                    try
                    {
                        pStart = uidoc.Selection.PickPoint( "Specify starting point of feeder segment:" );
                    }
                    catch ( Autodesk.Revit.Exceptions.OperationCanceledException )
                    {
                        if ( lHiddenIds.Count > 0 )
                        {
                            t.Start( "Displayed feeder" );
                            viewOneLine.UnhideElements( lHiddenIds );
                            t.Commit();
                        }
                        trans.RollBack();
                        return;
                    }

                    XYZ pNext;
                    // The first leg is required: if no second point is given, nothing is inserted
                    // and the group rolls back.
                    if ( !DMUtil.GetSecondPoint( uidoc, pStart, out pNext, "Specify next point of feeder:", false, true ) )
                    {
                         if ( lHiddenIds.Count > 0 )
                        {
                            t.Start( "Displayed feeder" );
                            viewOneLine.UnhideElements( lHiddenIds );
                            t.Commit();
                        }
                        trans.RollBack();
                        return;
                    }

                    // The upstream panel and downstream device are resolved from the stored ids to
                    // their instances in this view, for InitializeLine to attach each new segment
                    // to.
                    FamilyInstance fiUpstream = DeviceFromModel( doc, idPanelUpstream, viewOneLine.Id );
                    FamilyInstance fiDownstream = DeviceFromModel( doc, idDeviceDownstream, viewOneLine.Id );

                    t.Start( "Inserted feeder" );
                    // The inner transaction stays open from here until the final commit, so the
                    // insertions, the tag copies and the deletion of the old segment are committed
                    // together.
                    FamilyInstance fiLine = InsertLine( viewOneLine, pStart, pNext, symbolFirst, t );
                    if ( bInferFeeder )
                    {
                        SetVertical( fiLine, t );
                    }

                    InitializeLine( fiLine, fiDownstream, fiUpstream, circuit, idDeviceDownstream, iConnectionNumber, viewOneLine );
                    DMElementInfo dmEinfoLine = ElementInfo.GetOneLineInstanceElectricalSystemInfo( fiLine );
                    // The upstream-first flag is copied whatever the symbol, so the new first
                    // segment takes the old segment's place at the start of the feeder.
                    dmEinfoLine.SetBool( "IsFirstSegmentFromUpstream", dmEinfo.GetBool( "IsFirstSegmentFromUpstream" ) );
                    if ( bInferFeeder )
                    {
                        dmEinfoLine.SetInt( "Graphic_GroupId", dmEinfo.GetInt( "Graphic_GroupId" ) );
                        dmEinfoLine.SetString( "Graphic_File", dmEinfo.GetString( "Graphic_File" ) );
                        dmEinfoLine.SetBool( "IsOCPSegment", dmEinfo.GetBool( "IsOCPSegment" ) );
                        dmEinfoLine.SetBool( "IsFeederIdSegment", dmEinfo.GetBool( "IsFeederIdSegment" ) );
                        // For a feeder id segment the symbol is placed at half the segment length;
                        // a new segment of length 4 gets its symbol at 2 along it.
                        if ( dmEinfo.GetBool( "IsFeederIdSegment" ) )
                        {
                            Parameter param = fiLine.LookupParameter( SegmentLength );
                            if ( param != null )
                            {
                                InitSymbolLocation( fiLine, param.AsDouble() * 0.5, t );
                            }
                        }
                    }
                    // The settings are saved while t is still open, as the save call requires.
                    dmEinfoLine.SaveDuringTransaction();

                    lFeeders.Add( fiLine );

                    // The first new segment is kept so the old segment's tags can be re-created on
                    // it after the loop.
                    FamilyInstance fiRef = fiLine;

                    // Each pass chains from the last point picked. Later segments use the base
                    // symbol and are neither set vertical nor given the copied graphic settings.
                    // The loop ends when GetSecondPoint returns false, which keeps every segment
                    // drawn so far.
                    while ( true )
                    {
                        pStart = pNext;

                        if ( !DMUtil.GetSecondPoint( uidoc, pStart, out pNext, "Specify next point of feeder:", true, true ) )
                        {
                            break;
                        }
                        fiLine = InsertLine( viewOneLine, pStart, pNext, symbolBaseSegment, t );
                        InitializeLine( fiLine, fiDownstream, fiUpstream, circuit, idDeviceDownstream, iConnectionNumber, viewOneLine );

                        lFeeders.Add( fiLine );
                    }

                    // Tags hosted on the old segment are read before it is deleted. Each is
                    // re-created on the first new segment, with the same tag type and at the old
                    // tag head position.
                    foreach ( ElementId idDependent in fi.GetDependentElements( new ElementClassFilter( typeof( IndependentTag ) ) ) )
                    {
                        IndependentTag tag = doc.GetElement( idDependent ) as IndependentTag;
                        if ( tag != null )
                        {
                            CreateTag( doc, viewOneLine.Id, fiRef, tag.GetTypeId(), tag.TagHeadPosition, tag );
                        }
                    }

                    // The hidden old segment is deleted in the same transaction as the inserts, so
                    // once committed the feeder never holds both the old and the new segments.
                    doc.Delete( lHiddenIds );
                    t.Commit();
                }

                // Linking runs after the inner transaction commits. It covers the remaining
                // original segments and all new ones, in the order they were added.
                AddFeederLinkIds( lFeeders, true );
                trans.Assimilate();
            }
        }
        /// <summary>
        /// Returns the default start point of a feeder between two panels in the given one-line
        /// view. It returns null when either panel id is null, does not resolve to a family
        /// instance, or has no valid device instance in that view. The end point is found first
        /// from the downstream device and the feeder circuit, then passed to GetDefaultFeederStart
        /// with the riser flag and both favor flags off.
        /// </summary>
        public static XYZ DefaultFeederConnectionPoint( ElementId idPanelUpstream, ElementId idPanelDownstream, Autodesk.Revit.DB.Electrical.ElectricalSystem feederCircuit, View viewOneLine )
        {
            Autodesk.Revit.DB.Document doc = feederCircuit.Document;
            FamilyInstance fiPanelUpstream = null;
            FamilyInstance fiDeviceUpstream = null;
            if ( idPanelUpstream != null )
            {
                fiPanelUpstream = doc.GetElement( idPanelUpstream ) as FamilyInstance;
                if ( fiPanelUpstream != null )
                {
                    fiDeviceUpstream = DeviceFromModel( fiPanelUpstream, viewOneLine.Id );
                }
            }
            FamilyInstance fiPanelDownstream = null;
            FamilyInstance fiDeviceDownstream = null;
            if ( idPanelDownstream != null )
            {
                fiPanelDownstream = doc.GetElement( idPanelDownstream ) as FamilyInstance;
                if ( fiPanelDownstream != null )
                {
                    fiDeviceDownstream = DeviceFromModel( fiPanelDownstream, viewOneLine.Id );
                }
            }
            if ( fiDeviceUpstream == null || !fiDeviceUpstream.IsValidObject || fiDeviceDownstream == null
                || !fiDeviceDownstream.IsValidObject )
            {
                return null;
            }

            XYZ pf_end = GetDefaultFeederEnd( fiDeviceDownstream, feederCircuit );
            var v = GetDefaultFeederStart( fiDeviceUpstream, fiDeviceDownstream, pf_end, viewOneLine, false, false, false );
            return v;
        }
        public static XYZ GetDefaultFeederEnd( FamilyInstance panelDownstream, Autodesk.Revit.DB.Electrical.ElectricalSystem feederCircuit )
        {
            string sDownstreamInName;
            FamilyInstance fiDevice;
            int iConnectionNumber;
            return GetDefaultFeederEnd( panelDownstream, feederCircuit, out fiDevice, out iConnectionNumber, out sDownstreamInName );
        }
        /// <summary>
        /// Finds which of the downstream equipment's feeders this circuit is and returns the
        /// matching connection end point. The model equipment behind the one-line instance is
        /// looked up and its feeders are listed. The circuit gets connection number 2 only when it
        /// is the second feeder in that list; otherwise, including a single feeder or a circuit
        /// absent from the list, it gets 1.
        /// </summary>
        public static XYZ GetDefaultFeederEnd( FamilyInstance panelDownstream, Autodesk.Revit.DB.Electrical.ElectricalSystem feederCircuit, out FamilyInstance fiDownstream, out int iConnectionNumber, out string sDownstreamInName )
        {
            fiDownstream = DeviceModelFromOneLine( panelDownstream );
            List<Autodesk.Revit.DB.Electrical.ElectricalSystem> lFeederCircuits = DistributionEquipment.FindFeeders( fiDownstream );
            iConnectionNumber = 1;
            if ( lFeederCircuits.Count > 1 && lFeederCircuits[1].Id == feederCircuit.Id )
            {
                iConnectionNumber = 2;
            }
            // Connection info is read from panelDownstream itself, whose family holds the markers,
            // while the feeder list above comes from the model device. When no marker exists for
            // the chosen number, the panel insertion point and Connection_FromNotFound are
            // returned instead.
            PanelConnectionInfo pPanelInfo = GetPanelConnectionInfo( panelDownstream, null );
            DownstreamConnectionInfo dsInfo;

            if ( pPanelInfo.DownstreamConnections.TryGetValue( iConnectionNumber, out dsInfo ) )
            {
                sDownstreamInName = dsInfo.sDownstreamInName;
                return dsInfo.pEnd;
            }
            else
            {
                sDownstreamInName = Connection_FromNotFound;
                return pPanelInfo.pInsertion;
            }
        }
        /// <summary>
        /// Picks where a branch circuit leaves the device. It returns the insertion point when the
        /// family has no branch circuit markers, the only marker when there is one, and otherwise
        /// the marker nearest pOtherDevice. The comparison is strict, so ties keep the earlier
        /// marker: with markers at (0,0,0) and (2,0,0) and the other device at (1,0,0), both are 1
        /// away and the first is returned.
        /// </summary>
        public static XYZ GetBranchCircuitConnection( FamilyInstance device, XYZ pOtherDevice )
        {
            PanelConnectionInfo conn = GetPanelConnectionInfo( device, null );
            if ( conn.BranchCircuitConnections.Count == 0 )
            {
                return conn.pInsertion;
            }
            else if ( conn.BranchCircuitConnections.Count == 1 )
            {
                return conn.BranchCircuitConnections[0];
            }
            else
            {
                XYZ pv = conn.BranchCircuitConnections[0];
                double dist = pOtherDevice.DistanceTo( pv );
                foreach ( XYZ pc in conn.BranchCircuitConnections )
                {
                    if ( pc.DistanceTo( pOtherDevice ) < dist )
                    {
                        pv = pc;
                        dist = pOtherDevice.DistanceTo( pv );
                    }
                }
                return pv;
            }
        }

        #endregion

        #region Panel Connections Extract

        /// <summary>
        /// Opens the panel's family for editing and reads connection marker positions in family
        /// coordinates. The family document is closed without saving, even if reading throws.
        /// Nothing here is offset by the instance placement; GetPanelConnectionInfo does that.
        /// </summary>
        private static PanelConnectionFamilyExtract BuildPanelConnectionFamilyExtract( FamilyInstance fiPanel )
        {
            PanelConnectionFamilyExtract pfe = new PanelConnectionFamilyExtract();
            Autodesk.Revit.DB.Document famDoc = DMUtil.EditFamilyWithoutWarnings( fiPanel.Document, fiPanel.Symbol.Family );
            try
            {
                // This update runs before any element is collected, so the positions read below
                // come from the family document as it stands after the call.
                DMUtil.UpdateFamilyGraphicsParameters( famDoc, fiPanel );

                FilteredElementCollector collector = new FilteredElementCollector( famDoc );
                collector.OfCategory( BuiltInCategory.OST_CLines );

                // The origin is the intersection of two vertical origin-defining reference planes
                // (normal Z of zero): the first one found, paired with the first later one that
                // DMUtil.Inters reports as intersecting it. pOrigin is set only when such a pair
                // exists.
                ReferencePlane origin = null;

                foreach ( Autodesk.Revit.DB.Element e in collector.ToElements() )
                {
                    ReferencePlane rp = e as ReferencePlane;
                    if ( rp != null )
                    {
                        if ( DMUtil.GetParamInt( rp, BuiltInParameter.DATUM_PLANE_DEFINES_ORIGIN ) != 0 && rp.Normal.Z == 0.0 )
                        {
                            if ( origin == null )
                            {
                                origin = rp;
                            }
                            else
                            {
                                XYZ p_inters;
                                if ( DMUtil.Inters( rp.BubbleEnd, rp.FreeEnd, origin.BubbleEnd, origin.FreeEnd, out p_inters ) )
                                {
                                    pfe.pOrigin = p_inters;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Only detail component family instances in the family are considered as
                // connection markers.
                FilteredElementCollector genericElementCollector = new FilteredElementCollector( famDoc );
                genericElementCollector.OfCategory( BuiltInCategory.OST_DetailComponents );
                genericElementCollector.OfClass( typeof( FamilyInstance ) );
                List<FamilyInstance> lFi = genericElementCollector.Cast<FamilyInstance>().ToList();

                // Connection numbers 1 and 2 are each matched to a marker for which
                // IsUpstreamConnection holds. The loop does not stop at a match, so when several
                // markers qualify, the last one in collector order wins. A number with no marker
                // is left out of the dictionary.
                for ( int i = 1; i <= 2; i++ )
                {
                    FamilyInstance fi = null;
                    foreach ( FamilyInstance fiCurrent in lFi )
                    {
                        if ( IsUpstreamConnection( fiCurrent, i ) )
                        {
                            fi = fiCurrent;
                        }
                    }
                    if ( fi != null )
                    {
                        pfe.downstreamConnectionsByNumber[i] = new NamedPoint( fi.Symbol.Name, DMUtil.InsertionPoint( fi ) );
                    }
                }

                // Each instance goes into at most one list, tested in this order: top lugs, bottom
                // lugs, regular connection, branch circuit. The marker's symbol name becomes the
                // connection name.
                foreach ( FamilyInstance fi in lFi )
                {
                    if ( IsDownstreamConnection( fi, ConnectionFamilyTopLugs ) )
                    {
                        pfe.topLugsComponents.Add( new NamedPoint( fi.Symbol.Name, DMUtil.InsertionPoint( fi ) ) );
                    }
                    else if ( IsDownstreamConnection( fi, ConnectionFamilyBottomLugs ) )
                    {
                        pfe.bottomLugsComponents.Add( new NamedPoint( fi.Symbol.Name, DMUtil.InsertionPoint( fi ) ) );
                    }
                    else if ( IsDownstreamConnection( fi, ConnectionFamily ) )
                    {
                        pfe.regularComponents.Add( new NamedPoint( fi.Symbol.Name, DMUtil.InsertionPoint( fi ) ) );
                    }
                    else if ( IsBranchCircuitConnection( fi ) )
                    {
                        pfe.branchCircuitPositions.Add( DMUtil.InsertionPoint( fi ) );
                    }
                }
            }
            finally
            {
                // Errors from closing are swallowed, so a failed close neither replaces an
                // exception thrown in the try block nor loses the result.
                if ( famDoc != null && famDoc.IsValidObject )
                {
                    try
                    {
                        famDoc.Close( false );
                    }
                    catch { }
                }
            }
            return pfe;
        }
        /// <summary>
        /// Returns the extract for this panel's family, so all instances of one family share a
        /// single family read. The cache is read and filled only when it is not null; without it,
        /// every call opens the family again.
        /// </summary>
        private static PanelConnectionFamilyExtract GetOrBuildPanelConnectionFamilyExtract( FamilyInstance fiPanel )
        {
            PanelConnectionFamilyExtract pfe;
            int iFam = fiPanel.Symbol.Family.Id.GetIntValue();
            if ( PanelConnectionFamilyExtractCache != null && PanelConnectionFamilyExtractCache.TryGetValue( iFam, out pfe ) )
            {
                return pfe;
            }
            pfe = BuildPanelConnectionFamilyExtract( fiPanel );
            if ( PanelConnectionFamilyExtractCache != null )
            {
                PanelConnectionFamilyExtractCache[iFam] = pfe;
            }
            return pfe;
        }
        /// <summary>
        /// Builds three connection sets for a panel: regular markers offset by the family origin,
        /// top lug markers and bottom lug markers. All three are cached together under the panel
        /// element id, but only the regular set is returned. With useCache false the panel cache is
        /// neither read nor written, though the family extract cache is still used.
        /// </summary>
        public static PanelConnectionInfo GetPanelConnectionInfo( FamilyInstance fiPanel, ElectricalSystem es, bool useCache = true )
        {
            Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo> info;
            if ( !(useCache && PanelConnectionCache != null) || !PanelConnectionCache.TryGetValue( fiPanel.Id.GetIntValue(), out info ) )
            {

                PanelConnectionInfo pci = new PanelConnectionInfo();
                PanelConnectionInfo pciTop = new PanelConnectionInfo();
                PanelConnectionInfo pciBottom = new PanelConnectionInfo();

                pci.pInsertion = DMUtil.InsertionPoint( fiPanel );
                pciTop.pInsertion = DMUtil.InsertionPoint( fiPanel );
                pciBottom.pInsertion = DMUtil.InsertionPoint( fiPanel );

                PanelConnectionFamilyExtract pfe = GetOrBuildPanelConnectionFamilyExtract( fiPanel );
                // origin maps family coordinates into the view. With the instance inserted at
                // (10,5,0) and the family origin at (2,1,0), origin is (8,4,0), so a marker at
                // (3,0,0) in the family lands at (11,4,0). When no family origin was found, the
                // insertion point is used as is.
                XYZ origin = pci.pInsertion;
                if ( pfe.pOrigin != null )
                {
                    origin = origin - pfe.pOrigin;
                }

                // Each numbered downstream marker yields an end point and an incoming name. The
                // names ending in 2 are folded onto their base names, so callers compare against
                // one set of names.
                foreach ( var de in pfe.downstreamConnectionsByNumber )
                {
                    int iConnectionNumber = de.Key;
                    var nt = de.Value;
                    var dsInfo = new DownstreamConnectionInfo();
                    dsInfo.sDownstreamInName = Connection_FromLeft;
                    dsInfo.pEnd = origin + nt.Point;

                    dsInfo.sDownstreamInName = nt.Name;
                    if ( dsInfo.sDownstreamInName == Connection_FromAbove2 )
                    {
                        dsInfo.sDownstreamInName = Connection_FromAbove;
                    }
                    else if ( dsInfo.sDownstreamInName == Connection_FromBelow2 )
                    {
                        dsInfo.sDownstreamInName = Connection_FromBelow;
                    }
                    else if ( dsInfo.sDownstreamInName == Connection_FromLeft2 )
                    {
                        dsInfo.sDownstreamInName = Connection_FromLeft;
                    }
                    else if ( dsInfo.sDownstreamInName == Connection_FromRight2 )
                    {
                        dsInfo.sDownstreamInName = Connection_FromRight;
                    }

                    pci.DownstreamConnections.Add( iConnectionNumber, dsInfo );
                }

                NamedPoint nAbove = null, nBelow = null, nLeft = null, nRight = null, nLeftDown = null, nLeftUp = null, nRightDown = null, nRightUp = null;
                NamedPoint nTopLugsAbove = null, nTopLugsBelow = null, nTopLugsLeft = null, nTopLugsRight = null, nTopLugsLeftDown = null, nTopLugsLeftUp = null, nTopLugsRightDown = null, nTopLugsRightUp = null;
                NamedPoint nBottomLugsAbove = null, nBottomLugsBelow = null, nBottomLugsLeft = null, nBottomLugsRight = null, nBottomLugsLeftDown = null, nBottomLugsLeftUp = null, nBottomLugsRightDown = null, nBottomLugsRightUp = null;

                // Lug markers are offset by the insertion point alone, without the family origin
                // correction applied to regular markers. Every marker is listed as an upstream
                // outlet, and recognised names are also kept in the named slots used below for bar
                // ends.
                foreach ( var nt in pfe.topLugsComponents )
                {
                    var info2 = new UpstreamConnectionInfo();
                    info2.sUpstreamOutName = nt.Name;
                    info2.pUpstreamOutLocation = pciTop.pInsertion + nt.Point;
                    pciTop.UpstreamConnections.Add( info2 );

                    if ( nt.Name == Connection_ToAboveLeft )
                    {
                        nTopLugsAbove = nt;
                    }
                    else if ( nt.Name == Connection_ToAboveRight )
                    {
                        nTopLugsBelow = nt;
                    }
                    else if ( nt.Name == Connection_ToBelowLeft )
                    {
                        nTopLugsLeft = nt;
                    }
                    else if ( nt.Name == Connection_ToBelowRight )
                    {
                        nTopLugsRight = nt;
                    }
                    else if ( nt.Name == Connection_ToLeftUp )
                    {
                        nTopLugsLeftDown = nt;
                    }
                    else if ( nt.Name == Connection_ToLeftDown )
                    {
                        nTopLugsLeftUp = nt;
                    }
                    else if ( nt.Name == Connection_ToRightUp )
                    {
                        nTopLugsRightDown = nt;
                    }
                    else if ( nt.Name == Connection_ToRightDown )
                    {
                        nTopLugsRightUp = nt;
                    }
                }

                foreach ( var nt in pfe.bottomLugsComponents )
                {
                    var info2 = new UpstreamConnectionInfo();
                    info2.sUpstreamOutName = nt.Name;
                    info2.pUpstreamOutLocation = pciBottom.pInsertion + nt.Point;
                    pciBottom.UpstreamConnections.Add( info2 );

                    if ( nt.Name == Connection_ToAboveLeft )
                    {
                        nBottomLugsAbove = nt;
                    }
                    else if ( nt.Name == Connection_ToAboveRight )
                    {
                        nBottomLugsBelow = nt;
                    }
                    else if ( nt.Name == Connection_ToBelowLeft )
                    {
                        nBottomLugsLeft = nt;
                    }
                    else if ( nt.Name == Connection_ToBelowRight )
                    {
                        nBottomLugsRight = nt;
                    }
                    else if ( nt.Name == Connection_ToLeftUp )
                    {
                        nBottomLugsLeftDown = nt;
                    }
                    else if ( nt.Name == Connection_ToLeftDown )
                    {
                        nBottomLugsLeftUp = nt;
                    }
                    else if ( nt.Name == Connection_ToRightUp )
                    {
                        nBottomLugsRightDown = nt;
                    }
                    else if ( nt.Name == Connection_ToRightDown )
                    {
                        nBottomLugsRightUp = nt;
                    }
                }

                // Regular markers are offset by origin. When several markers share a name, the
                // last one keeps that slot.
                foreach ( var nt in pfe.regularComponents )
                {
                    var info2 = new UpstreamConnectionInfo();
                    info2.sUpstreamOutName = nt.Name;
                    info2.pUpstreamOutLocation = origin + nt.Point;
                    pci.UpstreamConnections.Add( info2 );

                    if ( nt.Name == Connection_ToAboveLeft )
                    {
                        nAbove = nt;
                    }
                    else if ( nt.Name == Connection_ToAboveRight )
                    {
                        nBelow = nt;
                    }
                    else if ( nt.Name == Connection_ToBelowLeft )
                    {
                        nLeft = nt;
                    }
                    else if ( nt.Name == Connection_ToBelowRight )
                    {
                        nRight = nt;
                    }
                    else if ( nt.Name == Connection_ToLeftUp )
                    {
                        nLeftDown = nt;
                    }
                    else if ( nt.Name == Connection_ToLeftDown )
                    {
                        nLeftUp = nt;
                    }
                    else if ( nt.Name == Connection_ToRightUp )
                    {
                        nRightDown = nt;
                    }
                    else if ( nt.Name == Connection_ToRightDown )
                    {
                        nRightUp = nt;
                    }
                }

                // Branch circuit positions get the same origin offset as the regular markers.
                foreach ( var v in pfe.branchCircuitPositions )
                {
                    pci.BranchCircuitConnections.Add( origin + v );
                }

                // Bars are built only when there are at least two regular outlets. A horizontal
                // bar is created only when its second point lies left of its first and is stored
                // with p1 as the left end. A vertical bar is created only when p2 is lower than
                // p1, with p1 as the upper end. Example: nAbove at X 3 and nBelow at X 1 give
                // ToAbove from X 1 to X 3; with the X values reversed, ToAbove stays unset.
                if ( pci.UpstreamConnections.Count > 1 )
                {
                    if ( nAbove != null && nBelow != null )
                    {
                        XYZ p1 = origin + nAbove.Point;
                        XYZ p2 = origin + nBelow.Point;
                        if ( p2.X < p1.X )
                        {
                            pci.ToAbove = new BarConnection();
                            pci.ToAbove.p1 = p2;
                            pci.ToAbove.p2 = p1;
                        }
                    }
                    if ( nLeft != null && nRight != null )
                    {
                        XYZ p1 = origin + nLeft.Point;
                        XYZ p2 = origin + nRight.Point;
                        if ( p2.X < p1.X )
                        {
                            pci.ToBelow = new BarConnection();
                            pci.ToBelow.p1 = p2;
                            pci.ToBelow.p2 = p1;
                        }
                    }
                    if ( nLeftDown != null && nLeftUp != null )
                    {
                        XYZ p1 = origin + nLeftUp.Point;
                        XYZ p2 = origin + nLeftDown.Point;
                        if ( p2.Y < p1.Y )
                        {
                            pci.ToLeft = new BarConnection();
                            pci.ToLeft.p1 = p1;
                            pci.ToLeft.p2 = p2;
                        }
                    }
                    if ( nRightDown != null && nRightUp != null )
                    {
                        XYZ p1 = origin + nRightUp.Point;
                        XYZ p2 = origin + nRightDown.Point;
                        if ( p2.Y < p1.Y )
                        {
                            pci.ToRight = new BarConnection();
                            pci.ToRight.p1 = p1;
                            pci.ToRight.p2 = p2;
                        }
                    }
                }

                // Without top lug markers, the top set borrows the regular outlets and bars, but
                // only when there are at least two regular outlets; otherwise it holds just its
                // insertion point.
                if ( pciTop.UpstreamConnections.Count == 0 )
                {
                    if ( pci.UpstreamConnections.Count > 1 )
                    {
                        pciTop.UpstreamConnections.AddRange( pci.UpstreamConnections );
                        pciTop.ToAbove = pci.ToAbove;
                        pciTop.ToBelow = pci.ToBelow;
                        pciTop.ToLeft = pci.ToLeft;
                        pciTop.ToRight = pci.ToRight;
                    }
                }
                else
                {
                    // Same bar rules as for the regular set, with points offset by the insertion
                    // point only.
                    if ( nTopLugsAbove != null && nTopLugsBelow != null )
                    {
                        XYZ p1 = pciTop.pInsertion + nTopLugsAbove.Point;
                        XYZ p2 = pciTop.pInsertion + nTopLugsBelow.Point;
                        if ( p2.X < p1.X )
                        {
                            pciTop.ToAbove = new BarConnection();
                            pciTop.ToAbove.p1 = p2;
                            pciTop.ToAbove.p2 = p1;
                        }
                    }
                    if ( nTopLugsLeft != null && nTopLugsRight != null )
                    {
                        XYZ p1 = pciTop.pInsertion + nTopLugsLeft.Point;
                        XYZ p2 = pciTop.pInsertion + nTopLugsRight.Point;
                        if ( p2.X < p1.X )
                        {
                            pciTop.ToBelow = new BarConnection();
                            pciTop.ToBelow.p1 = p2;
                            pciTop.ToBelow.p2 = p1;
                        }
                    }
                    if ( nTopLugsLeftDown != null && nTopLugsLeftUp != null )
                    {
                        XYZ p1 = pciTop.pInsertion + nTopLugsLeftUp.Point;
                        XYZ p2 = pciTop.pInsertion + nTopLugsLeftDown.Point;
                        if ( p2.Y < p1.Y )
                        {
                            pciTop.ToLeft = new BarConnection();
                            pciTop.ToLeft.p1 = p1;
                            pciTop.ToLeft.p2 = p2;
                        }
                    }
                    if ( nTopLugsRightDown != null && nTopLugsRightUp != null )
                    {
                        XYZ p1 = pciTop.pInsertion + nTopLugsRightUp.Point;
                        XYZ p2 = pciTop.pInsertion + nTopLugsRightDown.Point;
                        if ( p2.Y < p1.Y )
                        {
                            pciTop.ToRight = new BarConnection();
                            pciTop.ToRight.p1 = p1;
                            pciTop.ToRight.p2 = p2;
                        }
                    }
                }

                // The bottom set follows the same fallback and bar rules as the top set.
                if ( pciBottom.UpstreamConnections.Count == 0 )
                {
                    if ( pci.UpstreamConnections.Count > 1 )
                    {
                        pciBottom.UpstreamConnections.AddRange( pci.UpstreamConnections );
                        pciBottom.ToAbove = pci.ToAbove;
                        pciBottom.ToBelow = pci.ToBelow;
                        pciBottom.ToLeft = pci.ToLeft;
                        pciBottom.ToRight = pci.ToRight;
                    }
                }
                else
                {
                    if ( nBottomLugsAbove != null && nBottomLugsBelow != null )
                    {
                        XYZ p1 = pciBottom.pInsertion + nBottomLugsAbove.Point;
                        XYZ p2 = pciBottom.pInsertion + nBottomLugsBelow.Point;
                        if ( p2.X < p1.X )
                        {
                            pciBottom.ToAbove = new BarConnection();
                            pciBottom.ToAbove.p1 = p2;
                            pciBottom.ToAbove.p2 = p1;
                        }
                    }
                    if ( nBottomLugsLeft != null && nBottomLugsRight != null )
                    {
                        XYZ p1 = pciBottom.pInsertion + nBottomLugsLeft.Point;
                        XYZ p2 = pciBottom.pInsertion + nBottomLugsRight.Point;
                        if ( p2.X < p1.X )
                        {
                            pciBottom.ToBelow = new BarConnection();
                            pciBottom.ToBelow.p1 = p2;
                            pciBottom.ToBelow.p2 = p1;
                        }
                    }
                    if ( nBottomLugsLeftDown != null && nBottomLugsLeftUp != null )
                    {
                        XYZ p1 = pciBottom.pInsertion + nBottomLugsLeftUp.Point;
                        XYZ p2 = pciBottom.pInsertion + nBottomLugsLeftDown.Point;
                        if ( p2.Y < p1.Y )
                        {
                            pciBottom.ToLeft = new BarConnection();
                            pciBottom.ToLeft.p1 = p1;
                            pciBottom.ToLeft.p2 = p2;
                        }
                    }
                    if ( nBottomLugsRightDown != null && nBottomLugsRightUp != null )
                    {
                        XYZ p1 = pciBottom.pInsertion + nBottomLugsRightUp.Point;
                        XYZ p2 = pciBottom.pInsertion + nBottomLugsRightDown.Point;
                        if ( p2.Y < p1.Y )
                        {
                            pciBottom.ToRight = new BarConnection();
                            pciBottom.ToRight.p1 = p1;
                            pciBottom.ToRight.p2 = p2;
                        }
                    }
                }

                // The tuple is stored only when caching is on, and it replaces any earlier entry
                // for this panel id.
                info = new Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>( pci, pciTop, pciBottom );
                if ( PanelConnectionCache != null&&useCache)
                {
                    if ( PanelConnectionCache.ContainsKey( fiPanel.Id.GetIntValue() ) )
                    {
                        PanelConnectionCache.Remove( fiPanel.Id.GetIntValue() );
                    }
                    PanelConnectionCache.Add( fiPanel.Id.GetIntValue(), info );
                }
            }
            return info.Item1;
        }
        /// <summary>
        /// Convenience overload: passes null for the second panel argument and discards the
        /// incoming connection name.
        /// </summary>
        public static XYZ GetDefaultFeederStart( FamilyInstance panelUpstream, FamilyInstance deviceDownstream, XYZ pEnd, View viewOneLine, bool bRiser, bool favorToAbove, bool favorToRight )
        {
            string sDownstreamInName;
            return GetDefaultFeederStart( panelUpstream, null, deviceDownstream, pEnd, viewOneLine, bRiser, favorToAbove, favorToRight, out sDownstreamInName );
        }
        #endregion       
    }
}
