/*
 * Holds the small data carriers that the one-line diagram code passes between its steps, plus a
 * few pieces with real behaviour. A feeder segment can rewrite its default-segment setting inside
 * its own transaction. DevicesInWay builds combined boxes from an overlap box and optional start
 * and end boxes, and GetOverlap picks one of them later. LevelOutline searches a level, behind a
 * progress dialog, for a block of model space with no elements and saves its corners on the level.
 * EquipmentGraphics answers lookups over the shared group and one-line tables, caches family type
 * names per graphic and checks that the equipment file exists.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Schema;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Events;
using ZallaNix.UIForm;
using Exception = System.Exception;
using ZallaNix.Customization;
using Newtonsoft.Json;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public partial class FeederGraphicSegment
        {
            /// <summary>
            /// Writes the segment's current IsDefaultSegment value back through SetIsDefaultSegment
            /// for the given graphic and group. Revit only allows model changes inside an open
            /// transaction, so this opens and commits its own. A Revit Transaction cannot be
            /// started while another one is already open on the same document, so callers must not
            /// already be inside one.
            /// </summary>
            public void UpdateIsDefaultSegment(string sGraphics, int iGroupId)
            {
                using (Transaction transaction = new Transaction(Feeder.Document, "UpdateIsDefaultSegment"))
                {
                    transaction.Start();
                    SetIsDefaultSegment(Feeder, IsDefaultSegment, sGraphics, iGroupId);
                    transaction.Commit();
                }
            }
            public void FeederGraphicSegmentImpl(DMElementInfo infoSegment)
            {
            }
        }

        /// <summary>
        /// Carries a run of feeder segments to be moved together, along with the segment the move
        /// starts from. The parameterless constructor gives no starting segment, an empty list and
        /// isUpstreamFeeder set to true.
        /// </summary>
        public class FeederToMoveInfo
        {
            public FamilyInstance startingFeederSegment;
            public List<FamilyInstance> feederSegments;
            public bool isUpstreamFeeder;

            public FeederToMoveInfo(FamilyInstance _startingFeederSegment, List<FamilyInstance> _feederSegments, bool _isUpstreamFeeder)
            {
                startingFeederSegment = _startingFeederSegment;
                feederSegments = _feederSegments;
                isUpstreamFeeder = _isUpstreamFeeder;
            }

            public FeederToMoveInfo()
            {
                startingFeederSegment = null;
                feederSegments = new List<FamilyInstance>();
                isUpstreamFeeder = true;
            }
        }

        /// <summary>
        /// Collects, for one panel, its insertion point, its downstream connection points keyed by
        /// number, its upstream connections, up to four bus bar connections and its branch circuit
        /// points. The constructor starts every collection empty and every bar connection null.
        /// </summary>
        public class PanelConnectionInfo
        {
            public ElementId ID;
            public XYZ pInsertion;
            public Dictionary<int, DownstreamConnectionInfo> DownstreamConnections;
            public List<UpstreamConnectionInfo> UpstreamConnections;
            public BarConnection ToAbove;
            public BarConnection ToBelow;
            public BarConnection ToLeft;
            public BarConnection ToRight;
            public List<XYZ> BranchCircuitConnections;

            public PanelConnectionInfo()
            {
                DownstreamConnections = new Dictionary<int, DownstreamConnectionInfo>();
                UpstreamConnections = new List<UpstreamConnectionInfo>();
                ToAbove = null;
                ToBelow = null;
                ToLeft = null;
                ToRight = null;
                BranchCircuitConnections = new List<XYZ>();
            }

            /// <summary>
            /// A panel counts as having a bus when at least one of the four bar connections (above,
            /// below, left or right) has been set.
            /// </summary>
            public bool HasBus()
            {
                return ToAbove != null || ToBelow != null || ToLeft != null || ToRight != null;
            }
        }
        public class DownstreamConnectionInfo
        {
            public XYZ pEnd;
            public string sDownstreamInName;
        }
        public class UpstreamConnectionInfo
        {
            public XYZ pUpstreamOutLocation;
            public string sUpstreamOutName;
        }
        /// <summary>
        /// A bus bar segment given by its two end points.
        /// </summary>
        public class BarConnection
        {
            public XYZ p1;
            public XYZ p2;
        }

        /// <summary>
        /// Raw points read from a panel family before they become a PanelConnectionInfo. pOrigin
        /// stays null until it is set, and every list and dictionary starts empty.
        /// </summary>
        public class PanelConnectionFamilyExtract
        {
            public XYZ pOrigin;
            public Dictionary<int, NamedPoint> downstreamConnectionsByNumber;
            public List<NamedPoint> regularComponents;
            public List<NamedPoint> topLugsComponents;
            public List<NamedPoint> bottomLugsComponents;
            public List<XYZ> branchCircuitPositions;

            public PanelConnectionFamilyExtract()
            {
                pOrigin = null;
                downstreamConnectionsByNumber = new Dictionary<int, NamedPoint>();
                regularComponents = new List<NamedPoint>();
                topLugsComponents = new List<NamedPoint>();
                bottomLugsComponents = new List<NamedPoint>();
                branchCircuitPositions = new List<XYZ>();
            }
        }

        public class NamedPoint
        {
            public string Name;
            public XYZ Point;

            public NamedPoint(string name, XYZ point)
            {
                Name = name;
                Point = point;
            }
        }

        /// <summary>
        /// Keeps a circuit's first feeder segment, its first device and their points together with
        /// sortPosition, the number used to order circuits.
        /// </summary>
        public class CircuitFeederOrderInfo
        {
            public ElementId idCircuit;
            public FamilyInstance fiFeederSegment;
            public FamilyInstance fiFirstDevice;
            public XYZ pFeederStart;
            public XYZ pFeederEnd;
            public XYZ pFirstDevice;
            public double sortPosition;

            public CircuitFeederOrderInfo(ElementId idCircuit, FamilyInstance fiFeederSegment, FamilyInstance fiFirstDevice, XYZ pFeederStart, XYZ pFeederEnd, XYZ pFirstDevice, double sortPosition)
            {
                this.idCircuit = idCircuit;
                this.fiFeederSegment = fiFeederSegment;
                this.fiFirstDevice = fiFirstDevice;
                this.pFeederStart = pFeederStart;
                this.pFeederEnd = pFeederEnd;
                this.pFirstDevice = pFirstDevice;
                this.sortPosition = sortPosition;
            }
        }

        /// <summary>
        /// Result of inserting a feeder. All three fields start null, so a caller cannot tell
        /// "nothing inserted" apart from "not yet filled" without checking them.
        /// </summary>
        public class InsertFeederReturn
        {
            public List<FamilyInstance> segments;
            public IndependentTag ocpLabel;
            public FamilySymbol fsLine;

            public InsertFeederReturn()
            {
                segments = null;
                ocpLabel = null;
                fsLine = null;
            }
        }
        /// <summary>
        /// Result of laying out a branch circuit. The segment list starts empty, row starts at -1
        /// rather than 0, and both above/below flags start false.
        /// </summary>
        public class BranchCircuitSegmentReturn
        {
            public List<FamilyInstance> segments;
            public int row;
            public bool toFromAbove;
            public bool toFromBelow;

            public BranchCircuitSegmentReturn()
            {
                segments = new List<FamilyInstance>();
                row = -1;
                toFromAbove = false;
                toFromBelow = false;
            }
        }

        public class FeederOCPSegmentInfo
        {
            public FamilyInstance ocpSegment;
            public FamilyInstance nextSegment;
            public IndependentTag ocpLabel;

            public FeederOCPSegmentInfo(FamilyInstance ocpSegment, FamilyInstance nextSegment, IndependentTag ocpLabel)
            {
                this.ocpSegment = ocpSegment;
                this.nextSegment = nextSegment;
                this.ocpLabel = ocpLabel;
            }
        }
        /// <summary>
        /// Bundles the arguments for placing a feeder ID symbol on a set of feeder segments: the
        /// circuit, the ID family symbol, its file and group, and the OCP length.
        /// </summary>
        public class InsertFeederIdSegmentInfo
        {
            public List<FamilyInstance> feedersSegments;
            public ElectricalSystem circuit;
            public FamilySymbol fsFeederId;
            public string sFeederIdFile;
            public int iFeederIdGroup;
            public double dOCPLength;

            public InsertFeederIdSegmentInfo(List<FamilyInstance> _segments, ElectricalSystem _circuit, FamilySymbol _fsFeederId, string _sFeederIdFile, int _iFeederIdGroup, double _dOCPLength)
            {
                feedersSegments = _segments;
                circuit = _circuit;
                fsFeederId = _fsFeederId;
                sFeederIdFile = _sFeederIdFile;
                iFeederIdGroup = _iFeederIdGroup;
                dOCPLength = _dOCPLength;
            }
        }

        /// <summary>
        /// Stores boxes that describe where devices lie in the way. Overlap is the central box and
        /// ContainsStart/ContainsEnd are the boxes at each end. OverlapStart, OverlapEnd and
        /// OverlapAll are precomputed combinations of these, built by SetOverlaps.
        /// </summary>
        public class DevicesInWay
        {
            BoundingBoxXYZ Overlap;
            BoundingBoxXYZ OverlapAll;
            BoundingBoxXYZ OverlapStart;
            BoundingBoxXYZ OverlapEnd;

            BoundingBoxXYZ ContainsStart;
            BoundingBoxXYZ ContainsEnd;

            public DevicesInWay()
            {
                Overlap = null;
                OverlapAll = null;
                OverlapStart = null;
                OverlapEnd = null;
                ContainsStart = null;
                ContainsEnd = null;
            }

            /// <summary>
            /// Picks a precomputed box from the two flags. Both true gives OverlapAll, only start
            /// gives OverlapStart, only end gives OverlapEnd, and neither gives the plain Overlap.
            /// Any of these may be null if SetOverlaps had nothing to build it from.
            /// </summary>
            public BoundingBoxXYZ GetOverlap(bool checkOverlapStart = false, bool checkOverlapEnd = false)
            {
                if (checkOverlapStart & checkOverlapEnd)
                {
                    return(OverlapAll);
                }
                else if(checkOverlapStart)
                { 
                    return(OverlapStart);
                }
                else if(checkOverlapEnd)
                { 
                    return(OverlapEnd);
                }
                else
                {
                    return(Overlap);
                }
            }

            /// <summary>
            /// Every stored box is a DMUtil.Copy of its input, so the union steps below grow those
            /// copies rather than the caller's boxes. Worked case: overlap A with start S and end E
            /// gives OverlapStart = A∪S, OverlapEnd = A∪E and OverlapAll = A∪S∪E, while Overlap
            /// stays A.
            /// </summary>
            public void SetOverlaps(BoundingBoxXYZ overlap, BoundingBoxXYZ start, BoundingBoxXYZ end)
            {
                Overlap = DMUtil.Copy(overlap);
                ContainsStart = DMUtil.Copy(start);
                ContainsEnd = DMUtil.Copy(end);
                

                // With an overlap box, each combination starts as a copy of it. The union is
                // applied only for the ends that were actually given.
                if(overlap != null)
                {
                    OverlapAll = DMUtil.Copy(overlap);
                    OverlapStart = DMUtil.Copy(overlap);
                    OverlapEnd = DMUtil.Copy(overlap);
                    if (start != null)
                    {
                        DMUtil.Union(OverlapAll, start);
                        DMUtil.Union(OverlapStart, start);
                    }
                    if(end != null)
                    {
                        DMUtil.Union(OverlapAll, end);
                        DMUtil.Union(OverlapEnd, end);
                    }
                }
                else
                {
                    // Without an overlap box, the start and end combinations are just copies of
                    // the end boxes themselves. OverlapAll becomes start∪end, or whichever one of
                    // the two is present.
                    OverlapStart = DMUtil.Copy(start);
                    OverlapEnd = DMUtil.Copy(end);
                    if(start != null)
                    {
                        if(end != null)
                        {
                            OverlapAll = DMUtil.Copy(start);
                            DMUtil.Union(OverlapAll, end);
                        }
                        else
                        {
                            OverlapAll = DMUtil.Copy(start);
                        }
                    }
                    else if(end != null)
                    {
                        OverlapAll = DMUtil.Copy(end);
                    }
                }
            }
        }

        /// <summary>
        /// Finds and records an empty block of model space on one level. The outline starts null
        /// and is filled only by a successful search.
        /// </summary>
        private class LevelOutline
        {
            private string WarningMessage { get; set; }
            private Level level { get; set; }
            public Outline outline { get; set; }
            private DMProgressBar progressBar { get; set; }

            public LevelOutline(Level l)
            {
                level = l;
                outline = null;
                WarningMessage = "Searching for empty space on " + level.Name + " to insert equipment. Please wait.\n\nSearch time depends on project size. Search will only occur once per level.";
                progressBar = null;
            }

            /// <summary>
            /// ShowDialog blocks while DMProgressBar runs DoWork. Once it closes, a found outline
            /// has its minimum and maximum corners written as X1..Z2 into the level's stored info,
            /// with DoesOutlineExist set to true, and is then saved. If the search was cancelled,
            /// outline is still null and nothing is written.
            /// </summary>
            public void FindOutline()
            {
                progressBar = new DMProgressBar(WarningMessage, DoWork);
                progressBar.ShowDialog();

                if (outline != null)
                {
                    DMElementInfo infoLevel = ElementInfo.GetLevelInfo(level);
                    XYZ pMin = outline.MinimumPoint;
                    XYZ pMax = outline.MaximumPoint;
                    infoLevel.SetDouble("X1", pMin.X);
                    infoLevel.SetDouble("Y1", pMin.Y);
                    infoLevel.SetDouble("Z1", pMin.Z);
                    infoLevel.SetDouble("X2", pMax.X);
                    infoLevel.SetDouble("Y2", pMax.Y);
                    infoLevel.SetDouble("Z2", pMax.Z);
                    infoLevel.SetBool("DoesOutlineExist", true);
                    infoLevel.SaveDuringTransaction();
                }
            }
            /// <summary>
            /// The search volume runs vertically from this level's elevation up to the elevation of
            /// a higher level. It then tests square blocks until one contains no element in any
            /// checked category. Cancelling the progress bar returns early and leaves outline null.
            /// </summary>
            private void DoWork(DMProgressBar progressbar)
            {
                Autodesk.Revit.DB.Document doc = level.Document;
                double dElevationStart = level.Elevation;
                double dElevationEnd = level.Elevation;

                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.OfClass(typeof(Level));
                // Takes the first level in collector order whose elevation is higher, not
                // necessarily the nearest one above.
                foreach (Element elem in collector.ToElements())
                {
                    Level lv = (Level)elem;
                    if (lv.Elevation > dElevationStart)
                    {
                        dElevationEnd = lv.Elevation;
                        // First elevation above is good enough
                        break;
                    }

                    if (progressBar.Cancel)
                    {
                        return;
                    }
                }
                // No elevation above
                if (dElevationEnd == dElevationStart)
                    dElevationEnd = level.Elevation + 100;

                // These categories are never queried: six raw enum values cast from integers, plus
                // INVALID.
                List<BuiltInCategory> ignoreCategories = new List<BuiltInCategory>();
                ignoreCategories.Add((BuiltInCategory)(-2000007));
                ignoreCategories.Add((BuiltInCategory)(-2000006));
                ignoreCategories.Add((BuiltInCategory)(-2000005));
                ignoreCategories.Add((BuiltInCategory)(-2000004));
                ignoreCategories.Add((BuiltInCategory)(-2000003));
                ignoreCategories.Add((BuiltInCategory)(-2000002));
                ignoreCategories.Add(BuiltInCategory.INVALID);


                DMElementInfo infoLevel = ElementInfo.GetLevelInfo(level);
                // The blocks are 100 by 100 internal units with x fixed at 0. Since y is bumped
                // before use, the first block spans y 0 to 100, the next 100 to 200, and so on
                // along +Y.
                int x = 0;
                int y = -100;
                int area = 100;


                // Loops until an empty block is found or the user cancels; nothing else bounds the
                // number of blocks tried.
                while (outline == null)
                {
                    y = y + area;
                    XYZ pMin = new XYZ(x, y, dElevationStart);
                    XYZ pMax = new XYZ(x + area, y + area, dElevationEnd);
                    Outline ol = new Outline(pMin, pMax);
                    BoundingBoxIntersectsFilter bbif = new BoundingBoxIntersectsFilter(ol);
                    bool bEmpty = true;
                    // Runs one collector per enum category with the bounding-box filter. The first
                    // category that returns any element marks the block as occupied and stops
                    // checking further categories.
                    foreach (BuiltInCategory category in Enum.GetValues(typeof(BuiltInCategory)))
                    {
                        FilteredElementCollector collectorCheck = new FilteredElementCollector(doc);
                        if (ignoreCategories.Contains(category))
                        {
                            // skip this one
                        }
                        else
                        {
                            collectorCheck.OfCategory(category);
                            int iCount1 = collectorCheck.WherePasses(bbif).ToElements().Count();
                            if (iCount1 > 0)
                            {
                                bEmpty = false;
                                break;
                            }
                        }
                        if (progressBar.Cancel)
                        {
                            return;
                        }
                    }
                    if (bEmpty)
                    {
                        outline = ol;
                    }
                }
            }
        }
        public partial class EquipmentGraphics
        {
            /// <summary>
            /// Searches every group's one-line list, flattened, for the first entry whose File
            /// equals the graphic. It then returns the group whose Id equals that entry's GroupId,
            /// or null if either lookup fails.
            /// </summary>
            public static Group GetGroupFromGraphic(string graphic)
            {
                var match = OneLineList.Values.SelectMany(list => list).FirstOrDefault(o => o.File == graphic);
                if (match != null)
                {
                    return GroupList.FirstOrDefault(g => g.Id == match.GroupId);
                }

                return null;
            }
            /// <summary>
            /// Searches only groups of the given type, in GroupList order, and returns the first
            /// whose one-line list holds an entry with that File. Unlike the overload above, the
            /// match is made through the dictionary key rather than the entry's GroupId.
            /// </summary>
            public static Group GetGroupFromGraphic(Group.GroupType type, string graphic)
            {
                var groupsOfType = GroupList.Where(g => g.Type == type);

                foreach (var group in groupsOfType)
                {
                    if (OneLineList.TryGetValue(group.Id, out List<OneLine> oneLines))
                    {
                        var match = oneLines.FirstOrDefault(o => o.File == graphic);
                        if (match != null)
                        {
                            return group;
                        }
                    }
                }

                return null;
            }
            public static List<string> OneLineGroupList(Group.GroupType type)
            {
                return GroupList.Where(x => x.Type == type)
                     .Select(x => x.Name)
                     .ToList(); 
            }
            /// <summary>
            /// Display names of a group's one-line entries, or an empty list when the group has no
            /// entry in OneLineList.
            /// </summary>
            public static List<string> OneLineList_fromGroup_label(Group group)
            {
                return OneLineList.ContainsKey(group.Id)
                ? new List<string>(OneLineList[group.Id].Select(x => x.Name))
                : new List<string>();
            }
            /// <summary>
            /// Same as above, but returns the File of each entry instead of its Name.
            /// </summary>
            public static List<string> OneLineList_fromGroup_family(Group group)
            {
                return OneLineList.ContainsKey(group.Id)
                ? new List<string>(OneLineList[group.Id].Select(x => x.File))
                : new List<string>();
            }
            /// <summary>
            /// Panels are listed from OneLineListPanel. Every other type is passed to
            /// OneLineList_labelImpl.
            /// </summary>
            public static List<string> OneLineList_label(Group.GroupType type)
            {
                switch (type)
                {
                    case Group.GroupType.PANEL:
                        return new List<string>(OneLineListPanel.Select(x => x.Name));
                    default:
                        return OneLineList_labelImpl(type);
                }
            }
            public static List<string> OneLineList_family(Group.GroupType type)
            {
                switch (type)
                {
                    case Group.GroupType.PANEL:
                        return new List<string>(OneLineListPanel.Select(x => x.File));
                    default:
                        return OneLineList_familyImpl(type);
                }
            }
            /// <summary>
            /// Results are cached per graphic in _typeList, so LoadFamilySymbolList runs only the
            /// first time a graphic is asked for. That first call returns a fresh copy, while later
            /// calls return the cached list object itself.
            /// </summary>
            public static List<string> TypeList(string sGraphic, Document doc)
            {
                List<string> returnValue = null;

                if (_typeList.TryGetValue(sGraphic, out returnValue))
                {
                    return returnValue;
                }

                var familyTypes = LoadFamilySymbolList(sGraphic, doc);
                _typeList.Add(sGraphic, new List<string>(familyTypes));
                return new List<string>(familyTypes);
            }
            /// <summary>
            /// Returns true when the equipment file exists under the customization path. If it is
            /// missing and the dialog returns 1, user options are run and the check repeats
            /// recursively, so it keeps asking until the file is found or another choice is made,
            /// which returns false.
            /// </summary>
            private static bool LoadGraphicsFile()
            {
                // check if equipment file exists
                string sEquipmentfile = Path.Combine(UserOptions.CustomizationPath(), EquipmentFileName);
                string sEquipmentfileMessage = $"Error loading {ViewLabelName} diagram equipment information. Could not find file {EquipmentFileName}.\n\nRun the User Options command to confirm your customization folder path is correct and that the file exists in that folder.";

                if (!File.Exists(sEquipmentfile))
                {
                    int returnVal = DMUtil.DoTaskDialog("Error Loading " + ViewLabelNameTitle + " Diagram Equipment", sEquipmentfileMessage, "Run User Options", "Ignore", 1, true);

                    if (returnVal == 1)
                    {
                        RunUserOptionsImpl();
                        return LoadGraphicsFile();
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }
            /// <summary>
            /// Only DEVICE has a list here. Any other type gives an empty list, not null.
            /// </summary>
            public static List<string> OneLineList_labelImpl(Group.GroupType type)
            {
                switch(type)
                { 
                    case Group.GroupType.DEVICE:
                        return new List<string>(OneLineListDevice.Select(x => x.Name));
                }

                return new List<string>();
            }
            /// <summary>
            /// Mirrors OneLineList_labelImpl but returns File values, again giving an empty list
            /// for any type other than DEVICE.
            /// </summary>
            public static List<string> OneLineList_familyImpl(Group.GroupType type)
            {
                switch (type)
                {
                    case Group.GroupType.DEVICE:
                        return new List<string>(OneLineListDevice.Select(x => x.File));
                }

                return new List<string>();
            }
        }
    }
}
