using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZallaNix.MCP.Tools;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Which open document a tool acts on: the one its <c>documentTitle</c> names, or the active
    /// document. Family tools take a family document by <c>familyDocument</c>.
    /// </summary>
    internal static partial class DocumentTarget
    {
        public const string TitleKey = "documentTitle";

        /// <summary>The project to act on (a family document is refused).</summary>
        public static UIDocument Resolve(UIApplication uiapp, JObject args)
        {
            UIDocument uidoc = ResolveAny(uiapp, args);
            if (uidoc.Document.IsFamilyDocument)
                throw new McpException(JsonRpcErrors.InvalidParams,
                    $"'{uidoc.Document.Title}' is a family document; this tool works on a project. Pass {TitleKey} of an open project, or activate one.",
                    new JObject { ["kind"] = "FamilyDocument" });
            return uidoc;
        }

        /// <summary>The project or family document to act on.</summary>
        public static UIDocument ResolveAny(UIApplication uiapp, JObject args)
        {
            string title = args?.Value<string>(TitleKey)?.Trim();
            UIDocument active = uiapp?.ActiveUIDocument;
            if (string.IsNullOrEmpty(title))
            {
                if (active?.Document == null)
                    throw new McpException(JsonRpcErrors.NotFound, "No document is open in Revit.", new JObject { ["kind"] = "NoActiveDocument" });
                McpUnits.Use(active.Document);
                return active;
            }
            Document doc = FindOpen(uiapp, title)
                ?? throw new McpException(JsonRpcErrors.NotFound, $"{TitleKey} '{title}': no open document has this title. Open: {OpenTitles(uiapp)}.",
                    new JObject { ["kind"] = "NotFound" });
            // Lengths in this call's arguments and results are in this document's unit.
            McpUnits.Use(doc);
            return active?.Document == doc ? active : new UIDocument(doc) { Application = uiapp };
        }

        /// <summary>
        /// The family document args[key] names (by title, with or without .rfa), or the active
        /// document when it is a family and the key is absent.
        /// </summary>
        public static Document ResolveFamilyDocument(UIApplication uiapp, JObject args, string key = "familyDocument")
        {
            string title = args?.Value<string>(key)?.Trim();
            Document doc;
            if (string.IsNullOrEmpty(title))
            {
                doc = uiapp?.ActiveUIDocument?.Document;
                if (doc == null || !doc.IsFamilyDocument)
                    throw new McpException(JsonRpcErrors.InvalidParams,
                        $"{key} is required (the title of a family open for editing), unless the active document is a family.",
                        new JObject { ["kind"] = "NoFamilyDocument" });
                McpUnits.Use(doc);
                return doc;
            }
            doc = FindOpen(uiapp, title);
            if (doc == null)
                throw new McpException(JsonRpcErrors.NotFound, $"{key} '{title}': no open document has this title. Open: {OpenTitles(uiapp)}.",
                    new JObject { ["kind"] = "NotFound" });
            if (!doc.IsFamilyDocument)
                throw new McpException(JsonRpcErrors.InvalidParams, $"{key} '{title}' is a project, not a family document.",
                    new JObject { ["kind"] = "NotAFamilyDocument" });
            McpUnits.Use(doc);
            return doc;
        }

        /// <summary>Refuses an operation that draws in the UI unless its document is the active one.</summary>
        public static void RequireActiveDocument(UIApplication uiapp, UIDocument uidoc, string operation)
        {
            Document active = uiapp?.ActiveUIDocument?.Document;
            if (active != uidoc?.Document)
                throw new McpException(JsonRpcErrors.InvalidParams,
                    $"{operation} works only on the active document; activate '{uidoc?.Document?.Title}' in Revit first.",
                    new JObject { ["kind"] = "NotActiveDocument" });
        }

        /// <summary>A project the add-in has configured (its schemas and shared parameters are in).</summary>
        public static bool IsDmProject(Document doc) => doc != null && !doc.IsFamilyDocument && DMLicense.IsDocConfigured(doc);

        /// <summary>A family document's family name: its title without the .rfa extension.</summary>
        public static string FamilyNameOf(Document famDoc) => TrimExtension(famDoc.Title);

        /// <summary>A key that tells open documents apart: the path when saved, else the title.</summary>
        public static string DocKey(Document doc) => string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;

        private static Document FindOpen(UIApplication uiapp, string title)
        {
            var docs = uiapp?.Application?.Documents;
            if (docs == null) return null;
            return docs.FirstOrDefault(d => string.Equals(d.Title, title, StringComparison.OrdinalIgnoreCase))
                ?? docs.FirstOrDefault(d => string.Equals(TrimExtension(d.Title), TrimExtension(title), StringComparison.OrdinalIgnoreCase));
        }

        private static string OpenTitles(UIApplication uiapp)
            => string.Join(", ", (uiapp?.Application?.Documents ?? Array.Empty<Document>()).Select(d => "'" + d.Title + "'"));

        private static string TrimExtension(string title)
        {
            string ext = Path.GetExtension(title ?? "");
            return ext.Equals(".rfa", StringComparison.OrdinalIgnoreCase) || ext.Equals(".rvt", StringComparison.OrdinalIgnoreCase)
                ? title.Substring(0, title.Length - ext.Length) : title;
        }
    }
}
