/*
 * Model for choosing a distribution equipment instance and the one-line graphic that stands for
 * it. Setting ID resets the group type and FamilySet, then reads the element's group type,
 * downstream panel count and saved graphic settings. When the graphic file matches an OneLineList
 * entry in a group of the same type, it also fills Group, OneLineGraphic and OneLineType. The
 * constructor selects the first root panel if one exists; otherwise ID stays null and the type
 * comes from GetGroupType(null).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using System.Collections.ObjectModel
    ;
using ZallaNix.Utilities.Extensions;
using static ZallaNix.OneLineDiagram.EquipmentGraphics;
using Group = ZallaNix.OneLineDiagram.EquipmentGraphics.Group;
using OneLine = ZallaNix.OneLineDiagram.EquipmentGraphics.OneLine;
namespace ZallaNix.UIForm
{
    public class InsertDistributionEquipmentModel
    {
        private Document _doc;
        private ElementId _id = null;

        public InsertDistributionEquipmentModel(Document
            doc)
        {
            _doc = doc;

            // The graphic fields are cleared before ID is set below, because the ID setter only
            // fills them when a match is found.
            FamilySet = false;
            _group = null;
            _oneLineGraphic = null;
            _oneLineType = "";

            // Set default ID
            var rootpanelss = DistributionEquipment.FindRootPanels(doc, true, false);    // false => shouldn't be linked
            // Only the first root panel is used, so the order returned by FindRootPanels decides
            // which one.
            if (rootpanelss.Count > 0)
            {
                ID = rootpanelss[0].Id;
            }
            else
            {
                _id = null;
                _type = Group.GetGroupType(null);
            }
        }

        // Default to using standard revit family instead of custom.
        public bool UseDefaultGraphics { get; set; }

        // This initializes graphic text field whenever the element id is changed.
        public string InitGraphicName { get; set; }
        public int DownstreamCount { get; set; }
        public ElementId
            ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;

                // The type is first reset from GetGroupType(null). A null id, or an id that is not
                // a FamilyInstance, therefore keeps that null-derived type.
                _type = Group.GetGroupType(null);

                FamilySet = false;

                if (_id != null)
                {
                    // Get graphic if possible
                    var hasInfo = UpdateInfoFromId(_id);
                    // When the element is not a FamilyInstance, the three graphic fields are
                    // cleared.
                    if (hasInfo == false)
                    {
                        _group = null;
                        _oneLineGraphic = null;
                        _oneLineType = null;
                    }
                }
            }
        }

        /// <summary>
        /// True only after UpdateInfoFromId has matched the element's graphic file to an
        /// OneLineList entry.
        /// </summary>
        public bool FamilySet;
        private Group _group;
        private OneLine _oneLineGraphic;
        private string _oneLineType;
        private Group.GroupType _type;

        public ObservableCollection<Group> GetGroup()
        {
            // Panel-type equipment gets GroupListPanel; every other type gets GroupList.
            if (GroupType == Group.GroupType.PANEL)
            {
                return GroupListPanel;
            }
            return GroupList;
        }
        public OneLine OneLineGraphic
        {
            get
            {
                return _oneLineGraphic;
            }
            set
            {
                _oneLineGraphic = value;
            }
        }

        public Group Group
        {
            get
            {
                return _group;
            }
            set
            {
                _group = value;
            }
        }

        public string OneLineType
        {
            get
            {
                return _oneLineType;
            }
            set
            {
                _oneLineType = value;
            }
        }

        public Group.GroupType GroupType
        {
            get { return _type; }
        }

        // Attempt to retrieve graphic info.
        private bool UpdateInfoFromId(ElementId id)
        {
            FamilyInstance f = _doc.GetElement(_id) as FamilyInstance;
            if (f == null) return false;
            if (f != null)
            {
                _type = Group.GetGroupType(f);
                // The downstream panel count is stored in DownstreamCount and also passed to
                // GetOneLineGraphicType.
                var downstreamPanels = DistributionEquipment.FindDownstreamPanels(f, DistributionEquipment.SortOrder.equipmentName, true, false);
                DownstreamCount = downstreamPanels.Count;

                // Get single line loc and type
                string idRiser;
                string idRiserType;
                DistributionEquipment.GetOneLineGraphicType(f, downstreamPanels.Count, out idRiser, out idRiserType);
                // A null type name becomes "", so the test below can compare it with "".
                if(idRiserType == null)
                {
                    idRiserType = "";
                }

                // Get the etap, riser family, riser types for this instance that were saved last time
                DMElementInfo info = f.GetPanelOrFamilyInstanceInfo();
                // UseDefaultGraphics is true unless the saved iRiserFamily0 value equals
                // OneLineFieldValue.iCustom.
                UseDefaultGraphics = !(info.GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom);

                // These two 'init' vars needed for gui panel because it clears the graphic and type fields whenever we update the equipment
                InitGraphicName = info.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                // A saved sRiserFamily0 name takes priority. If it is null or empty, the file name
                // from GetOneLineGraphicType is used instead.
                if (string.IsNullOrEmpty(InitGraphicName))
                {
                    InitGraphicName = idRiser;
                }
                // Only groups whose Type equals this instance's type are searched, and
                // OneLine.File must equal the file name exactly. The first match fills the three
                // graphic fields.
                if (idRiser != "" || idRiserType != "")
                {
                    foreach (OneLineDiagram.EquipmentGraphics.Group grp in GroupList)
                    {
                        if (grp.Type == _type)
                        {
                            List<OneLine> oneLines = null;
                            if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(grp.Id, out oneLines))
                            {
                                foreach (OneLine gr in oneLines)
                                {
                                    if (gr.File == idRiser)
                                    {
                                        _group = grp;
                                        _oneLineGraphic = gr;
                                        _oneLineType = idRiserType;
                                        FamilySet = true;
                                        break;
                                    }
                                }
                                // The inner break only leaves the OneLine loop, so FamilySet is
                                // checked here to leave the group loop as well.
                                if (FamilySet)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Any FamilyInstance returns true, even when no graphic matched. Only a missing or
            // non-FamilyInstance element returns false.
            return true;
        }
    }
}
