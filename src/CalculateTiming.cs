using System.Collections.Generic;
using Autodesk.Revit.DB;
using ZallaNix.MCP;

namespace ZallaNix
{
    /// <summary>How long the last whole-project calculation of each open document took.</summary>
    internal static class CalculateTiming
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, long> wholeProjectMs = new Dictionary<string, long>();

        /// <summary>Records a successful whole-project calculation's duration.</summary>
        public static void RecordWholeProject(Document doc, long durationMs)
        {
            lock (sync) wholeProjectMs[DocumentTarget.DocKey(doc)] = durationMs;
        }
    }
}
