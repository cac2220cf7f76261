/*
 * Copies template family files into per-entry output folders, driven by two JSON libraries. The
 * first CanExecute call reads both libraries through LoadEntries. It appends the panel entries
 * after the device entries and hands the list to CopyAllFamilies, and a flag stops the copy from
 * running again. CanExecute answers false for every file and Execute does nothing, so the copy is
 * a side effect of the check, not of processing documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace ZallaNix.Utilities.ProjectIterator {
    public class FamilyLibraryCopier : IProjectIteratorExecutable, IProjectIteratorPreExecutable {
        private const string DefaultDeviceJsonPath =
            @"C:\DMRevit\Tools\FireBIM Family Generator\firebim-device-library.jsonc";
        private const string DefaultPanelJsonPath =
            @"C:\DMRevit\Tools\FireBIM Family Generator\firebim-panel-library.jsonc";
        private const string SourceDirectory =
            @"C:\DMRevit\Deployment\32310-Brivotra\CustomizationFire\Model Families\Generic";

        private readonly string _deviceJsonPath;
        private readonly string _panelJsonPath;
        public FamilyLibraryCopier()
            : this(DefaultDeviceJsonPath, DefaultPanelJsonPath) { }
        /// <summary>
        /// Set only after a copy pass returns, so each instance copies at most once.
        /// </summary>
        private bool _copied = false;
        /// <summary>
        /// A null argument falls back to its default path, and the other argument is kept as given.
        /// </summary>
        public FamilyLibraryCopier(string deviceJsonPath, string panelJsonPath) {
            _deviceJsonPath = deviceJsonPath ?? DefaultDeviceJsonPath;
            _panelJsonPath = panelJsonPath ?? DefaultPanelJsonPath;
        }

        public bool CanExecute(string filePath) {
            if (!_copied) {
                List<SyvarenLibraryEntry> entries = LoadEntries(_deviceJsonPath);
                entries.AddRange(LoadEntries(_panelJsonPath));
                CopyAllFamilies(entries);
                _copied = true;
            }
            // False for every file, the first one included.
            return false;
        }

        public bool SaveIfNotModified() => false;
        public void Execute(Document doc) { }

        /// <summary>
        /// Never returns null: a missing file, a root that is null or lacks "families", and any
        /// read or parse error each give an empty list, so the caller can AddRange it directly.
        /// </summary>
        private static List<SyvarenLibraryEntry> LoadEntries(string jsonPath) {
            if (!File.Exists(jsonPath)) {
                DesktopLog.Log("FamilyLibraryCopier: JSON not found: " + jsonPath);
                return new List<SyvarenLibraryEntry>();
            }
            try {
                string json = File.ReadAllText(jsonPath);
                return JsonConvert.DeserializeObject<SyvarenLibraryRoot>(json)?.Families
                       ?? new List<SyvarenLibraryEntry>();
            }
            catch (Exception ex) {
                DesktopLog.Log($"FamilyLibraryCopier: Failed to read/parse JSON '{jsonPath}': {ex.Message}");
                return new List<SyvarenLibraryEntry>();
            }
        }

        private static void CopyAllFamilies(List<SyvarenLibraryEntry> entries) {
            if (entries == null || entries.Count == 0) {
                DesktopLog.Log("FamilyLibraryCopier: No family entries found in any JSON.");
                return;
            }
            DesktopLog.Log($"FamilyLibraryCopier: Processing {entries.Count} entr{(entries.Count == 1 ? "y" : "ies")}...");
            foreach (var entry in entries) {
                if (string.IsNullOrEmpty(entry.SourceFamily) ||
                    string.IsNullOrEmpty(entry.OutputDirectory) ||
                    string.IsNullOrEmpty(entry.OutputName)) {
                    DesktopLog.Log("FamilyLibraryCopier: Skipping entry — missing source_family, output_directory, or output_name.");
                    continue;
                }

                // SourceFamily is joined as given, with its own extension, while OutputName gets
                // ".rfa" appended; output_directory "D:\Lib" with output_name "Horn" gives
                // D:\Lib\Horn.rfa.
                string sourcePath = Path.Combine(SourceDirectory, entry.SourceFamily);
                string destPath = Path.Combine(entry.OutputDirectory, entry.OutputName + ".rfa");

                if (!File.Exists(sourcePath)) {
                    DesktopLog.Log($"FamilyLibraryCopier: WARNING — source not found: {sourcePath}");
                    continue;
                }
                // Existing files are never overwritten: of two entries sharing one destination,
                // the first copies and the second stops here.
                if (File.Exists(destPath)) {
                    DesktopLog.Log($"FamilyLibraryCopier: Skipping '{entry.OutputName}' — destination already exists.");
                    continue;
                }
                // A failing copy is only logged, and the loop goes on with the next entry.
                try {
                    Directory.CreateDirectory(entry.OutputDirectory);
                    File.Copy(sourcePath, destPath);
                    DesktopLog.Log($"FamilyLibraryCopier: Copied '{entry.SourceFamily}' → '{destPath}'");
                }
                catch (Exception ex) {
                    DesktopLog.Log($"FamilyLibraryCopier: Copy failed '{sourcePath}' → '{destPath}': {ex.Message}");
                }
            }
        }
    }
}
