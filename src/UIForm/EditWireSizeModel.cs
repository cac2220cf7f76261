/*
 * Loads a document's wire size groups and sizes into lists for the editing view model, and filters
 * sizes by group. BuildGroups and BuildWireSizes replace their lists with fresh objects and are
 * re-run after stored data changes.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    public class EditWireSizeModel
    {
        #region Public Properties

        public Document doc { get; private set; }
        public List<WireSizeGroup> wireSizeGroups { get;  private set; }
        /// <summary>
        /// Natural-sorted names, kept apart from wireSizeGroups, which stays in the order GetList
        /// returns.
        /// </summary>
        public List<string> groupNames { get; private set; }
        public List<WireSize> wireSizes { get; private set; }

        #endregion
 
        #region Public Methods

        public EditWireSizeModel(Document doc)
        {
            this.doc = doc;
            BuildGroups();
            BuildWireSizes();
        }

        /// <summary>
        /// Sorted with WireSize.CompareResistance, so GetWireSizesWithGroup returns sizes in that
        /// order too.
        /// </summary>
        public void BuildWireSizes() 
        {
            wireSizes = WireSize.GetList(doc);
            wireSizes.Sort(WireSize.CompareResistance);
        }

        public List<WireSize> GetWireSizesWithGroup( WireSizeGroup wireSizeGroup )
        {
            var returnWS = new List<WireSize>();
            foreach ( WireSize wS in wireSizes )
            {
                // Membership is matched by group name, not by object or index.
                if ( wS.sxWireSizeGroup == wireSizeGroup.sName )
                {
                    returnWS.Add(wS);
                }
            }
            return returnWS;
        }

        public void BuildGroups()
        {
            wireSizeGroups = WireSizeGroup.GetList(doc);
            groupNames = new List<string>();
            foreach ( WireSizeGroup pG in wireSizeGroups )
            {
                groupNames.Add(pG.sName);
            }
            using ( var comparer = new DMUtil.NaturalComparer() )
            {
                groupNames.Sort(comparer);
            }
        }
        #endregion
    }
}
