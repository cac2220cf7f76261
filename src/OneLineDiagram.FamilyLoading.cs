/*
 * Loads detail-component families and their types into a Revit document, reads type names and
 * default types from separate graphic project files, places tags that copy another tag's leader
 * layout, links feeder segment instances to each other, and maps a one-line selection back to
 * model circuits. LoadFamily is the core: it first searches the document for a loaded detail
 * family by name and loads an .rfa file from the app-data path inside its own transaction only
 * when none is found. LoadGraphic passes it a family name read from an opened graphic project.
 * GetDefaultTypeFromFamily and LoadFamilySymbolList share cache_DefaultSymbolList and
 * cache_FamilySymbolList, keyed by graphic name. They close the graphic project after reading
 * unless OpenedGraphicProjectCache is set.
 */
#region Namespaces
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using ZallaNix.Customization;
using ZallaNix.Utilities.Extensions;
using Element = Autodesk.Revit.DB.Element;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Document = Autodesk.Revit.DB.Document;
using System.Collections;
using Autodesk.Revit.ApplicationServices;
using System.IO;
#endregion

namespace ZallaNix
{
    #region command
    public static partial class OneLineDiagram
    {
        /// <summary>
        /// CreateTag
        /// </summary>
        internal static Autodesk.Revit.DB.IndependentTag CreateTag(Document doc, ElementId idViewOneLine, Element eToTag, ElementId idTag, XYZ pLocation, IndependentTag settingsToTransfer)
        {
            // A missing or deleted element gives null instead of an exception, so every caller
            // must check the returned tag.
            if (eToTag == null || !eToTag.IsValidObject)
            {
                return null;
            }
            // With no template tag, the new tag gets no leader and horizontal orientation.
            bool bHasLeader = false;
            Autodesk.Revit.DB.TagOrientation tagOrientation = Autodesk.Revit.DB.TagOrientation.Horizontal;
            if (settingsToTransfer != null)
            {
                bHasLeader = settingsToTransfer.HasLeader;
                tagOrientation = settingsToTransfer.TagOrientation;
            }
            Autodesk.Revit.DB.IndependentTag tt;
            try
            {
                // The tag is created at the origin and moved to pLocation further down. Views that
                // refuse tagging, or elements that cannot be tagged, are logged and give null.
                tt = Autodesk.Revit.DB.IndependentTag.Create(doc, idViewOneLine, new Autodesk.Revit.DB.Reference(eToTag),
                                                                bHasLeader, Autodesk.Revit.DB.TagMode.TM_ADDBY_CATEGORY,
                                                                tagOrientation, new XYZ(0, 0, 0));
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException e) { DMCommand.LogHandledException("CreateTag", e, null); return null; } // Autodesk.Revit.Exceptions.ArgumentException : Tagging a family instance is not allowed in this view.
            catch (Autodesk.Revit.Exceptions.InvalidObjectException e) { DMCommand.LogHandledException("CreateTag", e, null); return null; } // Autodesk.Revit.Exceptions.InvalidObjectException : The element is invalid or cannot be tag

            try
            {
                // The tag is created with the category's default tag type, so the requested type
                // is applied afterwards. An id that is not a tag type is logged and gives null.
                tt.ChangeTypeId(idTag);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException e) { DMCommand.LogHandledException("ChangeTypeId", e, null); return null; } // Autodesk.Revit.Exceptions.ArgumentException : idTag is not a id for a IndependentTag type

            tt.TagHeadPosition = pLocation;

            if (settingsToTransfer != null)
            {
                // Leader points are moved by how far the head moved. For example, a template head
                // at (10,5,0) and pLocation (12,8,0) give offset (2,3,0), so a template elbow at
                // (11,4,0) becomes (13,7,0) on the new tag.
                XYZ offset = pLocation - settingsToTransfer.TagHeadPosition;

                // move leader points, keeping original offset
                if (settingsToTransfer.HasLeader)
                {
                    // Only the first tagged reference of each tag is read or written, so the
                    // template and the new tag are both treated as tagging a single element.
                    if (settingsToTransfer.HasLeaderElbow(settingsToTransfer.GetTaggedReferences().First()))
                    {
                        tt.SetLeaderElbow(tt.GetTaggedReferences().First(), settingsToTransfer.GetLeaderElbow(settingsToTransfer.GetTaggedReferences().First()) + offset);
                    }
                    // The leader end is copied only when the template's end is free. The new tag
                    // is switched to Free before SetLeaderEnd, matching the template.
                    if (settingsToTransfer.LeaderEndCondition == Autodesk.Revit.DB.LeaderEndCondition.Free)
                    {
                        tt.LeaderEndCondition = Autodesk.Revit.DB.LeaderEndCondition.Free;
                        tt.SetLeaderEnd(tt.GetTaggedReferences().First(), settingsToTransfer.GetLeaderEnd(settingsToTransfer.GetTaggedReferences().First()) + offset);
                    }
                }


            }

            return tt;
        }

        /// <summary>
        /// LoadFamily
        /// </summary>
        public static FamilySymbol LoadFamily(Document doc, string sFamilyName, string sSymbolName, string sWarning, bool bDisplayWarning, bool bUseCustomizationPath)
        {
            // The first pass looks through families already in the document, so no file is read
            // and no transaction is opened when the family is present.
            FilteredElementCollector fec = new FilteredElementCollector(doc);
            fec.OfClass(typeof(Autodesk.Revit.DB.Family));
            foreach (Element e in fec.ToElements())
            {
                Family f = e as Family;
                if (f == null || !f.IsValidObject)
                {
                    continue;
                }
                // Only families in the detail-component category, or in the one other category
                // compared here, can match. A same-named family in any other category is skipped.
                int myCategory = f.FamilyCategoryId.GetIntValue();
                if (myCategory != (int)BuiltInCategory.OST_DetailComponents && myCategory != -2005028)
                {
                    continue;
                }
                if (f.Name != sFamilyName)
                {
                    continue;
                }
                // A null or empty sSymbolName returns the family's first type. Otherwise
                // firstSymbol is overwritten on each type, so it ends as the last type seen. For
                // example, types A, B, C and a request for D leave C as the substitute.
                FamilySymbol firstSymbol = null;
                // If a matching family has no readable types, the loop goes on to other families
                // and then to loading the file.
                foreach (ElementId id in f.GetFamilySymbolIds())
                {
                    if (doc.GetElement(id) is FamilySymbol symbol)
                    {
                        if (string.IsNullOrEmpty(sSymbolName) || symbol.Name == sSymbolName)
                        {
                            return symbol;
                        }
                        firstSymbol = symbol;
                    }
                }
                // When the requested type is missing, a substitute type is returned. With
                // FixTypeAndLogError set, a substitute already cached for this family and name
                // wins; otherwise the current one is cached.
                if (firstSymbol != null)
                {
                    if (OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError)
                    {
                        if (OneLineDiagram.FamilyTypeErrorSingleton.Instance.FamilyTypeCache(f, sSymbolName, out FamilySymbol fs))
                        {
                            return fs;
                        }
                        OneLineDiagram.FamilyTypeErrorSingleton.Instance.AddFamilyTypeToCache(f, sSymbolName, firstSymbol);
                    }
                    return firstSymbol;
                }
            }

            // Reached only when no loaded family matched. A missing path gives null, after an
            // optional message naming the customization or install location that was searched.
            string sFamilyPath = FileVersioning.AppDataFilePath(doc, sFamilyName, ".rfa", bUseCustomizationPath);
            if (string.IsNullOrEmpty(sFamilyPath) || !File.Exists(sFamilyPath))
            {
                if (bDisplayWarning)
                {
                    if (bUseCustomizationPath)
                    {
                        DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\nCould not find file:\n    " + Path.Combine(UserOptions.CustomizationPath(), sFamilyName + ".rfa") + "." + sWarning);
                    }
                    else
                    {
                        DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\nCould not find file:\n    " + DMUtil.InstallFilePath(sFamilyName + ".rfa") + "." + sWarning);
                    }
                }
                return null;
            }
            // Starts its own Revit transaction, so this path needs doc to have no transaction
            // open.
            using (Transaction loadTransaction = new Transaction(doc, "Loaded family"))
            {
                loadTransaction.Start();
                bool loaded;
                Family f;
                try
                {
                    // Both a missing file and any other load exception roll the transaction back
                    // and give null. The warning shown depends on bDisplayWarning.
                    loaded = doc.LoadFamily(sFamilyPath, out f);
                }
                catch (Autodesk.Revit.Exceptions.FileNotFoundException)
                {
                    if (bDisplayWarning)
                    {
                        if (bUseCustomizationPath)
                        {
                            DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\nCould not find file:\n    " + Path.Combine(UserOptions.CustomizationPath(), sFamilyName + ".rfa") + "." + sWarning);
                        }
                        else
                        {
                            DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\nCould not find file:\n    " + DMUtil.InstallFilePath(sFamilyName + ".rfa") + "." + sWarning);
                        }
                    }
                    loadTransaction.RollBack();
                    return null;
                }
                catch (Exception e)
                {
                    if (bDisplayWarning)
                        DMCommand.HandleExceptionMessage("Error loading \"" + sFamilyName + "\" family." + sWarning, "LoadFamily", "LoadFamily", e, null);
                    loadTransaction.RollBack();
                    return null;
                }
                // When the load reports false or yields no valid family, the code falls through to
                // the rollback at the end.
                if (loaded && f != null && f.IsValidObject)
                {
                    // The observer is attached before Commit so failure messages raised while
                    // committing are collected. A commit that is not Committed, or a family left
                    // invalid, is logged with those messages and gives null.
                    var loadFailures = new OneLineDiagram.FailureObserver();
                    loadFailures.Attach(loadTransaction);
                    var loadStatus = loadTransaction.Commit();
                    if (loadStatus != TransactionStatus.Committed || !f.IsValidObject)
                    {
                        var loadDetails = new Segment.Model.Properties();
                        loadDetails["family_name"] = sFamilyName;
                        loadDetails["commit_status"] = loadStatus.ToString();
                        loadDetails["failures"] = string.Join(" | ", loadFailures.Messages);
                        DMCommand.LogHandledError("LoadFamily: Load Rolled Back", loadDetails);
                        if (bDisplayWarning)
                        {
                            DMUtil.MessageBox("Error loading family \"" + sFamilyName + "\". Revit did not keep the loaded family." + sWarning);
                        }
                        return null;
                    }
                    // The type search matches the first pass, so an empty sSymbolName returns the
                    // first type of the newly loaded family.
                    foreach (ElementId id in f.GetFamilySymbolIds())
                    {
                        if ((doc.GetElement(id) is FamilySymbol symbol))
                        {
                            if (string.IsNullOrEmpty(sSymbolName) || symbol.Name == sSymbolName)
                            {
                                return symbol;
                            }
                        }
                    }
                    // After loading, the substitute is the first readable type, not the last as in
                    // the first pass. Without FixTypeAndLogError, the family stays loaded because
                    // the transaction was committed, but null is returned.
                    if (OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError)
                    {
                        if (OneLineDiagram.FamilyTypeErrorSingleton.Instance.FamilyTypeCache(f, sSymbolName, out FamilySymbol fs))
                        {
                            return fs;
                        }
                        FamilySymbol firstSymbol = null;
                        foreach (ElementId id in f.GetFamilySymbolIds())
                        {
                            firstSymbol = (doc.GetElement(id) as FamilySymbol);
                            if (firstSymbol != null)
                            {
                                OneLineDiagram.FamilyTypeErrorSingleton.Instance.AddFamilyTypeToCache(f, sSymbolName, firstSymbol);
                                return firstSymbol;
                            }
                        }
                    }
                    if (bDisplayWarning)
                    {
                        DMUtil.MessageBox("Error loading \"" + sFamilyName + "\" family.\n\nCould not load type \"" + sSymbolName + "\"." + sWarning);
                    }
                    return null;
                }
                // Undoes a load that returned false or gave no valid family.
                loadTransaction.RollBack();
                if (bDisplayWarning)
                {
                    DMUtil.MessageBox("Error loading family \"" + sFamilyName + "\", type \"" + sSymbolName + "\"." + sWarning);
                }
                return null;
            }
        }

        /// <summary>
        /// LoadGraphic
        /// </summary>
        public static FamilySymbol LoadGraphic(Document docGraphic, string sGraphicName, Document doc,
                                                    string sSymbolName, bool bDisplayWarning,
                                                    out FamilyInstance fiGraphic)
        {
            // fiGraphic is always assigned; it stays null unless a detail instance is found in
            // docGraphic.
            fiGraphic = null;
            FamilySymbol graphic = null;
            // When docGraphic is given, its first detail-component instance decides the family
            // name and replaces sGraphicName. Without docGraphic, sGraphicName is used directly as
            // the family name.
            if (docGraphic != null && docGraphic.IsValidObject)
            {
                FilteredElementCollector fec = new FilteredElementCollector(docGraphic);
                fec.OfCategory(BuiltInCategory.OST_DetailComponents);
                fec.OfClass(typeof(FamilyInstance));
                // An empty collector or an invalid instance stops here, before any family load,
                // with an optional message naming the project path.
                if (fec.Count() == 0)
                {
                    if (bDisplayWarning)
                    {
                        DMUtil.MessageBox("Error reading project " + docGraphic.PathName + ".\n\nNo detail instances found in this project.");
                    }
                    return null;
                }
                Element e = fec.First();
                fiGraphic = e as FamilyInstance;
                if (fiGraphic == null || !fiGraphic.IsValidObject)
                {
                    if (bDisplayWarning)
                    {
                        DMUtil.MessageBox("Error reading project " + docGraphic.PathName + ".\n\nDetail instance in this project is corrupt.");
                    }
                    return null;
                }
                graphic = fiGraphic.Symbol;
                sGraphicName = graphic.Family.Name;
            }
            // The family is found or loaded from the customization path with no warning suffix.
            // The type is chosen by sSymbolName, not by the instance's own type.
            var graphic2 = LoadFamily(doc, sGraphicName, sSymbolName, "", bDisplayWarning, true);
            return graphic2;
        }

        /// <summary>
        /// RemoveQuotes
        /// </summary>
        public static string RemoveQuotes(string s)
        {
            // Empty strings are returned unchanged; a null string is not accepted, since Length is
            // read first.
            if (s.Length == 0)
                return s;
            // One pair of surrounding quotes is stripped, so "\"Panel A\"" becomes "Panel A".
            // Quotes inside the text, or on only one end, are kept.
            if (s.First() == '"' && s.Last() == '"')
            {
                s = s.Substring(1);
                s = s.Remove(s.Length - 1, 1);
            }
            return s;
        }

        /// <summary>
        /// GetDefaultTypeFromFamily
        /// </summary>
        public static string GetDefaultTypeFromFamily(string sGraphic, Document doc)
        {
            // A cache hit skips opening the project. This includes "" stored for graphics that
            // could not be read earlier.
            if (cache_DefaultSymbolList != null && cache_DefaultSymbolList.TryGetValue(sGraphic, out string sDefalutType))
            {
                return sDefalutType;
            }
            // Read before the open call. When a shared open-project cache exists, the opened
            // document is left open for reuse; otherwise it is closed after reading.
            bool keepDocumentOpen = OpenedGraphicProjectCache != null;
            Document docGraphic = OpenProjectFileCached(sGraphic, doc);
            string defaultSymbol = "";
            // An unreadable or missing project leaves the default as "".
            if (docGraphic != null && docGraphic.IsValidObject)
            {
                FilteredElementCollector fec = new FilteredElementCollector(docGraphic);
                fec.OfCategory(BuiltInCategory.OST_DetailComponents);
                fec.OfClass(typeof(FamilyInstance));
                if (fec.Count() != 0)
                {
                    Element e = fec.First();
                    FamilyInstance fiGraphic = e as FamilyInstance;
                    if (fiGraphic != null)
                    {
                        defaultSymbol = fiGraphic.Symbol.Name; // Last detail component in the .rfa file
                    }
                }
                if (!keepDocumentOpen)
                {
                    try
                    {
                        // This can throw an exception if C# thread is taken over by non-API calls (like user interface). 
                        // This happens when the user has a message box open and then clicks on Revit's main window.
                        docGraphic.Close(false);
                    }
                    catch
                    {
                    }
                }
            }
            // The result is stored even when empty and overwrites any earlier entry, so a failed
            // read is not retried while the cache exists.
            if (cache_DefaultSymbolList != null)
            {
                cache_DefaultSymbolList[sGraphic] = defaultSymbol;
            }
            return defaultSymbol;
        }

        /// <summary>
        /// LoadFamilySymbolList
        /// </summary>
        public static ObservableCollection<string> LoadFamilySymbolList(string sGraphic, Document doc)
        {
            // Returns the cached collection object itself, so all callers for one graphic name
            // share one instance.
            if (cache_FamilySymbolList != null && cache_FamilySymbolList.ContainsKey(sGraphic))
            {
                return cache_FamilySymbolList[sGraphic];
            }
            bool keepDocumentOpen = OpenedGraphicProjectCache != null;
            Document docGraphic = OpenProjectFileCached(sGraphic, doc); // Detail files can be huge, so we only read the family name from the detail file, then read it from the Revit family library. This is important for items like FusesBoxes.rvt which can be ~ 60 Mb
            // Falls back to the graphic name as the family name when the project cannot be opened
            // or holds no detail instance.
            string sFamilyName = sGraphic;
            string defaultSymbol = "";
            if (docGraphic != null && docGraphic.IsValidObject)
            {
                // The finally block closes the project even if reading the collector throws,
                // unless it is kept for the shared cache.
                try
                {
                    FilteredElementCollector fec = new FilteredElementCollector(docGraphic);
                    fec.OfCategory(BuiltInCategory.OST_DetailComponents);
                    fec.OfClass(typeof(FamilyInstance));
                    if (fec.Count() != 0)
                    {
                        Element e = fec.First();
                        FamilyInstance fiGraphic = e as FamilyInstance;
                        if (fiGraphic != null)
                        {
                            defaultSymbol = fiGraphic.Symbol.Name; // Last detail component in the .rfa file
                            sFamilyName = fiGraphic.Symbol.Family.Name;
                        }
                    }
                }
                finally
                {
                    if (!keepDocumentOpen)
                    {
                        try
                        {
                            // This can throw an exception if C# thread is taken over by non-API calls (like user interface). 
                            // This happens when the user has a message box open and then clicks on Revit's main window.
                            docGraphic.Close(false); // added (false) to fix error: Attempting to Save Project (not possible with ProjectType SharedProject in Autodesk.Revit.DB.Document.Close(Boolean)
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Type names are taken first from the family as already loaded in doc. The first
            // detail family with the right name wins, even if it has no types.
            bool found = false;
            List<string> ls = new List<string>();
            FilteredElementCollector fec1 = new FilteredElementCollector(doc);
            fec1.OfClass(typeof(Autodesk.Revit.DB.Family));
            foreach (Element e in fec1.ToElements())
            {
                Family f = e as Family;
                if (f == null)
                    continue;
                int myCategory = f.FamilyCategoryId.GetIntValue();
                if (myCategory != (int)BuiltInCategory.OST_DetailComponents && myCategory != -2005028)
                {
                    continue;
                }
                if (f.Name == sFamilyName)
                {
                    foreach (ElementId id in f.GetFamilySymbolIds())
                    {
                        Element eSymbol = doc.GetElement(id);
                        if (eSymbol is FamilySymbol fSymbol)
                        {
                            ls.Add(fSymbol.Name);
                        }
                    }
                    found = true;
                    break;
                }
            }
            // If the family has not been loaded yet, find the names of its symbols

            if (!found)
            {
                // Otherwise the family file itself is opened to read its type names without
                // loading it into doc, and it is always closed afterwards.
                Document docProject = OpenFamilyFile(sFamilyName, doc, false);
                if (docProject != null)
                {
                    try
                    {
                        foreach (FamilyType symbol in docProject.FamilyManager.Types)
                        {
                            if (symbol.Name != " ")  // Some families hold a hidden empty symbol " "; it is left out of the list to avoid confusing users.
                            {
                                ls.Add(symbol.Name);
                            }
                        }
                        found = true;
                    }
                    finally
                    {
                        try
                        {
                            // This can throw an exception if C# thread is taken over by non-API calls (like user interface). 
                            // This happens when the user has a message box open and then clicks on Revit's main window.
                            docProject.Close(false);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            if (!found)
            {
                ls.Clear();
            }
            // An empty result becomes a single placeholder: "None" when the graphic name is empty,
            // otherwise the graphic name itself. For example, graphic "Fuse" with no types found
            // gives ["Fuse"].
            if (ls.Count == 0)
            {
                if (sGraphic == "")
                {
                    ls.Add("None");
                }
                else
                {
                    ls.Add(sGraphic);
                }
            }
            // The comparer is created and disposed around the one sort call.
            using (DMUtil.NaturalComparer n = new DMUtil.NaturalComparer())
            {
                ls.Sort(n);
            }
            ObservableCollection<string> collection = new ObservableCollection<string>(ls);
            // The key was absent when the method began, so this Add inserts the entry for this
            // graphic.
            if (cache_FamilySymbolList != null)
            {
                cache_FamilySymbolList.Add(sGraphic, collection);
            }
            // Unlike GetDefaultTypeFromFamily, this stores the default only when it is non-empty
            // and never replaces an existing entry.
            if (cache_DefaultSymbolList != null && defaultSymbol != "" && !cache_DefaultSymbolList.ContainsKey(sGraphic))
            {
                cache_DefaultSymbolList.Add(sGraphic, defaultSymbol);
            }
            return collection;
        }

        /// <summary>
        /// OneLineDiagram.AddFeederLinkId(Element eSegment)
        /// </summary>
        public static void AddFeederLinkId(FamilyInstance feederSegment)
        {
            // Invalid or missing segments are ignored silently.
            if (feederSegment == null || !feederSegment.IsValidObject)
            {
                return;
            }
            DMElementInfo elemInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feederSegment);
            // The segment is appended to its feeder's instances, so it takes part in the mutual
            // linking.
            List<FamilyInstance> fiFeeder = FeederFromFeederSegment(feederSegment);
            fiFeeder.Add(feederSegment);
            AddFeederLinkIds(fiFeeder);
        }

        /// <summary>
        /// AddFeederLinkIds(List<Element> fiFeeder)
        /// </summary>
        public static void AddFeederLinkIds(List<FamilyInstance> feederSegmentInstances, bool doTransaction = true)
        {
            // Paired with ClockE at the end to time the whole method.
            Clocks.ClockS("AddFeederLinkIds");
            // Only leading invalid instances are removed, because the first instance's Document
            // opens the transaction; later invalid ones are skipped in the loop. The caller's list
            // is changed.
            while (feederSegmentInstances.Count > 0 && !feederSegmentInstances[0].IsValidObject)
            {
                feederSegmentInstances.RemoveAt(0);
            }
            if (feederSegmentInstances.Count > 0)
            {
                // With doTransaction false, the Transaction object is never started, so the caller
                // must already have a transaction open for the saves.
                using (Transaction trans = new Transaction(feederSegmentInstances[0].Document))
                {
                    if (doTransaction)
                    {
                        trans.Start("Linked feeder");
                    }
                    // Each valid instance is given the id of every other valid instance under
                    // "Link_Feeder". For segments A, B and C, A gets calls for B and C, B for A
                    // and C, and C for A and B. The work grows with the square of the count.
                    foreach (FamilyInstance fi in feederSegmentInstances)
                    {
                        if (fi.IsValidObject)
                        {
                            DMElementInfo fiElemInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(fi);
                            foreach (FamilyInstance fiAdd in feederSegmentInstances)
                            {
                                if (fiAdd.IsValidObject && fi.Id != fiAdd.Id)
                                {
                                    fiElemInfo.SetIdList("Link_Feeder", fiAdd.Id);
                                }
                            }
                            // Each instance's info is saved inside the open transaction, once per
                            // instance.
                            fiElemInfo.SaveDuringTransaction();
                        }
                    }
                    if (doTransaction)
                    {
                        trans.Commit();
                    }
                }
            }
            Clocks.ClockE("AddFeederLinkIds");
        }

        /// <summary>
        /// OneLineDiagram.GetCircuitFromOneLine(UIDocument uidoc, out ElectricalSystem es)
        /// </summary>
        public static bool GetCircuitFromOneLine(UIDocument uidoc, out ElectricalSystem es)
        {
            // es is non-null exactly when the method returns true; every false path leaves it
            // null.
            es = null;

            FamilyInstance fiDevice = null;
            FamilyInstance fiCircuitFLE = null;
            FamilyInstance fiCircuitEndFLE = null;
            SelectOneLineElement("Select circuit or device on a circuit:", uidoc, out fiDevice, out fiCircuitFLE, out fiCircuitEndFLE);
            if (fiDevice == null && fiCircuitFLE == null && fiCircuitEndFLE == null)
            {
                return false;
            }

            // Device clicked
            if (fiDevice != null)
            {
                // With no model device behind the one-line device, the circuit id stored on the
                // device's info under "PrimaryCircuit" is used instead.
                FamilyInstance fiModel = DeviceModelFromOneLine(fiDevice);
                if (fiModel == null)
                {
                    DMElementInfo elemInfo = ElementInfo.GetOneLineInstanceDeviceInfo(fiDevice);
                    ElementId idSystem = elemInfo.GetId("PrimaryCircuit");
                    Element eSystem = uidoc.Document.GetElement(idSystem);
                    es = eSystem as ElectricalSystem;
                    return es != null;
                }
                // Panels are rejected with a message, since only branch circuits and devices are
                // accepted.
                if (DistributionEquipment.IsPanel(fiModel))
                {
                    DMUtil.MessageBox("A panel was selected.\n\nSelect a device or branch circuit.");
                    return false;
                }
                MEPModel mepModel = fiModel.MEPModel;
                List<ElectricalSystem> loads = mepModel.GetElectricalSystems().ToList();
                // A device with no circuits returns false with no message.
                if (loads.Count == 1)
                {
                    es = loads[0];
                }
                else if (loads.Count > 1)
                {
                    // At most four circuits are offered. With six circuits, only loads[0] to
                    // loads[3] can be chosen; with two, the other two slots are "".
                    int maxStrings = Math.Min(loads.Count, 4);
                    string[] Strings = new string[4]; // Task dialog takes a max of 4 choices
                    Dictionary<string, ElectricalSystem> loadLookup = new Dictionary<string, ElectricalSystem>();
                    for (int i = 0; i < maxStrings; i++)
                    {
                        // Labels are the base equipment name, a dash and the circuit number. Two
                        // circuits with the same label keep only the later one in the lookup.
                        Strings[i] = loads[i].BaseEquipment.Name + "-" + loads[i].CircuitNumber;
                        loadLookup[Strings[i]] = loads[i];
                    }
                    for (int i = maxStrings; i < 4; i++)
                    {
                        Strings[i] = "";
                    }
                    // Moves empty Strings to end
                    using (DMUtil.NaturalComparer n = new DMUtil.NaturalComparer())
                    {
                        Array.Sort(Strings, n);
                    }
                    Strings = Strings.Where(s => s != "").Concat(Strings.Where(s => s == "")).ToArray();
                    // The result is read as 0 for cancel and otherwise as a 1-based index into the
                    // sorted labels. A chosen empty slot finds no entry, so false is returned.
                    int type = DMUtil.DoTaskDialog("Multiple Circuits on Device", "Select which circuit to use.",
                                            Strings[0], Strings[1], Strings[2], Strings[3], 1, true);
                    if (type == 0)
                    {
                        return false; // Dialog cancelled
                    }
                    else if (loadLookup.ContainsKey(Strings[type - 1]))
                    {
                        es = loadLookup[Strings[type - 1]];
                    }
                }
                return es != null;
            }

            // Circuit clicked - EverySegment
            if (fiCircuitFLE != null)
            {
                es = BranchCircuitModelFromOneLine(fiCircuitFLE);
            }

            // Circuit clicked - EndSegment
            if (fiCircuitEndFLE != null)
            {
                es = BranchCircuitModelFromOneLine(fiCircuitEndFLE);
            }

            // A segment that maps to no circuit shows a message and returns false.
            if (es == null)
            {
                DMUtil.MessageBox("Could not find a circuit for the selected element.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// OneLineDiagram.GetMultiCircuitFromOneLine(UIDocument uidoc, out List<ElectricalSystem> es_list)
        /// </summary>
        public static bool GetMultiCircuitFromOneLine(UIDocument uidoc, out List<ElectricalSystem> es_list)
        {
            // es_list stays null when selection fails or returns nothing, and is a list otherwise.
            es_list = null;
            // Duplicates are detected by the integer value of each circuit's element id, across
            // devices and both segment kinds.
            HashSet<int> hs = new HashSet<int>(); // Prevent adding the same circuit twice
            List<FamilyInstance> fiDeviceList = null;
            List<FamilyInstance> fiCircuitFLEList = null;
            List<FamilyInstance> fiCircuitEndFLEList = null;

            if (!SelectOneLineElements("Select circuit or device on a circuit:", uidoc, out fiDeviceList, out fiCircuitFLEList, out fiCircuitEndFLEList))
            {
                return false;
            }
            if (fiDeviceList == null && fiCircuitFLEList == null && fiCircuitEndFLEList == null)
            {
                return false;
            }

            es_list = new List<ElectricalSystem>();
            bool bHasPanel = false;
            // Device clicked
            if (fiDeviceList != null)
            {
                foreach (FamilyInstance fiDevice in fiDeviceList)
                {
                    FamilyInstance fiModel = DeviceModelFromOneLine(fiDevice);
                    if (fiModel == null) // Empty spare device
                    {
                        // EOL device with no circuit - we could find circuit using EOL location, but not worth doing more
                        DMElementInfo elemInfo = ElementInfo.GetElementInfoReadOnly(fiDevice);
                        // Only end-of-line spare devices read their stored circuit; other spare
                        // devices add nothing.
                        if (elemInfo.GetBool("bEOL"))
                        {
                            ElementId idSystem = elemInfo.GetId("PrimaryCircuit");
                            Element eSystem = uidoc.Document.GetElement(idSystem);
                            if (eSystem == null)
                            {
                                // EOL device with deleted circuit
                            }
                            else
                            {
                                ElectricalSystem es = eSystem as ElectricalSystem;
                                if (es == null) // Should only happen on corrupt drawings
                                {
                                    continue;
                                }
                                if (!hs.Contains(es.Id.GetIntValue()))
                                {
                                    es_list.Add(es);
                                    hs.Add(es.Id.GetIntValue());
                                }
                            }
                        }
                    }
                    else if (DistributionEquipment.IsPanel(fiModel))
                    {
                        // Panels add no circuits; the flag only changes the message shown when
                        // nothing is found.
                        bHasPanel = true;
                    }
                    else
                    {
                        MEPModel mepModel = fiModel.MEPModel;
                        IEnumerable<ElectricalSystem> loads = mepModel.GetElectricalSystems();
                        // Unlike the single-circuit method, every circuit on the device is added,
                        // with no dialog to choose.
                        foreach (ElectricalSystem l in loads)
                        {
                            if (!hs.Contains(l.Id.GetIntValue()))
                            {
                                es_list.Add(l);
                                hs.Add(l.Id.GetIntValue());
                            }
                        }
                    }
                }
            }
            // Circuit clicked - EverySegment
            if (fiCircuitFLEList != null)
            {
                foreach (FamilyInstance fi in fiCircuitFLEList)
                {
                    // Segments that map to no circuit are skipped instead of failing the whole
                    // selection.
                    ElectricalSystem es = BranchCircuitModelFromOneLine(fi);
                    if (es == null)
                    {
                        continue;
                    }
                    if (!hs.Contains(es.Id.GetIntValue()))
                    {
                        es_list.Add(es);
                        hs.Add(es.Id.GetIntValue());
                    }
                }
            }

            // Circuit clicked - EndSegment
            if (fiCircuitEndFLEList != null)
            {
                foreach (FamilyInstance fi in fiCircuitEndFLEList)
                {
                    ElectricalSystem es = BranchCircuitModelFromOneLine(fi);
                    if (es == null)
                    {
                        continue;
                    }
                    if (!hs.Contains(es.Id.GetIntValue()))
                    {
                        es_list.Add(es);
                        hs.Add(es.Id.GetIntValue());
                    }
                }
            }

            if (es_list == null || es_list.Count == 0)
            {
                // The panel message appears only when no circuits were found at all; a panel
                // alongside other valid picks is ignored.
                if (bHasPanel) // Give this warning because it will be confusing when they have selected a panel, but it gets no results
                {
                    DMUtil.MessageBox("A panel was selected.\n\nSelect a device or branch circuit.");
                    return false;
                }
                DMUtil.MessageBox("Could not find a circuit for the selected element.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// SegmentLength
        /// </summary>
        public static string SegmentLength
        {
            get
            {
                // Returns the same constant name on every read.
                return "SYVAREN_SegmentLength";
            }
        }

        /// <summary>
        /// SegmentVertical
        /// </summary>
        public static string SegmentVertical
        {
            get
            {
                // Returns the same constant name on every read.
                return "SYVAREN_SegmentVertical";
            }
        }

        /// <summary>
        /// CreateDeviceImpl
        /// </summary>
        public static void CreateDeviceImpl(ExternalCommandData commandData, string errorName)
        {
        }
    }

    #endregion
}
