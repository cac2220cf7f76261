/*
 * Three interactive Revit commands for one-line (riser) diagrams live here: connecting two panel
 * graphics, placing a connection-point family in a family document, and copying labels between
 * diagram elements. Connecting resolves each picked graphic to its model equipment with
 * DeviceModelFromOneLine. It then links the two panels in the model, refreshes the downstream
 * panel's parameters and removes that panel's old feeder graphics from every view. Finally it
 * draws new feeders view by view. Each command runs its steps as separate transactions inside one
 * TransactionGroup, so a successful run becomes a single undo step and a failed one is rolled back
 * together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using ZallaNix.Utilities.Extensions;


namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        #region Connect One-Line Diagrams

        /// <summary>
        /// Asks for the downstream panel first and then the upstream one, because the feeder is
        /// drawn from the upstream graphic toward the downstream one. Any cancel or early check
        /// returns before a TransactionGroup is opened, so nothing in the document changes.
        /// </summary>
        public static void ConnectUI_Impl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;

            View vw = doc.ActiveView;

            ElementId selid;
            // Pressing Escape raises OperationCanceledException, which ends the command quietly.
            // InvalidOperationException means picking is not allowed in the active view.
            try
            {
                Reference sel = uidoc.Selection.PickObject(ObjectType.Element, "Select downstream fire alarm panel to connect:");
                selid = sel.ElementId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                DMUtil.MessageBox("You cannot run this command in the current view.");
                return;
            }

            Element downstreamPanel = doc.GetElement(selid);
            // The pick may land on a nested or related element, so it is first reduced to a family
            // instance and then mapped to the equipment instance in the model; only that model
            // instance can be connected.
            FamilyInstance downstreamOL = downstreamPanel.GetFamilyInstanceFromElement();
            FamilyInstance downstreamEq = DeviceModelFromOneLine(downstreamOL);
            if (downstreamEq is null)
            {
                DMUtil.MessageBox("Selected device is not connected to equipment in the model.");
                return;
            }
            else if (!DistributionEquipment.IsPanel(downstreamEq))
            {
                DMUtil.MessageBox("You must select a fire alarm panel.");
                return;
            }

            ElementId selidUpstream;
            try
            {
                Reference selUpstream = uidoc.Selection.PickObject(ObjectType.Element, "Select upstream fire alarm panel to connect to:");
                selidUpstream = selUpstream.ElementId;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return;
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                DMUtil.MessageBox("You cannot run this command in the current view.");
                return;
            }

            Element upstreamPanel = doc.GetElement(selidUpstream);
            FamilyInstance upstreamOL = upstreamPanel.GetFamilyInstanceFromElement();
            // Unlike the downstream pick, the upstream equipment is checked only for null here;
            // whether the pair can actually be linked is left to CanConnect below.
            FamilyInstance upstreamEq = DeviceModelFromOneLine(upstreamOL);
            if (upstreamEq is null)
            {
                DMUtil.MessageBox("You must select a fire alarm panel.");
                return;
            }

            // The group is started before CanConnect so that every later transaction, including
            // the parameter update and the deletions, can be undone or rolled back as one unit.
            using (TransactionGroup connectTransGroup = new(doc, commandName))
            {
                connectTransGroup.Start();

                if (!DistributionEquipment.CanConnect(upstreamEq, downstreamEq))
                {
                    connectTransGroup.RollBack();
                    return;
                }

                // A null result means no electrical system was created; the group is then rolled
                // back at the end instead of assimilated.
                ElectricalSystem newSys = DistributionEquipment.Connect(upstreamEq, downstreamEq);

                if (newSys is not null)
                {
                    using (Transaction setVoltageTransaction = new Transaction(doc, "Connect single-line"))
                    {
                        setVoltageTransaction.Start();
                        // The flag is passed by reference, but its value is not read afterwards.
                        bool badVoltage = false;
                        DistributionEquipment.UpdatePanelAndFeederParameters(downstreamEq, ref badVoltage);
                        setVoltageTransaction.Commit();
                    }

                    using (Transaction deleteTransaction = new Transaction(doc, "t"))
                    {
                        deleteTransaction.Start();

                        // The circuit number passed to DeleteFeeder depends on where the new
                        // system sits among the downstream panel's feeders. For example, with two
                        // feeders where the second one has the new system's Id, ckt becomes 2;
                        // with one feeder, or when the new system is first, it stays 1.
                        List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(downstreamEq);
                        int ckt = 1;
                        if (feeders.Count > 1 && feeders[1].Id == newSys.Id)
                        {
                            ckt = 2;
                        }

                        //old one-lines
                        foreach (FamilyInstance downLine in GetDownStreamOLD_AllView(downstreamEq))
                        {
                            // Every existing feeder graphic of the downstream equipment is
                            // deleted, in every view, using that graphic's own owner view.
                            DeleteFeeder(downLine, downstreamEq, downLine.OwnerViewId, ckt);
                        }
                        deleteTransaction.Commit();
                    }

                    //insert new feeder with info already in the model; i.e. connect devices in the model
                    List<Tuple<FamilyInstance, FamilyInstance>> pairings = GetUpstream_DownstreamOLDPair_AllView(upstreamOL, downstreamOL);
                    // Each tuple pairs an upstream graphic with a downstream graphic, and each
                    // pair is processed in the downstream graphic's owner view.
                    if (pairings is null) return;

                    foreach (var pair in pairings)
                    {
                        upstreamOL = pair.Item1;
                        downstreamOL = pair.Item2;
                        // The view variable is reassigned for each pair, so the active view read
                        // at the start is not used here.
                        vw = doc.GetElement(downstreamOL.OwnerViewId) as View;
                        if (vw is null || !vw.IsValidObject) continue;

                        // When the new circuit already appears on more than one downstream graphic
                        // in this view, each of them gets its own feeder. When the upstream
                        // graphic has no point location, nothing is drawn in this view for that
                        // case.
                        List<Tuple<FamilyInstance, FamilyInstance>> tups = GetDevicesOnCircuitInOneLine(newSys, vw.Id);
                        if (tups.Count > 1)
                        {
                            List<FamilyInstance> families = tups.Select(x => x.Item2).ToList();
                            LocationPoint lpPanel = upstreamOL.Location as LocationPoint;
                            if (lpPanel is not null)
                            {
                                // Feeders are drawn nearest first. Each pass picks the graphic
                                // closest to the upstream point, draws its feeder and keeps the
                                // rest for the next pass. For example, with graphics at distances
                                // 5, 2 and 8, the passes draw to 2, then 5, then 8. The list
                                // shrinks by at least the chosen graphic on each pass.
                                while (families.Count > 0)
                                {
                                    FamilyInstance closest = null;
                                    List<FamilyInstance> newFamilies = [];
                                    // A distance of 0 acts as "no located candidate yet". The
                                    // first located graphic always replaces the current pick, and
                                    // any graphic it displaces goes back into the list.
                                    double distance = 0;
                                    foreach (FamilyInstance f in families)
                                    {
                                        if (f is null || !f.IsValidObject) continue;
                                        LocationPoint lp = f.Location as LocationPoint;
                                        if (lp is not null)
                                        {
                                            if (distance == 0 || lpPanel.Point.DistanceTo(lp.Point) < distance)
                                            {
                                                if (closest is not null)
                                                {
                                                    newFamilies.Add(closest);
                                                }
                                                closest = f;
                                                distance = lpPanel.Point.DistanceTo(lp.Point);
                                            }
                                            else
                                            {
                                                newFamilies.Add(f);
                                            }
                                        }
                                        else
                                        {
                                            // A graphic with no point location is chosen only
                                            // while no located graphic has been chosen and there
                                            // is no valid current pick; otherwise it waits for a
                                            // later pass.
                                            if (distance == 0 && (closest is null || !closest.IsValidObject))
                                            {
                                                closest = f;
                                            }
                                            else
                                            {
                                                newFamilies.Add(f);
                                            }
                                        }
                                    }

                                    InsertFeeder(upstreamOL, closest, false, newSys, false, false, false, vw);
                                    using (Transaction transaction = new Transaction(doc, "trans"))
                                    {
                                        transaction.Start();
                                        // After each feeder is drawn, data from the model instance
                                        // is copied onto the graphic it connects to, in a
                                        // transaction of its own inside the group.
                                        TransferData(DeviceModelFromOneLine(closest), closest, true);
                                        transaction.Commit();
                                    }
                                    families = newFamilies;
                                }
                            }
                        }
                        else
                        {
                            // With at most one circuit graphic in this view, a single feeder is
                            // drawn between the paired graphics.
                            InsertFeeder(upstreamOL, downstreamOL, false, newSys, false, false, false, vw);
                            using (Transaction transaction = new Transaction(doc, "trans"))
                            {
                                transaction.Start();
                                TransferData(DeviceModelFromOneLine(downstreamOL), downstreamOL, true);
                                transaction.Commit();
                            }
                        }
                    }
                }

                // Assimilating merges all the inner transactions into one undo entry named by
                // commandName.
                if (newSys is not null)
                {
                    connectTransGroup.Assimilate();
                }
                else
                {
                    connectTransGroup.RollBack();
                }
            }
        }
        #endregion

        #region Insert Connection Point
        /// <summary>
        /// The document must be a family document, because the choice depends on its owner family's
        /// category. Electrical equipment families get the panel connection point and other
        /// categories get the device one. A detail component asks the user instead.
        /// </summary>
        public static void InsertConnectionPointImpl(UIApplication uiapp, string commandName)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            if (((BuiltInCategory)doc.OwnerFamily.FamilyCategory.Id.GetIntValue()) == BuiltInCategory.OST_ElectricalEquipment)
            {
                InsertConnectionPointImpl_Panel(uiapp, commandName);
            }
            else if (((BuiltInCategory)doc.OwnerFamily.FamilyCategory.Id.GetIntValue()) == BuiltInCategory.OST_DetailComponents)
            {
                // An answer of 0 ends the command, 1 takes the panel path, and any other answer
                // takes the device path.
                int ans = DMUtil.DoTaskDialog("Which type of graphic is this?", "", "Panel graphic", "Device graphic", 1, true);
                if (ans == 0) return;
                else if (ans == 1)
                {
                    InsertConnectionPointImpl_Panel(uiapp, commandName);
                    return;
                }
                InsertConnectionPointImpl_Device(uiapp, commandName);
                return;
            }
            else
            {
                InsertConnectionPointImpl_Device(uiapp, commandName);
                return;
            }
        }
        /// <summary>
        /// The branch-circuit connection family is placed with an empty type name, so LoadFamily
        /// chooses the type.
        /// </summary>
        public static void InsertConnectionPointImpl_Device(UIApplication uiapp, string commandName)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            string name = ConnectionFamilyBranchCircuit;
            string typeName = "";

            // The family file is taken from the per-version application data location. The error
            // message shows the install path to help the user find a missing file.
            string filePath = FileVersioning.AppDataFilePath(doc, name, ".rfa");
            if (filePath == "" || !File.Exists(filePath))
            {
                DMUtil.MessageBox("Error loading \"" + name + "\" family.\n\nCould not find file:\n" +
                    "    " + DMUtil.InstallFilePath(name + ".rfa") + ".");
                return;
            }

            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                FamilySymbol symbol;

                // Loading the family file is attempted in its own transaction. A failure is rolled
                // back and ignored, so a family that is already loaded can still be found by the
                // lookup below.
                using (Transaction trans = new Transaction(doc, "Loaded family"))
                {
                    trans.Start();

                    try
                    {
                        Family family = null;
                        doc.LoadFamily(filePath, new ElementInfo.DMFamilyLoadOptions(), out family);
                        trans.Commit();
                    }
                    catch (Exception)
                    {
                        trans.RollBack();
                    }
                }

                // If no usable symbol is found, the whole group is rolled back, which also undoes
                // any load that did succeed.
                symbol = LoadFamily(doc, name, typeName, "", true, true);
                if (symbol is null || !symbol.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }
                View view = uidoc.ActiveView;
                // Placement is not done in a 3D view. The first floor plan found in collector
                // order becomes the active view, and if there is none the 3D view stays active.
                if (view.ViewType == ViewType.ThreeD)
                {
                    FilteredElementCollector collector = new FilteredElementCollector(doc);
                    collector.OfClass(typeof(View));

                    foreach (Element fol in collector)
                    {
                        if (fol is View aview && aview.ViewType == ViewType.FloorPlan)
                        {
                            uidoc.ActiveView = aview;
                            break;
                        }
                    }
                }

                // The user places one instance interactively; a null or invalid result, for
                // example from a cancel, rolls back the group.
                FamilyInstance familyInstance = DMUtil.InsertSingleFamilyInstance(symbol, uiapp);
                if (familyInstance is null || !familyInstance.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }
                // Rotation is reset to 0 only when the placed instance has that parameter.
                Parameter rotation = familyInstance.get_Parameter(BuiltInParameter.FAMILY_ROTATION_PROP);
                if (rotation is not null)
                {
                    using (Transaction trans = new Transaction(doc, "t"))
                    {
                        trans.Start();
                        DMUtil.SetParam(familyInstance, BuiltInParameter.FAMILY_ROTATION_PROP, 0);
                        trans.Commit();
                    }
                }
                tg.Assimilate();
            }

        }

        /// <summary>
        /// The user picks the connection type. Upstream (answer 1) keeps the from-above type,
        /// Downstream (answer 2) uses the centred to-below type, and 0 cancels. Apart from the
        /// default type name, loading and placement work as in the device version.
        /// </summary>
        public static void InsertConnectionPointImpl_Panel(UIApplication uiapp, string commandName)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            int ans = DMUtil.DoTaskDialog("Select Connection Type", "", "Upstream", "Downstream", 2, true);
            if (ans == 0) return;

            string name = ConnectionFamily;
            string typeName = Connection_FromAbove;
            if (ans == 2)
            {
                name = ConnectionFamily;
                typeName = Connection_ToBelowCentered;
            }

            string filePath = FileVersioning.AppDataFilePath(doc, name, ".rfa");
            if (filePath == "" || !File.Exists(filePath))
            {
                DMUtil.MessageBox("Error loading \"" + name + "\" family.\n\nCould not find file:\n" +
                    "    " + DMUtil.InstallFilePath(name + ".rfa") + ".");
                return;
            }

            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                FamilySymbol symbol;

                using (Transaction trans = new Transaction(doc, "Loaded family"))
                {
                    trans.Start();

                    try
                    {
                        Family family = null;
                        doc.LoadFamily(filePath, new ElementInfo.DMFamilyLoadOptions(), out family);
                        trans.Commit();
                    }
                    catch (Exception)
                    {
                        trans.RollBack();
                    }
                }

                // The type name chosen above decides which symbol of the connection family is
                // placed.
                symbol = LoadFamily(doc, name, typeName, "", true, true);
                if (symbol is null || !symbol.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }
                View view = uidoc.ActiveView;
                if (view.ViewType == ViewType.ThreeD)
                {
                    FilteredElementCollector collector = new FilteredElementCollector(doc);
                    collector.OfClass(typeof(View));

                    foreach (Element fol in collector)
                    {
                        if (fol is View aview && aview.ViewType == ViewType.FloorPlan)
                        {
                            uidoc.ActiveView = aview;
                            break;
                        }
                    }
                }

                FamilyInstance familyInstance = DMUtil.InsertSingleFamilyInstance(symbol, uiapp);
                if (familyInstance is null || !familyInstance.IsValidObject)
                {
                    tg.RollBack();
                    return;
                }
                Parameter rotation = familyInstance.get_Parameter(BuiltInParameter.FAMILY_ROTATION_PROP);
                if (rotation is not null)
                {
                    using (Transaction trans = new Transaction(doc, "t"))
                    {
                        trans.Start();
                        DMUtil.SetParam(familyInstance, BuiltInParameter.FAMILY_ROTATION_PROP, 0);
                        trans.Commit();
                    }
                }
                tg.Assimilate();
            }
        }
        #endregion

        #region Match One-Line Labels
        /// <summary>
        /// The source pick fills at most one of three out instances. The first is used for devices,
        /// and the second or third for circuits. That choice fixes which kinds of element are
        /// accepted as targets.
        /// </summary>
        public static void MatchLabelsCommandImpl(UIDocument uidoc, string commandName)
        {
            Document doc = uidoc.Document;
            View vw = doc.ActiveView;

            if (!SelectOneLineElement("Select riser diagram device to copy labels from:",
                uidoc, out FamilyInstance fromInst, out FamilyInstance fromInst2, out FamilyInstance fromInst3))
                return;

            // All label copies made in the loop are merged into one undo step when the loop ends.
            using (TransactionGroup tg = new TransactionGroup(doc, commandName))
            {
                tg.Start();

                bool cont = true;
                string msg = "Select riser diagram device to copy labels to:";
                if (fromInst2 is not null || fromInst3 is not null)
                {
                    msg = "Select riser diagram circuit to copy labels to:";
                }
                // Targets are picked one after another until selection returns null. A wrong kind
                // of target only shows a message and asks again.
                while (cont)
                {
                    Element sel = DMUtil.SelectElement(msg, uidoc);
                    if (sel is null) { cont = false; break; }

                    FamilyInstance toInst = sel.GetFamilyInstanceFromElement();
                    if (toInst is null || !toInst.IsValidObject)
                    {
                        DMUtil.MessageBox("Selected element is not a riser diagram element.");
                        continue;
                    }
                    DMElementInfo toInfo = ElementInfo.GetOneLineInstanceDeviceInfo(toInst);
                    // The branches are tested in order, so a device source wins even if a circuit
                    // source is also set.
                    if (fromInst is not null)
                    {
                        if (toInfo.GetBool("bOneLineDevice"))
                        {
                            MatchLabels(fromInst, toInst);
                        }
                        else
                        {
                            DMUtil.MessageBox("Selected item is not a device.");
                            continue;
                        }
                    }
                    else if (fromInst2 is not null)
                    {
                        // Feeder and branch-circuit graphics are accepted for either circuit
                        // source, so labels can be copied between the two circuit kinds.
                        if (toInfo.GetBool("bOneLineFeeder") || toInfo.GetBool("bOneLineBranchCircuit"))
                        {
                            MatchLabels(fromInst2, toInst);
                        }
                        else
                        {
                            DMUtil.MessageBox("Selected item is not a circuit.");
                            continue;
                        }
                    }
                    else if (fromInst3 is not null)
                    {
                        if (toInfo.GetBool("bOneLineBranchCircuit") || toInfo.GetBool("bOneLineFeeder"))
                        {
                            MatchLabels(fromInst3, toInst);
                        }
                        else
                        {
                            DMUtil.MessageBox("Selected item is not a circuit.");
                            continue;
                        }
                    }
                }
                // The group is assimilated even when no target was picked.
                tg.Assimilate();
            }
        }
        #endregion

    }
}
