using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// One model-changing MCP call: its transactions commit through <see cref="Commit"/>, which
    /// keeps Revit's warnings out of sight (nobody is watching) and gathers their text for the
    /// reply; an error Revit raises at commit rolls the change back and is reported.
    /// </summary>
    internal sealed class McpWriteScope : IDisposable, IFailuresPreprocessor
    {
        private readonly List<string> intercepted = new List<string>();

        public McpWriteScope(UIApplication uiapp, int expectedTransactions = 1)
        {
            UIApplication = uiapp;
            ExpectedTransactions = expectedTransactions;
        }

        public UIApplication UIApplication { get; }

        /// <summary>How many transactions the call means to commit.</summary>
        public int ExpectedTransactions { get; }

        /// <summary>How many have committed so far.</summary>
        public int Committed { get; private set; }

        /// <summary>The warnings and errors Revit raised, as "Severity: text", first seen first.</summary>
        public IReadOnlyList<string> InterceptedMessages => intercepted;

        /// <summary>Commits the transaction; throws RevitApiFailed when Revit rolls it back instead.</summary>
        public void Commit(Transaction t, string name)
        {
            FailureHandlingOptions options = t.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(this);
            t.SetFailureHandlingOptions(options);
            TransactionStatus status = t.Commit();
            if (status != TransactionStatus.Committed)
                throw new McpException(JsonRpcErrors.RevitApiFailed,
                    $"{name}: Revit did not commit the change ({status})." + (intercepted.Count > 0 ? " " + string.Join(" ", intercepted) : ""),
                    new JObject { ["kind"] = "RevitApiFailed", ["intercepted"] = new JArray(intercepted) });
            Committed++;
        }

        /// <summary>Adds the intercepted messages to a reply as <c>warnings</c> (only when there are some).</summary>
        public void AttachWarnings(JObject result)
        {
            if (result != null && intercepted.Count > 0) result["warnings"] = new JArray(intercepted.Distinct());
        }

        FailureProcessingResult IFailuresPreprocessor.PreprocessFailures(FailuresAccessor fa)
        {
            foreach (FailureMessageAccessor m in fa.GetFailureMessages())
            {
                string text = m.GetSeverity() + ": " + m.GetDescriptionText();
                if (!intercepted.Contains(text)) intercepted.Add(text);
                // Warnings are dismissed; an error stays and rolls the transaction back.
                if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
            }
            return FailureProcessingResult.Continue;
        }

        public void Dispose() { }

        /// <summary>
        /// Runs <paramref name="change"/> in one transaction named <paramref name="name"/> and
        /// returns its reply with any warnings. A refusal (McpException) rolls back and passes on;
        /// any other failure rolls back and is reported as RevitApiFailed.
        /// </summary>
        public static JObject Write(UIApplication uiapp, Document doc, string name, Func<JObject> change)
        {
            using var scope = new McpWriteScope(uiapp, 1);
            using var t = new Transaction(doc, name + " (MCP)");
            t.Start();
            JObject result;
            try
            {
                result = change() ?? new JObject();
            }
            catch (McpException) { throw; }
            catch (Exception ex)
            {
                throw new McpException(JsonRpcErrors.RevitApiFailed, $"{name} failed: {ex.Message}", new JObject { ["kind"] = "RevitApiFailed" });
            }
            scope.Commit(t, name);
            scope.AttachWarnings(result);
            return result;
        }
    }
}
