using System;
using System.Collections.Generic;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// The model's recalculations as the MCP side saw them, per document: the last one (whole
    /// project or one panel) and when it ran.
    /// </summary>
    internal static class ModelChangeTracker
    {
        internal sealed class Recalculation
        {
            public string Scope;
            public long? PanelId;
            public DateTime AtUtc;
        }

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Recalculation> last = new Dictionary<string, Recalculation>();

        /// <summary>Notes a successful recalculation of the document (scope "whole", or "part" with its panel).</summary>
        public static void NoteRecalculated(string scope, long? panelId, string docKey)
        {
            lock (sync) last[docKey ?? ""] = new Recalculation { Scope = scope, PanelId = panelId, AtUtc = DateTime.UtcNow };
        }

    }
}
