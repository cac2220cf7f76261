/*
 * Classifies electrical equipment as fire alarm panels, finds the circuits that feed each panel
 * and the panels and one-line devices it feeds, and writes computed circuit data and alarm and
 * standby load totals back into the model. A set of static dictionaries serves as a per-element-id
 * cache for IsFirePanel, FindFeeders and the two name comparers; the dictionaries exist only while
 * a Caches instance is alive and are shared by every caller until the last one is disposed.
 * Commands turn the current selection or view into panel ids, then open a dialog or rebuild a
 * schedule inside one transaction group. The Connect overloads create or move circuits, each in
 * its own transaction, so callers must not already have one open. UpdatePanelParameters adds the
 * panel's own loads from GetLoads to the device loads from GetDeviceLoadsOnPanel and stores the
 * two totals on the panel.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using System.Linq;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using ZallaNix.Utilities.Shared;
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI.Selection;
using static ZallaNix.GenerateSingleLine.GenerateSettings;
using InvalidOperationException = Autodesk.Revit.Exceptions.InvalidOperationException;
using OperationCanceledException = Autodesk.Revit.Exceptions.OperationCanceledException;

namespace ZallaNix
{
    /// <summary>
    /// Every member is static. The only shared state is the cache dictionaries and the count of
    /// live Caches instances, so results computed during one command can be read by any other code
    /// that runs inside the same scope.
    /// </summary>
    class DistributionEquipment
    {
        /// <summary>
        /// These static caches are keyed by element id value and are only valid inside a Caches
        /// scope. Edits to the model during that scope are not reflected in cached answers.
        /// </summary>
        public static Dictionary<int, bool> IsFirePanelCache;
        /// <summary>
        /// Holds the display flag for each panel id, filled by ComparePanelNames. Every value
        /// stored here is true, so a cache hit and a miss give the same answer.
        /// </summary>
        public static Dictionary<int, bool> comparePanelNamesDisplayCache;
        /// <summary>
        /// Holds the start slot of each panel's first feeder, with 0 when the panel has no feeder.
        /// ComparePanelNames and ComparePanelNamesForDisplay both read and fill it, so each panel's
        /// feeders are walked at most once per scope.
        /// </summary>
        public static Dictionary<int, int> comparePanelNamesCircuitNumberCache;
        /// <summary>
        /// Allocated only when the first Caches of a scope is built with cachePanelInfo true.
        /// Otherwise it stays null until that scope ends, even if a nested Caches asks for it.
        /// </summary>
        public static Dictionary<int, DMElementInfo> panelInfoCache;
        /// <summary>
        /// Holds FindFeeders results by panel id. A cache hit returns the stored list object
        /// itself, so every caller in the scope shares that instance and must not change it.
        /// </summary>
        public static Dictionary<int, List<ElectricalSystem>> feederCache;
        /// <summary>
        /// Keyed by a pair of int values. It is allocated and released together with the other
        /// caches.
        /// </summary>
        public static Dictionary<Tuple<int, int>, string> deviceDescriptionCache;
        /// <summary>
        /// A using block over a Caches instance marks the span in which the static dictionaries
        /// exist. Because the dictionaries are static, one scope serves every caller in the
        /// process, not just the code that created it.
        /// </summary>
        public class Caches : IDisposable
        {
            /// <summary>
            /// Caches are reference counted: only the first live instance allocates the
            /// dictionaries, so nested using blocks share one set. cachePanelInfo only matters for
            /// that first instance.
            /// </summary>
            public Caches(bool cachePanelInfo)
            {
                // The count is raised before the test, so only the instance that moves it from 0
                // to 1 allocates. Example: an outer using makes the count 1 and creates the
                // dictionaries; an inner using makes it 2 and reuses them as they are.
                iCacheCount++;

                if(iCacheCount == 1)
                {
                    IsFirePanelCache = new Dictionary<int, bool>();
                    comparePanelNamesDisplayCache = new Dictionary<int, bool>();
                    comparePanelNamesCircuitNumberCache = new Dictionary<int, int>();
                    // Because this flag is read only by the allocating instance, panelInfoCache
                    // stays null for the whole scope when the outer Caches passed false, whatever
                    // any nested one passes.
                    if(cachePanelInfo)
                    {
                        panelInfoCache = new Dictionary<int, DMElementInfo>();
                    }
                    feederCache = new Dictionary<int, List<ElectricalSystem>>();
                    deviceDescriptionCache = new Dictionary<Tuple<int, int>, string>();
                }
            }
            /// <summary>
            /// The dictionaries are dropped only when the last live instance is disposed. While no
            /// Caches is alive every cache is null and each lookup recomputes without storing.
            /// </summary>
            public void Dispose()
            {
                // Example with two nested scopes: the inner Dispose takes the count from 2 to 1
                // and leaves every dictionary in place, and the outer Dispose takes it to 0 and
                // clears them all.
                iCacheCount--;

                // The count is clamped to zero so an extra Dispose cannot leave it negative, which
                // would stop the next constructor from allocating.
                if (iCacheCount <= 0)
                {
                    iCacheCount = 0;
                    IsFirePanelCache = null;
                    comparePanelNamesDisplayCache = null;
                    comparePanelNamesCircuitNumberCache = null;
                    panelInfoCache = null;
                    feederCache = null;
                    deviceDescriptionCache = null;
                }
            }

        }
        /// <summary>
        /// Number of Caches instances that have been constructed and not yet disposed. The
        /// dictionaries are allocated when it goes from 0 to 1 and cleared when it returns to 0.
        /// </summary>
        private static int iCacheCount;
        /// <summary>
        /// Runs the same test as IsFirePanel with the shared cache. The panel schedule and
        /// selection lookups in GetSelectedPanel call it under this name.
        /// </summary>
        public static bool IsPanel(FamilyInstance equipmentToCheck)
        {
            return IsFirePanel(equipmentToCheck, IsFirePanelCache);
        }
        /// <summary>
        /// A root panel is a fire panel that is not fed from another fire panel. Circuits whose
        /// base equipment is the panel itself do not lock it out.
        /// </summary>
        public static List<FamilyInstance> FindRootPanels(Document doc, bool bSort, bool bForDisplay = false)
        {
            // Gathers every family instance in the electrical equipment category. The fire panel
            // test below narrows the set, and the upstream check then leaves only the roots.
            FilteredElementCollector fec = new FilteredElementCollector(doc);
            fec.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
            fec.OfClass(typeof(FamilyInstance));
            List<FamilyInstance> fecPanels = new List<FamilyInstance>();
            // ToElements returns Element, and the foreach casts each one to FamilyInstance. The
            // class filter above ensures that every element can be cast.
            foreach (FamilyInstance equip in fec.ToElements())
            {
                if (IsFirePanel(equip))
                {
                    // IsFirePanel already returns false for null. Equipment that has no MEP model
                    // is dropped here even when it passed that test, because it has no circuits to
                    // examine.
                    if (equip != null && equip.MEPModel != null)
                    {
                        bool bLockedOut = false;
                        // GetElectricalSystems covers the circuits the equipment belongs to, so it
                        // may include circuits based at the panel itself. The id test below keeps
                        // those from locking the panel out.
                        foreach (ElectricalSystem es in equip.MEPModel.GetElectricalSystems())
                        {
                            FamilyInstance upstream = es.BaseEquipment;
                            if (upstream != null)
                            {
                                if (IsFirePanel(upstream))
                                {
                                    if (upstream.Id != equip.Id)
                                    {
                                        // Example: panel B sits on a circuit whose base is fire
                                        // panel A, so B is locked out. Panel A, whose circuits are
                                        // all based at A, is kept as a root.
                                        bLockedOut = true;
                                    }
                                }
                            }
                        }
                        if (!bLockedOut)
                        {
                            fecPanels.Add(equip);
                        }
                    }
                }
            }
            // bForDisplay picks the comparer: ComparePanelNamesForDisplay when true,
            // ComparePanelNames when false. Nothing is sorted unless bSort is true.
            if (bSort & bForDisplay) fecPanels.Sort(ComparePanelNamesForDisplay);
            if (bSort && !bForDisplay) fecPanels.Sort(ComparePanelNames);
            return fecPanels;
        }
        /// <summary>
        /// Lets a list of PanelListItem be sorted by the same rules as family instances, by
        /// comparing the fi each item wraps.
        /// </summary>
        public static int ComparePanelNames(PanelListItem panel1, PanelListItem panel2)
        {
            return DistributionEquipment.ComparePanelNames(panel1.fi, panel2.fi);
        }
        /// <summary>
        /// Null sorts before any panel. Panels are ordered by name, and panels with equal names are
        /// ordered by the start slot of their first feeder, with 0 when there is no feeder.
        /// </summary>
        public static int ComparePanelNames(FamilyInstance panel1, FamilyInstance panel2)
        {
            // The null ordering is the same in both comparers: two nulls are equal, and a null
            // sorts before any panel.
            if (panel1 == null)
            {
                if (panel2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            if (panel2 == null)
            {
                return 1;
            }

            bool panel1Display;
            // Without a live Caches scope the dictionary is null, so the flag is worked out on
            // every comparison and the Add below is skipped. The id is turned into an int key
            // through GetIntValue.
            if (comparePanelNamesDisplayCache == null || !comparePanelNamesDisplayCache.TryGetValue(panel1.Id.GetIntValue(), out panel1Display))
            {
                // The panel info read here does not affect the flag, so every panel is treated as
                // displayable and the display grouping below never separates panels.
                DMElementInfo di1 = panel1.GetPanelInfo();
                panel1Display = true;
                if (comparePanelNamesDisplayCache != null)
                {
                    comparePanelNamesDisplayCache.Add(panel1.Id.GetIntValue(), panel1Display);
                }
            }

            bool panel2Display;
            if (comparePanelNamesDisplayCache == null || !comparePanelNamesDisplayCache.TryGetValue(panel2.Id.GetIntValue(), out panel2Display))
            {
                DMElementInfo di2 = panel2.GetPanelInfo();
                panel2Display = true;
                if (comparePanelNamesDisplayCache != null)
                {
                    comparePanelNamesDisplayCache.Add(panel2.Id.GetIntValue(), panel2Display);
                }
            }

            // The & evaluates both flags. The second clause covers the case where both flags are
            // false, so panels are grouped only when exactly one of them is displayable.
            if (panel1Display & panel2Display || (!panel1Display && !panel2Display))
            {
                // The names are tested with ==, which is an ordinal, case-sensitive comparison.
                // DMUtil.StringCompare decides the order only when the names differ.
                if (panel1.Name == panel2.Name)
                {
                    // Start slots are cached per panel id so repeated comparisons while sorting do
                    // not walk the feeders again.
                    int iCircuitNumber1 = 0;
                    if(comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel1.Id.GetIntValue(), out iCircuitNumber1))
                    {
                        // Only the first feeder is read, and FindFeeders puts feeder 1 first when
                        // a panel has two. A panel with no feeders keeps the starting value 0.
                        foreach (ElectricalSystem es in FindFeeders(panel1))
                        {
                            iCircuitNumber1 = es.StartSlot;
                            break;
                        }
                        if(comparePanelNamesCircuitNumberCache != null)
                        {
                            comparePanelNamesCircuitNumberCache.Add(panel1.Id.GetIntValue(), iCircuitNumber1);
                        }
                    }

                    int iCircuitNumber2 = 0;
                    if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel2.Id.GetIntValue(), out iCircuitNumber2))
                    {
                        foreach (ElectricalSystem es in FindFeeders(panel2))
                        {
                            iCircuitNumber2 = es.StartSlot;
                            break;
                        }
                        if (comparePanelNamesCircuitNumberCache != null)
                        {
                            comparePanelNamesCircuitNumberCache.Add(panel2.Id.GetIntValue(), iCircuitNumber2);
                        }
                    }

                    // Example: two panels both named LP1 whose first feeders start at slots 5 and
                    // 3. The call 5.CompareTo(3) gives 1, so the second panel sorts first.
                    return iCircuitNumber1.CompareTo(iCircuitNumber2);
                }
                else
                {
                    return DMUtil.StringCompare(panel1.Name, panel2.Name);
                }
            }
            else
            {
                // This branch is reached only when the two flags differ. The displayable panel
                // then sorts first.
                if (panel1Display)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Same as ComparePanelNames but without the display grouping: name first, then the first
        /// feeder's start slot.
        /// </summary>
        public static int ComparePanelNamesForDisplay(FamilyInstance panel1, FamilyInstance panel2)
        {
            if (panel1 == null)
            {
                if(panel2 == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            if(panel2 == null)
            {
                return 1;
            }

            // Equal names fall back to the start slot just as in ComparePanelNames, and both
            // comparers share the same slot cache.
            if (panel1.Name == panel2.Name)
            {
                int iCircuitNumber1 = 0;
                if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel1.Id.GetIntValue(), out iCircuitNumber1))
                {
                    foreach (ElectricalSystem es in FindFeeders(panel1))
                    {
                        iCircuitNumber1 = es.StartSlot;
                        break;
                    }
                    if (comparePanelNamesCircuitNumberCache != null)
                    {
                        comparePanelNamesCircuitNumberCache.Add(panel1.Id.GetIntValue(), iCircuitNumber1);
                    }
                }

                int iCircuitNumber2 = 0;
                if (comparePanelNamesCircuitNumberCache == null || !comparePanelNamesCircuitNumberCache.TryGetValue(panel2.Id.GetIntValue(), out iCircuitNumber2))
                {
                    foreach (ElectricalSystem es in FindFeeders(panel2))
                    {
                        iCircuitNumber2 = es.StartSlot;
                        break;
                    }
                    if (comparePanelNamesCircuitNumberCache != null)
                    {
                        comparePanelNamesCircuitNumberCache.Add(panel2.Id.GetIntValue(), iCircuitNumber2);
                    }
                }

                // A panel with no feeder gets slot 0, so it sorts before any fed panel of the same
                // name whose slot is positive.
                return iCircuitNumber1.CompareTo(iCircuitNumber2);
            }

            // Only panels with different names reach this point. Their order comes from
            // DMUtil.StringCompare.
            return DMUtil.StringCompare(panel1.Name, panel2.Name);
        }

        /// <summary>
        /// Matches only when the element's category id equals the fire alarm devices category id in
        /// the element's own document.
        /// </summary>
        public static bool IsFireDevice(FamilyInstance deviceToCheck)
        {
            if(deviceToCheck.Category.Id == deviceToCheck.Document.Settings.Categories[BuiltInCategory.OST_FireAlarmDevices].Id)
            {
                return true;
            }
            else return false;
        }

        /// <summary>
        /// True for fire alarm devices and for equipment that passes the fire panel test. The panel
        /// test goes through the shared cache when a scope is alive.
        /// </summary>
        public static bool IsAppropriateDevice(FamilyInstance deviceToCheck)
        {
            return IsFireDevice(deviceToCheck) || IsFirePanel(deviceToCheck);
        }

        /// <summary>
        /// Passes the static cache through, so lookups are stored while a Caches scope is alive and
        /// recomputed each time when none is.
        /// </summary>
        public static bool IsFirePanel(FamilyInstance equipmentToCheck)
        {
            return DistributionEquipment.IsFirePanel(equipmentToCheck, DistributionEquipment.IsFirePanelCache);
        }

        /// <summary>
        /// Results are cached per element id, including false results, so a later model change
        /// inside the same Caches scope is not seen. Null input returns false without touching the
        /// cache.
        /// </summary>
        public static bool IsFirePanel(FamilyInstance equipmentToCheck, Dictionary<int, bool> cache)
        {
            if (equipmentToCheck == null) return false;

            bool isFirePanel;
            // A cache hit returns at once, and that includes false results stored by earlier calls
            // in the same scope.
            if(cache != null && cache.TryGetValue(equipmentToCheck.Id.GetIntValue(), out isFirePanel))
            {
                return isFirePanel;
            }

            // Nested family instances are never treated as panels.
            if (equipmentToCheck.SuperComponent != null)
            {
                // The false result for nested instances is cached like any other result, so the
                // SuperComponent test runs once per element in a scope.
                if(cache != null)
                {
                    cache.Add(equipmentToCheck.Id.GetIntValue(), false);
                }
                return false;
            }

            // The test uses the category of the family itself, not the instance's category, and
            // compares it as an int against the electrical equipment category.
            if (equipmentToCheck.Symbol.Family.FamilyCategory.Id.GetIntValue() != (int)BuiltInCategory.OST_ElectricalEquipment)
            {
                if (cache != null)
                {
                    cache.Add(equipmentToCheck.Id.GetIntValue(), false);
                }
                return false;
            }

            FamilyClassifier fc = new FamilyClassifier(equipmentToCheck.Symbol.Family);
            bool bIsFirePanel = false;
            if (fc.IsOtherPanel)
            {
                if (fc.IsFirePanel) bIsFirePanel = true;
                if (!fc.IsFirePanel && !fc.IsDataPanel) bIsFirePanel = true;
            }

			// bIsFirePanel is reset to false here, so the family classification above never
			// decides the result; only the connector check and the assigned-circuit check below
			// can mark a panel.
			bIsFirePanel = false;

			//check to see if the equipment has any fire alarm connectors
			if (bIsFirePanel == false)
			{
				// Only connectors in the electrical domain whose system type is fire alarm count.
				// The loop does not stop at the first match, but one match is enough to set the
				// flag.
				if (equipmentToCheck.MEPModel != null)
				{
					ConnectorManager cm = equipmentToCheck.MEPModel.ConnectorManager;
					// Equipment with no connector manager or no connectors skips this check and is
					// judged only by its assigned circuits.
					if (cm != null && cm.Connectors.Size > 0)
					{
						foreach (Connector c in cm.Connectors)
						{
							if (c.Domain != Domain.DomainElectrical)
							{
							}
							else
							if (c.ElectricalSystemType == ElectricalSystemType.FireAlarm) bIsFirePanel = true;
						}
					}
				}
			}

			// Equipment with no fire alarm connector still counts as a fire panel if any circuit
			// it feeds passes Circuit.IsFire.
			if (!bIsFirePanel)
            {
               
                // Starts empty so the list exists even if the call that fills it throws.
                List<ElectricalSystem> Feeders = new List<ElectricalSystem>();
                // Any exception while reading the assigned circuits is swallowed and the equipment
                // is classed as not a fire panel, and that false result is cached.
                try
                {
                    // GetAssignedElectricalSystems lists the circuits for which this equipment is
                    // the panel, so this check looks only at circuits the equipment feeds.
                    Feeders = equipmentToCheck.MEPModel.GetAssignedElectricalSystems().ToList();

                    foreach (ElectricalSystem es in Feeders)
                    {
                        // The loop stops at the first circuit that Circuit.IsFire accepts.
                        if (Circuit.IsFire(es))
                        {
                            bIsFirePanel = true;
                            break;
                        }
                    }
                }
                catch (InternalException)
                {
                    //dont know why this exception occurs
                    //when getting the feeders. We will treat it as not a fire panel
                }
                catch (Exception)
                {
                    //dont know why this exception occurs
                    //when getting the feeders. We will treat it as not a fire panel
                }

            }
            // Every path that reaches here stores its result, so each element is classified at
            // most once per Caches scope.
            if (cache != null)
            {
                cache.Add(equipmentToCheck.Id.GetIntValue(), bIsFirePanel);
            }

            return bIsFirePanel;
        }

        /// <summary>
        /// Unlike FindRootPanels, this keeps every fire panel whatever feeds it. With
        /// bFilterOneLine, only panels that CanPanelDisplayOnSingleLine accepts are kept.
        /// </summary>
        public static List<FamilyInstance> FindAllPanels(Document doc, bool bSort, bool bForDisplay = false, bool bFilterOneLine = false)
        {
            FilteredElementCollector fec = new FilteredElementCollector(doc);
            fec.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
            fec.OfClass(typeof(FamilyInstance));
            List<FamilyInstance> fecPanels = new List<FamilyInstance>();
            foreach (FamilyInstance fi in fec.ToElements())
            {
                if (IsFirePanel(fi))
                {
                    if (!bFilterOneLine)
                    {
                        fecPanels.Add(fi);
                    }
                    else
                    {
                        // The one-line test reads the panel info and may also read the family type
                        // info when the panel defers to its type.
                        if(CanPanelDisplayOnSingleLine(fi))
                        {
                            fecPanels.Add(fi);
                        }
                    }
                }
            }
            // The sorting rule is the same as in FindRootPanels: the comparer depends on
            // bForDisplay, and nothing is sorted unless bSort is true.
            if (bSort & bForDisplay) fecPanels.Sort(ComparePanelNamesForDisplay);
            if (bSort && !bForDisplay) fecPanels.Sort(ComparePanelNames);
            return fecPanels;
        }
        /// <summary>
        /// Returns the circuits feeding this panel from other fire panels. When there are two, the
        /// order is fixed: feeder number 1 comes first, otherwise the lower base-panel id comes
        /// first. Results, including empty ones, are cached per panel while a Caches scope is
        /// alive.
        /// </summary>
        public static List<ElectricalSystem> FindFeeders(FamilyInstance panel)
        {
            List<ElectricalSystem> electricalSystems = new List<ElectricalSystem>();

            // On a hit the cached list object is returned. Callers therefore share it, and a
            // change made by one would be seen by every later caller in the scope.
            if(panel != null && feederCache != null && feederCache.TryGetValue(panel.Id.GetIntValue(), out electricalSystems))
            {
                return electricalSystems;
            }

            // TryGetValue sets the out value to null on a miss, so a new list is made here before
            // anything is added.
            electricalSystems = new List<ElectricalSystem>();

            // A null panel gives an empty list and never touches the cache, because there is no id
            // to key on.
            if (panel == null) return electricalSystems;
            MEPModel pm = panel.MEPModel;
            // Equipment with no MEP model or no circuits caches an empty list, so later calls skip
            // this check.
            if (pm == null || pm.GetElectricalSystems().Count == 0)
            {
                if(feederCache != null)
                {
                    feederCache.Add(panel.Id.GetIntValue(), electricalSystems);
                }
                return electricalSystems;
            }

            // These two remember the first upstream fire panel and its circuit, so they can be
            // compared with a second one if it is found.
            FamilyInstance fiFeederBase = null;
            ElectricalSystem esFeeder = null;

            foreach (ElectricalSystem es in pm.GetElectricalSystems())
            {
                // Null circuits and circuits with no base equipment are skipped.
                if (es == null) continue;
                FamilyInstance fiBase = es.BaseEquipment;
                if (fiBase == null) continue;
				// A circuit based at the panel itself is one of the panel's own outputs, not a
				// feeder. A circuit based at equipment that is not a fire panel is ignored too.
				if (fiBase.Id != panel.Id && IsFirePanel(fiBase))
				{
					if (fiFeederBase == null)
					{
						fiFeederBase = fiBase;
						esFeeder = es;
						electricalSystems.Add(es);
					}
					else
					{
						// When a second upstream fire panel is found, the list is rebuilt as a
						// two-element pair and returned at once. Any third feeder is never
						// examined.
						electricalSystems.Clear();
						// The feeder numbers are read from each circuit's stored info. Connect
						// writes 1 there for a circuit made on a primary connector when the
						// secondary connector is still free.
						DMElementInfo eii = es.GetCircuitInfo();
						DMElementInfo eix = esFeeder.GetCircuitInfo();
						int iNumberFeeder_New = eii.GetInt("iFeederNumber");
						int iNumberFeeder_Old = eix.GetInt("iFeederNumber");
						// Equal feeder numbers, including both unset, fall back to ordering by
						// base-panel id.
						if (iNumberFeeder_New == iNumberFeeder_Old)
						{
							// keep +primary first
							if (fiBase.Id < fiFeederBase.Id)
							{
								electricalSystems.Add(es);
								electricalSystems.Add(esFeeder);
							}
							else
							{
								electricalSystems.Add(esFeeder);
								electricalSystems.Add(es);
							}
						}
						else if (iNumberFeeder_New == 1 || iNumberFeeder_Old == 2)
						{
							// Example: new circuit numbered 1 and old numbered 0 puts the new
							// circuit first. Old numbered 2 and new numbered 0 also puts the new
							// circuit first.
							electricalSystems.Add(es);
							electricalSystems.Add(esFeeder);
						}
						else if (iNumberFeeder_New == 2 || iNumberFeeder_Old == 1)
						{
							// Example: old numbered 1 and new numbered 0 keeps the old circuit
							// first. New numbered 2 and old numbered 3 also puts the old circuit
							// first.
							electricalSystems.Add(esFeeder);
							electricalSystems.Add(es);
						}
						else
						{
							// keep +primary first
							if (fiBase.Id < fiFeederBase.Id)
							{
								// Reached when neither number is 1 or 2 and the two differ, for
								// example 0 and 3. The lower base-panel id then decides the order,
								// as it does for equal numbers.
								electricalSystems.Add(es);
								electricalSystems.Add(esFeeder);
							}
							else
							{
								electricalSystems.Add(esFeeder);
								electricalSystems.Add(es);
							}
						}

                        // The two-element result is cached under the panel id before it is
                        // returned, so later calls in the scope get the same order.
                        if(feederCache != null)
                        {
                            feederCache.Add(panel.Id.GetIntValue(), electricalSystems);
                        }
						return electricalSystems;
					}

				}

			}

            // Only panels with zero or one fire-panel feeder reach this point. The list is cached
            // as it stands.
            if(feederCache != null)
            {
                feederCache.Add(panel.Id.GetIntValue(), electricalSystems);
            }
			return electricalSystems;
        }

        /// <summary>
        /// feeders is expected to come from FindFeeders, so index 0 is feeder 1 and index 1 is
        /// feeder 2. upstreamPanel must not be null when feeders is non-empty.
        /// </summary>
        public static string PanelNameForTree(FamilyInstance panel, FamilyInstance upstreamPanel, ref List<ElectricalSystem> feeders, bool bDisplayCircuitNumber)
        {
            // The two branches run the same feeder checks with one difference. With a single
            // feeder not based at upstreamPanel, only the branch without numbers labels it Feeder
            // 2; the numbered branch shows just its circuit number.
            if(bDisplayCircuitNumber)
            {
                // If feeder 1 does not come from upstreamPanel, this node is reached through
                // feeder 2.
                if (feeders.Count > 1 && feeders[0].BaseEquipment.Id != upstreamPanel.Id)
                {
                    // Example: panel FP2 with feeder 1 from panel A and feeder 2 from panel B,
                    // shown under B, is labelled with the number of the B circuit followed by
                    // Feeder 2.
                    return panel.Name + " (" + DistributionEquipment.ConvertCircuitNumberToString(feeders[1]) + " , Feeder 2)";
                }
                else
                {
                    if (feeders.Count > 1 && feeders[1].BaseEquipment.Id == upstreamPanel.Id)
                    {
                        // This is reached with two feeders where feeder 1 is based at
                        // upstreamPanel. If feeder 2 is also based there, both numbers are listed.
                        return panel.Name + " (" + DistributionEquipment.ConvertCircuitNumberToString(feeders[0]) + ", Feeder 1 & " + DistributionEquipment.ConvertCircuitNumberToString(feeders[1]) + ", Feeder 2)";
                    }
                    else
                    {
                        if (feeders.Count > 1)
                        {
                            // Two feeders where only feeder 1 comes from upstreamPanel. The label
                            // names that circuit as Feeder 1.
                            return panel.Name + " (" + DistributionEquipment.ConvertCircuitNumberToString(feeders[0]) + ", Feeder 1)";
                        }
                        else if (feeders.Count > 0)
                        {
                            // A single feeder based at upstreamPanel shows just its circuit
                            // number, with no feeder label.
                            return panel.Name + " (" + DistributionEquipment.ConvertCircuitNumberToString(feeders[0]) + ")";
                        }
                        else
                        {
                            // A panel with no feeders is labelled by name alone. In this case
                            // upstreamPanel is never read.
                            return panel.Name;
                        }
                    }
                }
            }
            else
            {
                // Example: a single feeder based at a panel other than upstreamPanel gives the
                // name followed by (Feeder 2) in this branch.
                if(feeders.Count>0 && feeders[0].BaseEquipment.Id != upstreamPanel.Id)
                {
                    return panel.Name + " (Feeder 2)";
                }
                else
                {
                    if(feeders.Count>1 && feeders[1].BaseEquipment.Id == upstreamPanel.Id)
                    {
                        // Both feeders are based at upstreamPanel, so the node is reached through
                        // both of them.
                        return panel.Name + " (Feeder 1 & Feeder 2)";
                    }
                    else
                    {
                        if(feeders.Count>1)
                        {
                            return panel.Name + " (Feeder 1)";
                        }
                        else
                        {
                            return panel.Name;
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Returns the number built by ComputeCircuitNumbers for branch circuits. It falls back to
		/// the circuit's own CircuitNumber for feeders, for circuits without a panel, or when no
		/// computed entry exists.
		/// </summary>
		public static string ConvertCircuitNumberToString(ElectricalSystem es)
		{
			// Null gives an empty string. Circuits with no base equipment keep Revit's own circuit
			// number.
			if (es == null) return "";
			if (es.BaseEquipment == null) return es.CircuitNumber;
			// Only branch circuits go through the computed numbering. Feeders and every other
			// CircuitType return CircuitNumber unchanged.
			if (es.CircuitType != CircuitType.Circuit) return es.CircuitNumber;

			Document doc = es.BaseEquipment.Document;
			MEPModel pm = es.BaseEquipment.MEPModel;
			if (pm == null) return es.CircuitNumber;
			// Every branch circuit assigned to the base panel is passed in, and the result is
			// looked up by this circuit's id. So each call recomputes the numbers for all circuits
			// on that panel.
			List<ElectricalSystem> lstCircuits = pm.GetAssignedElectricalSystems().Where(c => c.CircuitType == CircuitType.Circuit).ToList();
			var results = Circuit.CircuitTypeServices.ComputeCircuitNumbers(lstCircuits, es.BaseEquipment, doc);
			if (results.TryGetValue(es.Id, out var item))
			{
				// The label is the type prefix and the number joined by one space. For example,
				// prefix FA and number 3 give FA 3.
				if (item.IsFixedNumber && !string.IsNullOrEmpty(item.NumberString))
				{
					return item.TypePrefix + " " + item.NumberString;
				}
				else
				{
					return item.TypePrefix + " " + item.NumberString;
				}
			}
			else
			{
				// A circuit missing from the computed results falls back to Revit's circuit
				// number.
				return es.CircuitNumber;
			}
		}

        public static void GetOneLineGraphicType(FamilyInstance fiPanelModel, int downstreamDevices, out string sOneLineGraphic, out string sOneLineType)
        {
            // The settings are built from the document info on every call. The overloads that take
            // settings reuse an existing object instead.
            DMElementInfo diDoc = fiPanelModel.GetDocumentInfo();
            GenerateOneLineFamilySettings oneLineSettings = new GenerateOneLineFamilySettings(diDoc, false);
            GetOneLineGraphicType(fiPanelModel, oneLineSettings, downstreamDevices, out sOneLineGraphic, out sOneLineType);
        }

        public static void GetOneLineGraphicType(FamilyInstance fiPanelModel, int downstreamDevices, GenerateOneLineFamilySettings settings, out string sOneLineGraphic, out string sOneLineType)
        {
            // This overload only reorders the arguments and forwards to the main one.
            GetOneLineGraphicType(fiPanelModel, settings, downstreamDevices, out sOneLineGraphic, out sOneLineType);
        }

        /// <summary>
        /// Riser graphic lookup order: instance custom value, then family type custom value, then
        /// the settings default for a panel or a branch circuit.
        /// </summary>
        public static void GetOneLineGraphicType(FamilyInstance fiPanelModel, GenerateOneLineFamilySettings settings, int downstreamDevices, out string sOneLineGraphic, out string sOneLineType)
        {
            sOneLineGraphic = "";
            sOneLineType = "";
            DMElementInfo odii = fiPanelModel.GetPanelOrFamilyInstanceInfo();
            // An instance set to custom uses its own stored family and type names, and the type
            // level and defaults are not consulted.
            if (odii.GetInt(OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
            {
                sOneLineGraphic = odii.GetString(OneLineDiagram.OneLineFieldName.sRiserFamily0);
                sOneLineType = odii.GetString(OneLineDiagram.OneLineFieldName.sRiserType0);
            }
            else
            {
                FamilySymbol fs = fiPanelModel.Symbol;
                DMElementInfo odfi = fs.Family.GetFamilyInfo();
                // The family info stores an integer key for each type name. That key selects the
                // type-level fields read on the next lines.
                int iTypeId = odfi.GetInt(ElementInfo.DMFamily.TypeName(fs.Name));
                if (odfi.GetInt(iTypeId, OneLineDiagram.OneLineFieldName.iRiserFamily0) == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    sOneLineGraphic = odfi.GetString(iTypeId, OneLineDiagram.OneLineFieldName.sRiserFamily0);
                    sOneLineType = odfi.GetString(iTypeId, OneLineDiagram.OneLineFieldName.sRiserType0);
                }
                else
                {
                    // When neither level is custom, the default depends on the fire panel test:
                    // fire panels get the panel graphic and everything else gets the branch
                    // circuit graphic.
                    bool bIsPanel0 = DistributionEquipment.IsFirePanel(fiPanelModel);
                    if (bIsPanel0)
                    {
                        sOneLineGraphic = settings.Panel0Graphic;
                        sOneLineType = settings.Panel0Type;
                    }
                    else
                    {
                        sOneLineGraphic = settings.BranchCircuitGraphic;
                        sOneLineType = settings.BranchCircuitType;
                    }
                }
            }
        }


        public static List<FamilyInstance> FindDownstreamPanels(FamilyInstance panel)
        {
            // Finds panels only, in discovery order, with no one-line filtering and no devices.
            return DistributionEquipment.FindDownstreamPanels(panel, false);
        }

        /// <summary>
        /// A panel is unused at the top level when it feeds no circuit it is base equipment of, has
        /// no fire-panel feeders, and has no downstream panels.
        /// </summary>
        public static bool IsUnusedTopLevelPanel(FamilyInstance panel)
        {
            // Null is never reported as unused.
            if (panel == null) return false;

            MEPModel pmUpstream = panel.MEPModel;
            if (pmUpstream != null)
            {
                // An assigned circuit whose base is the panel means the panel feeds something, so
                // it is in use.
                foreach (ElectricalSystem esUpstream in pmUpstream.GetAssignedElectricalSystems())
                {
                    if (esUpstream.BaseEquipment != null && esUpstream.BaseEquipment.Id == panel.Id) return false;
                }
            }

            // Any fire-panel feeder marks the panel as used. This goes through feederCache when a
            // scope is alive.
            List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(panel);
            if (feeders.Count > 0) return false;

            List<FamilyInstance> downPanels = DistributionEquipment.FindDownstreamPanels(panel);
            return downPanels.Count == 0;
        }

        public static List<FamilyInstance> FindDownstreamPanels(FamilyInstance panel, bool bSortByName)
        {
            if (bSortByName)
            {
                // Sorting by name uses ComparePanelNamesForDisplay. Neither branch applies
                // one-line filtering or adds devices.
                return FindDownstreamPanels(panel, DistributionEquipment.SortOrder.equipmentName, false, false);
            }
            else
            {
                return FindDownstreamPanels(panel, DistributionEquipment.SortOrder.none, false, false);
            }

        }

        /// <summary>
        /// none keeps the order in which items were found. equipmentName sorts with
        /// ComparePanelNamesForDisplay.
        /// </summary>
        public enum SortOrder
        {
            none = 0,
            equipmentName = 3,
        }

        /// <summary>
        /// Collects panels fed from this panel's circuits, deduplicated by id. With bCheckOneLine,
        /// panels hidden from the one-line are replaced by their visible downstream devices,
        /// searched breadth first.
        /// </summary>
        public static List<FamilyInstance> FindDownstreamPanels(FamilyInstance panel, DistributionEquipment.SortOrder sortOrder, bool bCheckOneLine, bool bShowDevices = false)
        {
            // Each entry pairs a found element with the circuit it was found on. iElementList
            // holds the ids already added, so each element is listed once.
            List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels = new List<Tuple<FamilyInstance, ElectricalSystem>>();
            List<int> iElementList = new List<int>();

            if (panel != null)
            {
                MEPModel pm = panel.MEPModel;
                if (pm != null)
                {
                    foreach (ElectricalSystem es in pm.GetAssignedElectricalSystems())
                    {
                        // Adds the fire panels fed through this circuit, excluding the circuit's
                        // own base panel.
                        FindDownstreamDataPanelsOnCircuit(es, ref downstreamPanels, ref iElementList);
                        // Devices are added here only when bCheckOneLine is also true, because it
                        // is passed as bAllOneLineDevices. With it false this call considers only
                        // panels, which the call above has already recorded.
                        if (bShowDevices)
                        {
                            FindDownstreamOneLineDeviceOnCircuit(es, ref downstreamPanels, ref iElementList, bCheckOneLine);
                        }
                    }
                }
            }


            if (bCheckOneLine)
            {
                List<int> iCheckOneLineList = new List<int>();
                List<Tuple<FamilyInstance, ElectricalSystem>> tempDownstreamPanels = new List<Tuple<FamilyInstance, ElectricalSystem>>();
                // iCheckOneLineList stops the same panel from being expanded twice, so a loop of
                // circuits cannot make this run forever.
                while (downstreamPanels.Count > 0)
                {
                    // Items are taken from the front, and expansion appends to the back of the
                    // same list. Hidden panels are therefore opened level by level.
                    Tuple<FamilyInstance, ElectricalSystem> downstreamPanelTuple = downstreamPanels.ElementAt(0);
                    downstreamPanels.RemoveAt(0);
                    // An entry already handled is dropped. iElementList separately stops expansion
                    // from adding an id that is already in the list.
                    if (iCheckOneLineList.Contains(downstreamPanelTuple.Item1.Id.GetIntValue())) continue;
                    iCheckOneLineList.Add(downstreamPanelTuple.Item1.Id.GetIntValue());

                    // Visible entries, panel or device, are kept in the order they are taken from
                    // the queue.
                    if (DistributionEquipment.CanPanelDisplayOnSingleLine(downstreamPanelTuple.Item1))
                    {
                        tempDownstreamPanels.Add(downstreamPanelTuple);
                    }
                    else
                    {
                        // A hidden panel is replaced by what its circuits feed. A hidden non-panel
                        // device is dropped with nothing added in its place.
                        if (downstreamPanelTuple.Item1 != null && DistributionEquipment.IsFirePanel(downstreamPanelTuple.Item1))
                        {
                            MEPModel pm = downstreamPanelTuple.Item1.MEPModel;
                            if (pm != null)
                            {
                                foreach (ElectricalSystem es in pm.GetAssignedElectricalSystems())
                                {
                                    // Expansion always passes true, so a hidden panel is looked
                                    // through to any one-line device below it, not only to panels.
                                    FindDownstreamOneLineDeviceOnCircuit(es, ref downstreamPanels, ref iElementList, true);
                                }
                            }
                        }
                    }
                }
                // Only the visible entries survive. The circuit stored in each tuple is the one
                // the element was found on, which after expansion may belong to a hidden panel
                // further up.
                downstreamPanels = tempDownstreamPanels;
            }

            // Any SortOrder other than none or equipmentName leaves fecPanels null.
            List<FamilyInstance> fecPanels = null;
            // Both handled orders copy the elements out of the tuples, and the circuits are
            // dropped.
            if (sortOrder == SortOrder.none)
            {
                fecPanels = downstreamPanels.Select(x => x.Item1).ToList();
            }
            else if (sortOrder == SortOrder.equipmentName)
            {
                fecPanels = downstreamPanels.Select(x => x.Item1).ToList();
                fecPanels.Sort(ComparePanelNamesForDisplay);
            }
            return fecPanels;
        }

        /// <summary>
        /// Adds the fire panels on the circuit, other than its base panel, that are not already in
        /// elementIds. Only Revit's InvalidOperationException is caught, through the alias at the
        /// top, and any entries added before it stay in the lists.
        /// </summary>
        public static void FindDownstreamDataPanelsOnCircuit(ElectricalSystem es, ref List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels, ref List<int> elementIds)
        {
            // A null, deleted or invalid circuit adds nothing.
            if (es == null || !es.IsValidObject)
            {
                return;
            }
            try
            {
                Autodesk.Revit.DB.FamilyInstance fiBase = es.BaseEquipment;
                Autodesk.Revit.DB.ElementId parentId = null;
                // parentId stays null when the circuit has no base. In that case no element is
                // excluded by id, and the upstream check is skipped too.
                if(fiBase != null)
                {
                    parentId = fiBase.Id;
                }
                foreach (Autodesk.Revit.DB.Element e in Circuit.ElectricalSystem_Elements(es))
                {
                    Autodesk.Revit.DB.FamilyInstance fi1 = e as Autodesk.Revit.DB.FamilyInstance;
                    if (fi1 != null && fi1.Id != parentId)
                    {
                        bool bIsFirePanel = IsFirePanel(fi1);

						// An element is added only when it is fed back through this circuit's base
						// panel. This stops the base panel's own feeder circuits from listing
						// upstream panels as downstream.
						if (bIsFirePanel && (fiBase == null || DistributionEquipment.IsUpstreamPanel(fi1, fiBase)) && !elementIds.Contains(fi1.Id.GetIntValue()))
                        {
                            // The tuple and the id are added together, so the two lists stay in
                            // step.
                            downstreamPanels.Add(new Tuple<FamilyInstance, ElectricalSystem>(fi1, es));
                            elementIds.Add(fi1.Id.GetIntValue());
                        }
                    }
				}
            }
            catch(InvalidOperationException)
            {
                //weird stuff. Can't seem to get around this.
            }
        }

        /// <summary>
        /// Works like the panel search above, but also accepts non-panel devices when
        /// bAllOneLineDevices is set and they are marked to show on the one-line.
        /// </summary>
        public static void FindDownstreamOneLineDeviceOnCircuit(ElectricalSystem es, ref List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels, ref List<int> elementIds, bool bAllOneLineDevices)
        {
            if (es == null || !es.IsValidObject)
            {
                return;
            }
            try
            {
                Autodesk.Revit.DB.FamilyInstance fiBase = es.BaseEquipment;
                Autodesk.Revit.DB.ElementId parentId = null;
                if (fiBase != null)
                {
                    parentId = fiBase.Id;
                }
                foreach (Autodesk.Revit.DB.Element e in Circuit.ElectricalSystem_Elements(es))
                {
                    Autodesk.Revit.DB.FamilyInstance fi1 = e as Autodesk.Revit.DB.FamilyInstance;
                    if (fi1 != null && fi1.Id != parentId)
                    {
                        bool bIsFirePanel = IsFirePanel(fi1);

						// The | binds tighter than &&, so panels, or any device when
						// bAllOneLineDevices is set, go on to the upstream and duplicate checks.
						if (bIsFirePanel | bAllOneLineDevices && (fiBase == null || DistributionEquipment.IsUpstreamPanel(fi1, fiBase)) && !elementIds.Contains(fi1.Id.GetIntValue()))
                        {
                            // Fire panels always show. A non-panel device needs an explicit yes at
                            // the instance level, or at the type level when the instance is left
                            // at default.
                            bool bShowOnOneLine = bIsFirePanel;
                            if(!bIsFirePanel)
                            {
                                DMElementInfo fii = fi1.GetFamilyInstanceInfo();
                                // An instance setting of default defers to the family type
                                // setting. Only an explicit yes at either level shows a non-panel
                                // device.
                                int iInstanceShowOnOneLine = fii.GetInt(InstanceFields.iShowOnOneLine);
                                if(iInstanceShowOnOneLine == FamilyFields.Values.iDefault)
                                {
                                    DMElementInfo dmi = fi1.GetFamilyInfo();
                                    // The type key comes from the family info by type name, as it
                                    // does in GetOneLineGraphicType.
                                    int typeId = dmi.GetInt(ElementInfo.DMFamily.TypeName(fi1.Symbol.Name));
                                    int iFamilyShowOnOneLine = dmi.GetInt(typeId, FamilyFields.iShowOnOneLine);
                                    if(iFamilyShowOnOneLine == FamilyFields.Values.iYes)
                                    {
                                        bShowOnOneLine = true;
                                    }
                                }
                                else if(iInstanceShowOnOneLine == FamilyFields.Values.iYes)
                                {
                                    bShowOnOneLine = true;
                                }
                            }

                            // Devices that fail the show test are not recorded in elementIds, so
                            // another circuit may still consider them.
                            if(bShowOnOneLine)
                            {
                                downstreamPanels.Add(new Tuple<FamilyInstance, ElectricalSystem>(fi1, es));
                                elementIds.Add(fi1.Id.GetIntValue());
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                //weird stuff. Can't seem to get around this.
            }
        }
        /// <summary>
        /// True when upstreamPanelToCheck is the base equipment of one of the panel's fire feeders,
        /// so only the immediate parents are checked.
        /// </summary>
        public static bool IsUpstreamPanel(FamilyInstance panel, FamilyInstance upstreamPanelToCheck)
        {
            // When a Caches scope is alive, FindFeeders answers from feederCache, so repeated
            // checks during a downstream search do not walk the circuits again.
            List<FamilyInstance> upPanels = FindUpstreamPanels(panel);
            foreach (FamilyInstance upPanel in upPanels)
            {
                if (upPanel.Id == upstreamPanelToCheck.Id)
                {
                    return true;
                }
            }
            return false;
        }
        public static List<FamilyInstance> FindUpstreamPanels(FamilyInstance panel)
        {
            List<FamilyInstance> upstreamPanels = new List<FamilyInstance>();
            List<ElectricalSystem> feeders = FindFeeders(panel);
            foreach (ElectricalSystem es in feeders)
            {
                // Every feeder FindFeeders returns has a base that passed IsFirePanel, so no null
                // is added here.
                upstreamPanels.Add(es.BaseEquipment);
            }

            return upstreamPanels;
        }
        /// <summary>
        /// True only for the three power system types.
        /// </summary>
        public static bool IsPower(ElectricalSystem es)
        {
            if (es.SystemType == ElectricalSystemType.PowerCircuit ||
                            es.SystemType == ElectricalSystemType.PowerBalanced ||
                            es.SystemType == ElectricalSystemType.PowerUnBalanced)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Replaces each selected non-panel id with the panels feeding its branch circuits. The
        /// loop works on a copy because the list is changed while iterating.
        /// </summary>
        static void PanelEditMultipleCommand_checkforBranchCircuitDevices(Document doc, List<int> PanelIdList)
        {

            // An id whose element is missing or is not a family instance is left in the list
            // unchanged, and so is a fire panel.
            foreach (int iid in PanelIdList.ToList())
            {
                Autodesk.Revit.DB.ElementId id = new ElementId(iid);
                Autodesk.Revit.DB.FamilyInstance fi = doc.GetElement(id) as Autodesk.Revit.DB.FamilyInstance;
                if (fi == null)
                {

                }
                else
                {
                    // A selected id that is already a fire panel stays in the list.
                    if (DistributionEquipment.IsFirePanel(fi))
                    {

                    }
                    else
                    {
                        //Its not a panel - so get its feeding panels anyway.
                        PanelIdList.Remove(iid);
                        MEPModel pm = fi.MEPModel;
                        if (pm != null)
                        {
                            //look for panels feeding this bad fi
                            foreach (ElectricalSystem circ in pm.GetElectricalSystems())
                            {
                                if (circ.CircuitType == CircuitType.Circuit)
                                {
                                    FamilyInstance useful_fi = circ.BaseEquipment;
                                    if (useful_fi != null)
                                    {
                                        // Feeding panel ids are appended to the list. Because the
                                        // loop runs over a copy, these new ids are not checked
                                        // again, and the same panel may appear more than once when
                                        // several devices share it.
                                        PanelIdList.Add(useful_fi.Id.GetIntValue());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// In a drafting view with no usable selection, the user is asked to pick a one-line
        /// element. The whole edit dialog runs inside one transaction group, which is assimilated
        /// into a single undo step.
        /// </summary>
        public static void PanelEditMultipleCommand(ExternalCommandData commandData, string commandName)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View vActive = doc.ActiveView;

            // The model is built from the active document before any selection is resolved, and it
            // is handed to the dialog's view model further down.
            EditPanelDeviceModel epem = new EditPanelDeviceModel(commandData.Application.ActiveUIDocument);

            Element el = null;
            
			List<int> PanelIdList;
            // Only drafting views fall back to a pick prompt. In other views the selection is used
            // as it is, even when it resolves to nothing.
            if(doc.ActiveView.ViewType == ViewType.DraftingView)
            {
                PanelIdList = DistributionEquipment.GetSelectedPanels(uiDoc);
                // GetSelectedPanels returns -1 only for a panel schedule view, so in a drafting
                // view the prompt is reached when the selection gave no panel.
                if (PanelIdList.Any(x => x == -1) || PanelIdList.Count == 0)
                {
                    try
                    {
                        // PickObject throws when the user cancels, and the catches below leave
                        // PanelIdList as the selection gave it.
                        Reference iGetReference = uiDoc.Selection.PickObject(ObjectType.Element, "Select panel to edit:");
                        Element elementSelected = doc.GetElement(iGetReference.ElementId);
                        if (elementSelected != null)
                        {
                            FamilyInstance fiSelected = elementSelected.GetFamilyInstanceFromElement();
                            if (fiSelected != null)
                            {
								DMElementInfo odii = fiSelected.GetOneLineInstanceDeviceInfo();
								// A one-line feeder symbol stores the id of the device fed through
								// it under idDeviceDownstream. That device becomes the only id in
								// the list.
								if (odii.GetBool("bOneLineFeeder"))
								{
									Autodesk.Revit.DB.ElementId elementIdDevice = odii.GetId("idDeviceDownstream");
                                    FamilyInstance fiUpstream = doc.GetElement(elementIdDevice) as FamilyInstance;
                                    if (fiUpstream != null)
                                    {
                                        PanelIdList = new List<int>() { fiUpstream.Id.GetIntValue() };
                                    }
                                }
                                else
                                {
                                    // Any other one-line symbol is traced back to the model
                                    // element it stands for. A fire panel is used directly, and
                                    // other devices are replaced by the panel of a branch circuit
                                    // they are on.
                                    FamilyInstance fiSource = OneLineDiagram.DeviceModelFromOneLine(fiSelected);
                                    if (fiSource != null)
                                    {
                                        if (DistributionEquipment.IsFirePanel(fiSource))
                                        {
                                            PanelIdList = new List<int>() { fiSource.Id.GetIntValue() };
                                        }
                                        else
                                        {
                                            MEPModel pm = fiSource.MEPModel;
                                            if (pm != null)
                                            {
                                                // Each branch circuit with a base replaces the list,
                                                // so when there are several, the base of the last
                                                // one wins.
                                                foreach (ElectricalSystem circ in pm.GetElectricalSystems())
                                                {
                                                    if (circ.CircuitType == CircuitType.Circuit)
                                                    {
                                                        FamilyInstance fiPanel = circ.BaseEquipment;
                                                        if (fiPanel != null)
                                                        {
                                                            PanelIdList = new List<int>() { fiPanel.Id.GetIntValue() };
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
								}
							}
                        }
                        else
                        {
                            //nothing selected or iGetReference.ElementId = -1
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        //user just canceled, so PanelIdList is unchanged.
                    }
                    catch (InvalidOperationException)
                    {
                        //user just canceled, so PanelIdList is unchanged.
                    }
                }
            }
            else
            {
               PanelIdList = DistributionEquipment.GetSelectedPanels(uiDoc);
            }

            // This runs in every view, so selected devices are replaced by their feeding panels
            // before the dialog opens.
            PanelEditMultipleCommand_checkforBranchCircuitDevices(doc, PanelIdList);

            EditPanelDevice epd = null;

            // The caches and the family info cache stay alive for as long as the dialog is open,
            // so panel classification and feeder lookups are computed once per element while it
            // runs.
            using (DistributionEquipment.Caches caches = new DistributionEquipment.Caches(cachePanelInfo: true))
            {
                using (ElementInfo.FamilyInfoCache fic = new ElementInfo.FamilyInfoCache())
                {
                    EditPanelDeviceViewModel epvm = new EditPanelDeviceViewModel(epem, PanelIdList);
                    epd = new EditPanelDevice(epvm);

                    using (TransactionGroup tg = new TransactionGroup(doc, commandName))
                    {
                        tg.Start();
                        // If the group cannot start, the dialog is never shown, so no change is
                        // made outside a group.
                        if (tg.GetStatus() != TransactionStatus.Started)
                        {
                            // The message is shown and the method returns before the dialog is
                            // created on screen, so the model is not changed.
                            DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                            return;
                        }

                        epd.ShowDialog();

                        // If the group is no longer started after the dialog closes, something
                        // inside ended it. Assimilate is then skipped and the user is warned.
                        if (tg.GetStatus() != TransactionStatus.Started)
                        {
                            DMUtil.MessageBox("Error in Revit saving changes.\n\nChanges made during this command may not have been saved.\n\nTransaction Status: " + tg.GetStatus().ToString());
                            return;
                        }
                        tg.Assimilate();
                    }
                }
            }
        }
		public static int GetSelectedPanel(UIDocument uidoc)
		{
            int iCircuitId = 0;
			// Discards the circuit id and returns only the panel id.
			return GetSelectedPanel(uidoc, out iCircuitId);
		}
        public static int GetSelectedPanel(UIDocument uidoc, out int iCircuitId)
        {
            iCircuitId = 0;
            List<int> idList = new List<int>();
            List<int> panelId_list = GetSelectedPanel(uidoc, out idList);
            // FirstOrDefault on a list of ints gives 0 when the list is empty. So the circuit id
            // is 0 when no device circuit was seen, and the panel id is 0 when nothing matched.
            iCircuitId = idList.FirstOrDefault();
            return panelId_list.FirstOrDefault();
        }

        /// <summary>
        /// The panel and circuit lists are not parallel: circuit ids are added only when the panel
        /// comes from a selected device, so indexes do not line up in general.
        /// </summary>
        public static List<int> GetSelectedPanel(UIDocument uidoc, out List<int> iCircuitId_list)
        {
			// iPanelId and iCircuitId are only scratch values. The result is carried by the two
			// lists.
			int iPanelId = -1;
			int iCircuitId = 0;
			List<int> panelId_list = new List<int>();
            iCircuitId_list = new List<int>();
			if (uidoc.Document.ActiveView.ViewType == ViewType.PanelSchedule)
			{
				PanelScheduleView psv = (PanelScheduleView)uidoc.Document.ActiveView;
				// TargetId of a panel schedule view is the equipment the schedule shows.
				Element element = uidoc.Document.GetElement(psv.TargetId);
				FamilyInstance fi = element.GetFamilyInstanceFromElement();
				if (fi != null)
				{
					// A schedule whose target fails the panel test gives an empty list, unlike
					// GetSelectedPanels, which returns -1.
					if (DistributionEquipment.IsPanel(fi))
					{
						iPanelId = fi.Id.GetIntValue();
                        panelId_list.Add(iPanelId);
					}
				}
			}
			else
			{
				Selection s = uidoc.Selection;
				ICollection<ElementId> idc = s.GetElementIds();
				foreach (ElementId id in idc)
				{
					Element element = uidoc.Document.GetElement(id);
					FamilyInstance fi;
					fi = element.GetFamilyInstanceFromElement();
					if (fi != null)
					{
						if (DistributionEquipment.IsPanel(fi))
						{
							iPanelId = fi.Id.GetIntValue();
                            panelId_list.Add(iPanelId);
                        }
						else if (fi.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_DetailComponents].Id)
						{
							// Detail components are one-line symbols. The model element each one
							// stands for is added without a panel check.
							fi = OneLineDiagram.DeviceModelFromOneLine(fi);
							if (fi != null)
							{
								iPanelId = fi.Id.GetIntValue();
                                panelId_list.Add(iPanelId);
							}
						}
						else
						{
							// Any other device adds the base panel of each branch circuit it is
							// on, together with that circuit's id. So one device on two circuits
							// adds two pairs.
							MEPModel pm = fi.MEPModel;
							if (pm != null)
							{
								foreach (ElectricalSystem circ in pm.GetElectricalSystems())
								{
									if (circ.CircuitType == CircuitType.Circuit)
									{
										fi = circ.BaseEquipment;
										if (fi != null)
										{
											iPanelId = fi.Id.GetIntValue();
                                            panelId_list.Add(iPanelId);
                                            iCircuitId = circ.Id.GetIntValue();
                                            iCircuitId_list.Add(iCircuitId);
										}
									}
								}
							}
						}
					}
				}
			}
            return panelId_list;
        }

        /// <summary>
        /// Returns a single -1 when a panel schedule view does not target a fire panel. Callers
        /// treat -1 as the signal to prompt.
        /// </summary>
        public static List<int> GetSelectedPanels(UIDocument uidoc)
        {
            if (uidoc.Document.ActiveView.ViewType == ViewType.PanelSchedule)
            {
                PanelScheduleView psv = (PanelScheduleView)uidoc.Document.ActiveView;
                Element element = uidoc.Document.GetElement(psv.TargetId);
                FamilyInstance fi = element.GetFamilyInstanceFromElement();
                if (fi != null)
                {
                    // A target that fails the test falls through to the single -1 at the end.
                    if (DistributionEquipment.IsFirePanel(fi))
                    {
                        return new List<int>() { fi.Id.GetIntValue() };
                    }
                }
            }
            else
            {
                Selection s = uidoc.Selection;
                // Duplicates are kept, so two selected devices on the same panel add its id twice.
                List<int> panelIdList = new List<int>();
                ICollection<ElementId> idc = s.GetElementIds();
                foreach (ElementId id in idc)
                {
                    Element element = uidoc.Document.GetElement(id);
                    FamilyInstance fi;
                    fi = element.GetFamilyInstanceFromElement();
                    if (fi != null)
                    {
                        if (DistributionEquipment.IsFirePanel(fi))
                        {
                            panelIdList.Add(fi.Id.GetIntValue());
                        }
                        else if (fi.Category.Id == uidoc.Document.Settings.Categories[BuiltInCategory.OST_DetailComponents].Id)
                        {
                            // A one-line feeder symbol adds the device stored under
                            // idDeviceDownstream, while other one-line symbols add the model
                            // element they stand for. Neither is checked against the panel test
                            // here.
                            DMElementInfo odii = fi.GetOneLineInstanceDeviceInfo();
                            if (odii.GetBool("bOneLineFeeder"))
                            {
                                Autodesk.Revit.DB.ElementId elementIdDevice = odii.GetId("idDeviceDownstream");
                                FamilyInstance fiUpstream = uidoc.Document.GetElement(elementIdDevice) as FamilyInstance;
                                if (fiUpstream != null)
                                {
                                    panelIdList.Add(fiUpstream.Id.GetIntValue());
                                }
                            }
                            else
                            {
                                fi = OneLineDiagram.DeviceModelFromOneLine(fi);
                                if (fi != null)
                                {
                                    panelIdList.Add(fi.Id.GetIntValue());
                                }
                            }
                        }
                        else
                        {
                            MEPModel pm = fi.MEPModel;
                            if (pm != null)
                            {
                                foreach (ElectricalSystem circ in pm.GetElectricalSystems())
                                {
                                    if (circ.CircuitType == CircuitType.Circuit)
                                    {
                                        // fi is reused for the base equipment, and the loop goes
                                        // on over the device's other circuits.
                                        fi = circ.BaseEquipment;
                                        if (fi != null)
                                        {
                                            panelIdList.Add(fi.Id.GetIntValue());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return panelIdList;
            }
            // Only the panel schedule branch reaches this line, because the selection branch
            // always returns its own list.
            return new List<int>() { -1 };
        }

        /// <summary>
        /// Elements in groups are skipped. Elevation is taken from the host offset, then the
        /// bounding box top, then 0.
        /// </summary>
        public static void SetFixtureInfo(FamilyInstance fixture)
        {
            // A GroupId of -1 means the element is not in a group. Grouped fixtures are left
            // unchanged, and that includes their time stamp.
            if (fixture.GroupId.GetIntValue() != -1)
            {
                return;
            }

            // The free host offset is used when it has a value. Otherwise the bounding box is
            // tried.
            Parameter pZ = fixture.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
            if (pZ != null && pZ.HasValue)
            {
                fixture.SetParam(DMP.SYVAREN_Revit_Elevation_from_Level, pZ.AsDouble());
            }
            else
            {
                // get_BoundingBox with null gives the model box rather than one for a view, and
                // its top, Max.Z, becomes the elevation.
                BoundingBoxXYZ bb = fixture.get_BoundingBox(null);
                if (bb != null)
                {
                    fixture.SetParam(DMP.SYVAREN_Revit_Elevation_from_Level, bb.Max.Z);
                }
                else
                {
                    fixture.SetParam(DMP.SYVAREN_Revit_Elevation_from_Level, 0);
                }
            }

            // The time stamp is set on every path past the group check, including the fallback to
            // 0.
            fixture.SetModifiedTimeStamp();
        }

        public static void UpdateCircuits(FamilyInstance panel)
        {
            if (panel != null)
            {
                MEPModel panel_es = panel.MEPModel;
                if (panel_es != null)
                {
                    foreach (ElectricalSystem es in panel_es.GetAssignedElectricalSystems())
                    {
                        // Circuits the user cannot edit are skipped. Each remaining circuit is
                        // updated against its own base equipment.
                        if (!es.IsEditable()) continue;
                        UpdateCircuit(es);
                    }
                }
            }
        }

        public static Parameter GetNumberOfCircuits_Param(FamilyInstance panel)
        {
            // Returns null when the element has no such parameter. NumberOfCircuits then keeps its
            // starting value of 1.
            Parameter p = panel.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_CIRCUITS);
            return p;
        }

        /// <summary>
        /// Starts from the panel's circuit count parameter, or 1, and raises it to the highest
        /// start slot used by a circuit the panel does not belong to.
        /// </summary>
        public static int NumberOfCircuits(FamilyInstance panel)
        {
            int iNumberOfCircuits = 1;

            Parameter pValue = GetNumberOfCircuits_Param(panel);
            if (pValue != null && pValue.HasValue)
            {
                // A parameter with a value replaces the starting 1, even when that value is 0.
                iNumberOfCircuits = pValue.AsInteger();
            }

            if (panel != null)
            {
                MEPModel pm = panel.MEPModel;
                if (pm != null)
                {
                    foreach (ElectricalSystem circ in pm.GetElectricalSystems())
                    {
                        try
                        {
                            bool bDevice = true;
                            // A circuit that lists the panel among its elements feeds the panel,
                            // so its slot belongs to the upstream panel and is not counted.
                            foreach (FamilyInstance fi in Circuit.ElectricalSystem_Elements(circ))
                            {
                                if (fi.Id == panel.Id)
                                {
                                    bDevice = false;
                                }
                            }
                            if (bDevice)
                            {
                                int iEndSlot = circ.StartSlot;
                                if (iEndSlot > iNumberOfCircuits)
                                {
                                    // Example: the parameter says 24 and a circuit the panel feeds
                                    // starts at slot 30, so the result is 30. A start slot of 12
                                    // would leave 24.
                                    iNumberOfCircuits = iEndSlot;
                                }
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            //weird stuff. Can't seem to get around this.
                        }
                    }
                }
            }
            return iNumberOfCircuits;
        }


        public static DistributionSysType GetVoltageSystem(FamilyInstance panel)
        {
            // The distribution system is read from an element id parameter on the instance.
            Parameter pVoltage = panel.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM);
            if (pVoltage != null && pVoltage.HasValue)
            {
                Autodesk.Revit.DB.ElementId idVoltage = pVoltage.AsElementId();
                // An invalid id gives a null element, and so a null result.
                DistributionSysType eVoltage = (DistributionSysType)panel.Document.GetElement(idVoltage);
                return eVoltage;
            }
            return null;
        }
        public static DistributionSysType GetSecondaryVoltageSystem(FamilyInstance panel)
        {
            Parameter pVoltage = panel.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_SECONDARY_DISTRIBSYS);
            if (pVoltage != null && pVoltage.HasValue)
            {
                Autodesk.Revit.DB.ElementId idVoltage = pVoltage.AsElementId();
                DistributionSysType eVoltage = (DistributionSysType)panel.Document.GetElement(idVoltage);
                return eVoltage;
            }
            return null;
        }

        public static double GetVoltageLineToNeutral(FamilyInstance panel)
        {
            DistributionSysType ds = GetVoltageSystem(panel);
            return GetVoltageLineToNeutral(ds);
        }
        public static double GetSecondaryVoltageLineToNeutral(FamilyInstance panel)
        {
            DistributionSysType ds = GetSecondaryVoltageSystem(panel);
            return GetVoltageLineToNeutral(ds);
        }

        /// <summary>
        /// Uses line-to-ground when present. Otherwise line-to-line is divided by root 3 for three
        /// phase systems, for example 208 / 1.732 ≈ 120, and by 2 for single phase, 240 / 2 = 120.
        /// </summary>
        public static double GetVoltageLineToNeutral(DistributionSysType ds)
        {
            // Returns 0 when there is no system or when neither voltage is set.
            double voltage = 0;
            if (ds != null)
            {
                VoltageType vt = ds.VoltageLineToGround;
                if (vt != null)
                {
                    voltage = vt.Actual();
                }
                else
                {
                    vt = ds.VoltageLineToLine;
                    if (vt != null)
                    {
                        if (ds.ElectricalPhase == ElectricalPhase.ThreePhase)
                        {
                            voltage = vt.Actual() / DMUtil.root3;
                        }
                        else
                        {
                            voltage = vt.Actual() / 2;
                        }
                    }
                }
            }
            return voltage;
        }
        public static double GetVoltageLineToLine(FamilyInstance panel)
        {
            DistributionSysType ds = GetVoltageSystem(panel);
            return GetVoltageLineToLine(ds);
        }
        public static double GetSecondaryVoltageLineToLine(FamilyInstance panel)
        {
            DistributionSysType ds = GetSecondaryVoltageSystem(panel);
            return GetVoltageLineToLine(ds);
        }

        public static double GetVoltageLineToLine(DistributionSysType ds)
        {
            if (ds != null)
            {
                VoltageType vt = ds.VoltageLineToLine;
                if (vt != null)
                {
                    return vt.Actual();
                }
            }
            return 0;
        }

        public static int GetVoltageLineToLineInt(FamilyInstance panel)
        {
            double dVoltage = GetVoltageLineToLine(panel);
            // Convert.ToInt32 rounds to the nearest integer and sends halves to the even
            // neighbour. For example, 207.5 gives 208 and 208.5 also gives 208.
            return Convert.ToInt32(dVoltage);
        }
        public static double GetVoltageWires(FamilyInstance panel)
        {
			DistributionSysType ds = GetVoltageSystem(panel);
			if (ds != null)
			{
                // NumWires is an integer and is widened to double for the return value.
                return ds.NumWires;
			}
            return 0;
        }
        /// <summary>
        /// Defaults to 3 when there is no secondary system. Single phase also gives 3; otherwise
        /// the result is wires minus one, for example 4 wires gives 3.
        /// </summary>
        public static int GetSecondaryVoltagePhases(FamilyInstance panel)
        {
            // Starts at 3, so a missing secondary system and a single phase one give the same
            // answer.
            int result = 3;
            DistributionSysType ds = GetSecondaryVoltageSystem(panel);
            if (ds != null)
            {
                if(ds.ElectricalPhase == ElectricalPhase.SinglePhase)
                {
                    result = 3;
                }
                else
                {
                    // Example: a 4-wire secondary system gives 3, and a 3-wire one gives 2.
                    result = ds.NumWires - 1;
                }
            }
            return result;
        }
        public static double GetSecondaryVoltageWires(FamilyInstance panel)
        {
            DistributionSysType ds = GetSecondaryVoltageSystem(panel);
            if (ds != null)
            {
                return ds.NumWires;
            }
            return 0;
        }


        /// <summary>
        /// Returns false only for part type 14 families whose feed-through lugs parameter is 1.
        /// Every other case, including null, returns true.
        /// </summary>
        public static bool HasTaps(FamilyInstance panel)
        {
            if(panel != null)
            {
				// Both the part type and the feed-through lugs value are read from the family, not
				// from the instance or its type.
				Parameter p = panel.Symbol.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
				if (p != null)
                {
                    if(p.AsInteger() == 14)
                    {
                        Parameter pSecondaryPowerOutputTaps = panel.Symbol.Family.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_FEED_THRU_LUGS_PARAM);
                        if(pSecondaryPowerOutputTaps != null && pSecondaryPowerOutputTaps.AsInteger() == 1)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

		public static void UpdateCircuit(ElectricalSystem es)
		{
			// Null or deleted circuits are ignored.
			if (es == null || !es.IsValidObject)
			{
				return;
			}

			UpdateCircuit(es, es.BaseEquipment);
		}

		/// <summary>
		/// Only fire branch circuits are updated. Feeders and circuits whose category rejects bound
		/// parameters return null.
		/// </summary>
		public static DMElementInfo UpdateCircuit(ElectricalSystem es, FamilyInstance panel)
		{
			if (!es.Category.AllowsBoundParameters) return null;
			if (!Circuit.IsFire(es))
			{
				return null;
			}

			Document doc = es.Document;

			FamilyInstance fiFeederBase;
			// IsFeeder also reports the feeder's base, which is not used here. Only branch
			// circuits go on to be updated.
			if (!Circuit.IsFeeder(es, out fiFeederBase))
			{
				DMElementInfo odi = es.GetCircuitInfo();

				// The description and length are computed first and then written together by
				// SetCircuitParameters, which also saves the circuit info.
				string sDescription = Circuit.GetDescription(es, odi, false, true);
				double dCircuitLength = Circuit.CalculateCircuitLegth(es, true);
				SetCircuitParameters(es, sDescription, dCircuitLength, true);

				// update the end-of-line label on the one-line devices
				System.Collections.Generic.List<ElementId> olidl_old = odi.GetIdList("OL_Device");
				foreach (ElementId id in olidl_old)
				{
					FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
					// The element is cast with as and then used directly, so each id under
					// OL_Device is expected to name a family instance.
					if (!fi.IsEditable()) continue;
					FamilyInstance fia = OneLineDiagram.DeviceModelFromOneLine(fi);
					// The element info is read only to check the bEOL flag. Nothing is written
					// back to it.
					DMElementInfo fii = fi.GetElementInfoReadOnly();
					// End-of-line labels are written only on one-line devices flagged bEOL, and
					// only where the element can be edited.
					if (fii.GetBool("bEOL"))
					{
						fi.SetParam(DMP.SYVAREN_EndOfLineLabel, Circuit.EndOfLine.GetEndOfLineDeviceLabel(es).ToString(), true);
					}
				}

				//update all the feeders, too
				System.Collections.Generic.List<ElementId> olidl = odi.GetIdList("OL_Feeder");
				foreach (ElementId id in olidl)
				{
					// Feeder and branch circuit one-line symbols both receive the circuit's data.
					// Missing symbols and ones that cannot be edited are skipped.
					if (doc.GetElement(id) is FamilyInstance fi && fi.IsEditable())
					{
						OneLineDiagram.TransferData(es, fi, false);
					}
				}
				System.Collections.Generic.List<ElementId> olidl_test = odi.GetIdList("OL_BranchCircuit");
				foreach (ElementId ele_id in olidl_test)
				{
					if (doc.GetElement(ele_id) is FamilyInstance fi && fi.IsEditable())
					{
						OneLineDiagram.TransferData(es, fi, false);
					}
				}
				
				// The returned info is the same object that SetCircuitParameters filled and saved.
				es.SetModifiedTimeStamp();
				return odi;
			}

			return null;
        }


        public static void SetCircuitParameters(ElectricalSystem es)
        {
			DMElementInfo odi = es.GetCircuitInfo();
            // This passes false as the last argument to GetDescription, where UpdateCircuit passes
            // true, and leaves isBranchCircuit at its default.
            string sDescription = Circuit.GetDescription(es, odi, false, false);
            double dCircuitLength = Circuit.CalculateCircuitLegth(es, true);
            SetCircuitParameters(es, sDescription, dCircuitLength);
        }
		/// <summary>
		/// Cable falls back to the circuit type's default group when unset or when wire size is -1.
		/// Size code 2 is resolved through the wire size cache.
		/// </summary>
		public static void SetCircuitParameters(ElectricalSystem es, string sDescription, double dCircuitLength, bool isBranchCircuit = true)
		{
			DMElementInfo odi = es.GetCircuitInfo();

			// ctm may be null. Each later use falls back to an empty string.
			CircuitTypeModel ctm = Circuit.CircuitTypeServices.GetCircuitTypeFromCircuit(es, es.Document);
			string sCircuitType = ctm?.Label ?? ""; 
			int iWireSize = odi.GetInt(CircuitFields.iWireSize);
			string sxPolyWireSize = odi.GetString(CircuitFields.sxWireSize);
			string sPolyWireSize = odi.GetString(CircuitFields.sWireSize);

			string conductorWireSize = sxPolyWireSize;
			// This is tested first, so an iWireSize of -1 uses the default group even when custom
			// text is stored.
			if (string.IsNullOrEmpty(conductorWireSize) || iWireSize == -1)
			{
				conductorWireSize = ctm?.DefaultCableGroup ?? "";
			}
			else if (iWireSize == 30)
			{
				// Code 30 keeps the stored text unchanged.
				conductorWireSize = sxPolyWireSize; //custom
			}
			else if (iWireSize == 2)
			{
				// Code 2 maps the stored name to the group of the matching wire size found in the
				// cache.
				WireSize ws = WireSizeCache.FindByName(es.Document, sxPolyWireSize, true); //use cache for now
				conductorWireSize = ws.sxWireSizeGroup;
			}

			// The conductor value is the stored wire size text, or the circuit type's default size
			// when that text is empty.
			string conductorLocalIdentifier = sPolyWireSize;
			if (string.IsNullOrEmpty(conductorLocalIdentifier))
			{
				conductorLocalIdentifier = ctm?.DefaultCableSize ?? "";
			}


			es.SetParam(DMP.SYVAREN_Cable, conductorWireSize, true);
			es.SetParam(DMP.SYVAREN_Conductor, conductorLocalIdentifier, true);
			es.SetParam(DMP.SYVAREN_Type, sCircuitType, true);
			es.SetParam(DMP.SYVAREN_Length, dCircuitLength);
			// The class index is 0 for class A and 1 otherwise, and the letter is stored beside
			// it.
			es.SetParam(DMP.SYVAREN_Class_Index, Circuit.EndOfLine.IsClassA(es) ? 0 : 1);
			es.SetParam(DMP.SYVAREN_Class, Circuit.EndOfLine.IsClassA(es) ? "A" : "B", true);
			es.SetParam(DMP.SYVAREN_EndOfLineLabel, Circuit.EndOfLine.GetEndOfLineDeviceLabel(es).ToString(), true);

			int iWireCount = 0;
			// Walks each connector of each element on the circuit, and each connector it touches,
			// to find the wires attached to the circuit's devices.
			foreach (Autodesk.Revit.DB.Element e in Circuit.ElectricalSystem_Elements(es))
			{
				FamilyInstance fi = e as FamilyInstance;
				if (fi != null)
				{
					if (fi.MEPModel != null)
					{
						foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
						{
							foreach (Connector c2 in c.AllRefs)
							{
								Autodesk.Revit.DB.Element e2 = c2.Owner;
								if (e2 is Autodesk.Revit.DB.Electrical.Wire)
								{
									Autodesk.Revit.DB.Electrical.Wire wire_e2 = (Autodesk.Revit.DB.Electrical.Wire)e2;

									// A wire without the panel parameter is skipped. A wire is
									// also skipped unless both its panel name and its circuit
									// number are present and match.
									Parameter pp2 = wire_e2.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM);
									if (pp2 != null)
									{
										Parameter pp3 = wire_e2.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);
										// Only wires whose panel name and circuit number match
										// this circuit get the values. A wire that touches a
										// device on another circuit is left alone.
										if (pp3 != null && es.PanelName == pp2.AsString() && es.CircuitNumber == pp3.AsString())
										{
											wire_e2.SetParam(DMP.SYVAREN_Length, dCircuitLength);
											wire_e2.SetParam(DMP.SYVAREN_Cable, conductorWireSize, true);
											wire_e2.SetParam(DMP.SYVAREN_Conductor, conductorLocalIdentifier, true);
											wire_e2.SetParam(DMP.SYVAREN_Type, sCircuitType, true);
										}
									}
								}
							}
						}
					}
				}
			}

			odi.SetInt("iDeviceCount", iWireCount);
			
			// Called after every parameter write, so the saved info includes the iDeviceCount just
			// set.
			odi.SaveDuringTransaction();
		}

        /// <summary>
        /// Returns the first fire panel found on the circuit, or null when there is none.
        /// </summary>
        public static FamilyInstance FindDownstreamPanelOnCircuit(ElectricalSystem es)
        {
            List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels = new List<Tuple<FamilyInstance, ElectricalSystem>>();
            List<int> elementIds = new List<int>();
            FindDownstreamPanelOnCircuit(es, ref downstreamPanels, ref elementIds);
            if (downstreamPanels.Count > 0)
            {
                return downstreamPanels[0].Item1;
            }
            return null;
        }

        public static void FindDownstreamPanelOnCircuit(ElectricalSystem es, ref List<Tuple<FamilyInstance, ElectricalSystem>> downstreamPanels, ref List<int> elementIds)
        {
            // Passing false limits the search to fire panels fed back through the circuit's base.
            FindDownstreamOneLineDeviceOnCircuit(es, ref downstreamPanels, ref elementIds, false);
        }

		/// <summary>
		/// Family type loads take their quantities from the panel info, while instance loads carry
		/// their own quantity. Entries with quantity 0 or less are left out.
		/// </summary>
		public static List<FireLoad> GetLoads(FamilyInstance panel)
        {
            List<FireLoad> loads = new List<FireLoad>();

            // A null panel, or one missing either info record, gives an empty list.
            if (panel == null) return loads;
            DMElementInfo fiInfo = panel.GetFamilyInfo();
            DMElementInfo piInfo = panel.GetPanelInfo();
            if (piInfo == null || fiInfo == null) return loads;

            // family type level load fields
            int iTypeId = fiInfo.GetInt(ElementInfo.DMFamily.TypeName(panel.Symbol.Name));
            List<LoadModel> famFireLoads = DMFamilyLoad.GetFirePanelLoads(fiInfo, iTypeId);
            if (famFireLoads != null && famFireLoads.Count > 0)
            {
                foreach (LoadModel famFireLoad in famFireLoads)
                {
                    if (famFireLoad == null) continue;

                    // The quantity for a type-level load is stored on the panel, under the key
                    // that GetFireFamilyKeyPrefix builds for Quantity.
                    string sPrefix = famFireLoad.GetFireFamilyKeyPrefix("Quantity");
                    int quantity = piInfo.GetInt(sPrefix);
                    if (quantity > 0)
                    {
                        // Missing values count as 0. Example: a type load with alarm 0.5, no
                        // standby and a panel quantity of 2 gives one FireLoad with alarm 0.5,
                        // standby 0 and quantity 2.
                        double standby = famFireLoad.StandbyLoad ?? 0.0;
                        double alarm = famFireLoad.AlarmLoad ?? 0.0;
                        loads.Add(new FireLoad() { Name = famFireLoad.Name, StandbyLoad = standby, AlarmLoad = alarm, Quantity = quantity });
                    }
                }
            }

            // instance level load fields
            List<LoadModel> instFireLoads = DMInstanceLoad.GetFirePanelLoads(piInfo);
            if (instFireLoads != null && instFireLoads.Count > 0)
            {
                foreach (LoadModel instFireLoad in instFireLoads)
                {
                    if (instFireLoad == null) continue;
                    // A missing quantity counts as 0 and is dropped, the same as a zero or
                    // negative one.
                    int quantity = instFireLoad.Quantity ?? 0;
                    if (quantity <= 0) continue;

                    double standby = instFireLoad.StandbyLoad ?? 0.0;
                    double alarm = instFireLoad.AlarmLoad ?? 0.0;
                    loads.Add(new FireLoad() { Name = instFireLoad.Name, StandbyLoad = standby, AlarmLoad = alarm, Quantity = quantity });
                }
            }


            return loads;
        }

        /// <summary>
        /// Counts identical FireLoad values per connector. Equal loads merge according to
        /// FireLoad's equality, and the result is sorted by name in natural order.
        /// </summary>
        public static List<KeyValuePair<FireLoad, int>> GetDeviceLoads(ElectricalSystem es)
        {
            // Keys merge by FireLoad equality, so equal loads from different connectors share one
            // count.
            Dictionary<FireLoad, int> lstLoads = new Dictionary<FireLoad, int>();

            // The speaker power voltage comes from the circuit's base equipment, read through a
            // null-conditional, and is passed to every device load lookup.
            double dSpeakerPowerVoltage = Circuit.GetSpeakerPowerVoltage(es?.BaseEquipment);

            List<(FamilyInstance, Connector)> lstConnectors = CustomConnectorLoadHelper.GetDeviceConnectorsViaSystemRefs(es);

            // No connectors gives an empty list rather than null.
            if (lstConnectors == null || lstConnectors.Count == 0) return new List<KeyValuePair<FireLoad, int>>();


            foreach ((FamilyInstance fiDevice, Connector connector) in lstConnectors)
            {
                // The connector's description names which load on the device applies.
                string sLoadName = connector.Description;
                Circuit.TryGetDeviceLoad(fiDevice, sLoadName, out FireLoad load, dSpeakerPowerVoltage);

                // Connectors that yield no load are not counted.
                if (load != null)
                {
                    if (lstLoads.ContainsKey(load))
                    {
                        // Example: three connectors that give equal loads end up as one key with a
                        // count of 3.
                        lstLoads[load]++;
                    }
                    else
                    {
                        lstLoads[load] = 1;
                    }
                }
            }

            List<KeyValuePair<FireLoad, int>> listKVP;
            using (var cmp = new DMUtil.NaturalComparer())
            {
                // A null key sorts as an empty name. The comparer is disposed once the sorted list
                // has been built.
                listKVP = lstLoads.OrderBy(kv => kv.Key?.Name ?? string.Empty, cmp).ToList();
            }

            return listKVP;
        }

        public static List<KeyValuePair<FireLoad, int>> GetDeviceLoadsOnPanel(FamilyInstance panel)
        {
            Dictionary<FireLoad, int> lstLoads = new Dictionary<FireLoad, int>();

            // Returns null for a null panel, unlike the empty list returned elsewhere.
            if (panel == null) return null;
            List<ElectricalSystem> es;
            es = DistributionEquipmentShared.GetAllCircuits(panel);

            foreach (ElectricalSystem circuit in es)
            {
                // Non-fire circuits add nothing to the totals.
                if (!Circuit.IsFire(circuit)) continue;
                List<KeyValuePair<FireLoad, int>> lstDeviceLoads = DistributionEquipment.GetDeviceLoads(circuit);
                if (lstDeviceLoads != null && lstDeviceLoads.Count > 0)
                {
                    foreach (KeyValuePair<FireLoad, int> kv in lstDeviceLoads)
                    {
                        FireLoad load = kv.Key;
                        int iQuantity = kv.Value;
                        if (load == null) continue;

                        int existingLoadQuantity;
                        if (lstLoads.TryGetValue(load, out existingLoadQuantity))
                        {
                            // Counts for equal loads from several circuits are added together. For
                            // example, 4 on one circuit and 6 on another give 10.
                            lstLoads[load] = existingLoadQuantity + iQuantity;
                        }
                        else
                        {
                            lstLoads[load] = iQuantity;
                        }
                    }
                }
            }

			List<KeyValuePair<FireLoad, int>> listKVP;
			using (var cmp = new DMUtil.NaturalComparer())
			{
				listKVP = lstLoads.OrderBy(kv => kv.Key?.Name ?? string.Empty, cmp).ToList();
			}

			return listKVP;
        }


		private static List<FamilyInstance> PromptUser_ForFamilyInstances(Document doc, string dialogTitle)
		{
			// Stays null unless the user confirms the dialog.
			List<FamilyInstance> fiResult = null;

			// The dialog runs inside its own Caches scope. If a scope is already open, that scope
			// is shared and nothing is cleared when this one ends.
			using (Caches caches = new Caches(cachePanelInfo: true))
			{
				using (ElementInfo.FamilyInfoCache fic = new ElementInfo.FamilyInfoCache())
				{
					SelectMultiDistributionEquipmentModel cemm = new SelectMultiDistributionEquipmentModel();
					SelectMultiDistributionEquipmentViewModel cemv = new SelectMultiDistributionEquipmentViewModel(cemm, doc);
                    cemv.DialogTitle = dialogTitle;
                    SelectMultiDistributionEquipmentView cev = new SelectMultiDistributionEquipmentView(cemv);
					if (cev == null) return null;

					cev.ShowDialog();

					// DialogResult is nullable. Only an explicit true counts as confirmation, and
					// a cancel or close returns null.
					if (cev.DialogResult.HasValue && cev.DialogResult.Value)
					{
						// Returns the fi of each panel the user selected, in the order the view
						// model holds them.
						fiResult = cemv.SelectedPanels.Select(x => x.fi).ToList();
					}
                   
                }
			}

            return fiResult;
		}

		public static List<FamilyInstance> PromptUser_Multi(Document doc, string dialogTitle = "Select Panel")
		{
			return PromptUser_ForFamilyInstances(doc, dialogTitle);
		}


		public static FamilyInstance PromptUser(Document doc, string dialogTitle = "Select Panel")
		{
			// Only the first selected panel is returned. A cancel or an empty selection gives
			// null.
			List<FamilyInstance> fiResult = PromptUser_ForFamilyInstances(doc, dialogTitle);
            if(fiResult != null && fiResult.Count > 0)
            {
                return fiResult[0];
            }
            return null;
		}

        public static bool CanConnect(FamilyInstance panelUpstream, FamilyInstance deviceDownstream)
        {
			// The messages go straight to the user. The caller only sees false.
			if (!DistributionEquipment.IsFirePanel(panelUpstream))
			{
				DMUtil.MessageBox("Cannot connect to selected device.\nIt is not a panel.");
				return false;
			}
			// The id test stops a panel from being connected to itself.
			if (panelUpstream.Id == deviceDownstream.Id)
			{
				DMUtil.MessageBox("Cannot connect panel to itself.");
				return false;
			}
            return true;
		}

		public static ElectricalSystem Connect(FamilyInstance panelUpstream, FamilyInstance deviceDownstream)
        {
            bool bSecondConnectionPossible = false;
            return Connect(panelUpstream, deviceDownstream, out bSecondConnectionPossible);
        }

        /// <summary>
        /// For a device with two fire alarm connectors, the free one is used first. When the
        /// primary is used, bSecondConnectionPossible reports whether the secondary is still free,
        /// and the new circuit is tagged as feeder 1 so FindFeeders orders it first.
        /// </summary>
        public static ElectricalSystem Connect(FamilyInstance panelUpstream, FamilyInstance deviceDownstream, out bool bSecondConnectionPossible)
        {
            bSecondConnectionPossible = false;
            Document doc = panelUpstream.Document;

            Connector primary = null;
            Connector secondary = null;

            // panelUpstream's document is read before this test, so panelUpstream must not be
            // null. A missing or invalid downstream device gives null.
            if (deviceDownstream == null || !deviceDownstream.IsValidObject)
            {
                return null;
            }

            // The first two electrical fire alarm connectors, in enumeration order, become primary
            // and secondary. Any further ones are ignored.
            foreach (Connector connector in deviceDownstream.MEPModel.ConnectorManager.Connectors)
            {
                if (connector.Domain == Domain.DomainElectrical
                    && connector.ElectricalSystemType == ElectricalSystemType.FireAlarm)
                {
                    if (primary == null)
                    {
                        primary = connector;
                    }
                    else if (secondary == null)
                    {
                        secondary = connector;
                    }
                }
            }

            // This path is for devices with two fire alarm connectors. A free primary is tried
            // first, then a free secondary, then any connector that no circuit references.
            if (secondary != null)
            {
                // An AllRefs size of 0 means nothing is connected to the connector.
                if (primary.AllRefs.Size == 0)
                {
                    using (Transaction t = new Transaction(doc, "Connected panel"))
                    {
                        t.Start();
                        // ElectricalSystem.Create builds a circuit from the connector, and
                        // SetPanel then assigns the upstream panel. If assigning fails, the whole
                        // transaction is rolled back, including the new circuit.
                        ElectricalSystem es = ElectricalSystem.Create(primary, primary.ElectricalSystemType);
                        es.MarkEditable();
                        if (es.SetPanel(panelUpstream, deviceDownstream))
                        {
                            t.Commit();
                            // The secondary is tested after the commit, so the answer reflects the
                            // model with the new circuit in place.
                            bSecondConnectionPossible = secondary.AllRefs.Size == 0;

							if (bSecondConnectionPossible)
							{
								// mark this circuit as the first feeder
								DMElementInfo di = es.GetCircuitInfo();
								di.SetInt("iFeederNumber", 1);
								// This Save happens after the transaction has committed.
								di.Save();
							}
							return es;
                        }

                        t.RollBack();
                        return null;
                    }
                }
                // Reached only when the primary is already connected. A circuit made on the
                // secondary gets no feeder number.
                if (secondary.AllRefs.Size == 0)
                {
                    using (Transaction t = new Transaction(doc, "Connected panel"))
                    {
                        t.Start();
                        ElectricalSystem es = ElectricalSystem.Create(secondary, secondary.ElectricalSystemType);
                        es.MarkEditable();
                        if (es.SetPanel(panelUpstream, deviceDownstream))
                        {
                            t.Commit();
                            return es;
                        }

                        t.RollBack();
                        return null;
                    }
                }

                List<ElectricalSystem> lstFeeders = DistributionEquipment.FindFeeders(deviceDownstream);

                List<Connector> lstPrimarySecondary = new List<Connector>();
                lstPrimarySecondary.Add(primary);
                lstPrimarySecondary.Add(secondary);

                // A connector none of whose references is a circuit is treated as free, and a new
                // circuit is made on it.
                foreach (Connector connector in lstPrimarySecondary)
                {
                    bool bSkip = false;
                    foreach (Connector cRef in connector.AllRefs)
                    {
                        ElectricalSystem esRef = cRef.Owner as ElectricalSystem;
                        if (esRef != null)
                        {
                            bSkip = true;
                        }
                    }
                    if (!bSkip)
                    {
                        return Connect_SetPanel(connector, panelUpstream, deviceDownstream);
                    }
                }

                //will only get here if there is a Primary and Secondary, both in use
                DMUtil.MessageBox("Error connecting device.\n\nUse standard Revit commands to connect this device.");
            }
            else if (primary != null)
            {
                // On a single-connector device, a connector with nothing attached simply gets a
                // new circuit.
                if (primary.AllRefs.Size == 0)
                {
                    return Connect_SetPanel(primary, panelUpstream, deviceDownstream);
                }

                // On a single connector device, an existing feeder from another panel is moved to
                // panelUpstream. One already fed from panelUpstream gives a message and null.
                foreach (ElectricalSystem feeder in DistributionEquipment.FindFeeders(deviceDownstream))
                {
                    // Only the first feeder is considered, because every path inside the loop
                    // returns.
                    if (feeder.BaseEquipment == null || feeder.BaseEquipment.Id != panelUpstream.Id)
                    {
                        using (Transaction t = new Transaction(doc, "Connected panel"))
                        {
                            t.Start();
                            if (feeder.SetPanel(panelUpstream, deviceDownstream))
                            {
                                t.Commit();
                                return feeder;
                            }

                            t.RollBack();
                            return null;
                        }
                    }
                    DMUtil.MessageBox(deviceDownstream.Name + " is already fed from " + panelUpstream.Name + ".");
                    return null;
                }

                // Reached when the device is connected but has no fire-panel feeder. The first
                // circuit the connector references is moved to panelUpstream in the same way.
                foreach (Connector cRef in primary.AllRefs)
                {
                    ElectricalSystem esRef = cRef.Owner as ElectricalSystem;
                    if (esRef != null)
                    {
                        if (esRef.BaseEquipment == null || esRef.BaseEquipment.Id != panelUpstream.Id)
                        {
                            using (Transaction t = new Transaction(doc, "Connected panel"))
                            {
                                t.Start();
                                if (esRef.SetPanel(panelUpstream, deviceDownstream))
                                {
                                    t.Commit();
                                }
                                else
                                {
                                    t.RollBack();
                                    return null;
                                }
                            }
                            return esRef;
                        }
                        DMUtil.MessageBox(deviceDownstream.Name + " is already fed from " + panelUpstream.Name + ".");
                        return null;
                    }
                }


                // The connector has references but none of them is a circuit, so a new circuit is
                // created on it.
                return Connect_SetPanel(primary, panelUpstream, deviceDownstream);
            }
            // A device with no fire alarm connector cannot be connected, and null is returned.
            return null;
        }
        /// <summary>
        /// Starts its own transaction, which Revit does not allow while another transaction is open
        /// on the same document.
        /// </summary>
        static ElectricalSystem Connect_SetPanel(Connector con, FamilyInstance panelUpstream, FamilyInstance deviceDownstream)
        {
            using (Transaction t = new Transaction(panelUpstream.Document, "connection"))
            {
                t.Start();
                ElectricalSystem es = ElectricalSystem.Create(con, con.ElectricalSystemType);
                es.MarkEditable();
                if (es.SetPanel(panelUpstream, deviceDownstream))
                {
                    t.Commit();
                    return es;
                }

                t.RollBack();
                return null;
            }
        }

        public static ElectricalSystem Connect(ElectricalSystem es, FamilyInstance deviceDownstream)
        {
            bool bSecondConnectionPossible = false;
            // Forwards with a throwaway flag.
            return Connect(es, deviceDownstream, out bSecondConnectionPossible);
        }
        /// <summary>
        /// Always returns null and leaves the flag false.
        /// </summary>
        public static ElectricalSystem Connect(ElectricalSystem es, FamilyInstance deviceDownstream, out bool bSecondConnectionPossible)
        {
            bSecondConnectionPossible = false;
            return null;
        }

        public static void UpdatePanelAndFeederParameters(FamilyInstance panel)
        {
            bool bDisplayError = false;
            UpdatePanelAndFeederParameters(panel, ref bDisplayError);
        }

        public static void UpdatePanelAndFeederParameters(FamilyInstance panel, ref bool bDisplayError)
        {
            // Only the panel's own parameters are updated here. Circuits are not touched.
            UpdatePanelParameters(panel, ref bDisplayError);
        }

        public static void UpdatePanelParameters(FamilyInstance panel)
        {
			bool bDisplayError = false;
			// Forwards with a local error flag that the caller never sees.
			UpdatePanelParameters(panel, ref bDisplayError);
		}

        /// <summary>
        /// Alarm and standby totals are load times quantity summed over panel loads and fire device
        /// loads. Example: 10 devices at 0.02 A alarm add 0.2 A.
        /// </summary>
        public static void UpdatePanelParameters(FamilyInstance panel, ref bool bDisplayError)
        {
            // Panels that fail CanModifyOrReport are left unchanged, and their time stamp is not
            // set.
            if (!panel.CanModifyOrReport()) return;


            double dAmpsAlarm = 0;
            double dAmpsStandby = 0;

            // The panel's own loads, from its type and its instance, are multiplied by their
            // stored quantities.
            List<FireLoad> loads = DistributionEquipment.GetLoads(panel);
            foreach (FireLoad load in loads)
            {
                dAmpsAlarm += load.AlarmLoad * load.Quantity;
                dAmpsStandby += load.StandbyLoad * load.Quantity;
            }
            // Device loads from every fire circuit on the panel are added on top. Example: 10
            // devices at 0.02 A standby add 0.2 A to the standby total.
            foreach (KeyValuePair<FireLoad, int> kv in DistributionEquipment.GetDeviceLoadsOnPanel(panel))
            {
                FireLoad load = kv.Key;
                int iQuantity = kv.Value;

                dAmpsAlarm += load.AlarmLoad * iQuantity;
                dAmpsStandby += load.StandbyLoad * iQuantity;
            }

            // Both totals are written in a single pass, after all the loads have been summed.
            panel.SetParam(DMP.SYVAREN_AlarmLoad, dAmpsAlarm);
            panel.SetParam(DMP.SYVAREN_StandbyLoad, dAmpsStandby);

            panel.SetModifiedTimeStamp();
        }

        public static List<ElementId> UpdatePanelParameters(Document doc, IEnumerable<FamilyInstance> panels, bool updateOneLine = false)
        {
            // The returned list holds the ids of panels whose update threw. An empty list means
            // every panel succeeded or none were given.
            List<ElementId> lstError = new List<ElementId>();
            List<ElementId> lstSuccess = new List<ElementId>();

            if(doc == null || panels == null)
            {
                return lstError;
            }

            // This prevents processing the same panel multiple times in a single call.
            var distinctPanels = panels.Where(p => p != null)
                .GroupBy(p => p.Id)
                .Select(g => g.First())
                .ToList();


            // Null entries and repeated ids are removed before the loop, so an input of only nulls
            // returns at once.
            if (distinctPanels.Count == 0)
            {
                return lstError;
            }

            foreach (FamilyInstance panel in distinctPanels)
            {
                // Each panel gets its own transaction, so one failure does not undo the panels
                // before it.
                Transaction tx1 = null; // the TX for updating the panel
                try
                {
                    // Example: a panel named FACP-1 with updateOneLine set gives the transaction
                    // name Update FACP-1 and One-Line.
                    string sTransactionName = updateOneLine ? "Update " + panel.Name + " and One-Line" : "Update " + panel.Name;
                    tx1 = new Transaction(doc, sTransactionName);
                    tx1.Start();

                    DistributionEquipment.UpdatePanelParameters(panel);
                    // The panel transaction is committed before the one-line transfer, so that
                    // transfer runs outside it. The status check below avoids committing twice.
                    if (updateOneLine)
                    {
                        tx1.Commit();
                        OneLineDiagram.TransferDataFromEquipment(panel);
                    }

                    // Without updateOneLine the transaction is still open here and is committed.
                    // With it, the earlier commit has already closed it.
                    if (tx1.GetStatus() == TransactionStatus.Started)
                    {
                        tx1.Commit();
                    }
                    lstSuccess.Add(panel.Id);
                    
                }
                catch
                {
                    // Any exception rolls back a transaction that is still open. An exception
                    // thrown after the commit records the panel as failed without undoing the
                    // commit.
                    if (tx1 != null && tx1.GetStatus() == TransactionStatus.Started)
                    {
                        tx1.RollBack();
                    }
                    lstError.Add(panel.Id);
                }
                finally
                {
                    // The transaction is disposed on every path.
                    tx1?.Dispose();
                }
            }
            return lstError;
        }

        public static void CommandUpdateSchedule(UIDocument uidoc, string sCommandName)
        {
            // A null result means the user cancelled or the view did not allow a pick, so nothing
            // is started.
            Element element = DistributionEquipment.SelectSchedule("Select schedule to update:", uidoc);
            
            if(element != null)
            {
                // The special check collects workshared elements that cannot be edited, so the
                // report after the group can tell the user the schedule was not updated.
                NotModifiableSingleton.Instance.StartSpecialCheck(el => el != null && el.Document.IsWorkshared && !el.IsEditable());

                using (TransactionGroup tg = new TransactionGroup(element.Document, sCommandName))
                {
                    // The work runs inside one group that is assimilated into a single undo entry
                    // named after the command.
                    tg.Start();

                    DMElementInfo odi = element.GetElementInfoReadOnly();
                    // Circuit types are loaded for the document before either schedule is rebuilt.
                    Circuit.CircuitTypeServices.Load(uidoc.Document);

                    // Only the key's presence selects the schedule kind, and its value is
                    // discarded. Battery is tested first, so an element with both keys is treated
                    // as a battery schedule.
                    if(odi.TryGetInt("BatterySchedule", out int _))
                    {
                        Battery.UpdateSchedule(uidoc.Document.ActiveView, element, true);
                    }
                    else if(odi.TryGetInt("VoltageDropSchedule", out int _))
                    {
                        VoltageDrop.UpdateSchedule(uidoc.Document.ActiveView, element, true);
                    }

                    tg.Assimilate();
                }
                // The report runs after the group has closed, whichever schedule kind was updated.
                NotModifiableSingleton.Instance.SpecialReport("The schedule was not updated.", sCommandName);
            }
        }

        public static void CommandEditSchedule(UIDocument uidoc, string sCommandName)
        {
            Element element = DistributionEquipment.SelectSchedule("Select schedule to edit:", uidoc);

            if(element == null)
            {
                return;
            }

            DMElementInfo odi = element.GetElementInfoReadOnly();

            // Uses the same key test as CommandUpdateSchedule, but no transaction group is opened
            // here.
            if (odi.TryGetInt("BatterySchedule", out int _))
            {
                Battery.EditSchedule(uidoc, sCommandName, element);
            }
            else if (odi.TryGetInt("VoltageDropSchedule", out int _))
            {
                VoltageDrop.EditSchedule(uidoc, sCommandName, element);
            }
        }

        /// <summary>
        /// Retries until the user picks a battery or voltage drop schedule element or cancels. The
        /// selection is cleared first so the retry goes on to prompt.
        /// </summary>
        public static Element SelectSchedule(string sPrompt, UIDocument uidoc)
		{
            Element element = null;
            FamilyInstance fi = null;

            // Only the first selected element is tried.
            if (uidoc.Selection.GetElementIds().Count > 0)
            {
                element = uidoc.Document.GetElement(uidoc.Selection.GetElementIds().First());
                fi = element.GetFamilyInstanceFromElement();
            }

            // fi is null when nothing was selected or the selection did not resolve to a family
            // instance. The user is then prompted.
            if (fi == null)
            {
                Reference reference;
                try
                {
                    reference = uidoc.Selection.PickObject(ObjectType.Element, sPrompt);
                    element = uidoc.Document.GetElement(reference.ElementId);
                    fi = element.GetFamilyInstanceFromElement();
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                catch (InvalidOperationException)
                {
                    // sometimes you can click on the view and some categories can not be selected in the current view.
                    //   Result of this is thsi exception.
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return null;
                }
            }

            if (element == null)
            {
                return null;
            }

            DMElementInfo odi = element.GetElementInfoReadOnly();

            // An element is accepted only when it is one of these four annotation types and its
            // info holds either schedule key. fi plays no part in this test.
            if ((element is DetailLine || element is DetailNurbSpline || element is TextNote || element is FilledRegion) && (odi.TryGetInt("BatterySchedule", out int _) || odi.TryGetInt("VoltageDropSchedule", out int _)))
            {
				return element;
            }
            else
            {
                ICollection<ElementId> idc = new List<ElementId>();
                // Clearing the selection makes the recursive call go straight to PickObject. Each
                // wrong pick adds one level of recursion until a valid pick or a cancel.
                uidoc.Selection.SetElementIds(idc);
                return DistributionEquipment.SelectSchedule(sPrompt, uidoc);
            }
        }

		#region CanPanelDisplayOnSingleLine
		/// <summary>
		/// Panel info value -1, or an instance default, defers to the family type, which shows
		/// unless it says no. Panel value 1 or instance yes shows; anything else hides.
		/// </summary>
		public static bool CanPanelDisplayOnSingleLine(FamilyInstance fi)
        {
            // Fire panels read the panel info field. Every other element reads the instance field,
            // and both paths can fall back to the family type field.
            if(DistributionEquipment.IsFirePanel(fi))
            {
				DMElementInfo pii = fi.GetPanelInfo();
				int iPi = pii.GetInt(PanelFields.iShowOnOneLine);
				// Example: panel value -1 with the family type set to default gives true. Only a
				// type value of no hides the panel.
				if (iPi == -1)
				{
					DMElementInfo fi_family = fi.Symbol.Family.GetFamilyInfo();
					int typeId = fi_family.GetInt(ElementInfo.DMFamily.TypeName(fi.Symbol.Name));
					int iFamily = fi_family.GetInt(typeId, FamilyFields.iShowOnOneLine);
					if (iFamily == FamilyFields.Values.iNo)
					{
						return false;
					}
					return true;
				}
                else if(iPi == 1)
                {
                    // A panel value of 1 shows the panel whatever its type says. Any other value,
                    // such as 0, hides it.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
				DMElementInfo fii = fi.GetFamilyInstanceInfo();
				int iFi = fii.GetInt(InstanceFields.iShowOnOneLine);
				// As for panels, an instance left at default follows its type, which hides the
				// element only when it says no.
				if (iFi == InstanceFields.Values.iDefault)
                {
                    DMElementInfo fi_family = fi.Symbol.Family.GetFamilyInfo();
                    int typeId = fi_family.GetInt(ElementInfo.DMFamily.TypeName(fi.Symbol.Name));
                    int iFamily = fi_family.GetInt(typeId, FamilyFields.iShowOnOneLine);
                    if (iFamily == FamilyFields.Values.iNo)
                    {
                        return false;
                    }
                    return true;
                }
                else if(iFi == InstanceFields.Values.iYes)
                {
                    // An instance value of yes shows the element. Any other value hides it,
                    // without checking the type.
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
		#endregion
	}
}
