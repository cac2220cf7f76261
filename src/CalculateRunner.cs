/*
 * Runs an electrical recalculation for MCP callers, either over the whole model or for one panel,
 * and reports the outcome as a Result instead of throwing. Callers first use ValidatePanel to turn
 * an id into a panel. Run then resets NotModifiableSingleton, runs the calculation inside warning
 * suppression and optional dialog suppression, copies the elements that could not be modified into
 * the Result, and notes the recalculation for the change tracker. On an exception it classifies
 * the error and reports it. On success and failure alike, the messages from both suppressors are
 * merged without duplicates, and the duration is recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.MCP;
using ZallaNix.MCP.Tools;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Segment.Model;

namespace ZallaNix
{
    internal static class CalculateRunner
    {
        public const string ScopeWhole = "whole";
        public const string ScopePart = "part";

        /// <summary>
        /// Returns null and sets panel when the id resolves to a panel. Otherwise it returns
        /// "NotFound" or "NotAPanel" with a readable message; product appears only in that message.
        /// </summary>
        public static string ValidatePanel(Document doc, long panelId, string product, out FamilyInstance panel, out string message)
        {
            panel = null;
            message = null;
            var element = doc.GetElement(panelId.MakeElementId());
            if (element == null)
            {
                message = $"panelId {panelId} not found.";
                return "NotFound";
            }
            if (element is not FamilyInstance fi || !DistributionEquipment.IsPanel(fi))
            {
                message = $"panelId {panelId} ('{element.Name}') is not a panel / distribution equipment managed by {product}.";
                return "NotAPanel";
            }
            panel = fi;
            return null;
        }

        public static Result Run(UIApplication uiapp, Document doc, string scope, FamilyInstance panel,
            bool suppressDialogs, string undoName, string surface)
        {
            // PanelId is filled only for ScopePart, so panel must be non-null then. Any scope
            // other than ScopeWhole takes the Part branch below.
            var result = new Result { Scope = scope, PanelId = scope == ScopePart ? panel.Id.GetIdValue() : (long?)null };
            var started = DateTime.UtcNow;
            // Both suppressors are declared outside the try, so their intercepted messages can
            // still be read after disposal and after an exception.
            SuppressRevitWarnings suppressWarnings = null;
            SuppressRevitDialogs suppressDlgs = null;
            try
            {
                // **Singleton NotModifiable instance to collect the not-modifiable Elements**
                NotModifiableSingleton.Instance.ClearCache();
                // The filter is set before the calculation runs, so GetFilteredElements below
                // applies it.
                NotModifiableSingleton.Instance.reportFilter = Calculate.NotModifiableReportFilter;

                using (suppressWarnings = new SuppressRevitWarnings(uiapp?.Application, suppressDialogs))
                {
                    // The dialog suppressor exists only when suppressDialogs is true; a using over
                    // null is allowed and disposes nothing.
                    using var suppressDlg = suppressDialogs ? new SuppressRevitDialogs(uiapp, 1) : null;
                    suppressDlgs = suppressDlg;

                    if (scope == ScopeWhole)
                    {
                        // The whole-model run goes inside one TransactionGroup so that it forms a
                        // single undo entry named undoName.
                        using var tg = new TransactionGroup(doc, undoName);
                        tg.Start();
                        Calculate.Everything(doc, undoName, fromAPI: false, fromMCP: true);
                        // The group is assimilated only if it is still started; if the calculation
                        // already ended it, assimilating is skipped.
                        if (tg.GetStatus() == TransactionStatus.Started) tg.Assimilate();
                    }
                    else
                    {
                        Calculate.Part(doc, panel, undoName, fromMCP: true);
                    }
                }

                // **Collect Not-Modifiable  Elaments **
                // After running calculations, **collect the filtered elements** from the singleton into the Result.
                foreach (var nme in NotModifiableSingleton.Instance.GetFilteredElements())
                {
                    var e = nme.eNotModifiable;
                    // Skips entries whose element is missing or no longer valid, such as deleted
                    // ones; a null Name or Owner becomes an empty string.
                    if (e == null || !e.IsValidObject) continue;
                    result.NotModifiable.Add(new NotModifiableInfo
                    {
                        ElementId = e.Id.GetIdValue(),
                        Name = nme.Name ?? "",
                        Owner = nme.Owner ?? ""
                    });
                }


                // Note the change for the model tracker. Only done on success.
                ModelChangeTracker.NoteRecalculated(scope, result.PanelId, DocumentTarget.DocKey(doc));

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Exception = ex;
                // A Revit InvalidOperationException that mentions "API context" becomes
                // NotInApiContext; every other failure becomes CalculationFailed.
                result.ErrorKind = IsOutsideApiContext(ex) ? "NotInApiContext" : "CalculationFailed";
                // The surface value is attached to the tracked exception so failures can be told
                // apart by caller.
                var props = new Properties(); props["surface"] = surface;
                DMCommand.TrackException(undoName, ex, props);
            }
            // The null-conditional operator passes null when a suppressor was never created, and
            // AddWarnings then returns early.
            AddWarnings(result.Warnings, suppressWarnings?.InterceptedMessages);
            AddWarnings(result.Warnings, suppressDlgs?.InterceptedMessages);

            // Both durations clamp at zero and truncate: 1.9 s gives DurationMs 1900 and
            // DurationSeconds 1. Each reads the clock separately.
            result.DurationMs = (long)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
            result.DurationSeconds = ElapsedSeconds(started);
            return result;
        }

        /// <summary>Elapsed recalculation time in whole seconds (min 0), for UI/log formatting.</summary>
        public static int ElapsedSeconds(DateTime startedUtc)
            => (int)Math.Max(0, (DateTime.UtcNow - startedUtc).TotalSeconds);

        /// <summary>
        /// True when the exception is Revit's InvalidOperationException whose message
        /// mentions the "API context".
        /// </summary>
        internal static bool IsOutsideApiContext(Exception ex)
            => ex is Autodesk.Revit.Exceptions.InvalidOperationException
               && ex.Message != null
               && ex.Message.IndexOf("API context", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Appends only messages not already present; adding ["A","B"] to ["A"] gives ["A","B"].
        /// </summary>
        private static void AddWarnings(List<string> into, IReadOnlyList<string> src)
        {
            if (src == null) return;
            foreach (var w in src) if (!into.Contains(w)) into.Add(w);
        }

        /// <summary>
        /// Success is false with Exception and ErrorKind set when Run caught a failure; both lists
        /// always exist, possibly empty.
        /// </summary>
        internal sealed class Result
        {
            public bool Success;
            public string ErrorKind;          // CalculationFailed | NotInApiContext
            public Exception Exception;
            public string Scope;
            public long? PanelId;
            public long DurationMs;
            public int DurationSeconds;       // whole seconds (UI display / logs)
            public List<string> Warnings = new List<string>();
            public List<NotModifiableInfo> NotModifiable = new List<NotModifiableInfo>();
        }

        internal sealed class NotModifiableInfo
        {
            public long ElementId;
            public string Name;
            public string Owner;
        }
    }
}
