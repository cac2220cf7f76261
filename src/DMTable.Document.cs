using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix
{
    public partial class DMTable
    {
        /// <summary>The table kept on the document's own data storage element.</summary>
        public DMTable(Schema schema, Document doc) : this(schema, ElementInfo.GetDocumentDataStorage(doc)) { }
    }
}
