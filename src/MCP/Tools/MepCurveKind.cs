using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Everything that varies between the pipe and duct tool families.
    /// </summary>
    internal sealed class MepCurveKind
    {
        /// <summary>
        /// Must be non-empty whenever Key is null, because IdCap reads Id[0] and throws on an empty
        /// or null Id.
        /// </summary>
        public string Noun;

        /// <summary>
        /// When null, Id falls back to Noun, so set Key only where the identifier must differ from
        /// Noun.
        /// </summary>
        public string Key;

        /// <summary>Defaults to Noun.</summary>
        public string Id => Key ?? Noun;

        /// <summary>Id with its first letter upper-cased.</summary>
        public string IdCap => char.ToUpperInvariant(Id[0]) + Id.Substring(1);

        public string ListTool;

        public string ConnectTool;

        public Domain Domain;

        public System.Func<MEPCurve, MEPCurve, bool> SameSize;

        /// <summary>
        /// Splits the curve at the given point and returns an MEPCurve.
        /// </summary>
        public System.Func<Document, MEPCurve, XYZ, MEPCurve> Break;

        public System.Func<MEPCurve, bool> PrefersTap;

        public System.Func<MEPCurve, Newtonsoft.Json.Linq.JObject> Json;

        public System.Func<MEPCurve, bool> IsPlaceholder;

        public System.Func<Document, Connector, Connector, bool> PlaceholderElbow;

        public System.Func<Document, ElementId, ElementId, bool> PlaceholderTee;
    }
}
