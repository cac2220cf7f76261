using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP.Tools
{
    /// <summary>
    /// Drawing riser graphics opens the graphics' family and project files in the background. When
    /// the scope ends, every document opened while it was in scope and still open is closed without
    /// saving, so a call leaves the session with the documents it found.
    /// </summary>
    public sealed class GraphicDocCleanup : IDisposable
    {
        private readonly Application app;
        private readonly List<Document> openBefore;

        public GraphicDocCleanup(Application app)
        {
            this.app = app;
            openBefore = app?.Documents.ToList() ?? new List<Document>();
        }

        public void Dispose()
        {
            if (app == null) return;
            foreach (Document d in app.Documents.Except(openBefore).ToList())
            {
                // A document that will not close is left open; the others are still closed.
                try { if (d.IsValidObject) d.Close(false); } catch { }
            }
        }
    }
}
