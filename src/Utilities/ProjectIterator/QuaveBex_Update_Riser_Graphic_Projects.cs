using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using static ZallaNix.Utilities.ProjectIterator.QuaveBex_Rebrand_Riser_Families;

namespace ZallaNix.Utilities.ProjectIterator {
    // Updates the riser GRAPHIC PROJECTS (DBIM SYMBOL *.rvt): the symbol
    // instance and the tags swap to the QuaveBex equivalents, with the
    // same name mapping the family reload uses. Unused FireBIM content is
    // purged afterwards.
    public class QuaveBex_Update_Riser_Graphic_Projects : IProjectIteratorExecutable, IProjectIteratorPreExecutable {
        // tags without their own QuaveBex counterpart fall back to this one,
        // reported loudly
        private const string FallbackTag = "DBIM TAG RISER Address (Centered)";
        private const string LogPrefix = "[DBIM RVT] ";

        // the subclass only decides what happens at the end of a pass
        protected virtual bool DryRun => false;

        /// <summary>
        /// Skips files ending in a four-digit number before .rvt, such as "DBIM SYMBOL A.0001.rvt",
        /// so only the working project is taken.
        /// </summary>
        public bool CanExecute(string filePath) {
            string fileName = Path.GetFileName(filePath);
            return string.Equals(Path.GetExtension(filePath), ".rvt", StringComparison.OrdinalIgnoreCase) &&
                   fileName.StartsWith("DBIM SYMBOL ", StringComparison.OrdinalIgnoreCase) &&
                   !Regex.IsMatch(fileName, @"\.\d{4}\.rvt$", RegexOptions.IgnoreCase);
        }

        // an unmodified file is not saved
        public bool SaveIfNotModified() => false;

        public void Execute(Document doc) {
            // Family documents have no project instances or tags to swap, so they are left
            // untouched.
            if (doc.IsFamilyDocument) return;

            // Replacement .rfa files are looked up beside the project, named after the project
            // file itself.
            string folder = Path.GetDirectoryName(doc.PathName);
            string graphicName = Path.GetFileNameWithoutExtension(doc.PathName);
            Log($"===== {(DryRun ? "DRY RUN" : "RUN")}: {graphicName}.rvt =====");

            try {
                // One transaction covers the symbol swap, the tags and the purge, so a failure in
                // any step rolls back all of them.
                using (Transaction t = new Transaction(doc, "QuaveBex riser graphic project")) {
                    t.Start();
                    AttachWarningLogger(t); // the same logger used for family reloads
                    FamilyInstance symbol = UpdateSymbol(doc, folder, graphicName);
                    int taggedCount = UpdateTags(doc, folder, symbol);
                    PurgeFireBim(doc);
                    // A warning logger can let the commit fail without throwing, so the status is
                    // checked explicitly.
                    TransactionStatus status = t.Commit();
                    if (status != TransactionStatus.Committed) {
                        // anything other than a commit counts as a failure
                        throw new InvalidOperationException($"transaction ended as {status}");
                    }
                    Log($"Done: 1 symbol, {taggedCount} tag(s){(DryRun ? " (discarded: dry run)" : "")}");
                }
                // Runs after the transaction is disposed so it lists what is really left in the
                // document.
                ReportRemaining(doc);
            } catch (Exception ex) {
                // an uncommitted transaction is rolled back when disposed
                Log($"ERROR: {graphicName}.rvt not updated and will not be saved: {ex.Message}");
                // Rethrown so the caller does not save this file.
                throw;
            }
        }

        // swaps the single host symbol to the QuaveBex family named like the
        // project
        private static FamilyInstance UpdateSymbol(Document doc, string folder, string graphicName) {
            // Only top-level generic annotation instances count; nested ones belong to another
            // family.
            var symbols = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(fi => fi.SuperComponent == null) // excludes nested families
                .ToList();
            // Zero or several candidates make it unclear which instance to swap, so the file is
            // failed with the ids listed.
            if (symbols.Count != 1)
                throw new InvalidOperationException($"expected exactly one symbol instance, found {symbols.Count}: " +
                    string.Join(", ", symbols.Select(fi => $"{fi.Id} {fi.Symbol.Family.Name}")));
            FamilyInstance symbol = symbols[0];

            Family family = LoadFromFolder(doc, folder, graphicName)
                ?? throw new InvalidOperationException(graphicName + ".rfa not found in " + folder);
            // Read before the type change, since afterwards Symbol points at the new family.
            string oldFamilyName = symbol.Symbol.Family.Name;
            string oldTypeName = symbol.Symbol.Name;
            FamilySymbol type = PickType(doc, family, oldTypeName);
            // An inactive type cannot be assigned to an instance without activation.
            if (!type.IsActive) type.Activate();
            // Skipped when the type already matches, so a rerun changes nothing.
            if (symbol.Symbol.Id != type.Id) symbol.ChangeTypeId(type.Id);

            Log($"Symbol {symbol.Id}: '{oldFamilyName}: {oldTypeName}' -> '{family.Name}: {type.Name}'");
            return symbol;
        }

        // swaps every tag to the QuaveBex family of its old FireBIM family (or
        // the fallback)
        private static int UpdateTags(Document doc, string folder, FamilyInstance symbol) {
            // Every tag in the project is swapped, whatever it is attached to; hosting is only
            // reported.
            var tags = new FilteredElementCollector(doc)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .ToList();
            // An empty tag list is treated as a broken file rather than a finished one.
            if (tags.Count == 0)
                throw new InvalidOperationException("no tags; QuaveBex needs at least one tag on the symbol");
            foreach (IndependentTag tag in tags) {
                FamilySymbol oldType = doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                string oldFamilyName = oldType?.Family?.Name ?? "<none>";
                // Names without the brand are looked up unchanged, so an already swapped tag
                // reloads its own family.
                string graphic = ContainsBrand(oldFamilyName) ? Rebrand(oldFamilyName) : oldFamilyName;
                Family family = LoadFromFolder(doc, folder, graphic);
                string note = "";
                if (family == null) {
                    // no family with that name: the catch-all tag stands in
                    family = LoadFromFolder(doc, folder, FallbackTag)
                        ?? throw new InvalidOperationException("fallback tag " + FallbackTag +
                               ".rfa not found in " + folder);
                    note = " (FALLBACK: no " + graphic + ".rfa)";
                }
                // A tag with no readable old type passes a null name, so the first type
                // alphabetically is used.
                FamilySymbol type = PickType(doc, family, oldType?.Name);
                if (!type.IsActive) type.Activate();
                if (tag.GetTypeId() != type.Id) tag.ChangeTypeId(type.Id);

                // A tag not attached to the symbol is still swapped but flagged in the log.
                bool hosted = tag.GetTaggedLocalElementIds().Contains(symbol.Id);
                XYZ head = tag.TagHeadPosition;
                Log($"Tag {tag.Id}: '{oldFamilyName}' -> '{family.Name}: {type.Name}'{note}, head at " +
                    $"({head.X:0.###}, {head.Y:0.###}) ft{(hosted ? "" : " REPORT: not hosted on the symbol instance")}");
            }
            return tags.Count;
        }

        private static Family LoadFromFolder(Document doc, string folder, string name) {
            string rfaPath = Path.Combine(folder, name + ".rfa");
            // A missing file returns null; a load failure inside LoadFamily is not caught here.
            if (!File.Exists(rfaPath)) return null; // the caller decides: fallback or fail
            doc.LoadFamily(rfaPath, new ReloadFamilyOptions(), out Family family);
            // LoadFamily gives no Family when the family is already loaded and unchanged, so it is
            // looked up by name.
            return family ?? FindFamily(doc, name);
        }

        // the type with the same name, or the first type alphabetically
        private static FamilySymbol PickType(Document doc, Family family, string typeName) {
            // Sorted by name so the fallback type is the same on every run.
            var types = family.GetFamilySymbolIds()
                .Select(doc.GetElement)
                .OfType<FamilySymbol>()
                .OrderBy(s => s.Name)
                .ToList();
            var match = types.FirstOrDefault(s => s.Name == typeName);
            if (match != null) return match;
            // With a single type the substitution is obvious, so only multi-type families log a
            // note.
            if (types.Count > 1)
                Log($"NOTE: '{family.Name}' has no type '{typeName}'; used '{types[0].Name}' (of {types.Count})");
            return types.FirstOrDefault()
                ?? throw new InvalidOperationException("'" + family.Name + "' has no types");
        }

        // Purges everything FireBIM that's no longer used - the same thing
        // done by hand: every family (each one taking its types with it),
        // the subcategories, and the orphaned line patterns.
        private static void PurgeFireBim(Document doc) {
            // snapshot taken after the swaps, so any type still used by an
            // element survives
            var used = new HashSet<ElementId>(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Select(e => e.GetTypeId())
                .Where(id => id != ElementId.InvalidElementId));

            // ToList snapshots the families so deletions do not disturb the collector.
            foreach (Family family in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().ToList()) {
                string name = family.Name;
                // Any type of the family still placed keeps the whole family.
                if (!ContainsBrand(name) || family.GetFamilySymbolIds().Any(used.Contains)) continue;
                TryDelete(doc, family.Id, "family '" + name + "'");
            }

            // every FireBIM subcategory
            var obsolete = new List<Category>();
            // Collected first and deleted afterwards so the category collections are not changed
            // while being walked.
            foreach (Category parent in doc.Settings.Categories) {
                foreach (Category sub in parent.SubCategories) {
                    if (ContainsBrand(sub.Name)) obsolete.Add(sub);
                }
            }
            foreach (Category sub in obsolete) {
                TryDelete(doc, sub.Id, $"subcategory '{sub.Parent?.Name}: {sub.Name}'");
            }

            // FireBIM line patterns not attached to a category style get
            // deleted
            var stillUsed = new HashSet<ElementId>();
            foreach (Category parent in doc.Settings.Categories) {
                // Both the parent category and its subcategories are checked, for projection and
                // for cut lines.
                foreach (Category c in new[] { parent }.Concat(parent.SubCategories.Cast<Category>())) {
                    foreach (GraphicsStyleType type in new[] { GraphicsStyleType.Projection, GraphicsStyleType.Cut })
                        stillUsed.Add(c.GetLinePatternId(type));
                }
            }
            foreach (LinePatternElement pattern in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>().ToList()) {
                string name = pattern.Name;
                if (!ContainsBrand(name)) continue;
                // Checked after subcategory deletion, so patterns used only by deleted
                // subcategories become deletable.
                if (stillUsed.Contains(pattern.Id)) {
                    // still used by a category style: reported, not deleted
                    Log("REPORT: line pattern '" + name + "' is still used by a category style; left in place");
                    continue;
                }
                TryDelete(doc, pattern.Id, "line pattern '" + name + "'");
            }
        }

        // each one is its own subtransaction, rolled back on its own, so
        // whatever Revit still holds onto is left in the file with a report
        private static void TryDelete(Document doc, ElementId id, string description) {
            // A failed delete inside the outer transaction rolls back only this element; the rest
            // of the purge goes on.
            using (SubTransaction s = new SubTransaction(doc)) {
                s.Start();
                try {
                    doc.Delete(id);
                    s.Commit();
                    Log("Deleted unused " + description);
                } catch (Exception ex) {
                    s.RollBack();
                    Log("REPORT: couldn't delete " + description + ": " + ex.Message);
                }
            }
        }

        private static void ReportRemaining(Document doc) {
            // types, families and line patterns, since line patterns have no
            // type elements
            var remaining = new FilteredElementCollector(doc).WhereElementIsElementType().ToElements()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(Family)).ToElements())
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).ToElements())
                .Select(e => { try { return e.Name; } catch { return null; } })
                .Where(ContainsBrand)
                .Distinct()
                .ToList();
            Log(remaining.Count > 0
                ? "REMAINING FireBIM names: " + string.Join("; ", remaining)
                : "No FireBIM families, types or line patterns left");
        }

        private static void Log(string message) {
            DesktopLog.Log(LogPrefix + message);
        }
    }
}
