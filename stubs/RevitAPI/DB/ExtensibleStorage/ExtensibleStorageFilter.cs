// Stand-in for the Revit API (not Autodesk's code): a filter that passes the elements holding an entity of a schema.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public partial class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) { this.schemaGuid = schemaGuid; }
        public override bool PassesFilter(Element element) => element.GetEntitySchemaGuids().Contains(schemaGuid);
    }
}
