using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace ZallaNix.Utilities.ProjectIterator {
    // Rebrands the riser graphic FAMILIES (*.rfa): every nested family whose
    // name carries the old brand is reloaded under its QuaveBex name from the
    // .rfa beside the family file, its instances take the new family's types,
    // and the old family is deleted. The name mapping and the warning logger
    // are shared with the graphic-project job.
    public class QuaveBex_Rebrand_Riser_Families : IProjectIteratorExecutable {
        // riser families are named "SYVAREN SYMBOL ...", their QuaveBex
        // equivalents "DBIM SYMBOL ..."
        private const string Brand = "SYVAREN";
        private const string QuaveBexBrand = "DBIM";
        private const string LogPrefix = "[DBIM RFA] ";

        // the subclass only decides what happens at the end of a pass
        protected virtual bool DryRun => false;

        // an unmodified family is not saved
        public bool SaveIfNotModified() => false;

        public void Execute(Document doc) {
            // Projects are the graphic-project job's.
            if (!doc.IsFamilyDocument) return;

            string folder = Path.GetDirectoryName(doc.PathName);
            string familyName = Path.GetFileNameWithoutExtension(doc.PathName);
            Log($"===== {(DryRun ? "DRY RUN" : "RUN")}: {familyName}.rfa =====");

            // the family this document edits is not one of its nested families
            ElementId owner = doc.OwnerFamily?.Id;
            try {
                int swapped = 0;
                using (Transaction t = new Transaction(doc, "QuaveBex riser family")) {
                    t.Start();
                    AttachWarningLogger(t);
                    // ToList snapshots the families so the deletions do not disturb the collector.
                    foreach (Family old in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                                 .Where(f => f.Id != owner && ContainsBrand(f.Name)).ToList()) {
                        string name = Rebrand(old.Name);
                        string rfaPath = Path.Combine(folder, name + ".rfa");
                        if (!File.Exists(rfaPath))
                            throw new InvalidOperationException(name + ".rfa not found in " + folder);
                        doc.LoadFamily(rfaPath, new ReloadFamilyOptions(), out Family family);
                        // LoadFamily gives no Family when it is already loaded and unchanged.
                        family ??= FindFamily(doc, name)
                            ?? throw new InvalidOperationException(name + ".rfa could not be loaded");
                        var types = family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>()
                            .OrderBy(s => s.Name).ToList();
                        foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                                     .Cast<FamilyInstance>().Where(fi => fi.Symbol?.Family?.Id == old.Id).ToList()) {
                            // the type with the same name, or the first type alphabetically
                            FamilySymbol type = types.FirstOrDefault(s => s.Name == fi.Symbol.Name) ?? types.FirstOrDefault()
                                ?? throw new InvalidOperationException("'" + name + "' has no types");
                            if (!type.IsActive) type.Activate();
                            Log($"Instance {fi.Id}: '{old.Name}: {fi.Symbol.Name}' -> '{name}: {type.Name}'");
                            fi.ChangeTypeId(type.Id);
                            swapped++;
                        }
                        doc.Delete(old.Id);
                        Log("Replaced family '" + old.Name + "' with '" + name + "'");
                    }
                    // A warning logger can let the commit fail without throwing.
                    TransactionStatus status = t.Commit();
                    if (status != TransactionStatus.Committed)
                        throw new InvalidOperationException($"transaction ended as {status}");
                }
                Log($"Done: {swapped} instance(s){(DryRun ? " (discarded: dry run)" : "")}");
            } catch (Exception ex) {
                Log($"ERROR: {familyName}.rfa not updated and will not be saved: {ex.Message}");
                // Rethrown so the caller does not save this file.
                throw;
            }
        }

        /// <summary>True when the name carries the old brand; null is not branded.</summary>
        public static bool ContainsBrand(string name) => name != null && name.Contains(Brand, StringComparison.Ordinal);

        /// <summary>The QuaveBex name of a branded family, tag or symbol name.</summary>
        public static string Rebrand(string name) => name.Replace(Brand, QuaveBexBrand, StringComparison.Ordinal);

        /// <summary>The loaded family of that name, or null.</summary>
        public static Family FindFamily(Document doc, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name);

        /// <summary>
        /// Logs Revit's warnings and errors at the transaction's commit. Warnings are dismissed; an
        /// error rolls the transaction back, which Commit reports as its status without throwing.
        /// </summary>
        public static void AttachWarningLogger(Transaction t) {
            FailureHandlingOptions options = t.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new WarningLogger());
            t.SetFailureHandlingOptions(options);
        }

        private sealed class WarningLogger : IFailuresPreprocessor {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa) {
                bool error = false;
                foreach (FailureMessageAccessor m in fa.GetFailureMessages()) {
                    DesktopLog.Log("[DBIM] Revit " + m.GetSeverity() + ": " + m.GetDescriptionText());
                    if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
                    else error = true;
                }
                return error ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
            }
        }

        private static void Log(string message) {
            DesktopLog.Log(LogPrefix + message);
        }
    }
}
