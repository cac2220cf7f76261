/*
 * Keeps family types and connectors numbered with integer indexes stored in a family's element
 * info, and mirrors the type-name-to-index map into PerDocumentData. New type indexes come from
 * NextFamilyType, which combines a stored high-water mark with the largest "FT:" value.
 * CopyFamilyTypeValues uses RemapFamilyTypeKey to duplicate a type's stored values under a new
 * index. InitFamilyTypes numbers the types the first time a family is configured and reconciles
 * both stores on later runs; FamilyChanged records additions, removals and renames in
 * PerDocumentData alone, and UpdateFamilyTypes replaces the -1 placeholders it leaves and prunes
 * stale entries. The add, rename and delete helpers change the Revit type and its stored entries
 * in one transaction with Main.bDisabledDocumentChanged held true, then update PerDocumentData
 * after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using ZallaNix;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.Utilities.Shared
{
    public static class EditFamilyShared
    {
        /// <summary>
        /// When true, a type found twice while initializing family types is only logged
        /// instead of being reported in a message box.
        /// </summary>
        public static bool SuppressDuplicateTypeDialog = false;

        /// <summary>
        /// Reserved key holding the next free family type index. It does not start with "FT:",
        /// so it is never mistaken for an actual family type by the "FT:" scans below.
        /// </summary>
        private const string sNextFamilyTypeKey = "FamilyType:NextIndex";

        /// <summary>
        /// Reserves an index by taking the peeked value and storing one more as the high-water
        /// mark, so a second call returns a higher index even before any "FT:" entry holds the
        /// first. Example: the peek gives 4, the mark becomes 5 and 4 is returned; an immediate
        /// second call returns 5. Callers write the type's entries under the returned index
        /// themselves.
        /// </summary>
        public static int NextFamilyType(DMElementInfo infoFamily)
        {
            int ixFamilyType = PeekNextFamilyType(infoFamily);
            infoFamily.SetInt(sNextFamilyTypeKey, ixFamilyType + 1);
            return ixFamilyType;
        }

        /// <summary>
        /// Returns the next free family type index WITHOUT marking it consumed, by taking the max
        /// of the high-water mark and one plus the largest "FT:" value currently present.
        /// The result is never below 1.
        /// </summary>
        private static int PeekNextFamilyType(DMElementInfo infoFamily)
        {
            // Starting at 0 means a family with no "FT:" entries yields 1 below.
            int ixMaxUsedIndex = 0;
            Field fieldInts = infoFamily.schema.GetField("ints");
            IDictionary<string, int> toIntegers = infoFamily.table.Get<IDictionary<string, int>>(fieldInts);
            foreach (KeyValuePair<string, int> pair in toIntegers)
            {
                // Only ints whose key starts with "FT:" count, and their values are read as type
                // indexes; other ints, including the high-water key, cannot raise the result this
                // way.
                if (pair.Key.StartsWith("FT:"))
                {
                    ixMaxUsedIndex = Math.Max(ixMaxUsedIndex, pair.Value);
                }
            }

            int ixHighWaterMark = infoFamily.GetInt(sNextFamilyTypeKey);
            // Example: "FT:" values 1 and 3 with a mark of 2 give max(2, 4) = 4, while a mark of 6
            // gives 6, so indexes handed out earlier are not reissued after their entries were
            // removed. The final Max keeps the result at 1 or more when the mark reads as 0 or
            // less.
            int ixNext = Math.Max(ixHighWaterMark, ixMaxUsedIndex + 1);
            return Math.Max(ixNext, 1);
        }

        /// <summary>
        /// Builds the key that points the same "tail" of a family type's schema entry at a
        /// different index. Returns null when none of the known prefixes matches.
        /// </summary>
        private static string RemapFamilyTypeKey(string key, int oldIndex, int newIndex)
        {
            // Three key shapes are tried in order: "<old>::tail", then the fire-key prefix, then
            // the data-key prefix for the old index. The first match wins and only its prefix is
            // swapped. Example: old 3, new 7, key "3::Color" goes through IndexKey(7, "Color").
            // The "::" keeps index 3 from matching keys of index 13 or 30.
            string genericPrefix = oldIndex.ToString() + "::";
            // The length check requires a non-empty tail, so a key that is exactly "3::" falls
            // through to the other prefixes.
            if (key.Length > genericPrefix.Length && key.StartsWith(genericPrefix))
            {
                return DMElementInfo.IndexKey(newIndex, key.Substring(genericPrefix.Length));
            }

            string fireKeyPrefix = DMFamilyLoad.GetFireKeyPrefix(oldIndex);
            if (key.StartsWith(fireKeyPrefix))
            {
                return DMFamilyLoad.GetFireKeyPrefix(newIndex) + key.Substring(fireKeyPrefix.Length);
            }

            string dataKeyPrefix = DMFamilyLoad.GetDataKeyPrefix(oldIndex);
            if (key.StartsWith(dataKeyPrefix))
            {
                return DMFamilyLoad.GetDataKeyPrefix(newIndex) + key.Substring(dataKeyPrefix.Length);
            }

            // Null tells CopyFamilyTypeValues to skip the entry, so keys of other indexes and
            // unindexed keys are not copied.
            return null;
        }

        /// <summary>
        /// Copies every schema entry belonging to a family type from one index to another.
        /// The entries under the old index are left in place.
        ///
        /// Dictionaries are enumerated over a snapshot copy because mutating while iterating
        /// throws. "doubles" is read and written with UnitTypeId.Custom.
        /// </summary>
        private static void CopyFamilyTypeValues(DMElementInfo infoFamily, int oldIndex, int newIndex)
        {
            // The four dictionaries follow the same pattern: read the table value, add entries
            // under remapped keys, and set the whole dictionary back on the table.
            Field fieldStrings = infoFamily.schema.GetField("strings");
            IDictionary<string, string> toStrings = infoFamily.table.Get<IDictionary<string, string>>(fieldStrings);
            // An entry already present under the new key is overwritten by the source value, so
            // the new index ends up as a copy of the old one for every remapped key.
            foreach (KeyValuePair<string, string> pair in new Dictionary<string, string>(toStrings))
            {
                string newKey = RemapFamilyTypeKey(pair.Key, oldIndex, newIndex);
                if (newKey != null)
                {
                    toStrings[newKey] = pair.Value;
                }
            }
            infoFamily.table.Set(fieldStrings, toStrings);

            Field fieldInts = infoFamily.schema.GetField("ints");
            IDictionary<string, int> toInts = infoFamily.table.Get<IDictionary<string, int>>(fieldInts);
            foreach (KeyValuePair<string, int> pair in new Dictionary<string, int>(toInts))
            {
                string newKey = RemapFamilyTypeKey(pair.Key, oldIndex, newIndex);
                if (newKey != null)
                {
                    toInts[newKey] = pair.Value;
                }
            }
            infoFamily.table.Set(fieldInts, toInts);

            Field fieldDoubles = infoFamily.schema.GetField("doubles");
            IDictionary<string, double> toDoubles = infoFamily.table.Get<IDictionary<string, double>>(fieldDoubles, UnitTypeId.Custom);
            foreach (KeyValuePair<string, double> pair in new Dictionary<string, double>(toDoubles))
            {
                string newKey = RemapFamilyTypeKey(pair.Key, oldIndex, newIndex);
                if (newKey != null)
                {
                    toDoubles[newKey] = pair.Value;
                }
            }
            infoFamily.table.Set(fieldDoubles, toDoubles, UnitTypeId.Custom);

            Field fieldBools = infoFamily.schema.GetField("bools");
            IDictionary<string, bool> toBools = infoFamily.table.Get<IDictionary<string, bool>>(fieldBools);
            foreach (KeyValuePair<string, bool> pair in new Dictionary<string, bool>(toBools))
            {
                string newKey = RemapFamilyTypeKey(pair.Key, oldIndex, newIndex);
                if (newKey != null)
                {
                    toBools[newKey] = pair.Value;
                }
            }
            infoFamily.table.Set(fieldBools, toBools);
        }

        /// <summary>
        /// Returns one more than the largest value among ints whose key starts with "C:", or 1 when
        /// there are none. Example: values 2 and 5 give 6. Unlike NextFamilyType, nothing is
        /// stored, so two calls with no new "C:" entry in between return the same index.
        /// </summary>
        public static int NextFamilyConnector(DMElementInfo infoFamily)
        {
            int ixMaxConnector = 0;
            Field fieldInts = infoFamily.schema.GetField("ints");
            IDictionary<string, int> toIntegers = infoFamily.table.Get<IDictionary<string, int>>(fieldInts);
            foreach (var pair in toIntegers)
            {
                if (pair.Key.StartsWith("C:"))
                {
                    ixMaxConnector = Math.Max(ixMaxConnector, pair.Value);
                }
            }

            ixMaxConnector += 1;
            return ixMaxConnector;
        }

        /// <summary>
        /// Gives every described custom connector of a family document an index in the family's
        /// element info and keeps indexes that are already stored. Returns an empty string on every
        /// path, including when the document is not a family, has no element info or has no
        /// connectors.
        /// </summary>
        public static string InitFamilyConnectors(Document doc)
        {
            if (doc == null || !doc.IsFamilyDocument || doc.OwnerFamily == null)
                return "";

            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            if (infoFamily == null)
                return "";

            bool bLegacy;
            List<CustomConnectorLoad> families = CustomConnectorLoadHelper.GetFamilyConnectors(doc, out bLegacy);
            if (families == null || families.Count == 0)
                return "";

            bool bChanged = false;
            using (Transaction trans = new Transaction(doc, "InitFamilyConnectors"))
            {
                trans.Start();
                foreach (var connector in families)
                {
                    string desc = connector.Description;
                    // Connectors without a description are skipped because the description is the
                    // lookup key.
                    if (string.IsNullOrEmpty(desc))
                        continue;

                    int ixConnector;
                    // A missing entry and a stored 0 both count as unassigned. A nonzero index is
                    // kept, so rerunning only fills gaps.
                    if (!infoFamily.TryGetInt(ElementInfo.DMFamily.ConnectorName(desc), out ixConnector) || ixConnector == 0)
                    {
                        ixConnector = NextFamilyConnector(infoFamily);
                        // Both directions are stored: the index-keyed string gives back the
                        // description, and the name-keyed int gives the index.
                        infoFamily.SetString("FamilyConnector:" + ixConnector.ToString(), desc);
                        infoFamily.SetInt(ElementInfo.DMFamily.ConnectorName(desc), ixConnector);
                        bChanged = true;
                    }
                }

                trans.Commit();
            }

            // Save runs only when an index was assigned, after the transaction has committed.
            if (bChanged)
            {
                infoFamily.Save();
            }

            return "";
        }

        /// <summary>
        /// Collects the distinct families of the instances and skips null instances, symbols and
        /// families, so each family is opened and reloaded once even when many instances share it.
        /// Every family is processed even after one fails. The result is true only when all
        /// succeed, and true for an empty sequence.
        /// </summary>
        public static bool EnsureFamilyTypes(Document projectDoc, IEnumerable<FamilyInstance> instances)
        {
            HashSet<Family> families = new HashSet<Family>();
            foreach (FamilyInstance instance in instances)
            {
                if (instance == null)
                    continue;
                if (instance.Symbol == null)
                    continue;
                if (instance.Symbol.Family == null)
                    continue;
                families.Add(instance.Symbol.Family);
            }

            bool bOk = true;
            foreach (Family family in families)
            {
                if (!EnsureFamilyTypesForFamily(projectDoc, family))
                    bOk = false;
            }
            return bOk;
        }

        private static bool EnsureFamilyTypesForFamily(Document projectDoc, Family family)
        {
            // EditFamily opens a separate family document; a null result counts as failure.
            Document famDoc = projectDoc.EditFamily(family);
            if (famDoc == null)
                return false;

            bool bOk = false;
            // The group gathers the transactions that InitFamilyTypes starts. Assimilate merges
            // them into one undo step on success, and any exception rolls all of them back and
            // marks the family as failed.
            using (TransactionGroup transGroup = new TransactionGroup(famDoc, "Update DM Family Info"))
            {
                transGroup.Start();
                try
                {
                    InitFamilyTypes(famDoc);
                    transGroup.Assimilate();
                    bOk = true;
                }
                catch
                {
                    transGroup.RollBack();
                    bOk = false;
                }
            }

            if (bOk)
            {
                try
                {
                    // The edited family is loaded back into the project only when initialization
                    // succeeded, and an exception during the load turns the result false.
                    famDoc.LoadFamily(projectDoc, new ElementInfo.DMFamilyLoadOptions());
                }
                catch
                {
                    bOk = false;
                }
            }

            try
            {
                // The family document is closed without saving on every path, and an exception
                // while closing is ignored so it cannot change the result.
                famDoc.Close(false);
            }
            catch
            {
            }
            return bOk;
        }

        /// <summary>
        /// Assigns a stored index to every type of a family document and mirrors the name-to-index
        /// map into PerDocumentData. The first run numbers the types from 1 in FamilyManager order,
        /// and later runs only give indexes to types that have none. Always returns an empty
        /// string; a failure surfaces as an exception, which EnsureFamilyTypesForFamily uses to
        /// roll back.
        /// </summary>
        public static string InitFamilyTypes(Document doc)
        {
            bool bChanged = false;
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);

            PerDocumentData dataTypes;

            // if it's a new family, initialize the old family-level stored fixture parameters to per-family-type
            if (!infoFamily.GetBool("bFamilyTypesConfigured"))
            {
                bChanged = true;

                using (Transaction trans = new Transaction(doc, "InitFamilyTypes"))
                {
                    trans.Start();

                    // Example: three types get 1, 2 and 3, and the high-water mark stored below
                    // becomes 4.
                    int ixFamilyType = 1;
                    foreach (FamilyType famType in doc.FamilyManager.Types)
                    {
                        infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), famType.Name);
                        infoFamily.SetInt(ElementInfo.DMFamily.TypeName(famType.Name), ixFamilyType);
                        ixFamilyType++;
                    }

                    // Record the high-water mark for NextFamilyType (see PeekNextFamilyType).
                    infoFamily.SetInt(sNextFamilyTypeKey, ixFamilyType);

                    infoFamily.SetBool("bFamilyTypesConfigured", true);
                    ElementInfo.InitFamilyInfoPerType(doc.OwnerFamily, infoFamily);
                    trans.Commit();
                }
            }
            else
            {
                // if it's an old family, check for new types
                using (Transaction trans = new Transaction(doc, "InitFamilyTypes"))
                {
                    trans.Start();
                    foreach (FamilyType famType in doc.FamilyManager.Types)
                    {
                        int ixFamilyType = 0;
                        // Only types with no stored index receive one here. Existing indexes are
                        // kept even when two types share one; the loop below separates them.
                        if (!infoFamily.TryGetInt(ElementInfo.DMFamily.TypeName(famType.Name), out ixFamilyType))
                        {
                            if (ixFamilyType == 0)
                            {
                                ixFamilyType = NextFamilyType(infoFamily);
                            }

                            infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), famType.Name);
                            infoFamily.SetInt(ElementInfo.DMFamily.TypeName(famType.Name), ixFamilyType);
                            bChanged = true;
                        }
                    }
                    trans.Commit();
                }
            }

            // put the types in a per-document data file, for access from Add-Ins which cannot access ExtensibleStorage
            dataTypes = PerDocumentData.GetData(doc);

            // Each type falls into one of four cases against the PerDocumentData map: a new name
            // with a free index, a new name whose index is already taken, a known name with a
            // different index, or a known name with the same index.
            foreach (FamilyType famType in doc.FamilyManager.Types)
            {
                int ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(famType.Name));

                if (!dataTypes.FamilyTypes.ContainsKey(famType.Name))
                {
                    // When another type already holds this index, move this type onto a fresh
                    // index and copy its stored values with it, so the two types stop sharing data.
                    if (!dataTypes.FamilyTypes.ContainsValue(ixFamilyType))
                    {
                        dataTypes.FamilyTypes.Add(famType.Name, ixFamilyType);
                    }
                    else
                    {
                        // Example: types A and B are both stored as 2. A is added with 2, and B
                        // gets the next index, say 5. Every entry of index 2 is copied to 5, and
                        // the entries under 2 stay with A.
                        int ixNewType = NextFamilyType(infoFamily);
                        infoFamily.SetString("FamilyType:" + ixNewType.ToString(), famType.Name);
                        infoFamily.SetInt(ElementInfo.DMFamily.TypeName(famType.Name), ixNewType);
                        CopyFamilyTypeValues(infoFamily, ixFamilyType, ixNewType);
                        dataTypes.FamilyTypes.Add(famType.Name, ixNewType);
                        bChanged = true;
                    }
                }
                else if (dataTypes.FamilyTypes[famType.Name] != ixFamilyType)
                {
                    // The PerDocumentData index disagrees with the ElementInfo index; ElementInfo wins.
                    DesktopLog.Log($"EditFamilyShared: Correcting stale PerDocumentData index for type \"{famType.Name}\" in '{doc.Title}' (was {dataTypes.FamilyTypes[famType.Name]}, now {ixFamilyType}).");
                    dataTypes.FamilyTypes[famType.Name] = ixFamilyType;
                }
                else if (SuppressDuplicateTypeDialog)
                {
                    // A name already in the map with the same index as its element info entry
                    // reaches this branch or the next one and is treated as a type found twice.
                    DesktopLog.Log($"EditFamilyShared: Two instances of type \"{famType.Name}\" were found in '{doc.Title}'.");
                }
                else
                {
                    DMUtil.MessageBox("Error initializing family for FireBIM.",
                        "Two instances of type \"" + famType.Name + "\" were found.\n\nTry closing and reopening the family. If the error continues, contact DorleRa support.");
                }
            }

            // The PerDocumentData map is saved on every call, while the element info is saved only
            // when an index was assigned or moved.
            dataTypes.SaveData();

            if (bChanged)
            {
                infoFamily.Save();
            }
            return "";
        }

        /// <summary>
        /// DM families, which have been edited and saved by FireBIM
        /// </summary>
        /// <param name="doc"></param>
        public static void UpdateFamilyTypes(Document doc)
        {
            // Applies the outcome of FamilyChanged to the element info: it replaces placeholder
            // indexes, realigns index and name entries, and drops entries of types no longer in
            // the family from both stores. Returns at once when the owner family is missing or
            // invalid, or when its types were never configured.
            if (doc.OwnerFamily == null || !doc.OwnerFamily.IsValidObject)
                return;

            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            if (!infoFamily.GetBool("bFamilyTypesConfigured"))
                return;

            bool bDirty = false;
            PerDocumentData dataTypes = PerDocumentData.GetData(doc);

            // collect all type names in use in the family
            List<string> typesInUse = new List<string>();
            foreach (FamilyType famType in doc.FamilyManager.Types)
            {
                string stype = famType.Name;
                // Trailing whitespace is trimmed, so "Type A " and "Type A" become the same key,
                // and names made only of whitespace are skipped.
                stype = stype.TrimEnd((char[])null);
                if (stype != "")
                {
                    typesInUse.Add(stype);

                    int ixFamilyType;
                    // Types missing from the PerDocumentData map are not indexed here; only mapped
                    // names are examined.
                    if (dataTypes.FamilyTypes.TryGetValue(stype, out ixFamilyType))
                    {
                        // -1 is the placeholder that FamilyChanged stores for a type added without
                        // a matching removal.
                        if (ixFamilyType == -1)
                        {
                            // assign a proper index
                            ixFamilyType = NextFamilyType(infoFamily);
                            infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), stype);
                            infoFamily.SetInt(ElementInfo.DMFamily.TypeName(stype), ixFamilyType);
                            // Removing and then adding replaces the placeholder value under the
                            // same key.
                            dataTypes.FamilyTypes.Remove(stype);
                            dataTypes.FamilyTypes.Add(stype, ixFamilyType);
                            bDirty = true;
                        }
                        else
                        {
                            // the index should match the name
                            if (infoFamily.GetString("FamilyType:" + ixFamilyType.ToString()) != stype)
                            {
                                // The index from PerDocumentData is trusted, and both element info
                                // entries are rewritten to match it. bDirty is set only when a
                                // value actually differs.
                                infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), stype);
                                bDirty = true;
                            }
                            if (infoFamily.GetInt(ElementInfo.DMFamily.TypeName(stype)) != ixFamilyType)
                            {
                                infoFamily.SetInt(ElementInfo.DMFamily.TypeName(stype), ixFamilyType);
                                bDirty = true;
                            }
                        }
                    }
                }
            }

            // check if any old types we must clean
            List<string> removeList = new List<string>();
            // Names to drop are collected first and removed in a second loop rather than during
            // the enumeration.
            foreach (var pair in dataTypes.FamilyTypes)
            {
                if (!typesInUse.Contains(pair.Key))
                {
                    removeList.Add(pair.Key);
                }
            }
            foreach (var stype in removeList)
            {
                dataTypes.FamilyTypes.Remove(stype);
            }

            // check if any old types we must clean in element info
            HashSet<string> removedTypeNames = new HashSet<string>();
            // The set holds the keys of the types still in use. Every "FT:" int whose key is not
            // among them is removed below.
            foreach (string stype in typesInUse)
            {
                removedTypeNames.Add(ElementInfo.DMFamily.TypeName(stype));
            }

            var removedTypes = infoFamily.GetIntDictionary("FT:");
            foreach (var pair in removedTypes)
            {
                if (!removedTypeNames.Contains(pair.Key))
                {
                    infoFamily.RemoveInt(pair.Key);
                    bDirty = true;
                }
            }

            // As in InitFamilyTypes, PerDocumentData is saved every time and the element info only
            // when something changed.
            dataTypes.SaveData();

            if (bDirty)
            {
                infoFamily.Save("Saved family type changes for FireBIM");
            }
        }

        /// <summary>
        /// Records changes to the family's type list in PerDocumentData only and does not touch the
        /// element info. It detects one added name and one removed name per call; when several
        /// qualify, the last one found in enumeration order is used.
        /// </summary>
        public static void FamilyChanged(Family f)
        {
            Document doc = f.Document;

            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            if (!infoFamily.GetBool("bFamilyTypesConfigured"))
                return;

            PerDocumentData dataTypes = PerDocumentData.GetData(doc);

            // find a new type and an old type
            List<string> typesInUse = new List<string>();
            string stypeAdd = "";
            foreach (FamilyType famType in doc.FamilyManager.Types)
            {
                string stype = famType.Name;
                stype = stype.TrimEnd((char[])null);
                if (stype != "")
                {
                    typesInUse.Add(stype);
                    // A trimmed name that is missing from the map counts as added.
                    if (!dataTypes.FamilyTypes.ContainsKey(stype))
                    {
                        stypeAdd = stype;
                    }
                }
            }

            string stypeRemove = "";
            foreach (var pair in dataTypes.FamilyTypes)
            {
                if (!typesInUse.Contains(pair.Key))
                {
                    stypeRemove = pair.Key;
                }
            }

            // Finding both is read as a rename, and the new name takes over the old index.
            // Example: map {A:1, B:2} with types A and C gives C:2 and removes B, so C keeps B's
            // stored settings.
            if (stypeAdd != "" && stypeRemove != "")
            {
                dataTypes.FamilyTypes.Add(stypeAdd, dataTypes.FamilyTypes[stypeRemove]);
                dataTypes.FamilyTypes.Remove(stypeRemove);
                dataTypes.bFamilyTypesChanged = true;
            }
            else if (stypeAdd != "")
            {
                // A lone addition gets the placeholder -1, which UpdateFamilyTypes later replaces
                // with a real index.
                dataTypes.FamilyTypes.Add(stypeAdd, -1);
                dataTypes.bFamilyTypesChanged = true;
            }
            else if (stypeRemove != "")
            {
                // A lone removal drops only the name from the map; its element info entries are
                // not touched here.
                dataTypes.FamilyTypes.Remove(stypeRemove);
                dataTypes.bFamilyTypesChanged = true;
            }

            dataTypes.SaveData();
        }

        /// <summary>
        /// Gets whether the family has any valid type names for use as a blank family
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public static bool HasValidTypes(Document doc)
        {
            // Example: names "", "   " and "\t" are all skipped. The first name with a
            // non-whitespace character returns true, and a family with no such name returns false.
            foreach (FamilyType famType in doc.FamilyManager.Types)
            {
                string stype = famType.Name;
                if (stype == string.Empty)
                    continue;

                // use remove whitespace code, so even " \t\n" not allowed
                stype = stype.Replace(" ", ""); //hope that it's faster to special-case this case
                stype = new string(stype.Where(c => !Char.IsWhiteSpace(c)).ToArray());
                if (stype == "")
                    continue;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks whether the family has a single type that would open as "blank" (an empty name or
        /// a name matching the family name). If so, asks for the name of a new type, adds it, copies
        /// the FireBIM settings of a configured type to it, and updates PerDocumentData.FamilyTypes.
        /// </summary>
        /// <param name="doc"></param>
        /// <returns>True to proceed (not affected, or a new type was added); false to cancel.</returns>
        public static bool EnsureFamilyNotSingleMatchingType(Document doc)
        {
            if (doc == null || !doc.IsFamilyDocument)
                return true;

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
                return true;

            string familyName = ResolveFamilyName(doc);

            // Find a type whose name makes Revit open the family "blank": an empty name (or
            // whitespace), or a name equal to the family name.
            List<FamilyType> allTypes = new List<FamilyType>();
            foreach (FamilyType ft in fm.Types) allTypes.Add(ft);

            bool isSingleMatching = false;
            string existingTypeName = "";

            // Only two shapes qualify. One is exactly one type whose name is blank or equals the
            // family name, ignoring case. The other is no types with a blank current type. A blank
            // name is replaced by the family name so that the dialog and the checks below have a
            // name to compare against.
            if (allTypes.Count == 1)
            {
                string n = allTypes[0].Name ?? "";
                bool emptyOrWhitespace = string.IsNullOrWhiteSpace(n);
                bool matchesFamilyName = !string.IsNullOrEmpty(familyName)
                                         && string.Equals(n, familyName, StringComparison.OrdinalIgnoreCase);
                if (emptyOrWhitespace || matchesFamilyName)
                {
                    isSingleMatching = true;
                    existingTypeName = emptyOrWhitespace ? familyName : n;
                }
            }
            else if (allTypes.Count == 0 && fm.CurrentType != null && string.IsNullOrWhiteSpace(fm.CurrentType.Name))
            {
                // Rare degenerate shape: no types at all yet a current type with an empty name.
                isSingleMatching = true;
                existingTypeName = familyName;
            }

            // Any other shape, including several types, needs no change and lets the caller
            // proceed.
            if (!isSingleMatching)
                return true;

            // Prepare the source type's settings (to copy to the new type); may be none.
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            // The source is the lowest configured "FamilyType:" index. When there is none, the
            // existing type's stored index is used, or -1 when that is missing too; in that case
            // the new type gets no copied values.
            List<int> typeIndexes = GetConfiguredTypeIndexes(infoFamily);
            int ixSourceType = typeIndexes.Count > 0 ? typeIndexes[0] : -1;
            if (ixSourceType <= 0)
            {
                // Fall back to the stored name's index.
                if (!string.IsNullOrWhiteSpace(existingTypeName))
                {
                    ixSourceType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(existingTypeName), -1);
                }
            }

            string dialogText =
                  "Family Name: " + familyName + "\n\n"
                + "This family has a single type whose name matches the family name. When it is opened from a project, Revit reports the type as blank and any FireBIM information on it is eventually lost.\n\n"
                + "To prevent this, a new family type will be added (with the same FireBIM settings copied onto it). The existing type is left unchanged.\n\n"
                + "Enter a name for the new type. It must be different from the family name and the existing type.";

            // Offer the family name and the existing type name as selectable suggestions.
            List<string> selectableNames = new List<string>();
            // Suggestions are de-duplicated ignoring case, so when the single type is named after
            // the family only one entry appears.
            if (!string.IsNullOrWhiteSpace(familyName)) selectableNames.Add(familyName);
            if (!string.IsNullOrWhiteSpace(existingTypeName)
                && !selectableNames.Any(d => string.Equals(d, existingTypeName, StringComparison.OrdinalIgnoreCase)))
                selectableNames.Add(existingTypeName);

            ZallaNix.UIForm.RenameView dlg =
                new ZallaNix.UIForm.RenameView("Add Family Type", "", selectableNames, dialogText, "", null, null);
            bool? dialogResult = dlg.ShowDialog();
            // Closing or cancelling the dialog returns false, which the caller treats as cancel.
            if (dialogResult != true)
                return false;

            // The entered name is trimmed. An empty name, or one equal to the family name or the
            // existing type name ignoring case, also cancels, and nothing is changed.
            string newTypeName = (dlg.DataContext as ZallaNix.UIForm.RenameViewModel)?.TextName?.Trim() ?? "";
            if (string.IsNullOrEmpty(newTypeName))
                return false;
            if (string.Equals(newTypeName, familyName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(newTypeName, existingTypeName, StringComparison.OrdinalIgnoreCase))
                return false;

            // The index is reserved before the transaction starts, since NextFamilyType writes the
            // new high-water mark into the element info.
            int ixNewType = NextFamilyType(infoFamily);

            // The flag is held true for the edit and restored to its previous value in finally, so
            // an exception inside the transaction does not leave it set.
            bool prevDCF = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try
            {
                using (Transaction trans = new Transaction(doc, "Add family type"))
                {
                    trans.Start();
                    fm.NewType(newTypeName);
                    infoFamily.SetString("FamilyType:" + ixNewType.ToString(), newTypeName);
                    infoFamily.SetInt(ElementInfo.DMFamily.TypeName(newTypeName), ixNewType);
                    if (ixSourceType > 0)
                    {
                        CopyFamilyTypeValues(infoFamily, ixSourceType, ixNewType);
                    }
                    // The element info is saved inside the same transaction as the new type, so
                    // both are committed together.
                    infoFamily.SaveDuringTransaction();
                    trans.Commit();
                }
            }
            finally
            {
                Main.bDisabledDocumentChanged = prevDCF;
            }

            // PerDocumentData is updated only after the commit, and the indexer assignment adds
            // the name or overwrites it.
            PerDocumentData dataTypes = PerDocumentData.GetData(doc);
            dataTypes.FamilyTypes[newTypeName] = ixNewType;
            dataTypes.SaveData();
            return true;
        }

        /// <summary>
        /// Returns the distinct, positive type indexes stored under "FamilyType:" keys, sorted.
        /// </summary>
        private static List<int> GetConfiguredTypeIndexes(DMElementInfo infoFamily)
        {
            // Example: keys "FamilyType:3", "FamilyType:1", "FamilyType:03", "FamilyType:3x" and
            // "FamilyType:0" give [1, 3]. Non-numeric tails and values of 0 or less are skipped,
            // the repeated 3 is ignored, and sorting makes index [0] the lowest.
            List<int> typeIndexes = new List<int>();
            Field fieldStrings = infoFamily.schema.GetField("strings");
            IDictionary<string, string> toStrings = infoFamily.table.Get<IDictionary<string, string>>(fieldStrings);
            foreach (KeyValuePair<string, string> pair in toStrings)
            {
                int ixFamilyType;
                if (pair.Key.StartsWith("FamilyType:")
                    && int.TryParse(pair.Key.Substring("FamilyType:".Length), out ixFamilyType)
                    && ixFamilyType > 0
                    && !typeIndexes.Contains(ixFamilyType))
                {
                    typeIndexes.Add(ixFamilyType);
                }
            }
            typeIndexes.Sort();
            return typeIndexes;
        }

        /// <summary>
        /// Adds a family type (optionally based on copyFrom), gives it a fresh index and copies the
        /// settings of the source type to it when the family is configured.
        /// </summary>
        /// <returns>The index of the new type, or 0 when the family is not configured.</returns>
        public static int AddFamilyType(Document doc, string newTypeName, FamilyType copyFrom, out bool copiedSettings, out string settingsSource)
        {
            // The out values are set first, so every early return reports no copied settings and
            // the source "none".
            copiedSettings = false;
            settingsSource = "none";
            if (doc == null || !doc.IsFamilyDocument)
                return 0;

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
                return 0;

            DMElementInfo infoFamily = null;
            bool bConfigured = false;
            // Lookup failures are caught and treated as an unconfigured family, so the type is
            // still added, only without stored settings.
            try
            {
                infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                bConfigured = infoFamily != null && infoFamily.GetBool("bFamilyTypesConfigured");
            }
            catch
            {
                bConfigured = false;
            }

            int ixSourceType = 0;
            if (bConfigured && copyFrom != null)
            {
                string sourceName = "";
                try
                {
                    sourceName = (copyFrom.Name ?? "").TrimEnd((char[])null);
                }
                catch
                {
                }

                if (sourceName != "")
                {
                    // A named source maps to its stored index. A missing entry reads as -1 and
                    // becomes 0, meaning there is nothing to copy.
                    ixSourceType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(sourceName), -1);
                    if (ixSourceType < 0)
                        ixSourceType = 0;
                }
                else
                {
                    // A source with a blank name falls back to the lowest configured index.
                    List<int> typeIndexes = GetConfiguredTypeIndexes(infoFamily);
                    ixSourceType = typeIndexes.Count > 0 ? typeIndexes[0] : 0;
                }
            }

            // settingsSource stays "none" without copyFrom. Otherwise it is "familyLevel" when the
            // family is not configured, "copied" when a source index was found, and
            // "sourceUnmapped" when none was. copiedSettings turns true only once the copy has
            // run.
            if (copyFrom != null)
                settingsSource = !bConfigured ? "familyLevel" : ixSourceType > 0 ? "copied" : "sourceUnmapped";

            // An unconfigured family consumes no index, and the method returns 0 for it.
            int ixNewType = bConfigured ? NextFamilyType(infoFamily) : 0;

            bool prevDCF = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try
            {
                using (Transaction trans = new Transaction(doc, "Add family type"))
                {
                    trans.Start();
                    // copyFrom is made the current type before NewType, so the new type is created
                    // from that type.
                    if (copyFrom != null)
                        fm.CurrentType = copyFrom;
                    fm.NewType(newTypeName);
                    if (bConfigured)
                    {
                        infoFamily.SetString("FamilyType:" + ixNewType.ToString(), newTypeName);
                        infoFamily.SetInt(ElementInfo.DMFamily.TypeName(newTypeName), ixNewType);
                        if (ixSourceType > 0)
                        {
                            CopyFamilyTypeValues(infoFamily, ixSourceType, ixNewType);
                            copiedSettings = true;
                        }
                        infoFamily.SaveDuringTransaction();
                    }
                    trans.Commit();
                }
            }
            finally
            {
                Main.bDisabledDocumentChanged = prevDCF;
            }

            // The PerDocumentData map is updated only for configured families, after the commit.
            if (bConfigured)
                RegisterInPerDocumentData(doc, null, newTypeName, ixNewType);
            return ixNewType;
        }

        private static void RegisterInPerDocumentData(Document doc, string removeName, string addName, int ixFamilyType)
        {
            PerDocumentData dataTypes = PerDocumentData.GetData(doc);
            // A missing or empty map is left alone, so this only edits a map that already has
            // entries.
            if (dataTypes == null || dataTypes.FamilyTypes.Count == 0)
                return;

            // Removal runs before addition, so passing the same name for both keeps it with the
            // new index. A non-positive index only removes, as in a rename of an unindexed type.
            if (!string.IsNullOrEmpty(removeName))
                dataTypes.FamilyTypes.Remove(removeName);
            if (!string.IsNullOrEmpty(addName) && ixFamilyType > 0)
                dataTypes.FamilyTypes[addName] = ixFamilyType;
            dataTypes.SaveData();
        }

        /// <summary>
        /// Renames a family type and moves its stored index to the new name.
        /// </summary>
        /// <returns>True when stored settings followed the rename.</returns>
        public static bool RenameFamilyType(Document doc, FamilyType type, string newTypeName)
        {
            if (doc == null || !doc.IsFamilyDocument || type == null)
                return false;

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
                return false;

            string oldTypeName = "";
            try
            {
                // The old name is trimmed like the keys written by FamilyChanged and
                // UpdateFamilyTypes. A failure reading it leaves the name empty, so no stored
                // entries are moved.
                oldTypeName = (type.Name ?? "").TrimEnd((char[])null);
            }
            catch
            {
            }

            DMElementInfo infoFamily = null;
            bool bConfigured = false;
            try
            {
                infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                bConfigured = infoFamily != null && infoFamily.GetBool("bFamilyTypesConfigured");
            }
            catch
            {
                bConfigured = false;
            }

            int ixFamilyType = 0;
            // A missing entry reads as -1, so only a positive stored index moves to the new name.
            if (bConfigured && oldTypeName != "")
                ixFamilyType = infoFamily.GetInt(ElementInfo.DMFamily.TypeName(oldTypeName), -1);

            bool bRemapped = false;
            bool prevDCF = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try
            {
                using (Transaction trans = new Transaction(doc, "Rename family type"))
                {
                    trans.Start();
                    fm.CurrentType = type;
                    // RenameCurrentType acts on the current type, which is why type is made
                    // current first in the same transaction.
                    fm.RenameCurrentType(newTypeName);
                    if (ixFamilyType > 0)
                    {
                        // The name-keyed int moves to the new name and the index-keyed string is
                        // rewritten, so both lookups stay consistent.
                        infoFamily.RemoveInt(ElementInfo.DMFamily.TypeName(oldTypeName));
                        infoFamily.SetInt(ElementInfo.DMFamily.TypeName(newTypeName), ixFamilyType);
                        infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), newTypeName);
                        infoFamily.SaveDuringTransaction();
                        bRemapped = true;
                    }
                    trans.Commit();
                }
            }
            finally
            {
                Main.bDisabledDocumentChanged = prevDCF;
            }

            // For a configured family the old name is dropped from PerDocumentData, and the new
            // name is added only when ixFamilyType is positive.
            if (bConfigured)
                RegisterInPerDocumentData(doc, oldTypeName, newTypeName, ixFamilyType);
            return bRemapped;
        }

        /// <summary>
        /// Moves the stored index of a type renamed in a project to its new name. Must be called
        /// inside an open transaction.
        /// </summary>
        public static bool RemapProjectTypeName(FamilySymbol fs, string oldName, string newName, out bool hadSettings)
        {
            // Checks run in order, and the first failure returns false: missing arguments, no
            // family, unreadable element info, or no positive stored index for oldName.
            // hadSettings turns true once a positive index is found, so false with hadSettings
            // true means stored settings exist but the family could not be edited.
            hadSettings = false;
            if (fs == null || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
                return false;

            Family family = fs.Family;
            if (family == null)
                return false;

            DMElementInfo infoFamily;
            try
            {
                infoFamily = ElementInfo.GetFamilyInfo(family);
            }
            catch
            {
                return false;
            }
            if (infoFamily == null)
                return false;

            int ixFamilyType;
            if (!infoFamily.TryGetInt(ElementInfo.DMFamily.TypeName(oldName), out ixFamilyType) || ixFamilyType <= 0)
                return false;

            hadSettings = true;
            if (!DmExtensions.IsEditable(family))
                return false;

            // No transaction is started here; SaveDuringTransaction relies on the one the caller
            // has open.
            infoFamily.RemoveInt(ElementInfo.DMFamily.TypeName(oldName));
            infoFamily.SetInt(ElementInfo.DMFamily.TypeName(newName), ixFamilyType);
            infoFamily.SetString("FamilyType:" + ixFamilyType.ToString(), newName);
            infoFamily.SaveDuringTransaction();
            return true;
        }

        /// <summary>
        /// Deletes a family type and removes its stored index.
        /// </summary>
        public static void DeleteFamilyType(Document doc, FamilyType type)
        {
            if (doc == null || !doc.IsFamilyDocument || type == null)
                return;

            FamilyManager fm = doc.FamilyManager;
            if (fm == null)
                return;

            string typeName = "";
            try
            {
                // A name that cannot be read leaves typeName empty, which skips all cleanup of
                // stored entries below.
                typeName = (type.Name ?? "").TrimEnd((char[])null);
            }
            catch
            {
            }

            DMElementInfo infoFamily = null;
            bool bConfigured = false;
            try
            {
                infoFamily = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                bConfigured = infoFamily != null && infoFamily.GetBool("bFamilyTypesConfigured");
            }
            catch
            {
                bConfigured = false;
            }

            bool prevDCF = Main.bDisabledDocumentChanged;
            Main.bDisabledDocumentChanged = true;
            try
            {
                using (Transaction trans = new Transaction(doc, "Delete family type"))
                {
                    trans.Start();
                    // DeleteCurrentType removes the current type, so type is made current first.
                    fm.CurrentType = type;
                    fm.DeleteCurrentType();
                    if (bConfigured && typeName != "")
                    {
                        // Only the name-keyed int is removed; the "FamilyType:n" string for the
                        // index is not touched.
                        infoFamily.RemoveInt(ElementInfo.DMFamily.TypeName(typeName));
                        infoFamily.SaveDuringTransaction();
                    }
                    trans.Commit();
                }
            }
            finally
            {
                Main.bDisabledDocumentChanged = prevDCF;
            }

            // The name is removed from PerDocumentData after the commit; passing null and 0 means
            // nothing is added.
            if (bConfigured && typeName != "")
                RegisterInPerDocumentData(doc, typeName, null, 0);
        }

        /// <summary>
        /// Gets the family name from the owner family, else the document path, else the title.
        /// </summary>
        public static string ResolveFamilyName(Document doc)
        {
            // Example: an owner family named "Door" returns "Door". Without an owner family name,
            // a path ending in "Door.rfa" gives "Door". The title is the last fallback, and an
            // empty string means none of them is available.
            string familyName = doc.OwnerFamily?.Name;
            if (!string.IsNullOrEmpty(familyName))
                return familyName;
            if (!string.IsNullOrEmpty(doc.PathName))
                return System.IO.Path.GetFileNameWithoutExtension(doc.PathName);
            if (!string.IsNullOrEmpty(doc.Title))
                return System.IO.Path.GetFileNameWithoutExtension(doc.Title);
            return "";
        }
    }
}
