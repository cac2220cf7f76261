/*
 * Holds the Revit document and the id of the chosen panel. ID starts as null and is set from
 * outside through the property.
 */
using Autodesk.Revit.DB;
namespace ZallaNix.UIForm
{
    public class CopyLinkModel
    {
        // Revit info
        private Document _doc;
      
        private ElementId _id = null;     // panel id

        public CopyLinkModel(Document doc)
        {
            _doc = doc;
            _id = null;
        }

        public ElementId ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
    }
}
